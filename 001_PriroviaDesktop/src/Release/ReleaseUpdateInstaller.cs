/*
 * Downloads a release installer named by a manifest artifact, checks it and hands it to a
 * launcher, publishing each step as an immutable state record. InstallAsync moves through the
 * phases downloading, verifying, launching and launched, or ends in failed, and passes every new
 * state to Set, which forwards it to the optional OnChange callback. Before fetching, the URL must
 * be https with an allowed origin and a file name that InstallerFileName accepts for the platform.
 * After the body is streamed to a .partial file, size and SHA-256 are compared, the file is
 * renamed, and the injected or default signature verifier runs before launch.
 */
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

namespace Prirovia.Desktop.Release;

// Downloads the verified release installer and launches it (Windows Authenticode .exe / macOS .dmg).
// The platform signature check is injected; the default verifies the Authenticode certificate
// subject/publisher match the signed manifest before launch. Only trusted artifact URLs are fetched,
// redirects are refused, bytes are checked against the signed size/SHA-256, and the request is bounded
// by a timeout.
public sealed record ReleaseUpdateInstallerOptions
{
  /// <summary>Staging directory for downloaded installers; cleared before each download.</summary>
  public required string DownloadDirectory { get; init; }
  /// <summary>
  /// Selects the InstallerExtensions entry; InstallAsync proceeds only for "win32" or "darwin", and
  /// the default verifier accepts only "win32".
  /// </summary>
  public string Platform { get; init; } = "win32";
  /// <summary>
  /// Each entry is parsed with ReleaseUpdateContract.ParseUrl and reduced to its Origin, then
  /// compared ordinally with the artifact URL's origin, so the forms must match exactly.
  /// </summary>
  public required IReadOnlyList<string> AllowedArtifactOrigins { get; init; }
  /// <summary>
  /// Wrapped in a new HttpClient per download with disposeHandler false, so the handler stays
  /// usable after each install.
  /// </summary>
  public required HttpMessageHandler Http { get; init; }
  /// <summary>
  /// When null, the constructor substitutes DefaultSignatureVerifier once.
  /// </summary>
  public InstallerSignatureVerifier? VerifySignature { get; init; }
  /// <summary>
  /// Any non-empty string returned is treated as a launch failure.
  /// </summary>
  public required InstallerLauncher Launch { get; init; }
  /// <summary>
  /// Called synchronously from Set; after the first ConfigureAwait(false) it may run on a
  /// thread-pool thread.
  /// </summary>
  public Action<ReleaseUpdateInstallState>? OnChange { get; init; }
  /// <summary>
  /// 1,800,000 ms is 30 minutes, and it covers the whole request including the body, because
  /// HttpClient's own timeout is disabled.
  /// </summary>
  public int TimeoutMs { get; init; } = 1_800_000;
}

public sealed record ReleaseUpdateInstallState(
    string Phase, string? Version, long ReceivedBytes, long TotalBytes, string? ErrorCode)
{
  /// <summary>
  /// Only these three phases block a new InstallAsync; idle, launched and failed allow another
  /// attempt.
  /// </summary>
  public bool Busy => Phase is "downloading" or "verifying" or "launching";

  public static readonly ReleaseUpdateInstallState Idle =
      new("idle", null, 0, 0, null);
}

public sealed partial class ReleaseUpdateInstaller
{
  private ReleaseUpdateInstallerOptions options;
  private ReleaseUpdateInstallState current;
  private readonly InstallerSignatureVerifier verifySignature;
  /// <summary>
  /// A platform missing from this map makes InstallerFileName reject every URL.
  /// </summary>
  private static readonly Dictionary<string, string[]> InstallerExtensions = new()
  {
    ["win32"] = [".exe"],
    ["darwin"] = [".dmg"],
  };

  /// <summary>
  /// Marks expiry of the internal timer, as opposed to caller cancellation, so ErrorCode can report
  /// update-download-timeout.
  /// </summary>
  private sealed class DownloadTimeoutException : Exception
  {
    public DownloadTimeoutException() : base("aborted") { }
  }

  public ReleaseUpdateInstaller(ReleaseUpdateInstallerOptions options)
  {
    this.options = options;
    this.current = ReleaseUpdateInstallState.Idle;
    this.verifySignature = options.VerifySignature ?? DefaultSignatureVerifier;
  }

