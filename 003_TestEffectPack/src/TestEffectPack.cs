/*
 * Defines a set of Crowd Control effects that viewers can trigger against the player. The timed
 * effects (MLCC_TimedEffect) share one lifecycle: OnStart checks readiness and clashing flags and
 * either reports Retry or raises a flag on Base, OnUpdate reapplies or advances the effect while
 * it lasts, and OnStop clears the flag and puts stats back. The one-shot effects (MLCC_Effect) do
 * all their work in OnTriggerEffect. All of them share state through Base: its flags, its counters
 * and its random generator. Any failure or precondition that does not hold is reported as Retry
 * rather than Success.
 */
using ML_CrowdControl.Effects;
using ML_CrowdControl.Effects.Data;
using WarpWorld.CrowdControl;
using System;
using Dungeonator;
using UnityEngine;

namespace TestEffectPack
{
    [MLCC_TimedEffectData(
    ID = "PlayerOnFire",
    Name = "Set Player on Fire",
    Duration = 15.0f,
    Price = 50,
    Morality = Morality.Evil,
    Description = "Keep the player constantly on fire",
    Categories = new[] { "Player" }
    )]
    class SetPlayerOnFire : MLCC_TimedEffect
    {
        // Refuses to start while Base is not ready, while another fire effect holds Base.onFire,
        // or while the ohko or disableRolls flags are set. Otherwise it claims the onFire flag and
        // lights the player at once.
        public override EffectResult OnStart(CCEffectInstance effectInstance)
        {
            PlayerController player = Base.player();
            if (!Base.isReady() || Base.onFire || Base.ohko || Base.disableRolls) return EffectResult.Retry;

            Base.onFire = true;
            player.IsOnFire = true;
            return EffectResult.Success;
        }

        // Only releases the shared flag and does not extinguish the player. It always returns true
        // whether or not the stop is forced.
        public override bool OnStop(CCEffectInstance effectInstance, bool force)
        {
            Base.onFire = false;
            return true;
        }

        // Base.fireWait acts as a countdown. It is incremented once per update until it reaches
        // 80, and from then on every update sets the player on fire again. This relights the
        // player after the fire goes out, for as long as the effect runs.
        public override void OnUpdate()
        {
            PlayerController player = Base.player();
            if (Base.fireWait == 80)
            {
                player.IsOnFire = true;
                //reset fireWait outside the update in case the player was on fire prior to the effect activating
            }
            else
            {
                Base.fireWait++;
            }
        }

        // Same readiness test that OnStart uses, so the per-update work only happens while Base
        // reports ready.
        public override bool ShouldRun()
        {
            return Base.isReady();
        }

    }

    [MLCC_TimedEffectData(
        ID = "ShiftingBullets",
        Name = "Shifting Bullets",
        Duration = 60.0f,
        Price = 50,
        Morality = Morality.Evil,
        Description = "Cause all bullets to shift in 90 degree intervals",
        Categories = new[] { "Bullets" }
        )]
    class ShiftingBullets : MLCC_TimedEffect
    {
        // Base.shiftWait is set to 60 here, which is already past the 15 threshold in OnUpdate.
        // The first update therefore advances the shift right away instead of waiting a full
        // cycle.
        public override EffectResult OnStart(CCEffectInstance effectInstance)
        {
            if (!Base.isReady() || Base.shiftingBullets) return EffectResult.Retry;

            Base.shift = 0;
            Base.shiftWait = 60;
            return EffectResult.Success;
        }

        // Resets all three shared values so that a later start begins from shift 0 with no shift
        // in progress.
        public override bool OnStop(CCEffectInstance effectInstance, bool force)
        {
            Base.shiftingBullets = false;
            Base.shift = 0;
            Base.shiftWait = 0;
            return true;
        }

