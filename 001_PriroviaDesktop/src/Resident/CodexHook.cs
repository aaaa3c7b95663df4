/*
 * Decides from the command-line arguments whether the process was started as a Codex hook or a
 * Codex notify call. It then reads the hook input bytes or the notify payload into a Signal, using
 * ScanKeys with a map of expected field types. Handoff turns a Signal into a versioned JSON object
 * carrying a hashed session key, and IsHandoff checks that an object has exactly that form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Prirovia.Desktop.Protocol;
using static Prirovia.Desktop.Resident.ClaudeCodeHook;
namespace Prirovia.Desktop.Resident;
public static partial class CodexHook {
  public const string Argument = "--prirovia-codex-hook", NotifyArgument = "--prirovia-codex-notify";
  static readonly string[] Kinds = ["turn-complete", "needs-approval"];
  /// <summary>
  /// Each entry maps a field name to the JSON type that ScanKeys should expect for it.
  /// </summary>
  static readonly IReadOnlyDictionary<string, string> HookKeys = new Dictionary<string, string> { ["hook_event_name"] = "string", ["session_id"] = "string", ["turn_id"] = "string", ["stop_hook_active"] = "boolean" };
  static readonly IReadOnlyDictionary<string, string> NotifyKeys = new Dictionary<string, string> { ["type"] = "string", ["thread-id"] = "string", ["turn-id"] = "string" };
  public enum Command { None, Hook, Notify, Invalid }
  public sealed record Signal(string Kind, string Key, bool Continued);
  /// <summary>
  /// Only a lowercase prefix is needed for an argument to count as a Codex flag, but the flag must
  /// then match exactly: "--PRIROVIA-CODEX-HOOK" gives Invalid. A second Codex flag or any other
  /// "--prirovia-" flag also gives Invalid.
  /// </summary>
  public static Command Read(IReadOnlyList<string> args, out string? payload) {
    payload = null;
    var codex = args.Where(argument => argument.ToLowerInvariant().StartsWith("--prirovia-codex", StringComparison.Ordinal)).ToArray();
    if (codex.Length == 0) return Command.None;
    var other = args.Count(argument => argument.ToLowerInvariant().StartsWith("--prirovia-", StringComparison.Ordinal) && !argument.ToLowerInvariant().StartsWith("--prirovia-codex", StringComparison.Ordinal));
    var positional = args.Where(argument => !argument.StartsWith("--", StringComparison.Ordinal)).ToArray();
    if (codex.Length != 1 || other != 0) return Command.Invalid;
    if (codex[0] == Argument) return positional.Length == 0 ? Command.Hook : Command.Invalid;
    // Notify needs exactly one positional argument of at most 1,048,576 characters, so
    // ["--prirovia-codex-notify", "{}"] yields Notify with payload "{}".
    if (codex[0] != NotifyArgument || positional.Length != 1 || positional[0].Length > 1048576) return Command.Invalid;
    payload = positional[0];
    return Command.Notify;
  }
  public static Signal? ClassifyHook(ReadOnlySpan<byte> input) {
    var fields = ScanKeys(input, HookKeys);
    if (fields?.GetValueOrDefault("hook_event_name") is not string name || !EventName().IsMatch(name)) return null;
    // A turn_id that is missing or fails IdPattern falls back to session_id, and if neither is
    // valid no signal is made.
    if ((Id(fields.GetValueOrDefault("turn_id")) ?? Id(fields.GetValueOrDefault("session_id"))) is not { } key) return null;
    return name switch {
      "Stop" => new("turn-complete", key, fields.GetValueOrDefault("stop_hook_active") as bool? == true),
      "PermissionRequest" => new("needs-approval", key, false),
      _ => null
    };
  }
  public static Signal? ClassifyNotify(string? payload) {
    var fields = payload is null ? null : ScanKeys(Encoding.UTF8.GetBytes(payload), NotifyKeys);
    // Only "agent-turn-complete" counts here, and Continued is always false for it.
    return fields?.GetValueOrDefault("type") as string == "agent-turn-complete" &&
      (Id(fields!.GetValueOrDefault("turn-id")) ?? Id(fields!.GetValueOrDefault("thread-id"))) is { } key
        ? new("turn-complete", key, false)
        : null;
  }
  /// <summary>
  /// A valid id is 1 to 128 printable ASCII characters with no spaces.
  /// </summary>
  static string? Id(object? value) => value is string text && IdPattern().IsMatch(text) ? text : null;
  /// <summary>
  /// The fixed prefix and NUL separator come before the id, and the result is 64 lowercase hex
  /// characters, which is what SessionKeyPattern requires.
  /// </summary>
  public static string SessionKey(string id) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("prirovia-codex-turn-v1\0" + id)));
  public static JsonObject Handoff(Signal signal, double occurredAtMs) {
    // The same rules are checked again by IsHandoff, and any failure here throws instead of
    // returning null.
    if (!Kinds.Contains(signal.Kind) ||
      !JsJson.IsSafeInteger(occurredAtMs) || occurredAtMs <= 0 || signal.Continued && signal.Kind != "turn-complete") {
      throw new ArgumentException("codex-hook-handoff-invalid");
    }
    return new JsonObject {
      ["version"] = 1, ["operation"] = "codex-hook", ["kind"] = signal.Kind,
      ["sessionKey"] = SessionKey(signal.Key), ["occurredAtMs"] = occurredAtMs, ["continued"] = signal.Continued
    };
  }
  /// <summary>
  /// This checks only the operation, so a malformed handoff can still be recognised and then
  /// rejected by IsHandoff.
  /// </summary>
  public static bool IsHandoffShape(JsonNode? value) => value is JsonObject node && JsJson.Str(node["operation"]) == "codex-hook";
  public static bool IsHandoff(JsonNode? value) => value is JsonObject node &&
    string.Join(",", node.Select(pair => pair.Key).Order(StringComparer.Ordinal)) == "continued,kind,occurredAtMs,operation,sessionKey,version" &&
    JsJson.Num(node["version"]) == 1 && JsJson.Str(node["operation"]) == "codex-hook" &&
    JsJson.Str(node["kind"]) is { } kind && Kinds.Contains(kind) &&
    JsJson.Str(node["sessionKey"]) is { } sessionKey && SessionKeyPattern().IsMatch(sessionKey) &&
    JsJson.Num(node["occurredAtMs"]) is { } at && JsJson.IsSafeInteger(at) && at > 0 &&
    JsJson.Bool(node["continued"]) is { } continued && (!continued || kind == "turn-complete");
  [GeneratedRegex("^[\\x21-\\x7e]{1,128}\\z")]
  private static partial Regex IdPattern();
  [GeneratedRegex("^[A-Za-z]{1,40}\\z")]
  private static partial Regex EventName();
  [GeneratedRegex("^[0-9a-f]{64}\\z")]
  private static partial Regex SessionKeyPattern();
}