  public ReleaseUpdateInstallState State => current;
  public bool Busy => current.Busy;

  private void Set(ReleaseUpdateInstallState next)
  {
    current = next;
    options.OnChange?.Invoke(current);
  }

  /// <summary>
  /// The first character must be alphanumeric and there are 1 to 160 characters in all; no
  /// separators are allowed, so the name stays one component. \z also rejects a trailing newline.
  /// </summary>
  [GeneratedRegex(
      @"^[A-Za-z0-9][A-Za-z0-9._-]{0,159}\z")]
  private static partial Regex InstallerName();

  private static string Extension(string name)
  {
    // dot > 0 gives "" for names that only start with a dot; "a.tar.gz" yields ".gz".
    int dot = name.LastIndexOf('.');
    return dot > 0 ? name.Substring(dot) : "";
  }

  // Derives the installer file name from the artifact URL and checks it against the installer
  // extensions allowed for the platform.
  public static string InstallerFileName(string artifactUrl, string platform)
  {
    var parsed = new Uri(artifactUrl);
    // Only the last path segment is used: ".../x/Setup%201.exe" unescapes to "Setup 1.exe", which
    // the regex rejects because of the space. A trailing slash yields "", which also fails.
    var path = parsed.AbsolutePath.Split('/').LastOrDefault() ?? "";
    var lastSegment = Uri.UnescapeDataString(path);
    // Lower-casing lets ".EXE" match ".exe".
    var ext = Extension(lastSegment).ToLowerInvariant();
    string[]? allowed;
    if (!InstallerName().IsMatch(lastSegment)
        || !InstallerExtensions.TryGetValue(platform, out allowed)
        || !allowed.Contains(ext))
    {
      throw new ReleaseUpdateContractException(
          "update-artifact-unsupported", "此平台的更新发布物不是可安装的安装包。");
    }
    return lastSegment;
  }

  /// <summary>
  /// Returns true on an exact trimmed match. Otherwise it splits the subject into key=value
  /// attributes and accepts a CN or O value equal to the trimmed publisher. For example, subject
  /// CN=Example App, O="Example, Inc.", C=US matches publisher Example, Inc. through O.
  /// </summary>
  public static bool SubjectMatchesPublisher(string subject, string publisher)
  {
    var expected = ReleaseUpdateContract.JsTrim(publisher);
    // An empty publisher never matches, even an empty subject.
    if (expected.Length == 0)
    {
      return false;
    }
    if (ReleaseUpdateContract.JsTrim(subject) == expected)
    {
      return true;
    }
    var attributes = new List<(string Key, string Value)>();
    var key = new System.Text.StringBuilder();
    var value = new System.Text.StringBuilder();
    var inKey = true;
    var quoted = false;
    // Keys are trimmed and upper-cased, so "cn" counts as CN. Empty keys, as from ",,", are
    // dropped, and the parser resets to key mode.
    void CommitAttribute()
    {
      var normalized = ReleaseUpdateContract.JsTrim(key.ToString());
      if (normalized.Length > 0)
      {
        attributes.Add((normalized.ToUpperInvariant(), ReleaseUpdateContract.JsTrim(value.ToString())));
      }
      key.Clear();
      value.Clear();
      inKey = true;
    }
    for (var index = 0; index < subject.Length; index++)
    {
      var character = subject[index];
      if (inKey)
      {
        // Only the first '=' ends the key; later ones become part of the value.
        if (character == '=')
        {
          inKey = false;
        }
        else if (character == ',')
        {
          CommitAttribute();
        }
        else
        {
          key.Append(character);
        }
        continue;
      }
      if (character == '"')
      {
        // Inside quotes a doubled quote is a literal quote, and the second one is skipped.
        if (quoted && index + 1 < subject.Length && subject[index + 1] == '"')
        {
          value.Append('"');
          index++;
        }
        else
        {
          // Quote characters themselves are not stored; they only toggle whether commas end the
          // value.
          quoted = !quoted;
        }
        continue;
      }
      if (character == ',' && !quoted)
      {
        CommitAttribute();
        continue;
      }
      value.Append(character);
    }
    // Commits the last attribute, which has no trailing comma.
    CommitAttribute();
    return attributes.Any(attribute =>
        (attribute.Key == "CN" || attribute.Key == "O") && attribute.Value == expected);
  }

