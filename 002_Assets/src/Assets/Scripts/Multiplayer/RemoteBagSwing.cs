using UnityEngine;

namespace Eltedor.Multiplayer
{
    /// <summary>
    /// Replays a remote player's contact on this machine's bag: the hit point, impulse direction and
    /// impulse magnitude go through the bag's own punch channel, so this machine's pendulum and contact
    /// response carry the swing.
    ///
    /// If the bag refuses the punch because interaction is off, interaction is enabled and the punch is
    /// retried once; after the swing has settled, interaction is switched back off unless a local training
    /// controller is active.
    /// </summary>
    public sealed class RemoteBagSwing : MonoBehaviour
    {
        HeavyBagPhysics bag;
        /// <summary>
        /// Set only when this component turned interaction on, so interaction enabled elsewhere is
        /// never switched off here.
        /// </summary>
        bool enabledByUs;
        float settleAt;

        const float SettleSeconds = 6f;

        /// <summary>
        /// A contact arrived for this machine's bag: the hit point, its impulse direction, and the impulse
        /// applied there - replayed through the bag's own punch channel.
        /// </summary>
        public static void Apply(HeavyBagPhysics bag, Vector3 point, Vector3 direction, float impulse)
        {
            var swing = bag.GetComponent<RemoteBagSwing>();
            // One component per bag, reused across hits so the flag and deadline carry over.
            if (swing == null) swing = bag.gameObject.AddComponent<RemoteBagSwing>();
            swing.bag = bag;
            swing.Hit(point, direction, impulse);
        }

        void Hit(Vector3 point, Vector3 direction, float impulse)
        {
            if (!bag.ApplyPunch(point, direction, impulse))
            {
                // The bag refused the contact: enable interaction once and retry through the same punch channel.
                bag.SetInteractionEnabled(true, false);
                enabledByUs = true;
                bag.ApplyPunch(point, direction, impulse);
            }
            // Every hit pushes the deadline out, so a run of hits keeps interaction on until six
            // seconds after the last one.
            settleAt = Time.time + SettleSeconds;
        }

        void Update()
        {
            // Once the swing has settled, drop the interaction we enabled unless a local training controller owns the bag.
            if (!enabledByUs || Time.time < settleAt) return;
            // Cleared before the controller check, so the switch-off is attempted once per
            // refusal.
            enabledByUs = false;
            if (BoxerPunchTrainingController.ActiveController == null) bag.SetInteractionEnabled(false, true);
        }
    }
}
