/*
 * Marks the local player invincible for a time by starting an INVINCIBLE timer, which
 * PlayerHurtEffect checks before it deals damage. Execute refuses when a KILL timer runs or no
 * local player exists. It then queues an async action that confirms the avatar exists, checks the
 * timer again and starts it, and blocks on a completion source for that outcome. Success is
 * answered with a plain success status, not a timed response.
 */
using System.Threading;
using System.Threading.Tasks;
using Photon.Pun;

namespace TallaVex.Effects
{
    public class PlayerInvincibleEffect : BaseEffect
    {
        public PlayerInvincibleEffect(ControlClient client, CrowdRequest request) : base(client, request) { }

        public override CrowdResponse Execute()
        {
            if (TimedThread.isRunning(TimedType.KILL))
                return new CrowdResponse(request.GetReqID(), CrowdResponse.Status.STATUS_FAILURE, "Cannot make player invincible when they are dead.");

            // A null local player becomes -1 and is refused with the same message as a dead
            // player.
            int localActorID = PhotonNetwork.LocalPlayer?.ActorNumber ?? -1;
            if (localActorID == -1)
                return new CrowdResponse(request.GetReqID(), CrowdResponse.Status.STATUS_FAILURE, "Cannot make player invincible when they are dead.");

            // A running invincibility asks for a retry here, while the same check inside the
            // queued action fails instead.
            if (TimedThread.isRunning(TimedType.INVINCIBLE))
                return new CrowdResponse(request.GetReqID(), CrowdResponse.Status.STATUS_RETRY);

            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            string responseMessage = "";
            CrowdControlMod.ActionQueue.Enqueue(async () =>
            {
                try
                {
                    var avatar = await HelperUtils.FindPlayerAvatarByNumber(localActorID);
                    if (avatar == null)
                    {
                        responseMessage = "Cannot make player invincible when they are dead.";
                        tcs.TrySetResult(false);
                        return;
                    }

                    int dur = 30;

                    if (request.duration > 0)
                        dur = request.duration / 1000;

                    // Checked again after the avatar lookup, since another request could have
                    // started the timer after the first check.
                    if (TimedThread.isRunning(TimedType.INVINCIBLE))
                    {
                        tcs.TrySetResult(false);
                        return;
                    }

                    new Thread(new TimedThread(request.GetReqID(), TimedType.INVINCIBLE, dur * 1000).Run).Start();
                    tcs.TrySetResult(true);
                }
                catch (System.Exception e)
                {
                    CrowdControlMod.mls.LogError($"Error making player invincible: {e}");
                    tcs.TrySetResult(false);
                }
            });

            bool success = tcs.Task.Result;
            // The message is attached only to a failure.
            return new CrowdResponse(request.GetReqID(), success ? CrowdResponse.Status.STATUS_SUCCESS : CrowdResponse.Status.STATUS_FAILURE, success ? "" : responseMessage);
        }
    }
}
