/*
 * Turns a stream of terminal output into a grid of styled cells by running each code point through
 * a small escape-sequence state machine. Write rebuilds surrogate pairs and passes code points to
 * Consume, which routes them by parser state to the ground, escape, CSI or string handlers. Those
 * handlers move cursorState and edit whichever buffer is active, primary or alternate. Every edit
 * stamps the affected rows with the pending revision, and Write publishes it as Revision only if
 * something changed. Lines that scroll off a full-screen primary buffer on a line feed are kept as
 * runs in a bounded history. Readers get rows back as runs through RunsAt, TextAt and HistoryLine.
 */
using System.Text;

namespace Prirovia.Desktop.Host.Terminal;

/// <summary>
/// Virtual terminal emulator core.
///
/// A VT100/xterm state machine (parser + screen model) with no I/O of its own.
/// Output text is fed through Write; state changes are signalled through
/// per-row revisions so callers can frame diffs. Responses that must travel back
/// to the terminal (cursor position reports, device attributes, etc.) are
/// delivered via the constructor's respond callback.
/// </summary>
public sealed class TerminalScreen
{
    /// <summary>
    /// Charset swallows the single designator byte after ESC ( ) * + or after ESC space, # or %.
    /// String accumulates OSC text or skips the body of other strings. StringEscape holds an ESC
    /// seen inside a string until the next byte shows whether it was a terminator.
    /// </summary>
    private enum State
    {
        Ground, Escape, Charset, Csi, String, StringEscape,
    }

    /// <summary>
    /// Caps the number of semicolon-separated groups that Params keeps; later groups are dropped.
    /// </summary>
    private const int MaxParams = 32;
    /// <summary>
    /// Only clamps the stringLength counter; the bodies of strings other than OSC are never stored.
    /// </summary>
    private const int MaxString = 4096;
    /// <summary>
    /// Limits the characters a cell can hold after combining marks are appended, and also the
    /// number of colon sub-parameters Params keeps per group.
    /// </summary>
    private const int MaxCellText = 8;
    /// <summary>
    /// OSC text stops growing at this many characters, and the same limit is passed on when the
    /// title is sanitized.
    /// </summary>
    private const int OscTitleScan = 256;

    /// <summary>
    /// Ground uses this table when the selected set (G1 after SO, otherwise G0) was designated with
    /// '0'. Only codes below 127 are looked up, and characters without an entry print unchanged.
    /// </summary>
    private static readonly Dictionary<char, string> DecLineDrawing = new()
    {
        ['`'] = "◆",
        ['a'] = "▒",
        ['f'] = "°",
        ['g'] = "±",
        ['j'] = "┘",
        ['k'] = "┐",
        ['l'] = "┌",
        ['m'] = "└",
        ['n'] = "┼",
        ['o'] = "⎺",
        ['p'] = "⎻",
        ['q'] = "─",
        ['r'] = "⎼",
        ['s'] = "⎽",
        ['t'] = "├",
        ['u'] = "┤",
        ['v'] = "┴",
        ['w'] = "┬",
        ['x'] = "│",
        ['y'] = "≤",
        ['z'] = "≥",
        ['{'] = "π",
        ['|'] = "≠",
        ['}'] = "£",
        ['~'] = "·",
    };

    /// <summary>Internal attribute bitmask stored by parser attribute operations.</summary>
    public static class Attr
    {
        /// <summary>
        /// The values are distinct powers of two, so Sgr can set and clear each flag on its own and
        /// a cell can carry any combination.
        /// </summary>
        public const int Bold = 1;
        public const int Dim = 2;
        public const int Italic = 4;
        public const int Underline = 8;
        public const int Inverse = 16;
        public const int Strike = 32;
        public const int Hidden = 64;
    }

    /// <summary>
    /// A wide character takes a lead cell with Width 2, followed by a continuation cell with Width
    /// 0 and empty text. A colour is -1 for the default, 0 to 255 for a palette index, or 0x1000000
    /// ORed with a packed RGB value.
    /// </summary>
    private sealed class Cell
    {
        /// <summary>
        /// Left writable because Print appends zero-width code points to the text of an existing
        /// cell.
        /// </summary>
        public string Text;
        public readonly int Width, Foreground, Background, Attributes;
        public Cell(string text, int width, int foreground, int background, int attributes)
        {
            Text = text;
            Width = width;
            Foreground = foreground;
            Background = background;
            Attributes = attributes;
        }
    }

    /// <summary>Mutable cursor, also the source of per-cell colours and attributes on the print path.</summary>
    private sealed class Cursor
    {
        /// <summary>
        /// After the last column is printed, X stays at cols - 1 and WrapPending delays the wrap
        /// until the next printable character arrives.
        /// </summary>
        public int X, Y;
        public int Foreground = -1, Background = -1, Attributes;
        /// <summary>
        /// Origin makes MoveTo relative to the scroll region. LineDrawing only matters on saved
        /// copies, where it carries the G0 selection.
        /// </summary>
        public bool WrapPending, Origin, LineDrawing;

        /// <summary>
        /// Every field is a value type, so the shallow clone is a fully independent snapshot for
        /// save and restore.
        /// </summary>
        public Cursor Copy() => (Cursor)MemberwiseClone();
    }

    private int cols;
    private int rows;
    private List<List<Cell>> primary;
    /// <summary>
    /// Non-null exactly while the alternate screen is active; Buffer picks it over primary.
    /// </summary>
    private List<List<Cell>>? alternate;
    private Cursor cursorState;
    /// <summary>
    /// Each buffer has its own saved-cursor slot, and SaveCursor and RestoreCursor choose the slot
    /// by whether the alternate screen is active.
    /// </summary>
    private Cursor? savedPrimary;
    private Cursor? savedAlternate;
    /// <summary>
    /// top and bottom are the scroll region's rows, zero-based and inclusive.
    /// </summary>
    private int top;
    private int bottom;
    private bool insertMode;
    private bool g0LineDrawing;
    private bool g1LineDrawing;
    private bool shiftOut;
    private State state;
    /// <summary>
    /// Holds 0 to 3 for the ( ) * + designators and 9 for designators that are consumed and
    /// ignored; only 0 and 1 change any state.
    /// </summary>
    private int charsetTarget;
    private int stringLength;
    private bool stringOsc;
    /// <summary>
    /// For each row, the revision that last changed it, read through RowRevisionAt.
    /// </summary>
    private long[] rowRevision;
    /// <summary>
    /// Set to Revision + 1 at the start of each Write or Resize, so every row touched in one call
    /// gets the same stamp.
    /// </summary>
    private long pendingRevision;
    /// <summary>
    /// Records whether the current call changed anything; Write promotes pendingRevision to
    /// Revision only when this is set.
    /// </summary>
    private bool dirty;
    private readonly Action<string> respond;
    /// <summary>
    /// The most history lines kept; PushHistory evicts the oldest beyond this count.
    /// </summary>
    private readonly int retainedHistory;
    /// <summary>
    /// Oldest line first; each entry is a row already turned into runs.
    /// </summary>
    private List<TerminalRun[]> history = new();

    /// <summary>
    /// A blank always has the default foreground and no attributes; only its background can be
    /// carried over.
    /// </summary>
    private static Cell Blank(int fg = -1, int bg = -1) => new(" ", 1, fg, bg, 0);

    /// <summary>
    /// The background argument lets scrolled-in and erased rows take the current SGR background,
    /// since the callers pass cursorState.Background.
    /// </summary>
    private static List<Cell> Row(int cols, int bg = -1)
    {
        var row = new List<Cell>(cols);
        for (var i = 0; i < cols; i++) row.Add(Blank(bg: bg));
        return row;
    }

    private static List<List<Cell>> Grid(int cols, int rows)
    {
        var grid = new List<List<Cell>>(rows);
        for (var i = 0; i < rows; i++) grid.Add(Row(cols));
        return grid;
    }

