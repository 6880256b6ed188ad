// Stand-in for the Unity engine's UI types: Canvas, CanvasGroup and RectTransform (UnityEngine),
// Graphic and GraphicRaycaster (UnityEngine.UI) and the EventSystem's selection (UnityEngine.EventSystems).
namespace UnityEngine
{
    public class RectTransform : Transform { }
    public class Canvas : Behaviour { }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public virtual Material material { get; set; }
    }

    public class GraphicRaycaster : Behaviour { }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : Behaviour
    {
        public static EventSystem current { get; set; }
        public GameObject currentSelectedGameObject { get; private set; }
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
    }
}
