// Stand-in for the running game around the plug-in: sets up a two-player multiplayer round on a
// playable level, as the game and Photon would have it, and runs frames on the calling thread.
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using REPOLib.Modules;
using UnityEngine;

public static class StandInGame
{
    private static readonly string[] enemies =
    {
        "Animal", "Banger", "Beamer", "Birthday boy", "Bomb Thrower", "Bowtie", "Duck", "Elsa", "Floater",
        "Gnome", "Head", "Head Grabber", "Heart Hugger", "Hidden", "Hunter", "Oogly", "Peeper", "Robe",
        "Runner", "Shadow", "Slow Mouth", "Slow Walker", "Spinny", "Thin Man", "Tick", "Tricycle",
        "Tumbler", "Upscream", "Valuable Thrower"
    };

    private static readonly string[] items =
    {
        "Item Cart Medium", "Item Cart Small", "Item Drone Battery", "Item Drone Feather",
        "Item Drone Indestructible", "Item Drone Torque", "Item Drone Zero Gravity",
        "Item Extraction Tracker", "Item Grenade Duct Taped", "Item Grenade Explosive", "Item Grenade Human",
        "Item Grenade Shockwave", "Item Grenade Stun", "Item Gun Handgun", "Item Gun Shotgun",
        "Item Gun Tranq", "Item Health Pack Large", "Item Health Pack Medium", "Item Health Pack Small",
        "Item Melee Baseball Bat", "Item Melee Frying Pan", "Item Melee Inflatable Hammer",
        "Item Melee Sledge Hammer", "Item Melee Sword", "Item Mine Explosive", "Item Mine Shockwave",
        "Item Mine Stun", "Item Orb Zero Gravity", "Item Power Crystal", "Item Rubber Duck",
        "Item Upgrade Map Player Count", "Item Upgrade Player Energy", "Item Upgrade Player Extra Jump",
        "Item Upgrade Player Grab Range", "Item Upgrade Player Grab Strength",
        "Item Upgrade Player Grab Throw", "Item Upgrade Player Health", "Item Upgrade Player Sprint Speed",
        "Item Upgrade Player Tumble Launch", "Item Valuable Tracker"
    };

    private static readonly string[] valuables =
    {
        "Valuable Animal Crate", "Valuable Arctic 3D Printer", "Valuable Arctic Barrel",
        "Valuable Arctic Big Sample", "Valuable Arctic Bonsai", "Valuable Arctic Creature Leg",
        "Valuable Arctic Flamethrower", "Valuable Arctic Guitar", "Valuable Arctic HDD",
        "Valuable Arctic Ice Block", "Valuable Arctic Laptop", "Valuable Arctic Propane Tank",
        "Valuable Arctic Sample", "Valuable Arctic Sample Cooler", "Valuable Arctic Sample Six Pack",
        "Valuable Arctic Science Station", "Valuable Arctic Server Rack", "Valuable Bottle",
        "Valuable Chomp Book", "Valuable Clown", "Valuable Computer", "Valuable Crown", "Valuable Diamond",
        "Valuable Diamond Display", "Valuable Dinosaur", "Valuable Doll", "Valuable Emerald Bracelet",
        "Valuable Fan", "Valuable Frog", "Valuable Gem Box", "Valuable Globe", "Valuable Goblet",
        "Valuable Golden Statue", "Valuable Gramophone", "Valuable Grandfather Clock", "Valuable Harp",
        "Valuable Ice Saw", "Valuable Love Potion", "Valuable Marble Table", "Valuable Money",
        "Valuable Music Box", "Valuable Ocarina", "Valuable Painting", "Valuable Piano",
        "Valuable Pocket Watch", "Valuable Radio", "Valuable Scream Doll", "Valuable Ship In Bottle",
        "Valuable Television", "Valuable Toy Monkey", "Valuable Trophy", "Valuable Uranium Mug",
        "Valuable Uranium Plate", "Valuable Vase", "Valuable Vase Big", "Valuable Vase Small",
        "Valuable Wizard Broom", "Valuable Wizard Cube Of Knowledge", "Valuable Wizard Dumgolfs Staff",
        "Valuable Wizard Goblin Head", "Valuable Wizard Griffin Statue", "Valuable Wizard Master Potion",
        "Valuable Wizard Power Crystal", "Valuable Wizard Sword", "Valuable Wizard Time Glass"
    };

    private static readonly List<GameObject> round = new List<GameObject>();

