using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using DeepTip.Core;
using DeepTip.Valheim;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DeepTip.UI;

/// The window state machine.
///
///   - every window owns its anchor; a re-open under the same anchor
///     surfaces the existing window instead of doubling it
///   - chaining: a term link opens its own window (parent-linked)
///   - leaving a window does not close it outright: after the close
///     delay it is still held while the pointer is heading toward it
///   - pinned windows stay until closed
internal static class Manager
{
    const float TendencyMax = 1.5f;   // extra hold while the pointer heads toward a window
    const float HoldClose = 0.6f;     // Esc hold threshold

    sealed class Pending
    {
        public string Id = "", Key = "";
        public Window Parent;
        public float Since, Delay;
        public Func<Anchor> Anchor;
        public string[] Sides;
    }

    static readonly List<Window> wins = new();
    static readonly List<(Vector2 Pos, float Time)> samples = new();
    static readonly HashSet<string> warned = new();
    static Pending pending;
    static int seq;

    /// Element anchor whose hover must not arm a window; see Hush.
    static DeepTipAnchor quiet;

    internal static bool Active
    {
        get
        {
            return Plugin.HasUi
                && Settings.Enabled.Value
                && MouseMode;
        }
    }

    internal static bool MouseMode => ZInput.instance != null
        && !ZInput.IsExclusiveGamepadActive()
        && !ZInput.IsTouchActive();

    internal static bool IsOpen(Window w) => wins.Contains(w);

    /// The open windows, bottom to top.
    internal static IReadOnlyList<Window> Windows => wins;

    static string[] RootSides =>
        Settings.Sides(Settings.RootSides, new[] { "bottom", "top", "right", "left" });

    internal static string[] TooltipSides =>
        Settings.Sides(Settings.TooltipSides, new[] { "right", "left", "bottom", "top" });

    static string[] ChildSides =>
        Settings.Sides(Settings.ChildSides, new[] { "left", "right", "top", "bottom" });

    internal static void WarnOnce(string id, string message)
    {
        if (warned.Add(id)) Plugin.Log.LogWarning(message);
    }

    /// Registers a text outside any window whose links open windows.
    internal static void AttachPage(TMP_Text text)
    {
        if (text == null || pages.Contains(text)) return;
        pages.Add(text);
        text.raycastTarget = true;
        var c = text.GetComponent<ClickCatcher>() ?? text.gameObject.AddComponent<ClickCatcher>();
        // Null marks a page text, so clicks go to the page scan in Click.
        c.Window = null; // not inside a window
    }

    static readonly List<TMP_Text> pages = new();

    // --- per-frame tick -------------------------------------------------

