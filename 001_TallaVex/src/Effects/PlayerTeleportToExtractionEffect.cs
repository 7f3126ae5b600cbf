/*
 * Teleports the local player to one of the level's extraction points, chosen at random. The search
 * and the move both run inside a queued action, and Execute blocks on its result. It answers
 * success only when a point existed and the move did not throw.
 */
using Newtonsoft.Json;
using System;
using UnityEngine;
using System.Threading.Tasks;
using MyBox;

namespace TallaVex.Effects
{
    public class PlayerTeleportToExtractionEffect : BaseEffect
    {
        public PlayerTeleportToExtractionEffect(ControlClient client, CrowdRequest request)
            : base(client, request) { }

        public override CrowdResponse Execute()
        {
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            CrowdControlMod.ActionQueue.Enqueue(() =>
            {
                try
                {
                    var playerController = Singleton<PlayerController>.Instance;
                    var extractionPoints = UnityEngine.Object.FindObjectsOfType<ExtractionPoint>();

                    // A level with no extraction points fails the request with the same message
                    // the avatar teleport uses.
                    if (extractionPoints.Length == 0)
                    {
                        tcs.TrySetResult(false);
                        return;
                    }

                    // Select a random extraction point
                    var index = UnityEngine.Random.Range(0, extractionPoints.Length);

                    // The integer overload of Random.Range excludes its upper bound, so with three
                    // points the index is 0, 1 or 2 and never goes out of range.
                    var extractionPoint = extractionPoints[index];

                    // Teleport the player to the random extraction point with a height adjustment
                    playerController.transform.position = extractionPoint.transform.position + Vector3.up * 5f;
                    tcs.TrySetResult(true);
                }
                catch (System.Exception e)
                {
                    CrowdControlMod.mls.LogError($"Error teleporting player to extraction point: {e}");
                    tcs.TrySetResult(false);
                }
            });

            var result = tcs.Task.Result;

            return new CrowdResponse(request.GetReqID(), result ? CrowdResponse.Status.STATUS_SUCCESS : CrowdResponse.Status.STATUS_FAILURE, result ? "" : "Unable to find teleport target at this time.");
        }
    }
}