        // Runs a 16-update cycle. Trace: after a reset shiftWait is 1, it counts up through 9 with
        // no effect, and from 10 to 15 the shiftingBullets flag is held true. At 16 the flag
        // drops, shift advances by one (wrapping 3 back to 0, so it cycles through four 90-degree
        // steps) and the counter restarts.
        public override void OnUpdate()
        {
            // Below 10 nothing changes apart from the increment at the end of the method.
            if (Base.shiftWait >= 10)
            {
                if (Base.shiftWait <= 15)
                {
                    Base.shiftingBullets = true;
                }
                else
                {
                    Base.shiftingBullets = false;
                    Base.shift++;
                    // Keeps shift in the range 0 to 3, one value per quarter turn.
                    if (Base.shift == 4) Base.shift = 0;
                    Base.shiftWait = 0;
                }
            }
            // Runs on every update, including right after the reset to 0, so a fresh cycle starts
            // at 1.
            Base.shiftWait++;
        }

        public override bool ShouldRun()
        {
            return Base.isReady();
        }

    }

    [MLCC_TimedEffectData(
    ID = "SlowBullets",
    Name = "Slow Bullets",
    Duration = 60.0f,
    Price = 50,
    Morality = Morality.Evil,
    Description = "Slow down all bullets",
    Categories = new[] { "Bullets" }
    )]
    class SlowBullets : MLCC_TimedEffect
    {
        public override EffectResult OnStart(CCEffectInstance effectInstance)
        {
            // Slow and fast bullets are mutually exclusive, so an active fastBullets flag blocks
            // this effect as well as a second slowBullets.
            if (!Base.isReady() || Base.slowBullets || Base.fastBullets) return EffectResult.Retry;

            // This class changes nothing but the shared flag. No bullet speed is touched in this
            // file.
            Base.slowBullets = true;
            return EffectResult.Success;
        }

        public override bool OnStop(CCEffectInstance effectInstance, bool force)
        {
            Base.slowBullets = false;
            return true;
        }

        public override bool ShouldRun()
        {
            return Base.isReady();
        }
    }

    [MLCC_TimedEffectData(
    ID = "ShowReload",
    Name = "Slow Reload",
    Duration = 60.0f,
    Price = 50,
    Morality = Morality.Evil,
    Description = "Slow down reload time",
    Categories = new[] { "Reloading" }
    )]
    class SlowReload : MLCC_TimedEffect
    {
        public override EffectResult OnStart(CCEffectInstance effectInstance)
        {
            // Base.reload is the guard that keeps two reload effects from stacking.
            if (!Base.isReady() || Base.reload) return EffectResult.Retry;
            Base.reload = true;
            return EffectResult.Success;
        }

        public override bool OnStop(CCEffectInstance effectInstance, bool force)
        {
            // Restores the base reload speed stat to 1. The flag is cleared after the stat is
            // reset.
            PlayerController player = Base.player();
            //Back to normal
            player.stats.SetBaseStatValue(PlayerStats.StatType.ReloadSpeed, 1f, player);
            Base.reload = false;
            return true;
        }

        public override void OnUpdate()
        {
            PlayerController player = Base.player();
            // Rewritten on every update rather than once at start, so the reload speed stat stays
            // at 5 for the whole duration even if something else sets it.
            player.stats.SetBaseStatValue(PlayerStats.StatType.ReloadSpeed, 5f, player);
        }

        public override bool ShouldRun()
        {
            return Base.isReady();
        }

    }

    [MLCC_TimedEffectData(
    ID = "SlowRolls",
    Name = "Slow Dodge Rolls",
    Duration = 60.0f,
    Price = 50,
    Morality = Morality.Evil,
    Description = "Make dodge rolls slow and short",
    Categories = new[] { "Rolling" }
    )]
    class SlowRolls : MLCC_TimedEffect
    {
        public override EffectResult OnStart(CCEffectInstance effectInstance)
        {
            // Blocked by an existing slow or fast roll effect, and also by disableRolls, since
            // slowing rolls means nothing while rolls are disabled.
            if (!Base.isReady() || Base.slowRolls || Base.fastRolls || Base.disableRolls) return EffectResult.Retry;
            Base.slowRolls = true;
            return EffectResult.Success;
        }

