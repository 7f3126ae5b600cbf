/*
 * Holds the rest of the effects and the Harmony patches that carry out the flag-based ones. Many
 * timed effects here only set and clear a static flag on Base, refusing to start while a
 * conflicting flag is set (giant vs tiny, fast vs slow, the roll modes). Others overwrite player
 * base stats on every update or poll and write them back to 1 on stop. The patches at the end hook
 * enemy and projectile updates, damage, input, dodge rolls and bullet-script ticks. They read the
 * same flags on every call, so an effect takes hold or lets go as soon as its flag changes.
 */
using System;
using WarpWorld.CrowdControl;
using ML_CrowdControl.Effects;
using ML_CrowdControl.Effects.Data;
using ML_CrowdControl;
using ML_CrowdControl.Classes;
using UnityEngine;
using HarmonyLib;
using System.Security.Cryptography;
using TestEffectPack;

namespace TestEffectPack
{
    //gun sizes
    [MLCC_TimedEffectData(
    ID = "GiantBullets",
    Name = "Giant Bullets",
    Duration = 60,
    Price = 50,
    Morality = Morality.moral,
    Description = "Make all bullets huge",
    Categories = new string[1] { "Bullets" })]
    class GiantBullets : MLCC_TimedEffect
    {
        public override EffectResult OnStart(CCEffectInstance effectInstance)
        {
            // Refused while the tiny-bullet flag or its own flag is set, so the two size effects
            // never fight over PlayerBulletScale.
            if (!Base.isReady() || Base.tinyBullets || Base.giantBullets) return EffectResult.RetryTemporary;

            Base.giantBullets = true;

            return EffectResult.Success;
        }

        public override bool OnStop(CCEffectInstance effectInstance, bool force)
        {
            PlayerController player = Base.player();
            // Both stats return to a fixed base of 1, not to a value saved at start.
            player.stats.SetBaseStatValue(PlayerStats.StatType.PlayerBulletScale, 1, player);
            player.stats.SetBaseStatValue(PlayerStats.StatType.Damage, 1, player);
            Base.giantBullets = false;
            return true;
        }

        public override void OnUpdate()
        {
            PlayerController player = Base.player();

            // Rewritten on every update rather than once, so scale 7 and damage 2 hold even if
            // something else changes these base stats meanwhile.
            player.stats.SetBaseStatValue(PlayerStats.StatType.PlayerBulletScale, 7, player);
            player.stats.SetBaseStatValue(PlayerStats.StatType.Damage, 2, player);
        }

        public override bool ShouldRun()
        {
            return Base.isReady();
        }
    }
    //giant enemies
    [MLCC_TimedEffectData(
    ID = "GiantEnemies",
    Name = "Giant Enemies",
    Duration = 60,
    Price = 50,
    Morality = Morality.lewd,
    Description = "All enemies, inlcuding bosses, are now giant sized!",
    Categories = new string[1] { "Enemies" })]
    class GiantEnemies : MLCC_TimedEffect
    {
        public override EffectResult OnStart(CCEffectInstance effectInstance)
        {
            // Only sets the flag; EnemyScalePatch applies the 2.2 scale on every AIActor update,
            // so enemies that appear during the effect are scaled too. Refusing while the
            // tiny-enemy flag is set keeps the two scales from alternating.
            if (!Base.isReady() || Base.tinyEnemies || Base.giantEnemies) return EffectResult.RetryTemporary;

            Base.giantEnemies = true;

            return EffectResult.Success;
        }

        public override bool OnStop(CCEffectInstance effectInstance, bool force)
        {
            Base.giantEnemies = false;
            return true;
        }

        public override bool ShouldRun()
        {
            return Base.isReady();
        }
    }
    //low accuracy
    [MLCC_TimedEffectData(
    ID = "LowAccuracy",
    Name = "Low Accuracy",
    Duration = 60,
    Price = 50,
    Morality = Morality.lewd,
    Description = "Significantly lower the player's accuracy",
    Categories = new string[1] { "Bullets" })]
    class LowAccuracy : MLCC_TimedEffect
    {
        public override EffectResult OnStart(CCEffectInstance effectInstance)
        {
            // Starts unconditionally and sets no flag; the stat is written in ShouldRun, not in
            // OnUpdate.
            return EffectResult.Success;
        }

