/*
 * Hosts on-screen game controls (virtual buttons, left and right joysticks, a single joystick and
 * a D-pad) on RootCanvas, inside a window that spans the whole virtual screen. Most public methods
 * store the requested setting and then pass it to the matching control, swallowing or logging any
 * exception so that one failing control does not stop the rest. Buttons are addressed by their
 * 1-based position among the canvas children, and SyncButtonIndices keeps each button's Tag equal
 * to that position. ClampAllElements pulls sizes, opacity and positions back into range after
 * display changes, button additions and reveals. When click blocking is on, a mouse interceptor
 * calls ShouldBlockAt to decide whether a screen point lies on a control.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using AccessibleGameControls.Controls;
using AccessibleGameControls.Services;


namespace AccessibleGameControls.Windows
{
    public partial class OverlayWindow : Window
    {
        /// <summary>
        /// Cached D-pad position; SetDPadPosition writes it, and GetDPadPosition refreshes it from
        /// the live control when that control exists.
        /// </summary>
        private double _dpadLeft;
        private double _dpadTop;
        /// <summary>
        /// These record the last values passed to ApplyDPadMaintainTurbo and ApplyDPadDwell.
        /// </summary>
        private bool _dpadMaintain;
        private bool _dpadTurbo;
        private bool _dpadDwell;
        /// <summary>
        /// Set once DPad.PositionChanged has been forwarded to _onDPadPositionChanged, so later
        /// hooks do not subscribe the bridge again.
        /// </summary>
        private bool _dpadBridgeWired;

        /// <summary>
        /// Win32 extended-style accessors used in OnSourceInitialized to add window style bits.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern int GetWindowLong(nint hWnd, int nIndex);
        [DllImport("user32.dll", SetLastError = true)]
        private static extern int SetWindowLong(nint hWnd, int nIndex, int dwNewLong);
        /// <summary>
        /// The cache is written first and the event is raised after the try/catch, so subscribers
        /// are notified even when DPad is null or rejects the position.
        /// </summary>
        public void SetDPadPosition(double left, double top)
        {
            _dpadLeft = left; _dpadTop = top;
            try { if (DPad != null) DPad.SetPosition(left, top); }
            catch (Exception ex) { Logger.Error(ex, LocalizationService.Get("Msg.Unhandled")); }
            _onDPadPositionChanged?.Invoke(this, EventArgs.Empty);
        }
        /// <summary>
        /// If DPad is null or GetPosition throws, the cached values from the last set or read are
        /// returned.
        /// </summary>
        public (double left, double top) GetDPadPosition()
        {
            try { if (DPad != null) { var p = DPad.GetPosition(); _dpadLeft = p.Item1; _dpadTop = p.Item2; } } catch { }
            return (_dpadLeft, _dpadTop);
        }

        /// <summary>
        /// Raised both by SetDPadPosition and, through the bridge below, by the control's own
        /// PositionChanged.
        /// </summary>
        private event EventHandler _onDPadPositionChanged;
        public void HookDPadPositionChanged(EventHandler handler)
        {
            _onDPadPositionChanged += handler;
            // If DPad is still null on the first hook, the bridge stays unwired and the next call
            // to this method tries again.
            if (!_dpadBridgeWired && DPad != null)
            {
                _dpadBridgeWired = true;
                // The forwarding lambda is never removed, so it lasts as long as the D-pad
                // control.
                DPad.PositionChanged += (_, __) => _onDPadPositionChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public void SetDPadSize(double size)
        {
            _dpadSize = size;
            try { if (DPad != null) DPad.OverlaySize = size; } catch { }
        }
        public void SetDPadOpacity(double opacity)
        {
            _dpadOpacity = opacity;
            try { if (DPad != null) DPad.OverlayOpacity = opacity; } catch { }
        }
        public void SetDPadDirectionsMode(string mode)
        {
            // A null mode falls back to "4".
            _dpadDirectionMode = mode ?? "4";
            try { if (DPad != null) DPad.SetDirectionsMode(_dpadDirectionMode); } catch { }
        }
        public void ApplyDPadMaintainTurbo(bool maintain, bool turboEnabled, double turboHz)
        {
            _dpadMaintain = maintain; _dpadTurbo = turboEnabled; _dpadTurboHz = turboHz;
            try { if (DPad != null) DPad.ApplyMaintainTurbo(maintain, turboEnabled, turboHz); } catch { }
        }
        public void ApplyDPadDwell(bool dwellMode, double dwellDelay)
        {
            // A delay of zero or less becomes 1.0, so -2 gives 1.0 while 0.5 is kept.
            _dpadDwell = dwellMode; _dpadDwellDelay = dwellDelay <= 0 ? 1.0 : dwellDelay;
            try { if (DPad != null) DPad.ApplyDwell(_dpadDwell, _dpadDwellDelay); } catch { }
        }
        public void ApplyDPadProfile(string profile)
        {
            // An empty or whitespace profile falls back to "Arrows".
            _dpadProfile = string.IsNullOrWhiteSpace(profile) ? "Arrows" : profile;
            try { if (DPad != null) DPad.ApplyProfile(_dpadProfile); } catch { }
        }
        public void SetDPadVisible(bool visible)
        {
            _dpadVisible = visible;
            // Collapsed rather than Hidden, so the D-pad takes no layout space and cannot be hit.
            try { if (DPad != null) DPad.Visibility = visible ? Visibility.Visible : Visibility.Collapsed; } catch { }
        }
        public void SetDPadLocked(bool locked)
        {
            _dpadLocked = locked;
            try { if (DPad != null) DPad.IsLocked = locked; } catch { }
            finally
            {
                // UpdateHitTesting is in finally, so it runs even when setting IsLocked throws.
                try { UpdateHitTesting(); } catch { }
            }
        }
        public void RefreshJoystickGlyphs()
        {
            // Joysticks that are null are skipped by the null-conditional call.
            foreach (var js in new[] { LeftJoystick, RightJoystick, SingleJoystick }) js?.UpdatePuckGlyph();
        }
        public void SetJoystickGlyphVisible(string target, bool visible)
        {
            // Only the left and right joysticks respond; the target must exactly match an English
            // or French label, and "Both" or "Les deux" sets both.
            if (TargetsLeft(target)) LeftJoystick.ShowGlyph = visible;
            if (TargetsRight(target)) RightJoystick.ShowGlyph = visible;
        }
        // Buttons added later (SetButtonCount) follow the last setting.
        private bool _showButtonNumbers = true;
        public void SetShowButtonNumbers(bool show)
        {
            _showButtonNumbers = show;
            // Existing buttons are updated here, and the field above covers buttons created later.
            try { foreach (var b in AllButtons()) b.ShowIndex = show; } catch { }
        }

        /// <summary>
        /// Read by ShouldBlockAt, so turning this off makes the callback return false at once.
        /// </summary>
        private bool _blockClicks = false;

        public void SetBlockClicksEnabled(bool enabled)
        {
            _blockClicks = enabled;
            if (enabled)
            {
                try
                {
                    // The overlay's handle is given to the interceptor before the hook is
                    // installed, and ShouldBlockAt is passed as the per-click predicate.
                    var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                    MouseInterceptor.SetOverlayHwnd(hwnd);
                    MouseInterceptor.Install(ShouldBlockAt);
                }
                catch (Exception ex) { Logger.Error(ex, LocalizationService.Get("Msg.Unhandled")); }
            }
            else
            {
                try { MouseInterceptor.Uninstall(); }
                catch (Exception ex) { Logger.Error(ex, LocalizationService.Get("Msg.Unhandled")); }
            }
        }

        public void SetAggressiveBlock(bool enabled)
        {
            try { MouseInterceptor.SetAggressive(enabled); }
            catch (Exception ex) { Logger.Error(ex, LocalizationService.Get("Msg.Unhandled")); }
        }

        /// <summary>
        /// Returns true only when the click-blocking flag is on, the window is visible and the
        /// screen point lands on a button, joystick or D-pad. A WPF hit test is tried first, then a
        /// scan of control rectangles with a 6-unit tolerance catches points the hit test misses.
        /// Any failure gives false, so the click passes through.
        /// </summary>
        private bool ShouldBlockAt(int screenX, int screenY)
        {
            if (!_blockClicks || !IsVisible) return false;

            var p = new Point(screenX, screenY);
            Point local;
            // Screen coordinates become window coordinates here; if the conversion throws, the
            // click is not blocked.
            try { local = PointFromScreen(p); }
            catch { return false; }

            // Points outside the window's own area are never blocked.
            if (local.X < 0 || local.Y < 0 || local.X > ActualWidth || local.Y > ActualHeight)
                return false;

            bool onInteractive = false;
            VisualTreeHelper.HitTest(this, null, result =>
            {
                // Walks up the visual parents of each hit. Casting to FrameworkElement means that
                // a parent which is not a FrameworkElement ends the walk.
                DependencyObject dep = result.VisualHit as FrameworkElement;
                while (dep != null)
                {
                    if (dep is VirtualButtonControl || dep is JoystickControl || dep is DPadControl)
                    {
                        onInteractive = true;
                        return HitTestResultBehavior.Stop;
                    }
                    dep = VisualTreeHelper.GetParent(dep) as FrameworkElement;
                }
                return HitTestResultBehavior.Continue;
            }, new PointHitTestParameters(local));

            // If the hit test found a control, the rectangle scan is skipped.
            if (onInteractive) return true;

            try
            {
                var root = Content as FrameworkElement;
                if (root == null) return false;

                // Iterative depth-first walk of the whole visual tree under the window content,
                // using an explicit stack rather than recursion.
                var stack = new System.Collections.Generic.Stack<DependencyObject>();
                stack.Push(root);
                while (stack.Count > 0)
                {
                    var d = stack.Pop();
                    int count = VisualTreeHelper.GetChildrenCount(d);
                    for (int i = 0; i < count; i++)
                    {
                        var child = VisualTreeHelper.GetChild(d, i);
                        // Every child is pushed, including matching controls, so controls nested
                        // inside others are checked too.
                        stack.Push(child);
                        if (child is FrameworkElement fe &&
                            (fe is VirtualButtonControl || fe is JoystickControl || fe is DPadControl) &&
                            fe.IsVisible && fe.ActualWidth > 0 && fe.ActualHeight > 0)
                        {

                            // The control's top-left corner is mapped into window coordinates, the
                            // same space as local.
                            var topLeftInWindow = fe.TransformToAncestor(this).Transform(new Point(0, 0));
                            var rect = new Rect(topLeftInWindow.X, topLeftInWindow.Y, fe.ActualWidth, fe.ActualHeight);
                            // Inflate grows each side by 6, so an 80x80 button at (100,100)
                            // becomes a 92x92 rectangle at (94,94), and a click at (97,180) counts
                            // as on it.
                            rect.Inflate(6, 6);
                            if (rect.Contains(local)) return true;
                        }
                    }
                }
            }
            catch (Exception ex) { Logger.Error(ex, LocalizationService.Get("Msg.Unhandled")); }

            return false;
        }

        /// <summary>
        /// When true, SetButtonCount does nothing and ApplyButtonVisibility ignores requests to
        /// hide.
        /// </summary>
        public bool FreezeVisibility { get; set; } = false;

        /// <summary>
        /// D-pad defaults, kept until the matching setters run.
        /// </summary>
        private double _dpadSize = 64;
        private double _dpadOpacity = 1.0;
        private bool _dpadVisible = true;
        private string _dpadDirectionMode = "4";
        private string _dpadProfile = "Arrows";
        private double _dpadTurboHz = 8.0;
        private double _dpadDwellDelay = 1.0;

        public OverlayWindow()
        {
            InitializeComponent();
            // XAML-declared buttons receive Tags 1..n and labels B1..Bn before any index-based
            // call.
            SyncButtonIndices();
            // Each display-settings change pulls every canvas element back inside the new screen
            // bounds.
            try { SystemEvents.DisplaySettingsChanged += (_, __) => { ClampAllElements(); }; }
            catch (Exception ex) { Logger.Error(ex, LocalizationService.Get("Msg.Unhandled")); }
            // The window spans the whole virtual screen, so canvas coordinate (0,0) is the virtual
            // screen's top-left corner and not the primary screen's.
            Left = SystemParameters.VirtualScreenLeft;
            Top = SystemParameters.VirtualScreenTop;
            Width = SystemParameters.VirtualScreenWidth;
            Height = SystemParameters.VirtualScreenHeight;
            try
            {
                // Every 100 ms the timer calls UpdateHitTesting, which sets
                // RootCanvas.IsHitTestVisible back to true.
                _hitTestTimer = new System.Windows.Threading.DispatcherTimer();
                _hitTestTimer.Interval = TimeSpan.FromMilliseconds(100);
                _hitTestTimer.Tick += (_, __) => UpdateHitTesting();
                _hitTestTimer.Start();
                UpdateHitTesting();
            }
            catch { }
        }

        /// <summary>
        /// Once the native handle exists, WS_EX_TOOLWINDOW keeps the overlay out of the taskbar and
        /// Alt+Tab, and WS_EX_NOACTIVATE stops clicks on it from taking focus away from the
        /// foreground window.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            var handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            var ex = GetWindowLong(handle, GWL_EXSTYLE);
            // OR-ing keeps the existing extended style bits and only adds the two flags.
            ex |= WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE;
            SetWindowLong(handle, GWL_EXSTYLE, ex);
        }

        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_TOOLWINDOW = 0x00000080;
        private const int WS_EX_NOACTIVATE = 0x08000000;

        private System.Windows.Threading.DispatcherTimer _hitTestTimer;
        private bool _dpadLocked = false;

        /// <summary>
        /// Enabling hides the left and right joysticks and shows the single one. Disabling only
        /// hides the single joystick and does not show left and right again, so callers must do
        /// that through ApplyJoystickVisibility.
        /// </summary>
        public void SetSingleJoystickMode(bool enabled)
        {
            try
            {


                if (enabled)
                {

                    LeftJoystick.Visibility = Visibility.Collapsed;
                    RightJoystick.Visibility = Visibility.Collapsed;
                    SingleJoystick.Visibility = Visibility.Visible;
                    SingleJoystick.IsSingleJoystickMode = true;
                }
                else
                {

                    SingleJoystick.Visibility = Visibility.Collapsed;
                    SingleJoystick.IsSingleJoystickMode = false;

                }
            }
            catch (Exception ex) { Logger.Error(ex, "SetSingleJoystickMode failed"); }
        }


        /// <summary>
        /// Writes the Canvas attached position directly, with no clamping until ClampAllElements
        /// runs.
        /// </summary>
        public void SetSingleJoystickPosition(double left, double top)
        {

            Canvas.SetLeft(SingleJoystick, left);
            Canvas.SetTop(SingleJoystick, top);
        }

        public void SetSingleJoystickSize(double size)
        {

            // Width and height are kept equal; a later ClampElement forces joystick sizes into
            // 120..480.
            SingleJoystick.Width = size;
            SingleJoystick.Height = size;
        }

        public void SetSingleJoystickOpacity(double opacity)
        {

            SingleJoystick.Opacity = opacity;
        }

        public void SetSingleJoystickLock(bool locked)
        {

            // Hit testing is refreshed after the lock state changes.
            SingleJoystick.IsLocked = locked;
            try { UpdateHitTesting(); } catch { }
        }


        /// <summary>
        /// An unset position reads back as NaN and is reported as (300, 250).
        /// </summary>
        public (double left, double top) GetSingleJoystickPosition()
        {

            double left = Canvas.GetLeft(SingleJoystick);
            double top = Canvas.GetTop(SingleJoystick);
            if (double.IsNaN(left)) left = 300;
            if (double.IsNaN(top)) top = 250;
            return (left, top);
        }

        /// <summary>
        /// Exact, case-sensitive match on the English or French labels only; NormalizeTarget below
        /// also accepts Spanish labels and any letter case.
        /// </summary>
        private static bool TargetsLeft(string target) =>
            target == "Left" || target == "Both" || target == "Joystick gauche" || target == "Les deux";
        private static bool TargetsRight(string target) =>
            target == "Right" || target == "Both" || target == "Joystick droit" || target == "Les deux";

        public void ApplyJoystickSize(string target, double size)
        {

            if (TargetsLeft(target)) { LeftJoystick.Width = size; LeftJoystick.Height = size; }
            if (TargetsRight(target)) { RightJoystick.Width = size; RightJoystick.Height = size; }
        }

        public void ApplyJoystickPuckShape(string target, string shape)
        {

            // The single joystick receives the shape whatever the target is; each control has its
            // own try, so one failure does not skip the others.
            if (TargetsLeft(target)) { try { LeftJoystick?.SetPuckShape(shape); } catch { } }
            if (TargetsRight(target)) { try { RightJoystick?.SetPuckShape(shape); } catch { } }

            try { SingleJoystick?.SetPuckShape(shape); } catch { }
        }

        public void ApplyJoystickPuckImage(string target, string fullPath)
        {

            // As with the shape, the single joystick always gets the puck image.
            if (TargetsLeft(target)) { try { LeftJoystick?.SetPuckBackgroundImage(fullPath); } catch { } }
            if (TargetsRight(target)) { try { RightJoystick?.SetPuckBackgroundImage(fullPath); } catch { } }

            try { SingleJoystick?.SetPuckBackgroundImage(fullPath); } catch { }
        }

        public void ApplyJoystickBaseImage(string target, string fullPath)
        {

            // The single joystick always gets the base image too.
            if (TargetsLeft(target)) { try { LeftJoystick?.SetBaseBackgroundImage(fullPath); } catch { } }
            if (TargetsRight(target)) { try { RightJoystick?.SetBaseBackgroundImage(fullPath); } catch { } }

            try { SingleJoystick?.SetBaseBackgroundImage(fullPath); } catch { }
        }

        public void ApplyJoystickOpacity(string target, double opacity)
        {

            // Opacity is not clamped here; ClampElement later raises anything below 0.2.
            if (TargetsLeft(target)) LeftJoystick.Opacity = opacity;
            if (TargetsRight(target)) RightJoystick.Opacity = opacity;
        }

        public void ApplyJoystickVisibility(string target, bool visible)
        {

            if (TargetsLeft(target)) LeftJoystick.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            if (TargetsRight(target)) RightJoystick.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }

        public void ApplyJoystickLock(string target, bool locked)
        {

            // Hit testing is refreshed once for each side whose lock changes.
            if (TargetsLeft(target))
            {
                LeftJoystick.IsLocked = locked;
                try { UpdateHitTesting(); } catch { }
            }
            if (TargetsRight(target))
            {
                RightJoystick.IsLocked = locked;
                try { UpdateHitTesting(); } catch { }
            }
        }



        /// <summary>
        /// Yields only direct children of RootCanvas that are buttons, in child order, and it runs
        /// lazily. That order is what every index-based lookup means by "index".
        /// </summary>
        public IEnumerable<VirtualButtonControl> AllButtons()
        {
            foreach (var child in RootCanvas.Children)
            {
                if (child is VirtualButtonControl btn) yield return btn;
            }
        }



        /// <summary>
        /// Each button's Tag becomes its 1-based position and its label B1, B2 and so on, so Tag
        /// lookups and position lookups agree.
        /// </summary>
        private void NormalizeButtonIndices()
        {
            int i = 0;
            foreach (var b in AllButtons())
            {

                i++;
                b.Tag = i;
                b.BtnIndex.Text = $"B{i}";

            }
        }


        public void SyncButtonIndices()
        {
            // Errors are swallowed, so a renumbering failure during construction or resizing does
            // not propagate.
            try { NormalizeButtonIndices(); } catch { }
        }



        /// <summary>
        /// An index below 1 is treated as 1. A button whose int Tag matches is tried first, and
        /// position in child order is the fallback; with Tags 1, 2, 3, index 3 returns the third
        /// child either way.
        /// </summary>
        private VirtualButtonControl ButtonByIndex(int index)
        {
            if (index < 1) index = 1;

            foreach (var b in AllButtons())
            {
                if (b.Tag is int t && t == index) return b;
            }

            int i = 0;
            foreach (var b in AllButtons())
            {

                i++;
                if (i == index) return b;
            }

            return null;
        }

        public void ApplyButtonSize(int index, double size)
        {
            // Sizes below 24 are raised to 24; a later ClampElement raises buttons further to 48.
            size = Math.Max(24, size);
            var b = ButtonByIndex(index);
            if (b != null) { b.Width = size; b.Height = size; }
        }

        public void ApplyButtonShape(int index, string shape)
        {
            var b = ButtonByIndex(index);
            if (b != null) { try { b.SetShape(shape); } catch { } }
        }

        public void ApplyButtonImage(int index, string fullPath)
        {
            var b = ButtonByIndex(index);
            if (b != null) { try { b.SetBackgroundImage(fullPath); } catch { } }
        }

        public void ApplyButtonOpacity(int index, double opacity)
        {
            var b = ButtonByIndex(index);
            // Opacity is clamped to 0.05..1.0 here, but ClampElement later lifts anything under
            // 0.2.
            if (b != null)
                b.Opacity = Math.Max(0.05, Math.Min(1.0, opacity));
        }

        public void ApplyButtonVisibility(int index, bool visible)
        {
            var b = ButtonByIndex(index);
            if (b != null) b.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }

        public void ApplyButtonLock(int index, bool locked)
        {
            var b = ButtonByIndex(index);
            if (b != null) b.IsLocked = locked;
            // Hit testing is refreshed even when no button matches the index.
            try { UpdateHitTesting(); } catch { }
        }

        /// <summary>
        /// Sorts by Tag (untagged buttons sort as 9999). If the first button after sorting has no
        /// int Tag, it re-sorts by Name instead. Tags follow child order (SyncButtonIndices), so
        /// this picks the same button as ButtonByIndex and the child-order loops.
        /// </summary>
        private VirtualButtonControl GetButtonByIndex(int index)
        {
            if (index < 1) index = 1;
            var list = new List<VirtualButtonControl>();
            foreach (var child in RootCanvas.Children)
            {
                if (child is VirtualButtonControl vb) list.Add(vb);
            }
            if (list.Count == 0) return null;

            list.Sort((a, b) => (a.Tag is int ta ? ta : 9999).CompareTo(b.Tag is int tb ? tb : 9999));
            if (!(list[0].Tag is int _))
            {
                list.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.Ordinal));
            }
            // An index beyond the number of buttons returns null.
            if (index <= list.Count) return list[index - 1];
            return null;
        }

        /// <summary>
        /// Keeps between 1 and 25 buttons. New buttons are appended and centered on the primary
        /// screen, everything is clamped, and surplus buttons are removed from the end of the child
        /// list. Tags are then renumbered.
        /// </summary>
        public void SetButtonCount(int count)
        {

            if (FreezeVisibility) return;
            if (count < 1) count = 1;
            if (count > 25) count = 25;

            int current = 0;
            foreach (var _ in AllButtons()) current++;

            if (current != count)
            {

                while (current < count)
                {

                    // New buttons start at 80x80 with opacity 0.6 and key "A", and they show their
                    // number according to the last SetShowButtonNumbers call.
                    var btn = new VirtualButtonControl
                    {
                        Width = 80,
                        Height = 80,
                        Opacity = 0.60,
                        VirtualKeyName = "A",
                        ShowIndex = _showButtonNumbers
                    };
                    // The button is not laid out yet, so its 80x80 size is used. On a 1920x1080
                    // primary screen at the virtual origin, this gives (920, 500).
                    var center = GetPrimaryCenteredPoint(btn);
                    Canvas.SetLeft(btn, center.X);
                    Canvas.SetTop(btn, center.Y);
                    if (btn.Content == null)
                    {
                        // The label uses the count before the increment, so the fourth new button
                        // on a one-button overlay reads B2, then B3 and B4 follow.
                        btn.Content = new TextBlock { Text = $"B{current + 1}", HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                    }

                    // Z-index 5000 draws the button above other canvas content.
                    Panel.SetZIndex(btn, 5000);
                    RootCanvas.Children.Add(btn);

                    btn.PingStrong();

                    current++;

                    // Renumbering after each add keeps Tags in step while the loop is still
                    // running.
                    NormalizeButtonIndices();

                }

                // Clamping runs before any removal, so it also runs when the count is only
                // shrinking.
                ClampAllElements();

                while (current > count)
                {
                    // Each pass removes the last button in child order, so shrinking from 5 to 3
                    // removes B5 and then B4.
                    for (int i = RootCanvas.Children.Count - 1; i >= 0; i--)
                    {
                        if (RootCanvas.Children[i] is VirtualButtonControl)
                        {
                            RootCanvas.Children.RemoveAt(i);
                            current--;
                            break;
                        }
                    }
                }

                // After a resize, Tags follow child order again, as every other index lookup does.
                SyncButtonIndices();

            }
        }

        public void ApplyButtonLeftMapping(int index, string map)
        {

            // Matches by child position after raising the index to at least 1. A null map is
            // stored as an empty string, and an index past the last button changes nothing.
            if (index < 1) index = 1;
            int i = 0;
            foreach (var b in AllButtons())
            {
                i++;
                if (i == index)
                {
                    try { b.LeftClickMapping = map ?? string.Empty; } catch { }
                    return;
                }
            }
        }

        public void ApplyButtonRightMapping(int index, string map)
        {

            // Same selection rules as the left-click mapping.
            if (index < 1) index = 1;
            int i = 0;
            foreach (var b in AllButtons())
            {
                i++;
                if (i == index)
                {
                    try { b.RightClickMapping = map ?? string.Empty; } catch { }
                    return;
                }
            }
        }

        public void ApplyButtonVisibility(bool visible)
        {

            // When FreezeVisibility is set, hiding is ignored but showing still works; showing
            // also clamps every element back on screen.
            if (FreezeVisibility && !visible) return;
            foreach (var b in AllButtons())
            {
                b.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            }

            if (visible) ClampAllElements();
        }

        public void EnsureButtonsAreVisible()
        {

            // Shows every button and raises it to the top, even when FreezeVisibility is set, and
            // then clamps all elements.
            foreach (var b in AllButtons())
            {

                var ui = (UIElement)b;
                ui.Visibility = Visibility.Visible;
                Panel.SetZIndex(ui, 5000);

            }

            ClampAllElements();

        }

        /// <summary>
        /// Selects the button by child order with no lower clamp, so index 0 or below matches
        /// nothing. Turning Maintain off releases the button, so no key is left latched or repeating.
        /// </summary>
        public void ApplyButtonFunction(int index, bool maintain, bool turbo, int hz)
        {

            int i = 0;
            foreach (var b in AllButtons())
            {

                i++;
                if (i == index)
                {
                    b.Maintain = maintain;
                    b.TurboEnabled = turbo;
                    b.TurboHz = hz;
                    if (!b.Maintain) b.ForceRelease();
                    return;
                }

            }

        }

        /// <summary>
        /// Releases the buttons and the D-pad but not the joysticks or the keyboard simulator,
        /// which ForceReleaseAll also covers. An exception from a button's ForceRelease is not
        /// caught here.
        /// </summary>
        public void ForceReleaseAllButtons()
        {

            foreach (var b in AllButtons())
            {

                b.ForceRelease();

            }
            try { DPad?.ForceRelease(); } catch { }

        }

        public void ApplyButtonDwell(int index, bool dwellMode, double dwellDelay)
        {

            // Matches by child position after raising the index to at least 1. A delay of zero or
            // less becomes 1.0, and switching dwell off releases the button.
            if (index < 1) index = 1;
            int i = 0;
            foreach (var b in AllButtons())
            {
                i++;
                if (i == index)
                {
                    b.DwellMode = dwellMode;
                    b.DwellDelay = dwellDelay <= 0 ? 1.0 : dwellDelay;
                    if (!dwellMode) b.ForceRelease();
                    return;
                }
            }
        }

        /// <summary>
        /// Returns the canvas top-left point that centers the element on the primary screen. The
        /// size comes from the laid-out size, then Width or Height, then 100. Because the canvas
        /// origin is the virtual screen corner, the primary screen's origin lies at
        /// -VirtualScreenLeft. With a 1920-wide monitor left of the primary (VirtualScreenLeft
        /// -1920) and a 100-wide element, x = 1920 + 910 = 2830.
        /// </summary>
        private Point GetPrimaryCenteredPoint(FrameworkElement fe)
        {

            double elW = (fe.ActualWidth > 0) ? fe.ActualWidth : (Double.IsNaN(fe.Width) ? 100 : fe.Width);
            double elH = (fe.ActualHeight > 0) ? fe.ActualHeight : (Double.IsNaN(fe.Height) ? 100 : fe.Height);

            double virtualOffsetX = -SystemParameters.VirtualScreenLeft;
            double virtualOffsetY = -SystemParameters.VirtualScreenTop;

            double desiredX = virtualOffsetX + (SystemParameters.PrimaryScreenWidth - elW) / 2.0;
            double desiredY = virtualOffsetY + (SystemParameters.PrimaryScreenHeight - elH) / 2.0;
            return new Point(desiredX, desiredY);
        }
        private void CenterElementOnPrimary(FrameworkElement fe)
        {

            var pt = GetPrimaryCenteredPoint(fe);
            Canvas.SetLeft(fe, pt.X);
            Canvas.SetTop(fe, pt.Y);
        }

        public void RecenterJoystick(string target)
        {

            if (TargetsLeft(target)) CenterElementOnPrimary(LeftJoystick);
            if (TargetsRight(target)) CenterElementOnPrimary(RightJoystick);
        }

        /// <summary>
        /// Uses the Tag-sorted lookup; a missing button does nothing.
        /// </summary>
        public void RecenterButton(int index)
        {

            var b = GetButtonByIndex(index);
            if (b != null)
            {
                CenterElementOnPrimary(b);
                return;
            }
        }

        /// <summary>
        /// Every FrameworkElement child is centered on the same point, so joysticks, the D-pad and
        /// buttons end up stacked.
        /// </summary>
        public void RecenterAll()
        {

            foreach (UIElement child in RootCanvas.Children)
            {

                if (child is FrameworkElement fe) CenterElementOnPrimary(fe);

            }

        }

        private DpiScale GetDpiScale()
        {

            // If the DPI query throws, a scale of 1.0 is assumed.
            try { return VisualTreeHelper.GetDpi(this); }
            catch { return new DpiScale(1.0, 1.0); }
        }

        /// <summary>
        /// Unions the bounds of all screens and converts them to DIPs using this window's DPI scale
        /// for every screen. For example, two 1920x1080 screens side by side at 150% give right =
        /// 3840 / 1.5 = 2560.
        /// </summary>
        private (double left, double top, double right, double bottom) GetVirtualBoundsDips()
        {

            // Infinities make the first screen set every bound.
            double minLeft = double.PositiveInfinity, minTop = double.PositiveInfinity;
            double maxRight = double.NegativeInfinity, maxBottom = double.NegativeInfinity;

            foreach (var screen in System.Windows.Forms.Screen.AllScreens)
            {

                var r = screen.Bounds;
                minLeft = Math.Min(minLeft, r.Left);
                minTop = Math.Min(minTop, r.Top);
                maxRight = Math.Max(maxRight, r.Right);
                maxBottom = Math.Max(maxBottom, r.Bottom);

            }

            var dpi = GetDpiScale();
            double dipsPerPhysicalX = 1.0 / dpi.DpiScaleX;
            double dipsPerPhysicalY = 1.0 / dpi.DpiScaleY;

            return (
                left: minLeft * dipsPerPhysicalX,
                top: minTop * dipsPerPhysicalY,
                right: maxRight * dipsPerPhysicalX,
                bottom: maxBottom * dipsPerPhysicalY
            );
        }

        /// <summary>
        /// Keeps buttons, and any other non-joystick control, between 48 and 320, and joysticks
        /// between 120 and 480. Opacity is held between 0.2 and 1.0. The element is kept 8 units
        /// inside the virtual bounds.
        /// </summary>
        private void ClampElement(FrameworkElement fe)
        {

            const double minBtn = 48, maxBtn = 320;
            const double minJoy = 120, maxJoy = 480;

            double minSize = (fe is JoystickControl) ? minJoy : minBtn;
            double maxSize = (fe is JoystickControl) ? maxJoy : maxBtn;

            // A Width or Height left unset (NaN) stays unset, since Min and Max return NaN; the
            // edges below then use the control's actual size.
            fe.Width = Math.Max(minSize, Math.Min(maxSize, fe.Width));
            fe.Height = Math.Max(minSize, Math.Min(maxSize, fe.Height));
            double width = double.IsNaN(fe.Width) ? fe.ActualWidth : fe.Width;
            double height = double.IsNaN(fe.Height) ? fe.ActualHeight : fe.Height;
            if (fe.Opacity < 0.2) fe.Opacity = 0.2;
            if (fe.Opacity > 1.0) fe.Opacity = 1.0;

            // The canvas starts at the virtual screen's corner, so the bounds are taken relative to it.
            var abs = GetVirtualBoundsDips();
            var bounds = (left: 0.0, top: 0.0, right: abs.right - abs.left, bottom: abs.bottom - abs.top);

            double left = Canvas.GetLeft(fe);
            double top = Canvas.GetTop(fe);

            if (double.IsNaN(left)) left = 0;
            if (double.IsNaN(top)) top = 0;

            double right = left + width;
            double bottom = top + height;

            double margin = 8.0;

            // The left edge is fixed first, and the right-edge rule may then move it back. A
            // 100-wide element at left 3000 inside a 2560-wide area has right 3100 > 2552, so left
            // becomes max(8, 2452) = 2452.
            if (left < bounds.left + margin) left = bounds.left + margin;

            // Math.Max means an element wider than the area stays pinned at the left margin
            // instead of going negative.
            if (right > bounds.right - margin) left = Math.Max(bounds.left + margin, bounds.right - margin - width);

            if (top < bounds.top + margin) top = bounds.top + margin;

            // Vertical rule, mirroring the horizontal one: the bottom edge wins unless the element
            // is taller than the area.
            if (bottom > bounds.bottom - margin) top = Math.Max(bounds.top + margin, bounds.bottom - margin - height);

            Canvas.SetLeft(fe, left);
            Canvas.SetTop(fe, top);
        }

        /// <summary>
        /// Clamps every canvas element, buttons and controls alike.
        /// </summary>
        public void ClampAllElements()
        {

            foreach (UIElement child in RootCanvas.Children)
            {

                if (child is FrameworkElement fe) ClampElement(fe);

            }

        }

        public void HighlightAllButtons()
        {

            foreach (var b in AllButtons())
            {

                // Raises each button to the top and plays its strong ping.
                Panel.SetZIndex(b, 5000);
                b.PingStrong();

            }

        }

        public void HighlightButton(int index)
        {

            // Selects by child position after raising the index to at least 1; an index past the
            // last button does nothing.
            if (index < 1) index = 1;
            int i = 0;

            foreach (var b in AllButtons())
            {
                i++;
                if (i == index)
                {
                    Panel.SetZIndex(b, 5000);
                    b.PingStrong();
                    return;
                }
            }
        }

        /// <summary>
        /// Clamps everything first, then pulses each visible element's opacity up to 1.0 and back
        /// three times. Each pulse is 260 ms up and 260 ms down, about 1.56 s in all.
        /// FillBehavior.Stop restores the element's own opacity at the end, and the buttons are
        /// pinged afterwards.
        /// </summary>
        public void HighlightAllOverlays()
        {
            try
            {

                try { ClampAllElements(); } catch { }

                foreach (UIElement child in RootCanvas.Children)
                {
                    if (child is FrameworkElement fe && fe.Visibility == Visibility.Visible)
                    {
                        try { Panel.SetZIndex(fe, 5000); } catch { }

                        var pulse = new System.Windows.Media.Animation.DoubleAnimation
                        {
                            From = fe.Opacity,
                            To = 1.0,
                            Duration = System.TimeSpan.FromMilliseconds(260),
                            AutoReverse = true,
                            RepeatBehavior = new System.Windows.Media.Animation.RepeatBehavior(3),
                            FillBehavior = System.Windows.Media.Animation.FillBehavior.Stop
                        };
                        fe.BeginAnimation(UIElement.OpacityProperty, pulse);
                    }
                }

                try { HighlightAllButtons(); } catch { }

            }
            catch (Exception ex)
            {
                Services.Logger.Error(ex, "HighlightAllOverlays failed");
            }
        }

        /// <summary>
        /// Trims the target and compares it case-insensitively against English, French and Spanish
        /// labels. A blank target gives an empty string, and any other value is returned unchanged,
        /// so it matches neither side.
        /// </summary>
        private static string NormalizeTarget(string target)
        {

            if (string.IsNullOrWhiteSpace(target)) return "";
            var t = target.Trim().ToLowerInvariant();

            if (t == "left") return "Left";
            if (t == "right") return "Right";
            if (t == "both") return "Both";

            if (t == "joystick gauche") return "Left";
            if (t == "joystick droit") return "Right";
            if (t == "les deux") return "Both";

            if (t == "joystick izquierdo") return "Left";
            if (t == "joystick derecho") return "Right";
            if (t == "ambos") return "Both";

            return target;
        }

        /// <summary>
        /// Converts key names with KeyNameToVK and copies deadzone, diagonals and sensitivity from
        /// the mapping. Only the left and right joysticks are affected, selected through
        /// NormalizeTarget.
        /// </summary>
        public void ApplyJoystickMapping(string target, JoystickMapping map)
        {

            void apply(JoystickControl js)
            {

                js.VK_Up = KeyNameToVK(map.Up);
                js.VK_Down = KeyNameToVK(map.Down);
                js.VK_Left = KeyNameToVK(map.Left);
                js.VK_Right = KeyNameToVK(map.Right);
                js.Deadzone = map.Deadzone;
                js.AllowDiagonals = map.AllowDiagonals;
                js.Sensitivity = map.Sensitivity;

            }

            // "Both" in any supported language calls apply for each side.
            if (NormalizeTarget(target) == "Left" || NormalizeTarget(target) == "Both") apply(LeftJoystick);
            if (NormalizeTarget(target) == "Right" || NormalizeTarget(target) == "Both") apply(RightJoystick);
        }

        /// <summary>
        /// Applies to all three joysticks whatever the target is, each in its own try so one
        /// failure does not skip the others.
        /// </summary>
        public void ApplyJoystickDeadzoneSensitivity(double deadzone, double sensitivity)
        {

            void apply(JoystickControl js)
            {

                if (js == null) return;
                js.Deadzone = deadzone;
                js.Sensitivity = sensitivity;

            }

            try { apply(LeftJoystick); } catch { }
            try { apply(RightJoystick); } catch { }
            try { apply(SingleJoystick); } catch { }

        }

        /// <summary>
        /// Releases buttons, the D-pad, each joystick and the keyboard simulator. The steps are in
        /// separate try blocks, so a failure in one is logged and the later releases still run.
        /// </summary>
        public void ForceReleaseAll()
        {
            try
            {

                foreach (var b in AllButtons()) b.ForceRelease();
                DPad?.ForceRelease();

            }
            catch (Exception ex) { Logger.Error(ex, LocalizationService.Get("Msg.Unhandled")); }
            try { LeftJoystick?.ForceRelease(); } catch (Exception ex) { Logger.Error(ex, LocalizationService.Get("Msg.Unhandled")); }
            try { RightJoystick?.ForceRelease(); } catch (Exception ex) { Logger.Error(ex, LocalizationService.Get("Msg.Unhandled")); }
            try { SingleJoystick?.ForceRelease(); } catch (Exception ex) { Logger.Error(ex, LocalizationService.Get("Msg.Unhandled")); }
            try { Services.KeyboardSimulator.ReleaseAll(); } catch (Exception ex) { Logger.Error(ex, LocalizationService.Get("Msg.Unhandled")); }
        }

        /// <summary>
        /// Maps names to Windows virtual-key codes: arrow keys 0x25..0x28, Space, Enter, Tab and
        /// Esc. A single letter or digit maps to its uppercase character code, so "q" becomes 'Q' =
        /// 0x51. Numpad names map to the arrow keys. Blank or unknown names fall back to Space
        /// (0x20).
        /// </summary>
        private ushort KeyNameToVK(string name)
        {

            if (string.IsNullOrWhiteSpace(name)) return 0x20;
            var n = name.Trim().ToUpperInvariant();

            switch (n)
            {

                case "UP":
                case "NUMPAD8":
                    return 0x26;
                case "DOWN":
                case "NUMPAD2":
                    return 0x28;
                case "LEFT":
                case "NUMPAD4":
                    return 0x25;
                case "RIGHT":
                case "NUMPAD6":
                    return 0x27;
                case "SPACE":
                    return 0x20;
                case "ENTER":
                    return 0x0D;
                case "TAB":
                    return 0x09;
                case "ESC":
                    return 0x1B;
                default:
                    if (n.Length == 1)
                    {

                        char c = n[0];
                        if (c >= 'A' && c <= 'Z') return (ushort)c;
                        if (c >= '0' && c <= '9') return (ushort)c;

                    }
                    return 0x20;

            }
        }

        /// <summary>
        /// Only ensures RootCanvas accepts hit testing; it runs on the 100 ms timer and after every
        /// lock change.
        /// </summary>
        private void UpdateHitTesting()
        {
            try
            {
                if (RootCanvas == null) return;
                RootCanvas.IsHitTestVisible = true;
            }
            catch { }
        }

        /// <summary>
        /// Takes raw virtual-key codes with no name conversion, unlike
        /// ApplySingleJoystickRightKeysByName.
        /// </summary>
        public void SetSingleJoystickRightKeys(ushort up, ushort down, ushort left, ushort right)
        {

            SingleJoystick.VK_Right_Up = up;
            SingleJoystick.VK_Right_Down = down;
            SingleJoystick.VK_Right_Left = left;
            SingleJoystick.VK_Right_Right = right;
        }

        public void ApplySingleJoystickLeftKeys(string up, string down, string left, string right)
        {

            SingleJoystick.VK_Up = KeyNameToVK(up);
            SingleJoystick.VK_Down = KeyNameToVK(down);
            SingleJoystick.VK_Left = KeyNameToVK(left);
            SingleJoystick.VK_Right = KeyNameToVK(right);
        }

        public void ApplySingleJoystickRightKeysByName(string up, string down, string left, string right)
        {

            SingleJoystick.VK_Right_Up = KeyNameToVK(up);
            SingleJoystick.VK_Right_Down = KeyNameToVK(down);
            SingleJoystick.VK_Right_Left = KeyNameToVK(left);
            SingleJoystick.VK_Right_Right = KeyNameToVK(right);
        }

        /// <summary>
        /// Left and right follow the target. The single joystick is updated only while visible,
        /// whatever the target. Zones are drawn only when the mode is being enabled.
        /// </summary>
        public void SetJoystickZoneMode(string target, bool enabled, int zoneCount, bool dwell, double dwellDelay, bool lockMode)
        {

            try
            {

                if (TargetsLeft(target))
                {

                    LeftJoystick.SetZoneMode(enabled, zoneCount, dwell, dwellDelay, lockMode);

                }
                if (TargetsRight(target))
                {

                    RightJoystick.SetZoneMode(enabled, zoneCount, dwell, dwellDelay, lockMode);

                }

                // A hidden single joystick keeps its previous zone settings.
                if (SingleJoystick.Visibility == Visibility.Visible)
                {

                    SingleJoystick.SetZoneMode(enabled, zoneCount, dwell, dwellDelay, lockMode);
                }

                if (enabled)
                {

                    if (TargetsLeft(target)) LeftJoystick.DrawZones();
                    if (TargetsRight(target)) RightJoystick.DrawZones();

                    if (SingleJoystick.Visibility == Visibility.Visible)
                    {

                        SingleJoystick.DrawZones();
                    }
                }

            }
            catch (Exception ex) { Logger.Error(ex, "SetJoystickZoneMode failed"); }
        }

        /// <summary>
        /// Same target rules as zone mode: the single joystick changes only while visible.
        /// </summary>
        public void SetJoystickPuckDwell(string target, bool enabled, double delay)
        {

            try
            {

                if (TargetsLeft(target)) LeftJoystick.SetPuckDwell(enabled, delay);
                if (TargetsRight(target)) RightJoystick.SetPuckDwell(enabled, delay);

                if (SingleJoystick.Visibility == Visibility.Visible)
                {

                    SingleJoystick.SetPuckDwell(enabled, delay);
                }

            }
            catch (Exception ex) { Logger.Error(ex, "SetJoystickPuckDwell failed"); }
        }

        /// <summary>
        /// Same target rules again; any exception is logged and stops the remaining updates.
        /// </summary>
        public void SetJoystickPuckClickGrab(string target, bool enabled)
        {

            try
            {

                if (TargetsLeft(target)) LeftJoystick.SetPuckClickGrab(enabled);
                if (TargetsRight(target)) RightJoystick.SetPuckClickGrab(enabled);

                if (SingleJoystick.Visibility == Visibility.Visible)
                {

                    SingleJoystick.SetPuckClickGrab(enabled);
                }

            }
            catch (Exception ex) { Logger.Error(ex, "SetJoystickPuckClickGrab failed"); }
        }
    }
}
