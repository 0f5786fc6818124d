using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace BepinControl
{
    public enum TimedType
    {
        INVINCIBLE,
        INFINITE_STAMINA,
        ANTI_GRAVITY,
        DISABLE_CROUCH,
        DISABLE_INPUT,
        FEATHER,
        SPEED,
        SLOW,
        KILL,
        PRAISE,
        PITCH
    }

    /*
     * Clock of one timed effect. ControlClient's timer counts it down while the game is ready and
     * pauses it while it is not; Run holds the effect until its time is spent.
     */
    public class TimedThread
    {
        private static readonly List<TimedThread> threads = new List<TimedThread>();

        private readonly uint id;
        private readonly TimedType type;
        private readonly Action onFinished;
        private int timeRemaining;
        private bool paused;

        public TimedThread(uint id, TimedType type, int duration, Action onFinished = null)
        {
            this.id = id;
            this.type = type;
            this.onFinished = onFinished;
            timeRemaining = duration;
            lock (threads)
            {
                threads.Add(this);
            }
        }

        public static bool isRunning(TimedType type)
        {
            lock (threads)
            {
                return threads.Any(t => t.type == type);
            }
        }

        // A tick of the game running: every timer loses it
        public static void tickTime(int duration)
        {
            lock (threads)
            {
                foreach (TimedThread thread in threads)
                {
                    thread.timeRemaining -= duration;
                }
            }
        }

        // A tick of the game not ready: the timers keep their time, and each is paused once
        public static void addTime(int duration)
        {
            lock (threads)
            {
                foreach (TimedThread thread in threads.Where(t => !t.paused))
                {
                    thread.paused = true;
                    thread.Report(CrowdResponse.Status.STATUS_PAUSED);
                }
            }
        }

        public static void unPause()
        {
            lock (threads)
            {
                foreach (TimedThread thread in threads.Where(t => t.paused))
                {
                    thread.paused = false;
                    thread.Report(CrowdResponse.Status.STATUS_RESUMED);
                }
            }
        }

        public void Run()
        {
            while (Volatile.Read(ref timeRemaining) > 0)
            {
                Thread.Sleep(50);
            }
            lock (threads)
            {
                threads.Remove(this);
            }
            Report(CrowdResponse.Status.STATUS_FINISHED);
            onFinished?.Invoke();
        }

        private void Report(CrowdResponse.Status status)
        {
            try
            {
                new TimedResponse(id, Math.Max(timeRemaining, 0), status).Send(ControlClient.Socket);
            }
            catch (Exception)
            {
                // Crowd Control is away; the effect runs on
            }
        }
    }
}
