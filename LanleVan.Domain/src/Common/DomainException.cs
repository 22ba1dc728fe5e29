namespace LanleVan.Domain.Common;

/// <summary>
/// A business rule refusal: a machine code, a message the user reads, and the HTTP status it answers with.
/// </summary>
public class DomainException : Exception
{
    public string Code { get; }
    public int Status { get; }

    public DomainException(string code, string message, int status) : base(message)
    {
        Code = code;
        Status = status;
    }

    public static DomainException Validation(string message) => new("validation", message, 400);

    public static DomainException Forbidden(string? message = null) =>
        new("forbidden", message ?? "غير مصرح لك بهذا الإجراء.", 403);

    public static DomainException NotFound(string what) => new("not_found", $"{what} غير موجود.", 404);

    public static DomainException Conflict(string code, string message) => new(code, message, 409);
}
