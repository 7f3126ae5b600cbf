using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace TallaVex
{
    /// <summary>
    /// The answer to one request, sent back to the control server as JSON.
    /// </summary>
    public class CrowdResponse
    {
        public enum Status
        {
            STATUS_SUCCESS,
            STATUS_FAILURE,
            STATUS_RETRY
        }

        public int id;

        [JsonConverter(typeof(StringEnumConverter))]
        public Status status;

        public string message;

        public CrowdResponse(int id, Status status, string message = "")
        {
            this.id = id;
            this.status = status;
            this.message = message;
        }
    }
}
