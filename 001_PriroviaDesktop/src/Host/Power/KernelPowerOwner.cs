/*
 * Identifies the account and controller that own a power command.
 */
namespace Prirovia.Desktop.Host.Power;

public sealed record KernelPowerOwner(string AccountId,
    string ControllerFingerprint);