        public override bool OnStop(CCEffectInstance effectInstance, bool force)
        {
            PlayerController player = Base.player();
            player.stats.SetBaseStatValue(PlayerStats.StatType.Accuracy, 1, player);
            return true;
        }

        public override bool ShouldRun()
        {
            if (!Base.isReady()) return false;

            PlayerController player = Base.player();
            // The Accuracy base stat is set to 6 each time ShouldRun is called while the game is
            // ready; OnStop writes 1 back.
            player.stats.SetBaseStatValue(PlayerStats.StatType.Accuracy, 6, player);

            return true;
        }
    }
    //fast reload
    [MLCC_TimedEffectData(
    ID = "FastReload",
    Name = "Fast Reload",
    Duration = 60,
    Price = 50,
    Morality = Morality.moral,
    Description = "Speed up reload time",
    Categories = new string[1] { "Reloading" })]
    class FastReload : MLCC_TimedEffect
    {
        public override EffectResult OnStart(CCEffectInstance effectInstance)
        {
            // Base.reload guards against two instances at once; the stat itself is forced in
            // OnUpdate.
            if (!Base.isReady() || Base.reload) return EffectResult.RetryTemporary;

            Base.reload = true;

            return EffectResult.Success;
        }

        public override bool OnStop(CCEffectInstance effectInstance, bool force)
        {
            PlayerController player = Base.player();

            player.stats.SetBaseStatValue(PlayerStats.StatType.ReloadSpeed, 1, player);
            Base.reload = false;

            return true;
        }

        public override void OnUpdate()
        {
            PlayerController player = Base.player();

            // ReloadSpeed is forced to 0.2 every update. As with GiantBullets, OnStop writes a
            // fixed 1 and clears the flag.
            player.stats.SetBaseStatValue(PlayerStats.StatType.ReloadSpeed, 0.2f, player);
        }

        public override bool ShouldRun()
        {
            return Base.isReady();
        }
    }
    //infinite ammo
    [MLCC_TimedEffectData(
    ID = "InfiniteAmmo",
    Name = "Infinite Ammo",
    Duration = 60,
    Price = 50,
    Morality = Morality.moral,
    Description = "Infinite ammo for all guns",
    Categories = new string[1] { "Gun" })]
    class InfiniteAmmo : MLCC_TimedEffect
    {
        public override EffectResult OnStart(CCEffectInstance effectInstance)
        {
            if (!Base.isReady()) return EffectResult.RetryTemporary;

            PlayerController player = Base.player();
            // Only guns in the inventory when the effect starts are marked.
            for (int i = 0; i < player.inventory.AllGuns.Count; i++)
            {
                player.inventory.AllGuns[i].InfiniteAmmo = true;
            }
            return EffectResult.Success;
        }

        public override bool OnStop(CCEffectInstance effectInstance, bool force)
        {
            PlayerController player = Base.player();
            for (int i = 0; i < player.inventory.AllGuns.Count; i++)
            {
                // Guns flagged StarterGunForAchievement keep InfiniteAmmo true when the effect
                // ends; every other gun has it switched off, whatever it was before.
                if (!player.inventory.AllGuns[i].StarterGunForAchievement)
                {
                    player.inventory.AllGuns[i].InfiniteAmmo = false;
                }
            }
            return true;
        }

        public override bool ShouldRun()
        {
            return Base.isReady();
        }
    }
    //fast bullets
    [MLCC_TimedEffectData(
    ID = "FastBullets",
    Name = "Fast Bullets",
    Duration = 60,
    Price = 50,
    Morality = Morality.moral,
    Description = "Speed up all bullets",
    Categories = new string[1] { "Bullets" })]
    class FastBullets : MLCC_TimedEffect
    {
        public override EffectResult OnStart(CCEffectInstance effectInstance)
        {
            // Refused while slow or fast bullets are active. The flag drives ProjectilePatch
            // (speed 50, range 75) and BulletPatch (speed 20 for moving script bullets).
            if (!Base.isReady() || Base.slowBullets || Base.fastBullets ) return EffectResult.RetryTemporary;

            Base.fastBullets = true;
            return EffectResult.Success;
        }

