// Stand-in for REPOLib's modules: the game's enemies, items and valuables, spawning them, and
// registering network prefabs with Photon.
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace REPOLib.Modules
{
    public static class Enemies
    {
        internal static List<EnemySetup> all = new List<EnemySetup>();

        public static IReadOnlyList<EnemySetup> AllEnemies => all;

        public static void SpawnEnemy(EnemySetup enemySetup, Vector3 position, Quaternion rotation, bool spawnDespawned = true)
        {
            // Only an empty object named after the first spawn object's prefab is made, and
            // rotation and spawnDespawned go unused, where REPOLib spawns the enemy's real
            // prefabs.
            string name = enemySetup.spawnObjects[0].PrefabName;
            new GameObject(name).transform.position = position;
            Console.WriteLine($"[game] {name} spawned at {position}");
        }
    }

    public static class Items
    {
        internal static List<Item> all = new List<Item>();

        public static IReadOnlyList<Item> AllItems => all;

        public static GameObject SpawnItem(Item item, Vector3 position, Quaternion rotation)
        {
            return Valuables.Spawn(item.prefab, position, rotation);
        }
    }

    public static class Valuables
    {
        internal static List<GameObject> all = new List<GameObject>();

        public static IReadOnlyList<GameObject> AllValuables => all;

        public static GameObject SpawnValuable(GameObject valuable, Vector3 position, Quaternion rotation)
        {
            return Spawn(valuable, position, rotation);
        }

        internal static GameObject Spawn(GameObject prefab, Vector3 position, Quaternion rotation)
        {
            GameObject spawned = UnityEngine.Object.Instantiate(prefab, position, rotation);
            spawned.SetActive(true);
            Console.WriteLine($"[game] {prefab.name} spawned at {position}");
            return spawned;
        }
    }

    public static class NetworkPrefabs
    {
        public static void RegisterNetworkPrefab(string prefabId, GameObject prefab)
        {
            PhotonNetwork.prefabs[prefabId] = prefab;
        }
    }
}
