// Stand-in for the game's player classes: the avatar (identity, alive or disabled), its health
// (with god mode and eye overrides) and the local controller (energy, timed movement states).
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class PlayerAvatar : MonoBehaviour
{
    public string steamID;
    public string playerName;
    private bool isDisabled;

    public PhotonView photonView => GetComponent<PhotonView>();

    /// <summary>This process's own avatar in GameDirector's list, alive or not.</summary>
    internal static PlayerAvatar Local =>
        GameDirector.instance == null ? null : GameDirector.instance.PlayerList.FirstOrDefault(a => a != null && a.photonView != null && a.photonView.IsMine);

    internal void Die()
    {
        GetComponent<PlayerHealth>().Health = 0;
        isDisabled = true;
        gameObject.SetActive(false);
    }

    public void Revive(bool revivedByTruck)
    {
        PlayerHealth health = GetComponent<PlayerHealth>();
        health.Health = health.MaxHealth;
        isDisabled = false;
        gameObject.SetActive(true);
    }
}

public class PlayerHealth : MonoBehaviour
{
    public enum EyeOverrideState { None, Happy }

    [SerializeField] private int health = 100;
    [SerializeField] private int maxHealth = 100;
    private bool godMode;
    public EyeOverrideState eyeOverride;
    public float eyeOverrideTimer;

    /// <summary>Stand-in API: the private health for hosts and tests.</summary>
    public int Health { get => health; set => health = value; }
    public int MaxHealth => maxHealth;
    public bool GodMode => godMode;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (eyeOverrideTimer > 0f && (eyeOverrideTimer -= Time.deltaTime) <= 0f)
        {
            eyeOverride = EyeOverrideState.None;
        }
    }

    public void HealOther(int healAmount, bool effect) => health = Mathf.Min(maxHealth, health + healAmount);

    public void HurtOther(int damage, Vector3 hurtPosition, bool savingGrace, int enemyIndex)
    {
        if (!godMode)
        {
            health = Mathf.Max(0, health - damage);
        }
    }

    public void EyeMaterialOverride(EyeOverrideState state, float time)
    {
        eyeOverride = state;
        eyeOverrideTimer = time;
    }

    public void EyeMaterialOverrideRPC(EyeOverrideState state) => eyeOverride = state;
}

public class PlayerController : MonoBehaviour
{
    public bool sprinting;
    public bool Sliding;
    public float EnergyStart = 40f;
    public float EnergyCurrent = 40f;
    public float EnergyDrainPerSecond = 10f;
    public float antiGravityTimer, crouchDisableTimer, inputDisableTimer, featherTimer, overrideSpeedTimer;
    public float overrideSpeedMultiplier = 1f;

    /// <summary>Sprinting and sliding use energy.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        if (sprinting || Sliding)
        {
            EnergyCurrent = Mathf.Max(0f, EnergyCurrent - EnergyDrainPerSecond * Time.deltaTime);
        }
    }

    /// <summary>The timed movement states run out.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        float dt = Time.deltaTime;
        antiGravityTimer = Mathf.Max(0f, antiGravityTimer - dt);
        crouchDisableTimer = Mathf.Max(0f, crouchDisableTimer - dt);
        inputDisableTimer = Mathf.Max(0f, inputDisableTimer - dt);
        featherTimer = Mathf.Max(0f, featherTimer - dt);
        overrideSpeedTimer = Mathf.Max(0f, overrideSpeedTimer - dt);
        if (overrideSpeedTimer == 0f)
        {
            overrideSpeedMultiplier = 1f;
        }
    }

    public void AntiGravity(float time) => antiGravityTimer = time;

    public void CrouchDisable(float time) => crouchDisableTimer = time;

    public void InputDisable(float time) => inputDisableTimer = time;

    public void Feather(float time) => featherTimer = time;

    public void OverrideSpeed(float speedMultiplier, float time)
    {
        overrideSpeedMultiplier = speedMultiplier;
        overrideSpeedTimer = time;
    }
}
