// Stand-in for Unity's UI Image (UnityEngine.UI), which cannot be had here: only the members Loading Tales calls.
namespace UnityEngine.UI
{
    public class Image : MonoBehaviour
    {
        /// <summary>
        /// Only Simple; Unity also has Sliced, Tiled and Filled.
        /// </summary>
        public enum Type
        {
            Simple
        }

        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
        public Color color { get; set; } = Color.white;
        public RectTransform rectTransform => transform as RectTransform;
    }
}
