// Stand-in for the Unity engine (UnityEngine, UnityEngine.UI): canvases, graphics that build their UI mesh on demand, images, buttons.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
        public int sortingOrder { get; set; }
    }

    public sealed class CanvasRenderer : Component
    {
        public bool cull { get; set; }
    }
}

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => isActiveAndEnabled;
    }
}

namespace UnityEngine.UI
{
    public struct UIVertex
    {
        public Color32 color;

        public static UIVertex simpleVert = new()
        {
            color = new Color32(255, 255, 255, 255),
        };
    }

    public class VertexHelper : IDisposable
    {
        readonly List<UIVertex> _verts = new();

        public int currentVertCount => _verts.Count;

        public void Clear() => _verts.Clear();

        /// <summary>
        /// Position and uv0 are dropped and only the colour is kept, unlike Unity's VertexHelper,
        /// which stores both in the vertex.
        /// </summary>
        public void AddVert(Vector3 position, Color32 color, Vector2 uv0)
        {
            var v = UIVertex.simpleVert;
            v.color = color;
            _verts.Add(v);
        }

        // Only the vertices are read back here, so the triangles are not kept.
        public void AddTriangle(int idx0, int idx1, int idx2) { }

        public void PopulateUIVertex(ref UIVertex vertex, int i) => vertex = _verts[i];

        public void Dispose() => Clear();
    }

    [RequireComponent(typeof(RectTransform))]
    [RequireComponent(typeof(CanvasRenderer))]
    public abstract class Graphic : UIBehaviour
    {
        Color _color = Color.white;
        bool _verticesDirty = true;
        VertexHelper _built;

        public virtual Color color
        {
            get => _color;
            set { if (_color == value) return; _color = value; SetVerticesDirty(); }
        }

        public virtual bool raycastTarget { get; set; } = true;

        public RectTransform rectTransform => transform as RectTransform;
        public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>() ?? gameObject.AddComponent<CanvasRenderer>();

        public virtual void SetAllDirty()
        {
            SetLayoutDirty();
            SetVerticesDirty();
            SetMaterialDirty();
        }

        public virtual void SetVerticesDirty() => _verticesDirty = true;
        /// <summary>
        /// Material and layout dirtying do nothing in this stub; in Unity they register the graphic
        /// for a rebuild by the canvas update system.
        /// </summary>
        public virtual void SetMaterialDirty() { }
        public virtual void SetLayoutDirty() { }

        public Rect GetPixelAdjustedRect() => rectTransform != null ? rectTransform.rect : default;

        // The mesh the canvas would draw, rebuilt through OnPopulateMesh when something marked it dirty.
        public VertexHelper BuildMesh()
        {
            if (_built == null || _verticesDirty)
            {
                _built ??= new VertexHelper();
                OnPopulateMesh(_built);
                _verticesDirty = false;
            }
            return _built;
        }

        // The default is one quad over the rect in the graphic's colour.
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            var r = GetPixelAdjustedRect();
            Color32 c = color;
            vh.Clear();
            vh.AddVert(new Vector3(r.xMin, r.yMin), c, new Vector2(0f, 0f));
            vh.AddVert(new Vector3(r.xMin, r.yMax), c, new Vector2(0f, 1f));
            vh.AddVert(new Vector3(r.xMax, r.yMax), c, new Vector2(1f, 1f));
            vh.AddVert(new Vector3(r.xMax, r.yMin), c, new Vector2(1f, 0f));
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }

        protected virtual void OnEnable() => SetAllDirty();
        protected virtual void OnDisable() { }
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
        Sprite _sprite;

        public Sprite sprite
        {
            get => _sprite;
            set { if (_sprite == value) return; _sprite = value; SetAllDirty(); }
        }
    }

    public class RawImage : MaskableGraphic
    {
        Texture _texture;

        public Texture texture
        {
            get => _texture;
            set { if (_texture == value) return; _texture = value; SetAllDirty(); }
        }
    }

    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;
        public virtual bool IsInteractable() => interactable;
    }

    public class Button : Selectable
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new();

        // What a click does: nothing when disabled or not interactable.
        public void Press()
        {
            if (!IsActive() || !IsInteractable()) return;
            onClick.Invoke();
        }
    }

    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }

        public ScaleMode uiScaleMode { get; set; } = ScaleMode.ConstantPixelSize;
        public Vector2 referenceResolution { get; set; } = new(800f, 600f);
        public float matchWidthOrHeight { get; set; }
    }
}
