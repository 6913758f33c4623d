// Stand-in for TextMeshPro's TMP_Text, which cannot be had here: the text component itself, with its text.
namespace TMPro
{
    /// <summary>
    /// Not abstract here, unlike TextMeshPro's, so it can be added itself.
    /// </summary>
    public class TMP_Text : UnityEngine.MonoBehaviour
    {
        public string text { get; set; }
    }
}
