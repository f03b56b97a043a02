using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ScreenRecorder.Legal;

namespace ScreenRecorder.Tests;

public class TermsTests
{
    [Fact]
    public void AnAcceptanceIsRecordedOnceAndReadBack()
    {
        var store = new TermsAcceptanceStore(Path.Combine(TestEnvironment.NewFolder(), "terms.json"));
        var prompts = 0;

        Assert.False(store.EnsureAccepted(() => { prompts++; return true; }));
        Assert.True(store.EnsureAccepted(() => { prompts++; store.Accept(); return true; }));
        Assert.True(store.EnsureAccepted(() => { prompts++; return false; }));

        Assert.Equal(2, prompts);
        Assert.True(new TermsAcceptanceStore(store.FilePath).HasCurrentAcceptance);
        Assert.StartsWith("# ", LegalDocuments.TermsText);
    }

    [Theory]
    [InlineData("2025-01-01", null)]
    [InlineData(null, "00")]
    public void AnAcceptanceOfOtherTermsDoesNotCount(string? revision, string? hash)
    {
        var store = new TermsAcceptanceStore(Path.Combine(TestEnvironment.NewFolder(), "terms.json"));
        store.Accept();
        var accepted = JsonSerializer.Deserialize<TermsAcceptanceStore.Acceptance>(File.ReadAllText(store.FilePath))!;
        File.WriteAllText(store.FilePath, JsonSerializer.Serialize(accepted with
        {
            TermsRevision = revision ?? accepted.TermsRevision,
            TermsHash = hash ?? accepted.TermsHash
        }));

        Assert.False(store.HasCurrentAcceptance);
    }

    [Fact]
    public void TheTermsHashIgnoresLineEndings()
    {
        static string Hash(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
        var lf = LegalDocuments.TermsText.Replace("\r\n", "\n").TrimEnd();

        Assert.Equal(Hash(lf), LegalDocuments.TermsHash);
    }
}
