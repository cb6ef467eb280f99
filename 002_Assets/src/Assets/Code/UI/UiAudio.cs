/*
 * Plays one-shot interface sounds, each picked from the shared UiRigAssets, on a 2D source routed
 * to the UI mixer group.
 */
using UnityEngine;

namespace Eltedor.UI
{
    /// <summary>
    /// The interface's sounds, from UiRigAssets, through the UI mixer group. Lives on
    /// the UI rig beside the screens that play them.
    /// </summary>
    [RequireComponent(typeof(AudioSource))]
    public sealed class UiAudio : MonoBehaviour
    {
        AudioSource source;

        void Awake()
        {
            source = GetComponent<AudioSource>();
            source.playOnAwake = false;
            source.spatialBlend = 0f;
            // UI sounds keep playing while the audio listener is paused.
            source.ignoreListenerPause = true;
            // UIStateService adds this component while it builds its rig, after it has loaded the
            // assets.
            var assets = UIStateService.Instance != null ? UIStateService.Instance.Assets : null;
            if (assets != null) source.outputAudioMixerGroup = assets.uiGroup;
        }

        public void Open() => Play(a => a.open);
        public void Close() => Play(a => a.close);
        public void Back() => Play(a => a.back);
        public void Confirm() => Play(a => a.confirm);
        public void Error() => Play(a => a.error);
        public void RebindCaptured() => Play(a => a.rebindCaptured);

        void Play(System.Func<UiRigAssets, AudioClip> pick)
        {
            // The assets are looked up on every play. A missing service or clip plays nothing.
            var assets = UIStateService.Instance != null ? UIStateService.Instance.Assets : null;
            AudioClip clip = assets != null ? pick(assets) : null;
            if (clip != null && source != null) source.PlayOneShot(clip);
        }
    }
}
