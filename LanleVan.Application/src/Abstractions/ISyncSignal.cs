namespace LanleVan.Application.Abstractions;

/// <summary>In-process wakeup for synchronisation: requests an immediate sync
/// round instead of waiting out the timeout.</summary>
public interface ISyncSignal
{
    /// <summary>
    /// Wakes a waiting WaitAsync early.
    /// </summary>
    void Request();
    /// <summary>
    /// Returns on a request, on timeout, or on cancellation.
    /// </summary>
    Task WaitAsync(TimeSpan timeout, CancellationToken ct);
}
