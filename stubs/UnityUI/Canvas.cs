// Stand-in for Unity's UI module in namespace UnityEngine: Canvas, CanvasGroup and the text and
// canvas enums the UI uses. No renderer: they keep the values set on them.
namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum HorizontalWrapMode { Wrap, Overflow }

    public sealed class Canvas : Behaviour
    {
        static Material _defaultMaterial;

        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        // Set by CanvasScaler; a root overlay canvas's RectTransform spans the screen divided by it.
        public float scaleFactor { get; set; } = 1f;

        public static Material GetDefaultCanvasMaterial() => _defaultMaterial ??= new Material(Shader.Find("UI/Default"));
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }
}
