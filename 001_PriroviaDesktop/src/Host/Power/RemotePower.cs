/*
 * A journal runs an update over a JSON object in a transaction and returns its result. A provider
 * dispatches an action under a still-allowed check. The wake system lists adapters, power facts
 * and armed devices, and the transport sends packets to endpoints and delays.
 */
using System.Net;
using System.Text.Json.Nodes;

namespace Prirovia.Desktop.Host.Power;

public interface IRemotePowerJournal
{
    Task<T> Transaction<T>(Func<JsonObject, T> update);
}

public interface IRemotePowerProvider
{
    bool Supported();
    Task<PowerDispatchOutcome> Dispatch(string action, Func<bool> stillAllowed);
}

public interface IWakeSystem
{
    IReadOnlyList<WakeAdapter> Adapters();
    WakePowerFacts PowerFacts();
    Task<IReadOnlyList<string>> WakeArmedDevices();
}

public interface IWakeTransport
{
    Task<bool> Send(string localAddress, IPEndPoint destination, byte[] packet);
    Task Delay(int milliseconds);
}

public delegate Task<JsonObject> NativeHelperRun(string[] argumentsList, Func<bool> allowed);
