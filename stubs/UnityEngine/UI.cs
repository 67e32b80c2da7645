/*
 * A plain stand-in for Unity's UI package (UnityEngine.UI), which can't be had here: only what the
 * mod and the game's stand-in call.
 */
namespace UnityEngine.UI
{
    public class RawImage : Behaviour
    {
        public Texture2D texture;
        public Color color = new Color(1f, 1f, 1f, 1f);
        public bool raycastTarget = true;
    }

    public class LayoutElement : Behaviour
    {
        public bool ignoreLayout;
    }

    public static class LayoutRebuilder
    {
        // The stand-in has no layout controllers, so there is nothing more to lay out.
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
    }
}
