/*
 * Attached properties turn on eased mouse-wheel scrolling for a ScrollViewer, for the ScrollViewer
 * inside a DataGrid, or for the first ScrollViewer found inside another element once it has
 * loaded. Enabling hooks wheel, scroll, mouse-down, key and unload events on the scroller and
 * registers a ScrollState for it in _allStates. Each wheel notch moves that state's target offset,
 * adds the state to _activeStates and subscribes a single shared CompositionTarget.Rendering
 * handler. On every frame that handler moves each active scroller part of the way toward its
 * target, drops states that have arrived or unloaded, and unsubscribes once none are left.
 * Scrollbar presses, navigation keys, unloading and detaching stop a scroller's motion by
 * resetting its target to the current offset.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Diagnostics;
using System.Collections.Generic;
using System.Windows.Input;

namespace SpeedMonitor.Helpers;

public static class SmoothScrollHelper
{
    /// <summary>
    /// Setting this to true on a ScrollViewer, DataGrid or other FrameworkElement attaches the
    /// wheel handling, and false detaches it. The default is false.
    /// </summary>
    public static readonly DependencyProperty IsSmoothScrollEnabledProperty =
        DependencyProperty.RegisterAttached("IsSmoothScrollEnabled", typeof(bool), typeof(SmoothScrollHelper),
            new PropertyMetadata(false, OnIsSmoothScrollEnabledChanged));

    /// <summary>
    /// Pixels the target moves per standard wheel notch (delta 120). With the default of 150, one
    /// notch moves the target by 150 pixels.
    /// </summary>
    public static readonly DependencyProperty ScrollStepProperty =
        DependencyProperty.RegisterAttached("ScrollStep", typeof(double), typeof(SmoothScrollHelper),
            new PropertyMetadata(150.0));

    public static readonly DependencyProperty ScrollDurationProperty =
        DependencyProperty.RegisterAttached("ScrollDuration", typeof(int), typeof(SmoothScrollHelper),
            new PropertyMetadata(200));

    /// <summary>
    /// Rate of the exponential easing applied each frame; a higher value closes the gap to the
    /// target faster. The frame handler replaces values at or below 0.1 with 14.
    /// </summary>
    public static readonly DependencyProperty DecayConstantProperty =
        DependencyProperty.RegisterAttached("DecayConstant", typeof(double), typeof(SmoothScrollHelper),
            new PropertyMetadata(14.0));

    /// <summary>
    /// Per-scroller record of the target offset on each axis and whether that axis is still moving.
    /// The flags decide whether a new notch builds on the pending target or on the live offset.
    /// </summary>
    private sealed class ScrollState
    {
        public ScrollViewer Scroller { get; }
        public double TargetVerticalOffset;
        public double TargetHorizontalOffset;
        public bool IsVerticalActive;
        public bool IsHorizontalActive;

        /// <summary>
        /// Targets start at the current offsets, so a new state points at where the scroller
        /// already is.
        /// </summary>
        public ScrollState(ScrollViewer scroller)
        {
            Scroller = scroller;
            TargetVerticalOffset = scroller.VerticalOffset;
            TargetHorizontalOffset = scroller.HorizontalOffset;
        }
    }

    /// <summary>
    /// Every scroller with smooth scrolling attached, mapped to its state. An entry is removed on
    /// detach or unload, and HandleWheel recreates it on the next wheel event if it is missing.
    /// </summary>
    private static readonly Dictionary<ScrollViewer, ScrollState> _allStates = new();
    /// <summary>
    /// States with at least one axis in motion. The rendering handler walks only these, and a
    /// HashSet holds each scroller once however many notches arrive.
    /// </summary>
    private static readonly HashSet<ScrollState> _activeStates = new();
    /// <summary>
    /// Stopwatch tick of the previous frame, used to measure the real time that passes between
    /// Rendering callbacks.
    /// </summary>
    private static long _lastFrameTimestamp;
    /// <summary>
    /// Keeps the static Rendering handler from being subscribed more than once.
    /// </summary>
    private static bool _isRenderingSubscribed;

    public static bool GetIsSmoothScrollEnabled(DependencyObject obj) => (bool)obj.GetValue(IsSmoothScrollEnabledProperty);
    public static void SetIsSmoothScrollEnabled(DependencyObject obj, bool value) => obj.SetValue(IsSmoothScrollEnabledProperty, value);

    public static double GetScrollStep(DependencyObject obj) => (double)obj.GetValue(ScrollStepProperty);
    public static void SetScrollStep(DependencyObject obj, double value) => obj.SetValue(ScrollStepProperty, value);

    public static int GetScrollDuration(DependencyObject obj) => (int)obj.GetValue(ScrollDurationProperty);
    public static void SetScrollDuration(DependencyObject obj, int value) => obj.SetValue(ScrollDurationProperty, value);

    public static double GetDecayConstant(DependencyObject obj) => (double)obj.GetValue(DecayConstantProperty);
    public static void SetDecayConstant(DependencyObject obj, double value) => obj.SetValue(DecayConstantProperty, value);

    /// <summary>
    /// Chooses by element type: a ScrollViewer is handled directly, a DataGrid through the
    /// ScrollViewer in its template, and anything else after it loads.
    /// </summary>
    private static void OnIsSmoothScrollEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is ScrollViewer sv)
        {
            if ((bool)e.NewValue)
                AttachToScrollViewer(sv);
            else
                DetachFromScrollViewer(sv);
        }
        else if (d is DataGrid dg)
        {
            if ((bool)e.NewValue)
            {
                AttachToDataGrid(dg);
            }
            else if (FindVisualChild<ScrollViewer>(dg) is { } inner)
            {
                // Disabling on a DataGrid detaches the first ScrollViewer among its visual
                // descendants, if the template has already built one.
                DetachFromScrollViewer(inner);
            }
        }
        else if (d is FrameworkElement fe)
        {
            // Other elements get their inner ScrollViewer only after loading, when the template
            // has built the visual tree; the property is read again then since it may have been
            // turned off meanwhile. An element already loaded is applied at once.
            fe.Loaded -= Element_Loaded;
            fe.Loaded += Element_Loaded;
            if (fe.IsLoaded) Element_Loaded(fe, new RoutedEventArgs());
        }
    }

    /// <summary>
    /// Searches the element's visual tree depth-first for the first ScrollViewer and attaches or
    /// detaches it according to the element's current property value. Nothing happens if no
    /// ScrollViewer exists yet.
    /// </summary>
    private static void Element_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && FindVisualChild<ScrollViewer>(fe) is { } container)
        {
            if ((bool)fe.GetValue(IsSmoothScrollEnabledProperty))
                AttachToScrollViewer(container);
            else
                DetachFromScrollViewer(container);
        }
    }

    /// <summary>
    /// Switches the grid to pixel-based scrolling so that the offsets animated here are in pixels.
    /// With item-based scrolling, offsets count rows, and a step of 150 would skip 150 rows.
    /// Deferred scrolling is turned off so the content follows every offset change.
    /// </summary>
    private static void AttachToDataGrid(DataGrid dg)
    {
        VirtualizingPanel.SetScrollUnit(dg, ScrollUnit.Pixel);
        VirtualizingPanel.SetIsVirtualizing(dg, true);
        VirtualizingPanel.SetVirtualizationMode(dg, VirtualizationMode.Recycling);
        ScrollViewer.SetIsDeferredScrollingEnabled(dg, false);

        // The inner ScrollViewer exists only after the template is applied, so a grid that is not
        // yet loaded waits for Loaded and checks the property again at that point.
        if (dg.IsLoaded)
        {
            if (FindVisualChild<ScrollViewer>(dg) is { } sv)
                AttachToScrollViewer(sv);
        }
        else
        {
            dg.Loaded += (s, e) =>
            {
                if (FindVisualChild<ScrollViewer>(dg) is { } sv && GetIsSmoothScrollEnabled(dg))
                    AttachToScrollViewer(sv);
            };
        }
    }

    private static void AttachToScrollViewer(ScrollViewer sv)
    {
        // Scrollers inside text boxes and combo-box drop-downs keep their built-in wheel
        // behaviour.
        if (sv.Name == "PART_ContentHost" ||
            sv.Name == "DropDownScrollViewer" ||
            sv.TemplatedParent is System.Windows.Controls.Primitives.TextBoxBase ||
            sv.TemplatedParent is ComboBox)
        {
            return;
        }

        // Each handler is removed before it is added, so repeated attaches leave exactly one
        // subscription.
        sv.PreviewMouseWheel -= ScrollViewer_PreviewMouseWheel;
        sv.PreviewMouseWheel += ScrollViewer_PreviewMouseWheel;
        
        // The bubbling MouseWheel route is a second entry point. HandleWheel marks the event
        // handled, so only the first route to reach an unhandled event acts on it.
        sv.RemoveHandler(UIElement.MouseWheelEvent, new MouseWheelEventHandler(ScrollViewer_MouseWheel));
        sv.AddHandler(UIElement.MouseWheelEvent, new MouseWheelEventHandler(ScrollViewer_MouseWheel), true);
        
        sv.ScrollChanged -= ScrollViewer_ScrollChanged;
        sv.ScrollChanged += ScrollViewer_ScrollChanged;

        sv.PreviewMouseDown -= ScrollViewer_PreviewMouseDown;
        sv.PreviewMouseDown += ScrollViewer_PreviewMouseDown;

        sv.PreviewKeyDown -= ScrollViewer_PreviewKeyDown;
        sv.PreviewKeyDown += ScrollViewer_PreviewKeyDown;

        sv.Unloaded -= ScrollViewer_Unloaded;
        sv.Unloaded += ScrollViewer_Unloaded;
        
        // An existing state is kept, so attaching again does not throw away a pending target.
        if (!_allStates.ContainsKey(sv))
        {
            _allStates[sv] = new ScrollState(sv);
        }
    }

    /// <summary>
    /// Undoes AttachToScrollViewer, stopping any motion before the state is dropped.
    /// </summary>
    private static void DetachFromScrollViewer(ScrollViewer sv)
    {
        sv.PreviewMouseWheel -= ScrollViewer_PreviewMouseWheel;
        sv.RemoveHandler(UIElement.MouseWheelEvent, new MouseWheelEventHandler(ScrollViewer_MouseWheel));
        sv.ScrollChanged -= ScrollViewer_ScrollChanged;
        sv.PreviewMouseDown -= ScrollViewer_PreviewMouseDown;
        sv.PreviewKeyDown -= ScrollViewer_PreviewKeyDown;
        sv.Unloaded -= ScrollViewer_Unloaded;
        CancelAnimations(sv);
        _allStates.Remove(sv);
    }

    /// <summary>
    /// An unloaded scroller keeps its handlers, so it scrolls smoothly again when it is loaded
    /// back (a tab switch); only its animation and state are dropped.
    /// </summary>
    private static void ScrollViewer_Unloaded(object sender, RoutedEventArgs e)
    {
        if (sender is ScrollViewer sv)
        {
            CancelAnimations(sv);
            _allStates.Remove(sv);
        }
    }

    private static void ScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (sender is ScrollViewer sv && !e.Handled)
        {
             HandleWheel(sv, e);
        }
    }

    private static void ScrollViewer_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (sender is ScrollViewer sv && !e.Handled)
        {
             HandleWheel(sv, e);
        }
    }

    /// <summary>
    /// Turns one wheel event into a new target offset. The movement itself happens frame by frame
    /// in OnCompositionTargetRendering.
    /// </summary>
    private static void HandleWheel(ScrollViewer sv, MouseWheelEventArgs e)
    {
        if (sv.Name == "DropDownScrollViewer" ||
            sv.Name == "PART_ContentHost" ||
            sv.TemplatedParent is System.Windows.Controls.Primitives.TextBoxBase ||
            sv.TemplatedParent is ComboBox)
        {
            return;
        }

        // Shift asks for horizontal scrolling. The checks below fall back to the other axis when
        // the requested one cannot move, and ignore the wheel when neither axis can move; for
        // example, a view with ScrollableHeight 0 and ScrollableWidth 300 scrolls sideways on a
        // plain wheel.
        bool scrollHorizontally = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;

        bool hasVertical = sv.ScrollableHeight > 0;
        bool hasHorizontal = sv.ScrollableWidth > 0;

        if (!scrollHorizontally)
        {
            if (!hasVertical && hasHorizontal) scrollHorizontally = true;
            else if (!hasVertical) return;
        }
        else if (scrollHorizontally)
        {
            if (!hasHorizontal && hasVertical) scrollHorizontally = false;
            else if (!hasHorizontal) return;
        }

        // A nested scroller that can still move in this direction owns the event.
        if (FindScrollableDescendant(sv, e.OriginalSource as DependencyObject, !scrollHorizontally, e.Delta) != null)
        {
            return;
        }

        // Marking the event handled keeps the scroller's built-in wheel scrolling, and the second
        // route, from also moving it.
        e.Handled = true;

        ScrollState state;
        // A state can be missing after an unload removed it; in that case it is rebuilt from the
        // current offsets.
        if (!_allStates.TryGetValue(sv, out state))
        {
            state = new ScrollState(sv);
            _allStates[sv] = state;
        }

        double step = GetScrollStep(sv);
        // A standard notch of 120 gives a factor of 1. Deltas of magnitude 1 to 99 are boosted by
        // 1.5, so a delta of 60 gives 0.5 × 1.5 = 0.75, which is 112.5 pixels at step 150.
        double deltaFactor = e.Delta / 120.0;
        if (Math.Abs(e.Delta) < 100 && Math.Abs(e.Delta) > 0)
        {
            deltaFactor *= 1.5;
        }

        double scrollAmount = deltaFactor * step;

        if (!scrollHorizontally)
        {
            // While the axis is still moving, notches add onto the pending target, so quick turns
            // accumulate: two downward notches from offset 0 target 300 even if the view has only
            // reached 40. The result is clamped to the scrollable range.
            double baseOffset = state.IsVerticalActive ? state.TargetVerticalOffset : sv.VerticalOffset;
            double target = baseOffset - scrollAmount;
            state.TargetVerticalOffset = Math.Clamp(target, 0, sv.ScrollableHeight);
            state.IsVerticalActive = true;
        }
        else
        {
            double baseOffset = state.IsHorizontalActive ? state.TargetHorizontalOffset : sv.HorizontalOffset;
            double target = baseOffset - scrollAmount;
            state.TargetHorizontalOffset = Math.Clamp(target, 0, sv.ScrollableWidth);
            state.IsHorizontalActive = true;
        }

        _activeStates.Add(state);
        EnsureRenderingSubscribed();
    }

    /// <summary>
    /// The frame clock is reset on subscribing, so that the first frame does not count the idle
    /// time since the last animation as elapsed time.
    /// </summary>
    private static void EnsureRenderingSubscribed()
    {
        if (!_isRenderingSubscribed)
        {
            _lastFrameTimestamp = Stopwatch.GetTimestamp();
            CompositionTarget.Rendering += OnCompositionTargetRendering;
            _isRenderingSubscribed = true;
        }
    }

    // --- Physics Engine (Frame-based) ---
    
    private static void OnCompositionTargetRendering(object? sender, EventArgs e)
    {
        long now = Stopwatch.GetTimestamp();
        // Elapsed seconds since the last frame. A non-positive or tiny interval falls back to
        // 0.016, and gaps over 0.05 are capped, so that a stalled frame cannot make the view leap
        // most of the way at once.
        double dt = (double)(now - _lastFrameTimestamp) / Stopwatch.Frequency;
        _lastFrameTimestamp = now;

        if (dt <= 0.0001) dt = 0.016;
        else if (dt > 0.05) dt = 0.05;

        List<ScrollState>? removeList = null;

        foreach (var state in _activeStates)
        {
            ScrollViewer sv = state.Scroller;
            
            // Unloaded scrollers stop animating. Their states are collected and removed only after
            // the loop, because the set cannot change while it is being enumerated.
            if (!sv.IsLoaded)
            {
                removeList ??= new List<ScrollState>();
                removeList.Add(state);
                continue;
            }

            bool isAnimating = false;

            double stiffness = GetDecayConstant(sv);
            if (stiffness <= 0.1) stiffness = 14.0;

            // Fraction of the remaining gap to cover this frame. It is based on elapsed time, so
            // the easing looks the same at any frame rate. With k 14 and dt 0.016, t ≈ 0.2, so a
            // 300-pixel gap closes by about 60 pixels.
            double t = 1.0 - Math.Exp(-stiffness * dt);

            if (state.IsVerticalActive)
            {
                double currentY = sv.VerticalOffset;
                
                // Clamp the target to the latest available scroll height.
                // Virtualization constantly updates ExtentHeight. Without clamping,
                // the animation would aim past the true maximum once it is known,
                // making the list snap to the very bottom at the end of the scroll.
                double maxScrollY = sv.ScrollableHeight;
                double clampedTargetY = Math.Clamp(state.TargetVerticalOffset, 0, maxScrollY);
                state.TargetVerticalOffset = clampedTargetY; 
                
                double diffY = clampedTargetY - currentY;
                
                // Within half a pixel, or when there is nothing to scroll, the axis snaps to the
                // target and stops.
                if (Math.Abs(diffY) < 0.5 || maxScrollY <= 0) 
                {
                    if (Math.Abs(currentY - clampedTargetY) > 0.001 && maxScrollY > 0) 
                        sv.ScrollToVerticalOffset(clampedTargetY);
                        
                    state.IsVerticalActive = false;
                }
                else
                {
                    double moveY = diffY * t;
                    // Each step moves at least half a pixel, or the whole remaining gap if that is
                    // smaller, so the exponential tail cannot crawl on forever: a 1.2-pixel gap
                    // with t 0.2 gives 0.24, which is raised to 0.5.
                    if (Math.Abs(moveY) < 0.5) moveY = Math.Sign(diffY) * Math.Min(0.5, Math.Abs(diffY));
                    
                    double newY = currentY + moveY;
                    sv.ScrollToVerticalOffset(newY);
                    isAnimating = true;
                }
            }

            if (state.IsHorizontalActive)
            {
                double currentX = sv.HorizontalOffset;
                
                // Clamp the horizontal target as well
                double maxScrollX = sv.ScrollableWidth;
                double clampedTargetX = Math.Clamp(state.TargetHorizontalOffset, 0, maxScrollX);
                state.TargetHorizontalOffset = clampedTargetX;
    
                double diffX = clampedTargetX - currentX;
    
                // Same stop and snap rule as the vertical axis.
                if (Math.Abs(diffX) < 0.5 || maxScrollX <= 0)
                {
                    if (Math.Abs(currentX - clampedTargetX) > 0.001 && maxScrollX > 0) 
                        sv.ScrollToHorizontalOffset(clampedTargetX);

                    state.IsHorizontalActive = false;
                }
                else
                {
                    double moveX = diffX * t;
                    if (Math.Abs(moveX) < 0.5) moveX = Math.Sign(diffX) * Math.Min(0.5, Math.Abs(diffX));

                    double newX = currentX + moveX;
                    sv.ScrollToHorizontalOffset(newX);
                    isAnimating = true;
                }
            }

            // A state stays active while either axis moved during this frame.
            if (!isAnimating)
            {
                removeList ??= new List<ScrollState>();
                removeList.Add(state);
            }
        }

        if (removeList != null)
        {
            foreach (var state in removeList)
            {
                _activeStates.Remove(state);
            }

            // Once no scroller is moving, the per-frame callback is unsubscribed, so idle windows
            // get no Rendering work.
            if (_activeStates.Count == 0 && _isRenderingSubscribed)
            {
                CompositionTarget.Rendering -= OnCompositionTargetRendering;
                _isRenderingSubscribed = false;
            }
        }
    }

    /// <summary>
    /// Keeps an idle target in step with scrolling done by other means, such as the scrollbar, keys
    /// or code, so the next notch starts from the real position. While an axis is animating, its
    /// own offset changes are ignored so they do not overwrite the target.
    /// </summary>
    private static void ScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        if (sender is ScrollViewer sv && _allStates.TryGetValue(sv, out var state))
        {
            if (state.IsVerticalActive || state.IsHorizontalActive) return;

            if (Math.Abs(e.VerticalChange) > 0.001)
                state.TargetVerticalOffset = sv.VerticalOffset;
            
            if (Math.Abs(e.HorizontalChange) > 0.001)
                state.TargetHorizontalOffset = sv.HorizontalOffset;
        }
    }

    /// <summary>
    /// A press anywhere on a scrollbar or thumb stops the animation, so it does not fight the click
    /// or drag.
    /// </summary>
    private static void ScrollViewer_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not ScrollViewer sv) return;
        
        DependencyObject? source = e.OriginalSource as DependencyObject;
        if (source != null)
        {
            var isScrollBar = FindVisualParent<System.Windows.Controls.Primitives.ScrollBar>(source) != null;
            var isThumb = FindVisualParent<System.Windows.Controls.Primitives.Thumb>(source) != null;

            if (isScrollBar || isThumb)
            {
                CancelAnimations(sv);
            }
        }
    }

    /// <summary>
    /// These keys scroll the viewer by themselves. Cancelling first stops the animation from
    /// pulling the view back toward its old target.
    /// </summary>
    private static void ScrollViewer_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not ScrollViewer sv) return;

        switch (e.Key)
        {
            case Key.PageUp:
            case Key.PageDown:
            case Key.End:
            case Key.Home:
            case Key.Up:
            case Key.Down:
            case Key.Left:
            case Key.Right:
                CancelAnimations(sv);
                break;
        }
    }

    /// <summary>
    /// Freezes the scroller where it is: the targets become the current offsets, both axes stop,
    /// and the Rendering handler is unsubscribed if this was the last moving scroller. A scroller
    /// without a state is ignored.
    /// </summary>
    private static void CancelAnimations(ScrollViewer sv)
    {
        if (_allStates.TryGetValue(sv, out var state))
        {
            state.TargetVerticalOffset = sv.VerticalOffset;
            state.TargetHorizontalOffset = sv.HorizontalOffset;
            state.IsVerticalActive = false;
            state.IsHorizontalActive = false;
            
            _activeStates.Remove(state);
            if (_activeStates.Count == 0 && _isRenderingSubscribed)
            {
                CompositionTarget.Rendering -= OnCompositionTargetRendering;
                _isRenderingSubscribed = false;
            }
        }
    }

    /// <summary>
    /// Walks from the event source up toward parent, not including parent, and returns the first
    /// nested ScrollViewer that can still move in the wheel's direction. A negative delta needs
    /// room toward the end and a positive delta needs room toward the start, each with a half-pixel
    /// margin.
    /// </summary>
    private static ScrollViewer? FindScrollableDescendant(ScrollViewer parent, DependencyObject? source, bool vertical, double delta)
    {
        if (source == null) return null;
        
        DependencyObject? current = source;
        
        // Loop up from the source until we hit the parent (exclusive)
        // This ensures we only look at children, not other siblings or the parent itself
        while (current != null && current != parent)
        {
            if (current is ScrollViewer sv)
            {
                 if (sv != parent && sv.Name != "PART_ContentHost" && !(sv.TemplatedParent is System.Windows.Controls.Primitives.TextBoxBase))
                 {
                     if (vertical && sv.ScrollableHeight > 0)
                     {
                         if (delta < 0 && sv.VerticalOffset < sv.ScrollableHeight - 0.5) return sv;
                         if (delta > 0 && sv.VerticalOffset > 0.5) return sv;
                     }
                     else if (!vertical && sv.ScrollableWidth > 0)
                     {
                         if (delta < 0 && sv.HorizontalOffset < sv.ScrollableWidth - 0.5) return sv;
                         if (delta > 0 && sv.HorizontalOffset > 0.5) return sv;
                     }
                 }
            }

            // Visuals move up the visual tree, and content elements such as text runs move up
            // through their logical parent. The walk stops, returning null, at anything else.
            if (current is Visual || current is System.Windows.Media.Media3D.Visual3D)
            {
                current = VisualTreeHelper.GetParent(current);
            }
            else if (current is FrameworkContentElement fce)
            {
                current = fce.Parent;
            }
            else
            {
                break;
            }
        }
        
        return null;
    }

    /// <summary>
    /// Depth-first search in child order that returns the first match; the parent itself is never
    /// tested.
    /// </summary>
    private static T? FindVisualChild<T>(DependencyObject? parent) where T : DependencyObject
    {
        if (parent == null) return null;
        if (!(parent is Visual || parent is System.Windows.Media.Media3D.Visual3D)) return null;
        
        int childrenCount = VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < childrenCount; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T result) return result;
            var descendant = FindVisualChild<T>(child);
            if (descendant != null) return descendant;
        }
        return null;
    }

    /// <summary>
    /// Climbs by the same visual-or-logical route as FindScrollableDescendant, and the starting
    /// element itself can match.
    /// </summary>
    private static T? FindVisualParent<T>(DependencyObject child) where T : DependencyObject
    {
        while (child != null)
        {
            if (child is T result) return result;

            if (child is Visual || child is System.Windows.Media.Media3D.Visual3D)
            {
                child = VisualTreeHelper.GetParent(child);
            }
            else if (child is FrameworkContentElement fce)
            {
                child = fce.Parent;
            }
            else
            {
                break;
            }
        }
        return null;
    }
}
