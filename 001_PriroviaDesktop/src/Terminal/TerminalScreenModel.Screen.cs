/*
 * Holds a terminal's visible screen and bounded scrollback as rows of styled runs, updated by
 * applying frames. Apply copies the frame metadata, resets or extends history and trims it to 1000
 * rows, resizes the screen and replaces the listed rows, recording each touched row once in
 * first-touch order. Consumers read Dirty, HistoryChanged and HistoryTrimmed or a JSON Snapshot,
 * then call ClearChanges before the next frame. Hash returns a SHA-256 hex digest of a node's
 * canonical JSON.
 */
using System.Text.Json.Nodes;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Terminal;

public sealed class TerminalScreenModel
{
  /// <summary>
  /// The list keeps the order rows were first marked, and the set stops duplicates.
  /// </summary>
  private readonly List<int> dirtyOrder = [];
  private readonly HashSet<int> dirtySet = [];

  public int Cols { get; private set; } = 80;
  public int Rows { get; private set; } = 24;
  public string State { get; private set; } = "running";
  public double? ExitCode { get; private set; }
  public TerminalCursor Cursor { get; private set; } = new(0, 0, true);
  public List<List<TerminalRun>> Screen { get; } = [];
  public List<List<TerminalRun>> History { get; } = [];
  public IReadOnlyList<int> Dirty => dirtyOrder;
  public bool HistoryChanged { get; set; }
  /// <summary>
  /// Counts rows dropped from the front since the last ClearChanges; for example, 990 rows plus 30
  /// scrollback rows trims 20.
  /// </summary>
  public int HistoryTrimmed { get; private set; }

  private void MarkDirty(int y)
  {
    if (dirtySet.Add(y))
      dirtyOrder.Add(y);
  }

  public void ClearChanges()
  {
    dirtyOrder.Clear();
    dirtySet.Clear();
    HistoryChanged = false;
    HistoryTrimmed = 0;
  }

  public void Apply(TerminalFrame frame)
  {
    Cols = frame.Cols;
    Rows = frame.Rows;
    State = frame.State;
    ExitCode = frame.ExitCode;
    Cursor = frame.Cursor;
    if (frame.HistoryReset)
    {
      HistoryTrimmed += History.Count;
      History.Clear();
      HistoryChanged = true;
    }

    foreach (var line in frame.Scrollback)
      History.Add(line.ToList());
    if (frame.Scrollback.Count > 0)
      HistoryChanged = true;
    if (History.Count > 1000)
    {
      var extra = History.Count - 1000;
      History.RemoveRange(0, extra);
      HistoryTrimmed += extra;
    }

    if (frame.Full)
    {
      Screen.Clear();
      for (var y = 0; y < Rows; y++)
      {
        Screen.Add([]);
        MarkDirty(y);
      }
    }

    // Rows added by growth are marked dirty, while rows removed by shrinking are cut from the
    // bottom without marking.
    while (Screen.Count < Rows)
    {
      MarkDirty(Screen.Count);
      Screen.Add([]);
    }
    if (Screen.Count > Rows)
      Screen.RemoveRange(Rows, Screen.Count - Rows);
    foreach (var row in frame.Lines)
    {
      // Lines with a non-integer or out-of-range Y are skipped silently.
      if (!JsJson.IsSafeInteger(row.Y) || row.Y < 0 || row.Y >= Rows) continue;
      var y = (int)row.Y;
      Screen[y] = row.Runs.ToList();
      MarkDirty(y);
    }
    // The cursor's row is marked even when no line changed, so a cursor move alone causes a
    // redraw; its Y is not range-checked here.
    MarkDirty(Cursor.Y);
  }

  public string Text(int y)
  {
    // Out-of-range rows give an empty string instead of throwing.
    return y < 0 || y >= Screen.Count ? "" : string.Concat(Screen[y].Select(run => run.Text));
  }

  public JsonObject Snapshot()
  {
    JsonArray Lines(IEnumerable<List<TerminalRun>> lines)
    {
      static JsonArray Run(List<TerminalRun> runs) => new([.. runs.Select(run => (JsonNode)run.ToJson())]);

      return [.. lines.Select(Run)];
    }

    var dirty = new JsonArray();
    foreach (var y in dirtyOrder) dirty.Add(y);
    return new JsonObject
    {
      ["cols"] = Cols,
      ["rows"] = Rows,
      ["state"] = State,
      ["exitCode"] = ExitCode is { } value ? JsonValue.Create(value) : null,
      ["cursor"] = new JsonObject { ["x"] = Cursor.X, ["y"] = Cursor.Y, ["visible"] = Cursor.Visible },
      ["screen"] = Lines(Screen),
      ["history"] = Lines(History),
      ["dirty"] = dirty,
      ["historyChanged"] = HistoryChanged
    };
  }

  public static string Hash(JsonNode node)
  {
    return Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(JsJson.Canonical(node))));
  }
}