    internal static void Update()
    {
        float now = Time.unscaledTime;
        Locale.Update(now);
        if (!Active)
        {
            if (wins.Count > 0) CloseAll();
            pending = null;
            return;
        }
        GlossaryView.SyncScale();

        Vector2 p = Geo.Pointer;
        Sample(p, now);

        // Windows whose game object or anchor died close first.
        foreach (var w in wins.ToArray())
            if (IsOpen(w) && (w.View.Root == null || !w.Anchor.Alive)) Close(w);
        // Destroyed page texts compare equal to null in Unity and are pruned so the link scan
        // skips them.
        pages.RemoveAll(t => t == null);

        // The window under the pointer is the topmost one (later windows
        // paint over earlier ones).
        Window hoverWin = WindowAt(p);

        // Link under the pointer: the hovered window's texts, or else any
        // registered page text under the pointer.
        TMP_Text pageText = null;
        string link = null;
        int slot = -1;
        IEnumerable<TMP_Text> pass = hoverWin != null
            ? hoverWin.View.Texts
            : (IEnumerable<TMP_Text>)pages;
        foreach (TMP_Text text in pass)
        {
            if (text == null || !text.isActiveAndEnabled) continue;
            // Page texts need a bounds check. A hovered window's texts lie under the pointer by
            // construction.
            if (hoverWin == null && !Geo.Contains(text.rectTransform, p)) continue;
            link = Geo.LinkAt(text, p, out slot);
            if (link != null) { pageText = text; break; }
        }

        // Branch under the pointer: this window and its ancestors.
        var hot = new HashSet<Window>();
        for (Window w = hoverWin; w != null; w = w.Parent) hot.Add(w);
        // Hovered anchors keep their window's branch open too.
        foreach (var w in wins)
        {
            bool hov = w.Anchor switch
            {
                ElementAnchor ea => hoverWin == null && ea.Hovered(p),
                TermAnchor ta => pageText != null && ta.Text == pageText
                    && ta.Key == link,
                _ => false,
            };
            if (!hov) continue;
            for (Window x = w; x != null; x = x.Parent) hot.Add(x);
        }

        // Close windows the pointer has left for longer than the close
        // delay; one the pointer is heading toward is held up to
        // TendencyMax longer.
        foreach (var w in wins.ToArray())
        {
            if (!IsOpen(w) || w.Pinned) continue;
            if (hot.Contains(w)) { w.LeaveSince = -1f; continue; }
            if (w.LeaveSince < 0f) w.LeaveSince = now;
            float idle = now - w.LeaveSince;
            if (idle < Settings.CloseDelay.Value) continue;
            // Example: with a close delay of 0.5, a window left 1.2 s ago is still held if the
            // pointer heads toward it, and closes anyway once 2.0 s have passed.
            if (idle < Settings.CloseDelay.Value + TendencyMax && Heading(w)) continue;
            Close(w);
        }

        UpdateDeferred(p, now, hoverWin);

        // Passive open: link under the pointer.
        if (link != null && pageText != null)
        {
            Window parent = hoverWin;
            TMP_Text text = pageText;
            string key = link;
            int index = slot;
            // The id ties a pending or open window to its exact origin: "tw<id>:key" under a
            // window, "tp<instance>:key" on a page. The same term in two places gets two windows,
            // while re-hovering one place finds the existing window.
            string id = "t" + (parent != null ? "w" + parent.Id
                                              : "p" + text.GetInstanceID()) + ":" + key;
            Arm(id, key, parent, Settings.LinkDelay.Value,
                () => new TermAnchor(parent, text, key, Geo.LinkBox(text, index)), null, now);
        }
        else if (hoverWin == null
            && DeepTipAnchor.Hovered is { } a
            && a != quiet
            && a.isActiveAndEnabled && a.Key.Length > 0
            && !HasValheimTooltip(a))
        {
            // The free-form key is resolved inside the view.
            var rt = (RectTransform)a.transform;
            string[] sides = a.Sides.Length > 0
                ? Placement.ParseSides(a.Sides, RootSides) : null;
            Arm("e" + rt.GetInstanceID(), a.Key,
                parent: null, a.Delay >= 0f ? a.Delay : Settings.Delay.Value,
                () => new ElementAnchor(rt), sides, now);
        }
        else pending = null;

        // Fire, unless the pointer is still heading toward another window.
        if (pending != null && now - pending.Since >= pending.Delay)
        {
            // Heading toward an unrelated window blocks the open for at most TendencyMax past the
            // delay. After that the open fires even if the pointer is still drifting.
            bool away = now - pending.Since < pending.Delay + TendencyMax
                && HeadingAway(pending.Parent);
            if (!away)
            {
                // Pending is cleared before Open, so an Open that returns early (dead parent,
                // existing window) does not retry every frame.
                var pend = pending;
                pending = null;
                Open(pend.Key, pend.Anchor(), pend.Parent,
                    pinned: false, sides: pend.Sides);
            }
        }

        UpdateLock(hoverWin, now);

        // Flash timers.
        foreach (var w in wins)
        {
            if (w.FlashUntil <= 0f) continue;
            float t = w.FlashUntil - now;
            if (t <= 0f) { w.FlashUntil = 0f; w.View.Flash(0f); }
            else w.View.Flash(Mathf.PingPong(t * 4f, 1f));
        }

        // Wheel scroll over a window.
        if (hoverWin != null)
        {
            // Reading marks the wheel read as a peek rather than a consumption.
            Reading = true;
            float wheel = ZInput.GetMouseScrollWheel();
            Reading = false;
            // Only the sign is used, so scrolling moves one step per frame regardless of wheel
            // speed.
            if (Mathf.Abs(wheel) > 0.0001f) hoverWin.View.Scroll(Mathf.Sign(wheel));
        }

        Keys(p, now, hoverWin, pageText, link, slot);

        // Re-place glossary windows whose size changed.
        foreach (var w in wins.ToArray())
        {
            if (IsOpen(w) && w.View is GlossaryView)
            {
                if ((w.View.ScreenSize() - w.PlacedSize).sqrMagnitude > 4f) Place(w);
            }
        }
    }