    // Standard wcwidth plus just enough emoji/CJK detection for terminal mirrors.
    // This is not a complete Unicode implementation; it covers the main cases.
    public static int CharWidth(int code)
    {
        // Code points matched here are treated as combining: Print appends them to the previous
        // cell instead of giving them a column.
        if (code == 0x200D || code == 0x200B || code == 0x200C || code == 0x2060 || code == 0xFEFF ||
            (code >= 0x300 && code <= 0x36F) || (code >= 0x483 && code <= 0x489) || (code >= 0x591 && code <= 0x5BD) ||
            (code >= 0x610 && code <= 0x61A) || (code >= 0x64B && code <= 0x65F) ||
            (code >= 0xE31 && code <= 0xE3A && code != 0xE32 && code != 0xE33) ||
            (code >= 0x1AB0 && code <= 0x1AFF) || (code >= 0x1DC0 && code <= 0x1DFF) || (code >= 0x20D0 && code <= 0x20FF) ||
            (code >= 0xFE20 && code <= 0xFE2F) || (code >= 0xFE00 && code <= 0xFE0F) || (code >= 0x1F3FB && code <= 0x1F3FF) ||
            (code >= 0xE0100 && code <= 0xE01EF))
            return 0;
        // Code points matched here take two columns, which Print stores as a lead cell plus a
        // continuation cell.
        if ((code >= 0x1100 && code <= 0x115F) || (code >= 0x231A && code <= 0x231B) || (code >= 0x2329 && code <= 0x232A) ||
            (code >= 0x23E9 && code <= 0x23EC) || code == 0x23F0 || code == 0x23F3 || (code >= 0x25FD && code <= 0x25FE) ||
            (code >= 0x2614 && code <= 0x2615) || (code >= 0x2648 && code <= 0x2653) || code == 0x267F || code == 0x2693 ||
            code == 0x26A1 || (code >= 0x26AA && code <= 0x26AB) || (code >= 0x26BD && code <= 0x26BE) || (code >= 0x26C4 && code <= 0x26C5) ||
            code == 0x26CE || code == 0x26D4 || code == 0x26EA || (code >= 0x26F2 && code <= 0x26F3) || code == 0x26F5 ||
            code == 0x26FA || code == 0x26FD || code == 0x2705 || (code >= 0x270A && code <= 0x270B) || code == 0x2728 ||
            code == 0x274C || code == 0x274E || (code >= 0x2753 && code <= 0x2755) || code == 0x2757 || (code >= 0x2795 && code <= 0x2797) ||
            code == 0x27B0 || code == 0x27BF || (code >= 0x2B1B && code <= 0x2B1C) || code == 0x2B50 || code == 0x2B55 ||
            (code >= 0x2E80 && code <= 0x303E) || (code >= 0x3041 && code <= 0x33FF) || (code >= 0x3400 && code <= 0x4DBF) ||
            (code >= 0x4E00 && code <= 0xA4CF) || (code >= 0xA960 && code <= 0xA97F) || (code >= 0xAC00 && code <= 0xD7A3) ||
            (code >= 0xF900 && code <= 0xFAFF) || (code >= 0xFE10 && code <= 0xFE19) || (code >= 0xFE30 && code <= 0xFE6F) ||
            (code >= 0xFF00 && code <= 0xFF60) || (code >= 0xFFE0 && code <= 0xFFE6) ||
            code == 0x1F004 || code == 0x1F0CF || code == 0x1F18E || (code >= 0x1F191 && code <= 0x1F19A) ||
            (code >= 0x1F200 && code <= 0x1F251) || (code >= 0x1F300 && code <= 0x1F320) || (code >= 0x1F32D && code <= 0x1F335) ||
            (code >= 0x1F337 && code <= 0x1F37C) || (code >= 0x1F37E && code <= 0x1F393) || (code >= 0x1F3A0 && code <= 0x1F3CA) ||
            (code >= 0x1F3CF && code <= 0x1F3D3) || (code >= 0x1F3E0 && code <= 0x1F3F0) || code == 0x1F3F4 || (code >= 0x1F3F8 && code <= 0x1F43E) ||
            code == 0x1F440 || (code >= 0x1F442 && code <= 0x1F4FC) || (code >= 0x1F4FF && code <= 0x1F53D) || (code >= 0x1F54B && code <= 0x1F54E) ||
            (code >= 0x1F550 && code <= 0x1F567) || code == 0x1F57A || (code >= 0x1F595 && code <= 0x1F596) || code == 0x1F5A4 ||
            (code >= 0x1F5FB && code <= 0x1F64F) || (code >= 0x1F680 && code <= 0x1F6C5) || code == 0x1F6CC || (code >= 0x1F6D0 && code <= 0x1F6D2) ||
            (code >= 0x1F6D5 && code <= 0x1F6D7) || (code >= 0x1F6EB && code <= 0x1F6EC) || (code >= 0x1F6F4 && code <= 0x1F6FC) ||
            (code >= 0x1F7E0 && code <= 0x1F7EB) || (code >= 0x1F90C && code <= 0x1F93A) || (code >= 0x1F93C && code <= 0x1F945) ||
            (code >= 0x1F947 && code <= 0x1F9FF) || (code >= 0x1FA70 && code <= 0x1FAFF) ||
            (code >= 0x20000 && code <= 0x2FFFD) || (code >= 0x30000 && code <= 0x3FFFD))
            return 2;
        // Every other code point, including any not listed above, takes one column.
        return 1;
    }

    /// <summary>
    /// Every row and Revision start at 1, so the first Write that changes anything stamps rows with
    /// 2. A missing respond callback becomes a no-op, so status and attribute replies are dropped.
    /// </summary>
    public TerminalScreen(int cols, int rows, Action<string>? respond = null, int retainedHistory = 1000)
    {
        this.cols = cols;
        this.rows = rows;
        bottom = rows - 1;
        this.respond = respond ?? (_ => { });
        this.retainedHistory = retainedHistory;
        primary = Grid(cols, rows);
        cursorState = new Cursor();
        ResetTabs();
        rowRevision = new long[rows];
        Array.Fill(rowRevision, 1L);
        pendingRevision = 1L;
        Revision = 1L;
    }

    /// <summary>
    /// Set by private mode 1 and only exposed; PrivateMode does not mark the screen dirty when it
    /// changes.
    /// </summary>
    public bool ApplicationCursor { get; private set; }

    public bool CursorVisible { get; private set; } = true;

    public bool BracketedPaste { get; private set; }

    /// <summary>Bumped when the title changes.</summary>
    public long WindowTitleSeq { get; private set; }

    /// <summary>
    /// FinishOsc sets this from OSC 0 or OSC 2.
    /// </summary>
    public string WindowTitle { get; private set; } = "";

    /// <summary>Counter of grid replacements (resize, alt-screen switches, reset).</summary>
    public long Epoch { get; private set; } = 1;

    /// <summary>Bumped by each write or resize that changed a row or the cursor.</summary>
    public long Revision { get; private set; }

    /// <summary>
    /// Bumped whenever history is thrown away as a whole, by ED 3 or a full reset, so that lines
    /// cached by sequence number can be dropped.
    /// </summary>
    public long HistoryEpoch { get; private set; } = 1;

    /// <summary>
    /// Sequence number of the newest line ever pushed. It is never reset, so numbering continues
    /// after history is cleared.
    /// </summary>
    public long HistorySeq { get; private set; }

    /// <summary>
    /// True at tab stops; ResetTabs puts them every eight columns, not counting column 0.
    /// </summary>
    private bool[] tabs = Array.Empty<bool>();

    /// <summary>
    /// With autowrap off, printing at the right edge keeps overwriting the last column instead of
    /// setting WrapPending.
    /// </summary>
    private bool autowrap = true;

    /// <summary>Pending escape-state parameter bytes (including private-mode bytes) and the intermediate byte.</summary>
    private string csiPrivate = "";
    /// <summary>
    /// Holds at most two intermediate bytes. With any intermediate other than "!" followed by final
    /// p, DispatchCsi ignores the sequence.
    /// </summary>
    private string csiIntermediate = "";
    /// <summary>
    /// Raw digits, colons and semicolons, capped at 192 characters by Csi and later split up by
    /// Params.
    /// </summary>
    private string csiParams = "";
    private string oscText = "";
    /// <summary>
    /// A high surrogate left over at the end of one Write, which is put in front of the next call's
    /// data.
    /// </summary>
    private string highSurrogate = "";

