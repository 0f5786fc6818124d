// The host's part and no more, as the game and BepInEx do it: a running round, the plug-in
// loaded onto a GameObject, and frames on the main thread until Ctrl+C.
using System;
using System.Threading;
using UnityEngine;

StandInGame.StartRound();
GameObject manager = new GameObject("BepInEx_Manager");
manager.AddComponent<CrowdControlMod>();

bool running = true;
Console.CancelKeyPress += (sender, e) =>
{
    e.Cancel = true;
    running = false;
};
while (running)
{
    StandInGame.Frame();
    Thread.Sleep(16);
}
UnityEngine.Object.Destroy(manager);
