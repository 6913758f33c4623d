// Stand-in for Valheim's own classes, which cannot be had here: the Hud that Loading Tales patches and the
// Localization it reads the game's language from, in one assembly as in the game.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Hud : MonoBehaviour
{
    // Each frame, as the game does while it loads.
    private void Update()
    {
        UpdateShownTip();
    }

    // The game shows its loading tip here; kept a real call so that Harmony's patch runs after it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateShownTip()
    {
    }
}

public class Localization
{
    public static Localization instance;
    public string m_language;
}
