/*
 * Decides whether a packaged build carries a usable native session-kernel component under its
 * resources folder. Resolve returns None when the build is unpackaged or no component folder
 * exists, and Unavailable when something is present but fails a check. Otherwise it returns a
 * record with the executable path and its declared SHA-256. Every check that can throw runs inside
 * a try, so ValidateFile's exception and any parse or IO error also end as Unavailable.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Host;

/// <summary>Validates a package-pinned native session-kernel component.</summary>
public sealed record PackagedKernelComponent(bool Enabled, string? Executable = null, string? Sha256 = null) {
  public static readonly PackagedKernelComponent None = new(false);
  public static readonly PackagedKernelComponent Unavailable = new(true);
  /// <summary>
  /// Unavailable is enabled but has no executable or hash, so None and Unavailable both read false
  /// and only a fully resolved record is usable.
  /// </summary>
  public bool Usable => Enabled && Executable is not null && Sha256 is not null;
  public static PackagedKernelComponent Resolve(bool packaged, string resourcesPath, string version) {
    if (!packaged) return None;
    var resources = Path.GetFullPath(resourcesPath);
    var component = Path.Combine(resources, "native-session-kernel");
    // A plain file holding the component folder's name is a broken layout, not an absent one, so
    // it yields Unavailable.
    try { if (!new DirectoryInfo(component).Exists) return File.Exists(component) ? Unavailable : None; }
    catch { return Unavailable; }
    try {
      foreach (var item in new[] { resources, component }) {
        var info = new DirectoryInfo(item);
        // Rejects reparse points and any folder whose resolved full name differs ordinally from
        // the given path, once trailing backslashes are ignored.
        if (!info.Exists || (info.Attributes & FileAttributes.ReparsePoint) != 0 || !string.Equals(info.FullName.TrimEnd('\\'), item.TrimEnd('\\'), StringComparison.Ordinal)) return Unavailable;
      }
      var manifestPath = Path.Combine(component, "component-manifest.json");
      var identityPath = Path.Combine(resources, "desktop-build-identity.json");
      ValidateFile(manifestPath, 32 * 1024);
      ValidateFile(identityPath, 64 * 1024);
      if (JsJson.Parse(File.ReadAllText(manifestPath)) is not JsonObject manifest
        || JsJson.Parse(File.ReadAllText(identityPath)) is not JsonObject identity
        || JsJson.Num(manifest["schemaVersion"]) is not 1 || JsJson.Str(manifest["component"]) != "native-session-kernel"
        || JsJson.Num(manifest["abiVersion"]) is not 1 || JsJson.Bool(manifest["signaturesVerified"]) is not true
        || JsJson.Num(identity["schemaVersion"]) is not 1
        || !MatchesPattern(Hex40(), manifest["sourceRevision"]) || !MatchesPattern(Hex40(), manifest["sourceTree"])
        || !MatchesPattern(Candidate(), manifest["candidateId"]) || !MatchesPattern(BuildId(), manifest["buildId"])
        || JsJson.Str(manifest["productVersion"]) != version || JsJson.Num(manifest["protocolCompatibilityEpoch"]) is not 1
      ) return Unavailable;
      // These four fields must match between the two files, so a component from another revision,
      // build or product version is refused; the null test stops a key missing from both from
      // passing as equal.
      foreach (var key in new[] { "sourceRevision", "buildId", "productVersion", "protocolCompatibilityEpoch" })
        if (!JsJson.DeepEquals(manifest[key], identity[key]) || manifest[key] is null) return Unavailable;
      if (manifest["files"]?["prirovia_session_host.exe"] is not JsonObject file || !MatchesPattern(Sha(), file["sha256"]) || !JsJson.IsSafeInteger(JsJson.Num(file["sizeBytes"]))) return Unavailable;
      var executable = Path.Combine(component, "prirovia_session_host.exe");
      ValidateFile(executable, 128L * 1024 * 1024);
      // The on-disk length must equal the declared size exactly; the hash is only passed on here,
      // not computed.
      if (new FileInfo(executable).Length != JsJson.Num(file["sizeBytes"])) return Unavailable;
      return new(true, executable, JsJson.Str(file["sha256"]));
    } catch { return Unavailable; }
  }
  /// <summary>
  /// The file must exist, must not be a reparse point, must be between 1 and limit bytes and must
  /// resolve to the same full path, compared case-insensitively.
  /// </summary>
  internal static void ValidateFile(string path, long limit) {
    var info = new FileInfo(path);
    if (!info.Exists || (info.Attributes & FileAttributes.ReparsePoint) != 0 || info.Length < 1 || info.Length > limit
      || !string.Equals(Path.GetFullPath(info.FullName), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("invalid-component");
  }
  internal static bool MatchesPattern(Regex regex, JsonNode? node) => JsJson.Str(node) is { } text && regex.IsMatch(text);
  private static Regex Hex40() => new(@"^[a-f0-9]{40}\z");
  private static Regex Candidate() => new(@"^[a-zA-Z0-9._-]{8,120}\z");
  private static Regex BuildId() => new(@"^[a-f0-9-]{36}\z");
  private static Regex Sha() => new(@"^[a-f0-9]{64}\z");
}
