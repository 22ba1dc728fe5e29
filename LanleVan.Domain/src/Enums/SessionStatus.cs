/*
 * States of an attendance session: Open is 0, Completed 1 and AutoClosed 2.
 */
namespace LanleVan.Domain.Enums;

public enum SessionStatus
{
    Open,
    Completed,
    AutoClosed,
}
