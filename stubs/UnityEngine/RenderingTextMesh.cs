// Stand-in for Unity's legacy TextMesh: keeps what is set, draws nothing; brings its MeshRenderer along as Unity's RequireComponent does.
namespace UnityEngine
{

    public sealed class TextMesh : Component
    {
        string textValue = ""; Font fontValue; int size; FontStyle style; float charSize = 1f;
        TextAnchor anchorValue; TextAlignment alignmentValue; bool rich = true; Color colorValue = new Color(1f, 1f, 1f, 1f);

        /// <summary>
        /// Unity adds the MeshRenderer as soon as a TextMesh is added, but this stub adds it only
        /// when a property is first set.
        /// </summary>
        void Ensure() { if (gameObject != null && gameObject.GetComponent<MeshRenderer>() == null) gameObject.AddComponent<MeshRenderer>(); }
        public string text { get => textValue; set { Ensure(); textValue = value; } }
        public Font font { get => fontValue; set { Ensure(); fontValue = value; } }
        public int fontSize { get => size; set { Ensure(); size = value; } }
        public FontStyle fontStyle { get => style; set { Ensure(); style = value; } }
        public float characterSize { get => charSize; set { Ensure(); charSize = value; } }
        public TextAnchor anchor { get => anchorValue; set { Ensure(); anchorValue = value; } }
        public TextAlignment alignment { get => alignmentValue; set { Ensure(); alignmentValue = value; } }
        public bool richText { get => rich; set { Ensure(); rich = value; } }
        public Color color { get => colorValue; set { Ensure(); colorValue = value; } }
    }
}
