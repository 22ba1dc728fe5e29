namespace LanleVan.Application.Abstractions;

public interface IPasswordService
{
    string Hash(string password);
    /// <summary>
    /// Takes the stored hash first and the plain password second.
    /// </summary>
    bool Verify(string hash, string password);
    /// <summary>Returns an error key when the password is too weak, or null when acceptable.</summary>
    string? Validate(string password);
    string GenerateTemporary();
}
