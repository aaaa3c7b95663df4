/*
 * Holds capability name lists with case-sensitive ordinal membership checks. The JsonNode
 * overloads turn the node into a string with JsJson.Str and then apply the same check.
 */
using System.Text.Json.Nodes;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Host.Authorization;

/// The shared product remote capability policy consumed by host authorization.
public static class HostProductRemoteCapabilityPolicy
{
  /// <summary>
  /// These four names are the first four of the active list.
  /// </summary>
  public static readonly string[] HostDefaultProductRemoteCapabilities =
    { "visual.view", "input.control", "clipboard.read", "clipboard.write" };

  public static readonly string[] HostActiveProductRemoteCapabilities =
  {
    "visual.view", "input.control", "clipboard.read", "clipboard.write",
    "audio.microphone", "system.restart", "system.shutdown", "system.sleep", "system.wake"
  };

  /// <summary>
  /// The legacy set is the nine active capabilities plus nine more, so every active capability also
  /// passes the legacy check.
  /// </summary>
  private static readonly string[] Legacy =
  {
    "visual.view", "input.control", "clipboard.read", "clipboard.write",
    "audio.microphone", "system.restart", "system.shutdown", "system.sleep", "system.wake",
    "transfer.upload", "transfer.download", "window.close", "workspace.read", "workspace.write",
    "agent.fixedActions", "terminal.pty", "runtime.stopOwned", "handoff.generate"
  };

  /// <summary>
  /// A null value never matches, and names differing only in case do not match.
  /// </summary>
  public static bool IsHostActive(string? value) =>
    value is not null && HostActiveProductRemoteCapabilities.Contains(value, StringComparer.Ordinal);

  public static bool IsHostActive(JsonNode? value) => IsHostActive(JsJson.Str(value));

  public static bool IsLegacySessionGrantCapability(string? value) =>
    value is not null && Legacy.Contains(value, StringComparer.Ordinal);

  public static bool IsLegacySessionGrantCapability(JsonNode? value) => IsLegacySessionGrantCapability(JsJson.Str(value));
}
