/*
 * Loads tip quotes and head settings from the mod's user-data folder at startup, writing default
 * files there when they are absent, then attaches a Harmony postfix to the game's
 * TooltipController.Populate. Each time a new tip is requested, the postfix draws the next quote
 * from a shuffled deck, puts its text into the tip, and passes a head texture to GrumpHead.
 * GrumpHead builds one overlay object beside the game's portrait, hides the portrait through a
 * CanvasGroup, and resizes the overlay to the portrait's box on every LateUpdate. All state is
 * static and shared across tips: the quote list, the deck, the head map, the loaded textures, the
 * cached field handles and the single overlay. OnInitializeMelon must run before any tip, because
 * it fills Dir, Quotes and CharacterHead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using HarmonyLib;
using UnityEngine;

[assembly: MelonLoader.MelonInfo(typeof(GrumpTips.GrumpTipsMod), "GrumpTips", "1.0.0", "GrumpTips")]

namespace GrumpTips
{
    /// <summary>
    /// One parsed line of quotes.txt, whose text has already had escapes and typographic
    /// punctuation normalised.
    /// </summary>
    public class Quote
    {
        public string Text;
        public string Who;   // "dan" or "arin"; null means either (random)
    }

    /// <summary>
    /// Every member is static, so the Harmony hook, which gets no mod instance, can reach the
    /// quotes, settings and textures.
    /// </summary>
    public class GrumpTipsMod : MelonLoader.MelonMod
    {
        /// <summary>
        /// Filled once by LoadQuotes, and the indexes held in bag point into it, so it must not
        /// shrink while a deck is in use.
        /// </summary>
        internal static List<Quote> Quotes = new List<Quote>();
        internal static string Dir;
        /// <summary>
        /// Shared by the deck shuffle and every coin flip between the two heads.
        /// </summary>
        internal static readonly System.Random Rng = new System.Random();
        /// <summary>
        /// The quote indexes left in the current deck, drawn from the end and rebuilt and
        /// reshuffled once empty.
        /// </summary>
        private static readonly List<int> bag = new List<int>();
        /// <summary>
        /// Index of the most recently drawn quote, -1 before the first draw, checked when a new
        /// deck is shuffled.
        /// </summary>
        private static int lastShown = -1;

        // Which head stands in for each character in the loading tip.
        internal static readonly Dictionary<string, string> CharacterHead = new Dictionary<string, string>();
        /// <summary>
        /// Remembers the coin flip for each character set to "random", so that character keeps the
        /// same head for the rest of the session.
        /// </summary>
        private static readonly Dictionary<string, string> randomPick = new Dictionary<string, string>();
        /// <summary>
        /// Paired by index with DefaultHeads, so both arrays must keep the same length and order;
        /// HeadForEmotion takes the first key that an emotion name starts with.
        /// </summary>
        private static readonly string[] CharacterKeys =
        {
            "SockHead", "Shopkeeper", "Michael", "Dinosaur", "Catfish", "Cactus",
            "Crystal", "Octopus", "Donkey", "Ghost", "Robot", "Seal", "Niru", "Dog", "E"
        };
        // Defaults work out to roughly fifty-fifty between Dan and Arin.
        private static readonly string[] DefaultHeads =
        {
            "arin", "dan", "arin", "arin", "arin", "dan", "arin", "dan",
            "arin", "dan", "dan", "dan", "arin", "dan", "dan"
        };

        // What fraction of the portrait frame the custom head fills.
        internal static float HeadScale = 1f;

        /// <summary>
        /// If setup throws, Quotes stays empty and the patch is still applied, so NextQuote returns
        /// null and the postfix leaves the game's tip untouched.
        /// </summary>
        public override void OnInitializeMelon()
        {
            try
            {
                // CreateDirectory does nothing if the folder already exists, so this is safe to
                // repeat on every start.
                Dir = Path.Combine(MelonLoader.Utils.MelonEnvironment.UserDataDirectory, "GrumpTips");
                Directory.CreateDirectory(Dir);
                LoadQuotes();
                LoadSettings();
            }
            catch (Exception e) { LoggerInstance.Error("GrumpTips: setup failed: " + e); }
            Patch("TooltipController", "Populate", "PopulatePost");
            LoggerInstance.Msg("GrumpTips: " + Quotes.Count + " quotes loaded.");
        }

        /// <summary>
        /// Resolves the target by name at runtime, so a missing type or method only logs a warning
        /// instead of stopping the mod from loading; hook must name a public static method on
        /// Hooks, because GetMethod with only a name finds public members.
        /// </summary>
        private void Patch(string typeName, string method, string hook)
        {
            try
            {
                var t = AccessTools.TypeByName(typeName);
                var m = t != null ? AccessTools.Method(t, method) : null;
                if (m == null)
                {
                    LoggerInstance.Warning("GrumpTips: couldn't find " + typeName + "." + method);
                    return;
                }
                HarmonyInstance.Patch(m, postfix: new HarmonyMethod(typeof(Hooks).GetMethod(hook)));
            }
            catch (Exception e) { LoggerInstance.Error("GrumpTips: patch " + typeName + "." + method + " failed: " + e.Message); }
        }

        // ---- embedded resources -------------------------------------------------

        private static Stream Resource(string name)
        {
            // Manifest names carry a "GrumpTips." prefix, and a missing resource yields null
            // rather than an exception.
            return typeof(GrumpTipsMod).Assembly.GetManifestResourceStream("GrumpTips." + name);
        }

        // ---- quotes --------------------------------------------------------------

        private static void LoadQuotes()
        {
            string user = Path.Combine(Dir, "quotes.txt");
            string text = null;
            // With no user file, the embedded text is copied out; if the write fails, the catch
            // swallows it and the quotes are still parsed from memory.
            if (!File.Exists(user))
            {
                // Seed the mod's own folder with the built-in quotes so they're easy to find and edit.
                using (Stream s = Resource("quotes.txt")) using (var r = new StreamReader(s, Encoding.UTF8))
                    text = r.ReadToEnd();
                // UTF8Encoding(false) writes the file without a byte-order mark.
                try { File.WriteAllText(user, text, new UTF8Encoding(false)); } catch { }
            }
            else
            {
                text = File.ReadAllText(user, Encoding.UTF8);
                // Update an outdated wording of one seeded quote.
                if (text.Contains("E-Y-E, that's you."))
                {
                    // The rewritten text is saved, so later starts no longer find the old phrase.
                    text = text.Replace("E-Y-E, that's you.", "E-Y-E? That's E-W-E.");
                    try { File.WriteAllText(user, text, new UTF8Encoding(false)); } catch { }
                }
            }
            // Splitting on '\n' and then trimming also removes a trailing '\r', so files with
            // either line ending parse the same way.
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.Trim();
                // Blank lines and lines starting with '#' are comments.
                if (line.Length == 0 || line[0] == '#') continue;
                string who = null;
                string body = line;
                // Only the first bar splits the line: "Dan | hi | there" gives who "dan" and body
                // "hi | there", while "foo | hi" gives body "hi" and who null.
                int bar = line.IndexOf('|');
                if (bar >= 0)
                {
                    string tag = line.Substring(0, bar).Trim().ToLowerInvariant();
                    body = line.Substring(bar + 1).Trim();
                    if (tag == "dan" || tag == "arin") who = tag;
                }
                // A literal backslash-n in the file becomes a real line break, and dashes, curly
                // quotes and the ellipsis are replaced with plain ASCII forms.
                body = body.Replace("\\n", "\n")
                           .Replace("—", " - ").Replace("–", "-")
                           .Replace("‘", "'").Replace("’", "'")
                           .Replace("“", "\"").Replace("”", "\"")
                           .Replace("…", "...");
                // A tagged line with nothing after the bar adds no quote.
                if (body.Length > 0) Quotes.Add(new Quote { Text = body, Who = who });
            }
        }

        // ---- settings ------------------------------------------------------------

        private static void LoadSettings()
        {
            // Defaults go in first, so the settings file only overrides the keys it names.
            for (int i = 0; i < CharacterKeys.Length; i++) CharacterHead[CharacterKeys[i]] = DefaultHeads[i];

            string file = Path.Combine(Dir, "settings.cfg");
            // A freshly written file holds only head_scale, so the defaults for every character
            // stay in force and HeadScale stays 1.
            if (!File.Exists(file))
            {
                var txt = new StringBuilder();
                txt.Append("# GrumpTips settings\n");
                txt.Append("# Size of the Grump head inside the loading tip's portrait frame (1.0 = fill the frame)\n");
                txt.Append("head_scale = 1.0\n");
                txt.Append("\n# To use different art, put dan.png and/or arin.png in this folder.\n");
                try { File.WriteAllText(file, txt.ToString()); } catch { }
                return;
            }
            foreach (string raw in File.ReadAllLines(file))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                string key = line.Substring(0, eq).Trim();
                // Only the value is lowercased: character keys match case-insensitively below, but
                // "head_scale" must match exactly.
                string val = line.Substring(eq + 1).Trim().ToLowerInvariant();
                if (key == "head_scale")
                {
                    float s;
                    // The invariant culture makes "0.8" parse the same in any locale; a value that
                    // won't parse leaves HeadScale as it was.
                    if (float.TryParse(val, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out s))
                        HeadScale = ClampHeadScale(s);
                }
                else if (val == "dan" || val == "arin" || val == "random")
                {
                    // "ghost = Random" sets CharacterHead["Ghost"] to "random", and keys that
                    // match no character are ignored.
                    foreach (string k in CharacterKeys)
                        if (string.Equals(k, key, StringComparison.OrdinalIgnoreCase)) CharacterHead[k] = val;
                }
            }
        }

        /// <summary>
        /// Clamps to the range 0.2 to 1.5, so 3 becomes 1.5 and 0.1 becomes 0.2.
        /// </summary>
        private static float ClampHeadScale(float f) { return f < 0.2f ? 0.2f : (f > 1.5f ? 1.5f : f); }

        /// <summary>
        /// Each quote is shown once per pass through a shuffled deck before any quote repeats;
        /// returns null when there are no quotes.
        /// </summary>
        internal static Quote NextQuote()
        {
            if (Quotes.Count == 0) return null;
            if (bag.Count == 0)
            {
                // The deck is filled with every index and then shuffled in place with a
                // Fisher-Yates pass from the end.
                for (int i = 0; i < Quotes.Count; i++) bag.Add(i);
                for (int i = bag.Count - 1; i > 0; i--)
                {
                    int j = Rng.Next(i + 1);
                    int tmp = bag[i]; bag[i] = bag[j]; bag[j] = tmp;
                }
                // Don't start a fresh deck on the same quote twice in a row.
                if (bag.Count > 1 && bag[bag.Count - 1] == lastShown)
                {
                    int t = bag[0]; bag[0] = bag[bag.Count - 1]; bag[bag.Count - 1] = t;
                }
            }
            int idx = bag[bag.Count - 1];
            bag.RemoveAt(bag.Count - 1);
            lastShown = idx;
            return Quotes[idx];
        }

        // ---- heads -----------------------------------------------------------------

        private static Texture2D dan, arin;
        private static bool headsTried;

        /// <summary>
        /// Loads both heads lazily on first use; the flag is set before loading, so a head that
        /// fails to load is not tried again.
        /// </summary>
        private static void EnsureHeads()
        {
            if (headsTried) return;
            headsTried = true;
            dan = LoadHead("dan");
            arin = LoadHead("arin");
            MelonLoader.MelonLogger.Msg("GrumpTips: heads ready - dan " + (dan != null ? "ok" : "MISSING") + ", arin " + (arin != null ? "ok" : "MISSING") + ".");
        }

        /// <summary>
        /// Copies the resource in 64 KiB chunks and returns null when it isn't embedded; a using
        /// block accepts a null stream.
        /// </summary>
        private static byte[] ReadResource(string name)
        {
            using (Stream s = Resource(name))
            {
                if (s == null) return null;
                var ms = new MemoryStream();
                byte[] b = new byte[65536];
                int n;
                while ((n = s.Read(b, 0, b.Length)) > 0) ms.Write(b, 0, n);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Tries the user's PNG first, then the embedded raw art, and returns null only if both
        /// fail.
        /// </summary>
        private static Texture2D LoadHead(string who)
        {
            // Prefer the user's own artwork if they've dropped one in.
            string custom = Path.Combine(Dir, who + ".png");
            if (File.Exists(custom))
            {
                try
                {
                    // FromPng returns null when the PNG converter can't be found or decoding
                    // fails, and the method then falls through to the built-in art.
                    Texture2D t = FromPng(File.ReadAllBytes(custom));
                    if (t != null)
                    {
                        MelonLoader.MelonLogger.Msg("GrumpTips: using your " + who + ".png");
                        return Finish(t, who);
                    }
                    MelonLoader.MelonLogger.Warning("GrumpTips: couldn't read your " + who + ".png here, using the built-in head.");
                }
                catch (Exception e)
                {
                    MelonLoader.MelonLogger.Warning("GrumpTips: couldn't read your " + who + ".png (" + e.Message + "), using the built-in head.");
                }
            }

            // Otherwise: the raw RGBA art the mod ships with.
            try
            {
                byte[] raw = ReadResource(who + ".rgba");
                if (raw == null) { MelonLoader.MelonLogger.Error("GrumpTips: built-in " + who + " art missing."); return null; }
                // The raw art is square RGBA at 4 bytes per pixel, so 262144 bytes gives 65536
                // pixels and a side of 256; the integer cast rounds down.
                int side = (int)Math.Sqrt(raw.Length / 4);
                var t = new Texture2D(side, side, TextureFormat.RGBA32, false);
                if (!UploadRaw(t, raw, side)) { MelonLoader.MelonLogger.Error("GrumpTips: couldn't upload " + who + " pixels."); return null; }
                // Apply sends the uploaded pixels to the GPU so the texture can be drawn.
                t.Apply();
                return Finish(t, who);
            }
            catch (Exception e) { MelonLoader.MelonLogger.Error("GrumpTips: couldn't build the " + who + " head: " + e); return null; }
        }

        private static Texture2D Finish(Texture2D t, string who)
        {
            // Only sets the texture's name.
            t.name = "GrumpTips_" + who;
            return t;
        }

        /// <summary>
        /// Finds ImageConversion by searching loaded assemblies through reflection instead of
        /// referencing it directly.
        /// </summary>
        private static Texture2D FromPng(byte[] data)
        {
            Type t = null;
            foreach (System.Reflection.Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                t = a.GetType("UnityEngine.ImageConversion");
                if (t != null) break;
            }
            var load = t != null ? t.GetMethod("LoadImage", new Type[] { typeof(Texture2D), typeof(byte[]) }) : null;
            if (load == null) return null;   // this Unity build doesn't carry the PNG converter
            // The 2x2 size is only a placeholder; a successful LoadImage resizes the texture to
            // match the PNG.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            return ((bool)load.Invoke(null, new object[] { tex, data })) ? tex : null;
        }

        // Prefer LoadRawTextureData; fall back to SetPixels where it isn't available or fails.
        private static bool UploadRaw(Texture2D tex, byte[] raw, int side)
        {
            // An exception from LoadRawTextureData is swallowed and the per-pixel path is tried
            // instead; false means neither method was found.
            Type tt = typeof(Texture2D);
            var m = tt.GetMethod("LoadRawTextureData", new Type[] { typeof(byte[]) });
            if (m != null)
            {
                try { m.Invoke(tex, new object[] { raw }); return true; }
                catch (Exception) { }
            }
            m = tt.GetMethod("SetPixels", new Type[] { typeof(Color[]) });   // fallback
            if (m != null)
            {
                var px = new Color[side * side];
                for (int i = 0; i < px.Length; i++)
                    px[i] = new Color(raw[i * 4] / 255f, raw[i * 4 + 1] / 255f, raw[i * 4 + 2] / 255f, raw[i * 4 + 3] / 255f);
                m.Invoke(tex, new object[] { px });
                return true;
            }
            return false;
        }

        /// <summary>
        /// A null or "random" choice flips a fresh coin on every call; if the chosen texture is
        /// missing the other one is used, so null comes back only when both are missing.
        /// </summary>
        internal static Texture2D Head(string who)
        {
            EnsureHeads();
            if (who == "random" || who == null) who = Rng.Next(2) == 0 ? "dan" : "arin";
            Texture2D chosen = who == "dan" ? dan : arin;
            if (chosen == null) chosen = who == "dan" ? arin : dan;
            return chosen;
        }

        // The characters in the loading tip, mapped to whichever head the settings say they use.
        internal static Texture2D HeadForEmotion(string emotion)
        {
            // Matches an emotion name by prefix, so "GhostAngry" maps to Ghost.
            string family = null;
            foreach (string c in CharacterKeys)
            {
                if (!emotion.StartsWith(c, StringComparison.Ordinal)) continue;
                // "E" matches only when an uppercase letter follows, as in "EHappy".
                if (c == "E" && (emotion.Length < 2 || !char.IsUpper(emotion[1]))) continue;   // "Escape..." isn't Eye
                family = c;
                break;
            }
            // Anything we don't recognise gets Arin.
            string pref = "arin";
            // TryGetValue overwrites pref, so a key missing from the map leaves null, and Head
            // then picks at random.
            if (family != null) CharacterHead.TryGetValue(family, out pref);
            if (pref == "random")
            {
                // The first random pick for a character is stored and reused afterwards.
                if (!randomPick.TryGetValue(family, out pref)) randomPick[family] = pref = Rng.Next(2) == 0 ? "dan" : "arin";
            }
            return Head(pref);
        }
    }

    // Harmony postfixes on the game's methods.
    public static class Hooks
    {
        /// <summary>
        /// Private fields of the game's tooltip, looked up by name from the runtime type of the
        /// first instance seen.
        /// </summary>
        private static System.Reflection.FieldInfo fTMP, fTextRT, fParentRT, fSDF, fSDFGO;

        /// <summary>
        /// Each flag lets its message be logged only once.
        /// </summary>
        private static bool loggedTip, loggedNoSdf;

        // Runs after TooltipController.Populate: swaps in the next quote and its head.
        public static void PopulatePost(object __instance, bool nextTip)
        {
            // Harmony fills __instance and nextTip by matching the original method's parameters;
            // only calls that request a new tip are handled.
            if (!nextTip || __instance == null) return;
            try
            {
                // The lookup runs again on each call until _tooltipTMP has been found.
                if (fTMP == null)
                {
                    var t = __instance.GetType();
                    fTMP = AccessTools.Field(t, "_tooltipTMP");
                    fTextRT = AccessTools.Field(t, "_textRT");
                    fParentRT = AccessTools.Field(t, "_parentRT");
                    fSDF = AccessTools.Field(t, "_characterSDFImage");
                    fSDFGO = AccessTools.Field(t, "_sdfGO");
                }
                var q = GrumpTipsMod.NextQuote();
                if (q == null) return;

                var tmp = fTMP.GetValue(__instance) as TMPro.TMP_Text;
                var textRT = fTextRT != null ? fTextRT.GetValue(__instance) as RectTransform : null;
                var parentRT = fParentRT != null ? fParentRT.GetValue(__instance) as RectTransform : null;
                if (tmp != null)
                {
                    // If TipFitter.Show throws, the quote text is assigned directly so the tip
                    // still shows it.
                    try { TipFitter.Show(tmp, textRT, parentRT, q.Text); }
                    catch (Exception sizeErr)
                    {
                        tmp.text = q.Text;
                        MelonLoader.MelonLogger.Error("GrumpTips: tip fitting failed: " + sizeErr.Message);
                    }
                }

                var sdfImg = fSDF != null ? fSDF.GetValue(__instance) as Component : null;
                var sdfGO = fSDFGO != null ? fSDFGO.GetValue(__instance) as GameObject : null;
                // The head follows the quote's Who tag, not the character on screen.
                if (sdfImg != null) GrumpHead.Apply(__instance as Component, sdfImg, sdfGO, GrumpTipsMod.Head(q.Who));
                else if (!loggedNoSdf)
                {
                    loggedNoSdf = true;
                    MelonLoader.MelonLogger.Warning("GrumpTips: the tip has no portrait image to swap.");
                }
            }
            catch (Exception e)
            {
                // Only the first failure is logged, so an error that recurs on every tip does not
                // flood the log.
                if (!loggedTip) { loggedTip = true; MelonLoader.MelonLogger.Error("GrumpTips: tip swap failed: " + e); }
            }
        }
    }

    // A head we own, kept the size of the portrait frame by following the game's layout every frame,
    // while the game's own portrait is hidden through a CanvasGroup.
    public class GrumpHead : MonoBehaviour
    {
        /// <summary>
        /// The single overlay, created on the first Apply and reused for every later tip.
        /// </summary>
        private static GrumpHead current;

        public CanvasGroup Hider;
        public UnityEngine.UI.RawImage Img;
        public RectTransform Frame;     // the tip's own portrait box
        public RectTransform Alt;       // the portrait object's box, used when the frame has no size
        public RectTransform Me;        // ours
        public GameObject PortraitGO;

        /// <summary>
        /// Does nothing if any argument is null, including a null texture when both heads failed to
        /// load.
        /// </summary>
        public static void Apply(Component tip, Component portrait, GameObject portraitGO, Texture2D tex)
        {
            if (tip == null || portrait == null || tex == null) return;
            GrumpHead h = current;
            if (h == null)
            {
                // Reuses the portrait's CanvasGroup if it has one, otherwise adds one; Sync then
                // keeps its alpha at 0.
                var group = portrait.transform.GetComponent<CanvasGroup>();
                if (group == null) group = portrait.gameObject.AddComponent<CanvasGroup>();

                var go = new GameObject("GrumpHead");
                go.layer = portrait.gameObject.layer;
                var rt = go.AddComponent<RectTransform>();
                // Keep us inside the tip's own frame (same canvas), as the top sibling.
                Transform parent = portrait.transform.parent != null ? portrait.transform.parent : tip.transform;
                rt.SetParent(parent, false);
                // In Unity UI the last sibling draws on top of the others under the same parent.
                rt.SetAsLastSibling();
                // ignoreLayout keeps any parent layout group from positioning us.
                var le = go.AddComponent<UnityEngine.UI.LayoutElement>();
                le.ignoreLayout = true;
                var img = go.AddComponent<UnityEngine.UI.RawImage>();
                // With raycastTarget off, the overlay does not catch pointer events.
                img.raycastTarget = false;
                h = go.AddComponent<GrumpHead>();
                h.Hider = group;
                h.Img = img;
                h.Me = rt;
                h.Frame = portrait.GetComponent<RectTransform>();
                h.PortraitGO = portraitGO != null ? portraitGO : portrait.gameObject;
                // Alt comes from the separate portrait object when one is given; otherwise it is
                // the same box as Frame.
                h.Alt = h.PortraitGO.transform.GetComponent<RectTransform>();
                current = h;
            }
            // Every tip sets a new texture and full opacity, then syncs at once so the head is
            // placed before the next LateUpdate.
            h.Img.texture = tex;
            h.Img.color = new Color(1f, 1f, 1f, 1f);
            h.Showing = true;
            h.Sync();
            if (!loggedFirst)
            {
                loggedFirst = true;
                // Logged only once, with the placed size and parent to help with setup problems.
                MelonLoader.MelonLogger.Msg("GrumpTips: first tip head placed (" + (int)h.Me.sizeDelta.x + " units square, on '" + h.Me.parent.gameObject.name + "', portrait '" + h.PortraitGO.name + "' active=" + h.PortraitGO.activeInHierarchy + ").");
            }
        }

        private static bool loggedFirst;

        // Runs after the UI layout, so the face always sits exactly where the frame landed that frame.
        private void LateUpdate()
        {
            Sync();
        }

        public bool Showing;   // this tip has a head: keep replacing what the game draws underneath

        /// <summary>
        /// Hides the game's face, shows the overlay only while the portrait object is active, and
        /// fits the overlay as a centred square inside the portrait's box.
        /// </summary>
        private void Sync()
        {
            if (!Showing || Img == null || Me == null) return;
            if (Hider != null && Hider.alpha != 0f) Hider.alpha = 0f;                 // keep the game's face hidden
            bool portraitOn = PortraitGO != null && PortraitGO.activeInHierarchy;
            if (Img.enabled != portraitOn) Img.enabled = portraitOn;
            if (!portraitOn) return;
            RectTransform src = Frame;
            // A frame narrower or shorter than 8 units counts as unsized, and the Alt box is used
            // instead.
            if (src == null || Math.Abs(src.rect.width) < 8f || Math.Abs(src.rect.height) < 8f)
                src = Alt;                          // the frame has no usable size: use the other box
            if (src == null) return;

            var c = new Vector3[4];
            src.GetWorldCorners(c);
            var parent = Me.parent;
            if (parent == null) return;
            // World corners 0 and 2 are bottom-left and top-right; converting them into the
            // parent's space gives the box in the same units as Me.
            Vector3 a = parent.InverseTransformPoint(c[0]);
            Vector3 b = parent.InverseTransformPoint(c[2]);
            float wd = Math.Abs(b.x - a.x), ht = Math.Abs(b.y - a.y);
            // If the measured box is still under 8 units, a 120-unit square is used.
            if (wd < 8f || ht < 8f) { wd = 120f; ht = 120f; }
            // A 200 by 160 box at a scale of 0.8 gives a side of 128.
            float side = Math.Min(wd, ht) * GrumpTipsMod.HeadScale;

            Me.anchorMin = new Vector2(0.5f, 0.5f);
            Me.anchorMax = new Vector2(0.5f, 0.5f);
            Me.pivot = new Vector2(0.5f, 0.5f);
            Me.sizeDelta = new Vector2(side, side);
            // With a centred anchor and pivot, placing the overlay at the midpoint of the two
            // corners centres it on the frame.
            Me.localPosition = new Vector3((a.x + b.x) / 2f, (a.y + b.y) / 2f, 0f);
            Me.localScale = new Vector3(1f, 1f, 1f);
        }
    }
}
