namespace LanleVan.Infrastructure.Sync;

using LanleVan.Application.Abstractions;

/// <summary>Wakes the sync loop early. A request made while nobody waits is kept for the next wait;
/// many requests before it still count as one.</summary>
public class SyncSignal : ISyncSignal
{
    private readonly SemaphoreSlim _gate = new(0, 1);

    public void Request()
    {
        try { _gate.Release(); }
        catch (SemaphoreFullException) { }
    }

    public Task WaitAsync(TimeSpan timeout, CancellationToken ct) => _gate.WaitAsync(timeout, ct);
}
