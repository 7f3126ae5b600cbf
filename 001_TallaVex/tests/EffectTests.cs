/*
 * Sends each effect code to the running plug-in through the Scene helper and checks the answer
 * status, the game state it leaves behind, and its refusals. Refusals are either FAILURE or RETRY,
 * and which one is used differs from effect to effect. The tests rely on static state shared with
 * the plug-in, such as TimedThread.threads and the CrowdControlMod flags, and they share the
 * Plug-in collection, which xunit runs one test at a time.
 */
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using TallaVex;
using TallaVex.Effects;
using UnityEngine;
using Xunit;

/// <summary>Each effect code through the running plug-in: request in, status and game state out,
/// with the refusals that the effect makes.</summary>
[Collection("Plug-in")]
public class EffectTests
{
    /// <summary>
    /// These match the enum member names that CrowdResponse writes as strings.
    /// </summary>
    private const string Success = "STATUS_SUCCESS", Failure = "STATUS_FAILURE", Retry = "STATUS_RETRY";

    /// <summary>
    /// A kill is answered before the avatar goes inactive, so this waits for the deactivation.
    /// </summary>
    private static void Kill(Scene scene)
    {
        Assert.Equal(Success, scene.Status("kill"));
        scene.Until(() => !scene.World.LocalAvatar.gameObject.activeSelf);
    }

    [Fact]
    public void Heal_RaisesHealth_RefusedAtFull()
    {
        using var scene = new Scene();
        // Starting at 40 leaves room to heal; the heal brings health to the full 100, so a second
        // heal is refused.
        scene.Health.Health = 40;
        Assert.Equal(Success, scene.Status("heal"));
        Assert.Equal(100, scene.Health.Health);
        // The effect's "CC Healed" mission text appears with the CrowdControl label that the
        // MissionText patch puts in place of the "CC " prefix.
        scene.Until(() => scene.World.Mission.Text.text == "<b>CrowdControl: </b> Healed");
        Assert.Equal(Failure, scene.Status("heal"));
    }

    [Fact]
    public void Hurt_LowersHealth_RefusedBelow26OrInvincible()
    {
        using var scene = new Scene();
        Assert.Equal(Success, scene.Status("hurt"));
        // A hurt takes 25, 100 down to 75. At exactly 25 it is refused, so a hurt never brings
        // health to 0.
        Assert.Equal(75, scene.Health.Health);
        scene.Health.Health = 25;
        Assert.Equal(Failure, scene.Status("hurt"));
        scene.Health.Health = 80;
        // Only the running invincible timer matters here, not its answer; the refused hurt leaves
        // health at 80.
        scene.Status("invincible", Scene.Timed);
        Assert.Equal(Failure, scene.Status("hurt"));
        Assert.Equal(80, scene.Health.Health);
    }

    [Fact]
    public void Kill_KillsTheAvatar_RefusedInvincibleOrInCooldown_RetriedWhilePraising()
    {
        using var scene = new Scene();
        scene.Status("invincible", Scene.Timed);
        Assert.Equal(Failure, scene.Status("kill"));
        // Waits for the INVINCIBLE timer to run out before testing the praise case.
        scene.Until(() => !TimedThread.isRunning(TimedType.INVINCIBLE));
        scene.Status("praise");
        // While praise runs, kill gets RETRY rather than FAILURE.
        Assert.Equal(Retry, scene.Status("kill"));
        scene.Until(() => !TimedThread.isRunning(TimedType.PRAISE));

        JObject killed = scene.Send("kill");
        Assert.Equal(Success, (string)killed["status"]);
        // The kill answer carries 4000 as timeRemaining although no duration was sent.
        Assert.Equal(4000, (int)killed["timeRemaining"]);
        scene.Until(() => !scene.World.LocalAvatar.gameObject.activeSelf);
        // isDisabled is private, so it is read through Harmony's Traverse.
        Assert.True(Traverse.Create(scene.World.LocalAvatar).Field("isDisabled").GetValue<bool>());
        Assert.Equal(0, scene.Health.Health);
        Assert.Equal(Failure, scene.Status("kill"));
    }

