using System.Text.Json.Nodes;
using Prirovia.Desktop.Migration;
using Prirovia.Desktop.Ui.Contracts;

namespace Prirovia.Desktop.PortMapping;

/// <summary>
/// Each host's port-mapping memory, kept in the controller's settings under
/// <see cref="PriroviaLocalStorageKeys.PortMapping"/> as one JSON object keyed by host device id:
/// <c>{"hostId":{"manual":[3000],"localPorts":{"3000":3001},"on":[3000]}}</c>. Anything
/// unreadable reads as <see cref="PortMappingMemory.Empty"/>.
/// </summary>
public static class PortMappingStore
{
    public static PortMappingMemory Read(ISettingsStore store, string hostDeviceId)
    {
        // A missing, unparseable or non-object entry reads as Empty.
        if (Load(store)[hostDeviceId] is not JsonObject entry) return PortMappingMemory.Empty;
        var local = new Dictionary<int, int>();
        if (entry["localPorts"] is JsonObject ports)
            foreach (var (key, value) in ports)
                if (int.TryParse(key, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var remote)
                    && PortMappingContract.ValidPort(remote) && Port(value) is { } port) local[remote] = port;
        return new PortMappingMemory(Ports(entry["manual"]), local, Ports(entry["on"]));
    }

    public static void Write(ISettingsStore store, string hostDeviceId, PortMappingMemory memory)
    {
        var all = Load(store);
        // A host with nothing to remember leaves no entry behind.
        if (memory.Manual.Count == 0 && memory.LocalPorts.Count == 0 && memory.On.Count == 0) all.Remove(hostDeviceId);
        else all[hostDeviceId] = new JsonObject
        {
            ["manual"] = new JsonArray([.. memory.Manual.Select(port => (JsonNode)port)]),
            ["localPorts"] = new JsonObject(memory.LocalPorts.Select(pair => new KeyValuePair<string, JsonNode?>(
                pair.Key.ToString(System.Globalization.CultureInfo.InvariantCulture), pair.Value))),
            ["on"] = new JsonArray([.. memory.On.Select(port => (JsonNode)port)]),
        };
        // The whole object, including other hosts' entries, is rewritten each time.
        store.WriteRendererValue(PriroviaLocalStorageKeys.PortMapping, all.ToJsonString());
    }

    private static JsonObject Load(ISettingsStore store)
    {
        // A missing setting parses as "", which throws and reads as empty.
        try { return JsonNode.Parse(store.ReadRendererValue(PriroviaLocalStorageKeys.PortMapping) ?? "") as JsonObject ?? []; }
        catch (System.Text.Json.JsonException) { return []; }
    }

    private static int? Port(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue(out int port) && PortMappingContract.ValidPort(port) ? port : null;

    private static IReadOnlyList<int> Ports(JsonNode? node) =>
        node is JsonArray array ? [.. array.Select(Port).OfType<int>().Distinct()] : [];
}