    /// Recent pointer positions, trimmed to about 0.12 s (at least two kept).
    static void Sample(Vector2 p, float now)
    {
        // Only moves are recorded, so a resting pointer does not flush the buffer; the oldest
        // sample then stays far back in time and Heading's staleness check decides.
        if (samples.Count == 0 || samples[samples.Count - 1].Pos != p) samples.Add((p, now));
        // At least two samples are kept so a direction always exists, even after a long pause.
        while (samples.Count > 2 && now - samples[0].Time > 0.12f)
            samples.RemoveAt(0);
    }

    static Window WindowAt(Vector2 p)
    {
        for (int i = wins.Count - 1; i >= 0; i--)
        {
            var w = wins[i];
            if (w.View.Root != null && w.View.Root.activeInHierarchy
                && Geo.Contains(w.View.Panel, p)) return w;
        }
        return null;
    }

    static bool HasValheimTooltip(DeepTipAnchor a)
    {
        var u = a.GetComponent<UITooltip>();
        // Elements carrying the game's own tooltip are left to it; opening a glossary window there
        // as well would double up.
        return u != null && (u.m_text.Length > 0 || u.m_topic.Length > 0);
    }

    /// The shared pending slot: a different target resets the timer; no
    /// pending is armed for an anchor that already has a window.
    static void Arm(string id, string key, Window parent, float delay,
        Func<Anchor> anchor, string[] sides, float now)
    {
        // Re-arming the same target keeps its original start time, so steady hovering counts down
        // instead of restarting each frame.
        if (pending != null && pending.Id == id) return;
        // An anchor that already owns a window arms nothing. Hovering its anchor keeps that window
        // hot without reopening it.
        if (wins.Exists(w => w.Anchor.Id == id)) { pending = null; return; }
        pending = new Pending
        {
            Id = id, Key = key, Parent = parent, Since = now,
            Delay = Mathf.Max(0f, delay), Anchor = anchor, Sides = sides,
        };
    }

    /// Silences an element anchor and drops its pending open.
    internal static void Hush(DeepTipAnchor a)
    {
        quiet = a;
        // The pending id matches Arm's "e" + instance id format for element anchors.
        if (pending != null && pending.Id == "e" + a.transform.GetInstanceID())
            pending = null;
    }

    internal static void Unhush(DeepTipAnchor a)
    {
        if (quiet == a) quiet = null;
    }

    // --- heading detection ----------------------------------------------

    /// True when the recent pointer drift, extended as a ray, crosses the
    /// window's box (grown by a small border).
    static bool Heading(Window w)
    {
        if (samples.Count < 2 || w.View.Root == null) return false;
        var (from, _) = samples[0];
        var (last, lastT) = samples[samples.Count - 1];
        // A last sample older than 0.08 s means the pointer has stopped, so no drift is reported
        // even if the buffer still holds an old movement.
        if (Time.unscaledTime - lastT > 0.08f) return false;   // holding still counts as away
        var move = last - from;
        if (move.magnitude < 3f) return false;   // under 3px: noise, not a reach
        var box = w.ScreenBox();
        // t0 starts at 0 so only the forward half of the ray counts; boxes behind the pointer
        // never hit.
        float t0 = 0f, t1 = float.MaxValue;
        const float Grow = 12f;
        // A slab test: each axis narrows the ray's parameter range [t0, t1] to where it lies
        // inside the grown box. The y axis is flipped into top-down screen space to match the box.
        return Axis(last.x, move.x, box.Left - Grow, box.Right + Grow, ref t0, ref t1)
            && Axis(Geo.ScreenH - last.y, -move.y,
                    box.Top - Grow, box.Bottom + Grow, ref t0, ref t1);
    }

