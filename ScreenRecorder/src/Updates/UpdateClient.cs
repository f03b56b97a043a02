/*
 * Checks the update server for a manifest and downloads the installer it names, under hard limits
 * on size, time and redirects. Every request goes through GetAsync, which validates the address
 * and turns non-success statuses into user-facing errors, and every read goes through ReadAsync,
 * which limits each single read with the per-read timeout. CheckAsync caps the manifest at 64 KiB
 * and hands the bytes to UpdateManifest.Parse. DownloadAsync streams the installer into a folder
 * already checked by UpdateFiles, counts bytes against the declared size, verifies the hash, marks
 * the file and deletes it on any failure.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ScreenRecorder.Updates;

/// <summary>HTTPS-клиент обновлений с жёсткими кэпами и без автоматических перенаправлений.</summary>
public sealed class UpdateClient : IDisposable
{
    /// <summary>
    /// One client serves both the manifest check and the download, and it is disposed with this
    /// object.
    /// </summary>
    private readonly HttpClient _http;
    private readonly TimeSpan _timeout;

    public UpdateClient(HttpMessageHandler? handler = null, TimeSpan? timeout = null)
    {
        // These settings only apply when no handler is passed in; a caller-supplied handler keeps
        // its own redirect, cookie and credential behaviour.
        var primary = handler ?? new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            UseDefaultCredentials = false,
            Credentials = null
        };
        // The built-in timeout is switched off, so the only time limits are the per-call tokens
        // built in ReadAsync, GetAsync and the callers' overall caps.
        _http = new HttpClient(primary) { Timeout = Timeout.InfiniteTimeSpan };
        _timeout = timeout ?? TimeSpan.FromSeconds(30);
    }

    /// <summary>
    /// Limits each single read to _timeout, so a connection that stops sending fails after 30
    /// seconds by default even when the overall cap is far longer.
    /// </summary>
    private async Task<int> ReadAsync(Stream stream, Memory<byte> buffer, CancellationToken token)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(_timeout);
        return await stream.ReadAsync(buffer, timeout.Token);
    }

    /// <summary>
    /// Only waits for headers, so the body is read later through ReadAsync under its own per-read
    /// limit.
    /// </summary>
    private async Task<HttpResponseMessage> GetAsync(
        Uri uri,
        CancellationToken token)
    {
        UpdateManifest.ValidateUrl(uri);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(_timeout);
        var response = await _http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
        // With automatic redirects off, a 3xx reply arrives here as a non-success status, which is
        // why 300–399 gets its own message.
        if (!response.IsSuccessStatusCode)
        {
            var status = (int)response.StatusCode;
            // The response is disposed before throwing because the caller never receives it.
            response.Dispose();
            throw new HttpRequestException(status is >= 300 and < 400
                ? "Сервер обновлений перенаправляет запрос. Обновление отменено."
                : $"Сервер обновлений недоступен (HTTP {status}). Попробуйте позже.");
        }
        return response;
    }

    public async Task<UpdateManifest> CheckAsync(CancellationToken token = default)
    {
        using var total = CancellationTokenSource.CreateLinkedTokenSource(token);
        // Whole check, including every read, must finish within 45 seconds.
        total.CancelAfter(TimeSpan.FromSeconds(45));
        using var response = await GetAsync(UpdateManifest.ManifestUri, total.Token);
        // The declared length is checked first, but it can be missing or wrong, so the loop below
        // counts real bytes too.
        if (response.Content.Headers.ContentLength is > UpdateManifest.MaxManifestBytes)
            throw new InvalidDataException("Описание обновления слишком большое.");
        await using var input = await response.Content.ReadAsStreamAsync(total.Token);
        using var output = new MemoryStream();
        var buffer = new byte[8192];
        int read;
        while ((read = await ReadAsync(input, buffer, total.Token)) != 0)
        {
            // Checked before writing: with 63,000 bytes stored, a further 8,192-byte read gives
            // 71,192, over 65,536, and throws without storing it.
            if (output.Length + read > UpdateManifest.MaxManifestBytes)
                throw new InvalidDataException("Описание обновления слишком большое.");
            output.Write(buffer, 0, read);
        }
        return UpdateManifest.Parse(output.ToArray(), UpdateManifest.CurrentChannel);
    }

    /// <summary>Скачивает установщик во временное закрытое имя и проверяет размер по мере загрузки.</summary>
    public async Task<string> DownloadAsync(
        UpdateManifest manifest,
        string directory,
        IProgress<double> progress,
        CancellationToken token)
    {
        UpdateFiles.EnsureSafeDirectory(directory);
        // Size must be positive for the percentage below and is capped at 500,000,000 bytes, the
        // same ceiling VerifyAsync enforces.
        if (manifest.SizeBytes <= 0 || manifest.SizeBytes > UpdateManifest.MaxInstallerBytes)
            throw new InvalidDataException("Недопустимый размер установщика.");
        var destination = Path.Combine(directory, "ScreenRecorder-Setup.exe");
        try
        {
            using var total = CancellationTokenSource.CreateLinkedTokenSource(token);
            total.CancelAfter(TimeSpan.FromHours(1));
            using var response = await GetAsync(manifest.InstallerUrl, total.Token);
            // A declared length that differs from the manifest fails early; a missing one is
            // allowed and caught by the byte count.
            if (response.Content.Headers.ContentLength is { } declared && declared != manifest.SizeBytes)
                throw new InvalidDataException("Размер установщика на сервере не совпадает с описанием.");
            await using (var input = await response.Content.ReadAsStreamAsync(total.Token))
            await using (var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write,
                FileShare.None, 81920, FileOptions.Asynchronous))
            {
                var buffer = new byte[81920];
                long received = 0;
                int read;
                while ((read = await ReadAsync(input, buffer, total.Token)) != 0)
                {
                    received += read;
                    // Stops as soon as the stream exceeds the manifest size, so an oversized body
                    // is never fully written.
                    if (received > manifest.SizeBytes)
                        throw new InvalidDataException("Размер загрузки превышает ожидаемый.");
                    await output.WriteAsync(buffer.AsMemory(0, read), total.Token);
                    // Example: 25,000,000 of 50,000,000 bytes reports 50.0.
                    progress?.Report(100.0 * received / manifest.SizeBytes);
                }
            }
            // Runs after the write stream is closed, so the file is reopened and hashed as it sits
            // on disk.
            await UpdateFiles.VerifyAsync(destination, manifest.SizeBytes, manifest.Sha256, total.Token);
            // Пометка Mark of the Web для скачанного установщика.
            await File.WriteAllTextAsync(destination + ":Zone.Identifier", "[ZoneTransfer]\r\nZoneId=3\r\n",
                total.Token);
            return destination;
        }
        catch
        {
            // Cleanup errors are swallowed so the original exception is the one rethrown.
            try { File.Delete(destination); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
            throw;
        }
    }

    public void Dispose() => _http.Dispose();
}
