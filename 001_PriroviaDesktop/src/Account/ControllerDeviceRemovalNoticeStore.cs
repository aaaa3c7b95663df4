/*
 * Keeps one optional removal notice, recording when this controller device was removed and by
 * whom, as a small versioned JSON file under the user data folder. Write wraps the notice in a
 * schema-1 envelope, and Clear deletes the file. Read accepts only that exact envelope and then
 * checks the inner notice on its own. That split lets callers tell an unusable file (valid false)
 * from a usable file that holds no notice (valid true, removal null).
 */
using System.Text;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Account;

public sealed class ControllerDeviceRemovalNoticeStore
{
    private readonly string filePath;

    public ControllerDeviceRemovalNoticeStore(string filePath)
    {
        this.filePath = filePath;
    }

    public static ControllerDeviceRemovalNoticeStore ForUserData(string userData)
        => new ControllerDeviceRemovalNoticeStore(
            Path.Combine(userData, "account", "controller-device-removed-v1.json"));

    /// <summary>
    /// Sorted, comma-joined key names, so an exact key set compares as one string;
    /// {"schemaVersion":1,"removal":null} gives "removal,schemaVersion".
    /// </summary>
    private static string Keys(JsonObject obj)
        => string.Join(",", obj.Select(pair => pair.Key).OrderBy(key => key, StringComparer.Ordinal));

    // =================== 读取 ===================

    // 返回 (valid, removal)。valid=false 表示文件缺失/损坏/schema 不合法。
    public async Task<(bool valid, JsonObject removal)> Read()
    {
        string text;
        try
        {
            var bytes = await File.ReadAllBytesAsync(filePath).ConfigureAwait(false);
            text = Utf8.Lenient.GetString(bytes);
        }
        catch
        {
            return (false, null);
        }

        // Text longer than 2048 characters is treated as damaged and is not parsed.
        if (text.Length > 2048)
        {
            return (false, null);
        }

        if (!JsJson.TryParse(Encoding.UTF8.GetBytes(text), out var parsed) || !(parsed is JsonObject obj))
        {
            return (false, null);
        }

        // Extra or missing top-level keys make the whole file invalid, while defects inside the
        // notice below only drop the notice.
        if (JsJson.Num(obj["schemaVersion"]) != 1 || ControllerDeviceRemovalNoticeStore.Keys(obj) != "removal,schemaVersion")
        {
            return (false, null);
        }

        var removalNode = obj["removal"];
        if (removalNode == null)
        {
            return (true, null);
        }

        if (!(removalNode is JsonObject removal))
        {
            return (true, null);
        }

        if (Keys(removal) != "byDisplayName,removedAt")
        {
            return (true, null);
        }

        var removedAt = JsJson.Str(removal["removedAt"]);
        var byDisplayName = JsJson.Str(removal["byDisplayName"]);
        // The date must parse and the name must be 1 to 64 characters; the result is a fresh
        // object holding just these two strings.
        if (removedAt == null || double.IsNaN(JsDate.Parse(removedAt))
            || byDisplayName == null || byDisplayName.Length < 1 || byDisplayName.Length > 64)
        {
            return (true, null);
        }

        return (true, new JsonObject
        {
            ["removedAt"] = removedAt,
            ["byDisplayName"] = byDisplayName,
        });
    }

    // =================== 写入 ===================

    public async Task Write(JsonObject removal)
    {
        // The document is first written to a temp file named with this process id and then moved
        // over the target, so the target is replaced in one step rather than rewritten in place.
        Directory.CreateDirectory(Path.GetDirectoryName(this.filePath));
        var temp = $"{filePath}.{Environment.ProcessId}.tmp";
        // The notice is deep-cloned because a JsonNode can have only one parent; a null notice is
        // written as "removal": null, which Read returns as (true, null).
        var document = new JsonObject
        {
            ["schemaVersion"] = 1,
            ["removal"] = removal?.DeepClone(),
        };
        await File.WriteAllTextAsync(temp, JsJson.Stringify(document) + "\n", new UTF8Encoding(false))
            .ConfigureAwait(false);
        File.Move(temp, this.filePath, overwrite: true);
    }

    // =================== 清除 ===================

    public Task Clear()
    {
        if (File.Exists(this.filePath))
        {
            File.Delete(this.filePath);
        }
        return Task.CompletedTask;
    }
}
