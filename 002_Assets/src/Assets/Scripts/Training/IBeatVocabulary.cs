/*
 * A station's beat calls, looked up by index, by string token, or at random.
 */
namespace Eltedor.Training
{
    public interface IBeatVocabulary
    {
        string StationId { get; }
        int Count { get; }

        BeatCall Get(int index);
        bool TryResolveToken(string token, out BeatCall call);
        BeatCall Random(System.Random rng);
    }
}