    [Fact]
    public void Revive_BringsTheDeadBack_RefusedForTheLiving()
    {
        using var scene = new Scene();
        // Revive is refused while the avatar is alive. After a kill it brings back the active
        // object, clears isDisabled and restores health to 100.
        Assert.Equal(Failure, scene.Status("revive"));
        Kill(scene);
        Assert.Equal(Success, scene.Status("revive"));
        Assert.True(scene.World.LocalAvatar.gameObject.activeSelf);
        Assert.False(Traverse.Create(scene.World.LocalAvatar).Field("isDisabled").GetValue<bool>());
        Assert.Equal(100, scene.Health.Health);
    }

    [Fact]
    public void Invincible_TurnsGodModeOn_RetriedWhileRunning_RefusedWhileDead()
    {
        using var scene = new Scene();
        Assert.Equal(Success, scene.Status("invincible", Scene.Timed));
        // GodMode on PlayerHealth follows the flag on a later frame, so the test waits for it.
        scene.Until(() => scene.Health.GodMode);
        Assert.Equal(Retry, scene.Status("invincible", Scene.Timed));
        scene.Until(() => !scene.Health.GodMode);
        Kill(scene);
        // Once the avatar is dead, invincible is refused outright instead of retried.
        Assert.Equal(Failure, scene.Status("invincible", Scene.Timed));
    }

    [Fact]
    public void InfiniteStamina_HoldsTheFlagForItsTime_RetriedWhileRunning()
    {
        using var scene = new Scene();
        JObject answer = scene.Send("infinite_stamina", Scene.Timed);
        Assert.Equal(Success, (string)answer["status"]);
        Assert.Equal(Scene.Timed, (int)answer["timeRemaining"]);
        // Already true when the answer arrives, because the TimedThread constructor calls tick
        // before the effect replies.
        Assert.True(CrowdControlMod.infiniteStamina);
        Assert.Equal(Retry, scene.Status("infinite_stamina", Scene.Timed));
    }

    [Theory]
    [InlineData("anti_gravity", TimedType.ANTI_GRAVITY, Failure)]
    [InlineData("disable_crouch", TimedType.DISABLE_CROUCH, Failure)]
    [InlineData("feather", TimedType.FEATHER, Retry)]
    [InlineData("speed", TimedType.SPEED, Failure)]
    [InlineData("disable_input", TimedType.DISABLE_INPUT, Failure)]
    public void MovementEffect_RunsForItsTime_RefusedWhileRunning(string code, TimedType type, string again)
    {
        using var scene = new Scene();
        PlayerController controller = scene.Controller;
        // Picks the PlayerController timer that each code drives; the default arm is
        // disable_input.
        System.Func<float> timer = code switch
        {
            "anti_gravity" => () => controller.antiGravityTimer,
            "disable_crouch" => () => controller.crouchDisableTimer,
            "feather" => () => controller.featherTimer,
            "speed" => () => controller.overrideSpeedTimer,
            _ => () => controller.inputDisableTimer,
        };
        JObject answer = scene.Send(code, Scene.Timed);
        Assert.Equal(Success, (string)answer["status"]);
        Assert.Equal(Scene.Timed, (int)answer["timeRemaining"]);
        Assert.True(timer() > 0f);
        // Only speed changes the speed multiplier, to 2; the others leave it at 1.
        Assert.Equal(code == "speed" ? 2f : 1f, controller.overrideSpeedMultiplier);
        // A repeat while running gets RETRY for feather and FAILURE for the other four.
        Assert.Equal(again, scene.Status(code, Scene.Timed));
        // The effect has ended only when both its TimedThread and its controller timer are done,
        // the timer back at exactly 0.
        scene.Until(() => !TimedThread.isRunning(type) && timer() == 0f);
    }

    [Fact]
    public void DisableInput_RefusesTheOtherMovementEffects()
    {
        using var scene = new Scene();
        Assert.Equal(Success, scene.Status("disable_input", Scene.Timed));
        foreach (string code in new[] { "anti_gravity", "disable_crouch", "feather", "speed" })
        {
            Assert.Equal(Failure, scene.Status(code, Scene.Timed));
        }
        // None of the refused effects started its timer, so their sum stays 0.
        Assert.Equal(0f, scene.Controller.antiGravityTimer + scene.Controller.crouchDisableTimer + scene.Controller.featherTimer + scene.Controller.overrideSpeedTimer);
    }

