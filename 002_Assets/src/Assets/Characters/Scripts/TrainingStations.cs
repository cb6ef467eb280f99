/*
 * Defines four beat vocabularies that drills use to turn an integer index into a BeatCall holding
 * an index, a short label and a stamina cost, and to parse text tokens back into calls. The punch
 * vocabulary covers every PunchDefinitions entry. The hand, jump and rep vocabularies each have
 * two calls, and any index above zero selects the second. Each one also draws random calls from a
 * supplied System.Random.
 */
using System;
using Eltedor.Training;
using UnityEngine;

/// <summary>
/// Bag punching drill vocabulary over <see cref="PunchType"/>; labels and
/// stamina costs come from <see cref="PunchDefinitions"/>.
/// </summary>
public sealed class PunchVocabulary : IBeatVocabulary
{
    public PunchVocabulary(string stationId)
    {
        StationId = stationId;
    }

    public string StationId { get; }

    public int Count => PunchDefinitions.Count;

    public BeatCall Get(int index)
    {
        // Out-of-range indices are clamped, not rejected: -1 gives the first punch and a large
        // index the last. The index is cast to PunchType, so punch types are addressed by ordinal.
        int clamped = Mathf.Clamp(index, 0, PunchDefinitions.Count - 1);
        PunchDefinitions.Definition def = PunchDefinitions.Get((PunchType)clamped);
        return new BeatCall(clamped, PunchDefinitions.ShortLabel((PunchType)clamped), def.StaminaCost);
    }

    public bool TryResolveToken(string token, out BeatCall call)
    {
        // A linear, case-insensitive match on short labels; a null or empty token yields
        // BeatCall.None.
        if (!string.IsNullOrEmpty(token))
        {
            for (int i = 0; i < PunchDefinitions.Count; i++)
            {
                if (string.Equals(PunchDefinitions.ShortLabel((PunchType)i), token, StringComparison.OrdinalIgnoreCase))
                {
                    call = Get(i);
                    return true;
                }
            }
        }

        call = BeatCall.None;
        return false;
    }

    public BeatCall Random(System.Random rng)
    {
        // The upper bound of Next is exclusive, so every punch index from 0 to Count-1 can be
        // drawn.
        return Get(rng.Next(0, PunchDefinitions.Count));
    }

    /// <summary>Convenience: the beat call for a punch type.</summary>
    public static BeatCall For(PunchType type, string stationId)
    {
        // Builds a throwaway vocabulary for each call; only Get is used.
        return new PunchVocabulary(stationId).Get((int)type);
    }
}

/// <summary>Two-way hand drill (L/R); punches map by <see cref="PunchDefinitions.IsLeadHand"/>.</summary>
public sealed class HandVocabulary : IBeatVocabulary
{
    private const float TapCost = 0.5f;
    public HandVocabulary(string stationId) { StationId = stationId; }
    public string StationId { get; }
    public int Count => 2;

    private static PunchType TapFor(int index) => index > 0 ? PunchType.Cross : PunchType.Jab;

    public BeatCall Get(int index)
    {
        // Both hands cost half a jab, so a cross tap costs the same as a jab tap.
        float cost = PunchDefinitions.Get(PunchType.Jab).StaminaCost * TapCost;
        PunchType t = TapFor(index);
        return new BeatCall(index <= 0 ? 0 : 1, PunchDefinitions.ShortLabel(t), cost);
    }

    public bool TryResolveToken(string token, out BeatCall call)
    {
        if (string.Equals(token, "L", StringComparison.OrdinalIgnoreCase)) { call = Get(0); return true; }
        if (string.Equals(token, "R", StringComparison.OrdinalIgnoreCase)) { call = Get(1); return true; }
        // Besides L and R, the jab and cross short labels are accepted for the left and right
        // calls.
        if (string.Equals(token, PunchDefinitions.ShortLabel(TapFor(0)), StringComparison.OrdinalIgnoreCase)) { call = Get(0); return true; }
        if (string.Equals(token, PunchDefinitions.ShortLabel(TapFor(1)), StringComparison.OrdinalIgnoreCase)) { call = Get(1); return true; }
        call = BeatCall.None;
        return false;
    }

    public BeatCall Random(System.Random rng) => Get(rng.Next(0, 2));

    /// <summary>
    /// Lead-hand punches map to code 0 and the rest to 1, matching the index Get expects.
    /// </summary>
    public static int CodeFor(PunchType t) => PunchDefinitions.IsLeadHand(t) ? 0 : 1;
}

/// <summary>Jump drill: single (^) or double (^^) jump.</summary>
public sealed class JumpVocabulary : IBeatVocabulary
{
    public JumpVocabulary(string stationId) { StationId = stationId; }
    public string StationId { get; }
    public int Count => 2;

    public BeatCall Get(int index) => index > 0
        ? new BeatCall(1, "^^", 0.026f)
        : new BeatCall(0, "^", 0.012f);

    public bool TryResolveToken(string token, out BeatCall call)
    {
        // Unlike the other vocabularies, jump tokens are matched exactly and case-sensitively.
        if (token == "^") { call = Get(0); return true; }
        if (token == "^^") { call = Get(1); return true; }
        call = BeatCall.None;
        return false;
    }

    public BeatCall Random(System.Random rng) => Get(rng.Next(0, 2));
}

/// <summary>Rep drill: R beats, with P coming up about one time in ten.</summary>
public sealed class RepVocabulary : IBeatVocabulary
{
    public RepVocabulary(string stationId) { StationId = stationId; }
    public string StationId { get; }
    public int Count => 2;

    public BeatCall Get(int index) => index > 0
        ? new BeatCall(1, "P", 0.058f)
        : new BeatCall(0, "R", 0.026f);

    public bool TryResolveToken(string token, out BeatCall call)
    {
        if (string.Equals(token, "R", StringComparison.OrdinalIgnoreCase)) { call = Get(0); return true; }
        if (string.Equals(token, "P", StringComparison.OrdinalIgnoreCase)) { call = Get(1); return true; }
        call = BeatCall.None;
        return false;
    }

    /// <summary>
    /// Next(0, 10) yields 0 to 9, and only 0 selects P, so P comes up with a one-in-ten chance.
    /// </summary>
    public BeatCall Random(System.Random rng) => Get(rng.Next(0, 10) != 0 ? 0 : 1);
}
