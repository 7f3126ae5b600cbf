/*
 * Finds players for effects by their Photon actor number. The async lookups first yield, then
 * queue a lambda on CrowdControlMod.ActionQueue, which RunEffects drains inside PunManager.Update.
 * The lambda scans the players, completes a TaskCompletionSource, and the caller awaits that task.
 * FindPlayerAvatarByNumberOld does the same scan directly on the caller's thread. The async
 * lookups give null instead of throwing when nothing matches or the scan fails.
 */
using Photon.Pun;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using UnityEngine;

namespace TallaVex
{
    public class HelperUtils
    {
        /// <summary>
        /// With random false, returns the avatar whose PhotonView owner has actorNumber. With
        /// random true, picks one at random from the avatars not owned by actorNumber, so the
        /// caller's own player is excluded. Returns null when nothing qualifies.
        /// </summary>
        public static PlayerAvatar FindPlayerAvatarByNumberOld(
            int actorNumber,
            bool alive = true,
            bool random = false
        )
        {
            List<PlayerAvatar> list = new List<PlayerAvatar>();

            foreach (PlayerAvatar player in GameDirector.instance.PlayerList)
            {
                PhotonView view =
                    player.GetComponent<PhotonView>();
                if (view == null)
                {
                    continue;
                }

                FieldInfo fieldInfo =
                    typeof(PlayerAvatar).GetField("isDisabled", BindingFlags.Instance | BindingFlags.NonPublic);
                // The player is skipped only when alive is requested and the private isDisabled
                // flag is true. If the field can't be found, no player is skipped.
                if ((fieldInfo != null && (bool)fieldInfo.GetValue(player)) && alive)
                {
                    continue;
                }

                if (random)
                {
                    // In random mode the actor number marks the player to leave out, not the
                    // player to find.
                    if (view.Owner.ActorNumber != actorNumber)
                    {
                        list.Add(player);
                    }
                }
                else
                {
                    if (view.Owner.ActorNumber == actorNumber)
                    {
                        return player;
                    }
                }
            }

            // If random selection required, return a random player from the list
            if (random && list.Count > 0)
            {
                // The int overload of Range excludes its upper bound, so a list of 3 gives an
                // index of 0, 1 or 2.
                int randomIndex = UnityEngine.Random.Range(0, list.Count);
                return list[randomIndex];
            }

            // Return null if no matching player is found
            return null;
        }
        /// <summary>
        /// Returns the first PlayerHealth in the whole scene whose PhotonView owner matches
        /// targetActor. It searches the scene objects rather than GameDirector's PlayerList.
        /// </summary>
        public static async Task<PlayerHealth> FindPlayerHealthByAvatarNumber(int targetActor)
        {
            // RunContinuationsAsynchronously keeps the awaiting caller's code from running inline
            // inside TrySetResult, which would otherwise happen in the middle of RunEffects' drain
            // loop.
            TaskCompletionSource<PlayerHealth> tcs =
                new TaskCompletionSource<PlayerHealth>(TaskCreationOptions.RunContinuationsAsynchronously);

            // Yielding makes the method hand an incomplete task back to its caller before any work
            // is queued.
            await Task.Yield();

            // The queue is a concurrent queue drained by RunEffects. The lambda runs on the next
            // PunManager.Update, so the task stays pending until then. It never completes if that
            // Update stops running.
            CrowdControlMod.ActionQueue.Enqueue(() =>
            {
                try
                {
                    // Fetch all the PlayerHealth objects in the scene
                    PlayerHealth[] playerHealths = GameObject.FindObjectsOfType<PlayerHealth>();

                    // List to store matching players
                    List<PlayerHealth> matching = new List<PlayerHealth>();

                    foreach (var healthObj in playerHealths)
                    {
                        PhotonView view = healthObj.GetComponent<PhotonView>();
                        if (view != null && view.Owner.ActorNumber == targetActor)
                        {
                            matching.Add(healthObj);
                        }
                    }

                    // FirstOrDefault makes the result null when no object matched.
                    tcs.TrySetResult(matching.FirstOrDefault());
                }
                catch (Exception ex)
                {
                    CrowdControlMod.mls.LogError($"Error in FindPlayerByActorNumberAsync: {ex.Message}");
                    // TrySetResult is used instead of throwing, so an error reaches the caller as
                    // a null result and the task never faults.
                    tcs.TrySetResult(null);
                }
            });

            return await tcs.Task;
        }