    static bool Axis(float p, float v, float lo, float hi,
        ref float t0, ref float t1)
    {
        // A zero velocity on an axis never enters or leaves that slab, so the ray hits only if the
        // pointer already lies within it.
        if (Mathf.Abs(v) < 1e-6f) return p >= lo && p <= hi;
        float a = (lo - p) / v, b = (hi - p) / v;
        if (a > b) (a, b) = (b, a);
        t0 = Mathf.Max(t0, a);
        t1 = Mathf.Min(t1, b);
        return t0 <= t1;
    }

    /// The pointer is heading toward an unpinned window outside the
    /// given window's chain.
    static bool HeadingAway(Window parent)
    {
        return wins.Exists(w => !w.Pinned && !InChain(parent, w) && Heading(w));
    }

    static bool InChain(Window x, Window w)
    {
        for (; x != null; x = x.Parent) if (x == w) return true;
        return false;
    }

    // --- windows ---------------------------------------------------------

    /// The window holding Valheim's adopted tooltip, if any.
    internal static Window Adopted;
    /// True while the adopted tooltip is being hidden by us.
    internal static bool Detaching;
    /// True while DeepTip reads an input rather than consumes one.
    internal static bool Reading;

    /// A tooltip hover held back while the pointer heads toward the
    /// adopted window; see UpdateDeferred.
    internal static (UITooltip, GameObject, float)? Deferred;

    internal static bool ShouldDefer(UITooltip tip)
    {
        var w = Adopted;
        return w != null && IsOpen(w) && !w.Pinned && w.Source != tip && Heading(w);
    }

    /// Applies a deferred tooltip hover once the pointer has settled.
    static void UpdateDeferred(Vector2 p, float now, Window hoverWin)
    {
        var d = Deferred;
        if (!d.HasValue) return;
        var (tip, go, since) = d.Value;
        if (tip == null || !tip.isActiveAndEnabled) { Deferred = null; return; }
        // The pointer reached the adopted window's chain: nothing to apply.
        var cur = Adopted;
        if (cur != null && hoverWin != null && InChain(hoverWin, cur))
            { Deferred = null; return; }
        // Still heading toward the adopted window: keep waiting.
        if (cur != null && cur.Source != tip && IsOpen(cur) && !cur.Pinned
            && now - since < TendencyMax && Heading(cur))
            return;
        Deferred = null;
        if (Geo.Contains(tip.transform as RectTransform, p))
        {
            if (cur != null && IsOpen(cur) && !cur.Pinned) Close(cur);
            TooltipPatches.Bypass = true;
            try { tip.OnHoverStart(go); }
            finally { TooltipPatches.Bypass = false; }
        }
    }

    internal static Window Open(string key, Anchor anchor, Window parent,
        bool pinned, string[] sides = null)
    {
        Theme.Ensure();
        // A child whose parent closed while its open was pending is dropped rather than opened as
        // an orphan root.
        if (parent != null && !IsOpen(parent)) return null;   // its branch is gone
        var existing = wins.Find(w => w.Anchor.Id == anchor.Id);
        if (existing != null)
        {
            if (pinned) Pin(existing);
            return existing;
        }
        // Following a link back to a term already open up the chain flashes that ancestor instead
        // of opening a loop; the ancestor is returned.
        for (var a = parent; a != null; a = a.Parent)
            if (a.Key == key) { a.FlashUntil = Time.unscaledTime + HoldClose; return a; }

        // Unpinned siblings make way.
        foreach (var c in wins.Where(w => w.Parent == parent && !w.Pinned).ToList())
            Close(c);

        var win = new Window
        {
            Id = ++seq, Key = key, Parent = parent, Anchor = anchor,
            Sides = sides ?? (parent != null ? ChildSides : RootSides),
        };
        win.View = new GlossaryView(win);
        wins.Add(win);
        parent?.Children.Add(win);
        if (pinned) Pin(win);
        else win.View.SetPinned(false);
        Place(win);
        Api.RaiseOpened(key);
        return win;
    }

