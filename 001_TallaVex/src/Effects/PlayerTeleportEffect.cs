/*
 * Moves the local player to the position of an avatar that HelperUtils.FindRandomAvatar picks,
 * given the local actor number. The lookup blocks the calling thread, the move runs on the action
 * queue, and Execute waits for that queued action before it answers.
 */
using System.Threading.Tasks;
using HarmonyLib;
using MyBox;
using Newtonsoft.Json;
using Photon.Pun;
using UnityEngine;

namespace TallaVex.Effects
{
    public class PlayerTeleportEffect : BaseEffect
    {
        public PlayerTeleportEffect(ControlClient client, CrowdRequest request)
            : base(client, request) { }

        public override CrowdResponse Execute()
        {
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var teleportTarget = HelperUtils.FindRandomAvatar(PhotonNetwork.LocalPlayer.ActorNumber).Result;

            CrowdControlMod.ActionQueue.Enqueue(() =>
            {
                try
                {
                    var playerController = Singleton<PlayerController>.Instance;

                    // When no avatar was found, the request fails with the "Unable to find
                    // teleport target" message and the player does not move.
                    if (teleportTarget == null)
                    {
                        tcs.TrySetResult(false);
                        return;
                    }

                    playerController.transform.position = teleportTarget.transform.position;

                    tcs.TrySetResult(true);
                }
                catch (System.Exception e)
                {
                    CrowdControlMod.mls.LogError($"Error teleporting player to extraction point: {e}");
                    tcs.TrySetResult(false);
                }
            });

            // Blocks until the queued action has set the result, and both failure branches set
            // false.
            var result = tcs.Task.Result;

            return new CrowdResponse(request.GetReqID(), result ? CrowdResponse.Status.STATUS_SUCCESS : CrowdResponse.Status.STATUS_FAILURE, result ? "" : "Unable to find teleport target at this time.");
        }
    }
}
