using System;
using System.Collections.Generic;
using System.IO;
using Eltedor.UI;
using Eltedor.UI.Core;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Eltedor.Characters
{
    /// <summary>
    /// Which boxer the player is, and which paid boxers they own. Placed in the boot
    /// scene and kept for the whole session. The selection and the tour state are the
    /// player's profile, saved to profile.json; the owned set comes from
    /// BoxerOwnership and is never saved, since only the server can prove it.
    /// </summary>
    public sealed class PlayerCharacterService : MonoBehaviour
    {
        [Serializable]
        sealed class Profile
        {
            public string selectedBoxer = "";
            public TutorialState tutorial = new TutorialState();
        }

        public static PlayerCharacterService Instance { get; private set; }

        Profile profile = new Profile();
        readonly HashSet<string> owned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Raised when the owned set changes.</summary>
        public event Action OwnershipChanged;

        static string ProfilePath => Path.Combine(Application.persistentDataPath, "profile.json");

        public BoxerRoster Roster
        {
            get
            {
                var assets = UIStateService.Instance != null ? UIStateService.Instance.Assets : null;
                return assets != null ? assets.boxerRoster : null;
            }
        }

        /// <summary>The chosen boxer; the first free one when the choice is not (or no longer) unlocked.</summary>
        public string SelectedId
        {
            get
            {
                var roster = Roster;
                if (roster == null) return profile.selectedBoxer;
                var chosen = roster.Find(profile.selectedBoxer);
                if (chosen != null && IsUnlocked(chosen)) return chosen.id;
                foreach (var entry in roster.Entries)
                    if (entry != null && IsUnlocked(entry)) return entry.id;
                return profile.selectedBoxer;
            }
        }

        public TutorialState Tutorial => profile.tutorial;

        void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(this);
                return;
            }
            Instance = this;
            LoadProfile();
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        void OnDestroy()
        {
            if (Instance != this) return;
            Instance = null;
            SceneManager.sceneLoaded -= OnSceneLoaded;
        }

        void OnSceneLoaded(Scene scene, LoadSceneMode mode) => ApplyToScene();

        /// <summary>Dresses the player character of the loaded scene as the chosen boxer, unless it already is.</summary>
        public void ApplyToScene()
        {
            var player = FindAnyObjectByType<BoxerMovement>();
            var entry = Roster != null ? Roster.Find(SelectedId) : null;
            if (player == null || entry == null) return;
            var installed = player.GetComponent<InstalledBoxer>();
            if (installed != null && installed.boxerId == entry.id) return;
            var model = Resources.Load<GameObject>(entry.resourcePath);
            if (model == null) Debug.LogWarning($"[Characters] No model at Resources/{entry.resourcePath} for {entry.id}.");
            else BoxerRigTransplant.Install(player.gameObject, model, entry.id);
        }

        /// <summary>Free boxers are always unlocked; a paid one once the player owns it.</summary>
        public bool IsUnlocked(BoxerRosterEntry entry)
            => entry != null && (!entry.requiresPurchase || owned.Contains(entry.id));

        /// <summary>Chooses a boxer and saves the choice; a locked or unknown one is refused.</summary>
        public void Select(string id)
        {
            var entry = Roster != null ? Roster.Find(id) : null;
            if (entry == null || !IsUnlocked(entry)) return;
            profile.selectedBoxer = entry.id;
            SaveProfile();
        }

        public void SetOwnedBoxers(string[] ids)
        {
            var next = new HashSet<string>(ids ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            if (next.SetEquals(owned)) return;
            owned.Clear();
            owned.UnionWith(next);
            OwnershipChanged?.Invoke();
        }

        public void SaveProfile()
        {
            try
            {
                File.WriteAllText(ProfilePath, JsonUtility.ToJson(profile, true));
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Characters] Could not save the profile: " + e.Message);
            }
        }

        void LoadProfile()
        {
            try
            {
                if (File.Exists(ProfilePath)) JsonUtility.FromJsonOverwrite(File.ReadAllText(ProfilePath), profile);
            }
            catch (Exception e) when (e is ArgumentException || e is IOException)
            {
                Debug.LogWarning("[Characters] Profile unreadable; starting a new one.");
            }
            profile.tutorial ??= new TutorialState();
        }
    }
}
