/*
 * Keeps update files inside one-per-run folders named by a GUID under a fixed temp root, and
 * rejects any folder outside that shape or on a path through a reparse point. VerifyAsync checks a
 * finished installer's size and SHA-256; TryDelete and CleanupOld remove folders, the latter
 * sweeping those untouched for 14 days.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace ScreenRecorder.Updates;

/// <summary>Работает только в выделенном корне вида Temp\ScreenRecorder\Updates\{GUID}.</summary>
public static class UpdateFiles
{
    public static string Root => Path.Combine(Path.GetTempPath(), "ScreenRecorder", "Updates");

    public static string CreateDirectory()
    {
        var directory = Path.Combine(Root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        // Checked after creation because the reparse-point test only looks at folders that exist.
        EnsureSafeDirectory(directory);
        return directory;
    }

    public static void EnsureSafeDirectory(string directory)
    {
        var full = Path.GetFullPath(directory);
        // Parent must be exactly the root and the name a 32-hex-digit GUID, so Updates\abc and
        // Updates\{guid}\sub are both refused.
        if (!string.Equals(Path.GetDirectoryName(full), Path.GetFullPath(Root), StringComparison.OrdinalIgnoreCase) ||
            !Guid.TryParseExact(Path.GetFileName(full), "N", out _))
            throw new IOException("Недопустимый каталог обновления.");
        // Walks every ancestor up to the drive root, refusing any existing one that is a junction
        // or symbolic link.
        for (var current = new DirectoryInfo(full); current != null; current = current.Parent)
        {
            if (current.Exists && current.Attributes.HasFlag(FileAttributes.ReparsePoint))
                throw new IOException("Каталог обновления содержит перенаправление.");
        }
    }

    public static async Task VerifyAsync(string path, long size, string hash,
        CancellationToken cancellationToken = default)
    {
        // Parameters are validated before the file is touched; a SHA-256 digest is 64 hex
        // characters, 32 bytes.
        if (size <= 0 || size > UpdateManifest.MaxInstallerBytes || hash.Length != 64 ||
            !hash.All(Uri.IsHexDigit))
            throw new InvalidDataException("Некорректные параметры проверки установщика.");
        if (File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint))
            throw new IOException("Недопустимый файл обновления.");
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
            81920, FileOptions.Asynchronous);
        // Length is compared before hashing, so a wrong-sized file is never read through.
        if (stream.Length != size) throw new InvalidDataException("Размер установщика не совпадает. Скачайте обновление повторно.");
        var actual = await SHA256.HashDataAsync(stream, cancellationToken);
        var expected = Convert.FromHexString(hash);
        // Compares all 32 bytes without stopping at the first difference.
        if (!CryptographicOperations.FixedTimeEquals(actual, expected))
            throw new InvalidDataException("Установщик повреждён: контрольная сумма не совпадает. Скачайте обновление повторно.");
    }

    public static void TryDelete(string directory)
    {
        try
        {
            EnsureSafeDirectory(directory);
            // If any file is a reparse point the folder is left whole; deletion starts only after
            // the full scan passes.
            foreach (var file in Directory.EnumerateFiles(directory))
                if (File.GetAttributes(file).HasFlag(FileAttributes.ReparsePoint))
                    return;
            foreach (var file in Directory.EnumerateFiles(directory))
                File.Delete(file);
            // Non-recursive, so a folder still holding a subfolder throws and is left in place.
            Directory.Delete(directory, false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // Оставшийся каталог удаляется позже в CleanupOld по сроку хранения.
        }
    }

    public static void CleanupOld()
    {
        try
        {
            if (!Directory.Exists(Root)) return;
            foreach (var directory in Directory.EnumerateDirectories(Root))
            {
                // Age comes from the folder's own last write time, which changes when files inside
                // are added or removed.
                if (Directory.GetLastWriteTimeUtc(directory) < DateTime.UtcNow.AddDays(-14))
                {
                    EnsureSafeDirectory(directory);
                    // The lock file is created if missing and opened exclusively; if another
                    // process holds it, the IOException ends the whole sweep, since the catch sits
                    // outside the loop.
                    using (new FileStream(Path.Combine(directory, "active.lock"),
                        FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                    {
                    }
                    TryDelete(directory);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
        }
    }
}
