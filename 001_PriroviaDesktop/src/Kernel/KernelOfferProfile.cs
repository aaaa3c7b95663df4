/*
 * Immutable pair of a quality string and a maximum fps value, defaulting to "auto" and 15.
 */
namespace Prirovia.Desktop.Kernel;

public sealed record KernelOfferProfile(string Quality, double MaxFps)
{
    public static readonly KernelOfferProfile Default = new("auto", 15);
}
