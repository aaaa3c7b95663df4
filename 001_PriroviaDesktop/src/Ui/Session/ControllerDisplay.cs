namespace Prirovia.Desktop.Ui.Session;

/// <summary>The local monitor the viewer opens on, as reported by the OS.</summary>
public readonly record struct ControllerDisplay(double? Hz, int? Width, int? Height)
{
    /// <summary>
    /// All fields are null when the OS reports nothing.
    /// </summary>
    public static readonly ControllerDisplay Unknown = new(null, null, null);

    /// <summary>Refresh rounded to whole hertz, so rates reported as 59.94
    /// still select the 60 ceiling.</summary>
    public int? RoundedHz => Hz is { } value && double.IsFinite(value) && value > 0
        ? (int)Math.Round(value, MidpointRounding.AwayFromZero)
        : null;
}