    [Fact]
    public void DrainEnergy_EmptiesIt_RefusedWhenEmptyOrInfinite()
    {
        using var scene = new Scene();
        Assert.Equal(Success, scene.Status("drain_energy"));
        // Drain empties energy to 0, and a drain with nothing left is refused.
        Assert.Equal(0f, scene.Controller.EnergyCurrent);
        Assert.Equal(Failure, scene.Status("drain_energy"));
        scene.Controller.EnergyCurrent = 20f;
        scene.Status("infinite_stamina", Scene.Timed);
        // With infinite stamina running, drain is refused and energy stays at 20.
        Assert.Equal(Failure, scene.Status("drain_energy"));
        Assert.Equal(20f, scene.Controller.EnergyCurrent);
    }

    [Fact]
    public void RefillEnergy_FillsIt_RefusedAtFull_RetriedWhileInfinite()
    {
        using var scene = new Scene();
        // Refused right away because energy starts full; refill then raises 5 back to 40.
        Assert.Equal(Failure, scene.Status("refill_energy"));
        scene.Controller.EnergyCurrent = 5f;
        Assert.Equal(Success, scene.Status("refill_energy"));
        Assert.Equal(40f, scene.Controller.EnergyCurrent);
        scene.Controller.EnergyCurrent = 5f;
        scene.Status("infinite_stamina", Scene.Timed);
        // With infinite stamina running, refill gets RETRY, unlike drain, which is refused.
        Assert.Equal(Retry, scene.Status("refill_energy"));
    }

    [Fact]
    public void Teleport_MovesOntoAnotherPlayer_RefusedWhenAlone()
    {
        using var scene = new Scene();
        Assert.Equal(Success, scene.Status("teleport"));
        Assert.Equal(new Vector3(10f, 0f, 0f), scene.World.LocalAvatar.transform.position);
        // Once the guest is removed from the player list, no other player is left to teleport to.
        GameDirector.instance.PlayerList.Remove(scene.World.OtherAvatar);
        Assert.Equal(Failure, scene.Status("teleport"));
    }

    [Fact]
    public void TeleportExtraction_MovesAboveTheExtractionPoint()
    {
        using var scene = new Scene();
        Assert.Equal(Success, scene.Status("teleport_extraction"));
        // The extraction point is at (0, 0, 30); the avatar lands 5 units above it.
        Assert.Equal(new Vector3(0f, 5f, 30f), scene.World.LocalAvatar.transform.position);
    }

    [Fact]
    public void Praise_SaysALineWithHappyEyes_RetriedWhilePraising()
    {
        using var scene = new Scene();
        JObject answer = scene.Send("praise");
        Assert.Equal(Success, (string)answer["status"]);
        Assert.Equal(3000, (int)answer["timeRemaining"]);
        // Praise writes one chat line, and Assert.Single also checks that no other line was
        // logged.
        Assert.Contains("CROWD CONTROL", Assert.Single(ChatManager.instance.chatLog));
        Assert.Equal(PlayerHealth.EyeOverrideState.Happy, scene.Health.eyeOverride);
        Assert.Equal(Retry, scene.Status("praise"));
    }

    [Theory]
    [InlineData("spawn_Bread", "BreadGroup(Clone)")]
    [InlineData("spawn_Milk", "MilkGroup(Clone)")]
    public void Spawn_PutsTheValuableNearThePlayer_RefusedWhenDead(string code, string spawned)
    {
        using var scene = new Scene();
        Assert.Equal(Success, scene.Status(code));
        scene.Until(() => GameObject.Find(spawned) != null);
        // The spawned group appears within 2 units of the local avatar at the origin.
        Assert.True(Vector3.Distance(GameObject.Find(spawned).transform.position, Vector3.zero) < 2f);
        // Substring(6) drops "spawn_", so the expected text ends in " Spawned Bread" or " Spawned
        // Milk".
        scene.Until(() => scene.World.Mission.Text.text.EndsWith(" Spawned " + code.Substring(6)));
        Kill(scene);
        Assert.Equal(Failure, scene.Status(code));
    }

