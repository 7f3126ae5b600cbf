namespace TallaVex;

/// <summary>
/// timeRemaining starts equal to dur, and the base class receives id, status and message.
/// </summary>
public class TimedResponse : CrowdResponse
{
	/// <summary>Amount of time remaining from original value</summary>
	public int timeRemaining;

	/// <summary>
	/// Create and initialize the request data.
	/// </summary>
	public TimedResponse(int id, int dur, Status status = Status.STATUS_SUCCESS, string message = "") : base(id, status, message) { timeRemaining = dur; }
}
