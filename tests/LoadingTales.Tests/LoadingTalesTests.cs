// The jobs of Loading Tales, through the plug-in as the example (the host) creates it and runs the game's frames.
using System;
using System.IO;
using System.Threading;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The tests write tips and pictures beside the plug-in's DLL: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Every test rewrites the tip files or the Images folder before building a fresh loading screen,
/// so no test depends on what an earlier one left behind.
/// </summary>
public class LoadingTalesTests
{
    /// <summary>
    /// The folder of the plug-in's assembly, where the tests put tips_en.txt, tips_ru.txt and
    /// Images.
    /// </summary>
    private static readonly string Folder = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
    private static readonly string ImagesFolder = Path.Combine(Folder, "Images");

    // Once per run: Harmony applies a patch again on every PatchAll.
    static LoadingTalesTests()
    {
        Program.LoadPlugin();
    }

    [Fact]
    public void LoadedPluginRunsAfterUpdateShownTip()
    {
        Patches patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(Hud), "UpdateShownTip"));
        // Exactly one postfix is expected on UpdateShownTip, and its owner must be this Harmony
        // id.
        Assert.Equal("jalmevio.valheimcustomloadingscreens", Assert.Single(patches.Postfixes).owner);
        Assert.Contains("Loading Tales: новая загрузка обнаружена.", Frame(Program.BuildLoadingScreen()));
    }

    [Fact]
    public void TipComesFromTheFileOfTheGameLanguage()
    {
        Tips("English tip", "Русский совет");
        Language("English");
        // German has no file of its own, so the Russian file is expected; a null
        // Localization.instance is expected to give Russian too.
        Assert.Equal("English tip", TipAfterFrame(Program.BuildLoadingScreen()));
        Language("German");
        Assert.Equal("Русский совет", TipAfterFrame(Program.BuildLoadingScreen()));
        Localization.instance = null;
        Assert.Equal("Русский совет", TipAfterFrame(Program.BuildLoadingScreen()));
    }

    [Fact]
    public void MissingEnglishFileFallsBackToRussianTrimmedWithoutBlankLines()
    {
        // Surrounding spaces are trimmed and the whitespace-only lines dropped, which leaves one
        // tip, so the choice is certain.
        Tips(null, "\n   \n  Единственный совет  \n\t\n");
        Language("English");
        Assert.Equal("Единственный совет", TipAfterFrame(Program.BuildLoadingScreen()));
    }

    [Fact]
    public void NoTipsLeaveTheGamesTip()
    {
        Language("English");
        Tips(null, null);
        Assert.Equal(Program.GameTip, TipAfterFrame(Program.BuildLoadingScreen()));
        // A present English file holding only whitespace is expected to keep the game's tip rather
        // than fall back to the Russian file.
        Tips(" \n\n", "Русский совет");
        Assert.Equal(Program.GameTip, TipAfterFrame(Program.BuildLoadingScreen()));
    }

    [Fact]
    public void TipAndPictureAreChosenOncePerLoadingScreen()
    {
        Language("English");
        Tips("First", null);
        Pictures("pic.png", "first.png");
        Transform screen = Program.BuildLoadingScreen();
        // The second frame runs after the files change; tip and picture must stay "First" and the
        // 40-wide png.
        Program.RunFrame(screen);
        Tips("Second", null);
        Pictures("pic.jpg", "second.jpg");
        Program.RunFrame(screen);
        Assert.Equal("First", Tip(screen));
        Assert.Equal(40, Picture(screen).sprite.rect.width);

        // A new screen picks up the new files: "Second" and the 24-wide jpg.
        Transform next = Program.BuildLoadingScreen();
        Program.RunFrame(next);
        Assert.Equal("Second", Tip(next));
        Assert.Equal(24, Picture(next).sprite.rect.width);
    }

    [Fact]
    public void PictureReplacesLoadBkgStretchedOverTheScreen()
    {
        Pictures("pic.png", "only.png");
        Transform screen = Program.BuildLoadingScreen();
        Assert.Contains("Custom loading screen: only.png", Frame(screen));

        Image picture = Picture(screen);
        Assert.Equal("CustomLoadingScreen", picture.sprite.name);
        // The png in data is 40x30; the sprite is expected to cover all of it.
        Assert.Equal(new Rect(0, 0, 40, 30), picture.sprite.rect);
        Assert.Equal(40, picture.sprite.texture.width);
        RectTransform rectTransform = picture.rectTransform;
        Assert.Equal(new Vector2(0f, 0f), rectTransform.anchorMin);
        Assert.Equal(new Vector2(1f, 1f), rectTransform.anchorMax);
        Assert.Equal(Vector2.zero, rectTransform.offsetMax);
        // Index 0 puts the picture first among the LoadingBlack children.
        Assert.Equal(0, picture.transform.GetSiblingIndex());
        Assert.False(Bkg(screen).enabled);
    }

    [Fact]
    public void JpgAndJpegPicturesAreTaken()
    {
        foreach (string name in new[] { "only.jpg", "only.jpeg" })
        {
            Pictures("pic.jpg", name);
            Transform screen = Program.BuildLoadingScreen();
            Program.RunFrame(screen);
            Assert.Equal(new Rect(0, 0, 24, 16), Picture(screen).sprite.rect);
        }
    }

    [Fact]
    public void NoPicturesChangeNothingButTheTip()
    {
        Language("English");
        Tips("English tip", null);
        // These files are all copies of a png, so a picture must be picked by its extension (.png,
        // .jpg, .jpeg), not by its content.
        Pictures("pic.png", "pic.bmp", "pic.gif", "pic.png.txt");
        Transform screen = Program.BuildLoadingScreen();
        Assert.Equal("English tip", TipAfterFrame(screen));
        Assert.Equal("load_bkg", Picture(screen).sprite.name);
        Assert.True(Bkg(screen).enabled);

        // Deleting the folder checks that a missing Images folder fails no more than one without
        // pictures.
        Directory.Delete(ImagesFolder, true);
        screen = Program.BuildLoadingScreen();
        Assert.Equal("English tip", TipAfterFrame(screen));
        Assert.Equal("load_bkg", Picture(screen).sprite.name);
        Assert.True(Bkg(screen).enabled);
    }

    [Fact]
    public void ZoomWaitsAFrameThenGrowsToExactly105()
    {
        Pictures("pic.png", "zoom.png");
        Transform screen = Program.BuildLoadingScreen();
        Program.RunFrame(screen);
        // After the first frame and a second of waiting, the scale must still be exactly 1.
        Thread.Sleep(1000);
        Program.RunFrame(screen);
        Assert.Equal(1f, Picture(screen).transform.localScale.x);

        Thread.Sleep(1000);
        Program.RunFrame(screen);
        float scale = Picture(screen).transform.localScale.x;
        // One more second of growth should give a scale just above 1, between 1.0001 and 1.01.
        Assert.InRange(scale, 1.0001f, 1.01f);

        // By now about 13.5 s have passed; two frames in a row must both read exactly 1.05, so the
        // zoom holds its end value and doesn't overshoot.
        Thread.Sleep(11500);
        for (int frame = 0; frame < 2; frame++)
        {
            Program.RunFrame(screen);
            Assert.Equal(1.05f, Picture(screen).transform.localScale.x);
        }
    }

    private static void Language(string language)
    {
        Localization.instance = new Localization { m_language = language };
    }

    // Writes the tips files beside the DLL; null: no such file.
    private static void Tips(string english, string russian)
    {
        foreach ((string file, string text) in new[] { ("tips_en.txt", english), ("tips_ru.txt", russian) })
        {
            string path = Path.Combine(Folder, file);
            // File.Delete doesn't throw on a missing file, so null works whether or not the file
            // exists.
            if (text == null) File.Delete(path);
            else File.WriteAllText(path, text);
        }
    }

    // Images/ beside the DLL holds only copies of data/SOURCE under the given names.
    private static void Pictures(string source, params string[] names)
    {
        // The folder is wiped first so pictures from earlier tests can't be chosen.
        if (Directory.Exists(ImagesFolder)) Directory.Delete(ImagesFolder, true);
        Directory.CreateDirectory(ImagesFolder);
        foreach (string name in names)
        {
            // The data folder is read from the test's own output directory, which need not be the
            // plug-in's.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "data", source), Path.Combine(ImagesFolder, name));
        }
    }

    // Runs one frame of the loading screen and returns what it logged.
    private static string Frame(Transform screen)
    {
        TextWriter console = Console.Out;
        StringWriter log = new StringWriter();
        Console.SetOut(log);
        try
        {
            Program.RunFrame(screen);
        }
        finally
        {
            // Restored in finally so a throwing frame doesn't leave later output captured; the
            // stub's Debug writes to Console, so its logging lands in log.
            Console.SetOut(console);
        }
        return log.ToString();
    }

    private static string TipAfterFrame(Transform screen)
    {
        Program.RunFrame(screen);
        return Tip(screen);
    }

    private static string Tip(Transform screen)
    {
        return screen.Find("Hud").Find("Tip").GetComponent<TMP_Text>().text;
    }

    private static Image Picture(Transform screen)
    {
        return screen.Find("LoadingBlack").Find("Background").GetComponent<Image>();
    }

    private static Image Bkg(Transform screen)
    {
        return screen.Find("LoadingBlack").Find("Bkg").GetComponent<Image>();
    }
}
