// The Player's scene table: the AnimLab tool scene, where the clips of the anim pack library play on the house
// boxer (James) beside a ghost boxer, under the lab's panels and its orbit camera.
using Eltedor.AnimLab;
using UnityEngine;
using UnityEngine.UIElements;

namespace Eltedor.Player
{
    public static partial class Scenes
    {
        static void AnimLab()
        {
            var ui = new GameObject("AnimLabUI").AddComponent<UIDocument>();
            ui.panelSettings = Resources.Load<PanelSettings>("UI/ScreenPanel");
            ui.visualTreeAsset = Resources.Load<VisualTreeAsset>("AnimLab/AnimLab");

            var subject = Model("James").GetComponent<Animator>();
            var ghost = Model(Boxers[0]).GetComponent<Animator>();
            ghost.transform.position = new Vector3(-1.2f, 0f, 0f);

            var camera = new GameObject("Main Camera") { tag = "MainCamera" };
            camera.AddComponent<Camera>();
            var orbit = camera.AddComponent<AnimLabOrbitCamera>();
            Set(orbit, "subject", subject.transform);
            Set(orbit, "document", ui);

            var lab = new GameObject("AnimLab").AddComponent<AnimLabController>();
            Set(lab, "library", Resources.Load<AnimPackLibrary>("AnimLab/AnimPackLibrary"));
            Set(lab, "baseController", Resources.Load<RuntimeAnimatorController>("AnimLab/AnimLabController"));
            Set(lab, "subject", subject);
            Set(lab, "ghost", ghost);
            Set(lab, "blendFromClip", Resources.Load<AnimationClip>("AnimLab/Clips/Idle"));
            Set(lab, "document", ui);
            Set(lab, "orbit", orbit);
        }
    }
}