        public override bool OnStop(CCEffectInstance effectInstance, bool force)
        {
            Base.slowRolls = false;
            return true;
        }

        public override bool ShouldRun()
        {
            return Base.isReady();
        }
    }


    [MLCC_EffectData(
    ID = "SpawnChest",
    Name = "Spawn a Chest",
    Price = 50,
    Morality = Morality.Good,
    Description = "Spawn a single chest of random quality"
    )]
    class SpawnChest : MLCC_Effect
    {
        public override EffectResult OnTriggerEffect(CCEffectInstance effectInstance)
        {
            // A chest is not spawned while the level override state is END_TIMES.
            if (!Base.isReady() || GameManager.Instance.CurrentLevelOverrideState == GameManager.LevelOverrideState.END_TIMES) return EffectResult.Retry;
            try
            {
                PlayerController player = Base.player();
                // Asks the current room for a reward spot that can hold a 2 by 3 tile object,
                // chosen relative to the camera centre. If the player has no current room this
                // throws and the catch turns it into Retry.
                IntVector2 floor = player.CurrentRoom.GetBestRewardLocation(new IntVector2(2, 3), RoomHandler.RewardLocationStyle.CameraCenter, true);
                // The reward manager chooses the chest quality, which is why the description says
                // random quality.
                GameManager.Instance.RewardManager.SpawnTotallyRandomChest(floor);
            }
            catch (Exception)
            {
                // Any exception while placing the chest is reported as Retry, so a failed spawn is
                // never counted as a success.
                return EffectResult.Retry;
            }
            return EffectResult.Success;
        }
    }

    [MLCC_EffectData(
    ID = "SpawnEnemy",
    Name = "Spawn an Enemy",
    Price = 50,
    Morality = Morality.Evil,
    Description = "Spawn random ememy nearby!",
    Categories = new[] { "Enemies" }
    )]
    class SpawnEnemy : MLCC_Effect
    {
        public override EffectResult OnTriggerEffect(CCEffectInstance effectInstance)
        {
            // This effect checks only readiness and has no clashing flags.
            if (!Base.isReady()) return EffectResult.Retry;
            try
            {
                String[] ids = { 
                	"01972dee89fc4404a5c408d50007dad5", //bullet
                	"88b6b6a93d4b4234a67844ef4728382c", //fank
                	"31a3ea0c54a745e182e22ea54844a82d", //gummy
                	"db35531e66ce41cbb81d507a34366dfe", //ammoconda
                	"128db2f0781141bcb505d8f00f9e4d47", //mummy
                	"b54d89f9e802455cbb2b8a96a31e8259", //helicopter
                	"4db03291a12144d69fe940d5a01de376", //chicken
                	"70216cae6c1346309d86d4a0b4603045", //shroomer
                	"4d37ce3d666b4ddda8039929225b7ede", //crate
                	"ed37fa13e0fa4fcf8239643957c51293", //maiden of chains
                	"1bc2a07ef87741be90c37096910843ab", //blobuloid
                    "f905765488874846b7ff257ff81d6d0c"  //yellow chamber
                };
                // Random.Next excludes the upper bound, so this yields exactly one index per entry
                // in ids.
                int spawnIndex = Base.rand.Next(0, ids.Length);
                PlayerController player = Base.player();
                // Adds the chosen enemy to the player's current room through the room's procedural
                // spawn path.
                player.CurrentRoom.AddSpecificEnemyToRoomProcedurally(ids[spawnIndex], true);
            }
            catch (Exception)
            {
                return EffectResult.Retry;
            }
            return EffectResult.Success;
        }
    }

    [MLCC_TimedEffectData(
    ID = "SpawnEnemyWave",
    Name = "Spawn Enemy Wave",
    Duration = 2.0f,
    Price = 50,
    Morality = Morality.Evil,
    Description = "Spawns a wave of enemy reinforcements",
    Categories = new[] { "Enemies" }
    )]
    class SpawnEnemyWave : MLCC_TimedEffect
    {
        public override EffectResult OnStart(CCEffectInstance effectInstance)
        {
            // Readiness is the only guard. A second wave while one is running is not refused,
            // because Base.enemyWave is set here but never checked.
            if (!Base.isReady()) return EffectResult.Retry;
            Base.enemyWave = true;
            return EffectResult.Success;
        }

