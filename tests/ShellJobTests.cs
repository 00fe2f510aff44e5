using WerWirdMillionaer.Infrastructure;
using WerWirdMillionaer.Infrastructure.Soundsets;
using WerWirdMillionaer.Licensing;
using WerWirdMillionaer.Tests.Support;
using WerWirdMillionaer.Utils;
using Xunit;

namespace WerWirdMillionaer.Tests;

/// <summary>Launch shell jobs: login, password change, update check, remote display.</summary>
public class ShellJobTests : ServerTestBase
{
    [Fact]
    public async Task Login_IsRefusedByTheLicenceServer_AndGrantsNoToken()
    {
        var result = await new LicenseService().LoginAsync("spieler@example.org", "geheim");

        Assert.False(result.IsAllowed);
        Assert.Contains("abgelehnt", result.Message);
        Assert.False(LicenseAccessContext.HasValidToken);
        Assert.Contains("client_login.php", Server.Requests);
    }

    [Fact]
    public async Task PasswordChange_IsRefused_AndEmptyFieldsNeverReachTheServer()
    {
        var service = new LicenseService();
        var refused = await service.ChangePasswordAsync("spieler@example.org", "alt", "neu");
        Assert.False(refused.Ok);
        Assert.Contains("abgelehnt", refused.Message);

        var empty = await service.ChangePasswordAsync("spieler@example.org", "", "neu");
        Assert.False(empty.Ok);
        Assert.Single(Server.Requests, "client_change_password.php");
    }

    [Fact]
    public async Task UpdateCheck_PassesOnlyWithoutNewerRelease()
    {
        GrantLicenceTokenForTest();
        Server.LatestClientTag = "v0.0.1";
        Assert.True((await UpdateCheckService.CheckAsync()).Success);

        Server.LatestClientTag = "v999.0";
        var outdated = await UpdateCheckService.CheckAsync();
        Assert.False(outdated.Success);
        Assert.Contains("v999.0", outdated.StatusMessage);

        LicenseAccessContext.Clear();
        Assert.False((await UpdateCheckService.CheckAsync()).Success);
    }

    [Fact]
    public async Task RemoteDisplay_PullsWhatTheHostPushed()
    {
        var client = new RemoteDisplayStateClient();
        client.Push(new RemoteDisplayState { SessionId = 7, Seq = 3, Screen = "game", Question = new RemoteDisplayQuestion { Text = "Wie viel ist 2 + 3?" } });

        ServerGameState? pulled = null;
        for (var i = 0; i < 50 && pulled == null; i++)
        {
            await Task.Delay(50);
            pulled = await client.PullAsync(7);
        }

        Assert.NotNull(pulled);
        Assert.Equal("Wie viel ist 2 + 3?", pulled!.Question.Text);
    }

    [Fact]
    public async Task PlayContext_StaysClosedWhileTheLicenceServerRefuses()
    {
        var result = await PlayContextService.EnsureReadyAsync(new LicenseState { Serial = "WWM-TEST-0001", Email = "spieler@example.org" });

        Assert.False(result.Success);
        Assert.False(PlayContextService.HasPlayableBootstrap());
        Assert.False(LicenseAccessContext.HasValidToken);
    }

    [Fact]
    public async Task SoundsetCatalogue_ListsTheServersSoundsets_WithTheirFileHashes()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(root, "klassik"));
        File.WriteAllBytes(Path.Combine(root, "klassik", "intro.mp3"), new byte[] { 1, 2, 3 });
        Server.SoundsetRoot = root;
        GrantLicenceTokenForTest();
        var client = new SoundsetCatalogClient();

        Assert.Equal("klassik", await client.GetActiveSoundsetIdAsync());
        var catalogue = await client.GetCatalogAsync();
        var manifest = await client.GetManifestAsync(Assert.Single(catalogue.Soundsets).ManifestUrl);

        var file = Assert.Single(manifest!.Files);
        Assert.Equal("intro", file.Key);
        Assert.Equal("039058c6f2c0cb492c533b0a4d14ef77cc0f78abccced5287d84a1a2011cfb81", file.Sha256);
        Directory.Delete(root, true);
    }
}
