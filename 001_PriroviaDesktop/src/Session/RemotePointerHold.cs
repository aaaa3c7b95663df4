/*
 * Drives a remote press-drag-release gesture. Begin sends a button-down through the port, then a
 * background loop forwards the newest pointer position as moves and sends a button-up when it
 * stops. Move, End and Cancel only change the shared Gesture state and wake that loop, which skips
 * intermediate points. End and Cancel return the loop's task, which settles after the loop and its
 * dispatches finish. RemotePointerMapping turns view coordinates into normalized coordinates
 * within a letterboxed picture.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
namespace Prirovia.Desktop.Session;
public readonly record struct RemotePointerPoint(double NormalizedX, double NormalizedY);
public sealed class RemotePointerHold
{
    public const int MotionWindow=8;
    private Gesture? gesture; private readonly int window; private Task completion=Task.CompletedTask;
    /// <summary>
    /// The window caps how many move dispatches may be pending at once; values outside 1 to 32 are
    /// rejected.
    /// </summary>
    public RemotePointerHold(int window=MotionWindow) { if (window is < 1 or > 32) throw new ArgumentException("remote-pointer-window-invalid"); this.window=window; }
    public bool Active=>gesture!=null;
    /// <summary>
    /// Returns false while a gesture is active or the port reports not current; otherwise the loop
    /// starts at once and its task becomes the one End and Cancel return.
    /// </summary>
    public bool Begin(IPointerHoldPort port,RemotePointerPoint point) { if (gesture!=null || !port.Current()) return false; var next=new Gesture(port,point); gesture=next; completion=Run(next,point); return true; }
    /// <summary>
    /// Clearing Wake before completing it means each wake source fires once; with no waiter the
    /// call does nothing.
    /// </summary>
    private static void Resume(Gesture value) { var w=value.Wake; value.Wake=null; w?.TrySetResult(); }
    private async Task Run(Gesture value,RemotePointerPoint start)
    {
        var port=value.Port; var outstanding=new HashSet<Task>(); var attempted=false; var inFlight=0; Task? release=null;
        void Dispatch(Func<Task> dispatch,bool move)
        {
            if(move) inFlight++;
            Task task;
            try { task=dispatch(); } catch(Exception exception){ task=Task.FromException(exception); }
            // If the dispatch has already finished, Settle completes synchronously while settled
            // is still null, so the finished task stays in outstanding and is simply awaited again
            // at the end.
            Task settled=null!;
            settled=Settle(task);
            outstanding.Add(settled);
            async Task Settle(Task task)
            {
                try { await task; }
                catch(Exception exception){ if(!value.Failed){ value.Failed=true; port.Failed(exception); } }
                finally{ if(move) inFlight--; if(settled!=null) outstanding.Remove(settled); Resume(value); }
            }
        }
        try
        {
            if(!port.Current() || value.Cancelled) return;
            attempted=true;
            Dispatch(()=>port.Button("down",start),false);
            var sent=start; var hasSent=true;
            while(true)
            {
                if(value.Cancelled || value.Failed || !port.Current()) break;
                var target=value.Point;
                // New positions go out while fewer than window moves are pending; once ended, the
                // cap is ignored so the final point is not held back.
                if((!hasSent || target!=sent) && (inFlight<window || value.Ended))
                {
                    Dispatch(()=>port.Move(target),true);
                    sent=target;
                    continue;
                }
                if(value.Ended && target==sent) break;
                // Otherwise sleep until a settle, Move, End or Cancel completes this source;
                // asynchronous continuations keep the loop from running inside those callers.
                var wake=new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                value.Wake=wake;
                await wake.Task;
            }
        }
        catch(Exception exception){ port.Failed(exception); }
        finally
        {
            // The button-up carries the latest point and is sent only if a button-down was
            // attempted.
            if(attempted && port.Current()) { try { release=port.Button("up",value.Point); } catch(Exception exception){ port.Failed(exception); } }
            if(ReferenceEquals(gesture,value)) gesture=null;
        }
        // Failures were already handled by Settle, so they are swallowed here.
        foreach(var task in outstanding.ToArray()) { try { await task; } catch { } }
        if(release!=null) { try { await release; } catch(Exception exception){ port.Failed(exception); } }
    }
    public void Move(RemotePointerPoint point) { var value=gesture; if(value==null || value.Ended || value.Cancelled) return; value.Point=point; Resume(value); }
    public Task End() { var value=gesture; if(value!=null){ value.Ended=true; Resume(value); } return completion; }
    public Task Cancel() { var value=gesture; if(value!=null){ value.Cancelled=true; Resume(value); } return completion; }
    private sealed class Gesture
    {
        public readonly IPointerHoldPort Port;
        public RemotePointerPoint Point;
        public bool Ended,Cancelled,Failed;
        public TaskCompletionSource? Wake;
        public Gesture(IPointerHoldPort port,RemotePointerPoint point){ Port=port; Point=point; }
    }
}
public static class RemotePointerMapping
{
    public static RemotePointerPoint? PointAt(double x,double y,double viewWidth,double viewHeight,double pictureWidth,double pictureHeight,bool clamp)
    {
        if(!double.IsFinite(x) || !double.IsFinite(y) || pictureWidth<1 || pictureHeight<1 || viewWidth<=0 || viewHeight<=0) return null;
        // Fits the picture inside the view at its own aspect ratio; for a 1000x500 view and a
        // 1920x1080 picture, scale is about 0.463, giving an 888.9x500 area offset 55.6 from the
        // left, so x=500 maps to 0.5.
        var scale=Math.Min(viewWidth/pictureWidth,viewHeight/pictureHeight); var width=pictureWidth*scale; var height=pictureHeight*scale; var left=(viewWidth-width)/2; var top=(viewHeight-height)/2;
        if(!double.IsFinite(width) || !double.IsFinite(height) || width<=0 || height<=0) return null;
        var nx=(x-left)/width; var ny=(y-top)/height;
        // Points outside the picture area yield null unless clamp is set, in which case the
        // coordinates are pinned to 0..1.
        if(!clamp && (nx<0 || nx>1 || ny<0 || ny>1)) return null;
        return new(Math.Max(0,Math.Min(1,nx)),Math.Max(0,Math.Min(1,ny)));
    }
}
