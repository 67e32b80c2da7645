/*
 * Fits a tip string into a TextMeshPro label by wrapping it by hand at the measured width of a
 * reference sentence. It then shrinks the font in 10% steps until the text no longer overflows and
 * both the text and its panel lie on screen. Show attaches or reuses one TipFitter per label,
 * records the panel's screen box, then runs Begin, which performs the wrap-and-shrink loop. For
 * two unscaled seconds afterwards, LateUpdate applies single shrink steps once the panel's scale
 * stops changing. TMP members are reached through reflection cached in static fields, and every
 * use tolerates a member that is absent.
 */
using System;
using System.Reflection;
using UnityEngine;
using TMPro;
using MelonLoader;

namespace GrumpTips
{
    // Fits a tip quote inside its panel by wrapping it and shrinking the font
    // until the panel stays on screen.
    public class TipFitter : MonoBehaviour
    {
        /// <summary>
        /// The single-line preferred width of this sentence, measured at the base size, sets the
        /// wrap width for every quote.
        /// </summary>
        private const string Reference = "If the first two letters in your word are the same, they can act as power sources too!";

        /// <summary>
        /// Cached reflection handles filled once by Reflect; any of them may stay null, and every
        /// use checks for that.
        /// </summary>
        private static PropertyInfo pWrapMode, pWordWrap, pOverflowing, pTextInfo;
        private static MethodInfo mForceMesh;
        /// <summary>
        /// Filled lazily by LineCount from the runtime type of textInfo, not by Reflect.
        /// </summary>
        private static FieldInfo fLineCount;
        /// <summary>
        /// Set before the lookups, so they are attempted only once per process.
        /// </summary>
        private static bool reflected;

        private TMP_Text tmp;
        private RectTransform textRT;
        private RectTransform parentRT;
        private string quote;
        /// <summary>
        /// Captured only when the component is first added, so later tips restart from the same
        /// size instead of compounding earlier shrinks.
        /// </summary>
        private float baseSize;
        /// <summary>
        /// Wrap width in text units; Begin resets it and Layout may narrow it.
        /// </summary>
        private float lineWidth;
        private float size;
        private float checkUntil;
        // The panel's screen bounds, recorded when the tip is shown.
        private float allowMinX, allowMaxX, allowMinY, allowMaxY;
        private bool haveAllow;
        /// <summary>
        /// Starts at zero, so the first Settled call reports unsettled unless the scale really is
        /// zero.
        /// </summary>
        private Vector3 lastScale;

        public static void Show(TMP_Text tmp, RectTransform textRT,
                                RectTransform parentRT, string quote)
        {
            Reflect(tmp);
            // One fitter per label, reused for later tips.
            var fitter = tmp.GetComponent<TipFitter>();
            if (fitter == null)
            {
                fitter = tmp.gameObject.AddComponent<TipFitter>();
                fitter.tmp = tmp;
                fitter.baseSize = tmp.fontSize;
            }
            fitter.textRT = textRT;
            fitter.parentRT = parentRT;
            fitter.quote = quote;
            // Recorded before Begin rewrites the text, so the allowed bounds reflect the panel as
            // the game laid it out.
            fitter.RecordVanillaBox();
            fitter.Begin();
        }

        private static void Reflect(TMP_Text tmp)
        {
            if (reflected) return;
            reflected = true;
            var type = typeof(TMP_Text);
            const BindingFlags flags = BindingFlags.Public | BindingFlags.Instance;
            pWrapMode = type.GetProperty("textWrappingMode", flags);
            pWordWrap = type.GetProperty("enableWordWrapping", flags);
            pOverflowing = type.GetProperty("isTextOverflowing", flags);
            pTextInfo = type.GetProperty("textInfo", flags);
            // Keeps the ForceMeshUpdate overload with the most parameters; Rebuild fills its bool
            // parameters with false and the rest with null.
            foreach (var m in type.GetMethods(flags))
            {
                if (m.Name != "ForceMeshUpdate") continue;
                if (mForceMesh == null ||
                    m.GetParameters().Length > mForceMesh.GetParameters().Length)
                    mForceMesh = m;
            }
        }

        private void Begin()
        {
            try
            {
                SetWrapping();
                // Auto sizing is turned off so that TMP does not override the size chosen here.
                tmp.enableAutoSizing = false;
                tmp.fontSize = baseSize;

                lineWidth = tmp.GetPreferredValues(Reference).x;
                // Keep the measuring line inside the screen horizontally, too.
                float ppu = PixelsPerUnit();
                // Example: on a 1920 px screen with ppu 3, a 600-unit line spans 1800 px, which
                // exceeds 1536, so lineWidth becomes 512. A ppu of 0 skips the clamp.
                if (ppu > 0f && lineWidth * ppu > Screen.width * 0.8f)
                    lineWidth = Screen.width * 0.8f / ppu;
                size = baseSize;
                Layout();
                // The loop stops as soon as the text fits or Shrink refuses to go further.
                for (int i = 0; i < 12 && !Fits(); i++)
                    if (!Shrink()) break;
                // Unscaled time keeps the refit window running even while game time is paused.
                checkUntil = Time.unscaledTime + 2f;
            }
            catch (Exception e)
            {
                MelonLogger.Error("GrumpTips: couldn't fit tip: " + e.Message);
                // On failure the raw quote is shown, at whatever font size was last set.
                tmp.text = quote;
            }
        }

