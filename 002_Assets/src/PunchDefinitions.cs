using System;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Canonical punch and move definitions for keyboard punching.
///
/// Rear-hand punches are mirrored from their lead-hand counterpart: they take
/// its clip, impact window and cancel time, negate the X of its impact point
/// and play at RearSpeedScale times its speed. Contact points are where the
/// glove goes through the bag; impact points sit on the underlying hand bone.
/// </summary>
public static class PunchDefinitions
{
    public const bool UseMirroredRearHand = true;

    public struct Definition
    {
        public PunchType Type;
        public string DisplayName;
        public string Trigger;
        public string State;
        public string ClipName;
        public bool Mirror;
        public PunchType? MirrorOf;
        public float ImpactStart;
        public float ImpactEnd;
        public float Speed;
        public float StaminaCost;
        public Vector3 ImpactPoint;
        public Vector3 ContactPoint;
        public bool Lands;
        public Key Key;
        public float CancelTime;
        public int TriggerHash;
        public int StateHash;
    }

    private struct Row
    {
        public PunchType Type;
        public string Display;
        public string Trigger;
        public string State;
        public string Clip;
        public PunchType? MirrorOf;
        public float Start;
        public float End;
        public float Speed;
        public float Cancel;
        public float Stamina;
        public Vector3 Impact;
        public Vector3 Contact;
        public Key Key;
        public bool Lands;
    }

    /// <summary>Number keys 1 to 8 for the punches in glossary order; Q and C
    /// for the slips.</summary>
    private static readonly Row[] Authored =
    {
        Lead(PunchType.Jab, "Jab", "PunchJab", "Jab", "XBot_Jab",
             0.20f, 0.30f, 1.75f, 0.030f, new Vector3(0.137f, 0.964f, 0.818f),
             0.40f, Key.Digit1),
        Rear(PunchType.Cross, "Cross", "PunchCross", "Cross",
             PunchType.Jab, "XBot_BackHandCross",
             0.27f, 0.37f, 2.2f, 0.042f, new Vector3(-0.025f, 1.059f, 0.747f),
             0.47f, Key.Digit2),
        Lead(PunchType.LeadHook, "Lead Hook", "PunchLeadHook", "Lead Hook",
             "XBot_LeadHook",
             0.20f, 0.30f, 1.78f, 0.045f, new Vector3(-0.171f, 1.391f, 0.696f),
             0.40f, Key.Digit3),
        Rear(PunchType.RearHook, "Rear Hook", "PunchRearHook", "Rear Hook",
             PunchType.LeadHook, "XBot_Alt_RightHook",
             0.28f, 0.38f, 1.18f, 0.063f, new Vector3(0.15f, 1.33f, 0.728f),
             0.48f, Key.Digit4),
        Lead(PunchType.LeadUppercut, "Lead Uppercut", "PunchLeadUppercut",
             "Lead Uppercut", "XBot_LeadUppercut",
             0.26f, 0.37f, 2.4f, 0.050f, new Vector3(0.113f, 1.126f, 0.553f),
             0.47f, Key.Digit5),
        Rear(PunchType.RearUppercut, "Rear Uppercut", "PunchRearUppercut",
             "Rear Uppercut", PunchType.LeadUppercut, "XBot_RearUppercut",
             0.28f, 0.38f, 2.15f, 0.070f, new Vector3(0.084f, 0.964f, 0.572f),
             0.48f, Key.Digit6),
        Lead(PunchType.LeadBody, "Lead Body", "PunchLeadBody", "Lead Body",
             "XBot_BodyShot",
             0.22f, 0.32f, 1.45f, 0.050f, new Vector3(0.154f, 1.022f, 0.679f),
             0.42f, Key.Digit7),
        Rear(PunchType.RearBody, "Rear Body", "PunchRearBody", "Rear Body",
             PunchType.LeadBody, "XBot_RearBodyHook",
             0.41f, 0.51f, 2.9f, 0.070f, new Vector3(0f, 1.000f, 0.464f),
             0.61f, Key.Digit8),
        Lead(PunchType.SlipIn, "Slip In", "MoveSlipIn", "Slip In",
             "XBot_SlipIn",
             0f, 0f, 2.6f, 0.018f, Vector3.zero, 0.45f, Key.Q, lands: false),
        Lead(PunchType.SlipBack, "Slip Back", "MoveSlipBack", "Slip Back",
             "XBot_SlipBack",
             0f, 0f, 2.6f, 0.014f, Vector3.zero, 0.45f, Key.C, lands: false),
    };

    private static Row Lead(
        PunchType type,
        string display,
        string trigger,
        string state,
        string clip,
        float start,
        float end,
        float speed,
        float stamina,
        Vector3 impact,
        float cancel,
        Key key,
        bool lands = true)
    {
        return new Row
        {
            Type = type,
            Display = display,
            Trigger = trigger,
            State = state,
            Clip = clip,
            MirrorOf = null,
            Start = start,
            End = end,
            Speed = speed,
            Stamina = stamina,
            Impact = impact,
            Cancel = cancel,
            Key = key,
            Lands = lands,
        };
    }

