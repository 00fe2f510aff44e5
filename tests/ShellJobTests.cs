/*
 * Runs the launch shell's jobs against the StubGameServer that ServerTestBase starts for each
 * test. Login, password change and account recovery are expected to be refused, while update
 * checks and soundset caching first need a token from GrantLicenceTokenForTest. Server.Requests
 * records which endpoints were hit, so several tests count entries to prove a request was or was
 * not sent. Two tests read the UI's XAML files from disk relative to this source file.
 * LicenseAccessContext and ClientBootstrapContext are static and shared; the base class clears the
 * licence context around each test, and the bootstrap test clears its own.
 */
using System.Runtime.CompilerServices;
using System.Text;
using System.Xml.Linq;
using WerWirdMillionaer.Infrastructure;
using WerWirdMillionaer.Infrastructure.Audio;
using WerWirdMillionaer.Infrastructure.Soundsets;
using WerWirdMillionaer.Licensing;
using WerWirdMillionaer.Tests.Support;
using WerWirdMillionaer.Utils;
using Xunit;

namespace WerWirdMillionaer.Tests;

/// <summary>Launch shell jobs: login, password change, account recovery, update check, remote display, soundsets.</summary>
public class ShellJobTests : ServerTestBase
{
    [Fact]
    public async Task Login_IsRefusedByTheLicenceServer_AndGrantsNoToken()
    {
        var result = await new LicenseService().LoginAsync("spieler@example.org", "geheim");

        Assert.False(result.IsAllowed);
        Assert.Contains("abgelehnt", result.Message);
        // A refused login must also leave no access token in the shared licence context.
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
        // Exactly one request reached the endpoint, so the call with an empty old password was
        // rejected locally without any network call.
        Assert.Single(Server.Requests, "client_change_password.php");
    }

    [Fact]
    public async Task AccountRecovery_IsRefusedByTheSignInServer()
    {
        // The padded, mixed-case input is passed unchanged; the test only checks that both calls
        // are refused and that each sends one request.
        var lookup = await UI.AccountRecoveryService.LookupUsernameAsync(" Spieler@Example.org ");
        var reset = await UI.AccountRecoveryService.RequestPasswordResetAsync("spieler@example.org");

        Assert.False(lookup.Ok || lookup.Recognized || reset.Ok);
        Assert.Contains("abgelehnt", reset.Message);
        Assert.Equal(2, Server.Requests.Count(r => r == "client_account_recovery.php"));
    }

    [Fact]
    public async Task UpdateCheck_PassesOnlyWithoutNewerRelease_AndDownloadsANewerOneForTheUpdater()
    {
        // Update checks require a licence token; the end of the test shows CheckAsync failing once
        // the context is cleared.
        GrantLicenceTokenForTest();
        // A tag older than any release means no update is due, which CheckAsync reports as
        // Success.
        Server.LatestClientTag = "v0.0.1";
        Assert.True((await UpdateCheckService.CheckAsync()).Success);

        Server.LatestClientTag = "v999.0";
        Server.ClientReleaseFile = Path.GetTempFileName();
        // 300,000 random bytes give a payload that the byte-for-byte comparison below matches only
        // if the whole file was copied.
        File.WriteAllBytes(Server.ClientReleaseFile, System.Security.Cryptography.RandomNumberGenerator.GetBytes(300_000));
        var outdated = await UpdateCheckService.CheckAsync();
        // A newer release makes the check fail, and the new tag must appear in the status message.
        Assert.False(outdated.Success);
        Assert.Contains("v999.0", outdated.StatusMessage);

        var downloaded = await UpdateCheckService.DownloadAsync(outdated, null);
        Assert.True(downloaded.Success);
        // The downloaded file is the updater's second argument and the current process id its
        // third, so the updater can be handed both the package and the process to wait on.
        Assert.Equal(File.ReadAllBytes(Server.ClientReleaseFile), File.ReadAllBytes(downloaded.UpdaterStart!.ArgumentList[1]));
        Assert.Equal(Environment.ProcessId.ToString(), downloaded.UpdaterStart.ArgumentList[2]);

        LicenseAccessContext.Clear();
        // With the token cleared, the check fails even though the server is still running.
        Assert.False((await UpdateCheckService.CheckAsync()).Success);
        Server.Dispose();
        // Once the server is disposed the download fails too; afterwards the release file and the
        // download's directory are removed.
        Assert.False((await UpdateCheckService.DownloadAsync(outdated, null)).Success);
        File.Delete(Server.ClientReleaseFile);
        Directory.Delete(Path.GetDirectoryName(downloaded.UpdaterStart.ArgumentList[1])!, true);
    }

