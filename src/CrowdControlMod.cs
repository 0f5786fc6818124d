/*
 * The plug-in's entry point and main-thread hub. Awake binds the two config entries, hooks
 * MessageHandler.OnEvent to Photon events, registers placeholder network prefabs, and starts the
 * ControlClient's two loops on background threads. Work from those threads reaches the game by
 * pushing closures onto ActionQueue. Each frame, Update runs the queued closures, then reapplies
 * the timed stamina and invincibility effects.
 */
using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepinControl;
using BepinControl.RPCCommands;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;

/*
 * The plug-in that BepInEx loads: starts the Crowd Control client, hooks the host messages to
 * Photon and runs the effects' main-thread work each frame
 */
[BepInPlugin(modGUID, modName, modVersion)]
public class CrowdControlMod : BaseUnityPlugin
{
    public const string modGUID = "BepinControl.CrowdControl";
    public const string modName = "Crowd Control";
    public const string modVersion = "1.3.0.0";

    public static ManualLogSource mls;

    // Work for the main thread, from the network threads
    public static readonly ConcurrentQueue<Action> ActionQueue = new ConcurrentQueue<Action>();

    // Set when the host runs the same version
    public static bool modActivated = false;

    public static bool customPrefabsInitialized = false;
    public static GameObject breadPrefab;
    public static GameObject milkPrefab;
    public static GameObject eggsPrefab;

    private ControlClient client;

    public static class CrowdControlConfig
    {
        public static ConfigEntry<bool> ccEnabled;
        public static ConfigEntry<bool> spawnEnemyMsg;
    }

    private void Awake()
    {
        mls = Logger;
        CrowdControlConfig.ccEnabled = Config.Bind("General", "Enabled", true, "Run effects from Crowd Control.");
        CrowdControlConfig.spawnEnemyMsg = Config.Bind("General", "Spawn Enemy Message", true, "Warn before a spawned enemy arrives.");

        // Subscribed in Awake, so host messages, including the CC_ACTIVATE reply, are handled from
        // the start.
        PhotonNetwork.NetworkingClient.EventReceived += MessageHandler.OnEvent;

        breadPrefab = CreateCustomPrefab("Bread");
        milkPrefab = CreateCustomPrefab("Milk");
        eggsPrefab = CreateCustomPrefab("Eggs");
        customPrefabsInitialized = true;

        client = new ControlClient();
        // Background threads do not keep the process alive when the game exits.
        new Thread(client.NetworkLoop) { IsBackground = true }.Start();
        new Thread(client.RequestLoop) { IsBackground = true }.Start();
    }

    private void Update()
    {
        // Drains the whole queue in one frame, in the order the closures were added. If a closure
        // throws, the closures after it stay queued for the next frame.
        while (ActionQueue.TryDequeue(out Action action))
        {
            action();
        }

        if (TimedThread.isRunning(TimedType.INFINITE_STAMINA))
        {
            PlayerController playerController = MyBox.Singleton<PlayerController>.Instance;
            if (playerController != null)
            {
                // Refilled on every frame while the effect runs, so energy spent in one frame is
                // restored by the next.
                playerController.EnergyCurrent = playerController.EnergyStart;
            }
        }

        if (TimedThread.isRunning(TimedType.INVINCIBLE))
        {
            // Only the local player's avatar is protected. If no avatar is found, for example
            // outside a round, that frame is skipped.
            PlayerHealth playerHealth = HelperUtils.FindAvatar(PhotonNetwork.LocalPlayer.ActorNumber)?.GetComponent<PlayerHealth>();
            if (playerHealth != null)
            {
                // Both private fields are looked up by reflection on every frame; health is then
                // set to maxHealth, for example 100 of 100.
                FieldInfo health = typeof(PlayerHealth).GetField("health", BindingFlags.NonPublic | BindingFlags.Instance);
                FieldInfo maxHealth = typeof(PlayerHealth).GetField("maxHealth", BindingFlags.NonPublic | BindingFlags.Instance);
                health.SetValue(playerHealth, maxHealth.GetValue(playerHealth));
            }
        }
    }

    private void OnDestroy()
    {
        client?.Stop();
    }

    // A blank placeholder that the host spawns over the network; it has no art of its own
    private static GameObject CreateCustomPrefab(string name)
    {
        GameObject prefab = new GameObject(name);
        // Kept inactive, so the template itself never runs in the scene. REPOLib registers it
        // under a path such as Valuables/Bread.
        prefab.SetActive(false);
        prefab.AddComponent<ValuableObject>();
        NetworkPrefabs.RegisterNetworkPrefab("Valuables/" + name, prefab);
        return prefab;
    }
}
