// Stand-in for TextMesh Pro (TMPro): the text and input field components, as plain data.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { Center, MidlineLeft }
    public enum TextOverflowModes { Overflow, Ellipsis }

    public class TextMeshProUGUI : Graphic
    {
        public string text = "";
        public float fontSize = 36f, fontSizeMin, fontSizeMax;
        public bool enableAutoSizing, enableWordWrapping = true;
        public TextAlignmentOptions alignment;
        public TextOverflowModes overflowMode;
        public Vector4 margin;
    }

    public class TMP_InputField : Selectable
    {
        public string text = "";
        public float pointSize = 14f;
    }
}
