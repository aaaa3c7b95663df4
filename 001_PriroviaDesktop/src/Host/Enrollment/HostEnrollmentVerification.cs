/*
 * String codes for enrollment verification results: active, inactive, a general mismatch, an
 * account mismatch, or unavailable.
 */
using System.Text.Json.Nodes;

namespace Prirovia.Desktop.Host.Enrollment;

public static class HostEnrollmentVerification
{
    public const string Active = "active";
    public const string Inactive = "inactive";
    public const string Mismatch = "mismatch";
    public const string AccountMismatch = "account-mismatch";
    public const string Unavailable = "unavailable";
}
