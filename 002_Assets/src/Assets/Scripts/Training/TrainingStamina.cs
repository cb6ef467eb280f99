using System;
using UnityEngine;

namespace Eltedor.Training
{
    /// <summary>
    /// Tuning for <see cref="TrainingStamina"/>. A boxer can hit at a working pace and stay up,
    /// spamming drains the bar, resting regenerates it, and a low bar makes strikes weaker.
    /// </summary>
    [Serializable]
    public struct StaminaSettings
    {
        /// <summary>
        /// Defaults for a fresh boxer.
        /// </summary>
        public static StaminaSettings Default => new StaminaSettings
        {
            max = 1f,
            regenPerSecond = 0.072f,
            restRegenMultiplier = 2.6f,
            // Twitch guard, not a gate: the old 0.6 s could never be satisfied at a 0.33-0.55 s
            // beat, so regen never ran during a training session and the bar only ever went down.
            regenDelaySeconds = 0.12f,
            // The spend the boxer can pay for indefinitely.
            sustainableSpendPerSecond = 0.065f,
            // Regen tracks load instead of switching on: light work recovers faster, and a
            // boxer working at or above the sustainable rate recovers slowest.
            idleRegenMultiplier = 2.0f,
            tiredRegenMultiplier = 0.45f,
            spendRateTau = 3.5f,
            exhaustedThreshold = 0.12f,
            recoveryThreshold = 0.30f,
            minSpeedScale = 0.70f,
            minPowerScale = 0.60f,
        };

        public float max;

        /// <summary>Bar per second recovered, before any load scaling.</summary>
        public float regenPerSecond;

        /// <summary>Extra multiplier applied while resting (between rounds).</summary>
        [Tooltip("Regen multiplier while resting between rounds - a rest has to actually rest.")]
        public float restRegenMultiplier;

        /// <summary>Seconds after the last exertion before regen starts.</summary>
        [Tooltip("Seconds after the last exertion before regen starts. A TWITCH GUARD, not a gate: " +
                 "it was 0.60 s against a 0.33-0.55 s beat, so at a rhythm station regen could never " +
                 "run at all and the bar only ever went down.")]
        public float regenDelaySeconds;

        /// <summary>
        /// Bar-per-second of spending this station's boxer can pay for indefinitely.
        /// </summary>
        [Tooltip("Bar-per-second of spending this station's boxer can pay for indefinitely. Play at " +
                 "this rate and you sag slowly; spam and regen collapses.")]
        public float sustainableSpendPerSecond;

        /// <summary>Regen multiplier when barely working.</summary>
        [Tooltip("Regen multiplier when barely working.")]
        public float idleRegenMultiplier;

        /// <summary>Regen multiplier when working flat out.</summary>
        [Tooltip("Regen multiplier when working at or above the sustainable rate.")]
        public float tiredRegenMultiplier;

        /// <summary>Time constant, seconds, for the smoothed spend-rate estimate.</summary>
        [Tooltip("Smoothing window, seconds, for the spend-rate estimate.")]
        public float spendRateTau;

        public float exhaustedThreshold;

        /// <summary>
        /// Must sit above <see cref="exhaustedThreshold"/>. Without the gap,
        /// the exhausted flag chatters on and off every frame at the boundary.
        /// </summary>
        [Tooltip("Must sit above exhaustedThreshold. Without the gap the exhausted flag chatters " +
                 "on and off every frame at the boundary.")]
        public float recoveryThreshold;

        /// <summary>Speed scale the boxer keeps at empty.</summary>
        public float minSpeedScale;
        public float minPowerScale;

        public void Clamp()
        {
            max = Mathf.Clamp(max, 0.1f, 10f);
            regenPerSecond = Mathf.Clamp(regenPerSecond, 0f, 5f);
            restRegenMultiplier = Mathf.Clamp(restRegenMultiplier, 1f, 10f);
            regenDelaySeconds = Mathf.Clamp(regenDelaySeconds, 0f, 0.3f);
            sustainableSpendPerSecond = sustainableSpendPerSecond > 1e-4f
                ? Mathf.Clamp(sustainableSpendPerSecond, 0.001f, 5f)
                : 0.075f;
            idleRegenMultiplier = idleRegenMultiplier > 1e-4f
                ? Mathf.Clamp(idleRegenMultiplier, 0.1f, 10f)
                : 2.0f;
            tiredRegenMultiplier = tiredRegenMultiplier > 1e-4f
                ? Mathf.Clamp(tiredRegenMultiplier, 0.05f, 10f)
                : 0.45f;
            spendRateTau = spendRateTau > 1e-4f ? Mathf.Clamp(spendRateTau, 0.2f, 30f) : 3.5f;
            exhaustedThreshold = Mathf.Clamp01(exhaustedThreshold);
            recoveryThreshold = Mathf.Clamp(recoveryThreshold, exhaustedThreshold + 0.02f, 1f);
            minSpeedScale = Mathf.Clamp(minSpeedScale, 0.1f, 1f);
            minPowerScale = Mathf.Clamp(minPowerScale, 0.1f, 1f);
        }
    }

