namespace Prirovia.Desktop.Host.Privacy;

/// <summary>
/// The host's one local privacy screen. It is shown for one owner at a time and hidden by that
/// owner or when the runtime retires; changes run one after another. Enabling answers "on",
/// "unsupported" or "failed", disabling "off" or "failed".
/// </summary>
public sealed class HostPrivacyScreen(IPrivacyScreenSurface surface, Action<string>? log)
{
    private string? owner;
    private Task tail = Task.CompletedTask;

    public Task<string> Set(string requester, bool enabled, Func<bool> allowed) => Queue(async () =>
    {
        if (enabled)
        {
            if (!Allowed(allowed)) return "failed";
            var status = await surface.Show();
            if (status != "on") return status;
            owner = requester;
            // Permission withdrawn while the screen came up takes it down again.
            if (Allowed(allowed)) return "on";
            owner = null;
            await surface.Hide();
            return "failed";
        }
        // Switching off needs no live permission, so a retiring session can still clear its screen,
        // but it never clears a screen another owner holds.
        if (owner is not null && owner != requester) return "failed";
        owner = null;
        await surface.Hide();
        return "off";
    });

    public Task Release() => Queue(async () =>
    {
        if (owner is null) return "off";
        owner = null;
        await surface.Hide();
        return "off";
    });

    private Task<string> Queue(Func<Task<string>> change)
    {
        async Task<string> Run(Task previous)
        {
            try { await previous; } catch { }
            try { return await change(); }
            catch (Exception error)
            {
                try { log?.Invoke("host.privacy-screen.failed " + error.GetType().Name); } catch { }
                return "failed";
            }
        }
        var next = Run(tail);
        tail = next;
        return next;
    }

    private static bool Allowed(Func<bool> allowed)
    {
        try { return allowed(); }
        catch { return false; }
    }
}