        // For a couple of seconds after showing, refit the quote if the panel
        // moves or changes size.
        private void LateUpdate()
        {
            if (tmp == null || Time.unscaledTime > checkUntil) return;
            // While the size animation is running, wait for it to settle so
            // the fit is measured against the final rectangle.
            if (!Settled()) return;
            // At most one shrink per frame, and each one is followed by another wait for a settled
            // frame.
            if (!Fits()) Shrink();
        }

        private bool Shrink()
        {
            // Never go below 42% of the original font size.
            if (size <= baseSize * 0.42f) return false;
            size *= 0.9f;
            Layout();
            return true;
        }

        // Re-wrap at the measured width, then narrow once to the textbox
        // width if the text wrapped into more lines than expected.
        private void Layout()
        {
            tmp.fontSize = size;
            int lines;
            tmp.text = Wrap(quote, lineWidth, out lines);
            Rebuild();

            // TMP's own line count after the rebuild; a count above what Wrap produced means TMP
            // broke lines itself, because the textbox is narrower than lineWidth.
            int now = LineCount();
            if (textRT != null && now > lines)
            {
                var r = textRT.rect;
                // Example: a 400-unit box against a lineWidth of 512 gives 388. The narrowed width
                // is kept for later shrinks.
                if (r.width > 20f && r.width < lineWidth)
                {
                    lineWidth = r.width * 0.97f;
                    tmp.text = Wrap(quote, lineWidth, out lines);
                    Rebuild();
                }
            }
        }

        /// <summary>
        /// Regenerates the mesh and then rebuilds the text layout before the parent's, so the
        /// parent sees the child's new size before any rect is measured.
        /// </summary>
        private void Rebuild()
        {
            if (mForceMesh != null)
            {
                var ps = mForceMesh.GetParameters();
                var args = new object[ps.Length];
                for (int i = 0; i < ps.Length; i++)
                    args[i] = ps[i].ParameterType == typeof(bool) ? (object)false : null;
                // A failed mesh update is ignored, and the layout rebuilds still run.
                try { mForceMesh.Invoke(tmp, args); } catch { }
            }
            if (textRT != null)
                UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(textRT);
            if (parentRT != null)
                UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(parentRT);
        }

        /// <summary>
        /// Greedy wrap that measures each candidate line at the current font size. Existing
        /// newlines stay as paragraph breaks, repeated spaces are dropped, and lines returns the
        /// number of output lines.
        /// </summary>
        private string Wrap(string text, float width, out int lines)
        {
            var sb = new System.Text.StringBuilder();
            lines = 0;
            var paragraphs = text.Split('\n');
            for (int p = 0; p < paragraphs.Length; p++)
            {
                if (p > 0) sb.Append('\n');
                var words = paragraphs[p].Split(' ');
                string lineText = "";
                lines++;
                foreach (var word in words)
                {
                    if (word.Length == 0) continue;
                    string trial = lineText.Length == 0 ? word : lineText + " " + word;
                    // Only a non-empty line can be broken, so a single word wider than the width
                    // still gets a line of its own.
                    if (lineText.Length > 0 &&
                        tmp.GetPreferredValues(trial).x > width)
                    {
                        sb.Append(lineText).Append('\n');
                        lines++;
                        lineText = word;
                    }
                    else lineText = trial;
                }
                sb.Append(lineText);
            }
            return sb.ToString();
        }

        private void SetWrapping()
        {
            try
            {
                // Sets the enum property to its underlying value 1 when it is writable, and
                // otherwise falls back to the bool property.
                if (pWrapMode != null && pWrapMode.CanWrite &&
                    pWrapMode.PropertyType.IsEnum)
                    pWrapMode.SetValue(tmp,
                        Enum.ToObject(pWrapMode.PropertyType, 1), null);
                else if (pWordWrap != null && pWordWrap.CanWrite)
                    pWordWrap.SetValue(tmp, true, null);
            }
            catch { }
        }

