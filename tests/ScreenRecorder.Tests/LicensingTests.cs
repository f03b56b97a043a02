using System.Net;
using System.Net.Http;
using System.Text;
using ScreenRecorder.Licensing;
using ScreenRecorder.Stubs;

namespace ScreenRecorder.Tests;

public class LicensingTests
{
    private static LicensingService NewService(HttpMessageHandler server, string stateFile, string machine = "machine-a") =>
        new(new LicensingBackendClient(server), stateFilePath: stateFile, machineGuidProvider: () => machine);

    [Theory]
    [InlineData("SR-ABCD-1234")]
    [InlineData("SR-TRIAL-AB12-CD34")]
    [InlineData(null)]
    public async Task ActivationAndTrialAreRefusedByTheLicenceServer(string? key)
    {
        var server = new LicenceServer();
        using var service = NewService(server, Path.Combine(TestEnvironment.NewFolder(), "license-state.dat"));
        Assert.True(service.NeedsTrialEnrollment);

        var error = await Assert.ThrowsAsync<LicensingException>(() =>
            key is null ? service.StartTrialAsync() : service.ActivateAsync(key));

        Assert.Equal("Лицензия отключена сервером.", error.Message);
        Assert.Equal(LicenseValidationState.Disabled, error.Failure);
        Assert.Single(server.Requests);
        Assert.Equal(LicenseMode.FreeLite, service.Status.Mode);
        Assert.Equal(LicenseEntitlements.FreeLite, service.Status.Entitlements);
    }

    [Theory]
    [InlineData("")]
    [InlineData("ABCD-1234")]
    [InlineData("SR-AB--CD")]
    [InlineData("SR-TRIAL")]
    [InlineData("SR-AB CD")]
    public async Task KeysOfTheWrongFormatAreRefusedBeforeAnyRequest(string key)
    {
        var server = new LicenceServer();
        using var service = NewService(server, Path.Combine(TestEnvironment.NewFolder(), "license-state.dat"));

        var error = await Assert.ThrowsAsync<LicensingException>(() => service.ActivateAsync(key));

        Assert.Equal(LicenseValidationState.Unavailable, error.Failure);
        Assert.Empty(server.Requests);
    }

    [Fact]
    public async Task DeactivationSavesTheStateAndTheDeviceIdStaysOnThisMachineOnly()
    {
        var stateFile = Path.Combine(TestEnvironment.NewFolder(), "license-state.dat");
        string id;
        using (var first = NewService(new LicenceServer(), stateFile))
        {
            id = first.InstallationId;
            await first.DeactivateAsync();
            Assert.Equal(LicenseMode.FreeLite, first.Status.Mode);
        }

        using var again = NewService(new LicenceServer(), stateFile);
        Assert.False(again.NeedsTrialEnrollment);
        Assert.Equal(LicenseValidationState.NotChecked, again.Status.Validation);
        Assert.Equal(id, again.InstallationId);

        using var copied = NewService(new LicenceServer(), stateFile, "machine-b");
        Assert.NotEqual(id, copied.InstallationId);
    }

    [Fact]
    public void AnUnreadableStateFileFallsBackToFreeLiteAndBlocksTheTrialOffer()
    {
        var stateFile = Path.Combine(TestEnvironment.NewFolder(), "license-state.dat");
        File.WriteAllText(stateFile, "not encrypted");

        using var service = NewService(new LicenceServer(), stateFile);

        Assert.False(service.NeedsTrialEnrollment);
        Assert.Equal(LicenseMode.VerificationRequired, service.Status.Mode);
        Assert.Equal(LicenseValidationState.LocalStateError, service.Status.Validation);
        Assert.Equal("not encrypted", File.ReadAllText(stateFile));
    }

    [Fact]
    public async Task ADamagedDeviceIdStopsActivationBeforeAnyRequest()
    {
        var stateFile = Path.Combine(TestEnvironment.NewFolder(), "license-state.dat");
        File.WriteAllText(stateFile + ".device-id", "{ damaged");
        var server = new LicenceServer();
        using var service = NewService(server, stateFile);

        var error = await Assert.ThrowsAsync<LicensingException>(() => service.StartTrialAsync());

        Assert.Equal(LicenseValidationState.LocalStateError, error.Failure);
        Assert.Equal(LicenseValidationState.LocalStateError, service.Status.Validation);
        Assert.Empty(server.Requests);
    }

