using System.Net;
using System.Net.Http.Json;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Server.Tests;

public class LicenseTests
{
    [Fact]
    public async Task View_AnswersEmptyWithoutLicence_TrialWithQuantity_EmptyForRefusedKey()
    {
        using var host = TestHost.CreateWeb();

        // Before any licence is saved, the view answers 204.
        var none = await host.Client.SendAsync(host.Request(HttpMethod.Get, "ui-api/license"));
        await Post(host, new { licenseType = "trial" });
        var trial = JObject.Parse(await Send(host, HttpMethod.Get, "ui-api/license"));
        // The licence provider refuses every key, so saving one leaves no licence to view.
        await Post(host, new { licenseType = "license", licenseName = "Acme", licenseKey = "KEY-1" });
        var refused = await host.Client.SendAsync(host.Request(HttpMethod.Get, "ui-api/license"));

        Assert.Equal(HttpStatusCode.NoContent, none.StatusCode);
        Assert.Equal("trial", (string)trial["licenseType"]);
        // A trial answers a quantity of 10.
        Assert.Equal(10, (int)trial["quantity"]);
        Assert.Equal(HttpStatusCode.NoContent, refused.StatusCode);
    }

    [Fact]
    public async Task Check_AnswersInvalidForAnyKey_AllNullWithoutTheRight()
    {
        using var host = TestHost.CreateWeb();
        // alice holds no operation, so her check answers every field as null.
        host.AddUser("alice");

        var key = JObject.Parse(await Send(host, HttpMethod.Get, "ui-api/license/check?licenseName=Acme&licenseKey=KEY-1"));
        // An empty name and key are also answered as Invalid.
        var empty = JObject.Parse(await Send(host, HttpMethod.Get, "ui-api/license/check?licenseName=&licenseKey="));
        var user = JObject.Parse(await Send(host, HttpMethod.Get, "ui-api/license/check?licenseName=Acme&licenseKey=KEY-1", "alice"));

        Assert.Equal("Invalid", (string)key["errorMessage"]);
        Assert.Equal("Invalid", (string)empty["errorMessage"]);
        Assert.All(user.Properties(), a => Assert.Equal(JTokenType.Null, a.Value.Type));
    }

    [Fact]
    public async Task Save_WritesKeyIntoSettingsFile_ReadAfterRestart_OtherTypeAndOtherUserWriteNothing()
    {
        using var host = TestHost.CreateWeb();
        host.AddUser("alice");

        await Post(host, new { licenseType = "license", licenseName = "Acme", licenseKey = "KEY-1" });
        // An unknown licence type writes nothing, so the saved key stays in the file.
        await Post(host, new { licenseType = "other" });
        // alice lacks the right to save, so this is forbidden and writes nothing.
        var refused = await host.Client.SendAsync(Json(host.Request(HttpMethod.Post, "ui-api/license", "alice", "user-secret"), new { licenseType = "trial" }));

        // A new GlobalAppSettings reads the file from disk, as a restarted server would.
        var restarted = new GlobalAppSettings(host.SettingsPath).GetSnapshot();
        // The name and key are stored joined by "&hash=".
        Assert.Equal("Acme&hash=KEY-1", restarted.Get<string>("clientSettings.licensing.license"));
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
    }

    [Fact]
    public async Task HashedWebCatKey_NullWithoutLicence_InTrialTheEarliestDocumentDateToken()
    {
        using var host = TestHost.CreateWeb();
        var database = host.Get<ServerDatabase>();
        // Only the two time-zone sets count: the older "other" document is ignored. The earliest
        // counted time is 1 May 23:00 UTC, which gives the day 2026-05-01.
        database.Insert("documents", ("set_name", "_oblatixTimeZoneDateExpressions"), ("document_key", "a"), ("updated_utc_time", new DateTime(2026, 5, 2, 10, 0, 0, DateTimeKind.Utc)));
        database.Insert("documents", ("set_name", "_oblatixTimeZoneDateExpressionsDirty"), ("document_key", "b"), ("updated_utc_time", new DateTime(2026, 5, 1, 23, 0, 0, DateTimeKind.Utc)));
        database.Insert("documents", ("set_name", "other"), ("document_key", "c"), ("updated_utc_time", new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc)));
        var provider = host.Get<IWebCatApiKeyProvider>();

        var withoutLicence = await provider.GetApiKeyAsync();
        await Post(host, new { licenseType = "trial" });
        var trial = await provider.GetApiKeyAsync();

        Assert.Null(withoutLicence);
        var dayBytes = BitConverter.GetBytes(new DateOnly(2026, 5, 1).DayNumber);
        Assert.StartsWith(Convert.ToBase64String(dayBytes) + ".", trial);
        // 4 bytes give 8 Base64 characters. With the dot that leaves 44, the Base64 length of 32
        // bytes.
        Assert.Equal(53, trial.Length);
    }

    [Fact]
    public async Task HashedWebCatKey_InTrialWithoutDocuments_IsNull()
    {
        using var host = TestHost.CreateWeb();
        await Post(host, new { licenseType = "trial" });

        // In trial, without documents in those sets there is no key.
        Assert.Null(await host.Get<IWebCatApiKeyProvider>().GetApiKeyAsync());
    }

    [Fact]
    public async Task CloudWebCatKey_ReadsSettingsKey_AgainOnlyAfterCommit()
    {
        using var host = TestHost.Create("""{ "automaticCategoryAssignment": { "apiKey": "first" } }""");
        var provider = host.Get<CloudWebCatApiKeyProvider>();

        var first = await provider.GetApiKeyAsync();
        // Editing the file directly is not picked up; only a committed update is.
        File.WriteAllText(host.SettingsPath, """{ "automaticCategoryAssignment": { "apiKey": "edited" } }""");
        var beforeCommit = await provider.GetApiKeyAsync();
        using (var updater = await host.AppSettings.GetUpdaterAsync())
        {
            updater.Set("automaticCategoryAssignment.apiKey", "second");
            await updater.CommitAsync();
        }

        Assert.Equal("first", first);
        Assert.Equal("first", beforeCommit);
        Assert.Equal("second", await provider.GetApiKeyAsync());
    }

    private static async Task Post(TestHost host, object body) =>
        (await host.Client.SendAsync(Json(host.Request(HttpMethod.Post, "ui-api/license"), body))).EnsureSuccessStatusCode();

    private static HttpRequestMessage Json(HttpRequestMessage request, object body)
    {
        request.Content = JsonContent.Create(body);
        return request;
    }

    /// <summary>
    /// Users other than admin sign in with AddUser's default password.
    /// </summary>
    private static async Task<string> Send(TestHost host, HttpMethod method, string uri, string username = "admin") =>
        await (await host.Client.SendAsync(host.Request(method, uri, username, username == "admin" ? TestHost.AdminPassword : "user-secret")))
            .EnsureSuccessStatusCode().Content.ReadAsStringAsync();
}
