/*
 * Defines minimum and maximum protocol bounds for remote control, workspace and agent bridge, and
 * imports the update client's statics globally.
 */
global using static Prirovia.Desktop.Release.ReleaseUpdateClient;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Crypto;
using Prirovia.Desktop.Protocol;
using static Prirovia.Desktop.Protocol.JsLang;

namespace Prirovia.Desktop.Release;

public sealed record ReleaseProtocolBounds(int Minimum, int Maximum);
public sealed record ReleaseProtocolRange(ReleaseProtocolBounds RemoteControl, ReleaseProtocolBounds Workspace, ReleaseProtocolBounds AgentBridge);
