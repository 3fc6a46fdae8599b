using System.Net;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;

namespace Server.Tests;

public class SettingsPagesTests
{
    [Fact]
    public async Task ScreenshotsSettings_AnswersAllFields_UnderOpenIdConnectOnlyEnabled()
    {
        const string screenshots = """ "screenshots": { "enabled": true, "dir": "/shots", "keepDays": 7 } """;
        using var host = TestHost.CreateWeb("{" + screenshots + "}");
        // Under OpenIdConnect only enabled is answered. dir and keepDays come back null.
        using var oidc = TestHost.CreateWeb("""{ "authenticationType": "OpenIdConnect", """ + screenshots + "}");

        var all = JObject.Parse(await Send(host, HttpMethod.Get, "ui-api/screenshotsSettings"));
        var enabledOnly = JObject.Parse(await Send(oidc, HttpMethod.Get, "ui-api/screenshotsSettings"));

        Assert.Equal(JObject.Parse("""{ "enabled": true, "dir": "/shots", "keepDays": 7 }"""), all);
        Assert.Equal(JObject.Parse("""{ "enabled": true, "dir": null, "keepDays": null }"""), enabledOnly);
    }

    [Fact]
    public async Task SaveScreenshotsSettings_WritesSettingsFile_DisableOnlyTurnsOff_OtherUserRefused()
    {
        using var host = TestHost.CreateWeb();
        host.AddUser("alice");

        // With isPathDefault=false the path is stored as dir.
        await Send(host, HttpMethod.Post, "ui-api/screenshotsSettings?screenshotsEnabled=true&path=/shots&isPathDefault=false&daysLimitValue=30");
        var saved = new GlobalAppSettings(host.SettingsPath).GetSnapshot().Get<JObject>("screenshots");
        // isPathDefault=true clears dir, whatever path is sent.
        await Send(host, HttpMethod.Post, "ui-api/screenshotsSettings?screenshotsEnabled=true&path=/shots&isPathDefault=true&daysLimitValue=30");
        var defaultPath = JObject.Parse(await Send(host, HttpMethod.Get, "ui-api/screenshotsSettings"));
        // Disabling only turns screenshots off: the path and the 1 day sent are not written, and
        // keepDays stays 30.
        await Send(host, HttpMethod.Post, "ui-api/screenshotsSettings?screenshotsEnabled=false&path=/other&isPathDefault=false&daysLimitValue=1");
        var disabled = JObject.Parse(await Send(host, HttpMethod.Get, "ui-api/screenshotsSettings"));
        // alice lacks the settings right, so she gets 403.
        var refused = await host.Client.SendAsync(host.Request(HttpMethod.Post, "ui-api/screenshotsSettings?screenshotsEnabled=false", "alice", "user-secret"));

        Assert.Equal("/shots", (string)saved["dir"]);
        Assert.Equal(30, (int)saved["keepDays"]);
        Assert.Equal(JTokenType.Null, defaultPath["dir"].Type);
        Assert.Equal(JObject.Parse("""{ "enabled": false, "dir": null, "keepDays": 30 }"""), disabled);
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
    }

    [Fact]
    public async Task Setup_AnswersDeploymentContent_WithoutContentNotFound()
    {
        // The deployment content is answered as stored.
        using var host = TestHost.CreateWeb("""{ "deploymentContent": { "server": { "url": "https://tracker.example", "password": "p" } } }""");
        using var empty = TestHost.CreateWeb();

        var content = JObject.Parse(await Send(host, HttpMethod.Get, "ui-api/setup"));
        var missing = await empty.Client.SendAsync(empty.Request(HttpMethod.Get, "ui-api/setup"));

        Assert.Equal("https://tracker.example", (string)content["server"]["url"]);
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
        Assert.Contains("Deployment content is not set", await missing.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task SetupPost_AnswersAttachment_CamelCaseWithoutNulls_ServerUrlFromRequest()
    {
        using var host = TestHost.CreateWeb();
        host.AddUser("alice");

        var response = await host.Client.SendAsync(host.Request(HttpMethod.Post, "ui-api/setup"));
        var body = await response.Content.ReadAsStringAsync();
        var refused = await host.Client.SendAsync(host.Request(HttpMethod.Post, "ui-api/setup", "alice", "user-secret"));

        Assert.Equal("attachment; filename=ManicTimeTrackerSettings.json", response.Content.Headers.ContentDisposition!.ToString());
        // The server url comes from the address the request was made to, and "_override" is
        // "forbid". Null fields are left out.
        Assert.Equal(JObject.Parse($$"""{ "server": { "url": "{{host.WebHost.Url}}" }, "_override": "forbid" }"""), JObject.Parse(body));
        // The body is indented by two spaces.
        Assert.Contains("\n  \"server\"", body);
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
    }

    [Fact]
    public async Task CheckUser_ValidNoUserInvalid_ForTheServersOwnUsers_RefusedWithoutSettingsRight()
    {
        using var host = TestHost.CreateWeb();
        var database = host.Get<IUserDatabase>();
        // The stored name is lowercased, yet "Bob" is found below, so lookup ignores case.
        var locked = host.AddUser("Locked");
        // A user with a LockSecret answers NoUser.
        await database.SaveAsync(locked with { LockSecret = "x" }, CancellationToken.None);
        host.AddUser("Bob");

        Assert.Equal("\"Valid\"", await Send(host, HttpMethod.Post, "ui-api/setup/checkUser?clientUsername=Bob"));
        Assert.Equal("\"NoUser\"", await Send(host, HttpMethod.Post, "ui-api/setup/checkUser?clientUsername=locked"));
        Assert.Equal("\"Invalid\"", await Send(host, HttpMethod.Post, "ui-api/setup/checkUser?clientUsername=nobody"));
        Assert.Equal("\"Invalid\"", await Send(host, HttpMethod.Post, "ui-api/setup/checkUser?clientUsername="));
        // bob holds no settings right, so he is refused.
        var refused = await host.Client.SendAsync(host.Request(HttpMethod.Post, "ui-api/setup/checkUser?clientUsername=Bob", "bob", "user-secret"));
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
    }

    [Fact]
    public async Task CheckUser_UnderWindowsSignIn_FailsAndIsLoggedHere()
    {
        // Under Windows sign-in the check answers Invalid and logs the name without its domain.
        using var host = TestHost.CreateWeb("""{ "authenticationType": "Windows", "deploymentContent": { "server": { "password": "p" } } }""");

        var status = await Send(host, HttpMethod.Post, @"ui-api/setup/checkUser?clientUsername=DOMAIN\bob");

        Assert.Equal("\"Invalid\"", status);
        Assert.Contains("Error checking Windows user bob", host.Log);
    }

    private static async Task<string> Send(TestHost host, HttpMethod method, string uri) =>
        await (await host.Client.SendAsync(host.Request(method, uri))).EnsureSuccessStatusCode().Content.ReadAsStringAsync();
}