        public override bool OnStop(CCEffectInstance effectInstance, bool force)
        {
            Base.fastBullets = false;
            return true;
        }

        public override bool ShouldRun()
        {
            return Base.isReady();
        }
    }

    //fastroll
    [MLCC_TimedEffectData(
    ID = "FastDodgeRolls",
    Name = "Fast Dodge Rolls",
    Duration = 60,
    Price = 50,
    Morality = Morality.moral,
    Description = "Make dodge rolls fast and long",
    Categories = new string[1] { "Rolling" })]
    class FastRolls : MLCC_TimedEffect
    {
        public override EffectResult OnStart(CCEffectInstance effectInstance)
        {
            // Refused while fast, slow or disabled rolls are active; forced rolls may run
            // alongside. DodgeRollSpeedPatch triples the roll speed while the flag is set.
            if (!Base.isReady() || Base.fastRolls || Base.disableRolls || Base.slowRolls) return EffectResult.RetryTemporary;

        Base.fastRolls = true;

            return EffectResult.Success;
        }

        public override bool OnStop(CCEffectInstance effectInstance, bool force)
        {
            Base.fastRolls = false;
            return true;
        }

        public override bool ShouldRun()
        {
            return Base.isReady();
        }
    }

    //forced dodge roll
    [MLCC_TimedEffectData(
    ID = "ForcedRolls",
    Name = "Forced Rolls",
    Duration = 15,
    Price = 50,
    Morality = Morality.lewd,
    Description = "Forced dodgerolls every 1-2 seconds, in random directions",
    Categories = new string[1] { "Rolling" })]
    class ForcedRolls : MLCC_TimedEffect
    {
        public override EffectResult OnStart(CCEffectInstance effectInstance)
        {
            // Refused while rolls are disabled or another forced-roll instance runs; fast and slow
            // roll modes may run alongside.
            if (!Base.isReady() || Base.disableRolls || Base.forcedRolls) return EffectResult.RetryTemporary;

            Base.forcedRolls = true;
            return EffectResult.Success;
        }

        public override bool OnStop(CCEffectInstance effectInstance, bool force)
        {
            Base.forcedRolls = false;
            return true;
        }

        public override void OnUpdate()
        {
            PlayerController player = Base.player();

            // At 100 a roll is forced and rollWait restarts at a random 0..39 before the
            // increment. The next roll therefore comes 61 (r = 39) to 100 (r = 0) updates later;
            // for example, r = 20 leaves 21 and the next roll fires 80 updates on.
            if (Base.rollWait == 100)
            {
                float[,] directions = new float[,] { { 1, 1 }, { 1, 0 }, { 0, 1 }, { 1, -1 }, { -1, 1 }, { -1, 0 }, { 0, -1 }, { -1, -1 } };
                // x and y come from two independent row picks, using column 0 of one row and
                // column 1 of the other. Each axis gets -1, 0 or 1 with weights 3, 2, 3 rather
                // than one of the table's eight pairs.
                int xIndex = Base.rand.Next(0, 8);
                int yIndex = Base.rand.Next(0, 8);
                float direcX = directions[xIndex, 0];
                float direcY = directions[yIndex, 1];

                // Any roll in progress is stopped first so the forced roll starts fresh in the new
                // direction.
                player.ForceStopDodgeRoll();
                player.ForceStartDodgeRoll(new Vector2(direcX, direcY));
                Base.rollWait = Base.rand.Next(0, 40);
            }
            Base.rollWait++;
        }