    // --- closing ----------------------------------------------------------

    internal static void Close(Window w)
    {
        if (!IsOpen(w)) return;
        // Children close first, depth-first, so each child is removed from a parent's list that is
        // still intact. The ToArray copy guards against that list changing mid-loop.
        foreach (var c in w.Children.ToArray()) Close(c);
        wins.Remove(w);
        w.Parent?.Children.Remove(w);
        if (lockWin == w) lockWin = null;
        // An adopted window's view is Valheim's own tooltip object. It is hidden through the game
        // rather than destroyed, and Detaching marks the hide as ours for the tooltip patches.
        if (w.Adopted)
        {
            // Hide the adopted tooltip together with the window.
            if (Adopted == w) Adopted = null;
            Detaching = true;
            try { UITooltip.HideTooltip(); }
            finally { Detaching = false; }
        }
        else if (w.View.Root != null) w.View.Destroy();
        if (w.Key.Length > 0) Api.RaiseClosed(w.Key);
    }

    internal static void CloseAll()
    {
        foreach (var w in wins.Where(w => w.Parent == null).ToList()) Close(w);
        pending = null;
    }

    // --- pinning ----------------------------------------------------------

    /// The whole chain from the window up pins together: a pinned child
    /// must keep its context.
    internal static void Pin(Window w)
    {
        // The walk stops at the first pinned ancestor, since everything above it is already
        // pinned.
        for (Window x = w; x != null && !x.Pinned; x = x.Parent)
        {
            if (x.Adopted) Detach(x);
            x.Pinned = true;
            x.LeaveSince = -1f;
            x.View.SetPinned(true);
            if (x.Key.Length > 0) Api.RaisePinned(x.Key);
        }
        // A pinned window needs no dwell countdown; its lock bar is cleared.
        if (lockWin != null && lockWin.Pinned) { lockWin.View.SetLock(0f); lockWin = null; }
    }

    internal static void Unpin(Window w)
    {
        w.Pinned = false;
        w.LeaveSince = -1f;
        w.View.SetPinned(false);
        // Unpinning cascades down, the reverse of Pin's upward walk. A pinned child never keeps an
        // unpinned parent.
        foreach (var c in w.Children) Unpin(c);
    }

    internal static void TogglePin(Window w)
    {
        if (!IsOpen(w)) return;
        if (w.Pinned) Unpin(w);
        else Pin(w);
    }

    // --- placement ----------------------------------------------------

    /// Places a window beside its parent's box (or its anchor's), trying
    /// its sides in order.
    static void Place(Window w)
    {
        var size = w.View.ScreenSize();
        var parentBox = w.Parent != null
            ? w.Parent.ScreenBox()
            : w.Anchor.Box();
        var r = Placement.Compute(size.x, size.y, parentBox, w.Sides,
            Screen.width, Screen.height, 8f);
        w.View.Place(r.X, r.Y, r.MaxW, r.MaxH);
        w.PlacedSize = w.View.ScreenSize();
        w.PlacedX = r.X;
        w.PlacedY = r.Y;
    }

    internal static void Adopt(UITooltip source, GameObject tooltip)
    {
        Theme.Ensure();
        if (Adopted != null)
        {
            // The same tooltip for the same source is already adopted; re-adopting it every hover
            // would rebuild the window.
            if (Adopted.View.Root == tooltip && Adopted.Source == source) return;
            DropAdopted();
        }
        // Unpinned root windows make way for the adopted tooltip.
        foreach (var w in wins.Where(w => w.Parent == null && !w.Pinned).ToList())
            Close(w);
        var win = new Window
        {
            Id = ++seq, Key = "",
            Anchor = new ElementAnchor((RectTransform)source.transform),
            Adopted = true, Source = source, Sides = TooltipSides,
        };
        win.View = new TooltipView(win, tooltip);
        win.View.SetPinned(false);
        wins.Add(win);
        Adopted = win;
        TooltipView.LinkTexts(tooltip);
        Place(win);
    }

