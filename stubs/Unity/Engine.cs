// Stand-in for Unity's player loop and input module, for the host to drive: a frame advances Time
// and calls Update, then LateUpdate, on every active MonoBehaviour; the pointer target is the
// topmost raycast Graphic under the pointer, and pointer events go to its handlers. Not Unity.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    public static class Engine
    {
        /// <summary>The pointer in screen pixels, origin bottom-left.</summary>
        public static Vector2 Pointer;
        static GameObject hovered;

        public static void Frame(float seconds)
        {
            Time.frameCount++;
            Time.deltaTime = Time.unscaledDeltaTime = seconds;
            Time.unscaledTime += seconds;
            UpdatePointer();
            foreach (var message in new[] { "Update", "LateUpdate" })
                foreach (var b in Object.Live.OfType<MonoBehaviour>().ToArray())
                    if (b.isActiveAndEnabled) Behaviour.Call(b, message);
        }

        /// <summary>The topmost active Graphic with raycastTarget under a point: higher canvas
        /// sortingOrder first, then later in drawing order.</summary>
        public static GameObject Raycast(Vector2 point)
        {
            var drawn = new List<GameObject>();
            void Walk(Transform t)
            {
                drawn.Add(t.gameObject);
                foreach (var child in t.children) Walk(child);
            }
            foreach (var go in Object.Live.OfType<GameObject>().Where(g => g.transform.parent == null).ToArray()) Walk(go.transform);
            return drawn
                .Select((go, order) => (go, order))
                .Where(x => x.go.components.OfType<Graphic>().Any(g => g.raycastTarget && g.isActiveAndEnabled
                    && RectTransformUtility.RectangleContainsScreenPoint(g.rectTransform, point, null)))
                .OrderByDescending(x => x.go.GetComponentInParent<Canvas>()?.rootCanvas.sortingOrder ?? 0)
                .ThenByDescending(x => x.order)
                .Select(x => x.go)
                .FirstOrDefault();
        }

        /// <summary>Sends pointer-exit to what the pointer left and pointer-enter to what it
        /// reached, each with its parents.</summary>
        public static void UpdatePointer()
        {
            var target = Raycast(Pointer);
            if (target == hovered) return;
            var before = Chain(hovered);
            var after = Chain(target);
            hovered = target;
            var data = Data();
            foreach (var go in before.Except(after)) Send<IPointerExitHandler>(go, h => h.OnPointerExit(data));
            foreach (var go in after.Except(before)) Send<IPointerEnterHandler>(go, h => h.OnPointerEnter(data));
        }

        /// <summary>Pointer-down, then pointer-click, each to the nearest handler up the parent chain.</summary>
        public static void Click()
        {
            UpdatePointer();
            var data = Data();
            Nearest<IPointerDownHandler>(h => h.OnPointerDown(data));
            Nearest<IPointerClickHandler>(h => h.OnPointerClick(data));
        }

        static PointerEventData Data() => new PointerEventData { position = Pointer, button = PointerEventData.InputButton.Left };

        static List<GameObject> Chain(GameObject go)
        {
            var chain = new List<GameObject>();
            for (var t = go ? go.transform : null; t != null; t = t.parent) chain.Add(t.gameObject);
            return chain;
        }

        static void Nearest<T>(System.Action<T> call)
        {
            var go = Chain(hovered).FirstOrDefault(g => Handlers<T>(g).Any());
            if (go != null) Send(go, call);
        }

        static IEnumerable<T> Handlers<T>(GameObject go) =>
            go.components.OfType<T>().Where(h => !(h is Behaviour b) || b.isActiveAndEnabled).ToArray();

        static void Send<T>(GameObject go, System.Action<T> call)
        {
            foreach (var h in Handlers<T>(go)) call(h);
        }
    }
}
