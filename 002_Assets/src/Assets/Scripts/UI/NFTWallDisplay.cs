using System;
using UnityEngine;

namespace Eltedor.UI
{
    /// <summary>
    /// Drives the lobby wall poster: each card panel shows an image material and its name sign
    /// shows that image's name. At every interval the next image is put on the next card in
    /// turn, and its name is written onto that card's sign.
    /// </summary>
    [ExecuteAlways]
    [DisallowMultipleComponent]
    public sealed class NFTWallDisplay : MonoBehaviour
    {
        [SerializeField] private Renderer[] cardRenderers = Array.Empty<Renderer>();
        [SerializeField] private TextMesh[] nameLabels = Array.Empty<TextMesh>();
        [SerializeField] private Material[] nftMaterials = Array.Empty<Material>();
        [SerializeField] private bool uppercaseNames;
        [SerializeField, Min(0.25f)] private float rotationInterval = 2.5f;

        private int nextSlotIndex;
        private int nextNftIndex;
        private float timeUntilRotation;

        private void OnEnable()
        {
            InitializeDisplay();
        }

        private void OnValidate()
        {
            rotationInterval = Mathf.Max(0.25f, rotationInterval);

            if (isActiveAndEnabled)
            {
                InitializeDisplay();
            }
        }

        private void Update()
        {
            if (!Application.isPlaying || GetSlotCount() == 0 || nftMaterials.Length == 0)
            {
                return;
            }

            timeUntilRotation -= Time.deltaTime;
            if (timeUntilRotation > 0f)
            {
                return;
            }

            timeUntilRotation += rotationInterval;
            ApplyNftToSlot(nextSlotIndex, nextNftIndex);

            // The image rotates round the wall; the name sign stays with the card panel.
            nextSlotIndex = (nextSlotIndex + 1) % GetSlotCount();
            nextNftIndex = (nextNftIndex + 1) % nftMaterials.Length;
        }

        /// <summary>
        /// Puts image i on card i (wrapping round the images) and restarts the rotation.
        /// </summary>
        public void InitializeDisplay()
        {
            var count = GetSlotCount();
            if (count == 0 || nftMaterials == null || nftMaterials.Length == 0)
            {
                return;
            }

            for (var slot = 0; slot < count; slot++)
            {
                ApplyNftToSlot(slot, slot % nftMaterials.Length);
            }

            nextSlotIndex = 0;
            nextNftIndex = count % nftMaterials.Length;
            timeUntilRotation = rotationInterval;
        }

        private int GetSlotCount()
        {
            if (cardRenderers == null || nameLabels == null)
            {
                return 0;
            }

            return Mathf.Min(cardRenderers.Length, nameLabels.Length);
        }

        private void ApplyNftToSlot(int slotIndex, int nftIndex)
        {
            if (slotIndex < 0 || slotIndex >= GetSlotCount() || nftIndex < 0 || nftIndex >= nftMaterials.Length)
            {
                return;
            }

            var nftMaterial = nftMaterials[nftIndex];

            if (nftMaterial == null)
            {
                return;
            }

            var cardRenderer = cardRenderers[slotIndex];
            if (cardRenderer != null)
            {
                cardRenderer.sharedMaterial = nftMaterial;
            }

            var nameLabel = nameLabels[slotIndex];
            if (nameLabel != null)
            {
                var displayName = nftMaterial.mainTexture != null
                    ? nftMaterial.mainTexture.name
                    : nftMaterial.name;

                displayName = GetFirstName(displayName);
                nameLabel.text = uppercaseNames ? displayName.ToUpperInvariant() : displayName;
            }
        }

        /// <summary>
        /// The display names are "First Last"; the wall shows the first name only.
        /// </summary>
        private static string GetFirstName(string displayName)
        {
            if (string.IsNullOrWhiteSpace(displayName))
            {
                return string.Empty;
            }

            var separator = displayName.IndexOf(' ');
            return separator > 0 ? displayName[..separator] : displayName;
        }
    }
}
