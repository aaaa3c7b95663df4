/*
 * An immutable scope binding a power command to host, boot, session, source and owner.
 */
namespace Prirovia.Desktop.Host.Power;
public sealed record RemotePowerScope(string? HostIdentity, string? BootId,
    string SessionId, long Generation, string Nonce, string SourceId,
    long SourceEpoch, string AccountId, string ControllerFingerprint);
