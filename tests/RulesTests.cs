/*
 * Checks through the socket which effect requests the plug-in refuses, retries or accepts, given
 * the effects already running and the state of the round. The cases cover exclusions between timed
 * effects, values already at their limit, dead players, missing round objects and a host that does
 * not answer. Each test sends codes with Run or RunTimed and compares the status and message.
 * Where a refusal must leave the game untouched, the test reads the game back afterwards. Tests
 * that start a timed effect wait for its Finished message, so the next test never meets it still
 * running.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using BepinControl;
using BepinControl.RPCCommands;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace Tests;

public class RulesTests : PluginTests
{
    public RulesTests(Plugin plugin) : base(plugin) { }

    [Fact]
    public void SpeedExcludesSlowPitchAndItself()
    {
        JObject answer = RunTimed("player_fast", 1000);

        // While Fast runs, slow, a second fast and a pitch change are each refused outright rather
        // than queued.
        AssertAnswer(plugin.Run("player_slow", 1000), Failure, "Cannot Decrease Speed while Increase Speed is active.");
        AssertAnswer(plugin.Run("player_fast", 1000), Failure, "Increse Player Speed is already active.");
        AssertAnswer(plugin.Run("playerPitch_high", 1000), Failure, "Cannot change pitch while Fast Player is active.");
        // Only once Fast has finished can Slow start, and then Slow blocks Fast in turn.
        AwaitFinished(answer);

        answer = RunTimed("player_slow", 1000);
        AssertAnswer(plugin.Run("player_fast", 1000), Failure, "Cannot Increase Speed while Decrease Speed is active.");
        AwaitFinished(answer);
    }

    [Fact]
    public void DisabledInputExcludesMovementEffects()
    {
        JObject answer = RunTimed("player_disableinput", 1000);

        AssertAnswer(plugin.Run("player_antigravity", 1000), Failure, "Cannot enable Anti-Gravity while Disable Input is active.");
        AssertAnswer(plugin.Run("player_disablecrouch", 1000), Failure, "Cannot disable Crouch when Disable Input is active.");
        AssertAnswer(plugin.Run("player_feather", 1000), Failure, "Cannot activate Low Gravity while Disabled Input is active.");
        AssertAnswer(plugin.Run("player_slow", 1000), Failure, "Cannot Decrease Speed while Disable Input is active.");
        AssertAnswer(plugin.Run("player_disableinput", 1000), Failure, "Disable input is already active.");
        AwaitFinished(answer);
    }

    [Fact]
    public void LowGravityRetriesWhileItRunsAndCrouchLockWaitsForStanding()
    {
        JObject answer = RunTimed("player_feather", 1000);
        // Unlike the refusals above, a repeated Low Gravity is answered with Retry while the first
        // one runs.
        AssertAnswer(plugin.Run("player_feather", 1000), Retry, "Low Gravity is already active.");
        AwaitFinished(answer);

        // Set under the frame lock; with the player crouching, the crouch lock is refused and no
        // DISABLE_CROUCH timer is left running.
        plugin.Game(() => Controller.Crouching = true);
        AssertAnswer(plugin.Run("player_disablecrouch", 1000), Failure);
        Assert.False(TimedThread.isRunning(TimedType.DISABLE_CROUCH));
    }

    [Fact]
    public void EnergyAndHealthRefuseWhatIsAlreadySo()
    {
        AssertAnswer(plugin.Run("player_refill_energy"), Failure, "Cannot refill energy when it is full.");
        // The first drain succeeds, and a second one is refused because the first already emptied
        // the energy.
        AssertAnswer(plugin.Run("player_drain_energy"), Success);
        AssertAnswer(plugin.Run("player_drain_energy"), Failure, "Energy is already drained.");

        AssertAnswer(plugin.Run("player_heal"), Failure);
        AssertAnswer(plugin.Run("player_revive"), Failure, "Player is not dead. Cannot revive the living.");
        // After health is set to 25, hurt is refused, and the check shows the refusal left health
        // at exactly 25.
        SetHealth(1, 25);
        AssertAnswer(plugin.Run("player_hurt"), Failure);
        Assert.Equal(25, Health(1));
    }

    [Fact]
    public void EffectsOnADeadPlayerAreRefused()
    {
        // Kills actor 1, after which heal and both kinds of spawn are refused, each with its own
        // message.
        plugin.Game(() => ChatManager.instance.PossessSelfDestruction());

        AssertAnswer(plugin.Run("player_heal"), Failure, "Player is unable to be healed.");
        AssertAnswer(plugin.Run("spawncollectable_ItemCartSmall"), Failure, "Cannot Spawn Items when player is dead!");
        AssertAnswer(plugin.Run("spawnEnemy_Runner"), Failure, "Cannot Spawn Enemies when player is dead!");
    }

    [Fact]
    public void RandomPlayerEffectsSkipTheDead()
    {
        // Actor 2 takes 100 damage; each of four random heals must still succeed and bring actor 1
        // from 30 to 100, which fails if a pick lands on actor 2.
        plugin.Game(() => Avatar(2).GetComponent<PlayerHealth>().HurtOther(100, Vector3.zero, false, -1));

        for (int i = 0; i < 4; i++)
        {
            SetHealth(1, 30);
            AssertAnswer(plugin.Run("randomPlayer_heal"), Success);
            Assert.Equal(100, Health(1));
        }
    }

    [Fact]
    public async Task HostRefusesUnknownItemsAndGoalsOutOfRange()
    {
        TaskCompletionSource<CrowdResponse.Status> answer = new();
        // Goes straight to the host through MessageHandler, bypassing the socket; the responder
        // under id 7 hands the host's status to the task.
        MessageHandler.AddResponder(7, status => answer.SetResult(status));
        MessageHandler.SendMessageToHost("spawn_collectable", 7, 1, 1, new Dictionary<string, object> { { "item", "ItemNoSuchThing" }, { "activate", false } });
        // Fails if the host gives no answer within 5 seconds.
        Assert.Equal(CrowdResponse.Status.STATUS_FAILURE, await answer.Task.WaitAsync(System.TimeSpan.FromSeconds(5)));

        // A goal of 1 cannot be lowered and stays 1, and a goal of 0 cannot be raised.
        plugin.Game(() => Object.FindObjectOfType<ExtractionPoint>().haulGoal = 1);
        AssertAnswer(plugin.Run("decrease_loot_goal"), Failure);
        Assert.Equal(1, Object.FindObjectOfType<ExtractionPoint>().haulGoal);
        plugin.Game(() => Object.FindObjectOfType<ExtractionPoint>().haulGoal = 0);
        AssertAnswer(plugin.Run("increase_loot_goal"), Failure);
    }

    [Fact]
    public void RefusesWhatTheRoundCannotOffer()
    {
        plugin.Game(() => Object.Destroy(Object.FindObjectOfType<ExtractionPoint>()));
        AssertAnswer(plugin.Run("player_teleport_extraction"), Failure, "No Extraction Points found.");

        // The flag is static and outlives the test, so it is set back to true for later tests in
        // the shared fixture.
        CrowdControlMod.customPrefabsInitialized = false;
        AssertAnswer(plugin.Run("spawncustom_Bread"), Failure, "Unable to Spawn custom items. All players require the mod for this.");
        CrowdControlMod.customPrefabsInitialized = true;
    }

    [Fact]
    public void RetriesWhenTheHostDoesNotAnswerInTime()
    {
        // Moves the master client to actor 2's owner; the heal is then answered with Retry, and
        // health stays at 100.
        plugin.Game(() => PhotonNetwork.SetMasterClient(Avatar(2).GetComponent<PhotonView>().Owner));

        AssertAnswer(plugin.Run("player_heal"), Retry);
        Assert.Equal(100, Health(1));
    }
}
