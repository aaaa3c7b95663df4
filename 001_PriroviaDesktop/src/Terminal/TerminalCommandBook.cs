using System.Text.Json.Nodes;

namespace Prirovia.Desktop.Terminal;

/// <summary>
/// Recent commands per host and the saved favourites, kept as one JSON value under
/// <see cref="StorageKey"/>: <c>{"history":{"hostId":["newest",...]},"snippets":["first",...]}</c>.
/// Every change is written back at once; an unreadable value reads as empty.
/// </summary>
public sealed class TerminalCommandBook(ITerminalCommandStorage storage)
{
    public const string StorageKey = "prirovia.terminal.commands.v1";
    public const int MaxHistory = 50;
    public const int MaxSnippets = 50;
    public const int MaxCommandLength = 1000;

    public IReadOnlyList<string> Snippets => List(Load()["snippets"]);

    /// <summary>Newest first.</summary>
    public IReadOnlyList<string> History(string hostId) => List((Load()["history"] as JsonObject)?[hostId]);

    /// <summary>
    /// Records a submitted command, newest first and without repeats. A command that does not
    /// stand on the cursor's screen line was not echoed (a password, for one), so it is not kept.
    /// </summary>
    public bool Record(string hostId, string command, string screenLine)
    {
        if (command.Length > MaxCommandLength || !screenLine.TrimEnd().EndsWith(command, StringComparison.Ordinal)) return false;
        var root = Load();
        if (root["history"] is not JsonObject history) root["history"] = history = new JsonObject();
        history[hostId] = Array([command, .. List(history[hostId]).Where(item => item != command)], MaxHistory);
        return Save(root);
    }

    public bool ClearHistory(string hostId)
    {
        var root = Load();
        if (root["history"] is not JsonObject history || !history.Remove(hostId)) return false;
        return Save(root);
    }

    public bool AddSnippet(string command)
    {
        var snippets = Snippets;
        if (command.Length > MaxCommandLength || snippets.Contains(command) || snippets.Count >= MaxSnippets) return false;
        return SaveSnippets([.. snippets, command]);
    }

    public bool RemoveSnippet(string command)
    {
        var snippets = Snippets;
        return snippets.Contains(command) && SaveSnippets([.. snippets.Where(item => item != command)]);
    }

    /// <summary>Moves a favourite by <paramref name="offset"/> places, clamped to the list.</summary>
    public bool MoveSnippet(string command, int offset)
    {
        var snippets = Snippets.ToList();
        var from = snippets.IndexOf(command);
        var to = Math.Clamp(from + offset, 0, snippets.Count - 1);
        if (from < 0 || to == from) return false;
        snippets.RemoveAt(from);
        snippets.Insert(to, command);
        return SaveSnippets(snippets);
    }

    private bool SaveSnippets(IReadOnlyList<string> snippets)
    {
        var root = Load();
        root["snippets"] = Array(snippets, MaxSnippets);
        return Save(root);
    }

    private JsonObject Load()
    {
        try { return JsonNode.Parse(storage.GetItem(StorageKey) ?? "") as JsonObject ?? new JsonObject(); }
        catch (System.Text.Json.JsonException) { return new JsonObject(); }
    }

    private bool Save(JsonObject root)
    {
        storage.SetItem(StorageKey, root.ToJsonString());
        return true;
    }

    private static IReadOnlyList<string> List(JsonNode? node) => node is JsonArray array
        ? array.Select(item => item is JsonValue value && value.TryGetValue(out string? text) ? text : null).OfType<string>().ToList()
        : [];

    private static JsonArray Array(IEnumerable<string> items, int max) => new([.. items.Take(max).Select(item => (JsonNode)JsonValue.Create(item))]);
}
