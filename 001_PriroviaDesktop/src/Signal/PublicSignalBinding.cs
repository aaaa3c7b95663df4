namespace Prirovia.Desktop.Signal;

/// <summary>Route identifiers of one public mailbox signalling session.</summary>
public sealed record PublicSignalBinding(
    string AccountId,
    string SessionId,
    string ConnectionAttemptId,
    string FromDeviceId,
    string ToDeviceId);
