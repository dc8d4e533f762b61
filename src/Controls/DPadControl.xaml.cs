/*
 * Draws a square directional pad of four main and four diagonal virtual buttons on a canvas, with
 * arms, a core and quarter-disc wedges behind them, all sized from one OverlaySize value. The
 * constructor registers drag delegates built on IsLocked, GetPosition, SetPosition and
 * PositionChanged, then locks every button and turns on invisible hit zones. Setting OverlaySize
 * recomputes every child's size and Canvas position, and Loaded re-runs it from Root.Width. Key
 * profiles set the main buttons' key names, and the diagonals get "A+B" combos built from them.
 * Dwell, maintain and turbo settings are pushed to all eight buttons, and the directions mode
 * shows or hides the diagonal parts.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using AccessibleGameControls.Services;

namespace AccessibleGameControls.Controls;

public partial class DPadControl : UserControl
{
    public DPadControl()
    {
        // Attach runs before InitializeComponent and only stores delegates here. Exceptions from
        // PositionChanged subscribers are logged and swallowed so a failing handler cannot break
        // the drag.
        AccessibleGameControls.Helpers.OverlayDragHelper.Attach(this,
            () => IsLocked,
            () => { var pos = GetPosition(); return new System.Windows.Point(pos.left, pos.top); },
            pt => SetPosition(pt.X, pt.Y),
            () => { try { PositionChanged?.Invoke(this, EventArgs.Empty); } catch (Exception ex) { Logger.Error(ex, LocalizationService.Get("Msg.Unhandled")); } });
        // The Btn* fields used below are only assigned by InitializeComponent, so every button
        // access must come after this call.
        InitializeComponent();
        // Loaded re-applies the layout once the template's Root width is in place.
        Loaded += DPadControl_Loaded;
        // Lock only the main cross buttons (up/down/left/right)
        try
        {
            // Each group sits in its own try so that a failure in one group still lets the later
            // groups run.
            BtnUp.IsLocked = BtnDown.IsLocked = BtnLeft.IsLocked = BtnRight.IsLocked = true;
        }
        catch (Exception ex) { Logger.Error(ex, LocalizationService.Get("Msg.Unhandled")); }
        // Lock diagonals as well
        try
        {
            BtnUpLeft.IsLocked = BtnUpRight.IsLocked = BtnDownLeft.IsLocked = BtnDownRight.IsLocked = true;
        }
        catch (Exception ex) { Logger.Error(ex, LocalizationService.Get("Msg.Unhandled")); }
        // Enable invisible hit zones for custom overlay buttons (Dpad enfants)
        try
        {
            BtnUp.SetInvisibleHitZone(true);
            BtnDown.SetInvisibleHitZone(true);
            BtnLeft.SetInvisibleHitZone(true);
            BtnRight.SetInvisibleHitZone(true);
            BtnUpLeft.SetInvisibleHitZone(true);
            BtnUpRight.SetInvisibleHitZone(true);
            BtnDownLeft.SetInvisibleHitZone(true);
            BtnDownRight.SetInvisibleHitZone(true);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, LocalizationService.Get("Msg.Unhandled"));
        }
    }

    /// <summary>DPad is locked to prevent moving/editing</summary>
    public bool IsLocked { get; set; }

    public event EventHandler? PositionChanged;
    /// <summary>
    /// The getter reads only Root.Width, since the setter always keeps Root square. Example with
    /// 200: center 100, btnW 60, pad 15, so BtnUp sits at (70, 15), BtnDown at top 125 and BtnRight
    /// at left 125.
    /// </summary>
    public double OverlaySize
    {
        get => Root.Width;
        set
        {
            Root.Width = Root.Height = value;
            double s = value;
            double center = s / 2.0; // best practice: OverlaySize/2 pour le centre
            double btnW = s * 0.30;
            double pad = s * 0.075;
            BtnUp.Width = BtnUp.Height = btnW;
            BtnDown.Width = BtnDown.Height = btnW;
            BtnLeft.Width = BtnLeft.Height = btnW;
            BtnRight.Width = BtnRight.Height = btnW;
            Canvas.SetLeft(BtnUp, center - (btnW / 2.0));
            Canvas.SetTop(BtnUp, pad);
            Canvas.SetLeft(BtnDown, center - (btnW / 2.0));
            Canvas.SetTop(BtnDown, s - pad - btnW);
            Canvas.SetLeft(BtnLeft, pad);
            Canvas.SetTop(BtnLeft, center - (btnW / 2.0));
            Canvas.SetLeft(BtnRight, s - pad - btnW);
            Canvas.SetTop(BtnRight, center - (btnW / 2.0));

            // Diagonals size and positions (slightly smaller than the main buttons)
            double diagW = btnW * 0.75;
            // With 200, diagW is 45, so BtnUpRight sits at left 140, top 15, inside the same 15
            // padding as the main buttons.
            BtnUpLeft.Width = BtnUpLeft.Height = diagW;
            BtnUpRight.Width = BtnUpRight.Height = diagW;
            BtnDownLeft.Width = BtnDownLeft.Height = diagW;
            BtnDownRight.Width = BtnDownRight.Height = diagW;
            // Positions: at the corners inside the pad
            Canvas.SetLeft(BtnUpLeft, pad);
            Canvas.SetTop(BtnUpLeft, pad);
            Canvas.SetLeft(BtnUpRight, s - pad - diagW);
            Canvas.SetTop(BtnUpRight, pad);
            Canvas.SetLeft(BtnDownLeft, pad);
            Canvas.SetTop(BtnDownLeft, s - pad - diagW);
            Canvas.SetLeft(BtnDownRight, s - pad - diagW);
            Canvas.SetTop(BtnDownRight, s - pad - diagW);

            // Visual arms (rectangles) - width/height relative to OverlaySize
            double armW = s * 0.28; // épaisseur
            double armLen = s * 0.12; // rayon des coins, relatif à la taille
            // With 200, armW is 56 and the corner radius 24, so ArmH spans the full width at top
            // 72 and ArmV spans the full height at left 72.
            ArmH.Width = s; ArmH.Height = armW; Canvas.SetLeft(ArmH, 0); Canvas.SetTop(ArmH, center - armW / 2.0); ArmH.RadiusX = armLen; ArmH.RadiusY = armLen;
            ArmV.Width = armW; ArmV.Height = s; Canvas.SetLeft(ArmV, center - armW / 2.0); Canvas.SetTop(ArmV, 0); ArmV.RadiusX = armLen; ArmV.RadiusY = armLen;

            // Core center
            Core.Width = armW; Core.Height = armW; Canvas.SetLeft(Core, center - armW / 2.0); Canvas.SetTop(Core, center - armW / 2.0);
            Core.RadiusX = armLen; Core.RadiusY = armLen;

            // The wedges reuse armW and pad from this same pass, so they stay matched to the arms
            // and the diagonal buttons.
            UpdateWedges(s, center, armW, pad);
        }
    }

    /// <summary>Background overlay opacity (0.0–1.0). Used by per-element opacity.</summary>
    public double OverlayOpacity
    {
        // The opacity sits on Root, so it fades the arms, wedges and buttons together.
        get => Root.Opacity;
        set => Root.Opacity = value;
    }

    /// <summary>
    /// The combos are copied strings, so the diagonals only follow a change to a main key when this
    /// runs again. A null main key falls back to the arrow name, and with WASD BtnUpLeft becomes
    /// "W+A".
    /// </summary>
    private void UpdateDiagonalCombos()
    {
        try
        {
            BtnUpLeft.VirtualKeyName = (BtnUp.VirtualKeyName ?? "Up") + "+" + (BtnLeft.VirtualKeyName ?? "Left");
            BtnUpRight.VirtualKeyName = (BtnUp.VirtualKeyName ?? "Up") + "+" + (BtnRight.VirtualKeyName ?? "Right");
            BtnDownLeft.VirtualKeyName = (BtnDown.VirtualKeyName ?? "Down") + "+" + (BtnLeft.VirtualKeyName ?? "Left");
            BtnDownRight.VirtualKeyName = (BtnDown.VirtualKeyName ?? "Down") + "+" + (BtnRight.VirtualKeyName ?? "Right");
        }
        catch (Exception ex)
        {
            Logger.Error(ex, LocalizationService.Get("Msg.Unhandled"));
        }
    }

    /// <summary>
    /// Names match case-insensitively, and "Arrows" also has a French label. An unknown name leaves
    /// the main keys as they are but still rebuilds the diagonal combos.
    /// </summary>
    public void ApplyProfile(string profile)
    {
        if (string.Equals(profile, "ZQSD", StringComparison.OrdinalIgnoreCase))
        {
            BtnUp.VirtualKeyName = "Z"; BtnDown.VirtualKeyName = "S"; BtnLeft.VirtualKeyName = "Q"; BtnRight.VirtualKeyName = "D";
        }
        else if (string.Equals(profile, "WASD", StringComparison.OrdinalIgnoreCase))
        {
            BtnUp.VirtualKeyName = "W"; BtnDown.VirtualKeyName = "S"; BtnLeft.VirtualKeyName = "A"; BtnRight.VirtualKeyName = "D";
        }
        else if (string.Equals(profile, "Arrows", StringComparison.OrdinalIgnoreCase) || string.Equals(profile, "Flèches directionnelles", StringComparison.OrdinalIgnoreCase))
        {
            BtnUp.VirtualKeyName = "Up"; BtnDown.VirtualKeyName = "Down"; BtnLeft.VirtualKeyName = "Left"; BtnRight.VirtualKeyName = "Right";
        }

        // Update the combos of diagonal buttons according to current keys
        try { UpdateDiagonalCombos(); } catch (Exception ex) { Logger.Error(ex, LocalizationService.Get("Msg.Unhandled")); }
    }

    /// <summary>
    /// A delay of zero or less becomes 1.0, so 0 or -2 give 1.0, while 0.5 is kept. Each button has
    /// its own try, so one failure does not stop the rest.
    /// </summary>
    public void ApplyDwell(bool dwellMode, double dwellDelay)
    {
        double d = dwellDelay <= 0 ? 1.0 : dwellDelay;
        foreach (var b in new[] { BtnUp, BtnDown, BtnLeft, BtnRight, BtnUpLeft, BtnUpRight, BtnDownLeft, BtnDownRight })
        {
            try { if (b == null) continue; b.DwellMode = dwellMode; b.DwellDelay = d; } catch (Exception ex) { Logger.Error(ex, LocalizationService.Get("Msg.Unhandled")); }
        }
    }

    /// <summary>
    /// A fresh array is built on every access, always in the same order: four main buttons, then
    /// four diagonals.
    /// </summary>
    private VirtualButtonControl[] DirectionButtons => new[] { BtnUp, BtnDown, BtnLeft, BtnRight, BtnUpLeft, BtnUpRight, BtnDownLeft, BtnDownRight };

    /// <summary>Maintain, turbo and rate for the eight buttons; turning Maintain off releases a latched direction.</summary>
    public void ApplyMaintainTurbo(bool maintain, bool turboEnabled, double turboHz)
    {
        foreach (var b in DirectionButtons)
        {
            // The cast truncates the rate, so 7.9 Hz becomes 7.
            b.Maintain = maintain; b.TurboEnabled = turboEnabled; b.TurboHz = (int)turboHz;
            if (!maintain) b.ForceRelease();
        }
    }

    /// <summary>Releases whatever the eight buttons hold.</summary>
    public void ForceRelease()
    {
        foreach (var b in DirectionButtons) b.ForceRelease();
    }

    // Show/hide the diagonal buttons according to the mode: "8" -> Visible, "4" -> Collapsed
    public void SetDirectionsMode(string mode)
    {
        // Any mode containing "8", such as "8 directions", shows the diagonals. A null mode
        // collapses them, and "4" or any other text without an 8 does too.
        var vis = string.Equals(mode, "8", StringComparison.OrdinalIgnoreCase) || (mode != null && mode.Contains("8")) ? Visibility.Visible : Visibility.Collapsed;
        BtnUpLeft.Visibility = vis;
        BtnUpRight.Visibility = vis;
        BtnDownLeft.Visibility = vis;
        BtnDownRight.Visibility = vis;
        WedgeUL.Visibility = vis;
        WedgeUR.Visibility = vis;
        WedgeDL.Visibility = vis;
        WedgeDR.Visibility = vis;
        try
        {
            // The back circle follows the same visibility as the diagonal buttons and wedges.
            BackCircle.Visibility = vis;
            // Update the combos of the diagonal heads according to new visibility (optional but consistent)
            try { UpdateDiagonalCombos(); } catch (Exception ex) { Logger.Error(ex, LocalizationService.Get("Msg.Unhandled")); }
        }
        catch (Exception ex) { Logger.Error(ex, LocalizationService.Get("Msg.Unhandled")); }
    }

    /// <summary>
    /// Records the mouse position relative to the parent and the control's Canvas position,
    /// treating an unset coordinate (NaN) as 0. It then raises the z-index above sibling overlays
    /// and captures the mouse, so moves keep arriving even when the pointer leaves the control.
    /// </summary>
    private void StartControlDrag(object s, MouseButtonEventArgs e)
    {
        if (IsLocked) return;
        _draggingControl = true;
        _dragStartMouse = e.GetPosition(Parent as UIElement ?? (IInputElement)this);
        _dragStartSelf = new System.Windows.Point(Canvas.GetLeft(this), Canvas.GetTop(this));
        if (double.IsNaN(_dragStartSelf.X)) _dragStartSelf.X = 0;
        if (double.IsNaN(_dragStartSelf.Y)) _dragStartSelf.Y = 0;
        Panel.SetZIndex(this, 1000);
        CaptureMouse();
    }

    /// <summary>
    /// Drops the capture, puts the z-index back to 100 and raises PositionChanged once, when the
    /// control is dropped.
    /// </summary>
    private void StopControlDrag(object s, MouseButtonEventArgs e)
    {
        if (!_draggingControl) return;
        _draggingControl = false;
        ReleaseMouseCapture();
        Panel.SetZIndex(this, 100);
        PositionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The new position is the start position plus the mouse offset, with no clamping. Example: a
    /// start of (50, 40) and a mouse move of (10, -5) give (60, 35).
    /// </summary>
    private void OnMoveControl(object s, MouseEventArgs e)
    {
        if (!_draggingControl) return;
        if (Parent is not UIElement parent) return;
        Vector delta = e.GetPosition(parent) - _dragStartMouse;
        double newLeft = _dragStartSelf.X + delta.X;
        double newTop = _dragStartSelf.Y + delta.Y;
        Canvas.SetLeft(this, newLeft);
        Canvas.SetTop(this, newTop);
    }

    /// <summary>
    /// Canvas.Left and Canvas.Top are NaN when never set, so an unplaced control reports (0, 0).
    /// </summary>
    public (double left, double top) GetPosition()
    {
        double left = Canvas.GetLeft(this);
        double top = Canvas.GetTop(this);
        if (double.IsNaN(left)) left = 0;
        if (double.IsNaN(top)) top = 0;
        return (left, top);
    }

    public void SetPosition(double left, double top)
    {
        Canvas.SetLeft(this, left);
        Canvas.SetTop(this, top);
    }

    /// <summary>
    /// These three fields are shared by the start, move and stop handlers, and they are only
    /// meaningful while _draggingControl is true.
    /// </summary>
    private bool _draggingControl;
    private System.Windows.Point _dragStartMouse;
    private System.Windows.Point _dragStartSelf;

    // --- Wedges (quarter discs) to fill the diagonal spaces ---
    private Point PointOnCircle(double cx, double cy, double r, double deg)
    {
        // The sine term is subtracted because screen y grows downward, so angles run
        // counterclockwise and 90° points straight up. Example: r = 10 at 90° gives (cx, cy - 10).
        double rad = deg * Math.PI / 180.0;
        return new Point(cx + r * Math.Cos(rad), cy - r * Math.Sin(rad));
    }

    /// <summary>
    /// Builds a ring slice. It runs along the outer arc counterclockwise from a0 to a1, goes
    /// straight in to the inner radius, and returns clockwise along the inner arc; closing the
    /// figure adds the last edge. IsLargeArc matters only for spans over 180°, and every wedge here
    /// spans 90°.
    /// </summary>
    private Geometry BuildSector(double cx, double cy, double rInner, double rOuter, double a0, double a1)
    {
        Point p0 = PointOnCircle(cx, cy, rOuter, a0);
        Point p1 = PointOnCircle(cx, cy, rOuter, a1);
        Point p2 = PointOnCircle(cx, cy, rInner, a1);
        Point p3 = PointOnCircle(cx, cy, rInner, a0);
        bool isLarge = Math.Abs(a1 - a0) > 180.0;

        PathFigure fig = new PathFigure { StartPoint = p0, IsClosed = true, IsFilled = true };
        fig.Segments.Add(new ArcSegment { Point = p1, Size = new System.Windows.Size(rOuter, rOuter), RotationAngle = 0, IsLargeArc = isLarge, SweepDirection = SweepDirection.Counterclockwise });
        fig.Segments.Add(new LineSegment { Point = p2 });
        fig.Segments.Add(new ArcSegment { Point = p3, Size = new System.Windows.Size(rInner, rInner), RotationAngle = 0, IsLargeArc = isLarge, SweepDirection = SweepDirection.Clockwise });

        PathGeometry geo = new PathGeometry();
        geo.Figures.Add(fig);
        return geo;
    }

    private void UpdateWedges(double s, double center, double armW, double pad)
    {
        // An inner radius of 0.52 × armW is just over the arm's half thickness, so the wedge
        // starts slightly outside the core square's half side. The outer radius stops at the pad
        // margin, so with 200 the radii are about 29.1 and 85.
        double rInner = armW * 0.52;
        double rOuter = (s * 0.5) - pad; // jusqu'à la bordure intérieure des diagonales
        // Up-left: 90..180 ; Up-right: 0..90 ; Down-left: 180..270 (=180..-180) ; Down-right: -90..0 (=270..360)
        WedgeUL.Data = BuildSector(center, center, rInner, rOuter, 90, 180);
        WedgeUR.Data = BuildSector(center, center, rInner, rOuter, 0, 90);
        WedgeDL.Data = BuildSector(center, center, rInner, rOuter, 180, 270);
        // -90..0 is the same quarter as 270..360, the lower-right one, because angles grow
        // counterclockwise.
        WedgeDR.Data = BuildSector(center, center, rInner, rOuter, -90, 0);
    }

    private void DPadControl_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            // Assigning the current width back to itself runs the setter, which recomputes every
            // child from that width.
            OverlaySize = Root.Width; // re-apply the layout from the current canvas size
        }
        catch (Exception ex)
        {
            Logger.Error(ex, LocalizationService.Get("Msg.Unhandled"));
        }
    }
}
