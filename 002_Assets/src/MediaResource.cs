/*
 * Base for media players, keeping a per-id registry on a single hidden MonoBehaviour that persists
 * across scene loads and forwards Unity's frame callbacks to each registered resource.
 * Constructing a resource registers it under its id, and the first access to Instances creates the
 * updater. Each frame, Update drives OnUpdate and LateUpdate drives Tick on the registered
 * resources, with the frame time capped at half a second; subclasses override these hooks and
 * unregister themselves.
 */
namespace GarveBex.Support {
    using System;
    using UnityEngine;
    using UnityEngine.Networking;
    using System.Collections.Generic;

    public class MediaResource {
        protected int resourceId = 0;
        protected int status = 0;


        /// <summary>
        /// Creates the updater on first use, on a GameObject hidden from hierarchy and inspector
        /// and kept across scene loads. After that updater is destroyed, OnDestroy clears the
        /// static field, so the next access builds a new one.
        /// </summary>
        public static ResourceUpdater Instances {
            get {
                if (MediaResource.instance == null) {
                    GameObject obj = new GameObject("Beldenix Resources");
                    obj.hideFlags = HideFlags.HideInHierarchy | HideFlags.HideInInspector;
                    UnityEngine.Object.DontDestroyOnLoad(obj);
                    MediaResource.instance = obj.AddComponent<ResourceUpdater>();
                    MediaResource.instance.hideFlags = HideFlags.HideInInspector;
                }
                return MediaResource.instance;
            }
        }

        protected virtual void OnUpdate(double deltaTime) {}

        protected virtual void Tick(double deltaTime) {}

        public virtual void SetOverlay(Texture2D texture2D, Vector2 position, Vector2 size) {}

        public virtual void SetState(int first, int second) {}

        public virtual Texture GetTexture() { return null; }

        public virtual int Status {
            get {
                return status;
            }
            set {
                status = value;
            }
        }

        public static int Status1 = 1;
        public static int Status2 = 2;
        public static int Status3 = 3;
        public static int Status4 = 4;
        public static int Status5 = 5;
        public static int ErrorLoadFailed = 1;
        public static int ErrorInvalidData = 2;
        public static int ErrorOther = 3;
        private static MediaResource.ResourceUpdater instance = null;

        /// <summary>
        /// Ids must be unique among registered resources: a second resource with the same id throws
        /// before registering, and the id stays taken until Unregister runs.
        /// </summary>
        protected MediaResource(int resourceId) {
            this.resourceId = resourceId;

            if (MediaResource.Instances.Get(resourceId) != null) {
                throw new System.Exception("An instance already exists for resource id: " + resourceId);
            }

            MediaResource.Instances.Register(resourceId, this);
        }

        public class ResourceUpdater : MonoBehaviour {
            /// <summary>
            /// Keeps one updater: a second instance destroys its own GameObject, otherwise it
            /// becomes the shared instance and persists across scene loads.
            /// </summary>
            void Awake() {
                if (MediaResource.instance != null && MediaResource.instance != this) {
                    GameObject.Destroy(gameObject);
                }
                else {
                    MediaResource.instance = this;
                    DontDestroyOnLoad(gameObject);
                }
            }

            void Update() {
                // Unscaled time keeps advancing when Time.timeScale is zero, and the cap means a 2
                // s stall hands resources 0.5 s.
                double capped = Time.unscaledDeltaTime;
                if (capped >= 0.5)
                    capped = 0.5;
                UpdateAll(capped);
            }

            /// <summary>
            /// LateUpdate runs after every Update of the frame, so Tick sees state changed during
            /// the OnUpdate pass.
            /// </summary>
            void LateUpdate() {
                double capped = Time.unscaledDeltaTime;
                if (capped >= 0.5)
                    capped = 0.5;
                LateUpdateAll(capped);
            }

            void OnDestroy() {
                if (MediaResource.instance == this) {
                    MediaResource.instance = null;
                }
            }

            private Dictionary<int, MediaResource> resources = new Dictionary<int, MediaResource>();
            /// <summary>
            /// Reused scratch list holding a snapshot of the registered resources for one pass.
            /// </summary>
            private List<MediaResource> pending = new List<MediaResource>();

            public void Register(int resourceId, MediaResource resource) {
                // Dictionary.Add throws when the id is already present.
                resources.Add(resourceId, resource);
            }

            public void Unregister(MediaResource resource) {
                resources.Remove(resource.resourceId);
            }

            /// <summary>
            /// Returns the live dictionary rather than a copy, so callers see and can change the
            /// registry itself.
            /// </summary>
            public Dictionary<int, MediaResource> GetAll() {
                return resources;
            }

            public MediaResource Get(int resourceId) {
                if (resources.ContainsKey(resourceId)) {
                    return resources[resourceId];
                }

                return null;
            }

            public void UpdateAll(double deltaTime) {
                // Copying into pending first lets a callback register or unregister resources
                // without changing the dictionary during enumeration; a resource removed mid-pass
                // still receives this pass's call.
                foreach (KeyValuePair<int, MediaResource> kvp in resources) {
                    pending.Add(kvp.Value);
                }

                for (int i = 0; i < pending.Count; i++) {
                    pending[i].OnUpdate(deltaTime);
                }

                pending.Clear();
            }

            public void LateUpdateAll(double deltaTime) {
                // Same snapshot pattern as UpdateAll, calling Tick instead of OnUpdate.
                foreach (KeyValuePair<int, MediaResource> kvp in resources) {
                    pending.Add(kvp.Value);
                }

                for (int i = 0; i < pending.Count; i++) {
                    pending[i].Tick(deltaTime);
                }

                pending.Clear();
            }
        }
    }
}
