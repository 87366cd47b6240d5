/*
 * Tracks the anchor under the pointer in the shared static Hovered. A pointer press asks Manager
 * to hush this element, and leaving the element unhushes it.
 */
using DeepTip.UI;
using UnityEngine;
using UnityEngine.EventSystems;

namespace DeepTip;

/// <summary>
/// Marks a UI element as the anchor of a glossary window.
/// </summary>
public sealed class DeepTipAnchor : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler
{
    internal static DeepTipAnchor Hovered;

    public string Key = "";
    public string Sides = "";
    public float Delay = -1f;

    public void OnPointerEnter(PointerEventData eventData) => Hovered = this;

    public void OnPointerExit(PointerEventData eventData)
    {
        // Hovered is cleared only if it still points here, so an anchor entered after this one
        // keeps its place.
        if (Hovered == this) Hovered = null;
        Manager.Unhush(this);
    }

    public void OnPointerDown(PointerEventData eventData) => Manager.Hush(this);

    private void OnDisable()
    {
        if (Hovered == this) Hovered = null;
    }
}