        public override bool ShouldRun()
        {
            return Base.isReady();
        }
    }
    //disable rolls
    [MLCC_TimedEffectData(
    ID = "DisableRolls",
    Name = "Disable Rolls",
    Duration = 30,
    Price = 50,
    Morality = Morality.lewd,
    Description = "Disable dodge rolling entirely",
    Categories = new string[1] { "Rolling" })]
    class DisableRolls : MLCC_TimedEffect
    {
        public override EffectResult OnStart(CCEffectInstance effectInstance)
        {
            // Refused while any other roll mode is active; DisableDodgeRollPatch then skips
            // StartDodgeRoll for as long as the flag is set.
            if (!Base.isReady() || Base.fastRolls || Base.slowRolls || Base.disableRolls || Base.forcedRolls) return EffectResult.RetryTemporary;

            Base.disableRolls = true;
            return EffectResult.Success;
        }

        public override bool OnStop(CCEffectInstance effectInstance, bool force)
        {
            Base.disableRolls = false;
            return true;
        }

        public override bool ShouldRun()
        {
            return Base.isReady();
        }
    }
    //heal player (no death)
    [MLCC_EffectData(
    ID = "HealPlayer",
    Name = "Heal Player",
    Price = 50,
    Morality = Morality.moral,
    Description = "Heal the player a full heart!",
    Categories = new string[1] { "Player" })]
    class Heal : MLCC_Effect
    {
        public override EffectResult OnTriggerEffect(CCEffectInstance effectInstance)
        {
            // Refused while Base.ohko is set, like GiveArmor and DamagePlayer.
            if (!Base.isReady() || Base.ohko) return EffectResult.RetryTemporary;

            try
            {
                PlayerController player = Base.player();
                float maxHp = player.healthHaver.GetMaxHealth();
                float hp = player.healthHaver.GetCurrentHealth();
                // At least one full heart must be missing. With max 3 and current 2.5, 2.5 > 2 so
                // the heal is retried; at 2 it heals to 3, so health never exceeds the maximum.
                if (hp > maxHp - 1) return EffectResult.RetryTemporary;
                player.healthHaver.ForceSetCurrentHealth(hp + 1);
            }
            catch (Exception e)
            {
                return EffectResult.RetryTemporary;
            }

            return EffectResult.Success;
        }
    }
    //more currency, small and big
    [MLCC_EffectData(
    ID = "GiveMoneySmall",
    Name = "Give Money (Small)",
    Price = 50,
    Morality = Morality.moral,
    Description = "Give the player a small amount of money!",
    Categories = new string[1] { "Money" })]
    class GiveMoneySmall : MLCC_Effect
    {
        public override EffectResult OnTriggerEffect(CCEffectInstance effectInstance)
        {
            if (!Base.isReady()) return EffectResult.RetryTemporary;

            try
            {
                PlayerController player = Base.player();
                if (player.carriedConsumables == null) return EffectResult.RetryTemporary;
                // Random.Next's upper bound is exclusive, so this adds 7..13. A null
                // carriedConsumables is retried instead of throwing.
                player.carriedConsumables.Currency += Base.rand.Next(7, 14);
            }
            catch (Exception e)
            {
                return EffectResult.RetryTemporary;
            }

            return EffectResult.Success;
        }
    }
    [MLCC_EffectData(
    ID = "GiveMoneyLarge",
    Name = "Give Money (Large)",
    Price = 50,
    Morality = Morality.moral,
    Description = "Give the play a large amount of money!",
    Categories = new string[1] { "Money" })]
    class GiveMoneyLarge : MLCC_Effect
    {
        public override EffectResult OnTriggerEffect(CCEffectInstance effectInstance)
        {
            if (!Base.isReady()) return EffectResult.RetryTemporary;

            try
            {
                PlayerController player = Base.player();
                if (player.carriedConsumables == null) return EffectResult.RetryTemporary;
                // For the same reason this adds 20..29.
                player.carriedConsumables.Currency += Base.rand.Next(20, 30);
            }
            catch (Exception e)
            {
                return EffectResult.RetryTemporary;
            }

            return EffectResult.Success;
        }
    }
    //give key
    [MLCC_EffectData(
    ID = "GiveKey",
    Name = "Give a Key",
    Price = 50,
    Morality = Morality.moral,
    Description = "Give the player a key!",
    Categories = new string[1] { "Keys" })]
    class GiveKey : MLCC_Effect
    {
        public override EffectResult OnTriggerEffect(CCEffectInstance effectInstance)
        {
            if (!Base.isReady()) return EffectResult.RetryTemporary;

            try
            {
                PlayerController player = Base.player();
                // There is no null check here; a null carriedConsumables throws and the catch
                // turns it into a retry.
                player.carriedConsumables.KeyBullets += 1;
            }
            catch (Exception e)
            {
                return EffectResult.RetryTemporary;
            }

            return EffectResult.Success;
        }
    }
    //give armor
    [MLCC_EffectData(
    ID = "GiveArmor",
    Name = "Give Armor",
    Price = 50,
    Morality = Morality.moral,
    Description = "Give the player one additional armor",
    Categories = new string[1] { "Armor" })]
    class GiveArmor : MLCC_Effect
    {
        public override EffectResult OnTriggerEffect(CCEffectInstance effectInstance)
        {
            if (!Base.isReady()|| Base.ohko) return EffectResult.RetryTemporary;

            try
            {
                PlayerController player = Base.player();
                player.healthHaver.Armor += 1;
            }
            catch (Exception e)
            {
                return EffectResult.RetryTemporary;
            }

            return EffectResult.Success;
        }
    }
    //give blank
    [MLCC_EffectData(
    ID = "GiveBlank",
    Name = "Give Blank",
    Price = 50,
    Morality = Morality.moral,
    Description = "Give the player a blank bullet!",
    Categories = new string[1] { "Blanks" })]
    class GiveBlank : MLCC_Effect
    {
        public override EffectResult OnTriggerEffect(CCEffectInstance effectInstance)
        {
            // Refused during a blank storm: its OnStop overwrites Blanks with the count saved at
            // start, so a blank given now would be lost.
            if (!Base.isReady()|| Base.blank) return EffectResult.RetryTemporary;

            try
            {
                PlayerController player = Base.player();
                player.Blanks += 1;
            }
            catch (Exception e)
            {
                return EffectResult.RetryTemporary;
            }

            return EffectResult.Success;
        }
    }
}
/*Harmony patches*/
[HarmonyPatch(typeof(AIActor), "Update")]
class EnemyScalePatch
{
    /// <summary>
    /// Runs before every AIActor.Update and rewrites EnemyScale while a size flag is set; returning
    /// true lets the original Update run. Tiny is checked second, so it would win if both flags
    /// were set.
    /// </summary>
    public static bool Prefix(AIActor __instance)
    {
        if (Base.giantEnemies)
        {
            __instance.EnemyScale = new Vector2(2.2f, 2.2f);
        }
        if (Base.tinyEnemies)
        {
            __instance.EnemyScale = new Vector2(0.6f, 0.6f);
        }
        return true;
    }
}


