/*
 * Holds the sample count and the p50, p95 and maximum times of input echo, in milliseconds.
 */
namespace Prirovia.Desktop.Session;

public sealed record KernelInputEchoSummary(int Samples, double P50Ms, double P95Ms, double MaxMs);