    public int Cols => cols;
    public int Rows => rows;
    /// <summary>
    /// Y is reported as stored, and X is clamped to the last column.
    /// </summary>
    public (int x, int y, bool visible) CursorPosition =>
        (Math.Min(cursorState.X, cols - 1), cursorState.Y, CursorVisible);
    public bool AlternateActive => alternate != null;

    /// <summary>0 for an unknown row; otherwise the revision that last changed that row.</summary>
    public long RowRevisionAt(int y) => y >= 0 && y < rowRevision.Length ? rowRevision[y] : 0;

    /// <summary>
    /// Example: with HistorySeq at 1200 and 1000 stored lines, the oldest available line is 201.
    /// After history is cleared the result is HistorySeq + 1, with nothing stored.
    /// </summary>
    public long HistoryStart => HistorySeq - history.Count + 1;

    /// <summary>
    /// Returns null for sequence numbers that were evicted or not yet written, such as 200 in the
    /// example above.
    /// </summary>
    public IReadOnlyList<TerminalRun>? HistoryLine(long seq)
    {
        var index = seq - HistoryStart;
        return index >= 0 && index < history.Count ? history[(int)index] : null;
    }

    /// <summary>The alternate buffer when active, otherwise the primary one.</summary>
    private List<List<Cell>> Buffer => alternate ?? primary;

    /// <summary>
    /// Only OSC 0 and OSC 2 followed by ';' change the title; any other OSC is dropped.
    /// WindowTitleSeq is bumped even when the new title equals the old one.
    /// </summary>
    private void FinishOsc()
    {
        var text = oscText;
        oscText = "";
        // && binds tighter than ||, so this rejects text whose first character is neither '0' nor
        // '2', and also text whose second character is not ';'.
        if (text.Length < 2 || (text[0] != '0' && text[0] != '2' || text[1] != ';')) return;
        var parsed = RemoteTerminalTitle.Sanitize(text[2..], OscTitleScan);
        WindowTitle = parsed;
        WindowTitleSeq++;
    }

    /// <summary>
    /// Example: 20 columns give stops at 8 and 16.
    /// </summary>
    private void ResetTabs()
    {
        tabs = new bool[cols];
        for (var x = 0; x < cols; x++) tabs[x] = x > 0 && x % 8 == 0;
    }

    /// <summary>
    /// Rows outside the screen are ignored, so callers can pass a computed row without checking it
    /// first.
    /// </summary>
    private void Touch(int y)
    {
        if (y >= 0 && y < rows)
        {
            rowRevision[y] = pendingRevision;
            dirty = true;
        }
    }

    /// <summary>
    /// A change to the cursor alone stamps no row but still makes Write bump Revision.
    /// </summary>
    private void TouchCursor() => dirty = true;

    private void TouchAll()
    {
        for (var y = 0; y < rows; y++) rowRevision[y] = pendingRevision;
        dirty = true;
    }

    /// <summary>
    /// Returns whether the screen, cursor or history changed. A row whose RowRevisionAt is greater
    /// than a Revision read earlier has changed since that read.
    /// </summary>
    public bool Write(string data)
    {
        // Every row touched in this call gets the same stamp. If nothing changes, Revision stays
        // put and no row carries the new stamp.
        pendingRevision = Revision + 1;
        dirty = false;
        // A pair split across two calls is joined back together here.
        if (highSurrogate.Length > 0)
        {
            data = highSurrogate + data;
            highSurrogate = "";
        }
        for (var i = 0; i < data.Length; i++)
        {
            int code = data[i];
            // A high surrogate at the very end is held in highSurrogate rather than replaced,
            // because its partner may arrive in the next call.
            if (code is >= '\ud800' and <= '\udbff')
            {
                if (i + 1 >= data.Length)
                {
                    highSurrogate = data[i].ToString();
                    break;
                }
                char lo = data[i + 1];
                // Example: D83D followed by DE00 gives 0x10000 + (0x3D << 10) + 0x200 = 0x1F600. A
                // high surrogate followed by anything else becomes U+FFFD, and the next char is
                // processed on its own. A lone low surrogate also becomes U+FFFD.
                if (lo is >= '\udc00' and <= '\udfff') { code = 0x10000 + ((code - 0xd800) << 10) + (lo - 0xdc00); i++; }
                else code = 0xfffd;
            }
            else if (code is >= '\udc00' and <= '\udfff') code = 0xfffd;
            Consume(code);
        }
        // Revision only moves forward when something in this call set dirty.
        if (dirty) Revision = pendingRevision;
        return dirty;
    }

    private void Consume(int code)
    {
        switch (state)
        {
            case State.Ground: Ground(code); break;
            case State.Escape: Escape(code); break;
            // The designator '0' selects line drawing and any other byte selects plain text.
            // Target 9 consumes the byte and has no effect.
            case State.Charset:
            {
                var line = code == '0';
                if (charsetTarget == 0) g0LineDrawing = line;
                else if (charsetTarget == 1) g1LineDrawing = line;
                state = State.Ground; break;
            }
            case State.Csi: Csi(code); break;
            case State.String:
                // BEL ends only an OSC; inside other strings it is just counted. CAN and SUB
                // abandon the string without applying an OSC.
                if (code == 7 && stringOsc)
                {
                    state = State.Ground;
                    FinishOsc();
                }
                else if (code == 27) state = State.StringEscape;
                else if (code is 24 or 26) state = State.Ground;
                else
                {
                    // OSC text stops growing at OscTitleScan characters; later characters are
                    // counted but dropped.
                    if (stringOsc && oscText.Length < OscTitleScan) oscText += char.ConvertFromUtf32(code);
                    stringLength++;
                    if (stringLength > MaxString) stringLength = MaxString;
                }
                break;
            case State.StringEscape:
                // ESC followed by backslash ends the string. Any other byte abandons the string
                // without applying an OSC, and that byte starts a new escape sequence.
                if (code == 0x5c)
                {
                    state = State.Ground;
                    if (stringOsc) FinishOsc();
                }
                else { state = State.Escape; Escape(code); }
                break;
        }
    }

    /// <summary>
    /// C0 controls and DEL go to Control, C1 code points are dropped, and everything else is
    /// printed.
    /// </summary>
    private void Ground(int code)
    {
        if (code < 32 || code == 127) { Control(code); return; }
        if (code is >= 128 and < 160) return; // C1 control codes are ignored

        var ch = char.ConvertFromUtf32(code);
        // Both the lookup and the width use the original code, so a substituted glyph always takes
        // one column.
        if ((shiftOut ? g1LineDrawing : g0LineDrawing) && code < 127 && DecLineDrawing.TryGetValue((char)code, out var graphic))
            ch = graphic;
        Print(ch, CharWidth(code));
    }

    /// <summary>
    /// Controls not listed below, including DEL, are ignored.
    /// </summary>
    private void Control(int code)
    {
        switch (code)
        {
            case 7: break; // BEL
            // Backspace cancels a pending wrap before stepping back. After filling the last column
            // of an 80-column line, it lands on column 78.
            case 8: cursorState.WrapPending = false; if (cursorState.X > 0) cursorState.X--; TouchCursor(); break;
            case 9: Tab(1); break;
            case 10: case 11: case 12: LineFeed(); break; // LF/VT/FF
            case 13: cursorState.X = 0; cursorState.WrapPending = false; TouchCursor(); break;
            // SO and SI choose whether G1 or G0 decides line drawing in Ground.
            case 14: shiftOut = true; break;
            case 15: shiftOut = false; break;
            case 27: state = State.Escape; break;
        }
    }

