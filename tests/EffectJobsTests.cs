using System.Linq;
using BepinControl;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace Tests;

public class EffectJobsTests : PluginTests
{
    public EffectJobsTests(Plugin plugin) : base(plugin) { }

    /// <summary>
    /// Searches through Transform because every GameObject has one. FindObjectsOfType skips
    /// inactive objects, so the inactive prefab that is also named "Valuable Vase" never matches;
    /// only the scene vase can.
    /// </summary>
    private static GameObject Spawned(string name) =>
        Object.FindObjectsOfType<Transform>().Select(t => t.gameObject).FirstOrDefault(g => g.name == name);

    [Fact]
    public void InvincibleHoldsHealthAndRefusesHurtAndKill()
    {
        JObject answer = RunTimed("player_invincible", 1000);

        SetHealth(1, 40);
        // Health set to 40 climbs back to 100 while the effect runs, so the effect restores full
        // health and does not merely block damage.
        Plugin.Eventually(() => Health(1) == 100);
        AssertAnswer(plugin.Run("player_hurt"), Failure);
        AssertAnswer(plugin.Run("killplayer"), Failure, "Cannot Kill Player while they are invincible.");
        AwaitFinished(answer);
        Assert.False(TimedThread.isRunning(TimedType.INVINCIBLE));
    }

    [Fact]
    public void InfiniteStaminaHoldsEnergyAndRefusesDrainAndRefill()
    {
        JObject answer = RunTimed("player_infinitestam", 1000);

        plugin.Game(() => Controller.EnergyCurrent = 0);
        Plugin.Eventually(() => Controller.EnergyCurrent == Controller.EnergyStart);
        AssertAnswer(plugin.Run("player_drain_energy"), Failure, "Cannot drain energy while Infinite Energy is active.");
        AssertAnswer(plugin.Run("player_refill_energy"), Retry);
        AwaitFinished(answer);
    }

    [Theory]
    [InlineData("player_antigravity", "anti-gravity")]
    [InlineData("player_disablecrouch", "crouch disabled")]
    [InlineData("player_disableinput", "input disabled")]
    [InlineData("player_feather", "feather")]
    public void TimedMovementEffectsApplyForTheirDuration(string code, string change)
    {
        JObject answer = RunTimed(code, 1000);

        Assert.Equal(1f, Controller.overrides[change]);
        AwaitFinished(answer);
    }

    [Theory]
    [InlineData("player_fast", "speed", 1.35f)]
    [InlineData("player_slow", "time scale", 0.65f)]
    public void SpeedEffectsChangeSpeedAndTheVoiceThroughTheHost(string code, string change, float pitch)
    {
        JObject answer = RunTimed(code, 1000);

        Assert.True(Controller.overrides.ContainsKey(change));
        // The pitch is polled because it can arrive after the override: 1.35 is expected for fast
        // and 0.65 for slow.
        Plugin.Eventually(() => Plugin.Field<PlayerVoiceChat>(Avatar(1), "voiceChat").pitch == pitch);
        AwaitFinished(answer);
    }

    [Fact]
    public void DrainEmptiesAndRefillFillsEnergy()
    {
        AssertAnswer(plugin.Run("player_drain_energy"), Success);
        Assert.Equal(0f, Controller.EnergyCurrent);

        AssertAnswer(plugin.Run("player_refill_energy"), Success);
        Assert.Equal(Controller.EnergyStart, Controller.EnergyCurrent);
    }

    [Fact]
    public void HealRestoresHealthThroughTheHost()
    {
        SetHealth(1, 30);
        AssertAnswer(plugin.Run("player_heal"), Success);
        Assert.Equal(100, Health(1));
        AssertBanner("CC Healed");

        SetHealth(1, 30);
        SetHealth(2, 30);
        AssertAnswer(plugin.Run("randomPlayer_heal"), Success);
        // Both players start at 30, so a total of 130 means exactly one of them went back to 100
        // while the other stayed at 30.
        Assert.Equal(130, Health(1) + Health(2));
    }

