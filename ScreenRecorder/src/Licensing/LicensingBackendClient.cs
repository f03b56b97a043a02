/*
 * Sends licence trial, activation, refresh and deactivation calls as JSON POSTs over one shared
 * HttpClient and turns each reply into either a typed payload or a LicensingException that carries
 * a LicenseValidationState. Every request goes through PostAsync, except deactivation, which sends
 * directly because it expects an empty 204 reply. Error replies of both kinds end in
 * ThrowForErrorAsync. It maps the status code and the body's "code" field to a state and a
 * user-facing message. Diagnostics log only the endpoint path, numeric status, allow-listed codes
 * and a checked correlation id.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace ScreenRecorder.Licensing;

public sealed class LicensingBackendClient : ILicensingBackendClient, IDisposable
{
    private readonly HttpClient _httpClient;

    public LicensingBackendClient(HttpMessageHandler? handler = null)
    {
        // Redirects are turned off only on the default handler, and a supplied handler is used as
        // it is. HttpClient disposes whichever handler it receives when the client itself is
        // disposed.
        HttpMessageHandler resolvedHandler = handler ?? new HttpClientHandler { AllowAutoRedirect = false };
        // When the 8-second timeout runs out, HttpClient throws TaskCanceledException, which
        // PostAsync logs and rethrows.
        _httpClient = new HttpClient(resolvedHandler)
        {
            BaseAddress = new Uri("https://api.licensing-service.example/"),
            Timeout = TimeSpan.FromSeconds(8)
        };
    }

    public async Task<TrialEnrollmentResponse> EnrollTrialAsync(
        TrialEnrollmentRequest request,
        CancellationToken cancellationToken = default)
    {
        return await PostAsync<TrialEnrollmentRequest, TrialEnrollmentResponse>(
            "v1/licenses/trial",
            request,
            cancellationToken);
    }

    public async Task<LicenseActivationResponse> ActivateAsync(
        LicenseActivationRequest request,
        CancellationToken cancellationToken = default)
    {
        return await PostAsync<LicenseActivationRequest, LicenseActivationResponse>(
            "v1/licenses/activate",
            request,
            cancellationToken);
    }

    public async Task<LicenseActivationResponse> RefreshAsync(
        string signedLicenseToken,
        CancellationToken cancellationToken = default)
    {
        LicenseActivationResponse response = await PostAsync<TokenRequest, LicenseActivationResponse>(
            "v1/licenses/refresh",
            new TokenRequest(signedLicenseToken),
            cancellationToken);

        // A refresh counts only if the status is one of these two values and a non-blank token
        // came back. Anything else throws before returning, so the caller never gets a reply it
        // could store.
        if (response.Status is not ("success" or "expired_offline_token_recovered")
            || string.IsNullOrWhiteSpace(response.SignedLicenseToken))
        {
            throw new LicensingException(
                "Некорректный ответ восстановления лицензии. Сохранённая лицензия не изменена.",
                LicenseValidationState.Unavailable);
        }

        LicenseDiagnostics.Write("refresh success", new { serverStatus = response.Status });
        return response;
    }

    public async Task DeactivateAsync(
        string signedLicenseToken,
        CancellationToken cancellationToken = default)
    {
        using HttpResponseMessage response = await _httpClient.PostAsJsonAsync(
            "v1/licenses/deactivate",
            new TokenRequest(signedLicenseToken),
            cancellationToken);

        LicenseDiagnostics.Write(
            "deactivation response",
            new { status = (int)response.StatusCode, correlationId = CorrelationId(response) });
        // Only 204 is success here; any other status, including 200, goes to ThrowForErrorAsync.
        if (response.StatusCode == HttpStatusCode.NoContent)
        {
            return;
        }

        await ThrowForErrorAsync(response, cancellationToken);
    }

    private async Task<TResponse> PostAsync<TRequest, TResponse>(
        string path,
        TRequest request,
        CancellationToken cancellationToken)
    {
        // GetLeftPart(Path) drops any query or fragment, so the logged endpoint is just scheme,
        // host and path.
        string endpoint = new Uri(_httpClient.BaseAddress!, path).GetLeftPart(UriPartial.Path);
        LicenseDiagnostics.Write("request", new { endpoint });
        HttpResponseMessage response;
        try
        {
            response = await _httpClient.PostAsJsonAsync(path, request, cancellationToken);
        }
        catch (Exception exception)
            when (exception is HttpRequestException or TaskCanceledException)
        {
            LicenseDiagnostics.Write(
                "License validation failed: " + LicenseDiagnostics.NetworkReason(exception),
                new { endpoint });
            // The original HttpRequestException or TaskCanceledException is rethrown unchanged,
            // not wrapped in LicensingException.
            throw;
        }

        using HttpResponseMessage ownedResponse = response;
        LicenseDiagnostics.Write(
            "response",
            new { endpoint, status = (int)response.StatusCode, correlationId = CorrelationId(response) });
        if (!response.IsSuccessStatusCode)
        {
            // ThrowForErrorAsync always throws, so a non-success reply never reaches
            // deserialization.
            await ThrowForErrorAsync(response, cancellationToken);
        }

        try
        {
            TResponse? payload = await response.Content.ReadFromJsonAsync<TResponse>(cancellationToken);
            // A body of literal JSON null deserializes to null and is reported as an empty reply.
            if (payload is null)
            {
                throw new LicensingException(
                    "Сервер лицензирования вернул пустой ответ.",
                    LicenseValidationState.Unavailable);
            }
            return payload;
        }
        catch (JsonException)
        {
            throw new LicensingException(
                "Некорректный ответ сервера лицензирования.",
                LicenseValidationState.Unavailable);
        }
    }

    private static async Task ThrowForErrorAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        // This stays null when the body is not JSON, is not an object, or has no string "code".
        // Mapping then falls back on the status code alone.
        string? code = null;
        try
        {
            string content = await response.Content.ReadAsStringAsync(cancellationToken);
            using JsonDocument document = JsonDocument.Parse(content);
            if (document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("code", out JsonElement codeElement)
                && codeElement.ValueKind == JsonValueKind.String)
            {
                code = codeElement.GetString();
            }
        }
        catch (JsonException)
        {
            // A non-JSON response is still reported with the stable HTTP class below.
        }

        // Arms are tried in order. Status 407 is taken before the catch-all for 5xx and 429, and
        // all three become Unavailable. For example, 403 with "license_revoked" gives Revoked,
        // while 403 with no code gives AuthorizationError. On 400 or 409, only the three binding
        // codes give BindingConflict.
        LicenseValidationState failure = response.StatusCode switch
        {
            HttpStatusCode.Unauthorized => LicenseValidationState.AuthorizationError,
            HttpStatusCode.Forbidden => code switch
            {
                "license_revoked" => LicenseValidationState.Revoked,
                "license_disabled" => LicenseValidationState.Disabled,
                "server_license_expired" => LicenseValidationState.Expired,
                "activation_deactivated" => LicenseValidationState.Deactivated,
                _ => LicenseValidationState.AuthorizationError
            },
            HttpStatusCode.NotFound => LicenseValidationState.RecoveryRequired,
            HttpStatusCode.ProxyAuthenticationRequired => LicenseValidationState.Unavailable,
            _ when response.StatusCode >= HttpStatusCode.InternalServerError
                   || response.StatusCode == HttpStatusCode.TooManyRequests => LicenseValidationState.Unavailable,
            HttpStatusCode.BadRequest or HttpStatusCode.Conflict => code switch
            {
                "activation_inactive" or "device_limit_reached" or "binding_conflict" => LicenseValidationState.BindingConflict,
                _ => LicenseValidationState.Unavailable
            },
            _ => LicenseValidationState.Unavailable
        };

        // Only codes on this list reach the diagnostics. Anything else, including null or
        // "activation_inactive", is logged as "unrecognized", so arbitrary server text is never
        // written.
        string safeCode = code is "invalid_signature"
            or "malformed_token"
            or "license_revoked"
            or "unknown_license"
            or "token_not_yet_valid"
            or "token_claims_mismatch"
            or "license_disabled"
            or "binding_conflict"
            or "server_license_expired"
            or "activation_deactivated"
            or "unknown_activation"
            or "device_limit_reached"
                ? code : "unrecognized";
        // For 407 the failure state alone would read as plain Unavailable, so the log names the
        // proxy case explicitly.
        LicenseDiagnostics.Write(
            "License validation failed: " + (response.StatusCode == HttpStatusCode.ProxyAuthenticationRequired
                ? "proxy" : failure.ToString()),
            new { status = (int)response.StatusCode, serverStatus = safeCode, correlationId = CorrelationId(response) });

        // Status-based arms win over codes, so a 5xx reply gets the temporary-outage message
        // whatever its code. The AuthorizationError/RecoveryRequired arm comes before
        // "activation_inactive". That means the inactive message appears only when that code
        // arrives with a status mapped to neither state, such as 400 or 409.
        string message = code switch
        {
            _ when response.StatusCode >= HttpStatusCode.InternalServerError =>
                "Сервер лицензирования временно недоступен. Повторите попытку позже.",
            _ when response.StatusCode == HttpStatusCode.ProxyAuthenticationRequired =>
                "Прокси блокирует подключение к серверу лицензирования. Проверьте настройки сети.",
            _ when response.StatusCode == HttpStatusCode.TooManyRequests =>
                "Слишком много запросов. Повторите попытку немного позже.",
            "device_limit_reached" => "Достигнут лимит устройств для этой лицензии.",
            "activation_busy" or "trial_busy" => "Сервер обрабатывает другую активацию. Повторите попытку через несколько секунд.",
            "license_not_found" => "Лицензионный ключ не найден.",
            "trial_not_found" => "Trial-код не найден.",
            "license_expired" => "Срок лицензии истёк.",
            "license_revoked" => "Лицензия отозвана.",
            "license_disabled" => "Лицензия отключена сервером.",
            "server_license_expired" => "Сервер подтвердил окончание лицензии.",
            "activation_deactivated" => "Сервер подтвердил деактивацию устройства.",
            _ when failure is LicenseValidationState.AuthorizationError or LicenseValidationState.RecoveryRequired =>
                "Сервер не смог подтвердить сохранённую активацию. Повторите проверку или введите Full-ключ для восстановления. Существующие данные сохранены.",
            "activation_inactive" => "Активация этого устройства больше не действует.",
            _ => "Сервер лицензирования отклонил запрос. Проверьте введённые данные."
        };

        throw new LicensingException(message, failure);
    }

    public void Dispose()
    {
        _httpClient.Dispose();
    }

    private static string? CorrelationId(HttpResponseMessage response)
    {
        // Only the first value of the header is considered.
        string? value = response.Headers.TryGetValues("X-Correlation-ID", out var values)
            ? values.FirstOrDefault()
            : null;
        // The id is kept only if it has 1 to 128 characters, all ASCII letters, digits, '-', '.'
        // or '_'. Otherwise null is logged, so header content cannot inject text into diagnostics.
        return value is { Length: > 0 and <= 128 }
               && value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_')
            ? value
            : null;
    }
}
