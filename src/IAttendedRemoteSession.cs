/*
 * Declares an asynchronous session contract: start with an accepted session id, stop with
 * cancellation, and dispose asynchronously.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Syrivan.Protocol;

public interface IAttendedRemoteSession : IAsyncDisposable
{
    Task StartAsync(
        string acceptedSessionId,
        CancellationToken appLifetime);

    Task StopAsync(CancellationToken cancellationToken);
}
