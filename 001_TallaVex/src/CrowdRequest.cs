namespace TallaVex
{
    /// <summary>
    /// One effect request from the control server: its id, the effect code and, for timed
    /// effects, the duration in milliseconds.
    /// </summary>
    public class CrowdRequest
    {
        public int id;
        public string code;
        public int duration;

        public int GetReqID()
        {
            return id;
        }
    }
}
