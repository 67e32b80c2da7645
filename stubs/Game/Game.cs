/*
 * A plain stand-in for the game, which can't be had here: it does the host's part and no more. It
 * loads the mod as MelonLoader does, builds the game's tooltip on an overlay canvas of a
 * 1920 x 1080 screen, and for each tip calls Populate(true), runs frames for 2.5 s of unscaled time
 * and prints the tip as it is shown.
 * Usage: dotnet run --project stubs/Game -- [game folder, default: the current one] [tips, default 3]
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using MelonLoader;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// The game's tooltip: a panel with the speaker's portrait and the tip's text.
public class TooltipController : MonoBehaviour
{
    private static readonly string[] Tips =
    {
        "Longer words score more points.",
        "If the first two letters in your word are the same, they can act as power sources too!",
        "Stuck? Shuffle the board and look again.",
    };

    private TMP_Text _tooltipTMP;
    private RectTransform _textRT;
    private RectTransform _parentRT;
    private RawImage _characterSDFImage;
    private GameObject _sdfGO;
    private int tip = -1;

    // Harmony patches this method, so no caller may have it inlined.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Populate(bool nextTip)
    {
        if (nextTip || tip < 0) tip = (tip + 1) % Tips.Length;
        _tooltipTMP.text = Tips[tip];
        _sdfGO.SetActive(true);
    }

    public static TooltipController Build()
    {
        RectTransform canvas = Node("Canvas", null, 1920f, 1080f, 960f, 540f);
        canvas.gameObject.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
        RectTransform panel = Node("Tooltip", canvas, 760f, 300f, 0f, -300f);
        var tooltip = panel.gameObject.AddComponent<TooltipController>();
        tooltip._parentRT = panel;
        tooltip._sdfGO = Node("Portrait", panel, 160f, 160f, -270f, 0f).gameObject;
        tooltip._characterSDFImage = tooltip._sdfGO.AddComponent<RawImage>();
        tooltip._characterSDFImage.texture = new Texture2D(160, 160, TextureFormat.RGBA32, false) { name = "portrait" };
        tooltip._textRT = Node("Text", panel, 520f, 240f, 90f, 0f);
        tooltip._tooltipTMP = tooltip._textRT.gameObject.AddComponent<TMP_Text>();
        tooltip._tooltipTMP.fontSize = 32f;
        return tooltip;
    }

    private static RectTransform Node(string name, RectTransform parent, float width, float height, float x, float y)
    {
        var rt = new GameObject(name).AddComponent<RectTransform>();
        rt.SetParent(parent, false);
        rt.sizeDelta = new Vector2(width, height);
        rt.localPosition = new Vector3(x, y, 0f);
        return rt;
    }

    // The text at its font size, then every image of the panel in drawing order, with its screen
    // box and alpha.
    public string Shown()
    {
        var s = new StringBuilder("  font size " + _tooltipTMP.fontSize.ToString("0.##") + ":\n");
        foreach (string line in _tooltipTMP.text.Split('\n')) s.Append("    " + line + "\n");
        for (int i = 0; i < _parentRT.childCount; i++)
        {
            var rt = _parentRT.GetChild(i) as RectTransform;
            var img = rt.GetComponent<RawImage>();
            if (img == null || img.texture == null) continue;
            var group = rt.GetComponent<CanvasGroup>();
            Vector3 at = rt.position;
            s.Append("  " + rt.gameObject.name + ": texture " + img.texture.name + " (" + img.texture.width + "x" + img.texture.height
                + "), " + rt.sizeDelta.x.ToString("0.#") + "x" + rt.sizeDelta.y.ToString("0.#") + " at (" + at.x.ToString("0.#") + ", " + at.y.ToString("0.#")
                + "), alpha " + (group != null ? group.alpha : 1f) + (img.enabled && rt.gameObject.activeInHierarchy ? "" : ", hidden") + "\n");
        }
        return s.ToString();
    }
}

public static class Program
{
    public static void Main(string[] args)
    {
        MelonLoader.Utils.MelonEnvironment.GameRootDirectory = Path.GetFullPath(args.Length > 0 ? args[0] : ".");
        int tips = args.Length > 1 ? int.Parse(args[1]) : 3;

        // As MelonLoader does: the mod's assembly names its class, which is created and started.
        Assembly mod = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "GrumpTips.dll"));
        var info = mod.GetCustomAttribute<MelonInfoAttribute>();
        Console.WriteLine("Loading " + info.Name + " " + info.Version);
        ((MelonMod)Activator.CreateInstance(info.SystemType)).OnInitializeMelon();

        TooltipController tooltip = TooltipController.Build();
        for (int i = 1; i <= tips; i++)
        {
            tooltip.Populate(true);
            for (int frame = 0; frame < 150; frame++) Frame.Step(1f / 60f);
            Console.Write("Tip " + i + ":\n" + tooltip.Shown());
        }
    }
}
