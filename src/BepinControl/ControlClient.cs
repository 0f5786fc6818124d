/*
 * Connects over TCP to a local service on a fixed loopback port, turns each incoming request into
 * a game effect through a table keyed by effect code, and answers every request with a response
 * over one shared static socket. NetworkLoop opens a new socket for each attempt and runs
 * ClientLoop for the life of the connection. ClientLoop reads requests and enqueues the
 * non-keepalive ones under a lock on the queue, while RequestLoop on another thread dequeues them,
 * checks IsReady and invokes the matching table entry. IsReady gates every request, reports the
 * version to the host when the level changes, and calls updateEffects, which shows or hides groups
 * of codes by player count. A 200 ms timer started by ClientLoop calls timeUpdate to advance or
 * hold timed effects, and Stop clears Running, the flag all three loops test.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Net;
using System.Threading;

using System.Linq;
using System.Globalization;
using System.Collections;
using System.Reflection;
using BepinControl.Effects;
using Newtonsoft.Json.Bson;
using Photon.Realtime;
using System.Reflection.Emit;

namespace BepinControl
{
    /*
     * Implements client networking for Crowd Control
     * Interfaces between the network and the Game itself
     */
    public class ControlClient
    {
        /// <summary>
        /// Loopback address joined with CV_PORT into Endpoint in the constructor; Endpoint is never
        /// rebuilt afterwards, so these two values reach the connection only through that one
        /// object.
        /// </summary>
        public static readonly string CV_HOST = "127.0.0.1";
        public static readonly int CV_PORT = 51337;

        // Whether or not we're connected to the crowd control server
        public static bool connected = false;

        public static bool setName = false;
        public static bool resetName = false;

        /// <summary>
        /// True by default, which silences the "All checks passed" log in IsReady; that check runs
        /// every 200 ms from the timer and again for each request, so setting this false logs on
        /// every ready pass.
        /// </summary>
        public static bool disableLogging = true;

        /// <summary>
        /// String form of the level IsReady saw last. It starts empty, so the first IsReady that
        /// gets past the RunManager check sees a change and, while the mod is not yet activated,
        /// sends the connect message to the host; each later call overwrites it.
        /// </summary>
        public static string currentLevel = "";
        /// <summary>
        /// Player count for which visibility was last sent. ClientLoop resets it to 0 on each
        /// connection, so the first updateEffects after connecting finds a difference whenever the
        /// player list is not empty and sends the player-count visibility set.
        /// </summary>
        public static int playerCount = 0;

        /// <summary>
        /// Set by updateEffects and cleared by ClientLoop at the start of each connection, so the
        /// server gets the visibility set once per connection even when the player count never
        /// changes.
        /// </summary>
        public static bool updatedEffects = false;
        /// <summary>
        /// Guards the custom-item block in updateEffects so the spawncustom_ codes are shown or
        /// hidden once per connection; that block is not sent again if the custom prefabs finish
        /// initializing later in the same connection.
        /// </summary>
        public static bool customPrefabsEffectsUpdate = false;

        /// <summary>
        /// Set by timeUpdate on each not-ready tick, so the first ready tick afterwards calls
        /// TimedThread.unPause before ticking.
        /// </summary>
        bool paused = false;

        public bool questMessage = false;

        // Lookup for delegate functions
        private Dictionary<string, CrowdDelegate> Delegate { get; set; }
        // Local storage for endpoint, requests and running status
        private IPEndPoint Endpoint { get; set; }
        /// <summary>
        /// Filled by ClientLoop on the network thread and drained by RequestLoop on the consumer
        /// thread; each access in this class locks on the queue object itself, and any new access
        /// has to take the same lock to keep Count, Enqueue and Dequeue from overlapping.
        /// </summary>
        private Queue<CrowdRequest> Requests { get; set; }
        /// <summary>
        /// Set true by the constructor and cleared only by Stop; NetworkLoop, ClientLoop and
        /// RequestLoop read it at the top of each pass, so none of them leaves in the middle of a
        /// pass.
        /// </summary>
        private bool Running { get; set; }

        /// <summary>
        /// Recomputed by timeUpdate on every tick from IsReady; within this class only timeUpdate
        /// reads it.
        /// </summary>
        public bool inGame = true;

        // Socket that our client will use to communicate through
        public static Socket Socket { get; set; }

        /// <summary>
        /// Fixes the endpoint, creates the request queue, marks the client running and builds the
        /// code-to-effect table; the socket itself is opened later by NetworkLoop. Because Socket
        /// is static, constructing another ControlClient sets the shared socket back to null for
        /// every instance.
        /// </summary>
        public ControlClient()
        {
            // Performed once during creation to initialize

            // Store a host+port and setup a message queue to store requests
            // Requests come from the network thread and are consumed by the main thread
            Endpoint = new IPEndPoint(IPAddress.Parse(CV_HOST), CV_PORT);
            Requests = new Queue<CrowdRequest>();
            Running = true;
            Socket = null;

            // Setup lookup to handle crowd requests
            Delegate = new Dictionary<string, CrowdDelegate>
        {
            { "player_invincible", (ControlClient client, CrowdRequest req) =>
                {
                    // Each entry builds a new effect object for the one request it is given and
                    // returns that object's Execute result. RequestLoop sends the result and turns
                    // a null result into a failure. A code missing from this table makes the
                    // indexer throw KeyNotFoundException, which RequestLoop also answers with a
                    // failure. Keys use the default string comparer, which is ordinal and
                    // case-sensitive, so "Player_invincible" would not match this entry.
                    return new PlayerInvincibleEffect(client, req).Execute();
                }
            },
            { "player_infinitestam", (ControlClient client, CrowdRequest req) =>
                {
                    return new PlayerInfiniteStaminaEffect(client, req).Execute();
                }
            },
            { "player_antigravity", (client, req) =>
                {
                    return new PlayerAntiGravityEffect(client,req).Execute();
                }
            },
            { "player_disablecrouch", (client, req) =>
                {
                    return new PlayerDisableCrouchEffect(client, req).Execute();
                }
            },
            { "player_disableinput", (client, req) =>
                {
                    return new PlayerDisableInputEffect(client, req).Execute();
                }
            },
            { "player_feather", (client, req) =>
                {
                    return new PlayerFeatherEffect(client, req).Execute();
                }
            },
            { "player_fast", (client, req) =>
                {
                    return new PlayerSpeedEffect(client, req).Execute();
                }
            },
            {
                "player_slow", (client, req) =>
                {
                    return new PlayerSpeedSlowEffect(client, req).Execute();
                }
            },
            {
                "player_drain_energy", (client, req) =>
                {
                    return new PlayerDrainEnergyEffect(client, req).Execute();
                }
            },
            {
                "player_refill_energy", (client, req) =>
                {
                    return new PlayerRefillEnergyEffect(client, req).Execute();
                }
            },
            { "randomPlayer_heal", (client, req) =>
                {
                    return new PlayerHealEffect(client, req).Execute();
                }
            },
            { "randomPlayer_hurt", (client, req) =>
                {
                    return new PlayerHurtEffect(client, req).Execute();
                }
            },
            { "randomPlayer_revive", (client, req) =>
                {
                    return new PlayerReviveEffect(client, req).Execute();
                }
            },
            { "randomSpawnActivatedItem_ItemRubberDuck", (client, req) =>
                {
                    // The randomSpawnActivatedItem_ codes share SpawnCollectableEffect with the
                    // spawncollectable_ and spawnActivatedItem_ entries; the table passes only the
                    // client and the request, so whatever tells these codes apart comes from the
                    // request. All three random forms are in singlePlayerExcluded and are hidden
                    // when exactly one player is present.
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            { "randomSpawnActivatedItem_ValuableWizardDumgolfsStaff", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            { "randomSpawnActivatedItem_ValuableBottle", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            }, 
            { "randomSpawncustom_Bread", (client, req) =>
                {
                    // The randomSpawncustom_ codes belong to the list updateEffects hides for a
                    // single player, while their spawncustom_ counterparts further down are shown
                    // or hidden by whether the custom prefabs are initialized.
                    return new SpawnCustomItemEffect(client, req).Execute();
                }
            },
            { "randomSpawncustom_Milk", (client, req) =>
                {
                    return new SpawnCustomItemEffect(client, req).Execute();
                }
            },
            { "randomSpawncustom_Eggs", (client, req) =>
                {
                    return new SpawnCustomItemEffect(client, req).Execute();
                }
            },
            { "randomPlayerupgrade_energy", (client, req) =>
                {
                    // Nine randomPlayerupgrade_ codes map to UpgradePlayerEffect, as do the nine
                    // playerupgrade_ codes below. A new random variant shows and hides with the
                    // others only if it is also listed in singlePlayerExcluded in updateEffects.
                    return new UpgradePlayerEffect(client, req).Execute();
                }
            },
            { "randomPlayerupgrade_health", (client, req) => 
                {
                    return new UpgradePlayerEffect(client, req).Execute();
                }
            },
            { "randomPlayerupgrade_map", (client, req) =>
                {
                    return new UpgradePlayerEffect(client, req).Execute();
                }
            },
            { "randomPlayerupgrade_jump", (client, req) =>
                {
                    return new UpgradePlayerEffect(client, req).Execute();
                }
            },
            { "randomPlayerupgrade_grabrange", (client, req) =>
                {
                    return new UpgradePlayerEffect(client, req).Execute();
                }
            },
            { "randomPlayerupgrade_grabstrength", (client, req) => 
                {
                    return new UpgradePlayerEffect(client, req).Execute();
                }
            },
            {
                "randomPlayerupgrade_sprint", (client, req) =>
                {
                    return new UpgradePlayerEffect(client, req).Execute();
                }
            },
            { "randomPlayerupgrade_throw", (client, req) =>
                {
                    return new UpgradePlayerEffect(client, req).Execute();
                }
            },
            { "randomPlayerupgrade_tumble", (client, req) =>
                {
                    return new UpgradePlayerEffect(client, req).Execute();
                }
            },
            {
                "randomPlayer_teleport", (client, req) =>
                {
                    // Both teleport kinds exist in a randomPlayer_ form and a player_ form.
                    // randomPlayer_teleport, randomPlayer_teleport_extraction and player_teleport
                    // are in singlePlayerExcluded, but player_teleport_extraction is not, so
                    // updateEffects never hides it.
                    return new PlayerTeleportEffect(client, req).Execute();
                }
            },
            {
                "randomPlayer_teleport_extraction", (client, req) =>
                {
                    return new PlayerTeleportToExtractionEffect(client, req).Execute();
                }
            },
            { "player_heal", (client, req) =>
                {
                    // player_heal, player_hurt and player_revive reuse the effect classes of their
                    // randomPlayer_ counterparts; only the randomPlayer_ forms are hidden for a
                    // single player.
                    return new PlayerHealEffect(client, req).Execute();
                }
            },
            { "player_hurt", (client, req) =>
                {
                    return new PlayerHurtEffect(client, req).Execute();
                }
            },
            { "player_revive", (client, req) =>
                {
                    return new PlayerReviveEffect(client, req).Execute();
                }
            },
            {
                "praise_crowd_control", (client, req) =>
                {
                    return new PraiseCrowdControlEffect(client, req).Execute();
                }
            },
            {
                "player_teleport", (client, req) =>
                {
                    return new PlayerTeleportEffect(client, req).Execute();
                }
            },
            {
                "player_teleport_extraction", (client, req) =>
                {
                    return new PlayerTeleportToExtractionEffect(client, req).Execute();
                }
            },
            {
                "destroy_random_item", (client, req) =>
                {
                     return new DamageRandomValuableEffect(client, req).Execute();
                }
            },
            {
                "playerPitch_high", (client, req) =>
                {
                    // playerPitch_high and playerPitch_low share PlayerVoiceOverrideEffect;
                    // updateEffects hides both whenever exactly one player is present and, with
                    // more players, shows them only once the custom prefabs are initialized.
                    return new PlayerVoiceOverrideEffect(client, req).Execute();
                }
            },
            {
                "playerPitch_low", (client, req) =>
                {
                    return new PlayerVoiceOverrideEffect(client, req).Execute();
                }
            },
            {
                "closeAllDoors", (client, req) =>
                {
                    return new CloseAllDoors(client, req).Execute();
                }
            },
            {
                "increase_loot_goal", (client, req) =>
                {
                    // increase_loot_goal and decrease_loot_goal are built with the same
                    // constructor arguments, so any difference between them comes from the
                    // request.
                    return new UpdateHaulGoalEffect(client, req).Execute();
                }
            },
            {
                "decrease_loot_goal", (client, req) =>
                {
                    return new UpdateHaulGoalEffect(client, req).Execute();
                }
            },
            {
                "playerupgrade_energy", (client, req) =>
                {
                    // None of the playerupgrade_ codes appear in updateEffects, so this class
                    // never changes their visibility.
                    return new UpgradePlayerEffect(client, req).Execute();
                }
            },
            { "playerupgrade_health", (client, req) =>
                {
                    return new UpgradePlayerEffect(client, req).Execute();
                }
            },
            { "playerupgrade_map", (client, req) =>
                {
                    return new UpgradePlayerEffect(client, req).Execute();
                }
             },
            { "playerupgrade_jump", (client, req) =>
                {
                    return new UpgradePlayerEffect(client, req).Execute();
                }
            },
            { "playerupgrade_grabrange", (client, req) =>
                {
                    return new UpgradePlayerEffect(client, req).Execute();
                }
            },
            { "playerupgrade_grabstrength", (client, req) =>
                {
                    return new UpgradePlayerEffect(client, req).Execute();
                }
            },
            {
                "playerupgrade_sprint", (client, req) =>
                {
                    return new UpgradePlayerEffect(client, req).Execute();
                }
            },
            { "playerupgrade_throw", (client, req) =>
                {
                    return new UpgradePlayerEffect(client, req).Execute();
                }
            },
            { "playerupgrade_tumble", (client, req) =>
                {
                    return new UpgradePlayerEffect(client, req).Execute();
                }
            },
            {
                "killplayer", (client, req) =>
                {
                     return new PlayerKillEffect(client, req).Execute();
                }
            },
            {
                "spawnenemy", (client, req) =>
                {
                    // A generic spawnenemy code sits beside the named spawnEnemy_ and
                    // spawnEnemyRandom_ codes; all of them go to SpawnEnemyEffect with only the
                    // client and request, so the enemy chosen depends on the request.
                    return new SpawnEnemyEffect(client, req).Execute();
                }
            },
            {
                "spawncustom_Bread", (client, req) =>
                {
                    // The three spawncustom_ codes are the customItemPrefabEffects list in
                    // updateEffects: shown once per connection if
                    // CrowdControlMod.customPrefabsInitialized was true at that moment, hidden
                    // otherwise.
                    return new SpawnCustomItemEffect(client, req).Execute();
                }
            },
            {
                "spawncustom_Milk", (client, req) =>
                {
                    return new SpawnCustomItemEffect(client, req).Execute();
                }
            },
            {
                "spawncustom_Eggs", (client, req) =>
                {
                    return new SpawnCustomItemEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ItemCartMedium", (client, req) =>
                {
                    // Every spawncollectable_ code maps to SpawnCollectableEffect, so adding a
                    // spawnable item or valuable takes only a new key with the same body. Each key
                    // has to be unique, since the collection initializer calls Add and a duplicate
                    // throws ArgumentException when the constructor runs, before any connection is
                    // made.
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ItemCartSmall", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ItemDroneBattery", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ItemDroneFeather", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ItemDroneIndestructible", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ItemDroneTorque", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ItemDroneZeroGravity", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ItemExtractionTracker", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ItemGrenadeDuctTaped", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ItemGrenadeExplosive", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ItemGrenadeHuman", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ItemGrenadeShockwave", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ItemGrenadeStun", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ItemGunHandgun", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ItemGunShotgun", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ItemGunTranq", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ItemHealthPackLarge", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ItemHealthPackMedium", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ItemHealthPackSmall", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ItemMeleeBaseballBat", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ItemMeleeFryingPan", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ItemMeleeInflatableHammer", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ItemMeleeSledgeHammer", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ItemMeleeSword", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ItemMineExplosive", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ItemMineShockwave", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ItemMineStun", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ItemOrbZeroGravity", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ItemPowerCrystal", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ItemRubberDuck", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ItemUpgradeMapPlayerCount", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ItemUpgradePlayerEnergy", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ItemUpgradePlayerExtraJump", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ItemUpgradePlayerGrabRange", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ItemUpgradePlayerGrabStrength", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ItemUpgradePlayerGrabThrow", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ItemUpgradePlayerHealth", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ItemUpgradePlayerSprintSpeed", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ItemUpgradePlayerTumbleLaunch", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ItemValuableTracker", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ValuableDiamond", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ValuableEmeraldBracelet", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ValuableGoblet", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ValuableOcarina", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ValuablePocketWatch", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ValuableUraniumMug", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ValuableArcticBonsai", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ValuableArcticHDD", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ValuableChompBook", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ValuableCrown", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ValuableDoll", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ValuableFrog", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ValuableGemBox", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ValuableGlobe", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ValuableLovePotion", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ValuableMoney", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ValuableMusicBox", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ValuableToyMonkey", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ValuableUraniumPlate", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ValuableVaseSmall", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ValuableArctic3DPrinter", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ValuableArcticLaptop", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ValuableArcticPropaneTank", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ValuableArcticSampleSixPack", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ValuableArcticSample", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ValuableBottle", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ValuableClown", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ValuableComputer", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ValuableFan", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ValuableGramophone", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ValuableMarbleTable", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ValuableRadio", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ValuableShipInBottle", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ValuableTrophy", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ValuableVase", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ValuableWizardGoblinHead", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ValuableWizardPowerCrystal", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ValuableWizardTimeGlass", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ValuableArcticBarrel", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ValuableArcticBigSample", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ValuableArcticCreatureLeg", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ValuableArcticFlamethrower", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ValuableArcticGuitar", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ValuableArcticSampleCooler", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ValuableDiamondDisplay", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ValuableIceSaw", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ValuableScreamDoll", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ValuableTelevision", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ValuableVaseBig", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ValuableWizardCubeOfKnowledge", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ValuableWizardMasterPotion", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ValuableAnimalCrate", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ValuableArcticIceBlock", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ValuableDinosaur", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ValuablePiano", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ValuableWizardGriffinStatue", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ValuableArcticScienceStation", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ValuableHarp", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ValuablePainting", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ValuableWizardDumgolfsStaff", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ValuableWizardSword", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ValuableArcticServerRack", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ValuableGoldenStatue", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ValuableGrandfatherClock", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawncollectable_ValuableWizardBroom", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawnActivatedItem_ItemRubberDuck", (client, req) =>
                {
                    // The spawnActivatedItem_ codes repeat three items that also have
                    // spawncollectable_ keys; unlike their randomSpawnActivatedItem_ forms,
                    // updateEffects never hides them.
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawnActivatedItem_ValuableWizardDumgolfsStaff", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawnActivatedItem_ValuableBottle", (client, req) =>
                {
                    return new SpawnCollectableEffect(client, req).Execute();
                }
            },
            {
                "spawnEnemy_Robe", (client, req) =>
                {
                    // Each named enemy code goes to SpawnEnemyEffect; no spawnEnemy_ or
                    // spawnEnemyRandom_ code appears in updateEffects, so their visibility is left
                    // as the server has it.
                    return new SpawnEnemyEffect(client, req).Execute();
                }
            },
            {
                "spawnEnemy_Duck", (client, req) =>
                {
                    return new SpawnEnemyEffect(client, req).Execute();
                }
            },
            {
                "spawnEnemy_Head", (client, req) =>
                {
                    return new SpawnEnemyEffect(client, req).Execute();
                }
            },
            {
                "spawnEnemy_Runner", (client, req) =>
                {
                    return new SpawnEnemyEffect(client, req).Execute();
                }
            },
            {
                "spawnEnemy_Animal", (client, req) =>
                {
                    return new SpawnEnemyEffect(client, req).Execute();
                }
            },
            {
                "spawnEnemy_Floater", (client, req) =>
                {
                    return new SpawnEnemyEffect(client, req).Execute();
                }
            },
            {
                "spawnEnemy_Tumbler", (client, req) =>
                {
                    return new SpawnEnemyEffect(client, req).Execute();
                }
            },
            {
                "spawnEnemy_Bowtie", (client, req) =>
                {
                    return new SpawnEnemyEffect(client, req).Execute();
                }
            },
            {
                "spawnEnemy_Hunter", (client, req) =>
                {
                    return new SpawnEnemyEffect(client, req).Execute();
                }
            },
            {
                "spawnEnemy_Beamer", (client, req) =>
                {
                    return new SpawnEnemyEffect(client, req).Execute();
                }
            },
            {
                "spawnEnemy_Upscream", (client, req) =>
                {
                    return new SpawnEnemyEffect(client, req).Execute();
                }
            },
            {
                "spawnEnemy_SlowMouth", (client, req) =>
                {
                    return new SpawnEnemyEffect(client, req).Execute();
                }
            },
            {
                "spawnEnemy_ValuableThrower", (client, req) =>
                {
                    return new SpawnEnemyEffect(client, req).Execute();
                }
            },
            {
                "spawnEnemy_ThinMan", (client, req) =>
                {
                    return new SpawnEnemyEffect(client, req).Execute();
                }
            },
            {
                "spawnEnemy_SlowWalker", (client, req) =>
                {
                    return new SpawnEnemyEffect(client, req).Execute();
                }
            },
            {
                "spawnEnemy_Banger", (client, req) =>
                {
                    return new SpawnEnemyEffect(client, req).Execute();
                }
            },
            {
                "spawnEnemy_Gnome", (client, req) =>
                {
                    return new SpawnEnemyEffect(client, req).Execute();
                }
            },
            {
                "spawnEnemy_Peeper", (client, req) =>
                {
                    return new SpawnEnemyEffect(client, req).Execute();
                }
            },
            {
                "spawnEnemy_Hidden", (client, req) =>
                {
                    return new SpawnEnemyEffect(client, req).Execute();
                }
            },
            {
                "spawnEnemy_Tick", (client, req) =>
                {
                    return new SpawnEnemyEffect(client, req).Execute();
                }
            },
            {
                "spawnEnemy_Elsa", (client, req) =>
                {
                    return new SpawnEnemyEffect(client, req).Execute();
                }
            },
            {
                "spawnEnemy_BombThrower", (client, req) =>
                {
                    return new SpawnEnemyEffect(client, req).Execute();
                }
            },
            {
                "spawnEnemy_Birthdayboy", (client, req) =>
                {
                    return new SpawnEnemyEffect(client, req).Execute();
                }
            },
            {
                "spawnEnemy_HeadGrabber", (client, req) =>
                {
                    return new SpawnEnemyEffect(client, req).Execute();
                }
            },
            {
                "spawnEnemy_HeartHugger", (client, req) =>
                {
                    return new SpawnEnemyEffect(client, req).Execute();
                }
            },
            {
                "spawnEnemy_Oogly", (client, req) =>
                {
                    return new SpawnEnemyEffect(client, req).Execute();
                }
            },
            {
                "spawnEnemy_Tricycle", (client, req) =>
                {
                    return new SpawnEnemyEffect(client, req).Execute();
                }
            },
            {
                "spawnEnemy_Spinny", (client, req) =>
                {
                    return new SpawnEnemyEffect(client, req).Execute();
                }
            },
            {
                "spawnEnemy_Shadow", (client, req) =>
                {
                    return new SpawnEnemyEffect(client, req).Execute();
                }
            },
            {
                "spawnEnemyRandom_Robe", (client, req) =>
                {
                    // The spawnEnemyRandom_ group keeps its own list of enemies; a
                    // spawnEnemyRandom_ code without a key here reaches RequestLoop's catch and is
                    // answered with the failure text "Request error for '<code>'".
                    return new SpawnEnemyEffect(client, req).Execute();
                }
            },
            {
                "spawnEnemyRandom_Duck", (client, req) =>
                {
                    return new SpawnEnemyEffect(client, req).Execute();
                }
            },
            {
                "spawnEnemyRandom_Head", (client, req) =>
                {
                    return new SpawnEnemyEffect(client, req).Execute();
                }
            },
            {
                "spawnEnemyRandom_Runner", (client, req) =>
                {
                    return new SpawnEnemyEffect(client, req).Execute();
                }
            },
            {
                "spawnEnemyRandom_Animal", (client, req) =>
                {
                    return new SpawnEnemyEffect(client, req).Execute();
                }
            },
            {
                "spawnEnemyRandom_Floater", (client, req) =>
                {
                    return new SpawnEnemyEffect(client, req).Execute();
                }
            },
            {
                "spawnEnemyRandom_Tumbler", (client, req) =>
                {
                    return new SpawnEnemyEffect(client, req).Execute();
                }
            },
            {
                "spawnEnemyRandom_Bowtie", (client, req) =>
                {
                    return new SpawnEnemyEffect(client, req).Execute();
                }
            },
            {
                "spawnEnemyRandom_Hunter", (client, req) =>
                {
                    return new SpawnEnemyEffect(client, req).Execute();
                }
            },
            {
                "spawnEnemyRandom_Beamer", (client, req) =>
                {
                    return new SpawnEnemyEffect(client, req).Execute();
                }
            },
            {
                "spawnEnemyRandom_Upscream", (client, req) =>
                {
                    return new SpawnEnemyEffect(client, req).Execute();
                }
            },
            {
                "spawnEnemyRandom_SlowMouth", (client, req) =>
                {
                    return new SpawnEnemyEffect(client, req).Execute();
                }
            },
            {
                "spawnEnemyRandom_ValuableThrower", (client, req) =>
                {
                    return new SpawnEnemyEffect(client, req).Execute();
                }
            },
            {
                "spawnEnemyRandom_ThinMan", (client, req) =>
                {
                    return new SpawnEnemyEffect(client, req).Execute();
                }
            },
            {
                "spawnEnemyRandom_SlowWalker", (client, req) =>
                {
                    return new SpawnEnemyEffect(client, req).Execute();
                }
            },
            {
                "spawnEnemyRandom_Banger", (client, req) =>
                {
                    return new SpawnEnemyEffect(client, req).Execute();
                }
            },
            {
                "spawnEnemyRandom_Gnome", (client, req) =>
                {
                    return new SpawnEnemyEffect(client, req).Execute();
                }
            },
            {
                "spawnEnemyRandom_Peeper", (client, req) =>
                {
                    return new SpawnEnemyEffect(client, req).Execute();
                }
            },
            {
                "spawnEnemyRandom_Hidden", (client, req) =>
                {
                    return new SpawnEnemyEffect(client, req).Execute();
                }
            }
        };
        }

        /// <summary>
        /// Builds a set of seven level references from RunManager.instance on each call and tests
        /// membership, so the result follows the manager's current fields. RunManager.instance is
        /// dereferenced here without a check, so callers test it first, as IsReady does.
        /// </summary>
        public static bool IsExcludedLevel(Level currentLevel)
        {
            return new HashSet<Level>{
                RunManager.instance.levelShop,
                RunManager.instance.levelLobby,
                RunManager.instance.levelArena,
                RunManager.instance.levelTutorial,
                RunManager.instance.levelLobbyMenu,
                RunManager.instance.levelMainMenu,
                RunManager.instance.levelRecording
            }.Contains(currentLevel);
        }

        /// <summary>
        /// Sends visibility updates for code groups and records what it sent in updatedEffects,
        /// customPrefabsEffectsUpdate and playerCount. The custom-prefab block runs once per
        /// connection; the player-count block runs only when the count differs from playerCount.
        /// Example: connecting with three players resets playerCount to 0, so the first call sees 0
        /// against 3, stores 3 and shows the 21 singlePlayerExcluded codes, plus the two pitch
        /// codes if prefabs are initialized. If one player then remains, the next call hides all
        /// 23. Any count other than 1, including 0, takes the show branch.
        /// </summary>
        public static void updateEffects()
        {
            // Set before any send, so IsReady stops calling this method on every tick; after this
            // only a player-count change brings it back within the same connection.
            updatedEffects = true;

            // Twenty-one codes, shown whenever the player count is anything but one and hidden
            // when it is exactly one.
            string[] singlePlayerExcluded = {
                "randomPlayer_heal",
                "randomPlayer_hurt",
                "randomPlayer_revive",
                "randomPlayerupgrade_energy",
                "randomPlayerupgrade_health",
                "randomPlayerupgrade_map",
                "randomPlayerupgrade_jump",
                "randomPlayerupgrade_grabrange",
                "randomPlayerupgrade_grabstrength",
                "randomPlayerupgrade_sprint",
                "randomPlayerupgrade_throw",
                "randomPlayerupgrade_tumble",
                "randomSpawnActivatedItem_ItemRubberDuck",
                "randomSpawnActivatedItem_ValuableBottle",
                "randomSpawnActivatedItem_ValuableWizardDumgolfsStaff",
                "randomSpawncustom_Bread",
                "randomSpawncustom_Milk",
                "randomSpawncustom_Eggs",
                "player_teleport",
                "randomPlayer_teleport",
                "randomPlayer_teleport_extraction"
                };

            string[] customItemPrefabEffects =
            {
                "spawncustom_Bread",
                "spawncustom_Milk",
                "spawncustom_Eggs"
            };

            // Hidden together with singlePlayerExcluded when exactly one player is present; with
            // more players they join the shown set only if the custom prefabs are initialized.
            string[] singlePlayerOnly = { "playerPitch_high", "playerPitch_low" };

            if (!customPrefabsEffectsUpdate) {
                if (CrowdControlMod.customPrefabsInitialized)
                {
                    ShowEffect(customItemPrefabEffects);
                }
                else
                {
                    HideEffect(customItemPrefabEffects);
                }
                // Set after the send, so this block is skipped for the rest of the connection
                // regardless of later changes to customPrefabsInitialized.
                customPrefabsEffectsUpdate = true;
            }

            // An unchanged count sends nothing; the new count is stored before the send, so the
            // next call compares against it.
            if (playerCount != GameDirector.instance.PlayerList.Count)
            {
                playerCount = GameDirector.instance.PlayerList.Count;
                if (GameDirector.instance.PlayerList.Count == 1)
                {
                    List<string> singlePlayerIncludedEffects = new List<string>(singlePlayerExcluded);
                    singlePlayerIncludedEffects.AddRange(singlePlayerOnly);
                    HideEffect(singlePlayerIncludedEffects.ToArray());
                } else
                {
                    List<string> multiPlayerIncludedEffects = new List<string>(singlePlayerExcluded);
                    if (CrowdControlMod.customPrefabsInitialized)
                    {
                        multiPlayerIncludedEffects.AddRange(singlePlayerOnly);
                    }
                    ShowEffect(multiPlayerIncludedEffects.ToArray());
                }
            }
        }

        /// <summary>
        /// Returns (true, "") only after every check passes, in order; otherwise it returns false
        /// with a reason. RequestLoop answers an empty reason with a retry status and any other
        /// reason, null included, with a failure, so returning "" asks the server to try again
        /// later while any other text ends the request. Each call also has side effects: it may
        /// send the connect message to the host, it updates currentLevel, and it may call
        /// updateEffects. It runs every 200 ms on the timer thread and again for each request on
        /// the consumer thread.
        /// </summary>
        public static (bool, string) IsReady()
        {
            if (!CrowdControlMod.CrowdControlConfig.ccEnabled.Value)
            {
                // Checked first, so with the mod disabled requests fail before any game object is
                // touched.
                return (false, "Crowd Control not enabled in Mods menu.");
            }

            if (!RunManager.instance)
            {
                // Returns before RunManager.instance is used; every later step reads it.
                return (false, "Game is not ready.");
            }

            // Sends the version to the host when the level string differs from the one seen on the
            // last call and the mod is not yet activated. It comes before the excluded-level
            // check, so it also fires on entering the lobby or shop, and because currentLevel is
            // updated right after, it fires at most once per change seen.
            if (!currentLevel.Equals(RunManager.instance.levelCurrent.ToString()) && !CrowdControlMod.modActivated)
            {
                RPCCommands.MessageHandler.SendMessageToHost("CC_CONNECT", 0, Photon.Pun.PhotonNetwork.LocalPlayer.ActorNumber, 0, new Dictionary<string, object>()
                {
                    { "version", CrowdControlMod.modVersion }
                });
            }

            // Updated on every call that gets this far, whether or not the level is excluded, so
            // the connect message follows level changes rather than readiness.
            currentLevel = RunManager.instance.levelCurrent.ToString();

            if (IsExcludedLevel(RunManager.instance.levelCurrent))
            {
                // A non-empty reason, so requests sent in the shop, lobby, arena, tutorial, menus
                // or recording level end with a failure instead of a retry.
                return (false, "Not in supported level.");
            }

            // Checked after the level test, so in an excluded level the level message is the one
            // reported.
            if (!GameManager.Multiplayer())
            {
                return (false, "Only available in Multiplayer.");
            }

            // Also a failure rather than a retry: the request ends until the host has activated
            // the mod.
            if (!CrowdControlMod.modActivated)
            {
                return (false, "Version does not match host.");
            }


            // Reads the private started field by reflection on each call; until it is true the
            // method returns an empty reason, which RequestLoop turns into a retry. If the field
            // is not found the reason is null, which is not "" and so counts as a failure. Reading
            // an instance field while TruckScreenText.instance is null makes GetValue throw, and
            // both callers catch that.
            TruckScreenText instance = TruckScreenText.instance;
            FieldInfo fieldInfo = typeof(TruckScreenText).GetField("started", BindingFlags.NonPublic | BindingFlags.Instance);
            if (fieldInfo == null) { return (false, null); }
            if (!(bool)fieldInfo.GetValue(instance))
            {
                return (false, "");
            }

            if (!disableLogging)
            {
                CrowdControlMod.mls.LogInfo("Success: All checks passed");
            }

            // Effect visibility is sent once all checks pass, then again only when the player
            // count changes, not on each tick.
            if (!updatedEffects || playerCount != GameDirector.instance.PlayerList.Count)
            {
                updateEffects();
            }

            return (true, "");
        }

        /// <summary>
        /// Sends one not-visible update naming all given codes on the shared static Socket; params
        /// lets callers pass an array, as updateEffects does, or list codes one by one. There is no
        /// try here, so anything Send throws reaches the caller.
        /// </summary>
        public static void HideEffect(params string[] codes)
        {
            EffectUpdateModern status = new EffectUpdateModern(
                EffectUpdateModern.Status.STATUS_NOTVISIBLE, 
                codes
                );
            status.Send(ControlClient.Socket);
        }

        /// <summary>
        /// Same pattern as HideEffect with the visible status; updateEffects uses only this pair.
        /// </summary>
        public static void ShowEffect(params string[] codes)
        {
            EffectUpdateModern status = new EffectUpdateModern(
                EffectUpdateModern.Status.STATUS_VISIBLE,
                codes
                );
            status.Send(ControlClient.Socket);
        }

        /// <summary>
        /// Same pattern with the not-selectable status, a separate setting from the visible and
        /// not-visible pair.
        /// </summary>
        public static void DisableEffect(params string[] codes)
        {
            EffectUpdateModern status = new EffectUpdateModern(
                EffectUpdateModern.Status.STATUS_NOTSELECTABLE,
                codes
                );
            status.Send(ControlClient.Socket);
        }

        /// <summary>
        /// Same pattern with the selectable status, the counterpart of DisableEffect.
        /// </summary>
        public static void EnableEffect(params string[] codes)
        {
            EffectUpdateModern status = new EffectUpdateModern(
                EffectUpdateModern.Status.STATUS_SELECTABLE,
                codes
                );
            status.Send(ControlClient.Socket);
        }

        /*
         * Main Client loop
         * Receives and stores requests in threadsafe queue
         */
        private void ClientLoop()
        {
            // Logs only while the mod is enabled, the same condition the loop below tests on every
            // pass.
            if(CrowdControlMod.CrowdControlConfig.ccEnabled.Value) { CrowdControlMod.mls.LogInfo("Connected to Crowd Control"); }
            // A new connection gets the effect visibility anew
            updatedEffects = customPrefabsEffectsUpdate = false;
            playerCount = 0;
            // Timer that drives the clock of timed effects
            // The timer starts now and fires every 200 ms until it is disposed in the finally
            // block; timeUpdate assumes this same 200 ms period.
            Timer timer = new Timer(timeUpdate, null, 0, 200);
            try
            {
                while (Running)
                {
                    // Turning the mod off ends the session: the return still runs the finally
                    // block, which clears connected and disposes the socket and timer, and
                    // NetworkLoop then sleeps and tries again while Running is true.
                    if (!CrowdControlMod.CrowdControlConfig.ccEnabled.Value)
                    {
                        return;
                    }
                    try
                    {
                        // stop when the socket is gone or disconnected
                        if (Socket == null || !Socket.Connected)
                        { 
                            // Breaking out lets the finally block dispose the socket and timer;
                            // NetworkLoop then closes the socket, sleeps and reconnects.
                            break; 
                        }

                        // Set on every pass that finds a live socket; the finally block and
                        // NetworkLoop clear it again.
                        connected = true;

                        CrowdControlMod.CrowdControlConfig.ccEnabled.Value = true;
                        // Try to recieve a request
                        CrowdRequest request = CrowdRequest.Recieve(this, Socket);

                        // discard empty requests
                        if (request == null)
                        {
                            continue;
                        }

                        // toss out keepalives
                        if (request.IsKeepAlive())
                        {
                            continue;
                        }

                        // Store it
                        lock (Requests)
                        { 
                            // Taken under the same lock as RequestLoop, so Enqueue never overlaps
                            // its Count check or Dequeue.
                            Requests.Enqueue(request); 
                        }
                    }
                    catch (ObjectDisposedException)
                    {
                        // Raised when the socket has been disposed, for example after RequestLoop
                        // closes it on a send error; the session ends and NetworkLoop reconnects.
                        break;
                    }
                    catch (SocketException)
                    {
                        break;
                    }
                    catch (ThreadAbortException)
                    {
                        // The runtime raises a ThreadAbortException again at the end of any catch
                        // block unless Thread.ResetAbort is called; resetting here lets the break
                        // and the finally block run as ordinary code.
                        Thread.ResetAbort();
                        break;
                    }
                    catch(Exception)
                    {
                    }
                }
            }
            catch(Exception e)
            {
                // Only exceptions thrown outside the inner try land here, such as one from reading
                // the config value; they are logged and the finally block still cleans up.
                CrowdControlMod.mls.LogInfo($"Critical Error: {e}");
            }
            finally
            {
                if (CrowdControlMod.CrowdControlConfig.ccEnabled.Value)
                {
                    CrowdControlMod.mls.LogInfo("Disconnected from Crowd Control.");
                }
                // Cleared before the socket is disposed, so connected is false as soon as the
                // session is over.
                connected = false;
                
                try
                {
                    if(Socket != null)
                    {
                        // Socket is the shared static property, so disposing it here also ends its
                        // use by RequestLoop; NetworkLoop's Close after ClientLoop returns acts on
                        // this same object.
                        Socket.Dispose();
                    }
                    // Disposing the timer stops timeUpdate callbacks for this session; the next
                    // connection starts a new timer.
                    timer.Dispose();
                }
                catch(Exception)
                {

                }
            }
        }

        /// <summary>
        /// Timer callback, run on a thread-pool thread every 200 ms while a session lasts. It hands
        /// TimedThread one 200 ms step per tick: while not ready it calls addTime(200) and sets
        /// paused; on the first ready tick after that it calls unPause and then tickTime(200);
        /// otherwise it only calls tickTime(200). Example: three not-ready ticks followed by a
        /// ready one call addTime(200) three times, 600 ms in all, then unPause and tickTime(200).
        /// </summary>
        public void timeUpdate(object state)
        {
            // Starts true on each tick and is cleared when IsReady fails or throws, so it reflects
            // only the current tick.
            inGame = true;

            bool ready;
            try
            {
                (ready, _) = IsReady();
            }
            catch (Exception)
            {
                // A game state that can't be read, or a send on a closed socket, counts as not
                // ready; the timer runs on
                ready = false;
            }
            if (!ready) { inGame = false; };

            if (!inGame)
            {
                TimedThread.addTime(200);
                paused = true;
                return;
            }
            else
            {
                // Only the first ready tick after a pause calls unPause, and that tick still calls
                // tickTime(200) before returning.
                if (paused) 
                {
                    paused = false;
                    TimedThread.unPause();
                    TimedThread.tickTime(200);
                    return;
                }
                TimedThread.tickTime(200);
            }
        }

        /// <summary>
        /// Returns the flag that only Stop clears; it stays true during reconnect waits and failed
        /// attempts, so it does not mean a connection is open, which is what connected tracks.
        /// </summary>
        public bool IsRunning()
        {
            // Used by host's main thread to check on client
            return Running;
        }

        /*
         * Main networking loop
         * Gets run until terminated via Stop()
         */
        public void NetworkLoop()
        {

            // Sets the invariant culture on this thread, so number and date formatting or parsing
            // done here does not follow the player's system locale, such as a comma used as the
            // decimal separator.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;

            // Each pass is one connection attempt, followed by a 10 s pause whether the attempt
            // succeeded or failed.
            while (Running)
            {
                if (CrowdControlMod.CrowdControlConfig.ccEnabled.Value) { CrowdControlMod.mls.LogInfo("Attempting to connect to Crowd Control"); }
                // Cleared before each attempt, so connected is true only while ClientLoop is
                // running with a live socket.
                connected = false;
                try
                {
                    // Start with a new socket each time we try to connect, due to .NET limitations on socket reuse
                    Socket = new Socket(Endpoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                    // TCP keepalive lets the operating system detect a peer that has gone silent;
                    // it is separate from the keepalive requests that ClientLoop drops.
                    Socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, optionValue: true);
                    // Waits at most 10000 ms for the asynchronous connect; a timeout or a refused
                    // connection both leave Connected false and take the failure branch. The new
                    // socket is stored in the static property before this, so ClientLoop and
                    // RequestLoop use it from here on.
                    if (Socket.BeginConnect(Endpoint, null, null).AsyncWaitHandle.WaitOne(10000, true) && Socket.Connected)
                    {
                        // ClientLoop blocks until the session ends, so this thread stays here for
                        // the whole connection.
                        ClientLoop();
                    }
                    else
                    {
                        CrowdControlMod.mls.LogInfo("Failed to connect to Crowd Control");
                        connected = false;
                    }
                    // Runs after both a finished session and a failed attempt, on the socket
                    // created for this pass.
                    Socket.Close();
                }
                catch (Exception e)
                {
                    // Only the exception's type name is logged, not its message or stack.
                    CrowdControlMod.mls.LogInfo($"{e.GetType().Name}");
                    CrowdControlMod.mls.LogInfo("Failed to connect to Crowd Control");
                    connected = false;
                }
                // Running is tested again only after this sleep, so a Stop during the pause takes
                // effect once it is over.
                Thread.Sleep(10000);
            }
        }

        /*
         * Main request consumer loop
         * Gets run until terminated via Stop()
         */
        public void RequestLoop()
        {
            // Same invariant culture as the network thread, here applied to request handling and
            // response sending.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;

            while (Running)
            {
                try
                {
                    // Stays null only until the lock block either dequeues a request or continues
                    // to the next pass.
                    CrowdRequest req = null;
                    // Take the next request if one is available
                    lock (Requests)
                    {
                        // queue empty, check again
                        if(Requests.Count == 0)
                        { 
                            // The continue leaves the lock block, which releases the lock, and the
                            // loop tests the queue again at once with no wait between checks.
                            continue; 
                        }

                        // Grab next request
                        req = Requests.Dequeue();
                    }

                    // Find the corresponding delegate and execute it
                    String code = req.GetReqCode();
                    try
                    {
                        // Readiness is checked when a request runs, not when it was queued, so a
                        // request queued while ready can still get a retry or a failure.
                        var (ready, reason) = IsReady();

                        CrowdResponse result;
                        if (!ready)
                        {
                            // Example: outside multiplayer the reason "Only available in
                            // Multiplayer." is sent with STATUS_FAILURE; while the truck screen
                            // has not started the reason is "" and the status is STATUS_RETRY.
                            result = new CrowdResponse(
                                req.GetReqID(),
                                reason == "" ? CrowdResponse.Status.STATUS_RETRY : CrowdResponse.Status.STATUS_FAILURE,
                                reason
                            );
                        }
                        else
                        {
                            // The indexer throws KeyNotFoundException for a code missing from the
                            // table; the catch below answers it with a failure.
                            result = Delegate[code].Invoke(this, req);
                        }

                        // Send a failure if we got back null
                        if (result == null)
                        {
                            new CrowdResponse(req.GetReqID(), CrowdResponse.Status.STATUS_FAILURE, "Request error for '" + code + "'").Send(ControlClient.Socket);
                        }
                        else
                        {
                            // Send result to CrowdControl
                            result.Send(ControlClient.Socket);
                        }
                    }
                    catch (Exception)
                    {
                        // Send a failure on keys we can't find, and when the effect or IsReady
                        // throws; a socket error throws again here and reaches the catch below
                        new CrowdResponse(req.GetReqID(), CrowdResponse.Status.STATUS_FAILURE, "Request error for '" + code + "'").Send(ControlClient.Socket);
                    }
                }
                catch(Exception)
                {
                    // Give up on socket errors, networking loop will handle reconnection
                    if (CrowdControlMod.CrowdControlConfig.ccEnabled.Value)
                    {
                        // Logs only while the mod is enabled, matching the messages ClientLoop
                        // writes.
                        CrowdControlMod.mls.LogInfo("Disconnected from Crowd Control.");
                    }
                    connected = false;
                    // Closing the shared socket makes ClientLoop find Socket.Connected false on
                    // its next pass and end the session, so NetworkLoop reconnects; this loop
                    // keeps running and serves the queue on the next socket.
                    Socket.Close();
                }
            }
        }

        // Tell network loop to gracefully disconnect and stop running
        public void Stop()
        {
            // Only clears the flag; each loop finishes its current pass first, so NetworkLoop may
            // still be inside ClientLoop or its 10 s sleep, and the socket is disposed when
            // ClientLoop next reaches its loop test.
            Running = false;
        }
    }
}
