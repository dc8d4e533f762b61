/*
 * A WPF on-screen joystick that turns pointer input into simulated key presses or a virtual stick
 * position through OutputRouter. In stick mode the puck is dragged with the left button, or
 * grabbed by a click or by hovering. ProcessStickInput maps the puck's offset from the base centre
 * to a normalized vector and sends it out. In zone mode the puck is hidden, and pie sectors around
 * a centre button press fixed directions, optionally after a dwell delay. LayoutBase sets _center
 * and _maxRadius, which drive drawing, hit tests and scaling, so it runs on load and on every
 * resize. While the overlay is unlocked, the right button or OverlayDragHelper moves the control
 * on its parent canvas, and PositionChanged reports the new place.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.IO;
using AccessibleGameControls.Services;
using AccessibleGameControls.Helpers;

namespace AccessibleGameControls.Controls
{
    public partial class JoystickControl : System.Windows.Controls.UserControl
    {
        #region Propriétés personnalisées
        /// <summary>
        /// Dependency property with a default of true, so it can be bound or styled from XAML.
        /// </summary>
        public static readonly DependencyProperty ShowGlyphProperty =
            DependencyProperty.Register(
                nameof(ShowGlyph),
                typeof(bool),
                typeof(JoystickControl),
                new PropertyMetadata(true));

        /// <summary>
        /// CLR wrapper over the dependency property store, so values set here and values set by
        /// bindings are the same value.
        /// </summary>
        public bool ShowGlyph
        {
            get => (bool)GetValue(ShowGlyphProperty);
            set => SetValue(ShowGlyphProperty, value);
        }

        // Côté du joystick : "Left" (défaut) ou "Right".
        // Modifier dynamiquement Side met à jour le glyphe affiché
        // (G/L/I pour un stick gauche, D/R pour un stick droit selon la
        // langue courante) via le callback OnSideChanged.
        public static readonly DependencyProperty SideProperty =
            DependencyProperty.Register(
                nameof(Side),
                typeof(string),
                typeof(JoystickControl),
                new PropertyMetadata("Left", OnSideChanged));

        /// <summary>
        /// Read after trimming and compared case-insensitively. Only "right" picks the right-hand
        /// glyph and, outside single-joystick mode, the right virtual stick; any other value counts
        /// as left.
        /// </summary>
        public string Side
        {
            get => (string)GetValue(SideProperty);
            set => SetValue(SideProperty, value);
        }

        /// <summary>
        /// Runs on every change of Side, including changes from bindings and styles, so the glyph
        /// follows the side without a separate call.
        /// </summary>
        private static void OnSideChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is JoystickControl jc)
                jc.UpdatePuckGlyph();
        }

        // Forme du puck sélectionnée par l'utilisateur
        // ("Circle", "Rounded", "Square", "Octagon", "Hexagon", "Star",
        // "Heart"). Gérée via SetPuckShape(string) qui :
        //   - met à jour CornerRadius pour Circle/Rounded/Square
        //   - applique une Geometry via ShapeGeometryHelper.Build() comme
        //     Clip pour toutes les formes (y compris Circle).
        private string _puckShape = "Circle"; // appliquée via SetPuckShape() après construction du XAML

        /// <summary>
        /// The last name given to SetPuckShape, trimmed, with null stored as "Circle"; the caller's
        /// casing is kept.
        /// </summary>
        public string PuckShape => _puckShape;

        /// <summary>
        /// Stores the name, picks a Border corner radius, then clips the puck to the geometry
        /// ShapeGeometryHelper builds at the puck's size. Before InitializeComponent has created
        /// Puck, only the name is stored and nothing is drawn.
        /// </summary>
        public void SetPuckShape(string shape)
        {
            _puckShape = (shape ?? "Circle").Trim();
            // Update CornerRadius (useful for Rounded/Circle fallback)
            double cr;
            // Matched in lower case, so "Square" and "square" take the same branch.
            switch (_puckShape.ToLowerInvariant())
            {
                case "rounded": cr = 10; break;
                case "square": cr = 0; break;
                case "octagon": cr = 0; break;
                case "hexagon": cr = 0; break;
                case "star": cr = 0; break;
                case "heart": cr = 0; break;
                // A radius far larger than any puck; Border rounds its corners as fully as its
                // size allows, which gives a circle on a square puck.
                default: cr = 9999; break; // Circle
            }
            try
            {
                if (this.Puck != null)
                {
                    this.Puck.CornerRadius = new CornerRadius(cr);

                    // Apply a Clip from ShapeGeometryHelper for Circle too, so we
                    // get a perfect circle.
                    double w = this.Puck.Width > 0 ? this.Puck.Width : 40;
                    // An unset (NaN) or zero Width or Height fails the > 0 test and falls back to
                    // 40, so the clip geometry is always built with a positive size.
                    double h = this.Puck.Height > 0 ? this.Puck.Height : 40;
                    // The clip gives octagon, hexagon, star and heart their outline; for those
                    // shapes the corner radius is set to 0.
                    this.Puck.Clip = ShapeGeometryHelper.Build(_puckShape, w, h);
                }
            }
            catch
            {
                // If the Geometry is invalid, leave radius cr
            }
        }

        /// <summary>
        /// Applique une image de fond au puck, ou restaure le remplissage du thème.
        /// </summary>
        public void SetPuckBackgroundImage(string fullPath)
        {
            // Every failure, whether a missing file, an unreadable image or a bad path, ends with
            // an attempt to bind the puck back to the theme brush.
            try
            {
                // An empty or missing path is also how a custom image is cleared.
                // SetResourceReference keeps following theme changes, while a direct assignment
                // would freeze the current brush.
                if (string.IsNullOrWhiteSpace(fullPath) || !File.Exists(fullPath))
                {
                    Puck?.SetResourceReference(Border.BackgroundProperty, "Overlay.KnobFill");
                    return;
                }
                var bmp = new BitmapImage();
                bmp.BeginInit();
                // OnLoad decodes the whole image during EndInit and then closes the file, so
                // decoding errors surface here and the file can be changed afterwards.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.UriSource = new Uri(fullPath, UriKind.Absolute);
                bmp.EndInit();
                // Freezing makes the bitmap immutable, so WPF no longer tracks it for changes.
                bmp.Freeze();
                if (Puck != null)
                    Puck.Background = new ImageBrush(bmp) { Stretch = Stretch.UniformToFill };
            }
            catch
            {
                try { Puck?.SetResourceReference(Border.BackgroundProperty, "Overlay.KnobFill"); } catch { }
            }
        }

        /// <summary>
        /// Applique une image de fond au cercle de base, ou restaure le remplissage du thème.
        /// </summary>
        public void SetBaseBackgroundImage(string fullPath)
        {
            // Works like SetPuckBackgroundImage for the base circle, and also switches its outline
            // off while an image is shown and back on with the theme fill.
            try
            {
                if (string.IsNullOrWhiteSpace(fullPath) || !File.Exists(fullPath))
                {
                    BaseCircle?.SetResourceReference(Shape.FillProperty, "Overlay.ChromeBackground");
                    if (BaseCircle != null) BaseCircle.StrokeThickness = 2;
                    return;
                }
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.UriSource = new Uri(fullPath, UriKind.Absolute);
                bmp.EndInit();
                bmp.Freeze();
                if (BaseCircle != null)
                {
                    BaseCircle.Fill = new ImageBrush(bmp) { Stretch = Stretch.UniformToFill };
                    // With an image the outline is hidden; the theme paths set it back to 2.
                    BaseCircle.StrokeThickness = 0;
                }
            }
            catch
            {
                try
                {
                    BaseCircle?.SetResourceReference(Shape.FillProperty, "Overlay.ChromeBackground");
                    if (BaseCircle != null) BaseCircle.StrokeThickness = 2;
                }
                catch { }
            }
        }

        /// <summary>
        /// Met à jour la lettre affichée sur le puck selon le côté et la langue.
        /// </summary>
        public void UpdatePuckGlyph()
        {
            // Settings are reloaded on each call to read the language. A missing settings object
            // or language means French: "en…" gives L/R, "es…" gives I/D, and anything else gives
            // G/D.
            try
            {
                string lang = (SettingsStore.Load()?.Language ?? "fr").Trim().ToLowerInvariant();
                string leftGlyph = "G";
                string rightGlyph = "D";
                if (lang.StartsWith("en"))
                {
                    leftGlyph = "L";
                    rightGlyph = "R";
                }
                else if (lang.StartsWith("es"))
                {
                    leftGlyph = "I";
                    rightGlyph = "D";
                }
                // Example: Side " RIGHT " with language "en-US" becomes "right" and "en-us", which
                // shows "R".
                string glyph = (Side ?? "Left").Trim().ToLowerInvariant() == "right" ? rightGlyph : leftGlyph;
                // FindName returns null when no TextBlock of that name exists, and then nothing is
                // written.
                if (FindName("PuckGlyph") is TextBlock tb)
                    tb.Text = glyph;
            }
            catch (Exception ex)
            {
                // Errors are logged with a localized message so that nothing escapes from the Side
                // property-changed callback.
                Logger.Error(ex, Services.LocalizationService.Get("Msg.Unhandled"));
            }
        }
        #endregion

        #region Propriétés du mini joystick intégré
        /// <summary>
        /// SetZoneMode sets this flag together with the visuals and event handlers; assigning it
        /// directly changes only the flag.
        /// </summary>
        public bool ZoneMode { get; set; } = false;
        /// <summary>
        /// Drawing checks for 8 and treats any other count as four sectors; the hit test and maps
        /// check for 4 and treat any other count as eight.
        /// </summary>
        public int ZoneCount { get; set; } = 4;
        public bool DwellMode { get; set; } = false;
        /// <summary>
        /// Seconds. Each 30 ms progress tick adds 30/(DwellDelay*1000), so 1.0 s fills the ring in
        /// about 34 ticks.
        /// </summary>
        public double DwellDelay { get; set; } = 1.0;
        public bool LockMode { get; set; } = false;

        /// <summary>
        /// -1 when no zone direction is held; otherwise the sector last activated.
        /// </summary>
        private int _activeZoneIndex = -1;
        /// <summary>
        /// Sector under the pointer, used to ignore moves within one sector; resetting it to -1
        /// makes re-entering the same sector act again.
        /// </summary>
        private int _hoveredZoneIndex = -1;
        /// <summary>
        /// Centre-button dwell state: a flag that blocks restarts, the 0..1 progress, and its two
        /// timers, null when idle.
        /// </summary>
        private bool _dwellingCenter = false;
        private double _dwellCenterProgress = 0;
        private DispatcherTimer? _dwellCenterTimer;
        private DispatcherTimer? _dwellCenterProgressTimer;
        #endregion

        /// <summary>
        /// Lets one control drive both sticks: the left button drives the left stick and the right
        /// button drives the right stick. It also makes StickIsRight(false) pick the left stick
        /// whatever Side says.
        /// </summary>
        public bool IsSingleJoystickMode { get; set; }
        /// <summary>
        /// True while playing: stick, zone and dwell input act only then. When false, drags move
        /// the control instead.
        /// </summary>
        public bool IsLocked { get; set; }
        public bool IsClampingEnabled { get; set; }

        // VK codes par direction
        public ushort VK_Up { get; set; } = 38;    // VK_UP
        public ushort VK_Down { get; set; } = 40;  // VK_DOWN
        public ushort VK_Left { get; set; } = 37;  // VK_LEFT
        public ushort VK_Right { get; set; } = 39; // VK_RIGHT
        public ushort VK_Right_Up { get; set; } = 38;    // VK_UP for the right stick (default = same key)
        public ushort VK_Right_Down { get; set; } = 40;  // VK_DOWN for the right stick
        public ushort VK_Right_Left { get; set; } = 37;  // VK_LEFT for the right stick
        public ushort VK_Right_Right { get; set; } = 39; // VK_RIGHT for the right stick
        /// <summary>
        /// Clamped to 0..0.9 and divided by Sensitivity in ProcessStickInput. Example: 0.3 with
        /// Sensitivity 1.0 presses at 0.3 of the radius and releases at 0.18.
        /// </summary>
        public double Deadzone { get; set; } = 0.3; // seuil de zone morte (0-1)
        /// <summary>
        /// When false, only the axis with the larger absolute offset is kept; on a tie the
        /// horizontal axis wins.
        /// </summary>
        public bool AllowDiagonals { get; set; } = true;
        /// <summary>
        /// Divides the dead zone, so higher values press earlier; in XInput mode it also scales the
        /// output before clamping to ±1. The divisor is never below 0.001.
        /// </summary>
        public double Sensitivity { get; set; } = 1.0;

        private bool _draggingPuck = false;
        private bool _draggingControl = false;
        /// <summary>
        /// Set by LayoutBase. _maxRadius is 40% of the smaller side; it is the farthest the puck
        /// centre may travel and the unit for normalizing offsets.
        /// </summary>
        private Point _center;
        private double _maxRadius;
        // Verrou de direction (mode zone verrouillé)
        private bool _directionLocked = false;
        private DispatcherTimer? _dwellTimer;
        private DispatcherTimer? _dwellProgressTimer;
        private double _dwellProgress = 0;
        /// <summary>
        /// -1 when no zone dwell is pending; otherwise the sector the running timers will activate.
        /// </summary>
        private int _dwellTargetZone = -1;

        // Mode clic-saisie : un clic gauche saisit le puck, un second clic le relâche.
        public bool PuckClickGrabMode = false;
        /// <summary>
        /// True between the grabbing click and the releasing click. StopPuckDrag returns early
        /// while it is set, so the mouse-up of the grabbing click does not drop the puck.
        /// </summary>
        private bool _puckClickGrabbed = false;

        // Dwell du puck : survoler le puck le saisit, survoler le centre le relâche.
        //   _puckDwellRearm  → après un relâchement, le pointeur doit d'abord
        //                      quitter le puck avant une nouvelle saisie.
        //   _puckDwellPhase  → 0 inactif, 1 attente de saisie, 2 attente de relâchement.
        private bool _puckGrabbed = false;
        /// <summary>
        /// Change it through SetPuckDwell, so that the mouse-move handler and DwellCanvas
        /// visibility follow.
        /// </summary>
        public bool PuckDwellMode { get; set; }
        public double PuckDwellDelay { get; set; } = 1.0;      // secondes
        private int _puckDwellPhase = 0;
        private bool _puckDwellRearm = false;
        private double _puckDwellProgress = 0;
        private DispatcherTimer? _puckDwellTimer;
        private DispatcherTimer? _puckDwellProgressTimer;

        // Info pour pouvoir libérer les touches à la release
        private bool _draggingPuckRight = false;
        /// <summary>
        /// The per-axis direction currently pressed for the right stick: -1, 0 or 1. It lets key
        /// events go out only on change and tells release paths which keys were down.
        /// </summary>
        private int _lastHxRight = 0;
        private int _lastVyRight = 0;
        /// <summary>
        /// The same pressed-direction state for the left stick.
        /// </summary>
        private int _lastHx = 0;
        private int _lastVy = 0;

        // Déplacement du contrôle (bouton droit, overlay déverrouillé)
        private Point _dragStartMouse;
        /// <summary>
        /// The control's Canvas position when the move started; an unset (NaN) position is taken as
        /// 0.
        /// </summary>
        private Point _dragStartSelf;

        #region Mode zone — logique
        /// <summary>
        /// Active ou désactive le mode zones du puck intégré.
        /// </summary>
        public void SetZoneMode(bool enabled, int zoneCount = 4, bool dwellMode = false, double dwellDelay = 1.0, bool lockMode = false)
        {
            // wasZone makes sure handlers are attached or detached only on a real transition, so
            // calling this twice with true does not subscribe OnZoneMouseMove twice.
            bool wasZone = ZoneMode;
            ZoneMode = enabled;
            ZoneCount = zoneCount;
            DwellMode = dwellMode;
            DwellDelay = dwellDelay;
            LockMode = lockMode;

            // Puck hidden en mode zone (replaced by ZoneCenterBtn)
            Puck.Visibility = enabled ? Visibility.Collapsed : Visibility.Visible;
            PuckGlyphHost.Visibility = enabled ? Visibility.Collapsed : Visibility.Visible;
            ZoneCanvas.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
            // The dwell canvas also stays visible when only puck dwell needs it.
            DwellCanvas.Visibility = (enabled || PuckDwellMode) ? Visibility.Visible : Visibility.Collapsed;
            // Any puck-dwell grab is dropped and its outputs reset, since the hidden puck cannot
            // be released by hovering.
            if (enabled) ResetPuckDwellState(releaseOutputs: true);
            ZoneCenterBtn.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;

            if (enabled)
            {
                // Sectors are sized from the current layout; LayoutBase redraws them whenever the
                // size changes.
                DrawZones();
                LayoutCenterBtn();
                if (!wasZone)
                {
                    MouseMove += OnZoneMouseMove;
                    MouseLeave += OnZoneMouseLeave;
                }
            }
            else
            {
                if (wasZone)
                {
                    MouseMove -= OnZoneMouseMove;
                    MouseLeave -= OnZoneMouseLeave;
                }
                // Leaving zone mode cancels a pending dwell and lifts the zone keys, so no
                // direction stays pressed.
                StopDwell();
                ReleaseAllZoneKeys();
            }
        }

        private void LayoutCenterBtn()
        {
            // The centre button is 22% of the smaller side; for example, a 200×150 control gets a
            // 33-unit button centred on _center.
            double btnSize = Math.Min(ActualWidth, ActualHeight) * 0.22;
            ZoneCenterBtn.Width = btnSize;
            ZoneCenterBtn.Height = btnSize;
            Canvas.SetLeft(ZoneCenterBtn, _center.X - btnSize / 2);
            Canvas.SetTop(ZoneCenterBtn, _center.Y - btnSize / 2);
        }

        /// <summary>
        /// Redessine les secteurs de zones sur le ZoneCanvas.
        /// </summary>
        public void DrawZones()
        {
            // Cleared first, so both a redraw and leaving zone mode remove the old sectors.
            ZoneCanvas.Children.Clear();
            if (!ZoneMode) return;

            double cx = ActualWidth / 2;
            double cy = ActualHeight / 2;
            // Normally _maxRadius from LayoutBase; the fallback uses the same 40% formula.
            double r = _maxRadius > 0 ? _maxRadius : Math.Min(ActualWidth, ActualHeight) * 0.40;

            // Zone colors from the palette
            var zoneBrush = TryGetBrush("App.Accent") ?? Brushes.CornflowerBlue;
            var zoneBg = TryGetBrush("Overlay.ChromeBackground") ?? Brushes.WhiteSmoke;
            var zoneBorder = TryGetBrush("Overlay.ChromeBorder") ?? Brushes.Gray;

            // The theme entries must be SolidColorBrush, since their Color is read directly.
            Color accentColor = ((SolidColorBrush)zoneBrush).Color;
            Color chromeColor = ((SolidColorBrush)zoneBg).Color;

            // Any count other than 8 is drawn as four sectors.
            if (ZoneCount == 8)
                DrawSegments8(cx, cy, r, accentColor, chromeColor, zoneBorder);
            else
                DrawSegments4(cx, cy, r, accentColor, chromeColor, zoneBorder);

            // Central circle
            double cr = r * 0.18;
            // The centre disc has a radius of 18% of r and is added last, so it sits above the
            // wedge tips.
            AddCenterCircle(cx, cy, cr, accentColor, zoneBorder);
        }

        /// <summary>
        /// Four 60° wedges centred on up, right, down and left, leaving 30° gaps on the diagonals.
        /// Angles follow screen coordinates, where y grows downward, so -90° is up and rising
        /// angles turn clockwise. Each Path is tagged with its index for HighlightZone.
        /// </summary>
        private void DrawSegments4(double cx, double cy, double r, Color accent, Color chrome, Brush border)
        {
            // 4 quadrants: angles (0=up, then CW)
            // Angle 0=Up (-90°), 1=Right (0°), 2=Down (90°), 3=Left (180°)
            double[] centerAngles = { -90, 0, 90, 180 };
            double halfSpan = 30; // each segment spans 60° (±30°)

            for (int i = 0; i < 4; i++)
            {
                double a1 = centerAngles[i] - halfSpan;
                double a2 = centerAngles[i] + halfSpan;
                var fill = new SolidColorBrush(accent) { Opacity = 0.55 };
                var path = BuildArcSegment(cx, cy, r * 0.97, a1, a2, fill, border);
                path.Tag = i;
                ZoneCanvas.Children.Add(path);
            }
        }

        /// <summary>
        /// Eight 45° wedges cover the whole circle. Even indices (up, right, down, left) use the
        /// accent colour at 0.60 opacity, and the odd diagonals use the chrome colour at 0.35.
        /// </summary>
        private void DrawSegments8(double cx, double cy, double r, Color accent, Color chrome, Brush border)
        {
            double halfSpan = 22.5; // each segment spans 45° (±22.5°)
            for (int i = 0; i < 8; i++)
            {
                // Example: i = 3 gives a centre of 45°, down-right, spanning 22.5° to 67.5°.
                double centerAngle = -90 + i * 45; // 0=Up, then clockwise
                double a1 = centerAngle - halfSpan;
                double a2 = centerAngle + halfSpan;
                bool isCardinal = (i % 2 == 0);
                var fill = new SolidColorBrush(isCardinal ? accent : chrome) { Opacity = isCardinal ? 0.60 : 0.35 };
                var path = BuildArcSegment(cx, cy, r * 0.97, a1, a2, fill, border);
                path.Tag = i;
                ZoneCanvas.Children.Add(path);
            }
        }

        /// <summary>
        /// Builds a pie wedge: a line from the centre to the start angle, a clockwise arc to the
        /// end angle, and a line back to the centre. The two lines are created unstroked, so only
        /// the arc carries the outline. largeArc is set only for spans over 180°.
        /// </summary>
        private System.Windows.Shapes.Path BuildArcSegment(double cx, double cy, double r, double startDeg, double endDeg, Brush fill, Brush stroke)
        {
            double deg2rad = Math.PI / 180.0;

            Point start = new Point(cx + r * Math.Cos(startDeg * deg2rad), cy + r * Math.Sin(startDeg * deg2rad));
            Point end = new Point(cx + r * Math.Cos(endDeg * deg2rad), cy + r * Math.Sin(endDeg * deg2rad));
            bool largeArc = (endDeg - startDeg) > 180;

            var geo = new System.Windows.Media.PathGeometry();
            var figure = new System.Windows.Media.PathFigure { StartPoint = new Point(cx, cy) };
            figure.Segments.Add(new System.Windows.Media.LineSegment(start, false));
            figure.Segments.Add(new System.Windows.Media.ArcSegment(end, new Size(r, r), 0, largeArc,
                System.Windows.Media.SweepDirection.Clockwise, true));
            figure.Segments.Add(new System.Windows.Media.LineSegment(new Point(cx, cy), false));
            geo.Figures.Add(figure);

            var path = new System.Windows.Shapes.Path { Data = geo };
            path.Fill = fill;
            path.Stroke = stroke;
            path.StrokeThickness = 1.5;
            return path;
        }

        /// <summary>
        /// An Ellipse is placed by its top-left corner, hence cx - r and cy - r.
        /// </summary>
        private void AddCenterCircle(double cx, double cy, double r, Color accent, Brush border)
        {
            var circle = new System.Windows.Shapes.Ellipse
            {
                Width = r * 2,
                Height = r * 2,
                Fill = new SolidColorBrush(accent) { Opacity = 0.20 },
                Stroke = border,
                StrokeThickness = 1.0,
            };
            Canvas.SetLeft(circle, cx - r);
            Canvas.SetTop(circle, cy - r);
            ZoneCanvas.Children.Add(circle);
        }

        /// <summary>
        /// Returns null when there is no application, the key is missing, the resource is not a
        /// Brush or the lookup throws; callers supply their own fallback brushes.
        /// </summary>
        private Brush? TryGetBrush(string key)
        {
            try { return Application.Current?.Resources[key] as Brush; } catch { return null; }
        }

        // ─── Zone hit test ────────────────────────────────────────────────────────

        /// <summary>
        /// Retourne l'index de zone (0..N-1) pour une position hors centre, -2 pour centre, -1 hors canvas.
        /// </summary>
        private int GetZoneIndex(Point pos)
        {
            // Distances are measured from _center. The centre test comes first, so a point on the
            // button returns -2 even though it is also inside _maxRadius.
            double dx = pos.X - _center.X;
            double dy = pos.Y - _center.Y;
            double dist = Math.Sqrt(dx * dx + dy * dy);
            // Half the button width, but never less than 10 units.
            double centerBtnRadius = Math.Max(ZoneCenterBtn.Width / 2, 10);

            if (dist <= centerBtnRadius) return -2; // central button
            if (dist > _maxRadius) return -1; // outside canvas

            // Atan2 measures from +x with y pointing down; adding 90 moves 0 to up with angles
            // growing clockwise. Example: a pointer straight left gives 180 + 90 = 270, which is
            // index 3 with four zones.
            double angle = Math.Atan2(dy, dx) * 180.0 / Math.PI + 90.0;
            if (angle < 0) angle += 360;
            if (angle >= 360) angle -= 360;

            if (ZoneCount == 4)
            {
                // Segments at -90 (up), 0 (right), 90 (down), 180 (left), each ±30°
                double[] centers = { 0, 90, 180, 270 };
                double halfSpan = 30;
                for (int i = 0; i < 4; i++)
                {
                    // Shortest angular distance across the wrap. Example: angle 350 against centre
                    // 0 gives 350, folded to 10, which is within 30, so up.
                    double diff = Math.Abs(angle - centers[i]);
                    if (diff > 180) diff = 360 - diff;
                    if (diff <= halfSpan) return i;
                }
                // The diagonal gaps between the four wedges give -1, which callers treat like
                // being outside.
                return -1;
            }
            else
            {
                // 8 segments: each 45° around the center
                int idx = (int)Math.Round(angle / 45.0) % 8;
                return idx;
            }
        }

        // ─── Correspondance zone VK ───────────────────────────────────────────────

        private ushort[] ZoneIndexToVKs(int idx)
        {
            // Diagonal sectors press both axis keys together; any other index, including -1 and
            // -2, presses nothing.
            if (ZoneCount == 4)
            {
                return idx switch
                {
                    0 => new ushort[] { VK_Up },
                    1 => new ushort[] { VK_Right },
                    2 => new ushort[] { VK_Down },
                    3 => new ushort[] { VK_Left },
                    _ => Array.Empty<ushort>()
                };
            }
            else
            {
                return idx switch
                {
                    0 => new ushort[] { VK_Up },
                    1 => new ushort[] { VK_Up, VK_Right },
                    2 => new ushort[] { VK_Right },
                    3 => new ushort[] { VK_Down, VK_Right },
                    4 => new ushort[] { VK_Down },
                    5 => new ushort[] { VK_Down, VK_Left },
                    6 => new ushort[] { VK_Left },
                    7 => new ushort[] { VK_Up, VK_Left },
                    _ => Array.Empty<ushort>()
                };
            }
        }

        // ─── Correspondance zone vecteur XInput ─────────────────────────────────

        // Zone index to normalized directional vector for use with virtual XInput controller.
        // For 4 zones: 0=Up(0,-1) 1=Right(1,0) 2=Down(0,1) 3=Left(-1,0)
        // For 8 zones: 0=Up(0,-1) 1=UpRight(0.707,-0.707) 2=Right(1,0) 3=DownRight(0.707,0.707)
        //              4=Down(0,1) 5=DownLeft(-0.707,0.707) 6=Left(-1,0) 7=UpLeft(-0.707,-0.707)
        private (double dx, double dy) ZoneIndexToVector(int idx)
        {
            // Diagonals have unit length (√2/2 per axis), so every sector pushes the stick fully
            // to its rim; unknown indices give (0,0).
            if (ZoneCount == 4)
            {
                return idx switch
                {
                    0 => (0, -1),    // Up
                    1 => (1, 0),     // Right
                    2 => (0, 1),     // Down
                    3 => (-1, 0),    // Left
                    _ => (0, 0)
                };
            }
            // 8 zones
            return idx switch
            {
                0 => (0, -1),           // Up
                1 => (0.70710678, -0.70710678), // Up-Right (sqrt2/2)
                2 => (1, 0),            // Right
                3 => (0.70710678, 0.70710678),  // Down-Right
                4 => (0, 1),            // Down
                5 => (-0.70710678, 0.70710678), // Down-Left
                6 => (-1, 0),           // Left
                7 => (-0.70710678, -0.70710678),// Up-Left
                _ => (0, 0)
            };
        }

        // ─── Activation / désactivation zone ─────────────────────────────────────

        private void ActivateZone(int zoneIdx)
        {
            // Releasing first means only the new sector's keys are down when the pointer crosses
            // from one sector into another. This also clears _directionLocked, which is why the
            // lock is set again on the next line.
            ReleaseAllZoneKeys();
            _activeZoneIndex = zoneIdx;
            _directionLocked = LockMode;

            // Output goes either to the virtual stick or to the keyboard, depending on
            // OutputRouter's current mode.
            if (OutputRouter.IsXInputActive)
            {
                // XInput mode: map zone to normalized vector and push it to the stick.
                var (vecX, vecY) = ZoneIndexToVector(zoneIdx);
                try
                {
                    // StickIsRight(false) picks the stick from Side, or the left stick in
                    // single-joystick mode. Router errors are swallowed so the highlight still
                    // updates.
                    OutputRouter.SetStick(StickIsRight(false), vecX, vecY);
                }
                catch { }
            }
            else
            {
                foreach (var vk in ZoneIndexToVKs(zoneIdx))
                    if (vk != 0) KeyboardSimulator.KeyDown(vk);
            }

            HighlightZone(zoneIdx, true);
        }

        private void ReleaseAllZoneKeys()
        {
            // Lifts the four left-stick keys whether or not they were down and resets the
            // Side-chosen stick; the VK_Right_* keys are not part of this.
            KeyboardSimulator.KeyUp(VK_Up);
            KeyboardSimulator.KeyUp(VK_Down);
            KeyboardSimulator.KeyUp(VK_Left);
            KeyboardSimulator.KeyUp(VK_Right);
            try
            {
                OutputRouter.ResetStick(StickIsRight(false));
            }
            catch { }
            // Clears the active sector, the lock and all highlights, which makes this the release
            // action behind the centre button.
            _activeZoneIndex = -1;
            _directionLocked = false;
            HighlightZone(-1, false);
        }

        private void HighlightZone(int zoneIdx, bool isActive)
        {
            // Recolours every tagged sector: the chosen one at 0.80 accent opacity when isActive,
            // and the rest at the opacities DrawSegments4/8 use, so those values must be kept in
            // step. Passing -1 or false restores all sectors; errors such as a non-solid theme
            // brush are ignored.
            try
            {
                var zoneBrush = TryGetBrush("App.Accent") ?? Brushes.CornflowerBlue;
                var zoneBg = TryGetBrush("Overlay.ChromeBackground") ?? Brushes.WhiteSmoke;
                Color accentColor = ((SolidColorBrush)zoneBrush).Color;
                Color chromeColor = ((SolidColorBrush)zoneBg).Color;

                foreach (UIElement child in ZoneCanvas.Children)
                {
                    // Only Paths with an int Tag are sectors; the centre Ellipse has no tag and is
                    // skipped.
                    if (child is System.Windows.Shapes.Path p && p.Tag is int tagIdx)
                    {
                        bool isHighlighted = (tagIdx == zoneIdx && isActive);
                        bool isCardinal = (ZoneCount != 8) || (tagIdx % 2 == 0);

                        if (isHighlighted)
                        {
                            p.Fill = new SolidColorBrush(accentColor) { Opacity = 0.80 };
                        }
                        else
                        {
                            if (ZoneCount == 4)
                            {
                                p.Fill = new SolidColorBrush(accentColor) { Opacity = 0.55 };
                            }
                            else if (isCardinal)
                            {
                                p.Fill = new SolidColorBrush(accentColor) { Opacity = 0.60 };
                            }
                            else
                            {
                                p.Fill = new SolidColorBrush(chromeColor) { Opacity = 0.35 };
                            }
                        }
                    }
                }
            }
            catch { }
        }

        // ─── Dwell (zone) ─────────────────────────────────────────────────────────

        private void StartDwell(int zoneIdx)
        {
            // Re-entering the sector that is already pending keeps its progress instead of
            // restarting the dwell.
            if (_dwellTargetZone == zoneIdx) return; // already dwelling on this zone
            StopDwell();
            _dwellTargetZone = zoneIdx;
            _dwellProgress = 0;

            // Two timers run together: a 30 ms one that grows the ring, and one at DwellDelay that
            // activates the zone. Example: DwellDelay 0.5 adds 0.06 per tick and reaches 1 after
            // about 17 ticks.
            _dwellProgressTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(30) };
            _dwellProgressTimer.Tick += (_, __) =>
            {
                _dwellProgress += 30.0 / (DwellDelay * 1000.0);
                if (_dwellProgress > 1) _dwellProgress = 1;
                DrawDwellArc(_dwellProgress);
            };
            _dwellProgressTimer.Start();

            _dwellTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(DwellDelay) };
            // StopDwell inside the tick stops this timer, so it fires only once; the lambda keeps
            // the zoneIdx it was started for.
            _dwellTimer.Tick += (_, __) =>
            {
                StopDwell();
                ActivateZone(zoneIdx);
            };
            _dwellTimer.Start();
        }

        private void StopDwell()
        {
            // Also clears DwellCanvas, which removes any puck-dwell ring too, because both dwell
            // kinds draw there.
            _dwellTimer?.Stop(); _dwellTimer = null;
            _dwellProgressTimer?.Stop(); _dwellProgressTimer = null;
            _dwellTargetZone = -1;
            _dwellProgress = 0;
            DwellCanvas.Children.Clear();
        }

        /// <summary>
        /// Draws the progress ring at 92% of _maxRadius, starting at the top and running clockwise.
        /// Progress ≤ 0 draws nothing, and progress ≥ 1 draws a full ellipse, because an arc whose
        /// start and end points coincide renders nothing.
        /// </summary>
        private void DrawDwellArc(double progress)
        {
            try
            {
                DwellCanvas.Children.Clear();
                if (progress <= 0) return;

                double cx = _center.X, cy = _center.Y;
                double r = _maxRadius * 0.92;

                var accentBrush = TryGetBrush("App.Accent") ?? Brushes.CornflowerBlue;

                if (progress >= 1.0)
                {
                    // Full circle
                    var circle = new System.Windows.Shapes.Ellipse
                    {
                        Width = r * 2, Height = r * 2,
                        Stroke = accentBrush, StrokeThickness = 4, Fill = Brushes.Transparent
                    };
                    Canvas.SetLeft(circle, cx - r); Canvas.SetTop(circle, cy - r);
                    DwellCanvas.Children.Add(circle);
                    return;
                }

                // Arc from -90° proportional to progress
                double startDeg = -90;
                // Example: progress 0.75 ends at -90 + 270 = 180° (left), and because the sweep is
                // over 180° the large-arc flag is set.
                double endDeg = startDeg + 360.0 * progress;
                const double deg2rad = Math.PI / 180.0;
                Point arcStart = new(cx + r * Math.Cos(startDeg * deg2rad), cy + r * Math.Sin(startDeg * deg2rad));
                Point arcEnd = new(cx + r * Math.Cos(endDeg * deg2rad), cy + r * Math.Sin(endDeg * deg2rad));
                bool largeArc = (360.0 * progress) > 180;

                var pathFig2 = new System.Windows.Media.PathFigure { StartPoint = arcStart };
                pathFig2.Segments.Add(new System.Windows.Media.ArcSegment(arcEnd, new Size(r, r), 0, largeArc,
                    System.Windows.Media.SweepDirection.Clockwise, true));
                var geo2 = new System.Windows.Media.PathGeometry();
                geo2.Figures.Add(pathFig2);
                var arcPath = new System.Windows.Shapes.Path { Data = geo2 };
                arcPath.Stroke = accentBrush;
                arcPath.StrokeThickness = 4;
                arcPath.Fill = Brushes.Transparent;
                DwellCanvas.Children.Add(arcPath);
            }
            catch { }
        }

        // ─── Zone MouseMove handlers ──────────────────────────────────────────────

        private void OnZoneMouseMove(object sender, MouseEventArgs e)
        {
            // Zones only react while the overlay is locked.
            if (!IsLocked) return;

            // Relative to this control, in the same coordinates as _center.
            Point pt = e.GetPosition(this);
            int zoneIdx = GetZoneIndex(pt);

            // Handle central button separately via its own MouseEnter/Leave
            if (zoneIdx == -2) return; // mouse is over ZoneCenterBtn — handled there
            // The pointer is outside the ring or in a four-zone diagonal gap. Held keys are lifted
            // unless lock mode holds them, and a pending dwell is cancelled.
            if (zoneIdx < 0)
            {
                // Outside: release if not locked mode
                if (!_directionLocked) ReleaseAllZoneKeys();
                if (DwellMode) StopDwell();
                _hoveredZoneIndex = -1;
                return;
            }

            // Only a change of sector matters; moving within one sector sends nothing new.
            if (_hoveredZoneIndex == zoneIdx) return; // already in same zone — nothing to do
            _hoveredZoneIndex = zoneIdx;

            // While a direction is locked, new sectors are still tracked but neither activated nor
            // dwelled on.
            if (!_directionLocked)
            {
                if (DwellMode) StartDwell(zoneIdx);
                else ActivateZone(zoneIdx);
            }
        }

        private void OnZoneMouseLeave(object sender, MouseEventArgs e)
        {
            // Works alongside the MouseLeave handler added in OnLoaded, which calls ForceRelease
            // under the same lock condition.
            _hoveredZoneIndex = -1;
            if (!_directionLocked)
            {
                ReleaseAllZoneKeys();
                if (DwellMode) StopDwell();
            }
        }
        #endregion

        #region Zone C
        // Manual click handler for the central button
        private void ZoneCenterBtn_Click(object sender, MouseButtonEventArgs e)
        {
            // Marks the event handled so it stops routing.
            e.Handled = true;
            // Cancels both dwell kinds and releases any held or locked zone.
            StopDwell();
            StopDwellCenter();
            ReleaseAllZoneKeys();
            // Moving back into the released sector activates it again.
            _hoveredZoneIndex = -1;
        }

        // Dwell on center button → release
        private void ZoneCenterBtn_MouseEnter(object sender, MouseEventArgs e)
        {
            // Same filter as the zones: only while the overlay is locked.
            if (!IsLocked) return;
            // A zone dwell still pending is dropped, and the sector it was for is forgotten so
            // that moving back into it starts its dwell again.
            if (DwellMode) { StopDwell(); _hoveredZoneIndex = -1; StartDwellCenter(); }
        }

        /// <summary>
        /// Runs whatever IsLocked is; it only cancels the centre dwell and restores the button's
        /// fill.
        /// </summary>
        private void ZoneCenterBtn_MouseLeave(object sender, MouseEventArgs e)
        {
            StopDwellCenter();
        }

        private void StartDwellCenter()
        {
            // Re-entering while a centre dwell is already running does not restart it.
            if (_dwellingCenter) return;
            _dwellingCenter = true;
            _dwellCenterProgress = 0;

            // Feedback appears on the button itself: its fill brightens from opacity 0.4 to 1.0 as
            // progress rises.
            _dwellCenterProgressTimer = new System.Windows.Threading.DispatcherTimer { Interval = System.TimeSpan.FromMilliseconds(30) };
            _dwellCenterProgressTimer.Tick += (_, __) =>
            {
                _dwellCenterProgress += 30.0 / (DwellDelay * 1000.0);
                if (_dwellCenterProgress > 1) _dwellCenterProgress = 1;
                if (ZoneCenterBtn != null)
                    ZoneCenterBtn.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF4444"))
                    { Opacity = 0.4 + 0.6 * _dwellCenterProgress };
            };
            _dwellCenterProgressTimer.Start();

            _dwellCenterTimer = new System.Windows.Threading.DispatcherTimer { Interval = System.TimeSpan.FromSeconds(DwellDelay) };
            // StopDwellCenter in the tick stops this timer, so it fires once.
            _dwellCenterTimer.Tick += (_, __) =>
            {
                StopDwellCenter();
                // Dwelling on the center clears the zone keys, the direction lock and the hovered
                // sector, the same as clicking it.
                ReleaseAllZoneKeys();
                _hoveredZoneIndex = -1;
            };
            _dwellCenterTimer.Start();
        }

        private void StopDwellCenter()
        {
            _dwellCenterTimer?.Stop(); _dwellCenterTimer = null;
            _dwellCenterProgressTimer?.Stop(); _dwellCenterProgressTimer = null;
            _dwellingCenter = false;
            _dwellCenterProgress = 0;
            // Puts the theme knob fill back; if that resource is missing, the button keeps its
            // last dwell colour.
            var knobFill = TryGetBrush("Overlay.KnobFill");
            if (knobFill != null && ZoneCenterBtn != null) ZoneCenterBtn.Fill = knobFill;
        }
        #endregion

        #region Reset safe (ForceRelease)
        /// <summary>
        /// Releases all input sources and restores the puck to the center.
        /// </summary>
        public void ForceRelease()
        {
            _draggingPuck = false;
            _draggingPuckRight = false;
            // Puck-dwell outputs are not released here, because the key-ups and stick resets below
            // cover them.
            ResetPuckDwellState(releaseOutputs: false);
            _puckClickGrabbed = false;
            StopDwell();
            // Lifts the left-stick keys and the Side-chosen stick; the repeated key-ups below
            // extend this to the right-stick key set.
            ReleaseAllZoneKeys();

            KeyboardSimulator.KeyUp(VK_Up);
            KeyboardSimulator.KeyUp(VK_Down);
            KeyboardSimulator.KeyUp(VK_Left);
            KeyboardSimulator.KeyUp(VK_Right);
            KeyboardSimulator.KeyUp(VK_Right_Up);
            KeyboardSimulator.KeyUp(VK_Right_Down);
            KeyboardSimulator.KeyUp(VK_Right_Left);
            KeyboardSimulator.KeyUp(VK_Right_Right);
            _lastHx = 0;
            _lastVy = 0;
            _lastHxRight = 0;
            _lastVyRight = 0;
            try
            {
                // The right stick is always reset; the left one is reset only when
                // StickIsRight(false) picks it.
                OutputRouter.ResetStick(StickIsRight(isRightDrag: false));
                OutputRouter.ResetStick(true);
            }
            catch { }

            // Centring is wrapped so that a layout error is logged instead of escaping from a
            // release call made from an event handler.
            try { CenterPuck(); }
            catch (Exception ex) { Logger.Error(ex, Services.LocalizationService.Get("Msg.Unhandled")); }
        }
        #endregion

        #region Classe de base
        public event EventHandler? PositionChanged;

        /// <summary>
        /// OverlayDragHelper gets callbacks to read the lock state, read and set the Canvas
        /// position, and report a finished move; the report callback swallows subscriber
        /// exceptions.
        /// </summary>
        public JoystickControl()
        {
            // Draggable logic is shared via OverlayDragHelper.
            OverlayDragHelper.Attach(
                this,
                () => IsLocked,
                () => { var p = GetPosition(); return new Point(p.Item1, p.Item2); },
                pt => SetPosition(pt.X, pt.Y),
                () => { try { PositionChanged?.Invoke(this, EventArgs.Empty); } catch { } });

            // Handlers are attached after InitializeComponent so the named parts exist. MouseMove
            // gets two handlers, one for the puck and one for moving the control, and each filters
            // on its own flags.
            InitializeComponent();
            Loaded += OnLoaded;
            SizeChanged += OnSizeChanged;
            MouseLeftButtonDown += StartPuckDrag;
            MouseLeftButtonUp += StopPuckDrag;
            MouseMove += OnMovePuck;
            // Mouse events for repositioning the control
            MouseRightButtonDown += OnRightButtonDown;
            MouseRightButtonUp += OnRightButtonUp;
            MouseMove += OnMoveControl;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Defensive release when the mouse leaves abruptly.
            try
            {
                // LostMouseCapture is also raised when this control's own handlers call
                // ReleaseMouseCapture, so the ends of drags that held capture pass through
                // ForceRelease as well.
                this.LostMouseCapture += (_, __) => { try { ForceRelease(); } catch { } };
                // A direction held by zone lock mode stays held until the centre is clicked.
                this.MouseLeave += (_, __) => { if (_directionLocked) return; try { ForceRelease(); } catch { } };
            }
            catch { }

            // Layout must run before CenterPuck, which positions the puck from _center.
            LayoutBase();
            CenterPuck();

        }

        private void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            LayoutBase();
            // The puck is not snapped back during a drag; the next move places it against the new
            // centre.
            if (!_draggingPuck)
                CenterPuck();
        }

        private void LayoutBase()
        {
            // The base circle fills the whole control, but the puck only travels 40% of the
            // smaller side. For 200×150 the centre is (100,75) and _maxRadius is 60.
            BaseCircle.Width = ActualWidth;
            BaseCircle.Height = ActualHeight;
            Canvas.SetLeft(BaseCircle, 0);
            Canvas.SetTop(BaseCircle, 0);

            _center = new Point(ActualWidth / 2, ActualHeight / 2);
            _maxRadius = Math.Min(ActualWidth, ActualHeight) * 0.4;

            // Sectors and the centre button are sized from the layout, so they are rebuilt here
            // too.
            if (ZoneMode)
            {
                DrawZones();
                LayoutCenterBtn();
            }
        }

        private void CenterPuck()
        {
            // Puck.Width and Height must be set sizes; Canvas positions place the puck's top-left
            // corner.
            Canvas.SetLeft(Puck, _center.X - Puck.Width / 2);
            Canvas.SetTop(Puck, _center.Y - Puck.Height / 2);
        }
        #endregion

        #region Drag du puck (joystick intégré)
        private void StartPuckDrag(object s, MouseButtonEventArgs e)
        {
            // Unlocked presses are left to OverlayDragHelper, which moves the control.
            if (!IsLocked) return;
            // Mode zone : ignorer le drag du puck (centre neutre = bouton zone C)
            if (ZoneMode) return;
            if (PuckClickGrabMode)
            {
                // Click-grab mode: a single left click grabs or releases
                // the puck. While grabbed, the puck follows the cursor.
                // A second click releases.
                if (!_puckClickGrabbed)
                {
                    // The grabbing click moves the puck to the cursor and sends output at once
                    // instead of waiting for the first move.
                    _puckClickGrabbed = true;
                    _draggingPuck = true;
                    base.CaptureMouse();
                    ProcessStickInput(e, isRight: false);
                    return;
                }
                else
                {
                    ReleaseClickGrab();
                    return;
                }
            }
            _draggingPuck = true;
            // Capture keeps move and button-up events coming while the pointer is outside the
            // control.
            base.CaptureMouse();
        }

        private void StopPuckDrag(object s, MouseButtonEventArgs e)
        {
            if (!IsLocked) return;
            // Mode zone : ignoré
            if (ZoneMode) return;
            // In click-grab mode the puck stays grabbed after the click
            // (release happens on the next click).
            if (PuckClickGrabMode && _puckClickGrabbed) return;
            // Re-centres the puck, lifts the left-stick keys and zeroes the remembered axes so the
            // next drag starts from neutral.
            _draggingPuck = false;
            base.ReleaseMouseCapture();
            CenterPuck();
            // Tout relâcher
            ResetPuckDwellState(releaseOutputs: false);
            KeyboardSimulator.KeyUp(VK_Up);
            KeyboardSimulator.KeyUp(VK_Down);
            KeyboardSimulator.KeyUp(VK_Left);
            KeyboardSimulator.KeyUp(VK_Right);
            _lastHx = 0;
            _lastVy = 0;
            // Only the Side-chosen stick is reset; a right-button drag is ended in
            // OnRightButtonUp.
            try { OutputRouter.ResetStick(StickIsRight(isRightDrag: false)); } catch { }
        }

        private void OnMovePuck(object s, MouseEventArgs e)
        {
            // Both drag kinds are ignored while the overlay is unlocked.
            if (!IsLocked) return;

            // Dual mode: if the right stick is being dragged, process its input.
            if (IsSingleJoystickMode && _draggingPuckRight)
            {
                // In single-joystick mode a right-button drag moves the same puck but feeds the
                // right-stick keys and stick.
                ProcessStickInput(e, isRight: true);
                return;
            }

            if (!_draggingPuck) return;
            ProcessStickInput(e, isRight: false);
        }

        private bool StickIsRight(bool isRightDrag)
        {
            // For a left-button drag, single-joystick mode always means the left stick; otherwise
            // it is the right stick only when Side is "Right", ignoring case and surrounding
            // spaces.
            if (!isRightDrag) return !IsSingleJoystickMode && (Side ?? "Left").Trim().Equals("Right", StringComparison.OrdinalIgnoreCase);
            return true; // right drag (dual mode) targets the right stick
        }

        private void ProcessStickInput(MouseEventArgs e, bool isRight)
        {
            // Offset from the centre, clamped to _maxRadius so the puck stays on the base. With
            // _maxRadius 60, a pointer 120 units to the right becomes (60,0).
            Vector offset = e.GetPosition(this) - _center;
            if (offset.Length > _maxRadius)
            {
                offset.Normalize();
                offset *= _maxRadius;
            }

            Point chosenPoint = _center + offset;
            Canvas.SetLeft(Puck, chosenPoint.X - Puck.Width / 2);
            Canvas.SetTop(Puck, chosenPoint.Y - Puck.Height / 2);

            // After the clamp the vector is at most one unit long, so each axis lies in [-1, 1].
            double nx = offset.X / _maxRadius;
            double ny = offset.Y / _maxRadius;

            // The keyboard path releases at 60% of the press threshold. This gap stops jitter near
            // the edge from toggling a key. Example: Deadzone 0.3 and Sensitivity 2 press at 0.15
            // and release at 0.09.
            double baseThreshold = Math.Max(0, Math.Min(0.9, Deadzone)) / Math.Max(0.001, Sensitivity);
            double releaseThreshold = baseThreshold * 0.6;

            // XInput virtual controller mode: bypass VK edge detection entirely;
            // map the normalized joystick output directly to the stick with
            // deadzone filtering.
            if (OutputRouter.IsXInputActive)
            {
                // Keys left down by keyboard mode for this stick are lifted first, so keyboard and
                // stick output never overlap.
                bool rightStick = isRight;

                // Release any keyboard keys currently held in keyboard mode.
                if (rightStick)
                {
                    if (_lastHxRight != 0 || _lastVyRight != 0)
                    {
                        KeyboardSimulator.KeyUp(VK_Right_Up);
                        KeyboardSimulator.KeyUp(VK_Right_Down);
                        KeyboardSimulator.KeyUp(VK_Right_Left);
                        KeyboardSimulator.KeyUp(VK_Right_Right);
                        _lastHxRight = 0;
                        _lastVyRight = 0;
                    }
                }
                else
                {
                    if (_lastHx != 0 || _lastVy != 0)
                    {
                        KeyboardSimulator.KeyUp(VK_Up);
                        KeyboardSimulator.KeyUp(VK_Down);
                        KeyboardSimulator.KeyUp(VK_Left);
                        KeyboardSimulator.KeyUp(VK_Right);
                        _lastHx = 0;
                        _lastVy = 0;
                    }
                }

                // Deadzone filtering. nx/ny are already normalized to [-1, 1].
                double sx = Math.Abs(nx) < baseThreshold ? 0 : nx;
                double sy = Math.Abs(ny) < baseThreshold ? 0 : ny;
                sx = Math.Clamp(sx * Sensitivity, -1.0, 1.0);
                sy = Math.Clamp(sy * Sensitivity, -1.0, 1.0);

                // Dominance is decided on the unscaled values; on a tie the horizontal axis is
                // kept.
                if (!AllowDiagonals)
                {
                    // Forcer un axe dominant
                    if (Math.Abs(nx) >= Math.Abs(ny)) sy = 0;
                    else sx = 0;
                }

                // For the right-button drag this is always the right stick; for the left one the
                // stick follows Side.
                OutputRouter.SetStick(StickIsRight(isRightDrag: isRight), sx, sy);
                return;
            }

            // Legacy keyboard mode
            ushort vkUp = isRight ? VK_Right_Up : VK_Up;
            ushort vkDown = isRight ? VK_Right_Down : VK_Down;
            ushort vkLeft = isRight ? VK_Right_Left : VK_Left;
            ushort vkRight = isRight ? VK_Right_Right : VK_Right;
            int lastHx = isRight ? _lastHxRight : _lastHx;
            int lastVy = isRight ? _lastVyRight : _lastVy;

            // Between the release and press thresholds the previous state is kept. Example with
            // press 0.3 and release 0.18: after a press, nx 0.25 keeps hx = 1, while nx 0.1 clears
            // it.
            int hx = lastHx;
            int vy = lastVy;

            if (Math.Abs(nx) >= baseThreshold)
                hx = nx > 0 ? 1 : -1;
            else if (Math.Abs(nx) <= releaseThreshold)
                hx = 0;

            if (Math.Abs(ny) >= baseThreshold)
                vy = ny > 0 ? 1 : -1;
            else if (Math.Abs(ny) <= releaseThreshold)
                vy = 0;

            if (!AllowDiagonals)
            {
                if (Math.Abs(nx) >= Math.Abs(ny)) vy = 0;
                else hx = 0;
            }

            // Within each axis the old key is lifted before the new one goes down, so a flip never
            // holds both opposite keys.
            if (hx != lastHx || vy != lastVy)
            {
                // Vertical
                if (vy != lastVy)
                {
                    if (lastVy < 0) KeyboardSimulator.KeyUp(vkUp);
                    if (lastVy > 0) KeyboardSimulator.KeyUp(vkDown);
                    if (vy < 0) KeyboardSimulator.KeyDown(vkUp);
                    if (vy > 0) KeyboardSimulator.KeyDown(vkDown);
                }
                // Horizontal
                if (hx != lastHx)
                {
                    if (lastHx < 0) KeyboardSimulator.KeyUp(vkLeft);
                    if (lastHx > 0) KeyboardSimulator.KeyUp(vkRight);
                    if (hx < 0) KeyboardSimulator.KeyDown(vkLeft);
                    if (hx > 0) KeyboardSimulator.KeyDown(vkRight);
                }
            }

            // Stored per stick so the next move and the release paths know what is held.
            if (isRight)
            {
                _lastHxRight = hx;
                _lastVyRight = vy;
            }
            else
            {
                _lastHx = hx;
                _lastVy = vy;
            }
        }
        #endregion

        #region Puck dwell Distance-from-center
        // PuckClickGrabMode et PuckDwellMode sont mutuellement exclusifs.
        public void SetPuckDwell(bool enabled, double delay)
        {
            // A non-positive delay falls back to 1 second. The handler is subscribed or removed
            // only on a real transition, so repeated calls do not stack it.
            bool wasEnabled = PuckDwellMode;
            PuckDwellMode = enabled;
            PuckDwellDelay = delay > 0 ? delay : 1.0;
            if (enabled)
            {
                if (!wasEnabled)
                {
                    MouseMove += OnPuckDwellMouseMove;
                }
                // L'arc de progression du dwell est dessiné sur DwellCanvas :
                // on l'affiche dès qu'on active PuckDwellMode.
                if (!ZoneMode)
                {
                    DwellCanvas.Visibility = System.Windows.Visibility.Visible;
                }
            }
            else
            {
                if (wasEnabled)
                {
                    MouseMove -= OnPuckDwellMouseMove;
                }
                // Disabling drops any grab and resets its outputs.
                ResetPuckDwellState(releaseOutputs: true);
                // While zone mode is on, it controls DwellCanvas visibility.
                if (!ZoneMode)
                {
                    DwellCanvas.Visibility = System.Windows.Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Activates or deactivates the click-grab mode. When
        /// enabled, a left click on the puck grabs it, and a second
        /// click releases it.
        /// </summary>
        public void SetPuckClickGrab(bool enabled)
        {
            // Turning the mode off while the puck is grabbed releases it at once, so the puck does
            // not stay attached.
            PuckClickGrabMode = enabled;
            if (!enabled && _puckClickGrabbed)
            {
                ReleaseClickGrab();
            }
        }

        private void ReleaseClickGrab()
        {
            // Does the same as StopPuckDrag for click-grab: clears both flags, drops capture,
            // re-centres and sends neutral on keys and stick.
            _puckClickGrabbed = false;
            _draggingPuck = false;
            try { base.ReleaseMouseCapture(); } catch { }
            CenterPuck();
            // zero out all output sources.
            KeyboardSimulator.KeyUp(VK_Up);
            KeyboardSimulator.KeyUp(VK_Down);
            KeyboardSimulator.KeyUp(VK_Left);
            KeyboardSimulator.KeyUp(VK_Right);
            _lastHx = 0;
            _lastVy = 0;
            try { OutputRouter.ResetStick(StickIsRight(isRightDrag: false)); } catch { }
        }


        /// <summary>
        /// Called on every mouse move over the control while the puck dwell mode is active.
        ///   - Puck not grabbed: hovering over the puck starts the grab timer
        ///     (phase 1). After a release the pointer must first leave the puck.
        ///   - Puck grabbed: the puck follows the pointer; hovering over the
        ///     center starts the release timer (phase 2).
        /// </summary>
        private void OnPuckDwellMouseMove(object sender, MouseEventArgs e)
        {
            // Only while the overlay is locked.
            if (!IsLocked) return;

            // Don't do anything in ZoneMode.
            if (ZoneMode) return;
            // The handler stays subscribed until SetPuckDwell(false), so the flag is checked again
            // here.
            if (!PuckDwellMode) return;
            // Click-grab takes precedence; while it is on, hovering never grabs.
            if (PuckClickGrabMode) return; // mutually exclusive modes

            // Drag in progress ⇒ do not interfere.
            if (_draggingPuck || _draggingControl) return;

            Point posMouse = e.GetPosition(this);

            if (!_puckGrabbed)
            {
                // Center of the puck in component coordinates, read from
                // Canvas.GetLeft/GetTop so the hit test follows the puck's
                // current location.
                double puckX = Canvas.GetLeft(Puck) + Puck.Width / 2;
                double puckY = Canvas.GetTop(Puck) + Puck.Height / 2;
                double dx = posMouse.X - puckX;
                double dy = posMouse.Y - puckY;
                double dist = Math.Sqrt(dx * dx + dy * dy);
                // The hit window is the puck's half-width plus 8 units around its current centre;
                // a 40-wide puck grabs within 28 units.
                bool nearPuck = dist <= Puck.Width / 2 + 8; // hit-window
                // After a dwell release the puck is back at centre, often under the pointer. Rearm
                // waits for the pointer to leave the puck first; otherwise the puck would be
                // grabbed again at once.
                if (_puckDwellRearm)
                {
                    if (!nearPuck)
                    {
                        _puckDwellRearm = false;
                    }
                    return;
                }
                if (nearPuck)
                {
                    // Starting only when not already in phase 1 keeps one timer running across
                    // many moves.
                    if (_puckDwellPhase != 1)
                        StartPuckDwellRing(phase: 1);
                }
                else if (_puckDwellPhase == 1)
                {
                    CancelPuckDwellRing();
                }
            }
            else
            {
                // While grabbed, the puck follows the pointer like a drag, but without mouse
                // capture.
                ProcessStickInput(e, isRight: false);
                double dxC = posMouse.X - _center.X;
                double dyC = posMouse.Y - _center.Y;
                double distC = Math.Sqrt(dxC * dxC + dyC * dyC);
                // The release area is the larger of 30% of _maxRadius and the puck's half-width;
                // with _maxRadius 60 and a 40-wide puck that is max(18, 20) = 20.
                bool overCenter = distC <= Math.Max(_maxRadius * 0.3, Puck.Width / 2);
                if (overCenter)
                {
                    if (_puckDwellPhase != 2)
                        StartPuckDwellRing(phase: 2);
                }
                else if (_puckDwellPhase == 2)
                {
                    CancelPuckDwellRing();
                }
            }
        }

        /// <summary>
        /// Démarre le timer de dwell de la phase donnée et l'arc de progression.
        /// </summary>
        private void StartPuckDwellRing(int phase)
        {
            // Cancelling first means only one pair of timers ever exists.
            CancelPuckDwellRing();
            _puckDwellPhase = phase;
            _puckDwellProgress = 0;

            _puckDwellProgressTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(30) };
                _puckDwellProgressTimer.Tick += (_, __) =>
                {
                    // Same step as the zone dwell, but based on PuckDwellDelay.
                    _puckDwellProgress += 30.0 / (PuckDwellDelay * 1000.0);
                    if (_puckDwellProgress > 1) _puckDwellProgress = 1;
                    DrawDwellArc(_puckDwellProgress);
                };
                _puckDwellProgressTimer.Start();

                _puckDwellTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(PuckDwellDelay) };
                _puckDwellTimer.Tick += (_, __) =>
                {
                    // The phase is read before cancelling, because CancelPuckDwellRing resets it
                    // to 0.
                    int firedPhase = _puckDwellPhase;
                    CancelPuckDwellRing();
                    if (firedPhase == 1) GrabPuck(); else if (firedPhase == 2) ReleasePuckGrab();
                };
                _puckDwellTimer.Start();
        }

        /// <summary>
        /// Annule le dwell en cours. Le drapeau _puckDwellRearm est conservé.
        /// </summary>
        private void CancelPuckDwellRing()
        {
            _puckDwellTimer?.Stop(); _puckDwellTimer = null;
            _puckDwellProgressTimer?.Stop(); _puckDwellProgressTimer = null;
            _puckDwellPhase = 0;
            _puckDwellProgress = 0;
            DwellCanvas.Children.Clear();
            // While the puck is grabbed, the full ring is drawn again, so cancelling a release
            // dwell brings back the grabbed indicator.
            if (_puckGrabbed) DrawDwellArc(1.0);
        }

        /// <summary>
        /// Saisit le puck : il suit ensuite le pointeur.
        /// </summary>
        private void GrabPuck()
        {
            // The puck does not move yet; the next mouse move runs ProcessStickInput.
            _puckGrabbed = true;
            // Cercle complet tant que le puck est saisi
            DrawDwellArc(1.0);
        }

        /// <summary>
        /// Relâche le puck et remet toutes les sorties au neutre.
        /// </summary>
        private void ReleasePuckGrab()
        {
            _puckGrabbed = false;
            // Puck release: reset all outputs and return to neutral position.
            _puckDwellRearm = true;
            DwellCanvas.Children.Clear();
            KeyboardSimulator.KeyUp(VK_Up);
            KeyboardSimulator.KeyUp(VK_Down);
            KeyboardSimulator.KeyUp(VK_Left);
            KeyboardSimulator.KeyUp(VK_Right);
            _lastHx = 0;
            _lastVy = 0;
            // Only the left-stick keys and the Side-chosen stick are reset, matching what the
            // grabbed puck feeds.
            try { OutputRouter.ResetStick(StickIsRight(isRightDrag: false)); } catch { }
            CenterPuck();
        }

        /// <summary>
        /// Resets the puck dwell logic to a clean neutral state:
        ///   • stops any pending dwell timer.
        ///   • resets the phase, the grab state and the rearm flag.
        /// </summary>
        private void ResetPuckDwellState(bool releaseOutputs)
        {
            // 1) timers de progression.
            _puckDwellTimer?.Stop(); _puckDwellTimer = null;
            _puckDwellProgressTimer?.Stop(); _puckDwellProgressTimer = null;
            // The phase and progress go back to idle, and rearm is cleared so a fresh start can
            // grab straight away.
            _puckDwellPhase = 0;
            _puckDwellProgress = 0;
            _puckDwellRearm = false;

            // 2) relâchement éventuel.
            if (_puckGrabbed && releaseOutputs)
            {
                // ReleasePuckGrab sets rearm, which is cleared again just after, because a reset
                // should allow an immediate new grab.
                ReleasePuckGrab();
                _puckDwellRearm = false;
            }
            // With releaseOutputs false, the grab flag is cleared without key-ups; those callers
            // release outputs themselves.
            _puckGrabbed = false;

            try { DwellCanvas.Children.Clear(); }
            catch { }
        }
        #endregion

        #region Déplacement du contrôle
        /// <summary>
        /// In single-joystick mode with the overlay locked, the right button starts a right-stick
        /// drag; otherwise it starts moving the control, which StartControlDrag allows only while
        /// unlocked.
        /// </summary>
        private void OnRightButtonDown(object s, MouseButtonEventArgs e)
        {
            // Dual mode: the right button drives the right stick.
            if (IsSingleJoystickMode && IsLocked)
            {
                _draggingPuckRight = true;
                base.CaptureMouse();
                return;
            }
            StartControlDrag(s, e);
        }

        private void OnRightButtonUp(object s, MouseButtonEventArgs e)
        {
            // Ending the right-stick drag re-centres the puck, lifts the right-stick keys, zeroes
            // their state and resets the right stick.
            if (IsSingleJoystickMode && IsLocked && _draggingPuckRight)
            {
                _draggingPuckRight = false;
                base.ReleaseMouseCapture();
                CenterPuck();
                KeyboardSimulator.KeyUp(VK_Right_Up);
                KeyboardSimulator.KeyUp(VK_Right_Down);
                KeyboardSimulator.KeyUp(VK_Right_Left);
                KeyboardSimulator.KeyUp(VK_Right_Right);
                _lastHxRight = 0;
                _lastVyRight = 0;
                try { OutputRouter.ResetStick(true); } catch { }
            }
            else
            {
                StopControlDrag(s, e);
            }
        }

        private void StartControlDrag(object s, MouseButtonEventArgs e)
        {
            if (IsLocked) return;
            _draggingControl = true;
            // Measured in the parent's coordinates, so the reference stays fixed while the control
            // itself moves.
            _dragStartMouse = e.GetPosition(Parent as UIElement ?? this);
            _dragStartSelf = new Point(Canvas.GetLeft(this), Canvas.GetTop(this));
            if (double.IsNaN(_dragStartSelf.X)) _dragStartSelf.X = 0;
            if (double.IsNaN(_dragStartSelf.Y)) _dragStartSelf.Y = 0;
            // The control is raised above its siblings during the move and set to 100 afterwards.
            Panel.SetZIndex(this, 1000);
            base.CaptureMouse();
        }

        private void StopControlDrag(object s, MouseButtonEventArgs e)
        {
            if (!_draggingControl) return;
            _draggingControl = false;
            base.ReleaseMouseCapture();
            Panel.SetZIndex(this, 100);
            // Raised once at the end of the move, not on every step.
            PositionChanged?.Invoke(this, EventArgs.Empty);
        }

        private void OnMoveControl(object s, MouseEventArgs e)
        {
            if (!_draggingControl) return;
            if (Parent is not UIElement parent) return;
            // The new position is the start position plus the pointer's movement since the press;
            // for example, start (50,30) plus (+12,-5) gives (62,25).
            Vector delta = e.GetPosition(parent) - _dragStartMouse;
            double left = _dragStartSelf.X + delta.X;
            double top = _dragStartSelf.Y + delta.Y;
            Canvas.SetLeft(this, left);
            Canvas.SetTop(this, top);
        }

        /// <summary>
        /// An unset Canvas coordinate (NaN) is reported as 0.
        /// </summary>
        public (double, double) GetPosition()
        {
            double left = Canvas.GetLeft(this);
            double top = Canvas.GetTop(this);
            if (double.IsNaN(left)) left = 0;
            if (double.IsNaN(top)) top = 0;
            return (left, top);
        }

        /// <summary>
        /// Raises no PositionChanged; OverlayDragHelper reports the end of its move through the
        /// callback given in the constructor.
        /// </summary>
        public void SetPosition(double left, double top)
        {
            Canvas.SetLeft(this, left);
            Canvas.SetTop(this, top);
        }
        #endregion
    }
}
