// The start: it does the host's part and no more. Like BepInEx it creates the plug-in; like Valheim it sets the
// game's language (first argument, default English), builds a loading screen and runs its frames.
using System;
using System.Reflection;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class Program
{
    public const string GameTip = "The game's own tip.";

    public static void Main(string[] args)
    {
        LoadPlugin();
        // Set before any frame: the tip file is picked on a screen's first frame, not when the
        // plug-in loads.
        Localization.instance = new Localization { m_language = args.Length > 0 ? args[0] : "English" };

        Transform root = BuildLoadingScreen();
        TMP_Text tip = root.Find("Hud").Find("Tip").GetComponent<TMP_Text>();
        Image picture = root.Find("LoadingBlack").Find("Background").GetComponent<Image>();
        Console.WriteLine("Tip before: " + tip.text);
        RunFrame(root);
        Console.WriteLine("Tip after: " + tip.text);
        Console.WriteLine("Picture: " + picture.sprite.name + ", " + picture.sprite.rect.width + "x" + picture.sprite.rect.height);
        Console.WriteLine("Bkg shown: " + root.Find("LoadingBlack").Find("Bkg").GetComponent<Image>().enabled);
        // No zoom component means no picture was taken; the scale would stay 1 and the loop below
        // would never end.
        if (picture.GetComponent<LoadingScreenZoom>() == null) return;

        // About 60 frames a second until the zoom has ended, the scale printed about once a second
        float start = Time.realtimeSinceStartup;
        float nextPrint = 0f;
        float scale = 1f;
        while (scale < 1.05f)
        {
            Thread.Sleep(16);
            RunFrame(root);
            scale = picture.transform.localScale.x;
            float elapsed = Time.realtimeSinceStartup - start;
            // Prints fall on a whole-second grid: a print at 1.03 s moves the next one to 2 s, not
            // 2.03 s.
            if (elapsed < nextPrint) continue;
            Console.WriteLine("Zoom at " + elapsed.ToString("0.0") + " s: scale " + scale.ToString("0.0000"));
            nextPrint += 1f;
        }
        Console.WriteLine("Zoom ended: scale " + scale.ToString("0.0000"));
        Thread.Sleep(1000);
        RunFrame(root);
        Console.WriteLine("A second later: scale " + picture.transform.localScale.x.ToString("0.0000"));
    }

    // Like BepInEx: creates the plug-in, whose Awake patches the game.
    public static void LoadPlugin()
    {
        new GameObject("BepInEx").AddComponent<Plugin>();
    }

    // Like Valheim: the GUI root holds the Hud with its Tip, and LoadingBlack with Bkg and the load_bkg picture.
    public static Transform BuildLoadingScreen()
    {
        Transform root = new GameObject("GUI", typeof(RectTransform)).transform;
        GameObject hud = Child(root, "Hud");
        hud.AddComponent<Hud>();
        Child(hud.transform, "Tip").AddComponent<TMP_Text>().text = GameTip;
        Transform loadingBlack = Child(root, "LoadingBlack").transform;
        Child(loadingBlack, "Bkg").AddComponent<Image>();
        Sprite loadBkg = Sprite.Create(new Texture2D(2, 2, TextureFormat.RGBA32, false), new Rect(0, 0, 2, 2), new Vector2(0.5f, 0.5f));
        loadBkg.name = "load_bkg";
        Child(loadingBlack, "Background").AddComponent<Image>().sprite = loadBkg;
        return root;
    }

    // One frame: Update on every MonoBehaviour under the root that has one, as Unity calls it.
    public static void RunFrame(Transform root)
    {
        // The list is taken before any Update runs, so a component added during this frame first
        // updates on the next.
        foreach (MonoBehaviour behaviour in root.GetComponentsInChildren<MonoBehaviour>(true))
        {
            // Non-public methods too, since Hud's Update is private.
            MethodInfo update = behaviour.GetType().GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (update != null) update.Invoke(behaviour, null);
        }
    }

    private static GameObject Child(Transform parent, string name)
    {
        // A RectTransform, so Image.rectTransform is not null when the plug-in stretches the
        // picture.
        GameObject child = new GameObject(name, typeof(RectTransform));
        child.transform.SetParent(parent);
        return child;
    }
}
