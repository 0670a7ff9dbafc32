// Stand-in for Unity's UI package (UnityEngine.UI, and CanvasGroup): the components the plugin and
// the lobby use, as plain data on the objects. Nothing is rendered; the layout rebuild does only the
// width hand-down that the lobby leans on.
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine
{
    public class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool blocksRaycasts = true, interactable = true;
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
    }

    public class RawImage : Graphic
    {
        public Texture texture;
        public Rect uvRect = new Rect(0f, 0f, 1f, 1f);
    }

    public class Selectable : MonoBehaviour
    {
        public bool interactable = true;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }

    public class LayoutElement : MonoBehaviour
    {
        public bool ignoreLayout;
        public float minHeight = -1f, preferredHeight = -1f, flexibleHeight = -1f;
    }

    public class GridLayoutGroup : MonoBehaviour
    {
        public enum Constraint { Flexible, FixedColumnCount, FixedRowCount }
        public Constraint constraint;
        public int constraintCount = 2;
        public Vector2 spacing, cellSize = new Vector2(100f, 100f);
        public TextAnchor childAlignment;
    }

    public class VerticalLayoutGroup : MonoBehaviour
    {
        public bool childControlWidth, childControlHeight, childForceExpandWidth = true, childForceExpandHeight = true;
        public float spacing;
    }

    public static class LayoutRebuilder
    {
        // A vertical group that controls and expands its children's width hands them its own.
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            VerticalLayoutGroup group = layoutRoot.GetComponent<VerticalLayoutGroup>();
            foreach (RectTransform child in Enumerable.Range(0, layoutRoot.childCount).Select(layoutRoot.GetChild).OfType<RectTransform>())
            {
                LayoutElement el = child.GetComponent<LayoutElement>();
                if (group != null && group.childControlWidth && group.childForceExpandWidth && (el == null || !el.ignoreLayout))
                    child.sizeDelta = new Vector2(layoutRoot.rect.width, child.sizeDelta.y);
                ForceRebuildLayoutImmediate(child);
            }
        }
    }
}