    internal static void AdoptedTextChanged(GameObject tooltip)
    {
        // A new body closes the adopted window's unpinned children.
        if (Adopted != null && Adopted.View.Root == tooltip)
            foreach (var c in Adopted.Children.Where(c => !c.Pinned).ToList())
                Close(c);
        TooltipView.LinkTexts(tooltip);
    }

    internal static void DropAdopted()
    {
        var w = Adopted;
        if (w == null) return;
        Adopted = null;
        // Unlike Close, the adopted tooltip itself is not hidden here; only this add-on's record
        // of it is dropped.
        foreach (var c in w.Children.ToArray()) Close(c);
        wins.Remove(w);
        if (lockWin == w) lockWin = null;
    }

    /// Holds the adopted tooltip at its placed position, re-placing it
    /// when it has not been placed yet or its size changed.
    internal static void KeepAdoptedPlaced()
    {
        var w = Adopted;
        if (w == null || !IsOpen(w) || w.View.Root == null) return;
        var size = w.View.ScreenSize();
        // PlacedX being NaN marks a window that has never been placed. A size change over 2 px (4
        // squared) re-runs placement; smaller changes keep the position so the game cannot drift
        // it.
        if (float.IsNaN(w.PlacedX) || (size - w.PlacedSize).sqrMagnitude > 4f)
        {
            Place(w);
            return;
        }
        w.View.Place(w.PlacedX, w.PlacedY, 0f, 0f);
    }

    static void Detach(Window w)
    {
        // Turning into a pin: the window keeps a copy of the native
        // tooltip, and the native one is hidden.
        var original = w.View.Root;
        // The copy is parented beside the original so it keeps the same canvas and scaling. The
        // game keeps reusing the original, so a pin needs its own object.
        var copy = UnityEngine.Object.Instantiate(original, original.transform.parent);
        copy.name = "DeepTip pinned tooltip";
        copy.transform.position = original.transform.position;
        copy.SetActive(true);
        w.View = new TooltipView(w, copy);
        w.Adopted = false;
        w.Source = null;
        if (Adopted == w) Adopted = null;
        Detaching = true;
        try { UITooltip.HideTooltip(); }
        finally { Detaching = false; }
    }

    internal static void Click(Window w, Vector2 position)
    {
        if (!Active) return;
        // A link under the click opens a pinned window.
        var pass = w != null
            ? w.View.Texts
            : pages.Where(t => t != null && t.isActiveAndEnabled);
        foreach (var t in pass)
        {
            string k = Geo.LinkAt(t, position, out int i);
            if (k == null) continue;
            // A click in a window that has already closed opens a root window instead of failing.
            var parent = w != null && IsOpen(w) ? w : null;
            Open(k, new TermAnchor(parent, t, k, Geo.LinkBox(t, i)),
                 parent, pinned: true);
            pending = null;
            return;
        }
        // Elsewhere inside a window, a click pins it when configured.
        if (w != null && IsOpen(w) && !w.Pinned && Settings.ClickInsidePins.Value)
            Pin(w);
    }

    // --- lock countdown ------------------------------------------------

    static Window lockWin;
    static float lockSince;

    static void UpdateLock(Window hoverWin, float now)
    {
        float total = Settings.LockAfter.Value;
        var target = total > 0f && hoverWin != null && !hoverWin.Pinned
            ? hoverWin : null;
        // Any change of hovered window restarts the dwell from zero.
        if (target != lockWin)
        {
            lockWin?.View.SetLock(0f);
            lockWin = target;
            lockSince = now;
        }
        if (lockWin == null) return;
        // total is above zero whenever lockWin is set, so this never divides by zero. Example:
        // LockAfter 2 s, hovered 0.5 s, gives a 0.25 fill.
        float f = (now - lockSince) / total;
        if (f >= 1f)
        {
            var w = lockWin;
            w.View.SetLock(0f);
            lockWin = null;
            Pin(w);
            return;
        }
        lockWin.View.SetLock(f);
    }

