/*
 * Builds a short title for a remote terminal pane from the window title the remote side reports,
 * the prompt line the user submitted and the line under the cursor. NoteCommand parses a submitted
 * prompt into a directory and a command, stores a sanitized directory and a command label in a
 * RemoteTerminalTitleState, and records the window-title sequence number current at that moment.
 * Title prefers a window title whose sequence is newer than that number, then the stored label,
 * then a directory. Every pattern is built through JsText, so whitespace and dot follow JavaScript
 * rules and each match has a one-second timeout.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Prirovia.Desktop.Host.Terminal;

/// <summary>
/// Regex pieces that follow JavaScript's \s and . rather than .NET's.
/// </summary>
internal static class JsText
{
	// TAB LF VT FF CR, SPACE, NBSP, OGHAM SPACE, EN QUAD..HAIR SPACE, LINE SEPARATOR,
	// PARAGRAPH SEPARATOR, NARROW NO-BREAK SPACE, MEDIUM MATHEMATICAL SPACE,
	// IDEOGRAPHIC SPACE, BYTE-ORDER MARK
	public const string Space =
		"\\t\\n\\v\\f\\r \\u00a0\\u1680\\u2000-\\u200a\\u2028\\u2029" +
		"\\u202f\\u205f\\u3000\\ufeff";

	// Any character but line terminators, as the JS source writes them ([^\n\r\u2028\u2029])
	public const string Dot = "[^\\n\\r\\u2028\\u2029]";

	/// <summary>
	/// Matches exactly the characters in Space, so Trim agrees with SpaceRun and TrailingSpace;
	/// unlike char.IsWhiteSpace it counts U+FEFF and not U+0085.
	/// </summary>
	internal static bool IsSpace(char c) => c is >= '\u2000' and <= '\u200a'
		or '\u2028' or '\u2029' or '\u202f' or '\u205f' or '\u3000' or '\ufeff'
		or '\t' or '\n' or '\u000b' or '\u000c' or '\r' or ' ' or '\u00a0' or '\u1680';

	/// <summary>
	/// An all-space string trims to "".
	/// </summary>
	internal static string Trim(string text) => TrimEnd(TrimStart(text));
	internal static string TrimStart(string text)
	{
		var start = 0;
		while (start < text.Length && IsSpace(text[start])) start++;
		return text[start..];
	}

	internal static string TrimEnd(string text)
	{
		var end = text.Length;
		while (end > 0 && IsSpace(text[end - 1])) end--;
		return text[..end];
	}

	/// <summary>
	/// Builds a culture-invariant regex with a one-second match timeout.
	/// </summary>
	internal static Regex Pattern(string pattern, RegexOptions options = RegexOptions.None)
		=> new(pattern, options | RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
}

public sealed record ParsedPrompt(string Dir, string Command);

/// <summary>
/// Window/pane titles for remote sessions.
/// </summary>
public static class RemoteTerminalTitle
{
	/// <summary>
	/// Default cap for whole titles; directory and command labels are cut to 24 instead.
	/// </summary>
	public const int TitleMax = 48;

	/// <summary>
	/// Finds a high surrogate with no low one after it, or a low surrogate with no high one before
	/// it; removing these leaves well-formed UTF-16.
	/// </summary>
	private static readonly Regex LoneSurrogate = JsText.Pattern(
		"[\\uD800-\\uDBFF](?![\\uDC00-\\uDFFF])|(?<![\\uD800-\\uDBFF])[\\uDC00-\\uDFFF]");
	/// <summary>
	/// C0, DEL and C1 controls plus the line and paragraph separators; each run becomes one space.
	/// </summary>
	private static readonly Regex ControlRun = JsText.Pattern(
		"[\\x00-\\x1f\\x7f-\\x9f\\u2028\\u2029]+");
	private static readonly Regex SpaceRun = JsText.Pattern(
		"[" + JsText.Space + "]+");
	private static readonly Regex TrailingSpace = JsText.Pattern(
		"[" + JsText.Space + "]+\\z");

	private static readonly Regex TrailingSeparators = JsText.Pattern("[\\\\/]+\\z");
	private static readonly Regex DriveOnly = JsText.Pattern("\\A[A-Za-z]:\\z");
	private static readonly Regex Separators = JsText.Pattern("[\\\\/]");
	private static readonly string NonSpace = "[^" + JsText.Space + "]";
	/// <summary>
	/// The path must start with a drive root, a UNC prefix, a slash or a provider name and colon,
	/// and it runs up to "&gt;". "PS C:\Users\me&gt; git status" gives "C:\Users\me" and "git
	/// status".
	/// </summary>
	private static readonly Regex PowerShellPrompt = JsText.Pattern(
		"\\APS ((?:[A-Za-z]:\\\\|\\\\\\\\|/|[A-Za-z]+:)[^>]*)>" + "(?: (" + JsText.Dot + "*))?\\z");
	/// <summary>
	/// No space is needed after "&gt;", so "C:\src&gt;dir" gives "C:\src" and "dir".
	/// </summary>
	private static readonly Regex CmdPrompt = JsText.Pattern(
		"\\A([A-Za-z]:\\\\[^>]*)>(" + JsText.Dot + "*)\\z");
	private static readonly Regex ZshPrompt = JsText.Pattern(
		"\\A[A-Za-z0-9._-]+@[A-Za-z0-9._-]+ (" + NonSpace + "+) [%#]" + "(?: (" + JsText.Dot + "*))?\\z");
	/// <summary>
	/// The lazy path stops at the first $ or # that can end the prompt, so "me@box:~/src$ ls" gives
	/// "~/src" and "ls".
	/// </summary>
	private static readonly Regex BashPrompt = JsText.Pattern(
		"\\A[A-Za-z0-9._-]+@[A-Za-z0-9._-]+:(" + NonSpace + "+?)[$#]" + "(?: (" + JsText.Dot + "*))?\\z");
	private static readonly Regex MacBashPrompt = JsText.Pattern(
		"\\A[A-Za-z0-9._-]+:(" + NonSpace + "+) [A-Za-z0-9._-]+[$#]" + "(?: (" + JsText.Dot + "*))?\\z");
	/// <summary>
	/// Strips at most one quote at each end.
	/// </summary>
	private static readonly Regex Quote = JsText.Pattern("\\A[\"']|[\"']\\z");
	private static readonly Regex ScriptExtension = JsText.Pattern(
		"\\.(exe|cmd|bat|ps1|sh|js|mjs)\\z", RegexOptions.IgnoreCase);
	private static readonly Regex Assignment = JsText.Pattern("\\A[A-Za-z_][A-Za-z0-9_]*=");

	private static readonly Dictionary<string, string> Known = new(StringComparer.Ordinal)
	{
		["claude"] = "Claude Code",
		["codex"] = "Codex",
		["gemini"] = "Gemini",
		["aider"] = "Aider",
		["opencode"] = "OpenCode",
		["qwen"] = "Qwen Code",
		["cursor-agent"] = "Cursor Agent",
		["copilot"] = "Copilot",
		["amp"] = "Amp",
		["goose"] = "Goose",
		["kimi"] = "Kimi",
		["crush"] = "Crush",
	};

	/// <summary>
	/// For these commands CommandLabel returns null, which clears the stored label so Title falls
	/// back to the directory.
	/// </summary>
	private static readonly HashSet<string> Trivial = new(StringComparer.Ordinal)
	{
		"cd", "chdir", "ls", "ll", "la", "dir", "clear", "cls", "pwd", "echo", "exit", "set", "export",
		"history", "cat", "type", "mkdir", "md", "rm", "rmdir", "del", "cp", "copy", "mv", "move", "ren",
		"touch", "which", "where", "whoami", "z", "pushd", "popd", "set-location", "get-childitem", "gci",
		"sl", "source", ".", "open", "start", "explorer", "code", "env", "unset", "alias",
	};

	/// <summary>
	/// For these programs the label keeps following words, as CommandLabel's loop decides.
	/// </summary>
	private static readonly HashSet<string> Runners = new(StringComparer.Ordinal)
	{
		"npm", "pnpm", "yarn", "bun", "deno", "node", "cargo", "go", "make", "python", "python3", "py",
		"uv", "dotnet", "docker", "flutter", "gradle", "gradlew", "mvn", "rails", "php", "ruby", "java",
		"swift", "xcodebuild", "vite", "next", "turbo", "nx",
	};

	private static readonly HashSet<string> Wrappers = new(StringComparer.Ordinal)
	{
		"sudo", "time", "nohup", "exec", "npx", "bunx", "pnpx", "uvx", "caffeinate",
	};

	/// <summary>
	/// After one of these words the loop takes one more word: "npm run dev" gives "npm run dev",
	/// but "cargo build" stops after "build".
	/// </summary>
	private static readonly string[] Continuations = ["run", "exec", "x", "dlx", "-m", "compose"];
	private static readonly Regex ShellExecutable = JsText.Pattern(
		"\\A(?:" + JsText.Dot + "*[\\\\/])?(?:powershell|pwsh|cmd|conhost|windowsterminal)(?:\\.exe)?\\z",
		RegexOptions.IgnoreCase);
	private static readonly Regex ShellName = JsText.Pattern(
		"\\A(?:Windows PowerShell|命令提示符|Command Prompt|Administrator: " + JsText.Dot + "*)\\z", RegexOptions.IgnoreCase);
	private static readonly Regex UnixShell = JsText.Pattern(
		"\\A-?(?:zsh|bash|sh|fish|login)\\z", RegexOptions.IgnoreCase);
	private static readonly Regex CmdRunning = JsText.Pattern(
		"\\A(?:" + JsText.Dot + "*[\\\\/])?(?:cmd|powershell|pwsh)(?:\\.exe)? - (" + JsText.Dot + "+)\\z", RegexOptions.IgnoreCase);

	/// <summary>
	/// Controls become spaces before lone surrogates are removed and whitespace runs are collapsed.
	/// A longer text is cut to max - 1 characters, so with the ellipsis it is at most max long: 30
	/// characters with max 24 give 23 plus "…". A high surrogate at the cut is dropped so no pair
	/// is split, and trailing space is trimmed so none sits before the ellipsis.
	/// </summary>
	public static string Sanitize(string value, int max = TitleMax)
	{
		var text = JsText.Trim(SpaceRun.Replace(
			LoneSurrogate.Replace(ControlRun.Replace(value, " "), ""), " "));
		if (text.Length <= max) return text;
		// Leave room for the visible ellipsis, then cut at the character boundary
		text = text[..Math.Max(0, max - 1)];
		if (text.Length > 0 && char.IsHighSurrogate(text[^1])) text = text[..^1];
		return JsText.TrimEnd(text) + "…";
	}

	/// <summary>
	/// "C:\Users\me\" gives "me", "C:\" gives "C:\" rather than "C:", and a path of only separators
	/// such as "/" gives its first character.
	/// </summary>
	private static string BaseName(string path)
	{
		var trimmed = TrailingSeparators.Replace(path, "");
		if (trimmed.Length == 0) return path.Length > 0 ? path[..1] : "";
		if (DriveOnly.IsMatch(trimmed)) return trimmed + "\\";
		var parts = Separators.Split(trimmed);
		var last = parts[^1];
		return last.Length > 0 ? last : trimmed;
	}

	/// <summary>
	/// Trailing whitespace goes first, so "me@box:~$ " still matches with no command. Patterns are
	/// tried in order and the first match wins; no match gives null.
	/// </summary>
	public static ParsedPrompt? ParseShellPromptLine(string line)
	{
		var trimmed = TrailingSpace.Replace(line, "");
		var match = PowerShellPrompt.Match(trimmed);
		if (match.Success) return new ParsedPrompt(BaseName(match.Groups[1].Value), JsText.Trim(match.Groups[2].Success ? match.Groups[2].Value : ""));
		match = CmdPrompt.Match(trimmed);
		if (match.Success) return new ParsedPrompt(BaseName(match.Groups[1].Value), JsText.Trim(match.Groups[2].Value));
		match = ZshPrompt.Match(trimmed);
		if (!match.Success) match = BashPrompt.Match(trimmed);
		if (!match.Success) match = MacBashPrompt.Match(trimmed);
		return match.Success ? new ParsedPrompt(BaseName(match.Groups[1].Value), JsText.Trim(match.Groups[2].Success ? match.Groups[2].Value : "")) : null;
	}

	private static string ProgramName(string token)
	{
		var unquoted = Quote.Replace(token, "");
		return ScriptExtension.Replace(BaseName(unquoted), "");
	}

	/// <summary>
	/// Leading VAR=value tokens, wrappers and the PowerShell "&amp;" call operator are skipped, so
	/// "sudo FOO=1 claude --resume" gives "Claude Code". Null means no useful label.
	/// </summary>
	public static string? CommandLabel(string command)
	{
		var tokens = SpaceRun.Split(JsText.Trim(command)).Where(token => token.Length > 0).ToList();
		while (tokens.Count > 0 && (Assignment.IsMatch(tokens[0]) || Wrappers.Contains(tokens[0].ToLowerInvariant()) || tokens[0] == "&")) tokens.RemoveAt(0);
		if (tokens.Count == 0) return null;
		var first = ProgramName(tokens[0]);
		var lower = first.ToLowerInvariant();
		if (first.Length == 0 || Trivial.Contains(lower)) return null;
		if (Known.TryGetValue(lower, out var found)) return found;
		// These keep their second word: "git commit -m x" gives "git commit", and a lone "git"
		// trims to "git".
		if (lower is "git" or "gh" or "ssh") return NullIfEmpty(Sanitize(JsText.Trim(string.Join(" ", new[] { first, tokens.Count > 1 ? ProgramName(tokens[1]) : "" })), 24));
		if (Runners.Contains(lower))
		{
			var parts = new List<string> { first };
			foreach (var token in tokens.Skip(1))
			{
				// An option ends the label, and it never grows past three words.
				if (token.StartsWith('-') || parts.Count >= 3) break;
				// A path token becomes its base name without a script extension, so "node
				// ./bin/cli.js" gives "node cli".
				parts.Add(Separators.IsMatch(token) ? ProgramName(token) : token);
				if (!Continuations.Contains(token)) break;
			}
			return NullIfEmpty(Sanitize(string.Join(" ", parts), 24));
		}
		// Any other program is labelled by its base name, so "./tools/deploy.sh" gives "deploy".
		return NullIfEmpty(Sanitize(first, 24));
	}

	private static string? NullIfEmpty(string value) => value.Length > 0 ? value : null;

	public static bool IsShellWindowTitle(string title)
		=> ShellExecutable.IsMatch(title) || ShellName.IsMatch(title) || UnixShell.IsMatch(title);

	/// <summary>
	/// "cmd.exe - npm run dev" becomes the label of that command, a plain shell title becomes "" so
	/// it never wins in Title, and any other title passes through unchanged.
	/// </summary>
	private static string WindowTitleLabel(string title)
	{
		var cmd = CmdRunning.Match(title);
		if (cmd.Success) return CommandLabel(cmd.Groups[1].Value) ?? "";
		return IsShellWindowTitle(title) ? "" : title;
	}

	/// <summary>
	/// The directory is updated on every parsed prompt, but the label only when a command was
	/// typed. Its sequence number lets Title ignore window titles that were already showing when
	/// the command started.
	/// </summary>
	public static void NoteCommand(RemoteTerminalTitleState state, string line, long windowTitleSeq)
	{
		var parsed = ParseShellPromptLine(line);
		if (parsed is null) return;
		state.Dir = Sanitize(parsed.Dir, 24);
		state.Program = parsed.Command.Length > 0 ? CommandLabel(parsed.Command) : state.Program;
		if (parsed.Command.Length > 0) state.TitleSeqAtCommand = windowTitleSeq;
	}

	/// <summary>
	/// If NoteCommand saw "npm run dev" while the sequence was 5, a window title still at 5 is
	/// ignored and "npm run dev" is shown; a non-shell title at 6 replaces it. With no label, the
	/// cursor line's directory is used, then the stored one, then the sanitized window label.
	/// </summary>
	public static string Title(RemoteTerminalTitleState state, string windowTitle, long windowTitleSeq, string cursorLine)
	{
		var fromWindow = windowTitle.Length > 0 ? WindowTitleLabel(windowTitle) : "";
		if (fromWindow.Length > 0 && windowTitleSeq > state.TitleSeqAtCommand) return Sanitize(fromWindow, TitleMax);
		if (!string.IsNullOrEmpty(state.Program)) return state.Program!;
		var prompt = ParseShellPromptLine(cursorLine);
		var dir = prompt is not null ? Sanitize(prompt.Dir, 24) : state.Dir;
		return dir.Length > 0 ? dir : Sanitize(fromWindow, TitleMax);
	}
}

/// <summary>
/// Carries what NoteCommand learned between calls; Title only reads it.
/// </summary>
public sealed class RemoteTerminalTitleState
{
	public string Dir { get; set; } = "";
	public string? Program { get; set; }
	public long TitleSeqAtCommand { get; set; }
}
