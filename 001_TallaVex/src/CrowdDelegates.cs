namespace TallaVex
{
    using TallaVex.Effects.Entities;
    using TallaVex.Effects;

	public delegate CrowdResponse CrowdDelegate(ControlClient client, CrowdRequest req);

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
