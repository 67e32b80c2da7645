// The mod as the game's stand-in runs it: a test for each job, then the rules that the jobs rest on.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using HarmonyLib;
using MelonLoader.Utils;
using TMPro;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GrumpTips.Tests
{
    // Each test gets a new game folder; the mod's state is static, so Dispose puts it back.
    public abstract class ModTest : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own temporary game
        /// folder, which Dispose deletes again.
        /// </summary>
        protected readonly string Root = Directory.CreateTempSubdirectory("grumptips").FullName;
        /// <summary>
        /// This is where the tests expect the mod's files: the GrumpTips folder under
        /// MelonEnvironment.UserDataDirectory, once Root is the game folder.
        /// </summary>
        protected string Folder { get { return Path.Combine(Root, "UserData", "GrumpTips"); } }
        protected GrumpTipsMod Mod;

        /// <summary>
        /// Set before the mod starts, so every path the mod builds from UserDataDirectory falls
        /// under Root.
        /// </summary>
        protected ModTest() { MelonEnvironment.GameRootDirectory = Root; }

        // Writes each file name and text given into the mod's folder, then starts the mod as its
        // loader does, once the game is loaded.
        protected void Start(params string[] files)
        {
            // The arguments come in name, text pairs, and an odd count leaves files[i + 1] out of
            // range. The folder is only made when a file is given, so Start() with no files leaves
            // the mod to create it, as the first-start test expects.
            for (int i = 0; i < files.Length; i += 2)
            {
                Directory.CreateDirectory(Folder);
                File.WriteAllText(Path.Combine(Folder, files[i]), files[i + 1]);
            }
            // Loads the game's assembly before the mod starts, since the mod's Patch is given its
            // target type by name, as the NoSuchType call below shows.
            _ = typeof(TooltipController).Assembly;
            Mod = new GrumpTipsMod();
            Mod.OnInitializeMelon();
        }

        // A field of an object, or a static one of a type.
        protected static T Field<T>(object owner, string name)
        {
            // Traverse.Create on a Type reaches static fields, and on any other object its
            // instance fields; private fields are read too.
            return (owner is Type type ? Traverse.Create(type) : Traverse.Create(owner)).Field<T>(name).Value;
        }

        /// <summary>
        /// Captures what the action writes to the console, which is where MelonLogger's output
        /// goes. The old writer is put back even if the action throws. Console.Out is shared, one
        /// reason the assembly turns off parallel tests.
        /// </summary>
        protected static string Logged(Action action)
        {
            var log = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(log);
            try { action(); } finally { Console.SetOut(console); }
            return log.ToString();
        }

        /// <summary>
        /// Clears the mod's headsTried flag so the next Head call reads the folder again, which the
        /// PNG test needs after it replaces dan.png.
        /// </summary>
        protected static void ForgetHeads() { Traverse.Create(typeof(GrumpTipsMod)).Field("headsTried").SetValue(false); }

        public void Dispose()
        {
            // Unpatching comes first because Harmony patches outlive the test, and a later test
            // asserts that Populate has a single postfix. Mod is null in tests that never call
            // Start.
            if (Mod != null) Mod.HarmonyInstance.UnpatchAll(Mod.HarmonyInstance.Id);
            // The rest resets the mod's static state to what a new start would see: no quotes,
            // scale 1, an empty deck with no last quote shown, heads not yet tried, and no current
            // GrumpHead.
            GrumpTipsMod.Quotes.Clear();
            GrumpTipsMod.HeadScale = 1f;
            Field<List<int>>(typeof(GrumpTipsMod), "bag").Clear();
            Traverse.Create(typeof(GrumpTipsMod)).Field("lastShown").SetValue(-1);
            ForgetHeads();
            Traverse.Create(typeof(GrumpHead)).Field("current").SetValue(null);
            // Recursive, so the files the mod wrote are deleted too.
            Directory.Delete(Root, true);
        }
    }

    public class StartTests : ModTest
    {
        [Fact]
        public void FirstStartSeedsTheFolderLoadsTheQuotesAndPatchesTheTooltip()
        {
            string embedded;
            // These are the quotes built into the mod, which the first start is expected to copy
            // into the folder.
            using (var r = new StreamReader(typeof(GrumpTipsMod).Assembly.GetManifestResourceStream("GrumpTips.quotes.txt")))
                embedded = r.ReadToEnd();
            Start();
            // Compared as bytes, so the copy must be the embedded text in UTF-8 with nothing
            // added, such as a byte order mark.
            Assert.Equal(Encoding.UTF8.GetBytes(embedded), File.ReadAllBytes(Path.Combine(Folder, "quotes.txt")));
            Assert.Contains("head_scale = 1.0\n", File.ReadAllText(Path.Combine(Folder, "settings.cfg")));
            // One quote is expected per line that is neither blank nor starts with #.
            Assert.Equal(embedded.Split('\n').Count(l => l.Trim().Length > 0 && !l.StartsWith("#")), GrumpTipsMod.Quotes.Count);
            Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(typeof(TooltipController), "Populate")).Postfixes);

            // Patch is private, so Traverse calls it. A type that can't be found should give a
            // warning, not an exception.
            string log = Logged(() => Traverse.Create(Mod).Method("Patch", "NoSuchType", "Populate", "PopulatePost").GetValue());
            Assert.Contains("[Warning] GrumpTips: couldn't find NoSuchType.Populate", log);
        }

        [Fact]
        public void QuotesFileSkipsCommentsReadsTagsAndNormalisesTheText()
        {
            // Each line tests a rule. Tags are matched without case and dropped when unknown
            // (Bob), and only the first bar splits. An untagged line keeps its text, and an empty
            // quote is skipped. A written \n becomes a line break. Dashes, curly quotes and the
            // ellipsis turn plain, and the CR of a CRLF goes. The last Arin line is expected to
            // come back reworded, both in memory and in the file.
            Start("quotes.txt", "# a comment\n\n   \nDAN | one\narin|two | three\nBob | four\nplain\nDan |\na\\nb—c–d ‘e’ “f”…\r\nArin | E-Y-E, that's you.\n");
            Assert.Equal(new[] { "dan:one", "arin:two | three", ":four", ":plain", ":a\nb - c-d 'e' \"f\"...", "arin:E-Y-E? That's E-W-E." },
                GrumpTipsMod.Quotes.Select(q => q.Who + ":" + q.Text));
            Assert.Contains("Arin | E-Y-E? That's E-W-E.\n", File.ReadAllText(Path.Combine(Folder, "quotes.txt")));
        }

        [Fact]
        public void HeadScaleIsReadInTheInvariantCultureClampedAndKeptWhenUnreadable()
        {
            Start();
            CultureInfo culture = CultureInfo.CurrentCulture;
            // A culture with a decimal comma: read in it, "0.8" would not give 0.8, so the first
            // case only passes if the invariant culture is used.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                // Order matters here. 3 clamps to 1.5 and 0.1 clamps to 0.2. "big" can't be read,
                // so the 0.2 from the case before is kept.
                foreach (var (value, scale) in new[] { ("0.8", 0.8f), ("3", 1.5f), ("0.1", 0.2f), ("big", 0.2f) })
                {
                    File.WriteAllText(Path.Combine(Folder, "settings.cfg"), "head_scale = " + value + "\n");
                    // Called by reflection to reread settings.cfg without starting the mod again.
                    AccessTools.Method(typeof(GrumpTipsMod), "LoadSettings").Invoke(null, null);
                    Assert.Equal(scale, GrumpTipsMod.HeadScale);
                }
            }
            finally { CultureInfo.CurrentCulture = culture; }
        }
    }

    public class TipTests : ModTest
    {
        /// <summary>
        /// In the 520 x 240 text box, TMP_Text here advances 16 px a character at size 32. This
        /// quote then wraps into seven lines of 38.4 px, 268.8 in all. At 28.8 it takes six lines,
        /// 207.36, and fits.
        /// </summary>
        private const string Long = "This is a really long quote that goes on and on about letters and words and power sources and boards, "
            + "far longer than any tip of the game, so it has to wrap over many lines and shrink until it fits.";
        private static readonly string[] GameTips = Field<string[]>(typeof(TooltipController), "Tips");

        [Fact]
        public void EachNewTipShowsTheNextQuoteAndOtherCallsLeaveTheGamesTip()
        {
            Start("quotes.txt", "Dan | one\nArin | two\n");
            TooltipController tooltip = TooltipController.Build();
            var tmp = Field<TMP_Text>(tooltip, "_tooltipTMP");
            var shown = new List<string>();
            tooltip.Populate(true);
            shown.Add(tmp.text);
            tooltip.Populate(true);
            shown.Add(tmp.text);
            // Sorted, since the deck's order is not fixed; two new tips are expected to deal both
            // quotes.
            Assert.Equal(new[] { "one", "two" }, shown.OrderBy(s => s));
            // Populate(false) is expected to keep the game's own tip.
            tooltip.Populate(false);
            Assert.Contains(tmp.text, GameTips);
        }

        [Fact]
        public void WithNoQuotesTheGamesTipStays()
        {
            Start("quotes.txt", "# no quotes\n");
            TooltipController tooltip = TooltipController.Build();
            tooltip.Populate(true);
            Assert.Contains(Field<TMP_Text>(tooltip, "_tooltipTMP").text, GameTips);
        }

        [Fact]
        public void TheDeckDealsEveryQuoteOncePerPassAndNeverStartsAPassOnTheLastOne()
        {
            // There is no Start here: NextQuote works on the Quotes list directly, and Dispose
            // copes with Mod being null.
            foreach (string text in new[] { "a", "b", "c" }) GrumpTipsMod.Quotes.Add(new Quote { Text = text });
            Quote last = null;
            for (int pass = 0; pass < 50; pass++)
            {
                Quote[] dealt = { GrumpTipsMod.NextQuote(), GrumpTipsMod.NextQuote(), GrumpTipsMod.NextQuote() };
                Assert.Equal(3, dealt.Distinct().Count());
                // A new pass never opens with the quote that closed the one before, so no quote
                // shows twice in a row.
                Assert.NotSame(last, dealt[0]);
                last = dealt[2];
            }
        }

        [Fact]
        public void ALongQuoteWrapsAndShrinksUntilItFitsAndTheNextStartsAgainFromTheBaseSize()
        {
            Start("quotes.txt", "Dan | " + Long + "\n");
            TooltipController tooltip = TooltipController.Build();
            var tmp = Field<TMP_Text>(tooltip, "_tooltipTMP");
            tooltip.Populate(true);
            // One shrink step from the base 32 is enough, as traced on Long.
            Assert.Equal(32f * 0.9f, tmp.fontSize, 3);
            Assert.True(tmp.textInfo.lineCount > 1);
            // The wrapped lines are expected as real line breaks in the text.
            Assert.Equal(tmp.textInfo.lineCount, tmp.text.Split('\n').Length);
            Assert.False(tmp.isTextOverflowing);

            // A short quote shown after a shrunk one must begin again at 32, not at the shrunk
            // size.
            TipFitter.Show(tmp, Field<RectTransform>(tooltip, "_textRT"), Field<RectTransform>(tooltip, "_parentRT"), "Short one.");
            Assert.Equal(32f, tmp.fontSize);
            Assert.Equal("Short one.", tmp.text);
        }

        [Fact]
        public void AQuoteThatCanNeverFitStopsShrinkingAtTheFloor()
        {
            // Twenty copies of Long can't fit at any size.
            Start("quotes.txt", "Dan | " + string.Concat(Enumerable.Repeat(Long, 20)) + "\n");
            TooltipController tooltip = TooltipController.Build();
            var tmp = Field<TMP_Text>(tooltip, "_tooltipTMP");
            tooltip.Populate(true);
            for (int frame = 0; frame < 30; frame++) Frame.Step(0.1f);
            // The floor is nine steps of 0.9: 32 x 0.387 ≈ 12.4. The three seconds of frames check
            // that refitting never goes lower.
            Assert.Equal(32f * (float)Math.Pow(0.9, 9), tmp.fontSize, 3);
            Assert.True(tmp.isTextOverflowing);
        }

        [Fact]
        public void LateUpdateRefitsOnceSettledForTwoSeconds()
        {
            Start("quotes.txt", "Dan | " + Long + "\n");
            TooltipController tooltip = TooltipController.Build();
            var tmp = Field<TMP_Text>(tooltip, "_tooltipTMP");
            var box = Field<RectTransform>(tooltip, "_textRT");
            tooltip.Populate(true);
            float fitted = tmp.fontSize;
            // A box 150 tall no longer holds the six lines at 28.8, which take 207.36.
            box.sizeDelta = new Vector2(box.sizeDelta.x, 150f);
            for (int frame = 0; frame < 10; frame++) Frame.Step(0.1f);
            Assert.True(tmp.fontSize < fitted);
            Assert.False(tmp.isTextOverflowing);

            fitted = tmp.fontSize;
            for (int frame = 0; frame < 10; frame++) Frame.Step(0.1f);
            box.sizeDelta = new Vector2(box.sizeDelta.x, 60f);
            // After the box shrinks to 60, this further second of frames is expected to leave the
            // font size as it was.
            for (int frame = 0; frame < 10; frame++) Frame.Step(0.1f);
            Assert.Equal(fitted, tmp.fontSize);
        }
    }

    public class HeadTests : ModTest
    {
        [Fact]
        public void TheTaggedHeadLiesOverThePortraitAsAScaledSquareAndHidesWithIt()
        {
            Start("quotes.txt", "Dan | one\n", "settings.cfg", "head_scale = 0.5\n");
            TooltipController tooltip = TooltipController.Build();
            var portrait = Field<GameObject>(tooltip, "_sdfGO");
            var frame = portrait.GetComponent<RectTransform>();
            // A frame wider than it is tall. The head is expected as a square of half the shorter
            // side, 120 x 0.5 = 60, centred on the frame.
            frame.sizeDelta = new Vector2(200f, 120f);
            tooltip.Populate(true);
            GrumpHead head = Heads(frame.parent).Single();
            Assert.Equal("GrumpTips_dan", head.Img.texture.name);
            Assert.Equal(new Vector2(60f, 60f), head.Me.sizeDelta);
            Assert.Equal(frame.position, head.Me.position);
            // The game's portrait is expected to be faded to nothing through a CanvasGroup while
            // the head shows.
            Assert.Equal(0f, portrait.GetComponent<CanvasGroup>().alpha);

            // Hiding the portrait should hide the head at the next frame. The next tip should show
            // it again and reuse the same head object.
            portrait.SetActive(false);
            Frame.Step(0.1f);
            Assert.False(head.Img.enabled);
            tooltip.Populate(true);
            Assert.True(head.Img.enabled);
            Assert.Same(head, Heads(frame.parent).Single());
        }

        private static IEnumerable<GrumpHead> Heads(Transform panel)
        {
            for (int i = 0; i < panel.childCount; i++)
                if (panel.GetChild(i).GetComponent<GrumpHead>() != null) yield return panel.GetChild(i).GetComponent<GrumpHead>();
        }

        [Fact]
        public void AUsersPngReplacesTheBuiltInHeadUnlessItCannotBeRead()
        {
            Start();
            // A user's dan.png, expected to be read at its own 3 x 2 size and named like the
            // built-in head.
            File.WriteAllBytes(Path.Combine(Folder, "dan.png"), Convert.FromBase64String(
                "iVBORw0KGgoAAAANSUhEUgAAAAMAAAACCAYAAACddGYaAAAAEUlEQVR4nGM4YWT0H4YZkDkAp0UNAwLmgl8AAAAASUVORK5CYII="));
            Texture2D dan = GrumpTipsMod.Head("dan");
            Assert.Equal((3, 2, "GrumpTips_dan"), (dan.width, dan.height, dan.name));
            // Arin has no file, so the built-in head of 64 pixels is expected.
            Assert.Equal(64, GrumpTipsMod.Head("arin").width);

            // An unreadable file must fall back to the built-in head and log a warning.
            File.WriteAllText(Path.Combine(Folder, "dan.png"), "not a png");
            ForgetHeads();
            string log = Logged(() => dan = GrumpTipsMod.Head("dan"));
            Assert.Equal((64, 64, "GrumpTips_dan"), (dan.width, dan.height, dan.name));
            Assert.Contains("[Warning] GrumpTips: couldn't read your dan.png", log);
        }
    }
}
