/*
 * Pairs Protect and Unprotect to convert secrets between plain and protected strings.
 */
namespace LanleVan.Application.Abstractions;

public interface ISecretProtector
{
    string Protect(string plain);
    string Unprotect(string cipher);
}