    [Fact]
    public void HurtTakesHealthThroughTheHost()
    {
        AssertAnswer(plugin.Run("player_hurt"), Success);
        Assert.Equal(75, Health(1));

        AssertAnswer(plugin.Run("randomPlayer_hurt"), Success);
        // After player_hurt, player 1 is at 75 and player 2 at 100. A hit of 25 on either leaves a
        // total of 150, so the check holds whichever player is picked.
        Assert.Equal(150, Health(1) + Health(2));
    }

    [Fact]
    public void ReviveBringsADeadPlayerBack()
    {
        // The local player has to be dead first, so that revive has someone to bring back.
        plugin.Game(() => ChatManager.instance.PossessSelfDestruction());

        AssertAnswer(plugin.Run("player_revive"), Success);
        Assert.True(Avatar(1).isActiveAndEnabled);
        Plugin.Eventually(() => Health(1) == 100);
    }

    [Fact]
    public void TeleportMovesThePlayerToAnotherPlayer()
    {
        AssertAnswer(plugin.Run("player_teleport"), Success);
        // Player 2 sits at x 10 (10 × index 1 in StandInGame), so after either teleport player 1's
        // x is 10.
        Assert.Equal(Avatar(2).transform.position.x, Avatar(1).transform.position.x);

        AssertAnswer(plugin.Run("randomPlayer_teleport"), Success);
        Assert.Equal(10f, Avatar(1).transform.position.x);
    }

    [Fact]
    public void TeleportToExtractionMovesThePlayerAboveTheExtractionPoint()
    {
        AssertAnswer(plugin.Run("player_teleport_extraction"), Success);
        Assert.Equal(20f, Avatar(1).transform.position.x);
        // The extraction point is at (20, 0, 0), and the player lands 5 above it.
        Assert.Equal(5f, Avatar(1).transform.position.y);
    }

    [Fact]
    public void PraiseMakesThePlayerSpeakWithLoveEyes()
    {
        JObject answer = RunTimed("praise_crowd_control", 3000);

        Assert.Contains("CROWD CONTROL", ChatManager.instance.chat);
        Assert.Equal(PlayerHealth.EyeOverrideState.Love, Avatar(1).GetComponent<PlayerHealth>().eyes);
        AssertAnswer(plugin.Run("killplayer"), Retry);
        AwaitFinished(answer);
    }

    [Fact]
    public void KillKillsTheLocalPlayerOnce()
    {
        JObject answer = RunTimed("killplayer", 4000);

        Assert.False(Avatar(1).isActiveAndEnabled);
        AssertAnswer(plugin.Run("killplayer"), Failure, "Cannot Kill Player when they are already dead.");
        AwaitFinished(answer);
    }

    [Fact]
    public void DestroyRandomItemBreaksAValuableNearThePlayer()
    {
        // The scene vase at x 2 is the only active valuable; once it is gone, the second request
        // finds nothing and fails.
        AssertAnswer(plugin.Run("destroy_random_item"), Success);
        Assert.Null(Spawned("Valuable Vase"));

        AssertAnswer(plugin.Run("destroy_random_item"), Failure);
    }

    [Fact]
    public void CloseAllDoorsClosesOpenDoorsOnly()
    {
        // Single also asserts that exactly one hinge exists, inactive ones included, before the
        // extra one below is made.
        PhysGrabHinge hinge = Resources.FindObjectsOfTypeAll<PhysGrabHinge>().Single();
        AssertAnswer(plugin.Run("closeAllDoors"), Success);
        Assert.True(Plugin.Field<bool>(hinge, "closed"));

        // An open door that is not in the scene, as a prefab is
        GameObject prefab = new GameObject("Manor Door");
        prefab.SetActive(false);
        // This hinge's own object is active but its parent is not, so activeInHierarchy is false
        // and the hinge is left open.
        PhysGrabHinge prefabHinge = new GameObject("Hinge").AddComponent<PhysGrabHinge>();
        prefabHinge.transform.parent = prefab.transform;
        AssertAnswer(plugin.Run("closeAllDoors"), Failure);
        Assert.False(Plugin.Field<bool>(prefabHinge, "closed"));
        Object.Destroy(prefabHinge);
        Object.Destroy(prefab);
    }