        /// <summary>
        /// Returns 0 on any failure, so Layout's narrowing step never triggers in that case.
        /// </summary>
        private int LineCount()
        {
            try
            {
                object info = pTextInfo != null ? pTextInfo.GetValue(tmp, null) : null;
                if (info == null) return 0;
                if (fLineCount == null)
                    fLineCount = info.GetType().GetField("lineCount");
                return fLineCount != null ? (int)fLineCount.GetValue(info) : 0;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Returns null for an overlay canvas, which WorldToScreenPoint treats as screen space;
        /// otherwise returns the root canvas's world camera.
        /// </summary>
        private Camera Cam()
        {
            var c = tmp.canvas;
            if (c == null) return null;
            c = c.rootCanvas;
            return c == null || c.renderMode == RenderMode.ScreenSpaceOverlay
                ? null : c.worldCamera;
        }

        // Screen pixels per UI unit at the textbox's current scale.
        private float PixelsPerUnit()
        {
            // Uses the bottom-left and bottom-right world corners. Example: a 300-unit rect
            // spanning 900 px gives 3.
            var rt = textRT != null ? textRT : tmp.GetComponent<RectTransform>();
            float unitWidth = rt.rect.width;
            if (unitWidth < 1f) return 0f;
            var corners = new Vector3[4];
            rt.GetWorldCorners(corners);
            var cam = Cam();
            Vector2 left = RectTransformUtility.WorldToScreenPoint(cam, corners[0]);
            Vector2 right = RectTransformUtility.WorldToScreenPoint(cam, corners[3]);
            return Math.Abs(right.x - left.x) / unitWidth;
        }

        // Bounds of the region the fit allows the panel to occupy: the panel's
        // screen rect when the tip is shown. Computed with the same
        // world-corner math as the bounds check, so the two always agree.
        private void RecordVanillaBox()
        {
            haveAllow = false;
            float x0, x1, y0, y1;
            if (parentRT == null || !ScreenBox(parentRT, out x0, out x1, out y0, out y1))
                return;
            // Ignore a degenerate recorded box: one lying off screen or only a
            // few pixels across.
            bool plausible = x1 > 0f && x0 < Screen.width &&
                             y1 > 0f && y0 < Screen.height;
            // Example: a box from x 1930 to 2100 on a 1920 px screen, or one only 3 px tall,
            // leaves haveAllow false.
            if (!plausible || x1 - x0 < 4f || y1 - y0 < 4f) return;
            allowMinX = x0; allowMaxX = x1; allowMinY = y0; allowMaxY = y1;
            haveAllow = true;
        }

        /// <summary>
        /// Takes the minimum and maximum over all four corners, so rotated or mirrored rects still
        /// give an ordered box; it always returns true.
        /// </summary>
        private bool ScreenBox(RectTransform rt, out float minX, out float maxX,
                               out float minY, out float maxY)
        {
            var corners = new Vector3[4];
            rt.GetWorldCorners(corners);
            var cam = Cam();
            minX = float.MaxValue; maxX = float.MinValue;
            minY = float.MaxValue; maxY = float.MinValue;
            for (int i = 0; i < 4; i++)
            {
                Vector2 s = RectTransformUtility.WorldToScreenPoint(cam, corners[i]);
                if (s.x < minX) minX = s.x;
                if (s.x > maxX) maxX = s.x;
                if (s.y < minY) minY = s.y;
                if (s.y > maxY) maxY = s.y;
            }
            return true;
        }

        // The layout counts as settled once the lossy scale stops changing
        // between frames.
        private bool Settled()
        {
            // Watches the panel when there is one, and otherwise the textbox.
            var watch = parentRT != null ? parentRT : textRT;
            if (watch == null) return true;
            Vector3 s = watch.lossyScale;
            bool same = Math.Abs(s.x - lastScale.x) < 1e-5f &&
                        Math.Abs(s.y - lastScale.y) < 1e-5f;
            lastScale = s;
            return same;
        }

        private bool Fits()
        {
            try
            {
                // TMP overflow counts as not fitting; if the property is missing or cannot be
                // read, only the screen checks decide.
                if (pOverflowing != null && (bool)pOverflowing.GetValue(tmp, null))
                    return false;
            }
            catch { }
            return OnScreen(parentRT) && OnScreen(textRT);
        }

        // The panel's edges must stay inside the screen margin, widened to the
        // recorded panel bounds where those reach further.
        private bool OnScreen(RectTransform rt)
        {
            if (rt == null) return true;
            float minX, maxX, minY, maxY;
            ScreenBox(rt, out minX, out maxX, out minY, out maxY);

            // The margin is 1.5% of the shorter screen side, for example 16.2 px at 1080.
            float m = Math.Min(Screen.width, Screen.height) * 0.015f;
            // A panel lying entirely off screen is only checked for its size.
            bool offScreen = maxX < 0f || minX > Screen.width ||
                             maxY < 0f || minY > Screen.height;
            if (offScreen)
                return maxX - minX <= Screen.width - 2f * m &&
                       maxY - minY <= Screen.height - 2f * m;

            float loX = m, hiX = Screen.width - m;
            float loY = m, hiY = Screen.height - m;
            if (haveAllow)
            {
                // The allowed region is the union of the margin box and the recorded box clamped
                // to the screen. Example: a panel recorded at x 5 to 1915 on a 1920 px screen
                // gives loX 5 and hiX 1915.
                loX = Math.Min(loX, Math.Max(0f, allowMinX));
                hiX = Math.Max(hiX, Math.Min(Screen.width, allowMaxX));
                loY = Math.Min(loY, Math.Max(0f, allowMinY));
                hiY = Math.Max(hiY, Math.Min(Screen.height, allowMaxY));
            }
            // A half-pixel tolerance absorbs rounding in the projected corners.
            return minX >= loX - 0.5f && maxX <= hiX + 0.5f
                && minY >= loY - 0.5f && maxY <= hiY + 0.5f;
        }
    }
}