    /// <summary>
    /// Per-session stamina; not persistent.
    /// </summary>
    public sealed class TrainingStamina
    {
        public TrainingStamina(StaminaSettings settings)
        {
            Settings = settings;
            Current01 = 1f;
        }

        public StaminaSettings Settings { get; set; }

        /// <summary>0 = empty, 1 = full.</summary>
        public float Current01 { get; private set; }

        /// <summary>Crossed below <see cref="StaminaSettings.exhaustedThreshold"/>.</summary>
        public bool Exhausted { get; private set; }

        /// <summary>Multiplier for movement speed. Never zero - the boxer always slows before stopping.</summary>
        public float SpeedScale =>
            Mathf.Lerp(Settings.minSpeedScale, 1f, Mathf.Clamp01(Current01 / Mathf.Max(0.001f, Settings.max)));

        /// <summary>Multiplier for punch power.</summary>
        public float PowerScale =>
            Mathf.Lerp(Settings.minPowerScale, 1f, Mathf.Clamp01(Current01 / Mathf.Max(0.001f, Settings.max)));

        public event Action<float> Changed;
        public event Action<bool> ExhaustionChanged;

        // Smoothed spend rate, bar per second.
        float spendRate;

        // Seconds since the last spend.
        float sinceSpend;

        /// <summary>Current smoothed spend load, 0 = idle, 1 = at or above the sustainable rate.</summary>
        public float Load01 =>
            Mathf.Clamp01(spendRate / Mathf.Max(0.001f,
                Settings.sustainableSpendPerSecond > 1e-4f
                    ? Settings.sustainableSpendPerSecond
                    : 0.075f));

        public void Reset()
        {
            Current01 = Settings.max;
            spendRate = 0f;
            sinceSpend = 999f;
            SetExhausted(false);
            Changed?.Invoke(Current01);
        }

        /// <summary>
        /// Spend <paramref name="cost"/> bar. Does nothing else: the caller decides what an
        /// exertion is and what it costs. This keeps the model free of machine- or spar-specific
        /// numbers.
        /// </summary>
        public void Spend(float cost)
        {
            if (cost <= 0f)
            {
                return;
            }

            var before = Current01;
            Current01 = Mathf.Max(0f, Current01 - cost);
            sinceSpend = 0f;
            spendRate += cost / Mathf.Max(0.2f,
                Settings.spendRateTau > 1e-4f ? Settings.spendRateTau : StaminaSettings.Default.spendRateTau);
            if (!Mathf.Approximately(before, Current01))
            {
                Changed?.Invoke(Current01);
            }

            UpdateExhaustion();
        }

        /// <summary>Advance recovery. Call once per frame while the session exists.</summary>
        public void Tick(float deltaTime, bool resting)
        {
            if (deltaTime <= 0f)
            {
                return;
            }

            sinceSpend += deltaTime;

            // Spend-rate estimate decays while idle, jumps with each spend.
            var tau = Mathf.Max(0.2f,
                Settings.spendRateTau > 1e-4f ? Settings.spendRateTau : StaminaSettings.Default.spendRateTau);
            spendRate = Mathf.Max(0f, spendRate - spendRate * (deltaTime / tau));

            if (Current01 >= Settings.max)
            {
                return;
            }

            if (!resting && sinceSpend < Settings.regenDelaySeconds)
            {
                return;
            }

            // Regen tracks load: hitting at or above the sustainable rate recovers slowly,
            // anything easier recovers faster, and a boxer who stops recovers fastest. Resting
            // still multiplies, so a real rest beats hovering anywhere below full.
            var idleMult = Settings.idleRegenMultiplier > 1e-4f
                ? Settings.idleRegenMultiplier : StaminaSettings.Default.idleRegenMultiplier;
            var tiredMult = Settings.tiredRegenMultiplier > 1e-4f
                ? Settings.tiredRegenMultiplier : StaminaSettings.Default.tiredRegenMultiplier;
            var eased = Mathf.Lerp(idleMult, tiredMult, Load01);
            var regen = Settings.regenPerSecond * eased;
            if (resting)
            {
                regen *= Settings.restRegenMultiplier;
            }

            var before = Current01;
            Current01 = Mathf.Min(Settings.max, Current01 + regen * deltaTime);
            if (!Mathf.Approximately(before, Current01))
            {
                Changed?.Invoke(Current01);
            }

            UpdateExhaustion();
        }

        void UpdateExhaustion()
        {
            if (!Exhausted && Current01 <= Settings.exhaustedThreshold)
            {
                SetExhausted(true);
            }
            else if (Exhausted && Current01 >= Settings.recoveryThreshold)
            {
                SetExhausted(false);
            }
        }

        void SetExhausted(bool v)
        {
            if (Exhausted == v)
            {
                return;
            }

            Exhausted = v;
            ExhaustionChanged?.Invoke(v);
        }
    }
}