[HarmonyPatch(typeof(HealthHaver), "ApplyDamage")]
class InvinPatch
{
    /// <summary>
    /// Returning false from a Harmony prefix skips ApplyDamage. The primary player's HealthHaver is
    /// shielded by Base.invin; every other HealthHaver counts as an enemy for Base.invinE.
    /// </summary>
    public static bool Prefix(HealthHaver __instance)
    {
        if (Base.invin && __instance == GameManager.Instance.PrimaryPlayer.healthHaver)
        {
            return false;
        }
        else if (Base.invinE && __instance != GameManager.Instance.PrimaryPlayer.healthHaver)
        {
            return false;
        }
        else
        {
            return true;
        }
    }
}

[HarmonyPatch(typeof(Projectile), "Update")]
class ProjectilePatch
{
/// <summary>
/// Runs after each Projectile.Update and overrides direction, speed and range by flag. Later blocks
/// win, so shifting overrides veering and slow overrides fast.
/// </summary>
public static void Postfix(Projectile __instance)
    {
        if (Base.veeringBullets) 
        {
            // Each component is scaled by 10, truncated and clamped to -8..8, then jittered by
            // Next(t - 2, t + 3), which gives t - 2..t + 2, and scaled back. For example, x = 0.95
            // gives 9, clamped to 8, then 6..10, so 0.6..1.0. The resulting vector isn't
            // normalized.
            int tempX = (int) (__instance.Direction.x * 10);
            if (tempX < -8) tempX = -8;
            if (tempX > 8) tempX = 8;
            float directionX = Base.rand.Next(tempX - 2, tempX + 3);

            int tempY = (int) (__instance.Direction.y * 10);
            if (tempY < -8) tempY = -8;
            if (tempY > 8) tempY = 8;
            float directionY = Base.rand.Next(tempY - 2, tempY + 3);

            __instance.Direction = new Vector2(directionX / 10, directionY / 10);
        }
        if (Base.shiftingBullets)
        {
            __instance.baseData.range = 75;
            int[,] directions = new int[,] { { 0, 1 }, { 1, 0 }, { 0, -1 }, { -1, 0 } };
            // Base.shift picks one of four axis directions (up, right, down, left), so it must
            // stay within 0..3 or the array index throws.
            __instance.Direction = new Vector2(directions[Base.shift, 0], directions[Base.shift, 1]);

        }
        if (Base.fastBullets)
        {
            __instance.Speed = 50;
            __instance.baseData.range = 75;
        }
        if (Base.slowBullets)
        {
            __instance.Speed = 3;
            __instance.baseData.range = 75;
        }

    }
}


