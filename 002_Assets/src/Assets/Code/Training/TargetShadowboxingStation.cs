/*
 * Exposes the bag target zone table as a beat vocabulary. Get builds a call from a zone, using its
 * code, key label and shared stamina cost. Token lookup and random picks both go back through Get.
 */
using System;

namespace Eltedor.Training
{
    public sealed class TargetVocabulary : IBeatVocabulary
    {
        public TargetVocabulary(string stationId)
        {
            StationId = stationId;
        }

        public string StationId { get; }

        public int Count => BagTargetZones.Count;

        public BeatCall Get(int index)
        {
            var z = BagTargetZones.Get(index);
            return new BeatCall(z.Code, BagTargetZones.KeyLabel(index),
                                BagTargetZones.StaminaCost);
        }

        public bool TryResolveToken(string token, out BeatCall call)
        {
            // A null or empty token returns BeatCall.None and false without scanning.
            if (!string.IsNullOrEmpty(token))
            {
                for (int i = 0; i < BagTargetZones.Count; i++)
                {
                    // For each zone, the zone token is checked first and then the key label, both
                    // ignoring case. The first zone that matches wins.
                    if (string.Equals(BagTargetZones.Get(i).Token, token, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(BagTargetZones.KeyLabel(i), token, StringComparison.OrdinalIgnoreCase))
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
            // The upper bound of Next is exclusive, so the index lands in 0..Count-1.
            return Get(rng.Next(0, BagTargetZones.Count));
        }
    }
}