    [Fact]
    public async Task RemoteDisplay_PullsWhatTheHostPushed()
    {
        var client = new RemoteDisplayStateClient();
        client.Push(new RemoteDisplayState { SessionId = 7, Seq = 3, Screen = "game", Question = new RemoteDisplayQuestion { Text = "Wie viel ist 2 + 3?" } });

        ServerGameState? pulled = null;
        // Push is not awaited, so the state may not be on the server yet; the loop polls up to 50
        // times at 50 ms, about 2.5 seconds, until PullAsync returns a state for session 7.
        for (var i = 0; i < 50 && pulled == null; i++)
        {
            await Task.Delay(50);
            pulled = await client.PullAsync(7);
        }

        Assert.NotNull(pulled);
        Assert.Equal("Wie viel ist 2 + 3?", pulled!.Question.Text);
    }

    [Fact]
    public async Task PlayContextAndGameModes_StayClosedWhileTheLicenceServerRefuses()
    {
        // Against a refusing server, EnsureReadyAsync must fail and leave no playable bootstrap,
        // no token and no allowed mode.
        var result = await PlayContextService.EnsureReadyAsync(new LicenseState { Serial = "WWM-TEST-0001", Email = "spieler@example.org" });

        Assert.False(result.Success);
        Assert.False(PlayContextService.HasPlayableBootstrap());
        Assert.False(LicenseAccessContext.HasValidToken);
        // IsModeAllowed serves as the filter, so the assertion fails if any of the three mode
        // names is allowed.
        Assert.DoesNotContain(new[] { "single_player", "multi_player", "remote_candidate" }, ClientBootstrapContext.IsModeAllowed);
    }

    [Fact]
    public void GameModes_OpenOnlyWhatTheGrantedBootstrapAllows()
    {
        // The bootstrap lists the mode in upper case while the checks use lower case, so matching
        // is expected to ignore case; a blank name must match nothing.
        ClientBootstrapContext.Apply(new ClientBootstrap { AllowedModes = new[] { "SINGLE_PLAYER" } });

        Assert.True(ClientBootstrapContext.IsModeAllowed("single_player"));
        Assert.False(ClientBootstrapContext.IsModeAllowed("remote_candidate"));
        Assert.False(ClientBootstrapContext.IsModeAllowed(" "));
        // Clearing the static bootstrap keeps this granted mode from leaking into later tests.
        ClientBootstrapContext.Clear();
    }

    [Fact]
    public void StartShell_ShipsTheStylesAndIconsItLooksUp_AndTheHubCardsNameTheirHandlers()
    {
        // The UI folder is found from this source file's compile-time path, so the test needs the
        // source tree beside the build.
        var ui = Path.Combine(Path.GetDirectoryName(ThisFile())!, "..", "src", "UI");
        // The XAML language namespace, needed to read the x:Key and x:Name attributes.
        var x = XNamespace.Get("http://schemas.microsoft.com/winfx/2006/xaml");
        // Maps each keyed top-level resource to its element name, so both a key's presence and its
        // kind (a Style, for example) can be checked; a duplicate key would make ToDictionary
        // throw.
        var defined = XDocument.Load(Path.Combine(ui, "Shell", "LaunchShellResources.xaml")).Root!.Elements()
            .Where(e => e.Attribute(x + "Key") != null).ToDictionary(e => (string)e.Attribute(x + "Key")!, e => e.Name.LocalName);
        Assert.Equal("Style", defined["ShellWindowFrame"]);
        Assert.All(new[] { "ShellMutedBrush", "ShellCardBorderBrush", "ShellGoldDimBrush", "ShellTextBrush", "ShellGoldBrush", "ShellPasswordBox",
            "IconTv2026", "IconHighSpeed", "IconSinglePlayer", "IconMultiPlayer", "IconRemote" }, key => Assert.Contains(key, defined.Keys));

        // Maps each ShellModeCard's x:Name to its Click handler name, or to null when it has none.
        var cards = XDocument.Load(Path.Combine(ui, "LaunchShellHostWindow.xaml")).Descendants().Where(e => e.Name.LocalName == "ShellModeCard")
            .ToDictionary(e => (string)e.Attribute(x + "Name")!, e => (string?)e.Attribute("Click"));
        Assert.Equal("SinglePlayer_Click", cards["SinglePlayerCard"]);
        Assert.Equal("MultiPlayer_Click", cards["MultiPlayerCard"]);
        Assert.Equal("RemoteCandidate_Click", cards["RemoteCandidateCard"]);
    }

