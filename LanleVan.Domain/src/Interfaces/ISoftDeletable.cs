namespace LanleVan.Domain.Interfaces;

/// <summary>A row that is marked deleted instead of removed; queries hide it once DeletedAt is set.</summary>
public interface ISoftDeletable
{
    DateTime? DeletedAt { get; set; }
}
