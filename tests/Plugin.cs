/*
 * Runs the game loop on a background thread with the plug-in's component attached, and plays the
 * app's end of the plug-in's socket. A loopback listener accepts the plug-in's connection. A
 * reader thread splits the incoming bytes at each zero byte into JSON messages and puts them in a
 * shared inbox, where tests wait for matching answers. Every change a test makes to the game takes
 * the same lock as each frame, so a test never meets a half-run frame. xUnit shares one instance
 * across the plugin collection, and each test class calls Fresh first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests;

/// <summary>
/// xUnit builds one Plugin for every class marked with this collection and disposes it after the
/// last one, and it runs those classes one after another rather than in parallel.
/// </summary>
[CollectionDefinition("plugin")]
public class PluginCollection : ICollectionFixture<Plugin>
{
}

// The game with the plug-in loaded, as the example runs it, and the Crowd Control app's side of
// the socket, played by the test
public sealed class Plugin : IDisposable
{
    /// <summary>
    /// Fixed loopback port that the plug-in must connect to.
    /// </summary>
    private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 51337);
    /// <summary>
    /// Held for the whole of each frame and by Game, so a change from a test always lands between
    /// two frames.
    /// </summary>
    private readonly object frame = new object();
    /// <summary>
    /// Parsed messages in arrival order, guarded by their own lock and pulsed on each arrival;
    /// Await takes matches out, and unmatched ones stay for later waits.
    /// </summary>
    private readonly List<JObject> inbox = new List<JObject>();
    private readonly UnityEngine.GameObject manager;
    /// <summary>
    /// Replaced by each Accept, so CloseApp, Send and Dispose always act on the latest connection.
    /// </summary>
    private Socket app;
    private bool stopped;
    /// <summary>
    /// Incremented by each Send, so ids never repeat within the fixture, and an answer left over
    /// from an earlier test cannot match a new id.
    /// </summary>
    private uint nextId = 1000;

    public Plugin()
    {
        // Started before the component exists, so a connection the plug-in makes while starting up
        // waits in the queue until Accept takes it.
        listener.Start();
        StandInGame.StartRound();
        manager = new UnityEngine.GameObject("BepInEx_Manager");
        manager.AddComponent<CrowdControlMod>();
        // Runs one frame about every 5 ms until Dispose sets stopped; being a background thread,
        // it never keeps the test process alive.
        new Thread(() =>
        {
            while (!stopped)
            {
                lock (frame)
                {
                    StandInGame.Frame();
                }
                Thread.Sleep(5);
            }
        }) { IsBackground = true }.Start();
        // Accept blocks until the plug-in connects; only then can the handshake complete.
        Accept();
        // The host's answer to the handshake
        Eventually(() => CrowdControlMod.modActivated);
    }

    // Waits for the plug-in to connect, and reads what it sends
    public void Accept()
    {
        // Poll counts in microseconds, so this waits up to 15 seconds for a pending connection
        // before failing the test.
        Assert.True(listener.Server.Poll(15_000_000, SelectMode.SelectRead), "the plug-in did not connect");
        Socket socket = app = listener.AcceptSocket();
        new Thread(() =>
        {
            List<byte> message = new List<byte>();
            // Reads one byte at a time, so the zero terminator is found without ever reading past
            // it into the next message.
            byte[] buffer = new byte[1];
            try
            {
                // Receive returns 0 when the plug-in closes its end, which ends the reader.
                while (socket.Receive(buffer) > 0)
                {
                    if (buffer[0] != 0)
                    {
                        message.Add(buffer[0]);
                        continue;
                    }
                    lock (inbox)
                    {
                        // Everything before the zero byte must be one JSON object; anything else
                        // makes Parse throw, and the catch below silently ends this reader.
                        inbox.Add(JObject.Parse(Encoding.UTF8.GetString(message.ToArray())));
                        // Wakes every Await that is waiting, since each one rechecks for its own
                        // match.
                        Monitor.PulseAll(inbox);
                    }
                    message.Clear();
                }
            }
            catch (Exception)
            {
                // The test closed the app
            }
        }) { IsBackground = true }.Start();
    }

    public void CloseApp()
    {
        app.Close();
    }

    // A new round, and nothing left over from the test before
    public void Fresh()
    {
        // The new round starts under the frame lock, and the inbox is cleared afterwards, so
        // nothing from the previous round can satisfy a later Await.
        Game(StandInGame.StartRound);
        lock (inbox)
        {
            inbox.Clear();
        }
    }

    // Changes the game between frames
    public void Game(Action change)
    {
        lock (frame)
        {
            change();
        }
    }

    public uint Send(string code, int duration = 0, int type = 1)
    {
        uint id = nextId++;
        // Sends, for example,
        // {"id":1000,"code":"player_heal","duration":0,"viewer":"test","type":1}, and SendRaw adds
        // the zero terminator.
        SendRaw(JsonConvert.SerializeObject(new { id, code, duration, viewer = "test", type }));
        return id;
    }

    public void SendRaw(string message)
    {
        app.Send(Encoding.UTF8.GetBytes(message + '\0'));
    }

    // The next message that matches, taken out of the inbox
    public JObject Await(Func<JObject, bool> match, int timeout = 10_000)
    {
        // The deadline is fixed once, and each wait uses only the time left, so repeated wake-ups
        // never stretch the total beyond the timeout.
        DateTime end = DateTime.Now.AddMilliseconds(timeout);
        lock (inbox)
        {
            while (true)
            {
                JObject found = inbox.FirstOrDefault(match);
                if (found != null)
                {
                    inbox.Remove(found);
                    return found;
                }
                TimeSpan left = end - DateTime.Now;
                Assert.True(left > TimeSpan.Zero, "no such message from the plug-in");
                // Wait releases the lock so the reader can add messages, then returns on a pulse
                // or when the time runs out, and the loop checks again.
                Monitor.Wait(inbox, left);
            }
        }
    }

    public JObject Answer(uint id, int status = -1)
    {
        // An answer is a message of type 0 with the request's id; the default status of -1 accepts
        // any status.
        return Await(m => (uint?)m["id"] == id && (int)m["type"] == 0 && (status < 0 || (int)m["status"] == status));
    }

    public JObject Run(string code, int duration = 0)
    {
        return Answer(Send(code, duration));
    }

    /// <summary>
    /// Only looks; it neither removes the message nor waits for one.
    /// </summary>
    public bool Received(Func<JObject, bool> match)
    {
        lock (inbox)
        {
            return inbox.Any(match);
        }
    }

    /// <summary>
    /// Polls every 10 ms for up to 5 seconds without taking the frame lock.
    /// </summary>
    public static void Eventually(Func<bool> condition)
    {
        DateTime end = DateTime.Now.AddSeconds(5);
        while (!condition())
        {
            Assert.True(DateTime.Now < end, "the game did not change");
            Thread.Sleep(10);
        }
    }

    /// <summary>
    /// Looks the field up on the object's runtime type, private instance fields only.
    /// </summary>
    public static T Field<T>(object target, string name)
    {
        return (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
    }

    public static void SetField(object target, string name, object value)
    {
        target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(target, value);
    }

    public void Dispose()
    {
        // Destroys the component under the frame lock, then stops the loop and frees the socket
        // and the port.
        Game(() => UnityEngine.Object.Destroy(manager));
        stopped = true;
        app.Close();
        listener.Stop();
    }
}

/// <summary>
/// xUnit builds a new instance for each test, so the constructor's Fresh runs before every test.
/// </summary>
[Collection("plugin")]
public abstract class PluginTests
{
    protected const int Success = 0, Failure = 1, Retry = 3, Paused = 6, Resumed = 7, Finished = 8;

    protected readonly Plugin plugin;

    protected PluginTests(Plugin plugin)
    {
        this.plugin = plugin;
        plugin.Fresh();
    }

    /// <summary>
    /// Actors are numbered from 1, so actor 1 is the first entry in PlayerList.
    /// </summary>
    protected static PlayerAvatar Avatar(int actor) => GameDirector.instance.PlayerList[actor - 1];
    protected static PlayerController Controller => UnityEngine.Object.FindObjectOfType<PlayerController>();

    protected static int Health(int actor) => Plugin.Field<int>(Avatar(actor).GetComponent<PlayerHealth>(), "health");

    protected void SetHealth(int actor, int health) =>
        plugin.Game(() => Plugin.SetField(Avatar(actor).GetComponent<PlayerHealth>(), "health", health));

    protected static void AssertAnswer(JObject answer, int status, string message = null)
    {
        // A null message accepts any message, and a failed check prints the whole answer.
        Assert.True(status == (int)answer["status"] && (message == null || message == (string)answer["message"]), answer.ToString());
    }

    // A timed effect is answered with its duration and finishes after it
    protected JObject RunTimed(string code, int duration)
    {
        uint id = plugin.Send(code, duration);
        JObject answer = plugin.Answer(id);
        AssertAnswer(answer, Success);
        // A timed effect's first answer must report the full requested duration as its remaining
        // time.
        Assert.Equal(duration, (int)answer["timeRemaining"]);
        return answer;
    }

    protected static void AssertBanner(string text)
    {
        Plugin.Eventually(() => MissionUI.Instance.text == text);
    }

    protected void AwaitFinished(JObject answer)
    {
        // Waits, within Await's default 10 seconds, for the Finished status on the same request
        // id.
        plugin.Answer((uint)answer["id"], Finished);
    }
}
