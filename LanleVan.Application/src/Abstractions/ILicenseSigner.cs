/*
 * Signs LicensePayload values into strings and exposes a public key as PEM text.
 */
using LanleVan.Application.Licensing;

namespace LanleVan.Application.Abstractions;

/// <summary>Signs licence payloads.</summary>
public interface ILicenseSigner
{
    string Sign(LicensePayload payload);
    string PublicKeyPem { get; }
}
