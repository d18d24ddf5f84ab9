// The stand-in for Unity, not Unity: the EventSystem only tracks the current system and the selected object (no raycasting).
namespace UnityEngine.EventSystems
{
    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
    }

    public interface ISubmitHandler
    {
        void OnSubmit(BaseEventData eventData);
    }

    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; set; }

        private GameObject m_CurrentSelected;
        public GameObject currentSelectedGameObject => m_CurrentSelected;

        public void SetSelectedGameObject(GameObject selected) => m_CurrentSelected = selected;
        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer) => m_CurrentSelected = selected;

        protected void OnEnable() => current = this;

        protected void OnDisable()
        {
            if (current == this) current = null;
        }
    }
}
