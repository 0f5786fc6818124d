/*
 * Answers player and extraction-point lookups for code that runs off the main thread. Each public
 * Task method wraps its search in OnMainThread, which queues the search on
 * CrowdControlMod.ActionQueue and completes the task when Update runs it. A failing search
 * completes with null instead of faulting, so callers only need to test for null. FindAvatar and
 * the private helpers search directly on the caller's thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Photon.Pun;

namespace BepinControl
{
    /*
     * Lookups of the game's players, done on the main thread through the action queue
     */
    public static class HelperUtils
    {
        public static Task<PlayerAvatar> FindPlayerAvatarByNumber(int actorNumber, bool ignoreDead = false, bool returnRandom = false)
        {
            return OnMainThread(() =>
            {
                // With ignoreDead set, disabled avatars are dropped before either the random pick
                // or the number match.
                List<PlayerAvatar> avatars = GameDirector.instance.PlayerList.Where(avatar => !ignoreDead || !IsDead(avatar)).ToList();
                // A random pick ignores actorNumber entirely.
                if (returnRandom)
                {
                    return RandomOf(avatars);
                }
                return avatars.FirstOrDefault(avatar => ActorNumber(avatar) == actorNumber);
            });
        }

        public static Task<PlayerHealth> FindPlayerHealthByAvatarNumber(int actorNumber)
        {
            return OnMainThread(() => FindAvatar(actorNumber)?.GetComponent<PlayerHealth>());
        }

        // Another living player
        public static Task<PlayerAvatar> FindRandomAvatar(int excludeActor)
        {
            return OnMainThread(() => RandomOf(GameDirector.instance.PlayerList
                .Where(avatar => ActorNumber(avatar) != excludeActor && !IsDead(avatar)).ToList()));
        }

        public static Task<ExtractionPoint> FindRandomExtractionPoint()
        {
            return OnMainThread(() => RandomOf(UnityEngine.Object.FindObjectsOfType<ExtractionPoint>().ToList()));
        }

        // Main thread only
        public static PlayerAvatar FindAvatar(int actorNumber)
        {
            return GameDirector.instance.PlayerList.FirstOrDefault(avatar => ActorNumber(avatar) == actorNumber);
        }

        private static int ActorNumber(PlayerAvatar avatar)
        {
            // Gives -1 for an avatar that has no PhotonView.
            return avatar.GetComponent<PhotonView>()?.Owner.ActorNumber ?? -1;
        }

        private static bool IsDead(PlayerAvatar avatar)
        {
            // Reads the private isDisabled flag by reflection. If the field is missing, the
            // exception ends a queued lookup with null through OnMainThread.
            return (bool)typeof(PlayerAvatar).GetField("isDisabled", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(avatar);
        }

        private static T RandomOf<T>(List<T> list) where T : class
        {
            // Range with int bounds excludes the upper bound, so a list of 3 yields index 0, 1 or
            // 2. An empty list yields null.
            return list.Count == 0 ? null : list[UnityEngine.Random.Range(0, list.Count)];
        }

        private static Task<T> OnMainThread<T>(Func<T> find)
        {
            // Continuations run asynchronously, so awaiting code does not resume inside Update's
            // queue loop.
            var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            CrowdControlMod.ActionQueue.Enqueue(() =>
            {
                try
                {
                    tcs.TrySetResult(find());
                }
                catch (Exception)
                {
                    // No round to look in
                    tcs.TrySetResult(default);
                }
            });
            return tcs.Task;
        }
    }
}
