/*
 * A BepInEx plugin applies its Harmony patches on load. A postfix on Hud.UpdateShownTip then runs
 * after every tip update: it finds the "LoadingBlack" object under the GUI root and clears its
 * per-screen flags when the Hud or that object changes. At most once per screen, it replaces the
 * tip text with a random line from a tips file chosen by language, and the "load_bkg" sprite with
 * a random image from an Images folder next to the DLL. The image is decoded through
 * ImageConversion.LoadImage, found by reflection, and stretched over its parent. A
 * LoadingScreenZoom component then waits one frame and eases the scale from 1.0 to 1.05 over 12
 * real-time seconds.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

[BepInPlugin("jalmevio.valheimcustomloadingscreens", "Loading Tales", "1.0.0")]
public class Plugin : BaseUnityPlugin
{
    private void Awake()
    {
        // The Harmony id matches the plugin GUID; PatchAll applies every [HarmonyPatch] class in
        // this assembly, which here is LoadingScreenPatch.
        Harmony harmony = new Harmony("jalmevio.valheimcustomloadingscreens");
        harmony.PatchAll();
        Debug.Log("Loading Tales загружен.");
    }
}

/// <summary>
/// Меняет подсказку и фоновую картинку на экране загрузки.
/// </summary>
[HarmonyPatch(typeof(Hud), "UpdateShownTip")]
public static class LoadingScreenPatch
{
    private static bool imageChanged = false;   // картинка уже заменена
    private static bool tipChanged = false;     // подсказка уже заменена
    /// <summary>
    /// Kept only to spot a new loading screen by reference comparison with the next call's Hud and
    /// LoadingBlack.
    /// </summary>
    private static Transform currentLoadingScreen = null;
    private static Hud currentHud = null;
    /// <summary>
    /// One shared generator serves both the image pick and the tip pick.
    /// </summary>
    private static System.Random random = new System.Random();

    /// <summary>
    /// Because it runs after every UpdateShownTip call, this method is entered again and again. The
    /// flags keep each swap to once per screen. A step that bails out early without setting its
    /// flag is simply retried on the next call.
    /// </summary>
    private static void Postfix(Hud __instance)
    {
        if (__instance == null) return;

        // Ищем LoadingBlack в корне GUI
        Transform loadingBlack = null;
        // Searches the whole root hierarchy including inactive objects (true), so LoadingBlack is
        // found even while hidden; the first object with that name wins.
        Transform[] allTransforms = __instance.transform.root.GetComponentsInChildren<Transform>(true);
        foreach (Transform t in allTransforms)
        {
            if (t.name == "LoadingBlack")
            {
                loadingBlack = t;
                break;
            }
        }
        if (loadingBlack == null) return;

        // Сброс при новой загрузке
        if (currentHud != __instance || currentLoadingScreen != loadingBlack)
        {
            // A different Hud instance or a different LoadingBlack object counts as a new loading
            // screen, so both swaps are armed again.
            currentHud = __instance;
            currentLoadingScreen = loadingBlack;
            imageChanged = false;
            tipChanged = false;
            Debug.Log("Loading Tales: новая загрузка обнаружена.");
        }

        // ===== ПОДСКАЗКА =====
        if (!tipChanged)
        {
            // GetRandomTip returns "" on every failure path; tipChanged then stays false and the
            // tip is tried again on the next call.
            string newTip = GetRandomTip();
            if (!string.IsNullOrEmpty(newTip))
            {
                // Only the Hud's own subtree is searched, including inactive children. A "Tip"
                // object without a TMP_Text is skipped, and the first one that has it takes the
                // text.
                Transform[] allChildren = __instance.GetComponentsInChildren<Transform>(true);
                foreach (Transform child in allChildren)
                {
                    if (child.name != "Tip") continue;

                    TMP_Text tmpText = child.GetComponent<TMP_Text>();
                    if (tmpText == null) continue;

                    tmpText.text = newTip;
                    tipChanged = true;
                    break;
                }
            }
        }

        // ===== ФОНОВАЯ КАРТИНКА =====
        if (imageChanged) return;

        // Ищем Image с именем "load_bkg" внутри LoadingBlack
        Image originalImage = null;
        // Matches on the sprite's name, not the object's. Once replaced, the sprite is named
        // "CustomLoadingScreen", so this search only finds a background that has not yet been
        // swapped.
        Image[] images = loadingBlack.GetComponentsInChildren<Image>(true);
        foreach (Image img in images)
        {
            if (img == null) continue;
            if (img.sprite == null) continue;
            if (img.sprite.name != "load_bkg") continue;

            originalImage = img;
            break;
        }
        if (originalImage == null) return;

        // Ищем картинку в папке Images (случайная)
        string dllFolder = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
        // The Images folder is resolved from the plugin assembly's own location, so it must sit
        // beside the DLL.
        string imagesFolder = Path.Combine(dllFolder, "Images");

        // These early returns leave imageChanged false, so the folder is scanned again on each
        // later call until an image is applied.
        if (!Directory.Exists(imagesFolder)) return;

        List<string> files = new List<string>();
        files.AddRange(Directory.GetFiles(imagesFolder, "*.png"));
        files.AddRange(Directory.GetFiles(imagesFolder, "*.jpg"));
        files.AddRange(Directory.GetFiles(imagesFolder, "*.jpeg"));
        if (files.Count == 0) return;

        // Next(n) yields 0..n-1; with three files the index is 0, 1 or 2.
        string chosenFile = files[random.Next(files.Count)];

        try
        {
            // Загружаем текстуру из файла (упрощённый метод)
            byte[] fileData = File.ReadAllBytes(chosenFile);
            // A 2x2 placeholder; LoadImage resizes the texture to the decoded image, so
            // texture.width and height below are the file's real size.
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);

            // Ищем метод LoadImage через Reflection (обходим валидацию компилятора)
            System.Type imageConversionType = null;
            // Each loaded assembly is asked for the type by full name; exceptions from a single
            // assembly are swallowed so the scan continues.
            System.Reflection.Assembly[] assemblies = System.AppDomain.CurrentDomain.GetAssemblies();
            foreach (System.Reflection.Assembly asm in assemblies)
            {
                try
                {
                    System.Type t = asm.GetType("UnityEngine.ImageConversion");
                    if (t != null)
                    {
                        imageConversionType = t;
                        break;
                    }
                }
                catch { }
            }

            // Returning inside the try still leaves imageChanged false, so the whole lookup
            // repeats on the next call.
            if (imageConversionType == null) return;

            // Ищем метод LoadImage подходящий под нашу сигнатуру
            System.Reflection.MethodInfo loadImageMethod = null;
            System.Reflection.MethodInfo[] methods = imageConversionType.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
            foreach (System.Reflection.MethodInfo method in methods)
            {
                if (method.Name != "LoadImage") continue;

                System.Reflection.ParameterInfo[] parameters = method.GetParameters();
                // Accepts the (Texture2D, byte[]) overload and the one with an extra bool third
                // parameter, which is markNonReadable in Unity's API.
                if (parameters.Length < 2 || parameters.Length > 3) continue;
                if (parameters[0].ParameterType != typeof(Texture2D)) continue;
                if (parameters[1].ParameterType != typeof(byte[])) continue;

                loadImageMethod = method;
                break;
            }

            if (loadImageMethod == null) return;

            // Вызываем метод (если их 3 параметра, передаём false)
            if (loadImageMethod.GetParameters().Length == 3)
            {
                // Passing false for markNonReadable keeps the texture's pixel data readable from
                // scripts.
                loadImageMethod.Invoke(null, new object[] { texture, fileData, false });
            }
            else
            {
                loadImageMethod.Invoke(null, new object[] { texture, fileData });
            }

            // The rect covers the whole texture, and the pivot sits at its centre, so scaling
            // grows evenly around the middle.
            Sprite newSprite = Sprite.Create(
                texture,
                new Rect(0, 0, texture.width, texture.height),
                new Vector2(0.5f, 0.5f)
            );
            newSprite.name = "CustomLoadingScreen";

            originalImage.sprite = newSprite;
            // Simple type with preserveAspect off stretches the picture to the rect, and white
            // colour removes any tint, so pixels show as they are in the file.
            originalImage.type = Image.Type.Simple;
            originalImage.preserveAspect = false;
            originalImage.color = Color.white;
            originalImage.enabled = true;
            originalImage.gameObject.SetActive(true);

            // ВАЖНО: разворачиваем фон на ВЕСЬ экран (загрузку)
            RectTransform rt = originalImage.rectTransform;
            // Anchors at the parent's corners with zero offsets make the rect fill LoadingBlack
            // exactly, whatever its earlier layout was.
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            rt.anchoredPosition = Vector2.zero;
            rt.localScale = Vector3.one;

            // Скрываем старую картинку
            Transform oldBkg = loadingBlack.Find("Bkg");
            // Only a direct child named "Bkg" is looked up; its Image is disabled, but the object
            // stays active.
            if (oldBkg != null)
            {
                Image oldImage = oldBkg.GetComponent<Image>();
                if (oldImage != null) oldImage.enabled = false;
            }

            // Перемещаем нижний уровень фона для перекрытия старой картинки
            originalImage.transform.SetAsFirstSibling();

            // ДОБАВЛЯЕМ ЭФФЕКТ ZOOM (плавное приближение)
            LoadingScreenZoom zoom = originalImage.gameObject.GetComponent<LoadingScreenZoom>();
            // Reuses a component already on this object, so repeated screens never stack several
            // zoom effects.
            if (zoom == null)
            {
                zoom = originalImage.gameObject.AddComponent<LoadingScreenZoom>();
            }
            // StartZoom resets the scale to 1, so a fresh screen always starts unzoomed.
            zoom.StartZoom();

            // Set only after every step succeeded; an exception skips this, and the next call
            // retries with a new random file.
            imageChanged = true;
            Debug.Log("Custom loading screen: " + Path.GetFileName(chosenFile));
        }
        catch (Exception ex)
        {
            Debug.LogError("Custom loading screen error: " + ex.Message);
        }
    }

    /// <summary>
    /// Picks tips_en.txt when the language is exactly "English" and tips_ru.txt otherwise, falling
    /// back to tips_ru.txt if the chosen file is absent. Each non-blank line, trimmed, is one tip;
    /// lines "A", "  ", " B " give the choices "A" and "B". Returns "" if no file exists, no tip
    /// remains or reading throws.
    /// </summary>
    private static string GetRandomTip()
    {
        string dllFolder = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);

        // Определяем язык игры через отражение
        string language = GetValheimLanguage();

        // Выбираем файл подсказок в зависимости от языка
        string tipsFile;
        // An exact, case-sensitive comparison; any other value, including the "Russian" default,
        // selects the Russian file.
        if (language == "English")
        {
            tipsFile = "tips_en.txt";
        }
        else
        {
            tipsFile = "tips_ru.txt";
        }

        string tipsPath = Path.Combine(dllFolder, tipsFile);

        // Если английского файла нет — пробуем русский
        if (!File.Exists(tipsPath))
        {
            tipsPath = Path.Combine(dllFolder, "tips_ru.txt");
        }

        if (!File.Exists(tipsPath)) return "";

        try
        {
            string[] lines = File.ReadAllLines(tipsPath);
            List<string> validTips = new List<string>();
            foreach (string line in lines)
            {
                if (!string.IsNullOrWhiteSpace(line))
                {
                    validTips.Add(line.Trim());
                }
            }

            if (validTips.Count == 0) return "";

            return validTips[random.Next(validTips.Count)];
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Scans the types in Hud's assembly for any named "Localization", whatever its namespace. It
    /// needs a non-null static "instance", then tries the instance field m_language and after that
    /// a Language property. The first non-empty ToString is returned; otherwise, or on any
    /// exception, it returns "Russian".
    /// </summary>
    private static string GetValheimLanguage()
    {
        try
        {
            // Пытаемся найти класс Localization через Reflection
            System.Type[] types = typeof(Hud).Assembly.GetTypes();
            foreach (System.Type t in types)
            {
                if (t.Name != "Localization") continue;

                // Ищем статическое поле instance
                System.Reflection.FieldInfo instanceField = t.GetField("instance", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                // A type that lacks the field or has no instance yet is passed over, and the scan
                // moves on to any other type with the same name.
                if (instanceField == null) continue;

                object instance = instanceField.GetValue(null);
                if (instance == null) continue;

                // Пробуем разные имена полей, которые могут хранить язык
                System.Reflection.FieldInfo langField = t.GetField("m_language", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                if (langField != null)
                {
                    object langValue = langField.GetValue(instance);
                    if (langValue != null)
                    {
                        string lang = langValue.ToString();
                        if (!string.IsNullOrEmpty(lang)) return lang;
                    }
                }

                // Пробуем свойство Language
                System.Reflection.PropertyInfo langProp = t.GetProperty("Language", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                if (langProp != null)
                {
                    object langValue = langProp.GetValue(instance, null);
                    if (langValue != null)
                    {
                        string lang = langValue.ToString();
                        if (!string.IsNullOrEmpty(lang)) return lang;
                    }
                }
            }
        }
        catch
        {
        }

        return "Russian";
    }
}

/// <summary>
/// Плавный zoom фоновой картинки: медленно в начале и в конце.
/// </summary>
public class LoadingScreenZoom : MonoBehaviour
{
    private RectTransform rectTransform;
    private float startTime;
    
    // ========== НАСТРОЙКИ ZOOM ==========
    
    // Начальный масштаб (1.0 = без масштабирования)
    private const float StartScale = 1.0f;
    
    // Конечный масштаб (1.05 = масштаб 105%, то есть картинка заметно крупнее)
    private const float EndScale = 1.05f;
    
    // Длительность zoom в секундах (сколько длится увеличение)
    private const float Duration = 12f;
    
    // ====================================
    
    private bool waitingForStart = false;  // Ждём загрузки ресурсов
    /// <summary>
    /// The effect runs in three stages: waitingForStart, then zooming, then idle once progress
    /// reaches 1.
    /// </summary>
    private bool zooming = false;          // Сам flow увеличительного эффекта активен
    private int waitFrames = 0;            // Сколько кадров ждать перед началом zoom
    
    /// <summary>
    /// Needs a RectTransform on the same object, or nothing happens. Calling it again mid-zoom
    /// resets the scale and restarts the one-frame wait.
    /// </summary>
    public void StartZoom()
    {
        rectTransform = GetComponent<RectTransform>();
        if (rectTransform == null)
        {
            Debug.LogWarning("Loading Tales: ZOOM — RectTransform not found.");
            return;
        }
        
        // Полностью сбрасываем масштаб — БЕЗ свечений и скачков при загрузке
        rectTransform.localScale = Vector3.one;
        
        // Ждём 1 кадр перед началом zoom (чтобы ресурсы точно загрузились)
        waitFrames = 1;
        waitingForStart = true;
        zooming = false;
        
        Debug.Log("Loading Tales: ZOOM подготовлен.");
    }
    
    /// <summary>
    /// Eases the scale with smoothstep. At 3 s, progress 0.25 gives t = 0.0625 × 2.5 = 0.15625, so
    /// the scale is about 1.0078. At 6 s, progress 0.5 gives t = 0.5, a scale of 1.025. From 12 s
    /// on, t is clamped to 1 and the scale stays at 1.05.
    /// </summary>
    private void Update()
    {
        if (rectTransform == null) return;
        
        // Ждём, пока пройдёт 1 кадр
        if (waitingForStart)
        {
            // With waitFrames at 1, the first Update starts the zoom and returns, so scaling
            // begins on the following frame.
            waitFrames--;
            if (waitFrames <= 0)
            {
                waitingForStart = false;
                StartActualZoom();
            }
            return;
        }
        
        if (!zooming) return;
        
        // Прогресс 0..1 (сколько прошло времени)
        float elapsed = Time.realtimeSinceStartup - startTime;
        float progress = elapsed / Duration;
        
        if (progress >= 1f)
        {
            progress = 1f;
            zooming = false;
        }
        
        // Плавно в начале и в конце: smoothstep
        float t = progress * progress * (3f - 2f * progress);
        
        // Плавный переход от 1.0 до 1.05 (zoom)
        float scale = Mathf.Lerp(StartScale, EndScale, t);
        // Only x and y change, so the UI element is never scaled in depth.
        rectTransform.localScale = new Vector3(scale, scale, 1f);
    }
    
    private void StartActualZoom()
    {
        if (rectTransform == null) return;
        
        // Снова сбрасываем масштаб перед началом (на всякий случай)
        rectTransform.localScale = Vector3.one;
        
        // The start time is taken here, so the one-frame wait is not counted inside the 12-second
        // Duration.
        startTime = Time.realtimeSinceStartup;
        zooming = true;
        Debug.Log("Loading Tales: ZOOM START");
        Debug.Log("Loading Tales: ZOOM Duration = " + Duration + " seconds");
    }
}
