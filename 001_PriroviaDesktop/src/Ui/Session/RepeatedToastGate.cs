// Quiet gate for repeated toasts: the same copy is admitted once per quiet window.
namespace Prirovia.Desktop.Ui.Session;

public sealed class RepeatedToastGate
{
    public const double QuietMs = 4_000; // same copy silence window.
    private string? last;
    private double lastAt = double.NegativeInfinity;

    public bool Admit(string text, double nowMs)
    {
        // Suppressed only when the copy matches and the clock has not moved backwards; e.g. last
        // at 1000, now 4999 suppresses, 5000 admits.
        bool suppress = text == last && nowMs >= lastAt && nowMs - lastAt < QuietMs;
        last = text;         // always learn the latest copy…
        lastAt = nowMs;      // …and refresh its window
        return !suppress;
    }
}
