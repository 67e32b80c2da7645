/*
 * A plain stand-in for the Unity engine, which can't be had here: only what the mod and the game's
 * stand-in call. Objects hang in a parent chain of positions and scales (no rotation), and an
 * overlay canvas's world units are screen pixels. The engine's frame is Frame.Step, which the host
 * calls: it advances the unscaled clock and calls LateUpdate on every live component.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 Scale(Vector3 a, Vector3 b) { return new Vector3(a.x * b.x, a.y * b.y, a.z * b.z); }
        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Object
    {
        public string name;
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        private readonly List<Component> components = new List<Component>();
        public int layer;
        public bool activeSelf { get; private set; } = true;
        public Transform transform { get; private set; }

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            All.Add(this);
        }

        public bool activeInHierarchy { get { return activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }
        public void SetActive(bool value) { activeSelf = value; }

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            var t = c as Transform;
            if (t != null)
            {
                // A RectTransform takes the plain Transform's place, under the same parent.
                if (transform != null)
                {
                    t.SetParent(transform.parent, false);
                    transform.SetParent(null, false);
                    components.Remove(transform);
                }
                transform = t;
            }
            components.Add(c);
            return c;
        }

        public T GetComponent<T>() where T : Component
        {
            foreach (Component c in components)
                if (c is T) return (T)c;
            return null;
        }

        // Calls LateUpdate, public or not, on each enabled MonoBehaviour of this object.
        internal void LateUpdate()
        {
            foreach (Component c in components.ToArray())
            {
                var b = c as MonoBehaviour;
                if (b == null || !b.enabled) continue;
                MethodInfo m = c.GetType().GetMethod("LateUpdate", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                if (m != null) m.Invoke(c, null);
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public T GetComponent<T>() where T : Component { return gameObject.GetComponent<T>(); }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        public Vector3 localPosition;
        public Vector3 localScale = new Vector3(1f, 1f, 1f);
        private readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }

        public Vector3 lossyScale { get { return parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale); } }
        public Vector3 position { get { return parent == null ? localPosition : parent.TransformPoint(localPosition); } }
        public int childCount { get { return children.Count; } }
        public Transform GetChild(int index) { return children[index]; }

        public Vector3 TransformPoint(Vector3 local) { return position + Vector3.Scale(lossyScale, local); }

        public Vector3 InverseTransformPoint(Vector3 world)
        {
            Vector3 p = position, s = lossyScale;
            return new Vector3((world.x - p.x) / s.x, (world.y - p.y) / s.y, (world.z - p.z) / s.z);
        }

        // The local position and scale are kept, as Unity does with worldPositionStays false,
        // which is how every caller here moves an object.
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (parent != null) parent.children.Remove(this);
            parent = newParent;
            if (parent != null) parent.children.Add(this);
        }

        // The last child is drawn on top of the others.
        public void SetAsLastSibling()
        {
            if (parent == null) return;
            parent.children.Remove(this);
            parent.children.Add(this);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f), anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta = new Vector2(100f, 100f);

        // The stand-in does not stretch a rect between its anchors: it is sizeDelta around the pivot.
        public Rect rect { get { return new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y); } }

        // Bottom-left, top-left, top-right and bottom-right, in world space.
        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = rect;
            corners[0] = TransformPoint(new Vector3(r.x, r.y, 0f));
            corners[1] = TransformPoint(new Vector3(r.x, r.y + r.height, 0f));
            corners[2] = TransformPoint(new Vector3(r.x + r.width, r.y + r.height, 0f));
            corners[3] = TransformPoint(new Vector3(r.x + r.width, r.y, 0f));
        }
    }

    public class Camera : Behaviour { }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public Camera worldCamera;

        // The outermost canvas up the parent chain: this one when there is none above it.
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                    root = t.GetComponent<Canvas>() ?? root;
                return root;
            }
        }
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
    }

    public class Texture2D : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        internal byte[] data;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width; this.height = height;
        }

        public void LoadRawTextureData(byte[] data)
        {
            if (data.Length < width * height * 4) throw new ArgumentException("LoadRawTextureData: not enough data for " + width + "x" + height);
            this.data = data;
        }

        // Nothing to send: the stand-in has no GPU.
        public void Apply() { }
    }

    public static class ImageConversion
    {
        // Decodes PNG or JPEG data into the texture, resizing it to the image; false for data that
        // can't be decoded.
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            StbImageSharp.ImageResult img;
            try { img = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            tex.width = img.Width; tex.height = img.Height; tex.data = img.Data;
            return true;
        }
    }

    public static class Screen
    {
        public static int width = 1920, height = 1080;
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
    }

    public static class RectTransformUtility
    {
        // The stand-in has no camera projection: world units are screen pixels, as on an overlay canvas.
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) { return new Vector2(worldPoint.x, worldPoint.y); }
    }

    // The engine's frame, which the host runs: the clock moves on, then each object active in the
    // hierarchy gets its LateUpdate.
    public static class Frame
    {
        public static void Step(float seconds)
        {
            Time.unscaledTime += seconds;
            foreach (GameObject go in GameObject.All.ToArray())
                if (go.activeInHierarchy) go.LateUpdate();
        }
    }
}
