// Stand-in for Unity's UI (UnityEngine.UI, UnityEngine.Events, UnityEngine.EventSystems): graphics
// that take the pointer, buttons, events and the pointer handler interfaces. Nothing is drawn and
// there are no layout groups. Not Unity: only what DeepTip and the host example call.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    /// <summary>Listeners added at run time; Instantiate gives a copy a fresh, empty event.</summary>
    public abstract class UnityEventBase
    {
        public abstract void RemoveAllListeners();
    }

    public class UnityEvent : UnityEventBase
    {
        readonly List<UnityAction> calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => calls.Add(call);
        public override void RemoveAllListeners() => calls.Clear();
        public void Invoke() { foreach (var c in calls.ToArray()) c(); }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        readonly List<UnityAction<T0>> calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => calls.Add(call);
        public override void RemoveAllListeners() => calls.Clear();
        public void Invoke(T0 arg0) { foreach (var c in calls.ToArray()) c(arg0); }
    }
}

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }

    public class PointerEventData
    {
        public enum InputButton { Left, Right, Middle }
        public Vector2 position;
        public InputButton button;
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }
        public Sprite sprite;
        public Type type;
        public FillMethod fillMethod;
        public float fillAmount = 1f;
    }

    public struct ColorBlock
    {
        public Color normalColor;
        public Color highlightedColor;
        public Color pressedColor;
    }

    /// <summary>A click invokes onClick.</summary>
    public class Button : MonoBehaviour, IPointerClickHandler
    {
        public class ButtonClickedEvent : Events.UnityEvent { }
        public Graphic targetGraphic;
        public ColorBlock colors = new ColorBlock { normalColor = Color.white, highlightedColor = Color.white, pressedColor = Color.white };
        public ButtonClickedEvent onClick = new ButtonClickedEvent();

        public void OnPointerClick(PointerEventData eventData)
        {
            // There is no interactable flag here, and targetGraphic is never tinted with colors.
            // Unity's Button also ignores clicks while it is not interactable, and it applies the
            // color block to its target graphic.
            if (eventData.button == PointerEventData.InputButton.Left && isActiveAndEnabled) onClick.Invoke();
        }
    }

    public class LayoutElement : MonoBehaviour
    {
        public bool ignoreLayout;
    }

    public static class LayoutRebuilder
    {
        /// <summary>Nothing to rebuild: there are no layout groups here.</summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
    }

    /// <summary>
    /// This clips nothing here. Unity's RectMask2D hides child graphics that fall outside its rect.
    /// </summary>
    public class RectMask2D : MonoBehaviour { }

    /// <summary>Its scaleFactor scales every rect below its canvas.</summary>
    public class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public ScaleMode uiScaleMode;
        /// <summary>
        /// The value is used exactly as set and uiScaleMode is ignored. Unity computes the scale
        /// factor itself in ScaleWithScreenSize mode.
        /// </summary>
        public float scaleFactor = 1f;
    }

    public class GraphicRaycaster : MonoBehaviour { }
}
