// Stand-in for the effect framework's types that an effect pack builds on: the effect and header
// attributes, the effect bases with the members a pack overrides, the results, the purchase and
// the signed-in streamer.
using System;

namespace WarpWorld.CrowdControl
{
    public enum EffectResult { Success, Retry, RetryTemporary }

    public enum Morality { Good, Evil, moral, lewd }

    /// <summary>One purchase of an effect, as the host runs it.</summary>
    public class CCEffectInstance
    {
        public readonly string effectID;
        public EffectResult Result;
        public int Attempts;
        public bool Running, Done;
        public float TimeLeft, FirstTry;

        public CCEffectInstance(string effectID) => this.effectID = effectID;
    }

    public class StreamUser
    {
        public string name;
    }

    public class CrowdControl
    {
        public static CrowdControl instance;
        public StreamUser Streamer;
    }
}

namespace ML_CrowdControl
{
    [AttributeUsage(AttributeTargets.Class)]
    public class MLCC_GameHeaderData : Attribute
    {
        public string GameKey, GameName;
    }

    public class MLCC_GameHeader { }
}

namespace ML_CrowdControl.Effects.Data
{
    using WarpWorld.CrowdControl;

    [AttributeUsage(AttributeTargets.Class)]
    public class MLCC_EffectData : Attribute
    {
        public string ID, Name, Description;
        public int Price;
        public Morality Morality;
        public string[] Categories;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class MLCC_TimedEffectData : MLCC_EffectData
    {
        public float Duration;
    }
}

namespace ML_CrowdControl.Effects
{
    using WarpWorld.CrowdControl;

    /// <summary>An instant effect; the host calls OnLoad once, OnAuthenticated after sign-in.</summary>
    public abstract class MLCC_Effect
    {
        public virtual void OnLoad() { }
        public virtual void OnAuthenticated() { }
        public virtual EffectResult OnTriggerEffect(CCEffectInstance effectInstance) => EffectResult.Success;
    }

    /// <summary>A timed effect: OnStart, then OnUpdate each frame while ShouldRun holds, then OnStop.</summary>
    public abstract class MLCC_TimedEffect : MLCC_Effect
    {
        public abstract EffectResult OnStart(CCEffectInstance effectInstance);
        public abstract bool OnStop(CCEffectInstance effectInstance, bool force);
        public virtual void OnUpdate() { }
        public virtual bool ShouldRun() => true;
    }
}
