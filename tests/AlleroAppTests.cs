using System.Net;
using System.Text;
using v2rayN.Views;
using Xunit;

namespace Veyra.Tests;

public class AlleroAppTests
{
    [Theory]
    [InlineData("https://sub.example/abc", "https://sub.example/abc")]
    [InlineData("Ваша подписка: https://sub.example/abc?t=1. Хорошего дня", "https://sub.example/abc?t=1")]
    [InlineData("client://import/https://sub.example/abc", "https://sub.example/abc")]
    [InlineData("client://add?url=https%3A%2F%2Fsub.example%2Fabc%3Ft%3D1", "https://sub.example/abc?t=1")]
    [InlineData("vless://id@host.example:443?security=reality#%F0%9F%87%A9%F0%9F%87%AA", null)]
    public void ParseLink_FindsTheSubscriptionUrl(string text, string? expected)
    {
        // A vless link is a single server, not a subscription, so it yields null even though it
        // contains a URL-like part.
        Assert.Equal(expected, AlleroApp.ParseLink(text));
    }

    [Fact]
    public async Task FetchSubInfo_ReadsTheHeaders()
    {
        using LocalServer full = new(response =>
        {
            response.AddHeader("subscription-userinfo", "upload=1024; download=2048; total=10737418240; expire=1893456000");
            response.AddHeader("profile-title", "base64:" + Convert.ToBase64String(Encoding.UTF8.GetBytes("Вейра Премиум")));
        });
        AlleroApp.SubInfo? info = await AlleroApp.FetchSubInfo(full.Url);
        // 3072 is upload 1024 plus download 2048. Expire is Unix seconds converted to local time.
        Assert.Equal(new AlleroApp.SubInfo(3072, 10737418240, DateTimeOffset.FromUnixTimeSeconds(1893456000).LocalDateTime, "Вейра Премиум"), info);

        using LocalServer unlimited = new(response =>
            response.AddHeader("subscription-userinfo", "upload=0; download=5; total=0; expire=0"));
        // total=0 stays 0 and expire=0 becomes a null expiry. No profile-title header gives a null
        // title.
        Assert.Equal(new AlleroApp.SubInfo(5, 0, null, null), await AlleroApp.FetchSubInfo(unlimited.Url));

        using LocalServer bare = new(_ => { });
        // Without a subscription-userinfo header there is no info at all.
        Assert.Null(await AlleroApp.FetchSubInfo(bare.Url));
        using LocalServer failing = new(response =>
        {
            response.StatusCode = 500;
            response.AddHeader("profile-title", "Veyra");
        });
        // An error status yields null even when it carries headers.
        Assert.Null(await AlleroApp.FetchSubInfo(failing.Url));
    }

    [Theory]
    [InlineData(0, "0 Б")]
    [InlineData(1023, "1023 Б")]
    [InlineData(1536, "1,5 КБ")]
    [InlineData(1048576, "1 МБ")]
    [InlineData(1610612736, "1,5 ГБ")]
    [InlineData(1125899906842624, "1024 ТБ")]
    public void FormatBytes_StepsBy1024(long bytes, string expected)
    {
        // Uses a comma decimal, so 1536 is "1,5 КБ". 1024^5 stays "1024 ТБ", so ТБ is the largest
        // unit.
        Assert.Equal(expected, AlleroApp.FormatBytes(bytes));
    }

    [Fact]
    public void UpdateCheckDue_OnceADay()
    {
        AlleroApp.Settings.LastUpdateCheck = null;
        Assert.True(AlleroApp.UpdateCheckDue());
        // The first call stores the check time, so an immediate second call is not due.
        Assert.False(AlleroApp.UpdateCheckDue());
        AlleroApp.Settings.LastUpdateCheck = DateTime.Now.AddHours(-25);
        // 25 hours ago is more than a day, so the check is due again.
        Assert.True(AlleroApp.UpdateCheckDue());
    }

    [Fact]
    public async Task CheckUpdate_OffersOnlyANewerVersion()
    {
        // The server lambda reads manifest on each request, so reassigning it changes the next
        // response.
        string manifest = "";
        using LocalServer server = new(response => response.OutputStream.Write(Encoding.UTF8.GetBytes(manifest)));
        AlleroApp.Settings.UpdateUrl = server.Url;

        manifest = """{"version": "1.2.0", "notes": "Быстрее", "url": "https://vpn-service.example/download/setup.exe"}""";
        Assert.Equal(new AlleroApp.UpdateInfo("1.2.0", "Быстрее", "https://vpn-service.example/download/setup.exe"),
            await AlleroApp.CheckUpdate());
        manifest = """{"version": "1.0.0", "notes": "", "url": "https://vpn-service.example/download/setup.exe"}""";
        // 1.0.0 is not offered, while 1.2.0 above is.
        Assert.Null(await AlleroApp.CheckUpdate());
        manifest = "<html>";
        // A body that is not JSON gives null rather than an exception.
        Assert.Null(await AlleroApp.CheckUpdate());
    }

    [Fact]
    public async Task DownloadAndUpgrade_FailsWithoutStarting()
    {
        using LocalServer server = new(response => response.StatusCode = (int)HttpStatusCode.NotFound);
        List<int> progress = new();
        Assert.False(await AlleroApp.DownloadAndUpgrade(new AlleroApp.UpdateInfo("1.2.0", "", server.Url + "setup.exe"), progress.Add));
        // A 404 must fail before any progress is reported.
        Assert.Empty(progress);
    }
}