    [Theory]
    [InlineData(HttpStatusCode.Unauthorized, null, LicenseValidationState.AuthorizationError, "Сервер не смог подтвердить")]
    [InlineData(HttpStatusCode.Forbidden, "license_revoked", LicenseValidationState.Revoked, "Лицензия отозвана.")]
    [InlineData(HttpStatusCode.Forbidden, "activation_deactivated", LicenseValidationState.Deactivated, "Сервер подтвердил деактивацию")]
    [InlineData(HttpStatusCode.Forbidden, null, LicenseValidationState.AuthorizationError, "Сервер не смог подтвердить")]
    [InlineData(HttpStatusCode.NotFound, "license_not_found", LicenseValidationState.RecoveryRequired, "Лицензионный ключ не найден.")]
    [InlineData(HttpStatusCode.ProxyAuthenticationRequired, null, LicenseValidationState.Unavailable, "Прокси блокирует")]
    [InlineData(HttpStatusCode.TooManyRequests, null, LicenseValidationState.Unavailable, "Слишком много запросов")]
    [InlineData(HttpStatusCode.ServiceUnavailable, "license_revoked", LicenseValidationState.Unavailable, "временно недоступен")]
    [InlineData(HttpStatusCode.Conflict, "device_limit_reached", LicenseValidationState.BindingConflict, "лимит устройств")]
    [InlineData(HttpStatusCode.BadRequest, "activation_inactive", LicenseValidationState.BindingConflict, "больше не действует")]
    [InlineData(HttpStatusCode.BadRequest, "other", LicenseValidationState.Unavailable, "отклонил запрос")]
    public async Task TheBackendClientMapsStatusAndCode(HttpStatusCode status, string? code, LicenseValidationState failure, string message)
    {
        var body = code is null ? "<html/>" : $"{{\"code\":\"{code}\"}}";
        using var client = new LicensingBackendClient(new Reply(status, body));

        var error = await Assert.ThrowsAsync<LicensingException>(() =>
            client.ActivateAsync(new LicenseActivationRequest("SR-A", LicensingService.ProductId, "1.0.0", "id")));

        Assert.Equal(failure, error.Failure);
        Assert.Contains(message, error.Message);
    }

    [Theory]
    [InlineData(HttpStatusCode.OK, "{\"signedLicenseToken\":\"a.b.c\",\"status\":\"pending\"}")]
    [InlineData(HttpStatusCode.OK, "{\"signedLicenseToken\":\" \",\"status\":\"success\"}")]
    [InlineData(HttpStatusCode.OK, "null")]
    [InlineData(HttpStatusCode.OK, "{not json")]
    public async Task TheBackendClientRefusesUnusableRefreshReplies(HttpStatusCode status, string body)
    {
        using var client = new LicensingBackendClient(new Reply(status, body));

        var error = await Assert.ThrowsAsync<LicensingException>(() => client.RefreshAsync("a.b.c"));

        Assert.Equal(LicenseValidationState.Unavailable, error.Failure);
    }

    [Fact]
    public async Task DeactivationCountsOnlyNoContentAsSuccess()
    {
        using var accepted = new LicensingBackendClient(new Reply(HttpStatusCode.NoContent, ""));
        await accepted.DeactivateAsync("a.b.c");

        using var refused = new LicensingBackendClient(new Reply(HttpStatusCode.OK, "{}"));
        await Assert.ThrowsAsync<LicensingException>(() => refused.DeactivateAsync("a.b.c"));
    }

    [Theory]
    [InlineData("", "Пустой токен лицензии.")]
    [InlineData("abc.def", "Неверный формат токена.")]
    [InlineData("{\"alg\":\"HS256\",\"typ\":\"SR-LICENSE\"}|{}|sig", "Неподдерживаемый тип токена.")]
    [InlineData("{\"alg\":\"ES256\",\"typ\":\"JWT\"}|{}|sig", "Неподдерживаемый тип токена.")]
    [InlineData("{\"alg\":\"ES256\",\"typ\":\"SR-LICENSE\"}|{\"status\":\"active\"}|" + "0123456789012345678901234567890123456789012345678901234567890123", "Подпись лицензии недействительна.")]
    [InlineData("{\"typ\":\"SR-LICENSE\"}|{}|sig", "Токен лицензии повреждён.")]
    public void TheValidatorRefusesBrokenTokens(string parts, string message)
    {
        var token = parts.Contains('|')
            ? string.Join('.', parts.Split('|').Select(p => Convert.ToBase64String(Encoding.UTF8.GetBytes(p)).TrimEnd('=').Replace('+', '-').Replace('/', '_')))
            : parts;

        var error = Assert.Throws<InvalidLicenseTokenException>(() => new LicenseTokenValidator().Validate(token));

        Assert.Equal(message, error.Message);
        Assert.Equal(LicenseValidationState.RecoveryRequired, error.Failure);
    }

    private sealed class Reply(HttpStatusCode status, string body) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") });
    }
}
