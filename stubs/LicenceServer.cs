/*
 * Stand-in for the licence server, handed to LicensingBackendClient. It always refuses: every
 * request gets HTTP 403 with the code "license_disabled", which the client maps to Disabled.
 */
using System.Net;
using System.Net.Http;
using System.Text;

namespace ScreenRecorder.Stubs;

public sealed class LicenceServer : HttpMessageHandler
{
    public List<Uri> Requests { get; } = new();

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        lock (Requests) Requests.Add(request.RequestUri!);
        return Task.FromResult(new HttpResponseMessage(HttpStatusCode.Forbidden)
        {
            Content = new StringContent("{\"code\":\"license_disabled\"}", Encoding.UTF8, "application/json")
        });
    }
}
