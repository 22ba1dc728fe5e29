/*
 * Signs licence payloads with one ECDSA P-256 key that is loaded from a PEM file, or written to
 * that file the first time.
 */
namespace LanleVan.Infrastructure.Licensing;

using System.Security.Cryptography;
using LanleVan.Application.Abstractions;
using LanleVan.Application.Licensing;

/// <summary>An ECDSA P-256 signing key kept as PEM in one file, created on first use.</summary>
public class FileLicenseSigner : ILicenseSigner
{
    private readonly string _path;
    private readonly Lazy<ECDsa> _key;

    public FileLicenseSigner(string path)
    {
        _path = path;
        // ExecutionAndPublication runs Load only once, even when several callers arrive at the
        // same moment, so two keys are never created.
        _key = new Lazy<ECDsa>(Load, LazyThreadSafetyMode.ExecutionAndPublication);
    }

    private ECDsa Load()
    {
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // An existing file is imported as it is, whatever key it holds.
        if (File.Exists(_path)) key.ImportFromPem(File.ReadAllText(_path));
        else
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            // Only the private key PEM is written. PublicKeyPem derives the public half from that
            // key on each read.
            File.WriteAllText(_path, key.ExportECPrivateKeyPem());
        }
        return key;
    }

    public string Sign(LicensePayload payload)
    {
        // Signing calls are serialized on the one shared key object.
        lock (_key.Value) return LicenseCodec.Sign(payload, _key.Value);
    }

    public string PublicKeyPem => _key.Value.ExportSubjectPublicKeyInfoPem();
}
