// Stand-in for the game's own types, in the global namespace as the game's assembly has them.
// Each method that the plug-in calls does its plain work on this state and prints one line.
using System;
using System.Collections.Generic;
using System.Linq;
using MyBox;
using Photon.Pun;
using UnityEngine;

public class Level : ScriptableObject
{
}

public class RunManager : MonoBehaviour
{
    public static RunManager instance;

    public Level levelCurrent;
    public Level levelShop;
    public Level levelLobby;
    public Level levelArena;
    public Level levelTutorial;
    public Level levelLobbyMenu;
    public Level levelMainMenu;
    public Level levelRecording;
}

public class GameManager : MonoBehaviour
{
    public static GameManager instance;

    // 0 single player, 1 multiplayer
    public int gameMode;

    public static bool Multiplayer()
    {
        return instance.gameMode == 1;
    }
}

public class GameDirector : MonoBehaviour
{
    public static GameDirector instance;

    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();
}

public class TruckScreenText : MonoBehaviour
{
    public static TruckScreenText instance;

    internal bool started;
}

public class PlayerController : MonoBehaviour
{
    public float EnergyStart = 40f;
    public float EnergyCurrent = 40f;
    public bool Crouching;

    // Seconds that each override has left, by name
    public readonly Dictionary<string, float> overrides = new Dictionary<string, float>();

    private void Override(string name, float time, string detail = "")
    {
        overrides[name] = time;
        Console.WriteLine($"[game] {name}{detail} for {time} s");
    }

    public void InputDisable(float time) => Override("input disabled", time);
    public void AntiGravity(float time) => Override("anti-gravity", time);
    public void Feather(float time) => Override("feather", time);
    public void CrouchDisable(float time) => Override("crouch disabled", time);
    public void OverrideSpeed(float speedMulti, float time) => Override("speed", time, $" x{speedMulti}");
    public void OverrideLookSpeed(float lookSpeed, float timeIn, float timeOut, float time) => Override("look speed", time, $" x{lookSpeed}");
    public void OverrideAnimationSpeed(float animSpeed, float timeIn, float timeOut, float time) => Override("animation speed", time, $" x{animSpeed}");
    public void OverrideTimeScale(float timeScale, float time) => Override("time scale", time, $" x{timeScale}");
}

public class MissionUI : Singleton<MissionUI>
{
    public string text;

    public void MissionText(string message, Color color1, Color color2, float time = 3f)
    {
        text = message;
        Console.WriteLine($"[game] banner: {message}");
    }
}

public class ChatManager : MonoBehaviour
{
    public static ChatManager instance;

    public enum PossessChatID
    {
        None
    }

    public string chat;

    // The local player says a last word and dies
    public void PossessSelfDestruction()
    {
        Console.WriteLine("[game] self destruction");
        GameDirector.instance.PlayerList.First(a => a.GetComponent<PhotonView>().Owner == PhotonNetwork.LocalPlayer).Die();
    }

    public void PossessChatScheduleStart(int messagePrio)
    {
    }

    public void PossessChat(PossessChatID possessChatID, string message, float typingSpeed, Color possessColor, float messageDelay = 0f, bool sendInTaskbar = false, int sendInTaskbarIndex = 0, Action eventExecutionAfterMessageIsDone = null)
    {
        chat = message;
        Console.WriteLine($"[game] chat: {message}");
    }

    public void PossessChatScheduleEnd()
    {
    }
}

public class PlayerAvatar : MonoBehaviour
{
    internal string steamID;
    internal bool isDisabled;
    internal PlayerVoiceChat voiceChat;
    public PlayerDeathHead playerDeathHead;

    internal void Die()
    {
        isDisabled = true;
        GetComponent<PlayerHealth>().health = 0;
        gameObject.SetActive(false);
        Console.WriteLine($"[game] {name} died");
    }

    public void Revive(bool revivedByTruck)
    {
        isDisabled = false;
        GetComponent<PlayerHealth>().health = 1;
        gameObject.SetActive(true);
        Console.WriteLine($"[game] {name} revived");
    }

    public void Spawn(Vector3 position, Quaternion rotation)
    {
        transform.position = position;
        transform.rotation = rotation;
        Console.WriteLine($"[game] {name} spawned at {position}");
    }
}

public class PlayerHealth : MonoBehaviour
{
    public enum EyeOverrideState
    {
        None,
        Love
    }

    internal int health = 100;
    internal int maxHealth = 100;
    public EyeOverrideState eyes;

