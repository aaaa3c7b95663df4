namespace Prirovia.Desktop.Session;

/// <summary>The video profile a viewer proposes: a positive Fps sets the capture rate ceiling, and Uhd
/// requests a UHD-capable encoding.</summary>
public sealed record KernelPerformanceProfile(int Fps, bool Uhd);