  // Verifies the Authenticode signature through WinVerifyTrust and matches the signing certificate's
  // subject against the signed publisher. Any platform other than Windows fails verification.
  public static Task DefaultSignatureVerifier(string filePath, string publisher, string platform) =>
      Task.Run(() => VerifyAuthenticode(filePath, publisher, platform, cacheOnlyUrlRetrieval: false));

  /// <summary>
  /// Checks in a fixed order (platform, WinVerifyTrust, signer certificate, subject match), and
  /// every failure raises the same update-artifact-signature-invalid code.
  /// </summary>
  public static void VerifyAuthenticode(
      string filePath, string publisher, string platform, bool cacheOnlyUrlRetrieval)
  {
    ReleaseUpdateContractException Fail() => new(
        "update-artifact-signature-invalid", "安装包的系统签名校验未通过。");
    // So a darwin install without an injected verifier always ends failed at this check.
    if (platform != "win32" || !OperatingSystem.IsWindows())
    {
      throw Fail();
    }
    // WinTrust.Verify returns the raw WinVerifyTrust status, and only 0 counts as trusted.
    if (WinTrust.Verify(filePath, cacheOnlyUrlRetrieval) != 0)
    {
      throw Fail();
    }
    string subject;
    try
    {
      // Any exception here, such as one from a file without an embedded signature, becomes the
      // same failure.
      using (var certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(filePath)))
      {
        subject = certificate.Subject;
      }
    }
    catch (Exception)
    {
      throw Fail();
    }
    if (!SubjectMatchesPublisher(subject, publisher))
    {
      throw Fail();
    }
  }

  /// <summary>
  /// Caller cancellation is not caught by the timeout filter, so it and redirect errors map to
  /// update-download-failed.
  /// </summary>
  private static string ErrorCode(Exception error) => error switch
  {
    ReleaseUpdateContractException contract => contract.Code,
    DownloadTimeoutException => "update-download-timeout",
    _ => "update-download-failed",
  };

  /// <summary>
  /// Returns the current state unchanged while busy. Exceptions inside the try become a failed
  /// state with a code instead of being thrown.
  /// </summary>
  public async Task<ReleaseUpdateInstallState> InstallAsync(
      DesktopReleaseArtifact artifact, string version, CancellationToken cancellation = default)
  {
    if (Busy)
    {
      return current;
    }
    var platform = options.Platform;
    // TotalBytes comes from the manifest size, so progress is measured against the signed value.
    Set(new ReleaseUpdateInstallState("downloading", version, 0, artifact.SizeBytes, null));
    // Tracks the file to delete on failure: null until paths are known, then the .partial file,
    // then the renamed installer, and null again after a successful launch.
    string? partialPath = null;
    try
    {
      if (platform != "win32" && platform != "darwin")
      {
        throw new ReleaseUpdateContractException(
            "update-artifact-unsupported", "此平台请从官网手动下载更新。");
      }
      // An unparsable URL throws UriFormatException, which is reported as update-download-failed.
      var url = ReleaseUpdateContract.ParseUrl(artifact.Url)
          ?? throw new UriFormatException();
      var allowed = options.AllowedArtifactOrigins.Select(origin =>
          ReleaseUpdateContract.ParseUrl(origin)?.Origin)
          .ToHashSet(StringComparer.Ordinal);
      if (url.Protocol != "https:" || !allowed.Contains(url.Origin))
      {
        throw new ReleaseUpdateContractException(
            "untrusted-update-origin", "更新地址不属于允许的官方来源。");
      }
      var installerFile = InstallerFileName(artifact.Url, platform);
      // The staging layout is DownloadDirectory/version/installer name.
      var versionDirectory = System.IO.Path.Combine(options.DownloadDirectory, version);
      // Previously staged installers are removed before the new one is written.
      if (System.IO.Directory.Exists(options.DownloadDirectory))
      {
        // The whole staging tree, including other versions, is removed.
        System.IO.Directory.Delete(options.DownloadDirectory, recursive: true);
      }
      System.IO.Directory.CreateDirectory(versionDirectory);
      var finalPath = System.IO.Path.Combine(versionDirectory, installerFile);
      partialPath = finalPath + ".partial";

      using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
      {
        // The timer starts before the request, so header wait, body and redirect checks all fall
        // within TimeoutMs.
        timeout.CancelAfter(options.TimeoutMs);
        using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
        {
          long received = 0;
          try
          {
            // The infinite timeout leaves the linked token as the only time limit.
            using (var http = new HttpClient(options.Http, disposeHandler: false)
            {
              Timeout = System.Threading.Timeout.InfiniteTimeSpan,
            })
            {
              using (var request = new HttpRequestMessage(HttpMethod.Get, new Uri(url.Href)))
              {
                Protocol.FetchSemantics.NoStore(request);
                // ResponseHeadersRead lets the body be streamed in chunks instead of buffered.
                using (var response = await http
                    .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token)
                    .ConfigureAwait(false))
                {
                  var status = (int)response.StatusCode;
                  // A 3xx status catches an unfollowed redirect; a changed RequestUri catches one
                  // the handler followed. Both end as update-download-failed.
                  if (status >= 300 && status < 400
                      || response.RequestMessage?.RequestUri is { } finalUri && finalUri != new Uri(url.Href))
                  {
                    throw new HttpRequestException("redirect");
                  }
                  if (status < 200 || status > 299)
                  {
                    throw new ReleaseUpdateContractException(
                        "update-download-http-error", $"更新下载失败（HTTP {status}）。");
                  }
                  await using (var body = await response.Content
                      .ReadAsStreamAsync(timeout.Token)
                      .ConfigureAwait(false))
                  {
                    await using (var file = new FileStream(
                        partialPath, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                      var buffer = new byte[65536];
                      long lastReported = 0;
                      while (true)
                      {
                        var read = await body.ReadAsync(buffer, timeout.Token).ConfigureAwait(false);
                        if (read == 0)
                        {
                          break;
                        }
                        received += read;
                        // Checked before hashing and writing, so an oversized body stops as soon
                        // as it passes the signed size.
                        if (received > artifact.SizeBytes)
                        {
                          throw new ReleaseUpdateContractException(
                              "update-artifact-size-mismatch",
                              "下载的安装包大小与清单不一致。");
                        }
                        hash.AppendData(buffer, 0, read);
                        await file.WriteAsync(buffer.AsMemory(0, read), timeout.Token)
                            .ConfigureAwait(false);
                        // Throttles progress updates: with 64 KiB reads, one update about every 8
                        // reads, plus one at the exact expected size.
                        if (received - lastReported >= 512 * 1024 || received == artifact.SizeBytes)
                        {
                          lastReported = received;
                          Set(current with { Phase = "downloading", ReceivedBytes = received });
                        }
                      }
                    }
                  }
                }
              }
            }
          }
          catch (OperationCanceledException) when (timeout.IsCancellationRequested
              && !cancellation.IsCancellationRequested)
          {
            // Reached only when the linked timer fired and the caller's token did not.
            throw new DownloadTimeoutException();
          }

          Set(current with { Phase = "verifying", ReceivedBytes = received });
          // Catches short bodies; long ones were already stopped in the loop.
          if (received != artifact.SizeBytes)
          {
            throw new ReleaseUpdateContractException(
                "update-artifact-size-mismatch", "下载的安装包大小与清单不一致。");
          }
          // Compares lowercase hex ordinally, so the manifest digest must be lowercase.
          if (Convert.ToHexStringLower(hash.GetHashAndReset()) != artifact.Sha256)
          {
            throw new ReleaseUpdateContractException(
                "update-artifact-sha256-mismatch", "下载的安装包校验值与签名清单不一致。");
          }
          // The installer gets its final name only after size and hash match.
          System.IO.File.Move(partialPath, finalPath, overwrite: true);
          // Keeps cleanup pointed at the installer, so a failed signature check or launch deletes
          // it.
          partialPath = finalPath;
          await verifySignature(finalPath, artifact.Publisher, platform)
              .ConfigureAwait(false);
          Set(current with { Phase = "launching" });
          var launch = await options.Launch(finalPath).ConfigureAwait(false);
          if (!string.IsNullOrEmpty(launch))
          {
            throw new ReleaseUpdateContractException(
                "update-installer-launch-failed", "无法启动安装程序。");
          }
          // On success the launched installer is kept on disk.
          partialPath = null;
          Set(current with { Phase = "launched" });
        }
      }
    }
    catch (Exception error)
    {
      // Deletion is best-effort; its errors are swallowed so the failed state is still published.
      if (partialPath is not null)
      {
        try
        {
          System.IO.File.Delete(partialPath);
        }
        catch (Exception)
        {
        }
      }
      // Keeps Version and the last ReceivedBytes, which shows how far the download got.
      Set(current with { Phase = "failed", ErrorCode = ErrorCode(error) });
    }
    return current;
  }

  /// <summary>
  /// Calls WinVerifyTrust through P/Invoke with no UI and without revocation checks.
  /// </summary>
  private static class WinTrust
  {
    private static readonly Guid GenericVerifyV2 =
        new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
    private const uint UiNone = 2;
    private const uint RevokeNone = 0;
    private const uint ChoiceFile = 1;
    private const uint StateActionVerify = 1;
    private const uint StateActionClose = 2;
    private const uint CacheOnlyUrlRetrieval = 0x00001000;
    [System.Runtime.InteropServices.StructLayout(
        System.Runtime.InteropServices.LayoutKind.Sequential,
        CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private struct FileInfo
    {
      public uint cbStruct;
      public IntPtr pcwszFilePath;
      public IntPtr hFile;
      public IntPtr pgKnownSubject;
    }
    private struct TrustData
    {
      public uint cbStruct;
      public IntPtr pPolicyCallbackData;
      public IntPtr pSIPClientData;
      public uint dwUIChoice;
      public uint fdwRevocationChecks;
      public uint dwUnionChoice;
      public IntPtr pFile;
      public uint dwStateAction;
      public IntPtr hWVTStateData;
      public IntPtr pwszURLReference;
      public uint dwProvFlags;
      public uint dwUIContext;
      public IntPtr pSignatureSettings;
    }
    [System.Runtime.InteropServices.DllImport(
        "wintrust.dll", ExactSpelling = true, EntryPoint = "WinVerifyTrust")]
    private static extern int WinVerifyTrust(
        IntPtr hwnd, ref Guid action, ref TrustData data);
    /// <summary>
    /// Calls WinVerifyTrust twice, first to verify and then to close the state data; only the first
    /// result is returned. Both unmanaged buffers are freed in finally.
    /// </summary>
    public static int Verify(string path, bool cacheOnly)
    {
      var pathPtr = System.Runtime.InteropServices.Marshal.StringToHGlobalUni(path);
      IntPtr filePtr = IntPtr.Zero;
      try
      {
        var fileInfo = new FileInfo
        {
          cbStruct = (uint)System.Runtime.InteropServices.Marshal.SizeOf<FileInfo>(),
          pcwszFilePath = pathPtr,
        };
        // The struct is copied to unmanaged memory so TrustData.pFile can point to it. pathPtr
        // must stay alive until both calls finish.
        filePtr = System.Runtime.InteropServices.Marshal.AllocHGlobal(
            System.Runtime.InteropServices.Marshal.SizeOf<FileInfo>());
        System.Runtime.InteropServices.Marshal.StructureToPtr(fileInfo, filePtr, false);
        var data = new TrustData
        {
          cbStruct = (uint)System.Runtime.InteropServices.Marshal.SizeOf<TrustData>(),
          dwUIChoice = UiNone,
          fdwRevocationChecks = RevokeNone,
          dwUnionChoice = ChoiceFile,
          pFile = filePtr,
          dwStateAction = StateActionVerify,
          dwProvFlags = cacheOnly ? CacheOnlyUrlRetrieval : 0,
        };
        var action = GenericVerifyV2;
        var result = WinVerifyTrust(IntPtr.Zero, ref action, ref data);
        // The close call releases the state that verify stored in hWVTStateData; its result is
        // ignored.
        data.dwStateAction = StateActionClose;
        WinVerifyTrust(IntPtr.Zero, ref action, ref data);
        return result;
      }
      finally
      {
        if (filePtr != IntPtr.Zero)
        {
          System.Runtime.InteropServices.Marshal.FreeHGlobal(filePtr);
        }
        System.Runtime.InteropServices.Marshal.FreeHGlobal(pathPtr);
      }
    }
  }
}
