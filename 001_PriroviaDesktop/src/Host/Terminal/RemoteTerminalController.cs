/*
 * Holds the account, controller device and fingerprint that identify one terminal controller.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Host.Terminal;

public sealed record RemoteTerminalController(string AccountId,
    string ControllerDeviceId, string ControllerFingerprint);
