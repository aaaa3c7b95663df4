/*
 * Handles the end of a session for the kernel host client: it sends a signed cancel over a socket
 * that is closing, and it runs the close sequence that tells the TV display the parent ended and
 * stops media for a started session. CancelSendAsync checks the socket, the active session and the
 * options state again after signing, because they can change during the await. CloseSequenceAsync
 * waits for the previous close before its own, reports the session as closed, completes the shared
 * completion source and then awaits closing.
 */
#pragma warning disable CS8602, CS8604, CS8625

using System.IO.Pipes;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Prirovia.Desktop.Host.Kernel;

public sealed partial class SessionKernelHostClient
{
    private sealed partial class EndState
    {
        internal async Task CancelSendAsync()
        {
            // Skip unless a notice is wanted and the closing socket is still the host's current
            // socket, still open, with options still current.
            if (!notify || Host.socket != closingSocket || !Host.SocketOpen(closingSocket) || !Host.options.IsCurrent())
            {
                return;
            }
            try
            {
                JsonObject value = await Host.SignAsync(Bound(current.Intent, "Cancel", cancelFields));
                // Signing awaits, so check again, and send only if no other session became active
                // in the meantime.
                if (Host.socket == closingSocket && Host.active == null && Host.SocketOpen(closingSocket) && Host.options.IsCurrent())
                {
                    Host.Send(value);
                }
            }
            catch
            {
                // A failed sign or send ends the socket only while it is still the host's socket
                // and no session is active.
                if (Host.socket == closingSocket && Host.active == null)
                {
                    Host.Terminate(closingSocket);
                }
            }
        }

        internal async Task CloseSequenceAsync()
        {
            try
            {
                try
                {
                    // Awaiting the prior close first keeps teardowns in order.
                    await previous;
                    if (current.Started)
                    {
                        try
                        {
                            // When this test hook is set, it replaces the TV display call.
                            Func<long, bool, Task>? testTvParentEnded = Host.TestTvParentEnded;
                            if (testTvParentEnded != null)
                            {
                                await testTvParentEnded(current.Binding.Generation, normalTvDisconnect);
                            }
                            else
                            {
                                SessionKernelTvDisplay sessionKernelTvDisplay = Host.tvDisplay;
                                if (sessionKernelTvDisplay != null)
                                {
                                    await sessionKernelTvDisplay.ParentEnded(current.Binding.Generation, normalTvDisconnect);
                                }
                            }
                        }
                        catch
                        {
                        }
                        // TV errors are swallowed, but a media stop failure is wrapped, faults
                        // completion and is rethrown.
                        try
                        {
                            await Host.options.Media.Stop(current.Binding.Generation);
                        }
                        catch (Exception inner)
                        {
                            throw new KernelMediaStopException(inner);
                        }
                    }
                }
                catch (Exception exception)
                {
                    completion.TrySetException(exception);
                    throw;
                }
            }
            finally
            {
                // Runs on success and on failure; TrySetResult does nothing if TrySetException
                // already ran.
                Host.NotifySession(current, "closed");
                try
                {
                    Host.options.OnState?.Invoke("session-closed");
                }
                catch
                {
                }
                completion.TrySetResult();
            }
            // Reached only when no exception escaped above.
            await closing;
        }
    }
}
