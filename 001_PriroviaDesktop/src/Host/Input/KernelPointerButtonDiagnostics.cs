using Prirovia.Desktop.Host.Native;
using Prirovia.Desktop.Protocol;
namespace Prirovia.Desktop.Host.Input;

public sealed class KernelPointerButtonDiagnostics
{
    /// <summary>
    /// Every code passed to Record must appear in this list; anything else is dropped silently.
    /// </summary>
    public static readonly IReadOnlyList<string> Codes = ["pointer-button-submitted","pointer-button-already-held","pointer-button-up-accepted","pointer-button-invalid","pointer-button-authority-retired","pointer-button-controller-busy","pointer-button-lease-rejected","pointer-button-premove-failed","pointer-button-premove-rejected","pointer-button-capability-missing","pointer-button-helper-ax-or-args","pointer-button-helper-post-failed","pointer-button-helper-rejected","pointer-button-helper-exited","pointer-button-helper-timeout","pointer-button-helper-retired","pointer-button-helper-protocol","pointer-button-helper-pipe","pointer-button-helper-failed","pointer-button-retired-after-submit","pointer-button-release-failed","pointer-button-unclassified"];
    public const int MaxPerConnection = 24, MaxPerProcess = 256;
    private readonly Action<string, string> sink;
    private readonly int perConnection, perProcess;
    private string? connection;
    private int connectionCount, processCount;
    private readonly object gate = new();
    public KernelPointerButtonDiagnostics(Action<string, string> sink, int perConnection = MaxPerConnection, int perProcess = MaxPerProcess){this.sink=sink;this.perConnection=perConnection;this.perProcess=perProcess;}
    /// <summary>
    /// Counting restarts only when the connection key changes, so switching away and back gets a
    /// fresh per-connection budget while the process cap keeps growing. The sink runs outside the
    /// lock, and any throw from it is swallowed so diagnostics can never fail input handling.
    /// </summary>
    public void Record(string? connectionKey, string action, string code){try{lock(gate){if(string.IsNullOrEmpty(connectionKey)||action is not ("down"or"up")||!Codes.Contains(code))return;if(connectionKey!=connection){connection=connectionKey;connectionCount=0;}if(connectionCount>=perConnection||processCount>=perProcess)return;connectionCount++;processCount++;}sink(action=="up"?"kernel-pointer-button-up":"kernel-pointer-button-down",code);}catch{}}
    /// <summary>
    /// Unknown steps map to the unclassified code so Record still accepts them.
    /// </summary>
    public static string Code(string step, object? detail = null)=>step switch{
        "invalid" => "pointer-button-invalid",
        "authority-retired" => "pointer-button-authority-retired",
        "submitted" => "pointer-button-submitted",
        "premove-rejected" => "pointer-button-premove-rejected",
        "premove-failed" => ErrorCode(detail)=="accessibility-required"?"pointer-button-capability-missing":"pointer-button-premove-failed",
        "press-rejected" => detail as string=="accessibility-required-or-invalid-button"?"pointer-button-helper-ax-or-args":detail as string=="event-post-failed"?"pointer-button-helper-post-failed":"pointer-button-helper-rejected",
        "press-failed" => Classify(detail),
        _ => "pointer-button-unclassified"};
    /// <summary>
    /// The order matters here: error codes are checked before the syntax flag, and the message
    /// prefixes come last. A message that matches nothing, or a detail that is not an exception,
    /// falls through to the generic helper failure code.
    /// </summary>
    private static string Classify(object? detail){var code=ErrorCode(detail); if(code=="accessibility-required")return"pointer-button-capability-missing"; if(code is "EPIPE"or"ERR_STREAM_DESTROYED"or"ERR_STREAM_WRITE_AFTER_END")return"pointer-button-helper-pipe"; if(detail is NativeHelperException h&&h.Syntax)return"pointer-button-helper-protocol"; var message=ErrorMessage(detail); if(message is null)return"pointer-button-helper-failed"; if(message.StartsWith("Native helper exited",StringComparison.Ordinal))return"pointer-button-helper-exited"; if(message.StartsWith("Native helper request timed out",StringComparison.Ordinal))return"pointer-button-helper-timeout"; if(message is "Native helper permission retired."or"Native helper stopped."or"Native helper cleanup is pending.")return"pointer-button-helper-retired"; if(message=="macos-input-lease-closed")return"pointer-button-helper-pipe"; if(message.StartsWith("macOS 原生助手返回了",StringComparison.Ordinal)||message is "Native helper returned an invalid protocol message."or"Native helper response is missing a request id.")return"pointer-button-helper-protocol"; return"pointer-button-helper-failed";}
    /// <summary>
    /// Reading the code property is guarded so a throwing getter yields no code rather than an
    /// exception.
    /// </summary>
    private static string? ErrorCode(object? detail){try{return detail is NativeHelperException h?h.Code:detail is ContractException c?c.Code:null;}catch{return null;}}
    private static string? ErrorMessage(object? detail){try{return(detail as Exception)?.Message;}catch{return null;}}
}
