/*
 * Immutable records for program notifications: a header, title and body text, a supported program
 * with optional lists of AppUserModelIds and source identities, and a per-account delivery scope
 * that carries a cancellation token and a validity callback.
 */
namespace Prirovia.Desktop.Reminders {
public sealed record ProgramNotificationHeader (
  string NotificationId,
  double CreatedAtMs,
  string? AppUserModelId = null,
  string? SourceIdentity = null);

public sealed record ProgramNotificationContent (
  string Title,
  string Body);

public sealed record SupportedNotificationProgram (
  string Id,
  System.Collections.Generic.IReadOnlyList<string>? AppUserModelIds = null,
  System.Collections.Generic.IReadOnlyList<string>? SourceIdentities = null);

public sealed record ProgramNotificationDeliveryScope (
  string AccountKey,
  System.Threading.CancellationToken Signal,
  System.Func<bool> Valid);
}
