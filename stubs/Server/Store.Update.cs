// Stand-in for the app's own backend, not the real service: the release it announces to the app's
// update check. Only a test's own call to AnnounceUpdate changes it.
using System.Security.Cryptography;

namespace LansaNex.Stubs;

public partial class Store
{
    public record UpdateRelease(string Version, string FileName, byte[]? Installer, string? Sha256, string? Notes, bool Mandatory);

    /// <summary>Starts as the app's own version (1.4.0) with no installer: no update.</summary>
    public UpdateRelease Announced { get; private set; } = new("1.4.0", "", null, null, null, false);

    /// <summary>Announces a release whose installer is these bytes (SHA-256 computed from them);
    /// pushes "update" to /api/events when the version changes.</summary>
    public void AnnounceUpdate(string version, byte[]? installer, string? notes = null, bool mandatory = false)
    {
        bool changed;
        lock (Lock)
        {
            changed = version != Announced.Version;
            Announced = new(version, $"LansaNex-Setup-{version}.exe", installer,
                installer == null ? null : Convert.ToHexString(SHA256.HashData(installer)), notes, mandatory);
        }
        if (changed) Publish("update");
    }
}
