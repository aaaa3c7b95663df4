/*
 * Declares small records that pair a frame rate with a state or with limits.
 */
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace Prirovia.Desktop.Session;

public sealed record ControllerFpsOption(int Fps, string State);
public sealed record ControllerFpsRequest(int Fps, IReadOnlyList<string> Limits);
