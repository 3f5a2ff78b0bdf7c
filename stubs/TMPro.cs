// Stand-in for TextMeshPro, Unity's text component: it keeps the text and size that it is given.
using UnityEngine;

namespace TMPro
{
    public class TextMeshProUGUI(IntPtr ptr) : MonoBehaviour(ptr)
    {
        public string text { get; set; }

        public float fontSize { get; set; }

        public Transform rectTransform => gameObject.transform;

        public void SetText(string sourceText) => text = sourceText;
    }
}
