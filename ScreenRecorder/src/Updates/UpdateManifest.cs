/*
 * Validates a downloaded update description before anything acts on it. ValidateUrl pins an
 * address to HTTPS on Hostname at port 443. Parse runs the raw manifest bytes through a fixed
 * chain of checks and calls ValidateUrl for the installer link, so any rejected field surfaces as
 * a FormatException. A record comes out of Parse only once every field has passed, and IsNewerThan
 * then compares its version with the running one.
 */
using System.Text.Json;

namespace ScreenRecorder.Updates;

public sealed record UpdateManifest(
    string Channel,
    string Version,
    Uri InstallerUrl,
    string Sha256,
    long SizeBytes,
    bool Mandatory,
    string ReleaseNotes
)
{
    public const int MaxManifestBytes = 64 * 1024;
    public const long MaxInstallerBytes = 500_000_000L;
    public const string Hostname = "updates.example";
    public const string CurrentChannel = "beta";
    public static Uri ManifestUri => new($"https://{Hostname}/screenrecorder/{CurrentChannel}.json");

    public static void ValidateUrl(Uri uri)
    {
        if (!uri.IsAbsoluteUri || uri.Scheme != Uri.UriSchemeHttps || !string.Equals(uri.IdnHost, Hostname, StringComparison.OrdinalIgnoreCase) || uri.Port != 443 || uri.UserInfo.Length != 0 || uri.Fragment.Length != 0)
        {
            throw new FormatException("Недопустимый адрес сервера обновлений.");
        }
    }

    public static UpdateManifest Parse(byte[] bytes, string channel)
    {
        // The byte count is checked before any JSON parsing starts.
        if (bytes.Length > MaxManifestBytes) throw new FormatException("Описание обновления слишком большое.");
        using var document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 16 });
        var root = document.RootElement;
        JsonElement Field(string name) => root.TryGetProperty(name, out var value) ? value : throw new FormatException("В описании обновления отсутствует поле " + name + ".");
        string Text(string name) => Field(name).ValueKind == JsonValueKind.String ? Field(name).GetString()! : throw new FormatException("Некорректное поле " + name + ".");

        if (root.ValueKind != JsonValueKind.Object) throw new FormatException("Некорректное описание обновления.");
        var names = new HashSet<string>(StringComparer.Ordinal);
        // Repeated names are rejected so that a field cannot carry two different values while the
        // lookups below see only one of them.
        foreach (var property in root.EnumerateObject()) if (!names.Add(property.Name)) throw new FormatException("Повторяющееся поле описания обновления.");
        if (Field("schemaVersion").ValueKind != JsonValueKind.Number || !Field("schemaVersion").TryGetInt32(out var schema) || schema != 1) throw new FormatException("Неподдерживаемый формат обновления.");
        var declaredChannel = Text("channel");
        // The caller's channel must be CurrentChannel or "stable", and the manifest must declare
        // exactly that channel. Asking for "stable" while the file says "beta" fails.
        if ((channel != CurrentChannel && channel != "stable") || declaredChannel != channel) throw new FormatException("Обновление предназначено для другого канала.");
        var semanticVersion = SemVersion.Parse(Text("version"));
        if (channel == "stable" && semanticVersion.IsPrerelease) throw new FormatException("Предварительная версия в стабильном канале.");
        if (!Uri.TryCreate(Text("installerUrl"), UriKind.Absolute, out var installerUrl)) throw new FormatException("Некорректный адрес установщика.");
        ValidateUrl(installerUrl);
        var sha256 = Text("sha256");
        // The checksum must be exactly 64 hex characters in either case, and the string is kept as
        // given.
        if (sha256.Length != 64 || !sha256.All(Uri.IsHexDigit)) throw new FormatException("Некорректная контрольная сумма.");
        // Sizes from 1 up to 500,000,000 bytes pass; zero, negatives, fractions and numbers
        // outside the long range fail.
        if (Field("sizeBytes").ValueKind != JsonValueKind.Number || !Field("sizeBytes").TryGetInt64(out var size) || size <= 0 || size > MaxInstallerBytes) throw new FormatException("Недопустимый размер установщика.");
        var mandatory = Field("mandatory");
        if (mandatory.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) throw new FormatException("Некорректное поле mandatory.");
        var notes = Text("releaseNotes");
        if (notes.Length > 16000) throw new FormatException("Описание изменений слишком длинное.");
        // Version stores the parsed value's Value rather than the raw text.
        return new UpdateManifest(declaredChannel, semanticVersion.Value, installerUrl, sha256, size, mandatory.GetBoolean(), notes);
    }

    /// <summary>
    /// Equal versions give false, because only a strictly higher ordering counts.
    /// </summary>
    public bool IsNewerThan(string current) => SemVersion.Parse(Version).CompareTo(SemVersion.Parse(current)) > 0;
}
