using Prirovia.Desktop.Host.Native;
using Prirovia.Desktop.Protocol;
namespace Prirovia.Desktop.Host.Input;

public sealed class RemoteServiceException : ContractException
{
    /// <summary>
    /// The status defaults to 400 when the caller does not pass one.
    /// </summary>
    public RemoteServiceException(string code, string message,int statusCode=400):base(code,message){StatusCode=statusCode;}
    public int StatusCode{get;}
}
public sealed record RemoteActionResponse(bool Ok,bool? Focused=null,string? Reason=null){public const int ProtocolVersion=5;}