    private static Row Rear(
        PunchType type,
        string display,
        string trigger,
        string state,
        PunchType mirrorOf,
        string nativeClip,
        float start,
        float end,
        float speed,
        float stamina,
        Vector3 nativeImpact,
        float cancel,
        Key key)
    {
        return new Row
        {
            Type = type,
            Display = display,
            Trigger = trigger,
            State = state,
            Clip = nativeClip,
            MirrorOf = mirrorOf,
            Start = start,
            End = end,
            Speed = speed,
            Stamina = stamina,
            Impact = nativeImpact,
            Cancel = cancel,
            Key = key,
            Lands = true,
        };
    }

    /// <summary>Measured contact points, indexed by punch type; the slips do
    /// not reach the bag.</summary>
    private static readonly Vector3[] MeasuredContact =
    {
        new Vector3(0.129f, 1.066f, 0f),
        new Vector3(-0.131f, 1.061f, 0f),
        new Vector3(-0.247f, 1.253f, 0f),
        new Vector3(0.232f, 1.236f, 0f),
        new Vector3(-0.053f, 0.694f, 0f),
        new Vector3(0.061f, 0.705f, 0f),
        new Vector3(0.141f, 1.059f, 0f),
        new Vector3(-0.142f, 1.059f, 0f),
        Vector3.zero,
        Vector3.zero,
    };

    private static readonly Definition[] All = Build();

    private static Definition[] Build()
    {
        var byType = new Row[Authored.Length];
        foreach (Row row in Authored)
        {
            byType[(int)row.Type] = row;
        }

        var built = new Definition[Authored.Length];
        for (int i = 0; i < Authored.Length; i++)
        {
            Row row = byType[i];
            bool mirror = row.MirrorOf.HasValue;
            Row source = mirror ? byType[(int)row.MirrorOf.Value] : row;

            Vector3 impact = source.Impact;
            if (mirror)
            {
                impact.x = -impact.x;
            }

            built[i] = new Definition
            {
                Type = row.Type,
                DisplayName = row.Display,
                Trigger = row.Trigger,
                State = row.State,
                ClipName = source.Clip,
                Mirror = mirror,
                MirrorOf = mirror ? row.MirrorOf : null,
                ImpactStart = source.Start,
                ImpactEnd = source.End,
                Speed = mirror ? source.Speed * RearSpeedScale : row.Speed,
                StaminaCost = row.Stamina,
                ImpactPoint = impact,
                CancelTime = source.Cancel,
                // Contact points are measured per row, mirrored rows included,
                // so they are taken as they stand.
                ContactPoint = i < MeasuredContact.Length ? MeasuredContact[i] : Vector3.zero,
                Lands = row.Lands,
                Key = row.Key,
                TriggerHash = Animator.StringToHash(row.Trigger),
                StateHash = Animator.StringToHash(row.State),
            };
        }

        return built;
    }

    // Mirrored punches play at 92% of the source hand's speed; single-sourced
    // here so every mirrored row uses the same factor.
    private const float RearSpeedScale = 0.92f;

    public static Definition[] Definitions => All;

    /// <summary>Number of definitions, slips included.</summary>
    public static int Count => All.Length;

    public static Definition Get(PunchType type)
    {
        return All[(int)type];
    }

    /// <summary>True for a row that is not mirrored from another punch.</summary>
    public static bool IsLeadHand(PunchType type)
    {
        return Get(type).MirrorOf == null;
    }

    /// <summary>Whether the row mirrors another punch's source hand.</summary>
    public static bool IsMirrored(PunchType type)
    {
        return Get(type).Mirror;
    }

    /// <summary>Whether the glove reaches the target; the slips do not.</summary>
    public static bool DoesLand(PunchType type)
    {
        return Get(type).Lands;
    }

    /// <summary>The punch whose key was just pressed, or null. At most one per
    /// frame, first in glossary order, so when two keys are pressed together
    /// the same one always wins.</summary>
    public static PunchType? ReadPressedKey(Keyboard keyboard)
    {
        if (keyboard == null)
        {
            return null;
        }

        foreach (Definition definition in All)
        {
            if (keyboard[definition.Key]?.wasPressedThisFrame == true)
            {
                return definition.Type;
            }
        }

        return null;
    }

    public static string ShortLabel(PunchType type)
    {
        switch (type)
        {
            case PunchType.SlipIn: return "SL";
            case PunchType.SlipBack: return "RB";
        }

        int index = (int)type;
        return index is >= 0 and < 8 ? (index + 1).ToString() : "?";
    }
}
