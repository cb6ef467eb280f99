using UnityEngine;

namespace Eltedor.Characters
{
    /// Makes a live player character into one of the other boxers.
    ///
    ///     1. Detach everything mounted on the old rig's hand bones and
    ///        reparent it directly under the player root.
    ///     2. Move what is left of the old rig under a discard object and
    ///        destroy that.
    ///     3. Instantiate the new model at the player's pose and adopt its
    ///        root's children under the player.
    ///     4. Give the player's Animator the new model's avatar.
    ///     5. Remount the detached attachments on the matching new hand bone
    ///        with their old local pose, then rebind the Animator.
    public static class BoxerRigTransplant
    {
        /// <summary>
        /// Returns true only when every step succeeded. A false from the hand-bone check comes
        /// after the old rig is already discarded.
        /// </summary>
        public static bool Install(GameObject player, GameObject model, string boxerId)
        {
            if (player == null || model == null)
            {
                Debug.LogError("[Characters] Transplant needs both a player and a model.");
                return false;
            }

            // Check the new model before destroying anything.
            var incoming = Object.Instantiate(model);
            // Includes inactive children, so an Animator on a disabled object still counts.
            var animator = incoming.GetComponentInChildren<Animator>(true);
            var avatar = animator != null ? animator.avatar : null;
            if (avatar == null || !avatar.isValid)
            {
                Debug.LogError($"[Characters] {boxerId}'s model carries no valid avatar; keeping the current " +
                               "character. Run 'Import Mixamo Boxers' if this is a fresh clone.");
                Object.Destroy(incoming);
                return false;
            }

            // 1. Attachments off first: any non-rig child of a hand bone.
            var attachments = new System.Collections.Generic.List<
                (Transform bone, bool leftHand, Vector3 localPosition, Quaternion localRotation, Vector3 localScale)>();
            foreach (var transform in player.GetComponentsInChildren<Transform>(true))
            {
                if (transform.parent == null)
                {
                    continue;
                }
                // Matches namespaced names ending in ":LeftHand" and a bare "LeftHand". It does
                // not match e.g. "LeftHandIndex1".
                var onLeft = transform.parent.name.EndsWith(":LeftHand") || transform.parent.name == "LeftHand";
                var onRight = transform.parent.name.EndsWith(":RightHand") || transform.parent.name == "RightHand";
                // Finger bones are also children of the hand bone; IsRigBone keeps them with the
                // rig.
                if ((onLeft || onRight) && !IsRigBone(transform))
                {
                    // Local pose is captured before the move, because SetParent with false keeps
                    // local values and the world pose changes.
                    attachments.Add((transform, onLeft, transform.localPosition, transform.localRotation, transform.localScale));
                }
            }
            foreach (var attachment in attachments)
            {
                attachment.bone.SetParent(player.transform, false);
            }

            // An attachment that did not end up directly under the player
            // would be destroyed with the old rig; abort before touching
            // anything instead.
            var strays = 0;
            foreach (var attachment in attachments)
            {
                if (attachment.bone == null || attachment.bone.parent != player.transform)
                {
                    strays++;
                }
            }
            if (strays > 0)
            {
                Debug.LogError($"[Characters] Aborting {boxerId}: {strays} of {attachments.Count} attachments " +
                               "could not be moved clear of the old rig. Nothing was deleted.");
                Object.Destroy(incoming);
                return false;
            }

            // 2. The old rig goes under a discard object, which is destroyed.
            var discard = new GameObject("__BoxerRigDiscard");
            // Sits beside the player, not under it, so destroying it never reaches the player.
            discard.transform.SetParent(player.transform.parent, false);
            var keepAside = new System.Collections.Generic.HashSet<Transform>();
            foreach (var attachment in attachments)
            {
                keepAside.Add(attachment.bone);
            }
            // Collected first: reparenting while iterating a Transform changes the sequence being
            // walked.
            var discarded = new System.Collections.Generic.List<Transform>();
            foreach (Transform child in player.transform)
            {
                if (!keepAside.Contains(child))
                {
                    discarded.Add(child);
                }
            }
            foreach (var child in discarded)
            {
                // Object.Destroy runs at end of frame. Moving the old bones out now keeps
                // FindRigBone below from finding them instead of the new ones.
                child.SetParent(discard.transform, false);
            }
            Object.Destroy(discard);

            // 3. The new model is placed at the player's pose, and only the
            //    children of its root are adopted; the root itself is
            //    destroyed.
            incoming.transform.SetPositionAndRotation(player.transform.position, player.transform.rotation);
            incoming.transform.localScale = player.transform.localScale;
            var movedChildren = new System.Collections.Generic.List<Transform>();
            foreach (Transform child in incoming.transform)
            {
                movedChildren.Add(child);
            }
            foreach (var child in movedChildren)
            {
                child.SetParent(player.transform, false);
            }
            // Only the emptied root is destroyed; its children already belong to the player.
            Object.Destroy(incoming);

            // 4. Only the avatar from the new model; the player's controller
            //    is left as it is.
            var host = player.GetComponent<Animator>();
            if (host == null)
            {
                host = player.AddComponent<Animator>();
            }
            host.avatar = avatar;

            // 5. Remount the attachments on the new hand bones.
            var leftHand = FindRigBone(player.transform, "LeftHand");
            var rightHand = FindRigBone(player.transform, "RightHand");
            if (leftHand == null || rightHand == null)
            {
                Debug.LogError($"[Characters] {boxerId}: could not find hand bones; " +
                               $"{attachments.Count} attachments left on the root and punches will not register.");
                return false;
            }
            foreach (var attachment in attachments)
            {
                // Each attachment goes back to the side it came from, with its recorded local
                // pose.
                attachment.bone.SetParent(attachment.leftHand ? leftHand : rightHand, false);
                attachment.bone.localPosition = attachment.localPosition;
                attachment.bone.localRotation = attachment.localRotation;
                attachment.bone.localScale = attachment.localScale;
            }

            // The Animator re-resolves bindings against the new hierarchy and avatar.
            host.Rebind();

            var installed = player.GetComponent<InstalledBoxer>();
            if (installed == null)
            {
                installed = player.AddComponent<InstalledBoxer>();
            }
            installed.boxerId = boxerId;

            Debug.Log($"[Characters] Player is now {boxerId} " +
                      $"(avatar {avatar.name}, {attachments.Count} attachments " +
                      $"remounted on {leftHand.name}/{rightHand.name}). Controller unchanged.");
            return true;
        }

        /// <summary>
        /// Returns the first match in depth-first order, or null. Name either bare or after a ':'
        /// prefix.
        /// </summary>
        public static Transform FindRigBone(Transform root, string boneName)
        {
            foreach (var transform in root.GetComponentsInChildren<Transform>(true))
            {
                if (transform.name == boneName || transform.name.EndsWith(":" + boneName))
                {
                    return transform;
                }
            }

            return null;
        }

        private static bool IsRigBone(Transform transform)
        {
            // Prefix test covers both "mixamorig:" names and unprefixed mixamorig names.
            return transform.name.StartsWith("mixamorig");
        }
    }
}