        /// <summary>
        /// Uses the same selection rules as FindPlayerAvatarByNumberOld, but the scan runs later
        /// inside RunEffects and the result arrives through the awaited task.
        /// </summary>
        public static async Task<PlayerAvatar> FindPlayerAvatarByNumber(
            int actorNumber,
            bool alive = true,
            bool random = false
        )
        {
            TaskCompletionSource<PlayerAvatar> tcs =
                new TaskCompletionSource<PlayerAvatar>(TaskCreationOptions.RunContinuationsAsynchronously);

            await Task.Yield();

            CrowdControlMod.ActionQueue.Enqueue(() =>
            {
                try
                {
                    List<PlayerAvatar> matchingPlayers = new List<PlayerAvatar>();
                    foreach (PlayerAvatar player in GameDirector.instance.PlayerList)
                    {
                        PhotonView view =
                            player.GetComponent<PhotonView>();
                        if (view == null)
                        {
                            continue;
                        }

                        FieldInfo fieldInfo =
                            typeof(PlayerAvatar).GetField("isDisabled",
                                BindingFlags.Instance | BindingFlags.NonPublic);
                        if ((fieldInfo != null && (bool)fieldInfo.GetValue(player)) && alive)
                        {
                            continue;
                        }

                        if (random)
                        {
                            if (view.Owner.ActorNumber != actorNumber)
                            {
                                matchingPlayers.Add(player);
                            }
                        }
                        else
                        {
                            if (view.Owner.ActorNumber == actorNumber)
                            {
                                tcs.TrySetResult(player);
                                // This return leaves only the queued lambda, after the task has
                                // already been given the match.
                                return;
                            }
                        }
                    }

                    // If random selection required, return a random player from the list
                    if (random && matchingPlayers.Count > 0)
                    {
                        int randomIndex = UnityEngine.Random.Range(0, matchingPlayers.Count);
                        tcs.TrySetResult(matchingPlayers[randomIndex]);
                    }
                    else
                    {
                        // Reached when a non-random search found no owner match, or a random
                        // search found no other players that qualify.
                        tcs.TrySetResult(null); // Return null if no match found
                    }
                }
                catch (Exception ex)
                {
                    CrowdControlMod.mls.LogError($"Error in FindPlayerAvatarByNumberAsync: {ex.Message}");
                    tcs.TrySetResult(null); // Return null on error
                }
            });

            return await tcs.Task;
        }

        /// <summary>
        /// Picks a random avatar not owned by actorNumber. Unlike random mode in
        /// FindPlayerAvatarByNumber, it does not skip disabled players.
        /// </summary>
        public static async Task<PlayerAvatar> FindRandomAvatar(int actorNumber)
        {
            TaskCompletionSource<PlayerAvatar> tcs =
                new TaskCompletionSource<PlayerAvatar>(TaskCreationOptions.RunContinuationsAsynchronously);

            await Task.Yield();

            CrowdControlMod.ActionQueue.Enqueue(() =>
            {
                try
                {
                    List<PlayerAvatar> list = new List<PlayerAvatar>();
                    foreach (PlayerAvatar player in GameDirector.instance.PlayerList)
                    {
                        PhotonView view =
                            player.GetComponent<PhotonView>();
                        if (view != null && view.Owner.ActorNumber != actorNumber)
                        {
                            list.Add(player);
                        }
                    }

                    // Checking for an empty list first keeps Range(0, 0) from being indexed into
                    // the list.
                    if (list.Count == 0)
                    {
                        tcs.TrySetResult(null);
                        return;
                    }

                    int randomIndex = UnityEngine.Random.Range(0, list.Count);
                    PlayerAvatar result = list[randomIndex];
                    
                    // Unity's bool conversion is false for a destroyed object, so a pick that has
                    // already been destroyed is not handed back.
                    if (result)
                    {
                        tcs.TrySetResult(result);
                    }

                    // When the pick was valid, the task is already complete and this second
                    // TrySetResult does nothing. Otherwise it completes the task with null.
                    tcs.TrySetResult(null);
                }
                catch (Exception ex)
                {
                    CrowdControlMod.mls.LogError($"Error in FindRandomPlayer: {ex.Message}");
                    tcs.TrySetResult(null);
                }
            });

            return await tcs.Task;
        }
    }
}
