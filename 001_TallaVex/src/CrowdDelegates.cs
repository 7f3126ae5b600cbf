namespace TallaVex
{
    using TallaVex.Effects;

	public delegate CrowdResponse CrowdDelegate(ControlClient client, CrowdRequest req);

	public static class CrowdDelegates
	{
		/// <summary>How long an effect waits for the host's reply, in milliseconds.</summary>
		public static int SERVER_TIMEOUT = 5000;
	}

	// Timed Effects
	public enum TimedType
	{
		INVINCIBLE,
		INFINITE_STAMINA,
		ANTI_GRAVITY,
		DISABLE_CROUCH,
        DISABLE_INPUT,
        FEATHER,
        SPEED,
        PRAISE,
        KILL
    }
}