    [Fact]
    public void LootGoalRisesAndFallsByATenth()
    {
        ExtractionPoint point = Object.FindObjectOfType<ExtractionPoint>();
        AssertAnswer(plugin.Run("increase_loot_goal"), Success);
        Assert.Equal(1100, point.haulGoal);

        AssertAnswer(plugin.Run("decrease_loot_goal"), Success);
        // 1000 plus a tenth is 1100; a tenth of 1100 is 110, so the decrease gives 990, not 1000
        // again.
        Assert.Equal(990, point.haulGoal);
        AssertBanner("CC Haul Goal Decreased!");
    }

    [Fact]
    public void UpgradeRaisesThePlayersStatByOne()
    {
        PunManager punManager = Object.FindObjectOfType<PunManager>();
        AssertAnswer(plugin.Run("playerupgrade_grabstrength"), Success);
        // The key is the player's steamID followed by the stat: 7656119800000000 with actor number
        // 1 appended gives 76561198000000001.
        Assert.Equal(1, punManager.upgrades["76561198000000001 grabstrength"]);

        AssertAnswer(plugin.Run("randomPlayerupgrade_tumble"), Success);
        // Summing every tumble entry gives 1 whichever player the random upgrade picked.
        Assert.Equal(1, punManager.upgrades.Where(u => u.Key.EndsWith(" tumble")).Sum(u => u.Value));
    }

    [Fact]
    public void PitchChangesTheVoiceThroughTheHost()
    {
        JObject answer = RunTimed("playerPitch_low", 1000);

        Plugin.Eventually(() => Plugin.Field<PlayerVoiceChat>(Avatar(1), "voiceChat").pitch == 0.65f);
        // While one pitch effect runs, another pitch request is refused, even an opposite one.
        AssertAnswer(plugin.Run("playerPitch_high", 1000), Failure, "Cannot change pitch while it is already active.");
        AwaitFinished(answer);
    }

    [Fact]
    public void SpawnEnemyNeedsANameAndSpawnsItAtThePlayer()
    {
        AssertAnswer(plugin.Run("spawnenemy"), Failure, "Invalid enemy name");

        // The code name SlowWalker leads to the prefab "Enemy - Slow Walker" from the enemy list,
        // while the banner shows "Trudge".
        AssertAnswer(plugin.Run("spawnEnemy_SlowWalker"), Success);
        Assert.NotNull(Spawned("Enemy - Slow Walker"));
        AssertBanner("CC Spawned Trudge");
    }

    [Fact]
    public void SpawnCustomPlacesTheModsOwnItem()
    {
        AssertAnswer(plugin.Run("spawncustom_Milk"), Success);
        // Instantiate names copies with "(Clone)", and the ValuableObject check shows that the
        // copy carries the valuable component as well as the name.
        Plugin.Eventually(() => Spawned("Milk(Clone)")?.GetComponent<ValuableObject>() != null);

        AssertAnswer(plugin.Run("randomSpawncustom_Eggs"), Success);
        Plugin.Eventually(() => Spawned("Eggs(Clone)") != null);
    }

    [Fact]
    public void SpawnCollectableFindsTheNamedItemAndSwitchesOnActivatedOnes()
    {
        // The code drops the spaces of "Valuable Arctic 3D Printer", yet the clone is found under
        // the spaced name plus "(Clone)".
        AssertAnswer(plugin.Run("spawncollectable_ValuableArctic3DPrinter"), Success);
        Assert.NotNull(Spawned("Valuable Arctic 3D Printer(Clone)"));

        AssertAnswer(plugin.Run("spawnActivatedItem_ItemRubberDuck"), Success);
        Assert.True(Spawned("Item Rubber Duck(Clone)").GetComponent<ItemToggle>().toggleState);
        AssertBanner("CC Spawned ItemRubberDuck");
    }
}