        public override bool OnStop(CCEffectInstance effectInstance, bool force)
        {
            Base.enemyWave = false;
            return true;
        }

        // Base.spawnWait is shared across updates. Each time it equals 15 one random enemy from
        // the list is spawned and the counter goes back to 0, then the increment below makes it 1.
        // That gives one spawn every 15th update, and within the 2 second duration a few enemies
        // arrive as a wave.
        public override void OnUpdate()
        {
            if (Base.spawnWait == 15)
            {
                String[] ids = { 
                	"01972dee89fc4404a5c408d50007dad5", //bullet
                	"88b6b6a93d4b4234a67844ef4728382c", //fank
                	"31a3ea0c54a745e182e22ea54844a82d", //gummy
                	"db35531e66ce41cbb81d507a34366dfe", //ammoconda
                	"128db2f0781141bcb505d8f00f9e4d47", //mummy
                	"b54d89f9e802455cbb2b8a96a31e8259", //helicopter
                	"4db03291a12144d69fe940d5a01de376", //chicken
                	"70216cae6c1346309d86d4a0b4603045", //shroomer
                	"4d37ce3d666b4ddda8039929225b7ede", //crate
                	"ed37fa13e0fa4fcf8239643957c51293", //maiden of chains
                	"1bc2a07ef87741be90c37096910843ab", //blobuloid
                    "f905765488874846b7ff257ff81d6d0c"  //yellow chamber
                };
                // Same uniform pick as the single-enemy effect: every index from 0 to ids.Length -
                // 1 is equally likely.
                int spawnIndex = Base.rand.Next(0, ids.Length);
                PlayerController player = Base.player();
                player.CurrentRoom.AddSpecificEnemyToRoomProcedurally(ids[spawnIndex], true);
                Base.spawnWait = 0;
            }
            Base.spawnWait++;
        }

        public override bool ShouldRun()
        {
            return Base.isReady();
        }
    }


    [MLCC_EffectData(
    ID = "TakeArmor",
    Name = "Take Armor",
    Price = 50,
    Morality = Morality.Evil,
    Description = "Take one armor from the player",
    Categories = new[] { "Armor" }
    )]
    class TakeArmor : MLCC_Effect
    {
        public override EffectResult OnTriggerEffect(CCEffectInstance effectInstance)
        {
            // Blocked while Base.ohko is set.
            if (!Base.isReady() || Base.ohko) return EffectResult.Retry;
            try
            {
                PlayerController player = Base.player();
                // With zero armor there is nothing to take, so Retry is reported instead of
                // dropping armor below zero.
                if (player.healthHaver.Armor == 0)
                {
                    return EffectResult.Retry;
                }
                // Armor is a float in the health component, so exactly one whole point is removed.
                player.healthHaver.Armor -= 1f;
            }
            catch (Exception)
            {
                return EffectResult.Retry;
            }
            return EffectResult.Success;
        }
    }

    [MLCC_EffectData(
    ID = "TakeBlank",
    Name = "Take Blank",
    Price = 50,
    Morality = Morality.Evil,
    Description = "Steal a blank bullet from the player!",
    Categories = new[] { "Blanks" }
    )]
    class TakeBlank : MLCC_Effect
    {
        public override EffectResult OnTriggerEffect(CCEffectInstance effectInstance)
        {
            // Shares the Base.blank guard with UseBlank, so a blank can't be stolen while that
            // flag is set.
            if (!Base.isReady() || Base.blank) return EffectResult.Retry;
            try
            {
                PlayerController player = Base.player();
                // Nothing is stolen from an empty stock, and the blank count cannot go negative.
                if (player.Blanks == 0)
                {
                    return EffectResult.Retry;
                }
                player.Blanks -= 1;
            }
            catch (Exception)
            {
                return EffectResult.Retry;
            }
            return EffectResult.Success;
        }
    }

