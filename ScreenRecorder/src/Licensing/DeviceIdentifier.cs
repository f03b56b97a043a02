/*
 * Keeps the installation id in a sidecar file next to the licence state, bound to this machine by a
 * hash of Windows' MachineGuid. The first call writes the state's id; a sidecar written on another
 * machine (a copied profile) yields a new id. IO and access errors, and a damaged sidecar, reach the
 * caller.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace ScreenRecorder.Licensing;

public static class DeviceIdentifier
{
    public static string GetOrCreate(string sidecarPath, string installationId, Func<string?>? machineGuidProvider = null)
    {
        var machine = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            (machineGuidProvider ?? ReadMachineGuid)() ?? string.Empty)));
        if (File.Exists(sidecarPath))
        {
            Sidecar? stored;
            // A damaged sidecar is not taken for another machine's: the caller stops activation
            // rather than run under a new identity.
            try { stored = JsonSerializer.Deserialize<Sidecar>(File.ReadAllText(sidecarPath)); }
            catch (JsonException ex) { throw new IOException("Файл идентификатора устройства повреждён.", ex); }
            if (stored is not null && stored.Machine == machine && !string.IsNullOrWhiteSpace(stored.InstallationId))
                return stored.InstallationId;
            installationId = Guid.NewGuid().ToString("N");
        }
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(sidecarPath))!);
        File.WriteAllText(sidecarPath, JsonSerializer.Serialize(new Sidecar(installationId, machine)));
        return installationId;
    }

    private static string? ReadMachineGuid()
    {
        using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        return key?.GetValue("MachineGuid") as string;
    }

    private sealed record Sidecar(string InstallationId, string Machine);
}
