/*
 * Appends one line per licensing event (UTC time, message, optional data as JSON) to a log file in
 * the user's local application data folder. Logging never throws into the licensing code.
 */
using System.Net.Http;
using System.Text.Json;

namespace ScreenRecorder.Licensing;

public static class LicenseDiagnostics
{
    private static readonly object Sync = new();

    public static string LogFilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ScreenRecorder", "license-diagnostics.log");

    public static void Write(string message) => Write(message, null);

    public static void Write(string message, object? data)
    {
        try
        {
            var line = $"{DateTimeOffset.UtcNow:O} {message}" + (data is null ? "" : " " + JsonSerializer.Serialize(data)) + Environment.NewLine;
            lock (Sync)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogFilePath)!);
                File.AppendAllText(LogFilePath, line);
            }
        }
        catch (Exception)
        {
            // Diagnostics are best effort.
        }
    }

    public static string NetworkReason(Exception exception) => exception switch
    {
        TaskCanceledException or TimeoutException => "timeout",
        HttpRequestException http => http.HttpRequestError.ToString(),
        _ => exception.GetType().Name
    };
}