    private void Escape(int code)
    {
        // Going back to Ground first means any final byte not listed below ends the sequence
        // silently.
        state = State.Ground;
        switch (code)
        {
            case '(': case ')': case '*': case '+':
                state = State.Charset;
                // Maps ( ) * + to targets 0 to 3.
                charsetTarget = "()*+".IndexOf((char)code);
                break;
            // These designators take one more byte, which Consume discards.
            case ' ': case '#': case '%': state = State.Charset; charsetTarget = 9; break;
            case '7': SaveCursor(); break;
            case '8': RestoreCursor(); break;
            case '=': case '>': case '6': case 90: case 92: break;
            case 'D': Index(); break;
            case 'E': cursorState.X = 0; Index(); break;
            case 'M': ReverseIndex(); break;
            case 'H': if (cursorState.X < cols) tabs[cursorState.X] = true; break;
            case 'c': Reset(); break;
            // The accumulators are cleared when a sequence starts, so leftovers from an aborted
            // sequence never leak into the next one.
            case '[': state = State.Csi; csiPrivate = ""; csiIntermediate = ""; csiParams = ""; break;
            case ']': state = State.String; stringOsc = true; stringLength = 0; oscText = ""; break;
            // These strings are consumed up to a terminator, but their contents are not kept.
            case 'P': case 'X': case '^': case '_':
                state = State.String;
                stringOsc = false;
                stringLength = 0;
                break;
        }
    }

    /// <summary>
    /// Byte classes are handled in order. ESC starts a new escape, CAN and SUB abort, and other C0
    /// controls run without leaving the sequence. Parameter and intermediate bytes accumulate, and
    /// a final byte dispatches. Anything else, such as DEL or a non-ASCII code, aborts the
    /// sequence.
    /// </summary>
    private void Csi(int code)
    {
        if (code == 27) { state = State.Escape; return; }
        if (code is 24 or 26) { state = State.Ground; return; }
        if (code < 32) { Control(code); return; }
        if (code is >= '0' and <= ';') { if (csiParams.Length < 192) csiParams += (char)code; return; }
        // A private marker counts only before any parameter or intermediate byte; in any other
        // position it is silently dropped.
        if (code is >= '<' and <= '?') { if (csiParams.Length == 0 && csiIntermediate.Length == 0) csiPrivate = ((char)code).ToString(); return; }
        if (code is >= ' ' and <= '/') { if (csiIntermediate.Length < 2) csiIntermediate += (char)code; return; }
        if (code is >= '@' and <= '~') { state = State.Ground; DispatchCsi((char)code); return; }
        state = State.Ground;
    }

    /// <summary>
    /// Each semicolon group becomes an array of its colon sub-parameters, with -1 for an empty
    /// field. Example: "1;;38:2::255:0:0" gives [1], [-1] and [38, 2, -1, 255, 0, 0]. No parameters
    /// give an empty array, so every lookup falls back to its default.
    /// </summary>
    private int[][] Params()
    {
        if (csiParams.Length == 0) return Array.Empty<int[]>();
        return csiParams.Split(';').Take(MaxParams)
            .Select(part => part.Split(':').Take(MaxCellText).Select(value => value.Length == 0 ? -1 : ParseParam(value)).ToArray())
            .ToArray();
    }

    /// <summary>
    /// Only digits reach this point, because Params has already split on ':' and ';'.
    /// </summary>
    private static int ParseParam(string digits)
    {
        long num = 0;
        foreach (var c in digits)
        {
            num = num * 10 + (c - '0');
            // Saturates instead of overflowing: "99999" reaches 99999 on its fifth digit and
            // returns 65535.
            if (num > 65535) return 65535;
        }
        return (int)num;
    }

    private void DispatchCsi(char final)
    {
        var groups = Params();
        // A missing group and an empty first field both give the fallback.
        int P(int index, int fallback)
        {
            if (index >= groups.Length) return fallback;
            var value = groups[index][0];
            return value == -1 ? fallback : value;
        }
        // Count parameters treat 0 and a missing value as 1, so CSI 0 A still moves one row.
        var n = Math.Max(1, P(0, 1));
        var priv = csiPrivate;
        var inter = csiIntermediate;

        // For DEC private h and l, each group's first field is a mode number.
        if (priv == "?" && final is 'h' or 'l')
        {
            PrivateMode(groups.Select(g => g.Length > 0 ? g[0] : -1).ToArray(), final == 'h');
            return;
        }
        // Other '?' sequences are dropped, except J and K, which fall through and run as ordinary
        // erases.
        if (priv == "?" && final != 'J' && final != 'K') return;
        // Of the '>', '=' and '<' sequences, only CSI > c gets a reply; the rest are consumed
        // without effect.
        if (priv == ">" || priv == "=" || priv == "<")
        {
            // Secondary device attributes (CSI > c).
            if (final == 'c' && priv == ">") respond("\u001B[>0;10;1c");
            return;
        }
        if (inter == "!" && final == 'p') { SoftReset(); return; }
        // Any other intermediate byte turns the whole sequence into a no-op.
        if (inter.Length > 0) return;

        switch (final)
        {
            case '@': InsertChars(n); break;
            // Cursor up stops at the region top when the cursor starts inside or below the region,
            // and at row 0 when it starts above it. With top 5, Y 7 and n 10, it lands on row 5.
            case 'A': cursorState.Y = Math.Max(cursorState.Y < top ? 0 : top, cursorState.Y - n); cursorState.WrapPending = false; TouchCursor(); break;
            // Cursor down mirrors this. It stops at the region bottom, or at the last row when the
            // cursor is already below the region.
            case 'B': cursorState.Y = Math.Min(cursorState.Y > bottom ? rows - 1 : bottom, cursorState.Y + n); cursorState.WrapPending = false; TouchCursor(); break;
            case 'C': cursorState.X = Math.Min(cols - 1, cursorState.X + n); cursorState.WrapPending = false; TouchCursor(); break;
            // X is clamped before n is subtracted.
            case 'D': cursorState.X = Math.Max(0, Math.Min(cols - 1, cursorState.X) - n); cursorState.WrapPending = false; TouchCursor(); break;
            // Next line and previous line clamp to the region bounds, whichever side of the region
            // the cursor started on.
            case 'E': cursorState.X = 0; cursorState.Y = Math.Min(bottom, cursorState.Y + n); cursorState.WrapPending = false; TouchCursor(); break;
            case 'F': cursorState.X = 0; cursorState.Y = Math.Max(top, cursorState.Y - n); cursorState.WrapPending = false; TouchCursor(); break;
            // An absolute column, counted from 1. Because of the count fallback, 0 and a missing
            // value both mean column 1.
            case 'G': case '`': cursorState.X = Math.Min(cols - 1, n - 1); cursorState.WrapPending = false; TouchCursor(); break;
            case 'a': cursorState.X = Math.Min(cols - 1, cursorState.X + n); cursorState.WrapPending = false; TouchCursor(); break;
            // The parameters are row then column, counted from 1, while MoveTo takes x then y,
            // counted from 0. CSI 5;10H calls MoveTo(9, 4).
            case 'H': case 'f': MoveTo(Math.Max(1, P(1, 1)) - 1, Math.Max(1, P(0, 1)) - 1); break;
            case 'd': MoveTo(cursorState.X, n - 1); break;
            // In origin mode MoveTo adds top back, so the absolute row is first made relative.
            // With top 2, Y 4 and n 1, the cursor ends on row 5.
            case 'e': MoveTo(cursorState.X, cursorState.Y - (cursorState.Origin ? top : 0) + n); break;
            case 'I': Tab(n); break;
            case 'Z': BackTab(n); break;
            case 'J': EraseDisplay(P(0, 0)); break;
            case 'K': EraseLine(P(0, 0)); break;
            case 'L': InsertLines(n); break;
            case 'M': DeleteLines(n); break;
            case 'P': DeleteChars(n); break;
            case 'S': ScrollUp(n, false); break;
            case 'T': ScrollDown(n); break;
            case 'X': EraseChars(n); break;
            // The repeat count is capped at one screenful of cells.
            case 'b': Repeat(Math.Min(n, cols * rows)); break;
            // Mode 0 clears the stop under the cursor and mode 3 clears every stop; other modes do
            // nothing.
            case 'g':
                if (P(0, 0) == 3) Array.Fill(tabs, false);
                else if (P(0, 0) == 0 && cursorState.X < cols) tabs[cursorState.X] = false;
                break;
            case 'h': case 'l':
                // Among the ANSI modes, only mode 4, insert mode, is recognised.
                if (groups.Any(g => g[0] == 4)) insertMode = final == 'h';
                break;
            case 'm': Sgr(groups); break;
            case 'n':
                // Status report 5 gets a fixed reply. Report 6 returns row and column counted from
                // 1, with the row taken relative to the region top in origin mode. Example: with
                // origin mode off, Y 0 and X 4, the reply is ESC [1;5R.
                if (P(0, 0) == 5) respond("\u001B[0n");
                else if (P(0, 0) == 6)
                {
                    var cursor = cursorState;
                    respond($"\u001B[{cursor.Y - (cursor.Origin ? top : 0) + 1};{Math.Min(cursor.X, cols - 1) + 1}R");
                }
                break;
            // Only a missing or zero parameter gets the fixed attributes reply.
            case 'c':
                // Device Attributes (VT220-class)
                if (P(0, 0) == 0) respond("\u001B[?62;22c");
                break;
            // A missing or zero bottom means the last row. The region is applied only when it
            // spans at least two rows; the cursor then goes home through MoveTo, which in origin
            // mode means the new top. Example with 24 rows: CSI 5;20r gives top 4 and bottom 19,
            // while CSI 5;5r is ignored.
            case 'r':
                // DECSTBM
                var t = P(1, rows);
                var newTop = Math.Max(1, P(0, 1)) - 1;
                var b = Math.Min(rows, t == 0 ? rows : t) - 1;
                if (newTop < b) { top = newTop; bottom = b; MoveTo(0, 0); }
                break;
            // The same save and restore as ESC 7 and ESC 8.
            case 's': SaveCursor(); break;
            case 'u': RestoreCursor(); break;
            // Sequences with no effect on the grid.
            case 'N': case 'O': case 'Q': case 'R': case 'U': case 'V': case 'W':
            case 'Y': case '[': case '\\': case ']': case '^': case '_':
            case 'i': case 'j': case 'k': case 'o': case 'p': case 'q': case 't':
                break;
        }
    }