    // A new round replaces the one before; the plug-in and what it made stay
    public static void StartRound()
    {
        round.ForEach(Object.Destroy);
        round.Clear();

        Player local = new Player(1, "Player 1");
        // In PUN 2, PlayerList, LocalPlayer and IsConnected are read-only and come from connecting
        // and joining a room; this stub lets them be set directly.
        PhotonNetwork.PlayerList = new[] { local, new Player(2, "Player 2") };
        PhotonNetwork.LocalPlayer = local;
        PhotonNetwork.SetMasterClient(local);
        PhotonNetwork.IsConnected = true;

        GameManager.instance = Make<GameManager>("Game Manager");
        GameManager.instance.gameMode = 1;
        RunManager.instance = Make<RunManager>("Run Manager");
        RunManager.instance.levelShop = Level("Level - Shop");
        RunManager.instance.levelLobby = Level("Level - Lobby");
        RunManager.instance.levelArena = Level("Level - Arena");
        RunManager.instance.levelTutorial = Level("Level - Tutorial");
        RunManager.instance.levelLobbyMenu = Level("Level - Lobby Menu");
        RunManager.instance.levelMainMenu = Level("Level - Main Menu");
        RunManager.instance.levelRecording = Level("Level - Recording");
        RunManager.instance.levelCurrent = Level("Level - Manor");

        GameDirector.instance = Make<GameDirector>("Game Director");
        GameDirector.instance.PlayerList = PhotonNetwork.PlayerList.Select(Avatar).ToList();
        Make<PlayerController>("Player Controller");
        Make<MissionUI>("Mission UI");
        ChatManager.instance = Make<ChatManager>("Chat Manager");
        Make<PunManager>("Pun Manager");
        TruckScreenText.instance = Make<TruckScreenText>("Truck Screen");
        TruckScreenText.instance.started = true;

        ExtractionPoint extraction = Make<ExtractionPoint>("Extraction Point", new Vector3(20, 0, 0));
        extraction.haulGoal = 1000;

        GameObject door = Make<Transform>("Manor Door", new Vector3(0, 0, 4)).gameObject;
        PhysGrabHinge hinge = Make<PhysGrabHinge>("Hinge", door.transform.position);
        hinge.transform.parent = door.transform;
        hinge.physGrabObject = hinge.gameObject.AddComponent<PhysGrabObject>();
        hinge.physGrabObject.rb = hinge.gameObject.AddComponent<Rigidbody>();

        GameObject valuable = Make<Collider>("Valuable Vase", new Vector3(2, 0, 0)).gameObject;
        valuable.tag = "Phys Grab Object";
        valuable.AddComponent<PhysGrabObjectImpactDetector>();

        Enemies.all = enemies.Select(name =>
        {
            EnemySetup setup = new EnemySetup { name = "Enemy " + name };
            setup.spawnObjects.Add(new PrefabRef { PrefabName = "Enemy - " + name });
            return setup;
        }).ToList();
        Items.all = items.Select(name => new Item { name = name, prefab = Prefab<ItemToggle>(name) }).ToList();
        Valuables.all = valuables.Select(Prefab<ValuableObject>).ToList();
    }

    // One frame: Photon's events, then every behaviour's Update
    public static void Frame()
    {
        // In a Unity game, PUN's own handler dispatches Photon's incoming messages and the engine
        // calls every Update each frame by itself; here both are driven by hand, and Unity's
        // Object has no RunUpdates.
        PhotonNetwork.DispatchIncomingCommands();
        Object.RunUpdates();
    }

    private static PlayerAvatar Avatar(Player player, int index)
    {
        PlayerAvatar avatar = Make<PlayerAvatar>(player.NickName, new Vector3(10 * index, 0, 0));
        avatar.steamID = "7656119800000000" + player.ActorNumber;
        avatar.gameObject.AddComponent<PlayerHealth>();
        avatar.gameObject.AddComponent<PhotonView>().Owner = player;
        avatar.voiceChat = avatar.gameObject.AddComponent<PlayerVoiceChat>();
        avatar.playerDeathHead = Make<PlayerDeathHead>(player.NickName + " Death Head", avatar.transform.position);
        avatar.playerDeathHead.gameObject.AddComponent<PhysGrabObject>();
        return avatar;
    }

    // Inactive, as a prefab is
    private static GameObject Prefab<T>(string name) where T : Component, new()
    {
        GameObject prefab = Make<T>(name).gameObject;
        prefab.SetActive(false);
        prefab.AddComponent<PhysGrabObject>();
        return prefab;
    }

    private static Level Level(string name)
    {
        return new Level { name = name };
    }

    private static T Make<T>(string name, Vector3 position = default) where T : Component, new()
    {
        GameObject gameObject = new GameObject(name);
        gameObject.transform.position = position;
        round.Add(gameObject);
        return typeof(T) == typeof(Transform) ? (T)(Component)gameObject.transform : gameObject.AddComponent<T>();
    }
}
