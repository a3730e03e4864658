/*
 * Each LateUpdate fits a content rect into the device safe area. The content keeps a 750×1334
 * layout, is scaled uniformly to fit and is centered on the safe area.
 */
using UnityEngine;

namespace DiamondArrow
{
    public sealed class SafeCanvas : MonoBehaviour
    {
        public RectTransform content;
        void LateUpdate() { Apply(); }

        public void Apply()
        {
            if (!content) return;
            Rect area = Screen.safeArea;
            if (area.width <= 0 || area.height <= 0) return;
            // Dividing by the canvas scale factor cancels the canvas's own scaling.
            float factor = Mathf.Max(.001f, GetComponent<Canvas>().scaleFactor);
            // A 1125×2436 safe area gives min(1.5, 1.826) = 1.5, so the content becomes 750×1624
            // units.
            float scale = Mathf.Min(area.width / 750, area.height / 1334);
            content.sizeDelta = area.size / scale;
            content.localScale = Vector3.one * (scale / factor);
            content.anchoredPosition = (area.center - new Vector2(Screen.width, Screen.height) * .5f) / factor;
        }
    }
}