    [Fact]
    public void SpawnEnemy_AddsAStunnedRobe_RefusedWhenDead()
    {
        using var scene = new Scene();
        Assert.Equal(Success, scene.Status("spawn_enemy"));
        EnemyParent enemy = Assert.Single(EnemyDirector.instance.enemiesSpawned);
        Assert.Equal(EnemyRobe.State.Stun, enemy.GetComponent<EnemyRobe>().currentState);
        // The robe appears 2 units along z from the avatar at the origin, in the stun state.
        Assert.True(Vector3.Distance(new Vector3(0f, 0f, 2f), enemy.transform.position) < 0.01f);
        Kill(scene);
        Assert.Equal(Failure, scene.Status("spawn_enemy"));
        // The refused spawn after death adds no second enemy.
        Assert.Single(EnemyDirector.instance.enemiesSpawned);
    }

    [Fact]
    public void DestroyValuable_BreaksOneNearby_RefusedWithNoneWithin5Units()
    {
        using var scene = new Scene();
        Assert.Equal(Success, scene.Status("destroy_valuable"));
        // The break is not instant, so frames are run before counting; exactly one of the two
        // valuables is gone.
        scene.RunFor(60);
        Assert.Single(scene.World.Valuables, v => v == null);
        // From (0, 0, -10), the remaining valuables are about 10.2 and 13 units away, both beyond
        // 5, so the next request is refused and nothing more breaks.
        scene.World.LocalAvatar.transform.position = new Vector3(0f, 0f, -10f);
        Assert.Equal(Failure, scene.Status("destroy_valuable"));
        Assert.Single(scene.World.Valuables, v => v == null);
    }

    [Theory]
    [InlineData("increase_haul", 1100, 99999999)]
    [InlineData("decrease_haul", 900, 1)]
    public void Haul_MovesTheGoalByTenPercent_RefusedPastTheLimits(string code, int expected, int limit)
    {
        using var scene = new Scene();
        Assert.Equal(Success, scene.Status(code));
        Assert.Equal(expected, scene.World.Extraction.haulGoal);
        scene.World.Extraction.haulGoal = limit;
        Assert.Equal(Failure, scene.Status(code));
        Assert.Equal(limit, scene.World.Extraction.haulGoal);
    }

    [Theory]
    [InlineData("upgrade_energy", "Energy")]
    [InlineData("upgrade_health", "Health")]
    [InlineData("upgrade_map", "MapPlayerCount")]
    [InlineData("upgrade_jump", "ExtraJump")]
    [InlineData("upgrade_grabrange", "GrabRange")]
    [InlineData("upgrade_grabstrength", "GrabStrength")]
    [InlineData("upgrade_sprint", "SprintSpeed")]
    [InlineData("upgrade_throw", "ThrowStrength")]
    [InlineData("upgrade_tumble", "TumbleLaunch")]
    public void Upgrade_CountsTheUpgradeForThePlayer(string code, string upgrade)
    {
        using var scene = new Scene();
        Assert.Equal(Success, scene.Status(code));
        // Upgrades are counted per pair of steamID and upgrade name; one upgrade leaves a single
        // entry, 1 for steam-1.
        Assert.Equal(1, Object.FindObjectOfType<PunManager>().upgrades[("steam-1", upgrade)]);
        Assert.Single(Object.FindObjectOfType<PunManager>().upgrades);
    }

    [Fact]
    public void Upgrade_OfAnUnknownType_IsRefused()
    {
        using var scene = new Scene();
        // No request code maps to this upgrade, so the effect is built directly, with no client,
        // to reach its refusal.
        CrowdResponse answer = new UpgradePlayerEffect(null, new CrowdRequest { id = 1, code = "upgrade_wings" }).Execute();
        Assert.Equal(CrowdResponse.Status.STATUS_FAILURE, answer.status);
        Assert.Equal("Invalid upgrade type", answer.message);
    }
}
