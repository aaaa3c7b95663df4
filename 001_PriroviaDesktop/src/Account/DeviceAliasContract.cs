/*
 * Checks device aliases and the device-alias list response. Normalize turns input into a canonical
 * alias (NFC, trimmed, at most 32 scalar values, no control-like categories) or throws;
 * TryNormalize turns that throw into false, IsAlias requires a string that is already canonical,
 * and ValidateResponse applies IsAlias to each device.
 */
using System.Buffers;
using System.Text;
using System.Globalization;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Account;
public static class DeviceAliasContract
{
    /// <summary>
    /// MaxInputLength caps the raw UTF-16 length before normalization, while MaxCharacters caps
    /// scalar values after trimming, so 32 emoji (64 UTF-16 units) still fit.
    /// </summary>
    public const string Path = "/v1/account/device-alias"; public const int MaxCharacters=32, MaxInputLength=256;
    /// <summary>
    /// Matches the whitespace and line terminators that ECMAScript trim strips, including every
    /// space-separator character.
    /// </summary>
    static bool JsSpace(char ch)=>ch is '\t' or '\n' or '\v' or '\f' or '\r' or ' ' or '\u00a0' or '\u2028' or '\u2029' or '\uFEFF' || CharUnicodeInfo.GetUnicodeCategory(ch)==UnicodeCategory.SpaceSeparator;
    public static string? Normalize(string? value)
    {
        if(value is null)return null;
        if(value.Length>MaxInputLength)throw Invalid();
        string n;
        // Unpaired surrogates make string.Normalize throw ArgumentException, which is reported as
        // an invalid alias.
        try{ n=value.Normalize(NormalizationForm.FormC); }catch(ArgumentException){ throw Invalid(); }
        int a=0, b=n.Length; while(a<b && JsSpace(n[a]))a++; while(b>a && JsSpace(n[b-1]))b--;
        // An all-whitespace alias means no alias, so it returns null rather than throwing.
        n=n[a..b]; if(n.Length==0)return null;
        // Counts scalar values, not UTF-16 units, and NFC has already merged e plus a combining
        // acute into one é, so that pair counts once.
        int characters=0; for(int i=0;i<n.Length;){ if(Rune.DecodeFromUtf16(n.AsSpan(i),out var rune,out var length)!=OperationStatus.Done)throw Invalid(); var cat=Rune.GetUnicodeCategory(rune); if(cat is UnicodeCategory.Control or UnicodeCategory.Format or UnicodeCategory.Surrogate or UnicodeCategory.PrivateUse or UnicodeCategory.LineSeparator or UnicodeCategory.ParagraphSeparator)throw Invalid(); i+=length; characters++; }
        if(characters>MaxCharacters)throw Invalid(); return n;
    }
    public static bool TryNormalize(string? value,out string? alias){ try{ alias=Normalize(value); return true; }catch(AccountDeviceContractException){ alias=null; return false; } }
    /// <summary>
    /// Counts without NFC: it trims the same way, then counts UTF-16 units except low surrogates,
    /// so a decomposed e plus accent counts 2.
    /// </summary>
    public static int Characters(string? value){ if(string.IsNullOrEmpty(value))return 0; int a=0,b=value.Length; while(a<b && JsSpace(value[a]))a++; while(b>a && JsSpace(value[b-1]))b--; int n=0; for(int i=a;i<b;i++)if(!char.IsLowSurrogate(value[i]))n++; return n; }
    /// <summary>
    /// True only for a string that is already canonical, so padded or decomposed aliases fail the
    /// equality check.
    /// </summary>
    public static bool IsAlias(System.Text.Json.Nodes.JsonNode? node){ var s=JsJson.Str(node); return s is not null && TryNormalize(s,out var n) && n==s; }
    public static System.Text.Json.Nodes.JsonObject RequestBody(string deviceId,string alias)=>new(){["schemaVersion"]=1,["deviceId"]=deviceId,["alias"]=alias};
    /// <summary>
    /// Any bad field, duplicate deviceId or list longer than 2200 rejects the whole response. Null
    /// controllerDeviceId and alias are accepted, but all four keys must be present.
    /// </summary>
    public static IReadOnlyList<DeviceAliasEntry> ValidateResponse(System.Text.Json.Nodes.JsonNode? value){ AccountDeviceContractException Bad()=>new("invalid-device-alias-response","电脑名称响应无效。"); if(value is not System.Text.Json.Nodes.JsonObject o || !JsJson.HasExactKeys(o,"schemaVersion","devices") || JsJson.Num(o["schemaVersion"])!=1 || o["devices"] is not System.Text.Json.Nodes.JsonArray devices || devices.Count>2200)throw Bad(); var ids=new HashSet<string>(StringComparer.Ordinal); var result=new List<DeviceAliasEntry>(); foreach(var node in devices){ if(node is not System.Text.Json.Nodes.JsonObject d || !JsJson.HasExactKeys(d,"deviceId","controllerDeviceId","alias","hostName") || !AccountRules.Test(AccountRules.DeviceId(),d["deviceId"]) || !ids.Add(JsJson.Str(d["deviceId"])!) || (d["controllerDeviceId"] is not null && !AccountRules.Test(AccountRules.DeviceId(),d["controllerDeviceId"])) || (d["alias"] is not null && !IsAlias(d["alias"])) || !AccountRules.BoundedText(d["hostName"],64))throw Bad(); result.Add(new DeviceAliasEntry(JsJson.Str(d["deviceId"])!,JsJson.Str(d["controllerDeviceId"]),JsJson.Str(d["alias"]),JsJson.Str(d["hostName"])!)); } return result; }
    private static AccountDeviceContractException Invalid()=>new("invalid-device-alias","电脑名称无效。");
    public static readonly IReadOnlyDictionary<string,int> ErrorStatus=new Dictionary<string,int>(StringComparer.Ordinal){["invalid-device-alias-request"]=400,["invalid-device-alias"]=400,["device-alias-unavailable"]=404,["device-alias-rate-limited"]=429};
}
