// Stand-in for Unity's UI package (UnityEngine.UI): graphics, the vertex helper, the canvas scaler
// and the plain UI components. Nothing is drawn; graphics keep their values, and a graphic marked
// dirty gets its OnPopulateMesh run at the end of the frame into its own VertexHelper (LastMesh).
using System;
using System.Collections.Generic;

namespace UnityEngine.UI
{
    public class VertexHelper
    {
        readonly List<Vector3> _positions = new();
        readonly List<Color32> _colors = new();
        readonly List<int> _indices = new();

        public int currentVertCount => _positions.Count;
        // Host-side: the mesh as built.
        public IReadOnlyList<Vector3> Positions => _positions;
        public IReadOnlyList<Color32> Colors => _colors;

        public void Clear() { _positions.Clear(); _colors.Clear(); _indices.Clear(); }

        public void AddVert(Vector3 position, Color32 color, Vector4 uv0) { _positions.Add(position); _colors.Add(color); }

        public void AddTriangle(int idx0, int idx1, int idx2) { _indices.Add(idx0); _indices.Add(idx1); _indices.Add(idx2); }
    }

    public abstract class Graphic : MonoBehaviour
    {
        Color _color = Color.white;
        bool _vertsDirty = true;

        public virtual Color color { get => _color; set { if (_color == value) return; _color = value; SetVerticesDirty(); } }
        public virtual bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => GetComponent<RectTransform>();
        // Host-side: the mesh from the last rebuild.
        public VertexHelper LastMesh { get; } = new VertexHelper();

        public virtual void SetVerticesDirty() => _vertsDirty = true;

        protected virtual void OnPopulateMesh(VertexHelper vh) => vh.Clear();

        // Host-side: the canvas update at the end of a frame. Rebuilds the mesh of every live,
        // active and enabled graphic marked dirty; a failure is logged, as Unity's canvas update does.
        public static void RebuildDirty()
        {
            foreach (var g in Object.FindObjectsByType<Graphic>(FindObjectsSortMode.None))
            {
                if (!g._vertsDirty || !g.isActiveAndEnabled) continue;
                g._vertsDirty = false;
                try { g.OnPopulateMesh(g.LastMesh); }
                catch (Exception e) { UnityHost.Errors.Add(e); Debug.LogException(e); }
            }
        }
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }

        public Sprite sprite { get; set; }
        public Type type { get; set; }
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }

    public class Text : MaskableGraphic
    {
        public Font font { get; set; }
        public string text { get; set; } = "";
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }
    }

    public class Shadow : MonoBehaviour
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
    }

    public class Outline : Shadow { }

    public class RectMask2D : MonoBehaviour { }

    public class GraphicRaycaster : MonoBehaviour { }

    // Sets the canvas's scaleFactor when enabled and every frame, as Unity's does.
    public class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }

        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public float matchWidthOrHeight { get; set; }

        void OnEnable() => Handle();
        void Update() => Handle();

        void Handle()
        {
            var canvas = GetComponent<Canvas>();
            if (canvas == null) return;
            float scale = 1f;
            if (uiScaleMode == ScaleMode.ScaleWithScreenSize)
            {
                // Match width or height: the log2 ratios to the reference blended by matchWidthOrHeight.
                float w = MathF.Log2(Screen.width / referenceResolution.x), h = MathF.Log2(Screen.height / referenceResolution.y);
                scale = MathF.Pow(2f, w + (h - w) * matchWidthOrHeight);
            }
            if (canvas.scaleFactor != scale) canvas.scaleFactor = scale;
        }
    }
}
