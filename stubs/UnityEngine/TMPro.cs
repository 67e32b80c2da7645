/*
 * A plain stand-in for TextMeshPro (TMPro), which can't be had here: only what the mod and the
 * game's stand-in call. Its text layout is plain but real: every character advances half the font
 * size, a line is 1.2 font sizes tall, and words wrap at the width of the text's RectTransform.
 */
using System;
using UnityEngine;

namespace TMPro
{
    public enum TextWrappingModes { NoWrap = 0, Normal = 1 }

    public class TMP_TextInfo
    {
        public int lineCount;
    }

    public class TMP_Text : Behaviour
    {
        private const float Advance = 0.5f, LineHeight = 1.2f;

        public string text = "";
        public float fontSize = 36f;
        public bool enableAutoSizing;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TMP_TextInfo textInfo { get; } = new TMP_TextInfo();

        // Whether the laid-out lines are taller than the text box.
        public bool isTextOverflowing { get { return Lines() * LineHeight * fontSize > GetComponent<RectTransform>().rect.height; } }

        // The nearest canvas up the parent chain.
        public Canvas canvas
        {
            get
            {
                Canvas found = null;
                for (Transform t = transform; t != null && found == null; t = t.parent)
                    found = t.GetComponent<Canvas>();
                return found;
            }
        }

        // The size of the text at the current font size, breaking only at its own line breaks.
        public Vector2 GetPreferredValues(string text)
        {
            string[] lines = text.Split('\n');
            int longest = 0;
            foreach (string line in lines) longest = Math.Max(longest, line.Length);
            return new Vector2(longest * Advance * fontSize, lines.Length * LineHeight * fontSize);
        }

        public void ForceMeshUpdate() { textInfo.lineCount = Lines(); }

        // Lays the text out in the box's width: a word that would cross it starts a new line.
        private int Lines()
        {
            float width = GetComponent<RectTransform>().rect.width;
            int lines = 0;
            foreach (string paragraph in text.Split('\n'))
            {
                lines++;
                int used = 0;
                foreach (string word in paragraph.Split(' '))
                {
                    if (word.Length == 0) continue;
                    int trial = used == 0 ? word.Length : used + 1 + word.Length;
                    if (used > 0 && textWrappingMode == TextWrappingModes.Normal && trial * Advance * fontSize > width)
                    {
                        lines++;
                        trial = word.Length;
                    }
                    used = trial;
                }
            }
            return lines;
        }
    }
}
