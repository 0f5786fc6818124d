/*
 * Checks the plug-in's connection and request handling from outside: each test changes game state
 * through plugin.Game or static fields, sends requests with plugin.Run or raw sends, and asserts
 * the status and message of the answer or of later type 1 messages. Static values such as
 * CrowdControlMod.modActivated and the ccEnabled config value outlive a test, so a test that
 * changes one ends with it set back, either directly or through the handshake.
 */
using System.Linq;
using BepinControl;
using BepinControl.RPCCommands;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using Xunit;

namespace Tests;

public class CoreJobsTests : PluginTests
{
    public CoreJobsTests(Plugin plugin) : base(plugin) { }

    [Fact]
    public void ConnectsAgainAfterTheAppGoesAndResendsTheEffectMenu()
    {
        plugin.CloseApp();
        plugin.Accept();

        JObject update = plugin.Await(m => (int)m["type"] == 1 && m["ids"].Any(c => (string)c == "randomPlayer_heal"), 15_000);
        Assert.Equal(0x80, (int)update["status"]);
        AssertAnswer(plugin.Run("player_drain_energy"), Success);
    }

    [Fact]
    public void AnswersRequestsByIdDropsKeepAlivesAndFailsUnknownCodes()
    {
        uint keepAlive = plugin.Send("", type: 255);
        plugin.SendRaw("");

        AssertAnswer(plugin.Run("no_such_effect"), Failure, "Request error for 'no_such_effect'");
        // This is checked only after the unknown code has been answered, which was sent after both
        // the keep-alive and the raw empty send, so any reply to the keep-alive would already be
        // in.
        Assert.False(plugin.Received(m => (uint?)m["id"] == keepAlive));
    }

    [Fact]
    public void RefusesWithTheReasonWhileTheGameIsNotReady()
    {
        plugin.Game(() => GameManager.instance.gameMode = 0);
        AssertAnswer(plugin.Run("player_drain_energy"), Failure, "Only available in Multiplayer.");

        plugin.Fresh();
        plugin.Game(() => RunManager.instance.levelCurrent = RunManager.instance.levelShop);
        AssertAnswer(plugin.Run("player_drain_energy"), Failure, "Not in supported level.");

        plugin.Fresh();
        plugin.Game(() => Plugin.SetField(TruckScreenText.instance, "started", false));
        AssertAnswer(plugin.Run("player_drain_energy"), Retry, "");

        // No truck screen to read: the request fails and the connection stays
        plugin.Fresh();
        plugin.Game(() => TruckScreenText.instance = null);
        AssertAnswer(plugin.Run("player_drain_energy"), Failure, "Request error for 'player_drain_energy'");

        plugin.Fresh();
        plugin.Game(() => RunManager.instance = null);
        AssertAnswer(plugin.Run("player_drain_energy"), Failure, "Game is not ready.");

        plugin.Fresh();
        // ccEnabled is static config shared by every test, so it is set back to true right after
        // the check; left false, IsReady would keep giving this refusal in later tests.
        CrowdControlMod.CrowdControlConfig.ccEnabled.Value = false;
        Assert.Equal((false, "Crowd Control not enabled in Mods menu."), ControlClient.IsReady());
        CrowdControlMod.CrowdControlConfig.ccEnabled.Value = true;
    }

    [Fact]
    public void RunsEffectsOnlyOnceTheHostAcceptsTheVersion()
    {
        CrowdControlMod.modActivated = false;
        // With modActivated cleared, requests are refused until a handshake with the host sets it
        // again, as the level change below shows.
        AssertAnswer(plugin.Run("player_drain_energy"), Failure, "Version does not match host.");

        MessageHandler.SendMessageToHost("CC_CONNECT", 0, 1, 0, new() { { "version", "1.2.0.0" } });
        System.Threading.Thread.Sleep(300);
        Assert.False(CrowdControlMod.modActivated);

        // A new level sends the handshake
        plugin.Game(() => RunManager.instance.levelCurrent = new Level { name = "Level - Arctic" });
        Plugin.Eventually(() => CrowdControlMod.modActivated);
        AssertAnswer(plugin.Run("player_drain_energy"), Success);
    }

    [Fact]
    public void ShowsTheEffectMenuForThePlayerCount()
    {
        // The second avatar is kept so the very same object can go back into PlayerList. With one
        // player, the update carries status 0x81; with two, it carries 0x80. randomPlayer_teleport
        // stays in the ids either way.
        PlayerAvatar other = Avatar(2);
        plugin.Game(() => GameDirector.instance.PlayerList.Remove(other));
        JObject hidden = plugin.Await(m => (int)m["type"] == 1);
        Assert.Equal(0x81, (int)hidden["status"]);
        Assert.Contains("randomPlayer_teleport", hidden["ids"].Values<string>());
        Assert.Contains("playerPitch_high", hidden["ids"].Values<string>());

        plugin.Game(() => GameDirector.instance.PlayerList.Add(other));
        JObject shown = plugin.Await(m => (int)m["type"] == 1);
        Assert.Equal(0x80, (int)shown["status"]);
        Assert.Contains("randomPlayer_teleport", shown["ids"].Values<string>());
    }

    [Fact]
    public void PausesTimedEffectsWhileTheGameIsNotReadyAndResumesThemWithTheirTimeLeft()
    {
        JObject answer = RunTimed("player_feather", 2000);
        System.Threading.Thread.Sleep(500);

        plugin.Game(() => Plugin.SetField(TruckScreenText.instance, "started", false));
        JObject paused = plugin.Answer((uint)answer["id"], Paused);
        System.Threading.Thread.Sleep(1000);
        plugin.Game(() => Plugin.SetField(TruckScreenText.instance, "started", true));
        JObject resumed = plugin.Answer((uint)answer["id"], Resumed);

        // 2000 ms were requested and at least 500 ms passed before the pause, so at most about
        // 1500 ms are left; the 200 to 1800 window allows for timing slack. The equal value on
        // resume shows that the 1000 ms spent paused were not counted.
        Assert.InRange((int)paused["timeRemaining"], 200, 1800);
        Assert.Equal((int)paused["timeRemaining"], (int)resumed["timeRemaining"]);
        Assert.False(plugin.Received(m => (uint?)m["id"] == (uint)answer["id"] && (int)m["status"] == Paused));
        Assert.True(TimedThread.isRunning(TimedType.FEATHER));
        AwaitFinished(answer);
        Assert.False(TimedThread.isRunning(TimedType.FEATHER));

        // A truck screen that can't be read counts as not ready too
        answer = RunTimed("player_feather", 1000);
        // Kept so that the same screen can be put back; while it is null, the effect pauses just
        // as with an unstarted screen.
        TruckScreenText screen = TruckScreenText.instance;
        plugin.Game(() => TruckScreenText.instance = null);
        plugin.Answer((uint)answer["id"], Paused);
        plugin.Game(() => TruckScreenText.instance = screen);
        AwaitFinished(answer);
    }
}
