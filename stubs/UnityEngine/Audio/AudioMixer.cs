// Stand-in for UnityEngine.Audio.AudioMixer and AudioMixerGroup: the assets an AudioSource routes its output
// through. Nothing is mixed: setting an exposed parameter succeeds and nothing reads it back.
namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        public bool SetFloat(string name, float value) => true;
    }

    public class AudioMixerGroup : Object { }
}
