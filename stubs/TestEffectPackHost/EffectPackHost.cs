// Stand-in for the effect framework's runtime: it finds a pack's header and effects in a loaded
// assembly by their attributes, signs in, and runs purchases frame by frame (it is a behaviour of
// the frame loop). A Retry or RetryTemporary is tried again on a later frame, for RetryWindow seconds.
using System;
using System.Collections.Generic;
using System.Reflection;
using ML_CrowdControl.Effects;
using ML_CrowdControl.Effects.Data;
using UnityEngine;
using WarpWorld.CrowdControl;

namespace ML_CrowdControl.Classes
{
    public class EffectPackHost : MonoBehaviour
    {
        public MLCC_GameHeaderData Game;
        public readonly Dictionary<string, MLCC_Effect> Effects = new Dictionary<string, MLCC_Effect>();
        public readonly Dictionary<string, MLCC_EffectData> Data = new Dictionary<string, MLCC_EffectData>();
        public float RetryWindow = 5f;
        private readonly List<CCEffectInstance> pending = new List<CCEffectInstance>();
        private readonly List<CCEffectInstance> running = new List<CCEffectInstance>();

        public void Load(Assembly pack)
        {
            foreach (Type type in pack.GetTypes())
            {
                Game = type.GetCustomAttribute<MLCC_GameHeaderData>() ?? Game;
                MLCC_EffectData data = type.GetCustomAttribute<MLCC_EffectData>();
                if (data == null) continue;
                MLCC_Effect effect = (MLCC_Effect)Activator.CreateInstance(type);
                Effects[data.ID] = effect;
                Data[data.ID] = data;
                effect.OnLoad();
            }
        }

        /// <summary>Signs in as the streamer, keeps the session token where the pack reads it, then tells every effect.</summary>
        public void SignIn(string streamerName, string token)
        {
            CrowdControl.instance = new CrowdControl { Streamer = new StreamUser { name = streamerName } };
            PlayerPrefs.SetString("CCToken181False", token);
            foreach (MLCC_Effect effect in Effects.Values) effect.OnAuthenticated();
        }

        public CCEffectInstance Buy(string id)
        {
            var instance = new CCEffectInstance(id) { FirstTry = Time.time };
            pending.Add(instance);
            return instance;
        }

        private void Update()
        {
            foreach (CCEffectInstance instance in running.ToArray())
            {
                var effect = (MLCC_TimedEffect)Effects[instance.effectID];
                if (!effect.ShouldRun()) continue;
                effect.OnUpdate();
                instance.TimeLeft -= Time.deltaTime;
                if (instance.TimeLeft > 0) continue;
                effect.OnStop(instance, false);
                running.Remove(instance);
                instance.Running = false;
                instance.Done = true;
            }
            foreach (CCEffectInstance instance in pending.ToArray())
            {
                MLCC_Effect effect = Effects[instance.effectID];
                var timed = effect as MLCC_TimedEffect;
                instance.Attempts++;
                instance.Result = timed != null ? timed.OnStart(instance) : effect.OnTriggerEffect(instance);
                if (instance.Result != EffectResult.Success)
                {
                    if (Time.time - instance.FirstTry < RetryWindow) continue;
                    instance.Done = true;
                }
                else if (timed != null)
                {
                    instance.Running = true;
                    instance.TimeLeft = ((MLCC_TimedEffectData)Data[instance.effectID]).Duration;
                    running.Add(instance);
                }
                else instance.Done = true;
                pending.Remove(instance);
            }
        }
    }
}
