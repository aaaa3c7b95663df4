/*
 * Two reason strings: owner-confirmed recovery of a revoked account, and owner-approved
 * replacement of a revoked host under a stable binding.
 */
using System.Text.Json.Nodes;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Host.Trust;

// Explicit replacement reasons.
public static class HostIdentityReplacementAuthorization
{
    public const string OwnerConfirmedRevokedAccountRecovery =
        "owner-confirmed-revoked-account-recovery";
    public const string OwnerApprovedStableBindingRevokedHostReplacement =
        "owner-approved-stable-binding-revoked-host-replacement";
}