    [MLCC_EffectData(
    ID = "TakeaKey",
    Name = "Take a Key",
    Price = 50,
    Morality = Morality.Evil,
    Description = "Steal a key from the player!",
    Categories = new[] { "Keys" }
    )]
    class TakeKey : MLCC_Effect
    {
        public override EffectResult OnTriggerEffect(CCEffectInstance effectInstance)
        {
            if (!Base.isReady()) return EffectResult.Retry;
            try
            {
                PlayerController player = Base.player();
                // The effect is reported as Retry rather than Success when the player holds no
                // keys.
                if (player.carriedConsumables.KeyBullets == 0)
                {
                    return EffectResult.Retry;
                }
                player.carriedConsumables.KeyBullets--;
            }
            catch (Exception)
            {
                return EffectResult.Retry;
            }
            return EffectResult.Success;
        }
    }

    [MLCC_EffectData(
    ID = "TakeMoneyLarge",
    Name = "Take Money (large)",
    Price = 50,
    Morality = Morality.Evil,
    Description = "Steal a large amount of money from the player, if they even have any...",
    Categories = new[] { "Money" }
    )]
    class TakeMoneyLarge : MLCC_Effect
    {
        // Retry is reported unless the player holds some money.
        public override EffectResult OnTriggerEffect(CCEffectInstance effectInstance)
        {
            if (!Base.isReady()) return EffectResult.Retry;
            try
            {
                PlayerController player = Base.player();
                int newMoney = player.carriedConsumables.Currency;
                if (newMoney <= 0)
                {
                    return EffectResult.Retry;
                }
                // Random.Next(20, 30) excludes 30, so 20 to 29 is taken. Example: with 25 held and
                // a roll of 27, newMoney is -2, and the line below clamps it to 0.
                newMoney -= Base.rand.Next(20, 30);
                // Clamping means the player may lose less than the roll but never ends with
                // negative currency.
                if (newMoney < 0) newMoney = 0;
                player.carriedConsumables.Currency = newMoney;
            }
            catch (Exception)
            {
                return EffectResult.Retry;
            }
            return EffectResult.Success;
        }
    }

    [MLCC_EffectData(
    ID = "TakeMoneySmall",
    Name = "Take Money (small)",
    Price = 50,
    Morality = Morality.Evil,
    Description = "Steal a small amount of money from the player, if they even have any...",
    Categories = new[] { "Money" }
    )]
    class TakeMoneySmall : MLCC_Effect
    {
        public override EffectResult OnTriggerEffect(CCEffectInstance effectInstance)
        {
            if (!Base.isReady()) return EffectResult.Retry;
            try
            {
                PlayerController player = Base.player();
                int newMoney = player.carriedConsumables.Currency;
                if (newMoney <= 0)
                {
                    return EffectResult.Retry;
                }
                // Random.Next(7, 14) takes 7 to 13. Example: with 10 held and a roll of 12, the
                // result of -2 clamps to 0.
                newMoney -= Base.rand.Next(7, 14);
                if (newMoney < 0) newMoney = 0;
                player.carriedConsumables.Currency = newMoney;
            }
            catch (Exception)
            {
                return EffectResult.Retry;
            }
            return EffectResult.Success;
        }
    }

    [MLCC_TimedEffectData(
    ID = "TinyBullets",
    Name = "Tiny Bullets",
    Duration = 60.0f,
    Price = 50,
    Morality = Morality.Evil,
    Description = "Make all bullets tiny",
    Categories = new[] { "Bullets" }
    )]
    class TinyBullets : MLCC_TimedEffect
    {
        public override EffectResult OnStart(CCEffectInstance effectInstance)
        {
            // Tiny and giant bullets are mutually exclusive.
            if (!Base.isReady() || Base.tinyBullets || Base.giantBullets) return EffectResult.Retry;
            Base.tinyBullets = true;
            return EffectResult.Success;
        }

