namespace LanleVan.Application.Abstractions;

/// <summary>Local edition gates.</summary>
public interface ILocalEdition
{
    bool Enabled { get; }

    /// <summary>Non-empty error key when a clock-in must be refused.</summary>
    Task<string> ClockInBlockReasonAsync(CancellationToken ct);

    /// <summary>Refreshes the device clock baseline.</summary>
    Task TouchClockAsync(CancellationToken ct);
}
