// Stand-in for Unity UI (UnityEngine.UI): the graphic that text components build on.
using UnityEngine;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public class Graphic : MonoBehaviour
    {
        public RectTransform rectTransform => GetComponent<RectTransform>();
    }
}
