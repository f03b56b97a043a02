/*
 * Records the user's acceptance of the terms of use in a JSON file and checks it against the
 * LegalDocuments.TermsRevision and LegalDocuments.TermsHash. HasCurrentAcceptance reads the file
 * again on every call. EnsureAccepted calls the prompt only when no valid acceptance exists, then
 * checks again, so the prompt must call Accept for a true answer to count.
 */
using System.IO;
using System.Text.Json;

namespace ScreenRecorder.Legal;

public sealed class TermsAcceptanceStore
{
    public TermsAcceptanceStore(string? filePath = null)
    {
        // With no path given, the file goes under the user's local application data folder.
        FilePath = filePath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ScreenRecorder", "terms-acceptance.json");
    }

    public string FilePath { get; }

    public bool HasCurrentAcceptance
    {
        get
        {
            try
            {
                if (!File.Exists(FilePath)) return false;
                var acceptance = JsonSerializer.Deserialize<Acceptance>(File.ReadAllText(FilePath));
                // Acceptance only counts if the revision, the hash and a timestamp later than the
                // Unix epoch all match. A missing, unreadable or malformed file counts as not
                // accepted.
                return acceptance is not null &&
                    acceptance.TermsRevision == LegalDocuments.TermsRevision &&
                    acceptance.TermsHash == LegalDocuments.TermsHash &&
                    acceptance.AcceptedAtUtc > DateTimeOffset.UnixEpoch;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException) { return false; }
        }
    }

    public bool EnsureAccepted(Func<bool?> prompt) => HasCurrentAcceptance || (prompt() == true && HasCurrentAcceptance);

    public void Accept()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath))!);
        // A unique temporary name keeps concurrent writers from sharing a file.
        var temporaryPath = FilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(new Acceptance(LegalDocuments.TermsRevision, LegalDocuments.TermsHash, DateTimeOffset.UtcNow), new JsonSerializerOptions { WriteIndented = true }));
            // Overwriting by move replaces the old file in one step. The finally block removes the
            // temporary file if writing or moving failed.
            File.Move(temporaryPath, FilePath, true);
        }
        finally { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); }
    }

    public sealed record Acceptance(string TermsRevision, string TermsHash, DateTimeOffset AcceptedAtUtc);
}