    /// <summary>
    /// Empty mode fields arrive as -1 and match nothing. Modes 1, 7 and 2004 change state without
    /// marking anything dirty, so a Write that carries only those returns false.
    /// </summary>
    private void PrivateMode(int[] modes, bool enabled)
    {
        foreach (var mode in modes)
        {
            switch (mode)
            {
                case 1: ApplicationCursor = enabled; break;
                // Homing after the switch puts the cursor on the region top when origin mode turns
                // on, and on row 0 when it turns off.
                case 6: cursorState.Origin = enabled; MoveTo(0, 0); break;
                case 7: autowrap = enabled; break;
                case 25: CursorVisible = enabled; TouchCursor(); break;

                // Alternate buffer entry/exit; alt-screen lines never enter scrollback.
                case 47: case 1047: SwitchAlternate(enabled, saveCursor: false); break;
                case 1049: SwitchAlternate(enabled, saveCursor: true); break;

                case 2004: BracketedPaste = enabled; break;
            }
        }
    }

    private void SwitchAlternate(bool enabled, bool saveCursor)
    {
        // Asking for the state already in force does nothing, so setting 1049 a second time does
        // not overwrite the saved cursor.
        if (enabled == (alternate != null)) return;
        if (enabled)
        {
            // Modes 47 and 1047 skip this step, so the cursor carries over unchanged into and out
            // of the alternate screen.
            if (saveCursor) savedPrimary = cursorState.Copy();
            // The alternate screen starts blank on each entry, and its contents are thrown away on
            // exit.
            alternate = Grid(cols, rows);
        }
        else
        {
            alternate = null;
            // With no saved cursor, leaving through 1049 keeps the current cursor as it is.
            if (saveCursor && savedPrimary != null)
            {
                cursorState = savedPrimary.Copy();
                // The saved column may be from before a narrowing resize, so it is clamped.
                cursorState.X = Math.Min(cursorState.X, cols - 1);
            }
        }
        // Both directions reset the scroll region, bump Epoch and mark every row changed, because
        // the visible grid has been replaced.
        top = 0;
        bottom = rows - 1;
        Epoch++;
        TouchAll();
        TouchCursor();
    }

    /// <summary>
    /// An empty field (-1) becomes 0, and any other value is clamped to the range of a byte; 300
    /// becomes 255.
    /// </summary>
    private static int Clamp8(int value) => Math.Max(0, Math.Min(255, value == -1 ? 0 : value));

    /// <summary>
    /// With no groups at all, every colour and attribute is reset. Basic colours map to 0 to 7 and
    /// the 90s and 100s to 8 to 15. 256-colour indices keep their value, and true colour is ORed
    /// with 0x1000000 so it can never collide with an index. Code 58 is parsed so its parameters
    /// are consumed, but its value is not stored.
    /// </summary>
    private void Sgr(int[][] groups)
    {
        var cursor = cursorState;
        if (groups.Length == 0) { cursor.Foreground = -1; cursor.Background = -1; cursor.Attributes = 0; return; }
        for (var i = 0; i < groups.Length; i++)
        {
            var group = groups[i];
            var a = group[0] == -1 ? 0 : group[0];   // a bare SGR parameter is 0
            if (a == 0) { cursor.Foreground = -1; cursor.Background = -1; cursor.Attributes = 0; }
            else if (a == 1) cursor.Attributes |= Attr.Bold;
            else if (a == 2) cursor.Attributes |= Attr.Dim;
            else if (a == 3) cursor.Attributes |= Attr.Italic;
            else if (a == 4) { if (group.Length > 1 && group[1] == 0) cursor.Attributes &= ~Attr.Underline; else cursor.Attributes |= Attr.Underline; }
            else if (a == 7) cursor.Attributes |= Attr.Inverse;
            else if (a == 8) cursor.Attributes |= Attr.Hidden;
            else if (a == 9) cursor.Attributes |= Attr.Strike;
            else if (a == 21) cursor.Attributes |= Attr.Underline;
            else if (a == 22) cursor.Attributes &= ~(Attr.Bold | Attr.Dim);
            else if (a == 23) cursor.Attributes &= ~Attr.Italic;
            else if (a == 24) cursor.Attributes &= ~Attr.Underline;
            else if (a == 27) cursor.Attributes &= ~Attr.Inverse;
            else if (a == 28) cursor.Attributes &= ~Attr.Hidden;
            else if (a == 29) cursor.Attributes &= ~Attr.Strike;
            else if (a is >= 30 and <= 37) cursor.Foreground = a - 30;
            else if (a == 39) cursor.Foreground = -1;
            else if (a is >= 40 and <= 47) cursor.Background = a - 40;
            else if (a == 49) cursor.Background = -1;
            else if (a is >= 90 and <= 97) cursor.Foreground = a - 90 + 8;
            else if (a is >= 100 and <= 107) cursor.Background = a - 100 + 8;
            else if (a is 38 or 48 or 58)
            {
                int? value = null;   // stays null when the colour parameters are malformed
                if (group.Length > 1)
                {
                    // The colon form, such as 38:5:196; a missing index (-1) becomes 0.
                    if (group[1] == 5 && group.Length >= 3) value = Math.Max(0, Math.Min(255, group[2]));
                    else if (group[1] == 2 && group.Length >= 5)
                    {
                        // modern color-space parameter may be omitted or be 0 before RGB
                        var offset = group.Length >= 6 ? 3 : 2;
                        // Example: 38:2:255:128:0 has five fields, so the offset is 2 and the
                        // value is 0x1FF8000. 38:2::255:128:0 has six fields and reads from offset
                        // 3.
                        value = 0x1000000 | (Clamp8(group[offset]) << 16) | (Clamp8(group[offset + 1]) << 8) | Clamp8(group[offset + 2]);
                    }
                }
                else
                {
                    // In the semicolon form, the mode and the values come from the following
                    // groups. Those groups are then skipped so they are not read as SGR codes;
                    // 38;5;196 sets foreground 196 and advances i by two.
                    var mode = i + 1 < groups.Length ? groups[i + 1][0] : (int?)null;
                    if (mode == 5 && i + 2 < groups.Length)
                    {
                        value = Math.Max(0, Math.Min(255, groups[i + 2][0]));
                        i += 2;
                    }
                    else if (mode == 2 && i + 4 < groups.Length)
                    {
                        value = 0x1000000 | (Clamp8(groups[i + 2][0]) << 16) | (Clamp8(groups[i + 3][0]) << 8) | Clamp8(groups[i + 4][0]);
                        i += 4;
                    }
                    else i = groups.Length;   // malformed - xterm ignores the rest
                }
                // Values for 58 reach this point but are not stored.
                if (value is { } color)
                {
                    if (a == 38) cursor.Foreground = color;
                    else if (a == 48) cursor.Background = color;
                }
            }
        }
    }

