/*
 * Starts an INFINITE_STAMINA timer for the request's length, 30 seconds by default, and answers
 * with a timed response; no game call is made here. While it runs, the drain and refill energy
 * effects refuse and a second request gets RETRY.
 */
using System.Threading;

namespace TallaVex.Effects
{
    public class PlayerInfiniteStaminaEffect : BaseEffect
    {
        public PlayerInfiniteStaminaEffect(ControlClient client, CrowdRequest request) : base(client, request) { }

        public override CrowdResponse Execute()
        {
            int dur = 30;

            if (request.duration > 0)
                dur = request.duration / 1000;

            if (TimedThread.isRunning(TimedType.INFINITE_STAMINA))
                return new CrowdResponse(request.GetReqID(), CrowdResponse.Status.STATUS_RETRY, "");

            new Thread(new TimedThread(request.GetReqID(), TimedType.INFINITE_STAMINA, dur * 1000).Run).Start();
            return new TimedResponse(request.GetReqID(), dur * 1000);
        }
    }
}
