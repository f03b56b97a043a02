/*
 * Supplies the legal texts and support contact. The terms are read once from an embedded resource
 * and reduced to a stable hash. The privacy notice and contact details are constants.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ScreenRecorder.Legal;

public static class LegalDocuments
{
    public const string TermsRevision = "2026-11-27";
    public const string SupportEmail = "contact@vendor.example";
    public const string SupportUri = "mailto:" + SupportEmail;

    public const string PrivacyStatus = "Политика конфиденциальности на согласовании";

    public const string PrivacyText = "Политика конфиденциальности находится на согласовании. Утверждённая редакция пока недоступна в этой сборке. Ссылка на неё будет добавлена после утверждения.\n\nПринятие условий использования не является согласием на обработку персональных данных.\n\nПо вопросам конфиденциальности: contact@vendor.example.";
    /// <summary>
    /// Throws when the resource is missing. Because it runs from a static initializer, that
    /// surfaces on the first use of TermsText or TermsHash.
    /// </summary>
    private static string ReadTerms()
    {
        using var stream = typeof(LegalDocuments).Assembly.GetManifestResourceStream("ScreenRecorder.Legal.screenrecorder-terms.md")
            ?? throw new InvalidOperationException("В сборке отсутствуют условия использования.");
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    public static string TermsText { get; } = ReadTerms();
    /// <summary>
    /// Declared after TermsText so that text is initialized first. Line endings are normalized to
    /// "\n" and trailing whitespace is trimmed, so CRLF and LF copies of the same terms produce the
    /// same uppercase hex hash.
    /// </summary>
    public static string TermsHash { get; } = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
        TermsText.Replace("\r\n", "\n").Replace('\r', '\n').TrimEnd())));
}