    /// <summary>
    /// CallerFilePath fills in this source file's path at compile time.
    /// </summary>
    private static string ThisFile([CallerFilePath] string path = "") => path;

    [Fact]
    public async Task Soundset_CachesTheStartupMusicFirst_ThenTheRest_AndSkipsAPayloadThatIsNoAudio()
    {
        // Builds a Germany/Classic soundset in a temp folder that the server serves: startup
        // music, a click sound, and an applause file whose content is JSON rather than audio.
        var root = Directory.CreateTempSubdirectory().FullName;
        var dir = Directory.CreateDirectory(Path.Combine(root, "Germany", "Classic")).FullName;
        // The bytes begin with OggS, the Ogg page signature, which the applause file below lacks.
        var ogg = Encoding.ASCII.GetBytes("OggS-startup-music-bytes");
        File.WriteAllBytes(Path.Combine(dir, "music.startup.ogg"), ogg);
        File.WriteAllBytes(Path.Combine(dir, "sfx.misc.click.ogg"), Encoding.ASCII.GetBytes("OggS-click-sound-bytes"));
        File.WriteAllText(Path.Combine(dir, "sfx.studio.applause.ogg"), "{\"error\":\"not found\"}");
        Server.SoundsetRoot = root;
        GrantLicenceTokenForTest();
        // Empties the shared audio buffer so the lookup below can only find bytes cached by this
        // manager.
        ServerAudioBuffer.Clear();
        var soundsets = new SoundsetManager();

        // With only Germany/Classic present it is the one selected, and the startup music must
        // already be in the buffer when InitializeAsync returns.
        await soundsets.InitializeAsync();
        Assert.Equal("Germany/Classic", soundsets.SelectedSoundsetId);
        Assert.True(ServerAudioBuffer.TryGet(soundsets.Resolve("music.startup"), out var bytes, out var extension));
        Assert.Equal(ogg, bytes);
        Assert.Equal(".ogg", extension);

        // After the full cache, the click is cached, the non-audio applause is known but not
        // cached, and a key missing from the manifest fails with a different message.
        await soundsets.WaitForFullCacheAsync();
        Assert.True(soundsets.IsKeyCached("sfx.misc.click"));
        Assert.Contains("not cached yet", Assert.Throws<KeyNotFoundException>(() => soundsets.Resolve("sfx.studio.applause")).Message);
        Assert.Contains("not found in manifest", Assert.Throws<KeyNotFoundException>(() => soundsets.Resolve("music.outro")).Message);

        // A second soundset lets InitializeFullAsync show that a requested soundset id is selected
        // when it exists.
        var highspeed = Directory.CreateDirectory(Path.Combine(root, "Germany", "Highspeed")).FullName;
        File.WriteAllBytes(Path.Combine(highspeed, "music.startup.ogg"), ogg);
        var preferred = new SoundsetManager();
        await preferred.InitializeFullAsync("Germany/Highspeed");
        Assert.Equal("Germany/Highspeed", preferred.SelectedSoundsetId);
        Directory.Delete(root, true);
    }
}