    /// <summary>
    /// Zero-width text joins an existing cell. Other text first resolves any pending wrap and
    /// clears the partners of wide characters about to be overwritten. It then writes the cell or
    /// cell pair and moves the cursor forward.
    /// </summary>
    private void Print(string ch, int width)
    {
        var buffer = Buffer;
        var cursor = cursorState;

        // Zero-width code points join the cell at or just before the cursor.
        if (width == 0)
        {
            // With a wrap pending the cursor still sits on the last written cell, so the target is
            // the last column rather than X - 1.
            var idx = cursor.WrapPending ? cols - 1 : cursor.X - 1;
            var cell = idx >= 0 && idx < buffer[cursor.Y].Count ? buffer[cursor.Y][idx] : null;
            // If the target is a continuation cell, the mark joins its lead cell instead.
            if (cell != null && cell.Width == 0 && idx > 0) cell = buffer[cursor.Y][idx - 1];
            // A mark is dropped if it would push the cell past MaxCellText characters. It is also
            // dropped if no cell comes before it, at column 0 with no pending wrap.
            if (cell != null && cell.Text.Length + ch.Length <= MaxCellText)
            {
                cell.Text += ch;
                Touch(cursor.Y);
            }
            return;
        }

        // A wide character cannot fit on a one-column screen, so it is dropped.
        if (width == 2 && cols < 2) return;

        // The delayed wrap happens only now, when there is something to print.
        if (cursor.WrapPending && autowrap) { cursor.X = 0; cursor.WrapPending = false; LineFeed(); }

        // A wide character never starts in the last column. With autowrap it moves to the start of
        // the next line, after any wide pair at the last column is broken; that cell's own content
        // is left in place.
        if (width == 2 && cursor.X == cols - 1)
        {
            if (autowrap)
            {
                ClearCell(cursor.Y, cursor.X);
                cursor.X = 0;
                LineFeed();
            }
            else cursor.X = cols - 2; // with autowrap off, clamp the cell before the right edge
        }

        // Read after the possible line feed, because a scroll replaces row objects in the buffer.
        var line = buffer[cursor.Y];

        if (insertMode)
        {
            // Each inserted blank pushes one cell off the right end. FixWideTail then repairs a
            // wide pair that the shift split at the edge.
            for (var i = 0; i < width; i++) { line.Insert(cursor.X, Blank(bg: cursor.Background)); line.RemoveAt(line.Count - 1); }
            FixWideTail(line);
        }

        // Clearing first means overwriting either half of a wide character blanks its other half.
        // Writing over a continuation at column 9 blanks the lead at column 8.
        ClearCell(cursor.Y, cursor.X);
        if (width == 2) ClearCell(cursor.Y, cursor.X + 1);
        line[cursor.X] = new Cell(ch, width, cursor.Foreground, cursor.Background, cursor.Attributes);
        // The continuation carries the same style, so Runs can skip it without breaking a run.
        if (width == 2) line[cursor.X + 1] = new Cell("", 0, cursor.Foreground, cursor.Background, cursor.Attributes);
        Touch(cursor.Y);

        cursor.X += width;
        // Example: on 80 columns, a wide character at X 78 moves X to 80, which is clamped to 79
        // with WrapPending set if autowrap is on. With autowrap off, the next character overwrites
        // column 79.
        if (cursor.X >= cols) { cursor.X = cols - 1; cursor.WrapPending = autowrap; }
        TouchCursor();
    }

    /// <summary>
    /// Only the partner in a wide pair is blanked here, keeping the background of the cell at x;
    /// the cell at x is left for the caller to overwrite.
    /// </summary>
    private void ClearCell(int y, int x)
    {
        var line = Buffer[y];
        if (x < 0 || x >= line.Count) return;
        var cell = line[x];
        if (cell.Width == 2 && x + 1 < line.Count) line[x + 1] = Blank(bg: cell.Background);
        else if (cell.Width == 0 && x > 0 && line[x - 1].Width == 2) line[x - 1] = Blank(bg: cell.Background);
    }

    /// <summary>
    /// A lead cell in the last column has no room for its continuation, and a continuation at
    /// column 0 has no lead. Both become blanks that keep their background.
    /// </summary>
    private void FixWideTail(List<Cell> line)
    {
        if (cols - 1 < line.Count && line[cols - 1].Width == 2) line[cols - 1] = Blank(bg: line[cols - 1].Background);
        if (line.Count > 0 && line[0].Width == 0) line[0] = Blank(bg: line[0].Background);
    }

    /// <summary>
    /// Repeats the last printed graphic cell with that cell's own colours and attributes, not the
    /// current ones. The cursor's style is restored afterwards.
    /// </summary>
    private void Repeat(int count)
    {
        var cursor = cursorState;
        var idx = cursor.WrapPending ? cols - 1 : cursor.X - 1;
        if (idx < 0 || idx >= Buffer[cursor.Y].Count) return;
        var source = Buffer[cursor.Y][idx];
        // Nothing is repeated from column 0 with no pending wrap, from a continuation cell, or
        // from a cell whose text JsText.Trim leaves empty.
        if (source.Width == 0 || JsText.Trim(source.Text).Length == 0) return;

        int fg = cursor.Foreground, bg = cursor.Background, at = cursor.Attributes;
        cursor.Foreground = source.Foreground; cursor.Background = source.Background; cursor.Attributes = source.Attributes;
        for (var i = 0; i < count; i++) Print(source.Text, source.Width);
        cursor.Foreground = fg; cursor.Background = bg; cursor.Attributes = at;
    }

    /// <summary>
    /// No carriage return is implied; X stays where it is.
    /// </summary>
    private void LineFeed() => Index();

    private void Index()
    {
        var cursor = cursorState;
        cursor.WrapPending = false;
        // Scrolling happens only at the region bottom. Below the region, the cursor moves down
        // until the last row and then stays there.
        if (cursor.Y == bottom) ScrollUp(1, fromLineFeed: true);
        else if (cursor.Y < rows - 1) cursor.Y++;
        TouchCursor();
    }

    /// <summary>
    /// At the region top this scrolls the region down. Above the region, the cursor moves up until
    /// row 0 and then stays there.
    /// </summary>
    private void ReverseIndex()
    {
        var cursor = cursorState;
        cursor.WrapPending = false;
        if (cursor.Y == top) ScrollDown(1);
        else if (cursor.Y > 0) cursor.Y--;
        TouchCursor();
    }

