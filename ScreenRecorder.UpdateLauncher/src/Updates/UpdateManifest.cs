/*
 * Handles the update's files and its JSON description. UpdateFiles confines work to GUID-named
 * directories directly under a temp root and refuses paths through reparse points. It checks an
 * installer's length and SHA-256, and deletes directories that no launcher has locked through
 * active.lock. UpdateManifest parses the JSON description, bounding its size, fields, channel,
 * version, address and installer size, and compares versions with SemVersion.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace ScreenRecorder.Updates;

public static class UpdateFiles
{
    public static string Root => Path.Combine(Path.GetTempPath(), "ScreenRecorder", "Updates");

    /// <summary>
    /// The 32-hex-digit "N" GUID name is exactly what EnsureSafeDirectory requires, so this
    /// directory passes its name check.
    /// </summary>
    public static string CreateDirectory()
    {
        var directory = Path.Combine(
            Root,
            Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        EnsureSafeDirectory(directory);
        return directory;
    }

    public static void EnsureSafeDirectory(string directory)
    {
        // The directory must sit directly under Root (compared case-insensitively) and carry a
        // GUID name in "N" form; nested or differently named paths throw.
        var expected = Path.GetFullPath(directory);
        if (!string.Equals(Path.GetDirectoryName(expected), Path.GetFullPath(Root), StringComparison.OrdinalIgnoreCase)
            || !Guid.TryParseExact(Path.GetFileName(expected), "N", out _))
        {
            throw new IOException("Недопустимый каталог обновления.");
        }

        // Walks from the directory up through every existing ancestor to the drive root, where
        // Parent becomes null. Any reparse point on the way, such as a junction or symbolic link,
        // throws.
        for (var current = new DirectoryInfo(expected); current is not null; current = current.Parent!)
        {
            if (current.Exists
                && (current.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new IOException("Каталог обновления содержит перенаправление.");
            }
        }
    }

    public static async Task VerifyAsync(
        string path,
        long size,
        string hash,
        CancellationToken cancellationToken = default)
    {
        // Repeats the manifest's limits, so values taken from the launcher's command line get the
        // same checks.
        if (size <= 0 || size > UpdateManifest.MaxInstallerBytes
            || hash.Length != 64
            || !hash.All(Uri.IsHexDigit))
        {
            throw new InvalidDataException(
                "Некорректные параметры проверки установщика.");
        }

        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
        {
            throw new IOException("Недопустимый файл обновления.");
        }

        await using var stream = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            81920,
            useAsync: true);
        // Length is compared before hashing, so a wrong-size file fails without being read.
        if (stream.Length != size)
        {
            throw new InvalidDataException(
                "Размер установщика не совпадает. Скачайте обновление повторно.");
        }

        var digest = await SHA256.HashDataAsync(stream, cancellationToken);
        var expected = Convert.FromHexString(hash);
        // Convert.FromHexString accepts either case, matching the hex check above. The fixed-time
        // comparison does not stop at the first differing byte.
        if (!CryptographicOperations.FixedTimeEquals(digest, expected))
        {
            throw new InvalidDataException(
                "Установщик повреждён: контрольная сумма не совпадает. " +
                "Скачайте обновление повторно.");
        }
    }

    public static void TryDelete(string directory)
    {
        try
        {
            EnsureSafeDirectory(directory);
            // Checks every file first and returns without deleting anything if any is a reparse
            // point.
            foreach (var file in Directory.EnumerateFiles(directory))
            {
                if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0)
                {
                    return;
                }
            }

            foreach (var file in Directory.EnumerateFiles(directory))
            {
                File.Delete(file);
            }

            // Non-recursive, so a leftover subdirectory throws IOException. The catch below
            // swallows that like any other I/O, access or security error.
            Directory.Delete(directory, recursive: false);
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException
                or System.Security.SecurityException)
        {
        }
    }

    public static void CleanupOld()
    {
        try
        {
            if (!Directory.Exists(Root))
            {
                return;
            }

            foreach (var directory in Directory.EnumerateDirectories(Root))
            {
                // Only directories last written more than 14 days ago are touched.
                if (Directory.GetLastWriteTimeUtc(directory) <
                    DateTime.UtcNow.AddDays(-14))
                {
                    // A wrongly named directory, or a lease held by a running launcher, throws
                    // IOException. The outer catch takes it, and this pass ends there.
                    EnsureSafeDirectory(directory);
                    // Opening and at once closing the lock with FileShare.None succeeds only when
                    // no launcher holds it. OpenOrCreate makes the file if it is missing;
                    // TryDelete then removes it.
                    using (new FileStream(
                        Path.Combine(directory, "active.lock"),
                        FileMode.OpenOrCreate,
                        FileAccess.ReadWrite,
                        FileShare.None))
                    {
                    }

                    TryDelete(directory);
                }
            }
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException
                or System.Security.SecurityException)
        {
            // Очистку можно повторить при следующем запуске.
        }
    }
}

public sealed record UpdateManifest(
    string Channel,
    string Version,
    Uri InstallerUrl,
    string Sha256,
    long SizeBytes,
    bool Mandatory,
    string ReleaseNotes)
{
    public const int MaxManifestBytes = 64 * 1024;
    public const long MaxInstallerBytes = 500_000_000L;
    public const string Hostname = "updates.screenrecorder.example";
    public const string CurrentChannel = "beta";

    public static Uri ManifestUri => new("https://updates.screenrecorder.example/screenrecorder/beta.json");

    public static void ValidateUrl(Uri uri)
    {
        // Accepts only absolute HTTPS addresses on the fixed host and port 443, with no user info
        // or fragment; a query string is allowed. IdnHost compares internationalized host names in
        // their ASCII form.
        if (!uri.IsAbsoluteUri
            || uri.Scheme != Uri.UriSchemeHttps
            || !string.Equals(uri.IdnHost, Hostname, StringComparison.OrdinalIgnoreCase)
            || uri.Port != 443
            || uri.UserInfo.Length != 0
            || uri.Fragment.Length != 0)
        {
            throw new FormatException("Недопустимый адрес сервера обновлений.");
        }
    }

    public static UpdateManifest Parse(byte[] bytes, string channel)
    {
        // Size is capped before parsing, and MaxDepth limits nesting.
        if (bytes.Length > MaxManifestBytes)
        {
            throw new FormatException("Описание обновления слишком большое.");
        }

        using var document = JsonDocument.Parse(bytes, new JsonDocumentOptions
        {
            MaxDepth = 16,
        });
        var root = document.RootElement;

        JsonElement Field(string name)
        {
            if (!root.TryGetProperty(name, out var value))
            {
                throw new FormatException($"В описании обновления отсутствует поле {name}.");
            }

            return value;
        }

        string Text(string name)
        {
            var value = Field(name);
            if (value.ValueKind != JsonValueKind.String)
            {
                throw new FormatException($"Некорректное поле {name}.");
            }

            return value.GetString()!;
        }

        // Field and Text run only after this check, because TryGetProperty requires an object.
        if (root.ValueKind != JsonValueKind.Object)
        {
            throw new FormatException("Некорректное описание обновления.");
        }

        // Duplicate names are rejected so no field can carry two values; unknown extra fields are
        // allowed.
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in root.EnumerateObject())
        {
            if (!names.Add(property.Name))
            {
                throw new FormatException("Повторяющееся поле описания обновления.");
            }
        }

        if (Field("schemaVersion").ValueKind != JsonValueKind.Number
            || !Field("schemaVersion").TryGetInt32(out var schema)
            || schema != 1)
        {
            throw new FormatException("Неподдерживаемый формат обновления.");
        }

        var manifestChannel = Text("channel");
        // The requested channel must be beta or stable, and the manifest's channel must equal it
        // exactly.
        if ((channel != CurrentChannel && channel != "stable") || manifestChannel != channel)
        {
            throw new FormatException("Обновление предназначено для другого канала.");
        }

        var version = SemVersion.Parse(Text("version"));
        if (channel == "stable" && version.IsPrerelease)
        {
            throw new FormatException("Предварительная версия в стабильном канале.");
        }

        if (!Uri.TryCreate(Text("installerUrl"), UriKind.Absolute, out var installerUrl))
        {
            throw new FormatException("Некорректный адрес установщика.");
        }

        ValidateUrl(installerUrl);

        var sha256 = Text("sha256");
        if (sha256.Length != 64 || !sha256.All(Uri.IsHexDigit))
        {
            throw new FormatException("Некорректная контрольная сумма.");
        }

        // Size must be a JSON integer from 1 to 500,000,000 bytes, the same range VerifyAsync
        // enforces.
        if (Field("sizeBytes").ValueKind != JsonValueKind.Number
            || !Field("sizeBytes").TryGetInt64(out var size)
            || size <= 0
            || size > MaxInstallerBytes)
        {
            throw new FormatException("Недопустимый размер установщика.");
        }

        var mandatory = Field("mandatory");
        if (mandatory.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        {
            throw new FormatException("Некорректное поле mandatory.");
        }

        var notes = Text("releaseNotes");
        if (notes.Length > 16000)
        {
            throw new FormatException("Описание изменений слишком длинное.");
        }

        // Version keeps the original string, including any build metadata.
        return new UpdateManifest(
            manifestChannel,
            version.Value,
            installerUrl,
            sha256,
            size,
            mandatory.GetBoolean(),
            notes);
    }

    /// <summary>
    /// Both strings are parsed on each call, so an invalid current version throws FormatException.
    /// Equal versions, or ones differing only in build metadata, return false.
    /// </summary>
    public bool IsNewerThan(string current)
        => SemVersion.Parse(Version).CompareTo(SemVersion.Parse(current)) > 0;
}
