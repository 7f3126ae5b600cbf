using System;
using System.Collections.Generic;
using System.Threading;

namespace TallaVex
{
    /// <summary>
    /// The timer of one timed effect. Run counts the duration down on its own thread while
    /// RunEffects ticks the effect each frame; at the end the timer removes itself and ends the
    /// effect.
    /// </summary>
    public class TimedThread
    {
        public static List<TimedThread> threads = new List<TimedThread>();

        public readonly int id;
        public readonly TimedType type;
        public readonly TimedEffect effect;
        public int remaining;
        public bool paused = false;
        private readonly Action onEnd;

        public TimedThread(int id, TimedType type, int duration, Action onEnd = null)
        {
            this.id = id;
            this.type = type;
            this.remaining = duration;
            this.onEnd = onEnd;
            effect = new TimedEffect(type);
            effect.tick();
            lock (threads)
            {
                threads.Add(this);
            }
        }

        public static bool isRunning(TimedType type)
        {
            lock (threads)
            {
                return threads.Exists(t => t.type == type);
            }
        }

        public void Run()
        {
            const int step = 50;
            // The timer also ends when the plug-in's client stops (the game quits).
            while (remaining > 0 && ControlClient.IsRunning)
            {
                Thread.Sleep(step);
                if (!paused)
                {
                    remaining -= step;
                }
            }

            lock (threads)
            {
                threads.Remove(this);
            }
            effect.end();
            onEnd?.Invoke();
        }
    }

    /// <summary>
    /// What a running timer holds: INVINCIBLE holds infiniteHealth and INFINITE_STAMINA holds
    /// infiniteStamina; the other types only mark that their effect or cooldown runs.
    /// </summary>
    public class TimedEffect
    {
        public readonly TimedType type;

        public TimedEffect(TimedType type)
        {
            this.type = type;
        }

        public void tick()
        {
            if (type == TimedType.INVINCIBLE)
            {
                CrowdControlMod.infiniteHealth = true;
            }
            else if (type == TimedType.INFINITE_STAMINA)
            {
                CrowdControlMod.infiniteStamina = true;
            }
        }

        public void end()
        {
            if (type == TimedType.INVINCIBLE)
            {
                CrowdControlMod.infiniteHealth = false;
            }
            else if (type == TimedType.INFINITE_STAMINA)
            {
                CrowdControlMod.infiniteStamina = false;
            }
        }
    }
}
