// Stand-in for UnityEngine.StateMachineBehaviour: a script on a controller state. Each Animator gets its
// own instance per state (a ScriptableObject, with the fields the controller's JSON gives it), called as
// the state is entered, updated each animator update in between, and left.
namespace UnityEngine
{
    public abstract class StateMachineBehaviour : ScriptableObject
    {
        public virtual void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }

        public virtual void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }

        public virtual void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
    }
}