    private void ScrollUp(int count, bool fromLineFeed)
    {
        var buffer = Buffer;
        // The count is capped at the region height, so a large count just blanks the region.
        var n = Math.Min(count, bottom - top + 1);
        // Only line feeds on the primary buffer with a full-screen region add to history. CSI S,
        // the alternate screen and partial regions never do.
        var captures = fromLineFeed && alternate == null && top == 0 && bottom == rows - 1;
        for (var i = 0; i < n; i++)
        {
            var recycled = buffer[top];
            buffer.RemoveAt(top);
            // After the top row is removed, inserting at bottom places the new blank row on the
            // region's last row, and the lines in between move up by one.
            buffer.Insert(bottom, Row(cols, cursorState.Background));
            if (captures) PushHistory(recycled);
        }
        // Every row of the region has shifted, so every one is stamped.
        for (var y = top; y <= bottom; y++) Touch(y);
    }

    private void ScrollDown(int count)
    {
        var buffer = Buffer;
        var n = Math.Min(count, bottom - top + 1);
        // Rows pushed past the region bottom are lost.
        for (var i = 0; i < n; i++) { buffer.RemoveAt(bottom); buffer.Insert(top, Row(cols, cursorState.Background)); }
        for (var y = top; y <= bottom; y++) Touch(y);
    }

    /// <summary>
    /// Trailing blanks are trimmed when the row is turned into runs.
    /// </summary>
    private void PushHistory(List<Cell> line)
    {
        history.Add(Runs(line));
        HistorySeq++;
        // Marks the call dirty even when no row was stamped, so Write reports that history grew.
        dirty = true;
        if (history.Count > retainedHistory) history.RemoveRange(0, history.Count - retainedHistory);
    }

    /// <summary>
    /// Works only when the cursor is inside the scroll region. Lines pushed past the region bottom
    /// are thrown away, rows below the region are untouched, and the cursor returns to column 0.
    /// </summary>
    private void InsertLines(int count)
    {
        var cursor = cursorState;
        if (cursor.Y < top || cursor.Y > bottom) return;
        var buffer = Buffer;
        var n = Math.Min(count, bottom - cursor.Y + 1);
        for (var i = 0; i < n; i++)
        {
            buffer.RemoveAt(bottom);
            buffer.Insert(cursor.Y, Row(cols, cursor.Background));
        }
        for (var y = cursor.Y; y <= bottom; y++) Touch(y);
        cursor.X = 0;
        cursor.WrapPending = false;
        TouchCursor();
    }

    /// <summary>
    /// Removed lines are lost and blanks fill in at the region bottom; otherwise this behaves like
    /// InsertLines.
    /// </summary>
    private void DeleteLines(int count)
    {
        var cursor = cursorState;
        if (cursor.Y < top || cursor.Y > bottom) return;
        var buffer = Buffer;
        var n = Math.Min(count, bottom - cursor.Y + 1);
        for (var i = 0; i < n; i++)
        {
            buffer.RemoveAt(cursor.Y);
            buffer.Insert(bottom, Row(cols, cursor.Background));
        }
        for (var y = cursor.Y; y <= bottom; y++) Touch(y);
        cursor.X = 0;
        cursor.WrapPending = false;
        TouchCursor();
    }

    /// <summary>
    /// The cursor does not move, and cells shifted past the right edge are thrown away.
    /// </summary>
    private void InsertChars(int count)
    {
        var cursor = cursorState;
        var line = Buffer[cursor.Y];
        var x = Math.Min(cursor.X, cols - 1);
        // Breaking a wide pair under the cursor first keeps the shift from separating its halves.
        ClearCell(cursor.Y, x);
        // No more blanks are inserted than there are columns from the cursor to the right edge.
        for (var i = 0; i < Math.Min(count, cols - x); i++) { line.Insert(x, Blank(bg: cursor.Background)); line.RemoveAt(line.Count - 1); }
        FixWideTail(line);
        cursor.WrapPending = false;
        Touch(cursor.Y);
    }

    /// <summary>
    /// Cells to the right shift left, and blanks with the current background fill in at the right
    /// edge.
    /// </summary>
    private void DeleteChars(int count)
    {
        var cursor = cursorState;
        var line = Buffer[cursor.Y];
        var x = Math.Min(cursor.X, cols - 1);
        ClearCell(cursor.Y, x);
        for (var i = 0; i < Math.Min(count, cols - x); i++) { line.RemoveAt(x); line.Add(Blank(bg: cursor.Background)); }
        FixWideTail(line);
        cursor.WrapPending = false;
        Touch(cursor.Y);
    }

    private void EraseChars(int count)
    {
        var cursor = cursorState;
        var x = Math.Min(cursor.X, cols - 1);
        // Erased cells become blanks with the current background, the default foreground and no
        // attributes; the cursor does not move.
        for (var col = x; col < Math.Min(cols, x + count); col++) { ClearCell(cursor.Y, col); Buffer[cursor.Y][col] = Blank(bg: cursor.Background); }
        cursor.WrapPending = false;
        Touch(cursor.Y);
    }

    private void EraseLine(int mode)
    {
        var cursor = cursorState;
        var x = Math.Min(cursor.X, cols - 1);
        // Mode 0 erases from the cursor to the end, mode 1 from the start through the cursor, and
        // any other value the whole line. With the cursor at column 5, mode 1 clears columns 0 to
        // 5.
        var (a, b) = mode switch { 1 => (0, x + 1), 0 => (x, cols), _ => (0, cols) };
        for (var col = a; col < b; col++) { ClearCell(cursor.Y, col); Buffer[cursor.Y][col] = Blank(bg: cursor.Background); }
        cursor.WrapPending = false;
        Touch(cursor.Y);
    }

    /// <summary>
    /// Mode 3 clears only history and leaves the screen alone. Modes 0 and 1 combine a partial line
    /// erase with whole rows after or before the cursor, and mode 2 clears every row. Other values
    /// do nothing, and the cursor never moves.
    /// </summary>
    private void EraseDisplay(int mode)
    {
        var cursor = cursorState;
        if (mode == 3)
        {
            history = new List<TerminalRun[]>();
            HistoryEpoch++;
            dirty = true;
            return;
        }
        if (mode == 0)
        {
            EraseLine(0);
            for (var y = cursor.Y + 1; y < rows; y++) ClearRow(y);
        }
        else if (mode == 1)
        {
            EraseLine(1);
            for (var y = 0; y < cursor.Y; y++) ClearRow(y);
        }
        else if (mode == 2) for (var y = 0; y < rows; y++) ClearRow(y);
    }

    private void ClearRow(int y)
    {
        // The row is replaced as a whole rather than cleared cell by cell.
        Buffer[y] = Row(cols, cursorState.Background);
        Touch(y);
    }

    /// <summary>
    /// x and y are relative to the screen, or to the region top in origin mode, and the result is
    /// clamped to the screen or the region.
    /// </summary>
    private void MoveTo(int x, int y)
    {
        var cursor = cursorState;
        var t = cursor.Origin ? top : 0;
        var b = cursor.Origin ? bottom : rows - 1;
        cursor.X = Math.Max(0, Math.Min(cols - 1, x));
        cursor.Y = Math.Max(t, Math.Min(b, y + t));
        cursor.WrapPending = false;
        TouchCursor();
    }

    /// <summary>
    /// Each step moves at least one column and then on to the next stop, stopping at the last
    /// column. With stops every 8 columns, X 3 and a count of 2 land on column 16.
    /// </summary>
    private void Tab(int count)
    {
        var cursor = cursorState;
        for (var i = 0; i < count && cursor.X < cols - 1; i++)
        {
            cursor.X++;
            while (cursor.X < cols - 1 && !tabs[cursor.X]) cursor.X++;
        }
        cursor.WrapPending = false;
        TouchCursor();
    }

    /// <summary>
    /// Column 0 acts as a stop because the loop ends there.
    /// </summary>
    private void BackTab(int count)
    {
        var cursor = cursorState;
        for (var i = 0; i < count && cursor.X > 0; i++)
        {
            cursor.X--;
            while (cursor.X > 0 && !tabs[cursor.X]) cursor.X--;
        }
        cursor.WrapPending = false;
        TouchCursor();
    }

    /// <summary>
    /// The snapshot includes colours, attributes, origin mode and any pending wrap, plus the G0
    /// line-drawing choice. G1 and the shift state are not saved.
    /// </summary>
    private void SaveCursor()
    {
        var saved = cursorState.Copy();
        saved.LineDrawing = g0LineDrawing;
        if (alternate != null) savedAlternate = saved;
        else savedPrimary = saved;
    }

