using DeepTip.Core;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DeepTip.UI
{
    /// <summary>A thin frame around a window's rect: four edge strips.</summary>
    internal sealed class Frame
    {
        const string Name = "DeepTip Frame";
        const float Thickness = 2f;

        readonly GameObject root;
        readonly Image[] edges;

        internal Frame(Transform parent)
        {
            // Reuse a frame already under this parent.
            var exists = parent.Find(Name);
            // Building a second frame would stack edges; the existing one's images are taken as
            // its edges.
            if (exists != null)
            {
                root = exists.gameObject;
                edges = root.GetComponentsInChildren<Image>(true);
                return;
            }

            // The RectTransform is needed from the start so the cast below holds.
            root = new GameObject(Name, typeof(RectTransform));
            root.transform.SetParent(parent, false);

            // No parent layout may stretch or resize the frame: it is sized by
            // its rect's anchors alone.
            root.AddComponent<LayoutElement>().ignoreLayout = true;

            // The frame covers the whole parent rect.
            var rt = (RectTransform)root.transform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;

            // Anchored to the rect's edges, not its corners.
            edges = new[]
            {
                Edge(new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(.5f, 1f), new Vector2(0f, Thickness)),
                Edge(new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(.5f, 0f), new Vector2(0f, Thickness)),
                Edge(new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(0f, .5f), new Vector2(Thickness, 0f)),
                Edge(new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(1f, .5f), new Vector2(Thickness, 0f)),
            };

            // A new frame starts hidden and appears only through Show.
            root.SetActive(false); // hidden until shown
        }

        Image Edge(Vector2 anchorMin, Vector2 anchorMax, Vector2 pivot, Vector2 size)
        {
            var go = new GameObject("Edge", typeof(RectTransform));
            go.transform.SetParent(root.transform, false);

            var rt = (RectTransform)go.transform;
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.pivot = pivot;
            rt.sizeDelta = size;
            rt.anchoredPosition = Vector2.zero;

            var img = go.AddComponent<Image>();
            img.sprite = Theme.Solid;
            // Edges never catch the pointer, so they don't block hovering or clicks on the window
            // below.
            img.raycastTarget = false;
            return img;
        }

        /// <summary>Show or hide the frame, and colour its edges.</summary>
        internal void Show(bool on, Color color)
        {
            if (root.activeSelf != on) root.SetActive(on);
            // The colour is set even while hiding, so the next show starts with it.
            foreach (var e in edges) e.color = color;
        }

        /// <summary>Draw this frame above its siblings.</summary>
        internal void ToFront()
        {
            // The last sibling draws on top, so content added later does not cover the edges.
            root.transform.SetAsLastSibling();
        }
    }
}
