namespace LanleVan.Application.Abstractions;

/// <summary>Enqueues outbound email.</summary>
public interface IEmailSender
{
    /// <summary>
    /// Queues the message and returns; the send itself happens later.
    /// </summary>
    Task QueueAsync(EmailMessage message, CancellationToken ct = default);

    /// <summary>Synchronous enqueue for places that cannot await a task.</summary>
    void Enqueue(EmailMessage message);
}