    public void HealOther(int healAmount, bool effect)
    {
        health = Math.Min(maxHealth, health + healAmount);
        Console.WriteLine($"[game] {name} healed by {healAmount}, health {health}/{maxHealth}");
    }

    public void HurtOther(int damage, Vector3 hurtPosition, bool savingGrace, int enemyIndex)
    {
        health = Math.Max(0, health - damage);
        Console.WriteLine($"[game] {name} hurt by {damage}, health {health}/{maxHealth}");
        if (health == 0)
        {
            GetComponent<PlayerAvatar>().Die();
        }
    }

    public void EyeMaterialOverride(EyeOverrideState state, float time, int priority)
    {
        eyes = state;
        Console.WriteLine($"[game] {name} eyes: {state}");
    }

    public void EyeMaterialOverrideRPC(EyeOverrideState state, bool active)
    {
        eyes = active ? state : EyeOverrideState.None;
    }
}

public class PlayerVoiceChat : MonoBehaviour
{
    public float pitch = 1f;

    public void OverridePitch(float multiplier, float timeIn, float timeOut, float overrideTime, float pitchOffset, float pitchSpeed)
    {
        pitch = multiplier;
        Console.WriteLine($"[game] {name} voice pitch x{multiplier} for {overrideTime} s");
    }
}

public class PlayerDeathHead : MonoBehaviour
{
}

public class PhysGrabObject : MonoBehaviour
{
    public Rigidbody rb;

    public void Teleport(Vector3 position, Quaternion rotation)
    {
        transform.position = position;
        Console.WriteLine($"[game] {name} moved to {position}");
    }
}

public class PhysGrabHinge : MonoBehaviour
{
    internal bool closed;
    internal PhysGrabObject physGrabObject;

    private void CloseImpulse(bool heavy)
    {
        closed = true;
        Console.WriteLine($"[game] {transform.parent.gameObject.name} closed");
    }
}

public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    // Breaking hard destroys the valuable
    public void BreakHeavy(Vector3 contactPoint, bool forceBreak)
    {
        Console.WriteLine($"[game] {name} broke");
        Destroy(gameObject);
    }
}

public class ValuableObject : MonoBehaviour
{
}

public class ItemToggle : MonoBehaviour
{
    public bool toggleState;

    public void ToggleItem(bool toggle, int player = -1)
    {
        toggleState = toggle;
        Console.WriteLine($"[game] {name} switched {(toggle ? "on" : "off")}");
    }
}

public class Item : ScriptableObject
{
    public GameObject prefab;
}

public class PrefabRef
{
    public string PrefabName;
}

public class EnemySetup : ScriptableObject
{
    public List<PrefabRef> spawnObjects = new List<PrefabRef>();
}

public class ExtractionPoint : MonoBehaviour
{
    public int haulGoal;

    public void HaulGoalSetRPC(int value, PhotonMessageInfo info)
    {
        haulGoal = value;
        Console.WriteLine($"[game] haul goal is now ${value}");
    }
}

public class PunManager : MonoBehaviour
{
    // Upgrade levels by steam ID and upgrade
    public readonly Dictionary<string, int> upgrades = new Dictionary<string, int>();

    private void Upgrade(string steamID, string upgrade, int value)
    {
        string key = steamID + " " + upgrade;
        upgrades[key] = (upgrades.TryGetValue(key, out int level) ? level : 0) + value;
        Console.WriteLine($"[game] {upgrade} of {steamID} is now {upgrades[key]}");
    }

    public void UpgradePlayerEnergy(string steamID, int value) => Upgrade(steamID, "energy", value);
    public void UpgradePlayerHealth(string steamID, int value) => Upgrade(steamID, "health", value);
    public void UpgradeMapPlayerCount(string steamID, int value) => Upgrade(steamID, "map", value);
    public void UpgradePlayerExtraJump(string steamID, int value) => Upgrade(steamID, "jump", value);
    public void UpgradePlayerGrabRange(string steamID, int value) => Upgrade(steamID, "grabrange", value);
    public void UpgradePlayerGrabStrength(string steamID, int value) => Upgrade(steamID, "grabstrength", value);
    public void UpgradePlayerSprintSpeed(string steamID, int value) => Upgrade(steamID, "sprint", value);
    public void UpgradePlayerThrowStrength(string steamID, int value) => Upgrade(steamID, "throw", value);
    public void UpgradePlayerTumbleLaunch(string steamID, int value) => Upgrade(steamID, "tumble", value);
}
