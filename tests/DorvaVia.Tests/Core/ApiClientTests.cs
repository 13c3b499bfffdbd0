using System.Text.Json;
using DorvaVia.Core.Api;
using Xunit;

namespace DorvaVia.Tests.Core;

public class ApiClientTests
{
    [Fact]
    public async Task SignInThenCallsCarryTheBearerToken()
    {
        using var server = new LoopbackHttp(request => request.Url!.AbsolutePath switch
        {
            "/api/auth/login" => (200, """{"token":"t0k","expiresUtc":"2030-01-01T00:00:00Z","user":{"id":5,"username":"sara","displayName":"Sara","role":"SeniorSupport"}}"""),
            _ => (200, "[]")
        });
        using var api = new ApiClient(server.Url);

        var login = await api.LoginAsync("sara", "pw", device: "PC1");
        api.Token = login!.Token;
        await api.GetGuestsAsync();

        Assert.Equal(UserRole.SeniorSupport, login.User.Role);
        Assert.Contains("\"device\":\"PC1\"", server.Requests[0].Body);
        Assert.Null(server.Requests[0].Authorization);
        Assert.Equal("Bearer t0k", server.Requests[1].Authorization);
    }

    [Fact]
    public async Task FailuresBecomeApiExceptions()
    {
        using var server = new LoopbackHttp(request => request.Url!.AbsolutePath == "/api/guests"
            ? (403, """{"code":"forbidden_x","message":"No."}""")
            : (404, "<html>not json</html>"));
        using var api = new ApiClient(server.Url);

        var envelope = await Assert.ThrowsAsync<ApiException>(() => api.GetGuestsAsync());
        var bare = await Assert.ThrowsAsync<ApiException>(() => api.GetCompaniesAsync());
        using var closed = new ApiClient($"http://127.0.0.1:{LoopbackHttp.FreePort()}/");
        var network = await Assert.ThrowsAsync<ApiException>(() => closed.GetGuestsAsync());

        Assert.Equal((403, "forbidden_x"), (envelope.Status, envelope.Code));
        Assert.Equal((404, "not_found"), (bare.Status, bare.Code));
        Assert.Equal((0, "network_error"), (network.Status, network.Code));
    }

    [Fact]
    public void OnlyLoopbackMayGoWithoutHttps()
    {
        Assert.Throws<UriFormatException>(() => new ApiClient("http://service.example"));
        new ApiClient("service.example").Dispose();
        new ApiClient("localhost:5000").Dispose();
        new ApiClient("http://127.0.0.1:5000").Dispose();
    }

    [Fact]
    public async Task DatesTravelAsPlainDays()
    {
        using var server = new LoopbackHttp(_ => (200,
            """[{"id":1,"name":"Acme","quotaMinutes":null,"unlimitedQuota":true,"usedMinutes":0,"remainingMinutes":null,"guestCount":0,"note":"","createdBy":"a","createdUtc":"2025-01-01T00:00:00Z","purchaseDate":"2025-03-04"}]"""));
        using var api = new ApiClient(server.Url);

        var companies = await api.GetCompaniesAsync();
        var date = companies![0].PurchaseDate!.Value;

        Assert.Equal(new DateTime(2025, 3, 4), date.ToDateTime(TimeOnly.MinValue));
        Assert.Equal("\"2025-03-04\"", JsonSerializer.Serialize(date, ApiJson.Options));
        Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<DateOnly>("\"04/03/2025\"", ApiJson.Options));
    }
}