    // --- keys ------------------------------------------------------------

    static float escHeldSince = -1f;
    static bool escHoldDone;
    static int escFrame = -1;
    static bool escConsumed;

    static void Keys(Vector2 p, float now, Window hoverWin, TMP_Text linkText,
        string linkKey, int linkIndex)
    {
        Reading = true;
        try
        {
            if (Down(Settings.OpenKey.Value)) OpenHere(p, hoverWin, linkText, linkKey, linkIndex);
            if (Down(Settings.CloseAllKey.Value) && wins.Count > 0)
            {
                CloseAll();
                // Marks this frame's Esc as handled, so an Escape() call later in the same frame
                // returns consumed instead of closing again.
                escFrame = Time.frameCount;
                escConsumed = true;
            }

            // Holding Esc closes all windows.
            if (!ZInput.GetKey(KeyCode.Escape, true))
            {
                escHeldSince = -1f;
                escHoldDone = false;
                return;
            }
            // The first held frame only records the start; a hold of HoldClose seconds then closes
            // everything once per press.
            if (escHeldSince < 0f) { escHeldSince = now; return; }
            if (!escHoldDone && now - escHeldSince >= HoldClose && wins.Count > 0)
            {
                escHoldDone = true;
                CloseAll();
            }
        }
        finally { Reading = false; }
    }

    static bool Down(BepInEx.Configuration.KeyboardShortcut shortcut)
    {
        if (shortcut.MainKey == KeyCode.None) return false;
        if (!ZInput.GetKeyDown(shortcut.MainKey, true)) return false;
        foreach (var mod in shortcut.Modifiers)
            if (!ZInput.GetKey(mod, true)) return false;
        return true;
    }

    /// An Esc press closes the topmost window, evaluated at most once per
    /// frame. Returns whether the press is consumed: only when a pinned
    /// window was open.
    internal static bool Escape()
    {
        int frame = Time.frameCount;
        // Escape can be asked several times in one frame; the cached answer prevents closing one
        // window per call.
        if (escFrame == frame) return escConsumed;
        escFrame = frame;
        escConsumed = false;
        if (!Active || wins.Count == 0) return false;
        bool hadPinned = wins.Exists(w => w.Pinned);
        Close(wins[wins.Count - 1]);
        // With only unpinned windows the press passes on to the game, so Esc still opens its menu.
        escConsumed = hadPinned;
        return escConsumed;
    }

    static void OpenHere(Vector2 p, Window hoverWin,
        TMP_Text linkText, string linkKey, int linkIndex)
    {
        // A glossary term wins, then the window itself (promote to a
        // pin), then Valheim's tooltip, adopted, then a hovered element.
        if (linkKey != null && linkText != null)
        {
            Open(linkKey, new TermAnchor(hoverWin, linkText, linkKey,
                Geo.LinkBox(linkText, linkIndex)), hoverWin, pinned: true);
            pending = null;
            return;
        }
        if (hoverWin != null)
        {
            Pin(hoverWin);
            return;
        }
        var current = UITooltip.m_current;
        var tooltip = UITooltip.m_tooltip;
        if (current != null && tooltip != null
            && Geo.Contains((RectTransform)current.transform, p))
        {
            // The game's tooltip may be inactive between hovers; it is shown before adoption so
            // placement measures a live object.
            if (!tooltip.activeSelf) tooltip.SetActive(true);
            Adopt(current, tooltip);
            if (Adopted != null) Pin(Adopted);
            return;
        }
        if (DeepTipAnchor.Hovered is { } a && a.isActiveAndEnabled && a.Key.Length > 0)
        {
            var rt = (RectTransform)a.transform;
            Open(a.Key, new ElementAnchor(rt), null, pinned: true,
                sides: a.Sides.Length > 0 ? Placement.ParseSides(a.Sides, RootSides) : null);
            pending = null;
        }
    }

    // --- live refresh -----------------------------------------------------

    internal static void RefreshAll()
    {
        foreach (var w in wins.ToArray())
            if (IsOpen(w) && w.View.Root != null)
                w.View.Refresh();
    }
}