        public override bool OnStop(CCEffectInstance effectInstance, bool force)
        {
            PlayerController player = Base.player();
            // Both stats go back to a base value of 1 before the flag is released.
            player.stats.SetBaseStatValue(PlayerStats.StatType.PlayerBulletScale, 1, player);
            player.stats.SetBaseStatValue(PlayerStats.StatType.Damage, 1, player);
            Base.tinyBullets = false;
            return true;
        }

        public override void OnUpdate()
        {
            PlayerController player = Base.player();
            // Bullet scale is set to 0.2 and damage to 0.4, reapplied on every update so both
            // values hold for the whole duration.
            player.stats.SetBaseStatValue(PlayerStats.StatType.PlayerBulletScale, 0.2f, player);
            player.stats.SetBaseStatValue(PlayerStats.StatType.Damage, 0.4f, player);
        }

        public override bool ShouldRun()
        {
            return Base.isReady();
        }
    }

    [MLCC_TimedEffectData(
    ID = "TinyEnemies",
    Name = "Tiny Enemies",
    Duration = 60.0f,
    Price = 50,
    Morality = Morality.Evil,
    Description = "All enemies, inlcuding bosses, are now tiny sized!",
    Categories = new[] { "Enemies" }
    )]
    class TinyEnemies : MLCC_TimedEffect
    {
        public override EffectResult OnStart(CCEffectInstance effectInstance)
        {
            // Tiny and giant enemies exclude each other, and two tiny effects can't overlap.
            if (!Base.isReady() || Base.giantEnemies || Base.tinyEnemies) return EffectResult.Retry;
            Base.tinyEnemies = true;
            return EffectResult.Success;
        }

        public override bool OnStop(CCEffectInstance effectInstance, bool force)
        {
            // Only the flag is cleared. This class itself never resizes any enemy.
            Base.tinyEnemies = false;
            return true;
        }

        public override bool ShouldRun()
        {
            return Base.isReady();
        }
    }

    [MLCC_EffectData(
    ID = "UseBlank",
    Name = "Use Blank",
    Price = 50,
    Morality = Morality.Good,
    Description = "Set off a blank!",
    Categories = new[] { "Blanks" }
    )]
    class UseBlank : MLCC_Effect
    {
        public override EffectResult OnTriggerEffect(CCEffectInstance effectInstance)
        {
            // Uses the same Base.blank guard as TakeBlank.
            if (!Base.isReady() || Base.blank) return EffectResult.Retry;
            try
            {
                PlayerController player = Base.player();
                // The count is recorded first so that the player's stock can be put back after the
                // forced blank.
                int initialBlanks = player.Blanks;
                if (initialBlanks == 0)
                {
                    // With no blanks in stock, one is granted first so that there is a blank for
                    // ForceConsumableBlank to set off.
                    player.Blanks = 1;
                    player.ForceConsumableBlank();
                }
                else
                {
                    player.ForceConsumableBlank();
                    // Restoring the recorded count means the viewer's blank costs the player
                    // nothing: the count ends where it began.
                    player.Blanks = initialBlanks;
                }
            }
            catch (Exception)
            {
                return EffectResult.Retry;
            }
            return EffectResult.Success;
        }
    }

    [MLCC_TimedEffectData(
    ID = "VeeringBullets",
    Name = "Veering Bullets",
    Duration = 60.0f,
    Price = 50,
    Morality = Morality.Evil,
    Description = "Cause all bullets to veer in random directions",
    Categories = new[] { "Bullets" }
    )]
    class VeeringBullets : MLCC_TimedEffect
    {
        public override EffectResult OnStart(CCEffectInstance effectInstance)
        {
            // Only one veering effect may be active at a time.
            if (!Base.isReady() || Base.veeringBullets) return EffectResult.Retry;
            Base.veeringBullets = true;
            return EffectResult.Success;
        }

        public override bool OnStop(CCEffectInstance effectInstance, bool force)
        {
            // Clearing the flag is the whole of the stop step, and it reports true even when
            // forced.
            Base.veeringBullets = false;
            return true;
        }

        public override bool ShouldRun()
        {
            return Base.isReady();
        }

    }

}
