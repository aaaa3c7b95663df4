/*
 * Adapts host services to kernel interfaces, runs host shutdown stages, and captures the Windows
 * cursor as a small PNG. HostServiceProtocol forwards parsing and validation to contract classes
 * and wraps the clipboard image receiver so that bindings cross the boundary as JSON objects. The
 * authorization store port and directory authority are thin adapters over a store and
 * caller-supplied callbacks. HostRuntimeRetirement records each stage and raises only when
 * AssertConfirmed is called after a stage has failed. WindowsCursorState renders the cursor over
 * black and over white, recovers alpha from the difference, encodes RGBA PNG bytes, and caches the
 * result briefly.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Host.Authorization;
using Prirovia.Desktop.Host.Kernel;
using Prirovia.Desktop.Host.Service;
using Prirovia.Desktop.Media;
using Prirovia.Desktop.Protocol;
using Prirovia.Desktop.Session;
namespace Prirovia.Desktop.Host;public sealed class HostServiceProtocol:IKernelServiceProtocol{
public Func<JsonNode,JsonObject> TerminalParser{get;init;}
/// <summary>
/// Returns null when no TerminalParser was supplied at init.
/// </summary>
public JsonObject ParseTerminalRequest(JsonNode payload)=>TerminalParser?.Invoke(payload);
public JsonObject ParsePowerAvailabilityRequest(JsonNode payload)=>RemotePowerContract.ParseAvailabilityRequest(payload);
public JsonObject ParsePowerRequest(JsonNode payload)=>RemotePowerContract.ParseExtendedRequest(payload);
public string PowerCapability(string action)=>RemotePowerContract.ExtendedCapability(action);
public JsonObject ParsePowerExtrasRequest(JsonNode payload)=>RemotePowerContract.ParseExtrasRequest(payload);
public JsonObject ParseWakeSendRequest(JsonNode payload)=>RemotePowerContract.ParseWakeSendRequest(payload);
public JsonObject ValidateTransferRequest(JsonNode payload)=>PublicTransfer.ValidateRequest(payload);
public JsonObject TransferFailure(JsonObject request,string errorCode)=>PublicTransfer.Failure(request,errorCode);
public JsonObject ParseClipboardFrame(JsonNode payload)=>PublicClipboardImage.ParseFrame(payload);
public bool PngDimensionsAllowed(byte[]png)=>RemoteClipboardImage.PngDimensionsAllowed(png);
/// <summary>
/// Each call wraps a fresh receiver, so receivers never share state.
/// </summary>
public IClipboardImageReceiver CreateClipboardReceiver()=>new Receiver(new PublicClipboardImageReceiver());
sealed class Receiver(PublicClipboardImageReceiver inner):IClipboardImageReceiver{
PublicClipboardImageReceiver nat=inner;
public void Clear()=>nat.Clear();
public double?DeadlineAt()=>nat.DeadlineAt();
/// <summary>
/// Yields null when the inner receiver has no active binding.
/// </summary>
public JsonObject ActiveBinding()=>nat.ActiveBinding() is{}binding?BindingJson(binding):null;
public JsonObject Expire(){return nat.Expire();}
public ClipboardOutcome Accept(JsonObject frame,ClipboardSessionBinding session){
var o=nat.Accept(frame,new PublicClipboardImageSessionBinding(session.SessionId,session.ControlSourceId,session.SelectedSourceId,session.ClipboardWriteGranted));
return new(
o.Kind,
o.Result,
o.Binding is{}b?BindingJson(b):null,
o.Png
);
}
/// <summary>
/// The binding must carry a numeric requestId; if JsJson.Num yields null, .Value throws instead of
/// using a default.
/// </summary>
public JsonObject FinishCommit(JsonObject binding,bool ok)=>nat.FinishCommit(new(
JsJson.Num(binding["requestId"])!.Value,
JsJson.Str(binding["transferId"]),
JsJson.Str(binding["sourceId"])
),ok);
/// <summary>
/// Produces the three keys that FinishCommit reads back, so the two mappings must stay in step.
/// </summary>
static JsonObject BindingJson(PublicClipboardImageBinding binding)=>new(){
["requestId"]=binding.RequestId,
["transferId"]=binding.TransferId,
["sourceId"]=binding.SourceId
};
}}
public sealed class HostAuthorizationStorePort:ISessionKernelAuthorizationStore{
readonly AccountHostAuthorizationStore nat;
public HostAuthorizationStorePort(AccountHostAuthorizationStore store)=>nat=store;
public void Submit(JsonObject request)=>nat.Submit(request);
/// <summary>
/// Decide always passes null, null, false for the store's extra arguments.
/// </summary>
public Task<JsonObject>Decide(string requestId,string kind)=>nat.Decide(requestId,kind,null,null,false);
public JsonObject FindEffectiveRelationship(string accountId,string controllerDeviceId,string fingerprint)=>nat.FindEffectiveRelationship(accountId,controllerDeviceId,fingerprint);
public Task<JsonObject>RenewActiveSessionGrant(string grantId,string? previousExpiresAt,string expiresAt)=>nat.RenewActiveSessionGrant(grantId,previousExpiresAt,expiresAt);
}
public sealed class DirectoryKernelAuthority(string accountId,Func<JsonObject> hostIdentity,Func<JsonObject?> directory,Func<Task>refresh,Func<Task<string?>>?admission=null):IHostKernelAuthority{
public Task Refresh()=>refresh();
/// <summary>
/// Without an admission callback, this refreshes and admits nothing (null); otherwise the
/// callback's result is returned as is.
/// </summary>
public async Task<string?> Admission()=>admission is null?await RefreshAndNull():await admission();
async Task<string?> RefreshAndNull(){await refresh();return null;}
/// <summary>
/// The directory and host identity are re-read on each call; a null directory means no match.
/// </summary>
public bool AccountMatches(JsonObject request)=>directory() is{} d
&& SameAccountControllerAuthorization.MatchesSameAccountAuthorizationRequest(new SameAccountControllerContext(accountId,hostIdentity(),d),request);
}
/// <summary>
/// Wraps a media-stop failure so that RetireNetworkAndMedia can tell it apart from other network
/// faults.
/// </summary>
sealed class KernelMediaStopException(Exception cause):Exception("kernel-media-stop-unconfirmed",cause);
sealed class KernelChildExitTimeoutException():TimeoutException("private-child-retirement-unconfirmed");
public sealed class HostRuntimeRetirement(Action<string,string>?record=null){
public static readonly string[]Stages=["input","http","lan","signal","kernel","authorization","discovery","helpers"];
bool failed;
/// <summary>
/// Exceptions are swallowed and the stage is recorded as unconfirmed; the failed flag is sticky, so
/// later stages still run.
/// </summary>
public async Task Run(string stage,Func<Task>operation){
Observe(stage,"started");
try{await operation();Observe(stage,"confirmed");}
catch{failed=true;Observe(stage,"unconfirmed");}
}
public void AssertConfirmed(){if(failed)throw new InvalidOperationException("host-shutdown-retirement-unconfirmed");}
/// <summary>
/// Recorder errors are ignored so that logging cannot change a stage's outcome.
/// </summary>
void Observe(string stage,string result){try{record?.Invoke(stage,result);}catch{}}
/// <summary>
/// Turns a synchronous throw into a faulted task, so the second stop is still started and both are
/// awaited.
/// </summary>
internal static Task StartSafely(Func<Task>operation){try{return operation();}catch(Exception error){return Task.FromException(error);}}
/// <summary>
/// Network faults made up only of KernelMediaStopException are tolerated only when exactChildExited
/// returns true. For example, a faulted network, successful media and child true pass, while the
/// same case with no callback (child null) throws.
/// </summary>
public static async Task RetireNetworkAndMedia(Func<Task>stopNetwork,Func<Task>stopMedia,Func<bool>?exactChildExited=null){
var network=StartSafely(stopNetwork);var media=StartSafely(stopMedia);
// Outcomes are read from each task's state afterwards, so the aggregate exception is discarded.
try{await Task.WhenAll(network,media);}catch{}
var networkFailures=network.Exception?.Flatten().InnerExceptions;var mediaOnly=networkFailures is{Count:>0}&&networkFailures.All(error=>error is KernelMediaStopException);var child=exactChildExited?.Invoke();
if(network.IsCanceled||(network.IsFaulted&&(!mediaOnly||child!=true))||!media.IsCompletedSuccessfully||child==false)throw new InvalidOperationException("host-network-media-retirement-unconfirmed");
}}
public static class LocalHostDisplayIdentity{public static string?Read(string hostDataRoot){try{
// Rejects a missing file, an empty file, a file over 64 KiB, or a reparse point before reading.
var file=new FileInfo(Path.Combine(hostDataRoot,"device-trust","device-identity.json"));if(!file.Exists||file.Length is<1 or>65536||(file.Attributes&FileAttributes.ReparsePoint)!=0)return null;
using var document=System.Text.Json.JsonDocument.Parse(File.ReadAllBytes(file.FullName));var root=document.RootElement;
// A missing property or a wrong JSON type throws and falls to the catch, returning null.
if(root.GetProperty("schemaVersion").GetInt32()!=1)return null;var id=root.GetProperty("deviceId").GetString();
// \z anchors at the true end, so a trailing newline fails; the id must be "device_" followed by 8
// to 120 of the listed characters.
return id!=null&&System.Text.RegularExpressions.Regex.IsMatch(id,"^device_[A-Za-z0-9_-]{8,120}\\z")?id:null;
}catch{return null;}}}
public sealed class WindowsCursorState{
[StructLayout(LayoutKind.Sequential)]struct CursorInfo{public int Size,Flags;public nint Cursor;public Point Position;}
[StructLayout(LayoutKind.Sequential)]struct IconInfo{public int IsIcon;public uint X,Y;public nint Mask,Color;}
[StructLayout(LayoutKind.Sequential)]struct Point{public int X,Y;}
[StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)]struct Bitmap{public int Type,Width,Height,WidthBytes;public ushort Planes,BitsPixel;public nint Bits;}
[StructLayout(LayoutKind.Sequential)]struct DibHeader{public uint Size;public int Width,Height;public ushort Planes,BitCount;public uint Compression,ImageSize;public int XPels,YPels;public uint Used,Important;}
[DllImport("user32.dll")]static extern bool GetCursorInfo(ref CursorInfo info);
[DllImport("user32.dll")]static extern bool GetIconInfo(nint cursor,out IconInfo info);
[DllImport("user32.dll")]static extern nint SetThreadDpiAwarenessContext(nint context);
[DllImport("user32.dll")]static extern int GetSystemMetrics(int index);
[DllImport("gdi32.dll")]static extern int GetObjectW(nint obj,int size,out Bitmap bitmap);
[DllImport("gdi32.dll")]static extern nint CreateCompatibleDC(nint dc);
[DllImport("gdi32.dll")]static extern nint CreateDIBSection(nint dc,ref DibHeader header,uint usage,out nint bits,nint section,uint offset);
[DllImport("gdi32.dll")]static extern nint SelectObject(nint dc,nint obj);
[DllImport("gdi32.dll")]static extern bool DeleteObject(nint obj);
[DllImport("gdi32.dll")]static extern bool DeleteDC(nint dc);
[DllImport("user32.dll")]static extern bool DrawIconEx(nint dc,int x,int y,nint icon,int width,int height,uint step,nint brush,uint flags);
/// <summary>
/// Cache of the last snapshot, its cursor handle, the time it was taken, and the raw reconstructed
/// pixels used for content comparison.
/// </summary>
KernelCursorSnapshot cached=KernelCursorSnapshot.Unavailable;nint cachedHandle;long cachedAt;byte[]?pixels;
public KernelCursorSnapshot Read(){
if(!OperatingSystem.IsWindows())return KernelCursorSnapshot.Unavailable;
// Changes this thread's DPI awareness only for the read; the finally block restores the previous
// context.
var previous=SetThreadDpiAwarenessContext(-4);
try{
var info=new CursorInfo{Size=Marshal.SizeOf<CursorInfo>()};
if(!GetCursorInfo(ref info))return KernelCursorSnapshot.Unavailable;
// Showing flag (1) clear or suppressed flag (2) set means Hidden rather than Unavailable.
if((info.Flags&1)==0||(info.Flags&2)!=0)return KernelCursorSnapshot.Hidden;
// Metrics 0 and 1 are the primary screen's width and height, which are stored with the shape.
var screenWidth=GetSystemMetrics(0);var screenHeight=GetSystemMetrics(1);
if(screenWidth is<1 or>65536||screenHeight is<1 or>65536||info.Cursor==0)return KernelCursorSnapshot.Unavailable;
// The same handle and screen size within 100 ms returns the cache without any GDI work.
if(cachedHandle==info.Cursor&&cached.Shape is{}sameShape&&sameShape.ScreenWidth==screenWidth&&sameShape.ScreenHeight==screenHeight&&Stopwatch.GetElapsedTime(cachedAt).TotalMilliseconds<100)return cached;
if(!GetIconInfo(info.Cursor,out var icon))return KernelCursorSnapshot.Unavailable;
try{
// A monochrome cursor has no color bitmap, and its mask stacks two halves, hence the halved
// height.
if(GetObjectW(icon.Color!=0?icon.Color:icon.Mask,Marshal.SizeOf<Bitmap>(),out var bitmap)==0)return KernelCursorSnapshot.Unavailable;
var width=bitmap.Width;var height=icon.Color==0?bitmap.Height/2:bitmap.Height;
if(width is<1 or>256||height is<1 or>256||icon.X>=width||icon.Y>=height)return KernelCursorSnapshot.Unavailable;
// Drawing over two backgrounds lets Reconstruct separate colour, transparency and inversion.
var black=Render(info.Cursor,width,height,0);var white=Render(info.Cursor,width,height,255);if(black==null||white==null)return KernelCursorSnapshot.Unavailable;
var reconstructed=Reconstruct(black,white,width,height);
// Identical pixels under a new handle keep the cached PNG but refresh the handle and timestamp,
// which avoids re-encoding.
if(cached.Shape is{}sameRendered&&sameRendered.Width==width&&sameRendered.Height==height&&sameRendered.HotspotX==icon.X&&sameRendered.HotspotY==icon.Y&&sameRendered.ScreenWidth==screenWidth&&sameRendered.ScreenHeight==screenHeight&&pixels!=null&&reconstructed.AsSpan().SequenceEqual(pixels))
{cachedHandle=info.Cursor;cachedAt=Stopwatch.GetTimestamp();return cached;}
var png=EncodeRgbaPng(reconstructed,width,height);
// An oversized PNG returns Unavailable without updating the cache.
if(png.Length>8192)return KernelCursorSnapshot.Unavailable;
var shape=new KernelCursorShape(width,height,(int)icon.X,(int)icon.Y,screenWidth,screenHeight,png);
pixels=reconstructed;cachedHandle=info.Cursor;cachedAt=Stopwatch.GetTimestamp();return cached=KernelCursorSnapshot.From(shape);
}finally{if(icon.Color!=0)DeleteObject(icon.Color);if(icon.Mask!=0)DeleteObject(icon.Mask);}
}finally{if(previous!=0)SetThreadDpiAwarenessContext(previous);}
}
static byte[]?Render(nint cursor,int width,int height,byte background){
var dc=CreateCompatibleDC(0);if(dc==0)return null;nint bitmap=0;nint oldBitmap=0;
try{
// A negative height makes the DIB top-down, so rows come out in screen order as BGRA.
var header=new DibHeader{Size=40,Width=width,Height=-height,Planes=1,BitCount=32};
bitmap=CreateDIBSection(dc,ref header,0,out var bits,0,0);if(bitmap==0||bits==0)return null;
oldBitmap=SelectObject(dc,bitmap);var bytes=new byte[width*height*4];
// Fills only the B, G and R bytes; alpha stays zero.
if(background!=0)for(var offset=0;offset<bytes.Length;offset+=4)bytes[offset]=bytes[offset+1]=bytes[offset+2]=background;
Marshal.Copy(bytes,0,bits,bytes.Length);
// Flags 0x3 draw both the mask and the image, as DI_NORMAL does.
if(!DrawIconEx(dc,0,0,cursor,width,height,0,0,0x3))return null;
Marshal.Copy(bits,bytes,0,bytes.Length);
return bytes;
}finally{if(oldBitmap!=0)SelectObject(dc,oldBitmap);if(bitmap!=0)DeleteObject(bitmap);DeleteDC(dc);}
}
/// <summary>
/// Derives alpha from how much a pixel brightens between the black and white renders. For example,
/// black=64 and white=192 give direct=128 and alpha=127, and the colour un-premultiplies to
/// (64*255+63)/127=129.
/// </summary>
public static byte[]Reconstruct(byte[]black,byte[]white,int width,int height){
if(black.Length!=width*height*4||white.Length!=black.Length)throw new ArgumentException("cursor-pixels-invalid");
var output=new byte[black.Length];var invert=new bool[width*height];
for(var offset=0;offset<output.Length;offset+=4){
var direct=Math.Max(white[offset]-black[offset],Math.Max(white[offset+1]-black[offset+1],white[offset+2]-black[offset+2]));
// An inverting pixel goes white over black and black over white, so direct is negative; alpha
// clamps to 255 and the colour stays 0.
var alpha=Math.Clamp(255-direct,0,255);output[offset+3]=(byte)alpha;invert[offset/4]=direct<0;
// Reads black at offset+2-channel to turn BGR into RGB; adding alpha/2 rounds the division.
if(alpha!=0&&!invert[offset/4])for(var channel=0;channel<3;channel++)output[offset+channel]=(byte)Math.Clamp((black[offset+2-channel]*255+alpha/2)/alpha,0,255);
}
// Turns transparent neighbours of inverting pixels into opaque white, giving the black pixels a
// visible outline.
for(var y=0;y<height;y++)for(var x=0;x<width;x++)if(invert[y*width+x])
for(var dy=-1;dy<=1;dy++)for(var dx=-1;dx<=1;dx++){
var nx=x+dx;var ny=y+dy;if(nx<0||ny<0||nx>=width||ny>=height)continue;
var index=(ny*width+nx)*4;if(output[index+3]==0)output[index]=output[index+1]=output[index+2]=output[index+3]=255;
}
return output;
}
/// <summary>
/// Writes the signature, an IHDR with 8-bit depth and colour type 6 (RGBA), one zlib IDAT, and
/// IEND.
/// </summary>
public static byte[]EncodeRgbaPng(byte[]rgba,int width,int height){
if(width is<1 or>256||height is<1 or>256||rgba.Length!=width*height*4)throw new ArgumentException("cursor-png-invalid");
using var stream=new MemoryStream();
stream.Write([137,80,78,71,13,10,26,10]);
var header=new byte[13];BinaryPrimitives.WriteInt32BigEndian(header,width);BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4),height);header[8]=8;header[9]=6;Chunk(stream,"IHDR"u8,header);
using var compressed=new MemoryStream();
// leaveOpen keeps the buffer readable; the block must close before ToArray so that the zlib stream
// is flushed.
using(var zlib=new ZLibStream(compressed,CompressionLevel.Fastest,true)){
// Each row is prefixed with filter byte 0 (none).
for(var y=0;y<height;y++){zlib.WriteByte(0);zlib.Write(rgba,y*width*4,width*4);}
}
Chunk(stream,"IDAT"u8,compressed.ToArray());Chunk(stream,"IEND"u8,[]);
return stream.ToArray();
}
/// <summary>
/// Chunk layout is a big-endian length, the type, the data, then CRC-32 over the type and data.
/// </summary>
static void Chunk(Stream stream,ReadOnlySpan<byte>type,byte[]data){
Span<byte>lengthData=stackalloc byte[4];BinaryPrimitives.WriteInt32BigEndian(lengthData,data.Length);stream.Write(lengthData);stream.Write(type);stream.Write(data);
// CRC-32 with the reflected polynomial 0xedb88320, starting from all ones and complemented at the
// end.
uint crc=uint.MaxValue;foreach(var value in type.ToArray().Concat(data))
{crc^=value;for(var i=0;i<8;i++)crc=(crc>>1)^(0xedb88320&(uint)-(int)(crc&1));}
// Reuses the 4-byte buffer for the CRC.
BinaryPrimitives.WriteUInt32BigEndian(lengthData,~crc);stream.Write(lengthData);
}}