    private void RestoreCursor()
    {
        var saved = alternate != null ? savedAlternate : savedPrimary;
        // With nothing saved for the active buffer, the cursor goes back to home with the default
        // style.
        if (saved == null) { cursorState = new Cursor(); TouchCursor(); return; }
        cursorState = saved.Copy();
        // The saved position may come from before a shrinking resize, so it is clamped.
        cursorState.X = Math.Min(saved.X, cols - 1);
        cursorState.Y = Math.Min(saved.Y, rows - 1);
        g0LineDrawing = saved.LineDrawing;
        TouchCursor();
    }

    /// <summary>DECSTR (CSI ! p): reset modes and attributes but keep the screen and cursor position.</summary>
    private void SoftReset()
    {
        // Tab stops, saved cursors, shift state, bracketed paste and the active screen stay as
        // they are. Only the cursor is touched, so no row gets a new stamp.
        var cursor = cursorState;
        cursor.Foreground = -1; cursor.Background = -1; cursor.Attributes = 0;
        cursor.Origin = false;
        insertMode = false; autowrap = true; ApplicationCursor = false;
        CursorVisible = true; top = 0; bottom = rows - 1;
        g0LineDrawing = false; g1LineDrawing = false;
        TouchCursor();
    }

    /// <summary>RIS: full reset to the post-construct state.</summary>
    private void Reset()
    {
        // Both screens and the history are replaced, which Epoch and HistoryEpoch signal, while
        // HistorySeq keeps counting. SoftReset runs after the new cursor is created, so it resets
        // the fresh cursor.
        alternate = null;
        primary = Grid(cols, rows);
        cursorState = new Cursor();
        savedPrimary = null;
        savedAlternate = null;
        SoftReset();
        BracketedPaste = false;
        ResetTabs();
        shiftOut = false;
        history = new List<TerminalRun[]>();
        HistoryEpoch++;
        Epoch++;
        TouchAll();
    }

    /// <summary>
    /// Resize the screen to <paramref name="newCols"/> x <paramref name="newRows"/>.
    /// Lines are truncated or padded rather than rewrapped; rows that no longer fit
    /// above the cursor are dropped from the screen.
    /// </summary>
    public bool Resize(int newCols, int newRows)
    {
        // An unchanged size returns false without touching anything.
        if (newCols == cols && newRows == rows) return false;
        pendingRevision = Revision + 1;

        // Each row is truncated or padded to the new width. When rows must go, enough rows above
        // the cursor are removed to keep the cursor on screen, and the rest are cut from the
        // bottom. Inside this function, the local list named rows shadows the field.
        List<List<Cell>> ReflowRows(List<List<Cell>> buffer, bool captures)
        {
            var rows = buffer.Select(line =>
            {
                var reframed = line.Take(newCols).ToList();
                while (reframed.Count < newCols) reframed.Add(Blank());
                // A wide character cut off at the new right edge loses its continuation, so its
                // lead becomes a blank.
                if (reframed[newCols - 1].Width == 2) reframed[newCols - 1] = Blank();
                return reframed;
            }).ToList();
            // Hide rows above the cursor first so the cursor stays inside the new screen.
            if (newRows < rows.Count)
            {
                // While the alternate screen is active, the primary buffer is measured against the
                // saved primary cursor. If there is no saved cursor, nothing is hidden.
                var owner = captures && alternate != null ? savedPrimary : cursorState;
                // Example: shrinking from 24 rows to 10 with the cursor on row 20 hides min(14,
                // 11) = 11 rows, keeps old rows 11 to 20 and moves the cursor to row 9. With the
                // cursor on row 3, nothing is hidden and the bottom 14 rows are dropped.
                var hidden = Math.Min(rows.Count - newRows, Math.Max(0, (owner?.Y ?? 0) - newRows + 1));
                var above = rows.GetRange(0, hidden);
                rows.RemoveRange(0, hidden);
                // Hidden primary rows go to history even when the scroll region or the alternate
                // screen would otherwise prevent capture.
                if (captures) foreach (var line in above) PushHistory(line);
                rows = rows.Take(newRows).ToList();
                // Each buffer's own cursor shifts with it: the live cursor for the buffer on
                // screen, and the saved primary cursor for primary while the alternate is active.
                if (owner != null) owner.Y -= hidden;
            }
            while (rows.Count < newRows) rows.Add(Row(newCols));
            return rows;
        }

        // The primary buffer is always reflowed. While the alternate screen is active, only the
        // alternate pass shifts the live cursor.
        primary = ReflowRows(primary, captures: true);
        if (alternate != null) alternate = ReflowRows(alternate, captures: false);
        cols = newCols;
        rows = newRows;
        // A final clamp for the live cursor, since neither pass may have shifted it; any pending
        // wrap is dropped.
        cursorState.X = Math.Min(cursorState.X, newCols - 1);
        cursorState.Y = Math.Max(0, Math.Min(cursorState.Y, newRows - 1));
        cursorState.WrapPending = false;
        // Resizing discards the scroll region and any custom tab stops.
        top = 0; bottom = newRows - 1;
        ResetTabs();
        // Every row gets the new stamp, and Revision and Epoch always move forward.
        rowRevision = new long[newRows];
        Array.Fill(rowRevision, pendingRevision);
        Revision = pendingRevision;
        Epoch++;
        return true;
    }

    /// <summary>Styled runs for one row of the active buffer.</summary>
    public IReadOnlyList<TerminalRun> RunsAt(int y)
    {
        var buffer = Buffer;
        // A row out of range gives an empty list.
        if (y < 0 || y >= buffer.Count) return Array.Empty<TerminalRun>();
        return Runs(buffer[y]);
    }

    /// <summary>
    /// Trailing cells that look empty are trimmed first, then neighbouring cells with the same
    /// colours and attributes merge into one run. Example: red "ab" then default "c" on an
    /// 80-column row gives two runs, and the 77 blank cells after them disappear.
    /// </summary>
    private static TerminalRun[] Runs(List<Cell> line)
    {
        var end = line.Count;
        while (end > 0)
        {
            var cell = line[end - 1];
            // A plain space is trimmed unless it has a non-default background or underline,
            // inverse or strike. Bold or a foreground colour alone does not keep it, and a
            // continuation cell stops the trimming.
            if (cell.Width == 0 || cell.Text != " " || cell.Background != -1 || (cell.Attributes & (Attr.Underline | Attr.Inverse | Attr.Strike)) != 0) break;
            end--;
        }
        List<TerminalRun> runs = [];
        for (var x = 0; x < end; x++)
        {
            var cell = line[x];
            // Continuation cells are skipped because the lead cell already carries the text.
            if (cell.Width == 0) continue;
            var last = runs.Count > 0 ? runs[^1] : null;
            if (last != null && last.Fg == cell.Foreground && last.Bg == cell.Background && last.At == cell.Attributes) last.Text += cell.Text;
            else runs.Add(new TerminalRun(cell.Text, cell.Foreground, cell.Background, cell.Attributes));
        }
        return runs.ToArray();
    }

    /// <summary>The text of the current line left of the cursor.</summary>
    public string TextBeforeCursor()
    {
        var buffer = Buffer;
        if (cursorState.Y < 0 || cursorState.Y >= buffer.Count) return "";
        var line = buffer[cursorState.Y];
        var sb = new StringBuilder();
        // Continuation cells are skipped, and combining marks come along with their cell. With a
        // wrap pending, X is the last column, so the last cell is left out.
        for (var x = 0; x < Math.Min(cursorState.X, line.Count); x++) if (line[x].Width != 0) sb.Append(line[x].Text);
        return sb.ToString();
    }

    /// <summary>
    /// Built from runs, so trailing blanks are already trimmed.
    /// </summary>
    public string TextAt(int y) => string.Concat(RunsAt(y).Select(run => run.Text));
}
