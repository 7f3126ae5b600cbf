/*
 * Holds the client and request that every effect subclass shares; subclasses implement Execute,
 * and CreateResponse tags any status and message with the request's ID from GetReqID.
 */
using Photon.Pun;
using UnityEngine;

namespace TallaVex.Effects
{
    public abstract class BaseEffect
    {
        protected readonly ControlClient client;
        protected readonly CrowdRequest request;

        public abstract CrowdResponse Execute();

        protected BaseEffect(ControlClient client, CrowdRequest request)
        {
            this.client = client;
            this.request = request;
        }

        protected CrowdResponse CreateResponse(CrowdResponse.Status status, string message = "")
        {
            return new CrowdResponse(request.GetReqID(), status, message);
        }
    }
}
