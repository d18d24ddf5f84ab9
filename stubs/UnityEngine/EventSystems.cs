// The stand-in for Unity, not Unity: the EventSystem only tracks the current system (no raycasting, no selection).
namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; set; }

        public void SetSelectedGameObject(GameObject selected) { }

        protected void OnEnable() => current = this;

        protected void OnDisable()
        {
            if (current == this) current = null;
        }
    }
}