//invert controls
[HarmonyPatch(typeof(PlayerController), "AdjustInputVector")]
class InvertControlsPatch
{
    public static bool Prefix(PlayerController __instance, ref Vector2 rawInput)
    {
        if (Base.invert)
        {
            // Both axes are negated before AdjustInputVector runs, so the game's own input
            // handling works on the mirrored vector.
            rawInput = new Vector2(-rawInput.x, -rawInput.y);
        }
        return true;
    }
}

[HarmonyPatch(typeof(PlayerController), "GetDodgeRollSpeed")]
class DodgeRollSpeedPatch
{
    public static void Postfix(PlayerController __instance, ref float __result)
    {
        if (Base.fastRolls)
        {
            // The postfix scales whatever speed the game computed: 6 becomes 18 with fast rolls,
            // or 2 with slow rolls.
            __result = __result * 3;
        }
        if (Base.slowRolls)
        {
            __result = __result / 3;
        }
    }
}

[HarmonyPatch(typeof(PlayerController), "StartDodgeRoll")]
class DisableDodgeRollPatch
{
    public static bool Prefix(PlayerController __instance)
    {
        // Returning false skips StartDodgeRoll while rolls are disabled.
        return !Base.disableRolls;
    }

}

[HarmonyPatch(typeof(Brave.BulletScript.Bullet), "DoTick")]
class BulletPatch
{
    /// <summary>
    /// Runs before each bullet-script DoTick. Speeds are replaced only when positive, so bullets at
    /// rest stay at rest; slow is checked after fast and wins if both are set.
    /// </summary>
    public static bool Prefix(Brave.BulletScript.Bullet __instance)
    {
        if (Base.fastBullets)
        {
            if (__instance.Speed > 0)
            {
                __instance.Speed = 20;
            }
        }
        if (Base.slowBullets)
        {
            if (__instance.Speed > 0)
            {
                __instance.Speed = 2;
            }
        }
        
        if (Base.veeringBullets)
        {
                // The direction is truncated to int, and Next(d - 10, d + 10) yields d - 10..d +
                // 9. Each tick nudges it by up to ten either way, slightly more often downward.
                __instance.Direction = Base.rand.Next((int)__instance.Direction -10, (int)__instance.Direction +10);
            
        }

        if (Base.shiftingBullets)
        {
            // Base.shift indexes these four angle values, so, as in ProjectilePatch, it must stay
            // within 0..3.
            float[] directions = new float[] { 90, 180, 270, 360 };
            __instance.Direction = directions[Base.shift];
        }

        return true;
    }
}
