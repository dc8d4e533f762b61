/*
 * Builds the whole configuration window in C# code. BuildLayout creates a three-row root grid
 * holding a draggable banner with window buttons, an overlay bar and a TabControl. It then calls
 * one builder per tab, in a fixed order that becomes the tab order, and finally sets the grid as
 * the window content. Controls are created, parented and stored in internal fields within single
 * expressions, through the static helpers Add, Label, Items, Page and Action, each of which
 * returns the element it was given so the calls can nest. Visible text comes from resource keys
 * set by reference, so a change of the resource dictionary relabels the window without rebuilding
 * it. Every field stays null until BuildLayout has assigned it, so code that reads a control must
 * run after BuildLayout.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;

namespace AccessibleGameControls.Windows;

/// <summary>
/// Fenêtre de configuration : bannière glissable, barre d'overlay et onglets
/// Général, Joysticks, D-Pad, Boutons, Profils, Sorties, Webcam, À propos.
/// </summary>
public partial class MainWindow : Window
{
    // ---------- Coque ----------
    internal Grid RootChromeGrid = null!;
    internal Grid BannerHeader = null!;
    internal TextBlock TxtWindowTitle = null!;
    internal Button BtnMin = null!;
    internal Button BtnMax = null!;
    internal Button BtnClose = null!;
    internal Button BtnShowOverlay = null!;
    internal Button BtnHideOverlay = null!;
    internal TextBlock TxtLicense = null!;
    /// <summary>
    /// Assigned in BuildLayout before any tab builder runs. Each builder passes this field to Page,
    /// which appends its TabItem here, so it must not be null at that point.
    /// </summary>
    internal TabControl Tabs = null!;

    // ---------- Général ----------
    internal TabItem TabGeneral = null!;
    /// <summary>
    /// BuildGeneralTab adds no items to this combo; it only attaches the SelectionChanged handler.
    /// </summary>
    internal ComboBox CmbLanguage = null!;
    internal CheckBox ChkAutostart = null!;
    internal ComboBox CmbTheme = null!;
    /// <summary>
    /// Every toggle button labelled with the shared key Ui.Pastille, in this tab and the others,
    /// shows the same resource text. The key alone therefore does not tell these buttons apart;
    /// only the field does.
    /// </summary>
    internal ToggleButton PastillePanicRelease = null!;
    internal Button BtnPanicRelease = null!;
    internal Expander ExpLicense = null!;
    internal TextBox TxtLicenseKey = null!;
    internal TextBlock TxtLicenseKeyMasked = null!;
    internal ToggleButton BtnToggleKeyVisibility = null!;
    internal TextBlock TxtPCUsage = null!;
    internal ToggleButton TogGeneralAdvanced = null!;
    internal ComboBox CmbInjectionMode = null!;
    internal CheckBox CbBlockClicks = null!;
    internal CheckBox CbAggressiveBlock = null!;

    // ---------- Joysticks ----------
    internal TabItem TabJoysticks = null!;
    internal ComboBox CmbJoystickTarget = null!;
    /// <summary>
    /// This is a plain Button with its own click handler, distinct from the ToggleButton
    /// TogJoyVisible declared on the next line.
    /// </summary>
    internal Button TogJoyVisible_Btn = null!;
    internal ToggleButton TogJoyVisible = null!;
    internal ToggleButton PastilleJoySize = null!;
    internal Slider SldJoySize = null!;
    internal TextBlock LblJoySize = null!;
    internal ToggleButton PastilleJoyOpacity = null!;
    internal Slider SldJoyOpacity = null!;
    internal TextBlock LblJoyOpacity = null!;
    internal CheckBox ChkJoyLock = null!;
    internal CheckBox ChkJoyDiag = null!;
    internal Slider SldJoyDead = null!;
    internal TextBlock LblJoyDead = null!;
    internal Slider SldJoySens = null!;
    internal TextBlock LblJoySens = null!;
    internal ToggleButton PastilleZoneMode = null!;
    internal CheckBox ChkZoneMode = null!;
    /// <summary>
    /// Parent panel of the zone profile, zone count, dwell and lock controls, all built as its
    /// children in BuildJoysticksTab.
    /// </summary>
    internal StackPanel PnlZoneOptions = null!;
    internal ComboBox CmbZoneProfile = null!;
    internal ComboBox CmbZoneCount = null!;
    internal CheckBox ChkDwellMode = null!;
    internal StackPanel PnlDwellDelay = null!;
    internal Slider SldDwellDelay = null!;
    internal TextBlock LblDwellDelay = null!;
    internal CheckBox ChkLockMode = null!;
    internal ToggleButton PastillePuckDwell = null!;
    internal CheckBox ChkPuckDwell = null!;
    internal StackPanel PnlPuckDwellDelay = null!;
    internal Slider SldPuckDwellDelay = null!;
    internal TextBlock LblPuckDwellDelay = null!;
    internal ToggleButton PastillePuckClickGrab = null!;
    internal CheckBox ChkPuckClickGrab = null!;
    internal ToggleButton PastilleSingleJoystick = null!;
    internal CheckBox ChkSingleJoystick = null!;
    /// <summary>
    /// Parent panel of both single-joystick profile combos, their eight direction boxes and the
    /// apply button.
    /// </summary>
    internal StackPanel PnlSingleJoystickOptions = null!;
    internal ComboBox CmbSingleLeftProfile = null!;
    internal TextBox TxtSingleLeftUp = null!;
    internal TextBox TxtSingleLeftDown = null!;
    internal TextBox TxtSingleLeftLeft = null!;
    internal TextBox TxtSingleLeftRight = null!;
    internal ComboBox CmbSingleRightProfile = null!;
    internal TextBox TxtSingleRightUp = null!;
    internal TextBox TxtSingleRightDown = null!;
    internal TextBox TxtSingleRightLeft = null!;
    internal TextBox TxtSingleRightRight = null!;
    internal Button BtnApplySingleJoyMap = null!;
    internal ComboBox CmbJoyProfile = null!;
    internal TextBox TxtJoyUp = null!;
    internal TextBox TxtJoyDown = null!;
    internal TextBox TxtJoyLeft = null!;
    internal TextBox TxtJoyRight = null!;
    internal Button BtnApplyJoyMap = null!;
    internal ToggleButton TogJoyAdvanced = null!;
    internal ComboBox CmbPuckShape = null!;
    internal TextBlock TxtPuckImageName = null!;
    internal TextBlock TxtJoyImageName = null!;
    internal CheckBox ChkJoyGlyph = null!;

    // ---------- D-Pad ----------
    internal TabItem TabDPad = null!;
    internal ComboBox CmbDpadDirections = null!;
    internal ComboBox CmbDpadProfile = null!;
    internal ToggleButton PastilleDpadSize = null!;
    internal Slider SldDpadSize = null!;
    internal ToggleButton PastilleDpadOpacity = null!;
    internal Slider SldDpadOpacity = null!;
    internal ToggleButton TogDpadVisible = null!;
    internal CheckBox ChkDpadLocked = null!;
    internal ToggleButton PastilleDpadMaintain = null!;
    internal CheckBox ChkDpadMaintain = null!;
    internal ToggleButton PastilleDpadTurbo = null!;
    internal CheckBox ChkDpadTurbo = null!;
    internal ToggleButton PastilleDpadDwell = null!;
    internal CheckBox ChkDpadDwell = null!;
    internal StackPanel PnlDpadDwellDelay = null!;
    internal Slider SldDpadDwellDelay = null!;
    internal TextBlock LblDpadDwellDelay = null!;

    // ---------- Boutons ----------
    internal TabItem TabButtons = null!;
    internal ComboBox CmbButtonCount = null!;
    internal ComboBox CmbButtonTarget = null!;
    internal ToggleButton PastilleSize = null!;
    internal Slider SldBtnSize = null!;
    internal ToggleButton PastilleOpacity = null!;
    internal Slider SldBtnOpacity = null!;
    internal ToggleButton TogBtnVisible = null!;
    internal CheckBox ChkBtnLock = null!;
    internal CheckBox ChkShowButtonNumbers = null!;
    internal ToggleButton PastilleMaintain = null!;
    internal CheckBox ChkBtnMaintain = null!;
    internal ToggleButton PastilleTurbo = null!;
    internal CheckBox ChkBtnTurbo = null!;
    internal Slider SldTurboHz = null!;
    internal TextBlock LblTurboHz = null!;
    internal ToggleButton PastilleSurvol = null!;
    internal CheckBox ChkBtnDwell = null!;
    internal StackPanel PnlBtnDwellDelay = null!;
    internal Slider SldBtnDwellDelay = null!;
    internal TextBlock LblBtnDwellDelay = null!;
    internal ComboBox CmbKeyCatalog = null!;
    internal CheckBox ChkMapCtrl = null!;
    internal CheckBox ChkMapAlt = null!;
    internal CheckBox ChkMapShift = null!;
    internal CheckBox ChkMapWin = null!;
    internal ComboBox CmbKeyCatalogRight = null!;
    internal CheckBox ChkMapCtrlRight = null!;
    internal CheckBox ChkMapAltRight = null!;
    internal CheckBox ChkMapShiftRight = null!;
    internal CheckBox ChkMapWinRight = null!;
    internal ComboBox CmbPadCatalog = null!;
    internal ComboBox CmbPadCatalogRight = null!;
    internal ToggleButton TogBtnMacro = null!;
    internal TextBlock TxtMacroEditing = null!;
    internal ComboBox CmbMacroTarget = null!;
    internal ListBox LstMacroSteps = null!;
    internal CheckBox ChkMacroCtrl = null!;
    internal CheckBox ChkMacroAlt = null!;
    internal CheckBox ChkMacroShift = null!;
    internal CheckBox ChkMacroWin = null!;
    internal ComboBox CmbMacroKey = null!;
    internal ComboBox CmbMacroPad = null!;
    /// <summary>
    /// Parent panel of the hold and pause sliders and the up, down and remove step buttons, which
    /// are all built inside it.
    /// </summary>
    internal StackPanel PnlMacroStepEdit = null!;
    internal Slider SldMacroHold = null!;
    internal TextBlock LblMacroHold = null!;
    internal Slider SldMacroPause = null!;
    internal TextBlock LblMacroPause = null!;
    internal CheckBox ChkMacroRepeat = null!;
    internal ToggleButton TogBtnAdvanced = null!;
    internal ComboBox CmbBtnShape = null!;
    internal TextBlock TxtBtnImageName = null!;
    internal Button BtnRecenterBtn = null!;
    internal Button BtnHighlightAll = null!;

    // ---------- Profils ----------
    internal TabItem TabProfiles = null!;
    internal TextBox TxtProfileName = null!;
    internal TextBlock TxtActiveProfile = null!;
    internal TextBlock TxtProfileStatus = null!;
    internal ToggleButton TogProfileSharing = null!;
    internal ListBox LstProfiles = null!;

    // ---------- Sorties ----------
    internal TabItem TabOutputs = null!;
    internal TextBlock TxtEffectiveOutput = null!;
    internal ToggleButton PastilleOutputMode = null!;
    internal ComboBox CmbOutputMode = null!;
    internal ToggleButton PastilleAutoFollow = null!;
    internal CheckBox ChkAutoFollow = null!;
    internal ComboBox CmbFallback = null!;
    internal TextBlock TxtViGEmStatus = null!;
    internal Button BtnRefreshViGEm = null!;
    internal Button BtnOpenDependencies = null!;
    internal TextBlock TxtPadStatus = null!;
    internal Button BtnPadConnect = null!;
    internal Button BtnPadDisconnect = null!;
    internal Button BtnPadTestA = null!;
    internal Button BtnPadTestB = null!;

    // ---------- Webcam ----------
    internal TabItem TabWebcam = null!;
    internal ToggleButton PastilleWebcam = null!;
    internal CheckBox ChkWebcamEnabled = null!;
    internal ComboBox CmbWebcamIndex = null!;
    internal TextBlock TxtWebcamStatus = null!;
    internal Image ImgWebcamPreview = null!;
    internal ProgressBar PbWebcamMotion = null!;
    /// <summary>
    /// An Ellipse from System.Windows.Shapes, created at 16 by 16 with a mid-grey fill.
    /// </summary>
    internal Ellipse DotWebcamTrigger = null!;
    internal ListBox LstWebZones = null!;
    internal Button BtnWebZoneAdd = null!;
    internal Button BtnWebZoneRemove = null!;
    internal TextBox TxtWebZoneName = null!;
    internal Slider SldWebZoneX = null!;
    internal TextBox TxtWebZoneX = null!;
    internal Slider SldWebZoneY = null!;
    internal TextBox TxtWebZoneY = null!;
    internal Slider SldWebZoneW = null!;
    internal TextBox TxtWebZoneW = null!;
    internal Slider SldWebZoneH = null!;
    internal TextBox TxtWebZoneH = null!;
    internal Slider SldWebSensitivity = null!;
    internal TextBox TxtWebSensitivity = null!;
    internal Slider SldWebCooldown = null!;
    internal TextBox TxtWebCooldown = null!;
    internal ComboBox CmbWebActionType = null!;
    internal ComboBox CmbWebMouseAction = null!;
    internal ComboBox CmbWebcamKey = null!;

    // ---------- À propos ----------
    internal TabItem TabAbout = null!;
    internal TextBlock TxtAboutVersion = null!;

    /// <summary>Construit l'arbre visuel de la fenêtre et branche ses événements.</summary>
    private void BuildLayout()
    {
        // The first two rows size to their content (banner, then overlay bar). The third is a
        // default RowDefinition of one star, so the tabs take all remaining height.
        RootChromeGrid = new Grid();
        RootChromeGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        RootChromeGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        RootChromeGrid.RowDefinitions.Add(new RowDefinition());

        // Bannière glissable + boutons de fenêtre
        BannerHeader = Add(RootChromeGrid, new Grid());
        Grid.SetRow(BannerHeader, 0);
        // ButtonBase marks its own left-button presses as handled, so presses on the caption
        // buttons below do not reach this drag handler.
        BannerHeader.MouseLeftButtonDown += BannerHeader_MouseLeftButtonDown;
        // BannerHeader has no column definitions, so the title and the caption panel share one
        // cell. The caption panel is right-aligned so that it sits opposite the title.
        TxtWindowTitle = Label(Add(BannerHeader, new TextBlock { VerticalAlignment = VerticalAlignment.Center }), "App.Name");
        // The window Title follows the same App.Name resource as the banner text, so both change
        // together when the dictionary changes.
        SetResourceReference(TitleProperty, "App.Name");
        var caption = Add(BannerHeader, new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right });
        BtnMin = Label(Add(caption, new Button()), "Ui.BtnMin");
        BtnMin.Click += BtnMin_Click;
        BtnMax = Label(Add(caption, new Button()), "Ui.BtnMax");
        BtnMax.Click += BtnMax_Click;
        BtnClose = Label(Add(caption, new Button()), "Ui.BtnClose");
        BtnClose.Click += BtnClose_Click;

        // Barre overlay
        var overlayBar = Add(RootChromeGrid, new StackPanel { Orientation = Orientation.Horizontal });
        Grid.SetRow(overlayBar, 1);
        BtnShowOverlay = Label(Add(overlayBar, new Button()), "Ui.BtnShowOverlay");
        BtnShowOverlay.Click += BtnShowOverlay_Click;
        BtnHideOverlay = Label(Add(overlayBar, new Button()), "Ui.BtnHideOverlay");
        BtnHideOverlay.Click += BtnHideOverlay_Click;
        // No resource key is set on TxtLicense here, so its text starts empty.
        TxtLicense = Add(overlayBar, new TextBlock { VerticalAlignment = VerticalAlignment.Center });

        // Must be created before the tab builders below run, because each of them passes this
        // field to Page.
        Tabs = Add(RootChromeGrid, new TabControl());
        Grid.SetRow(Tabs, 2);

        // The call order fixes the tab order: Page appends each TabItem to Tabs.Items as it is
        // built, so moving a call moves its tab.
        BuildGeneralTab();
        BuildJoysticksTab();
        BuildDpadTab();
        BuildButtonsTab();
        BuildProfilesTab();
        BuildOutputsTab();
        BuildWebcamTab();
        BuildAboutTab();

        // The grid becomes the window content only after every tab builder has run.
        Content = RootChromeGrid;
    }

    /// <summary>
    /// Builds the General page from top to bottom; the controls appear in the page's StackPanel in
    /// the order they are added.
    /// </summary>
    private void BuildGeneralTab()
    {
        TabGeneral = Label(new TabItem(), "Ui.TabGeneral");
        var page = Page(Tabs, TabGeneral);

        CmbLanguage = Add(page, new ComboBox());
        CmbLanguage.SelectionChanged += CmbLanguage_SelectionChanged;
        ChkAutostart = Label(Add(page, new CheckBox()), "Ui.ChkAutostart");
        // The item texts come from the keys Ui.Theme.Light through Ui.Theme.Red. Each item's Tag
        // keeps the bare name, such as Dark, whatever the current language.
        CmbTheme = Items(Add(page, new ComboBox()), "Ui.Theme.", "Light", "Dark", "Green", "Pink", "Purple", "Orange", "Blue", "Red");
        PastillePanicRelease = Label(Add(page, new ToggleButton()), "Ui.Pastille");
        BtnPanicRelease = Label(Add(page, new Button()), "Ui.BtnPanicRelease");
        BtnPanicRelease.Click += BtnPanicRelease_Click;

        // Licence
        var license = new StackPanel();
        ExpLicense = Label(Add(page, new Expander { Content = license }), "Ui.ExpLicense");
        TxtLicenseKey = Add(license, new TextBox());
        TxtLicenseKeyMasked = Add(license, new TextBlock());
        BtnToggleKeyVisibility = Label(Add(license, new ToggleButton()), "Ui.BtnToggleKeyVisibility");
        // Checked and Unchecked both go to one handler, which therefore sees every change of
        // IsChecked in either direction.
        BtnToggleKeyVisibility.Checked += BtnToggleKeyVisibility_Changed;
        BtnToggleKeyVisibility.Unchecked += BtnToggleKeyVisibility_Changed;
        // Action labels this button with the key Ui.Activate_Click, which it derives from the
        // handler's name.
        Action(license, Activate_Click);
        TxtPCUsage = Add(license, new TextBlock());

        // Avancé
        TogGeneralAdvanced = Label(Add(page, new ToggleButton()), "Ui.TogGeneralAdvanced");
        // Gives three items keyed Ui.Injection.Compat, Ui.Injection.Scancode and
        // Ui.Injection.Legacy, with the bare names kept as Tags.
        CmbInjectionMode = Items(Add(page, new ComboBox()), "Ui.Injection.", "Compat", "Scancode", "Legacy");
        CbBlockClicks = Label(Add(page, new CheckBox()), "Ui.CbBlockClicks");
        CbAggressiveBlock = Label(Add(page, new CheckBox()), "Ui.CbAggressiveBlock");
        // Places a button keyed Ui.Quit_Click at the very end of the General page, below the
        // advanced options.
        Action(page, Quit_Click);
    }

    /// <summary>
    /// Builds the Joysticks page in sections: target and visibility, size and behaviour sliders,
    /// zone mode, puck dwell and grab, single joystick, keyboard mapping, then appearance. The zone
    /// and single-joystick sections nest their controls in their own StackPanels.
    /// </summary>
    private void BuildJoysticksTab()
    {
        TabJoysticks = Label(new TabItem(), "Ui.TabJoysticks");
        var page = Page(Tabs, TabJoysticks);

        // Item keys are Ui.Target.Left, Ui.Target.Right and Ui.Target.Both; the Tags are Left,
        // Right and Both.
        CmbJoystickTarget = Items(Add(page, new ComboBox()), "Ui.Target.", "Left", "Right", "Both");
        TogJoyVisible_Btn = Label(Add(page, new Button()), "Ui.TogJoyVisible_Btn");
        TogJoyVisible_Btn.Click += TogJoyVisible_BtnClick;
        TogJoyVisible = Label(Add(page, new ToggleButton()), "Ui.TogJoyVisible");
        Action(page, RecenterJoy_Click);

        PastilleJoySize = Label(Add(page, new ToggleButton()), "Ui.Pastille");
        // The range is 80 to 320. Value starts at 80, because RangeBase coerces its default of 0
        // up to Minimum.
        SldJoySize = Add(page, new Slider { Minimum = 80, Maximum = 320 });
        LblJoySize = Add(page, new TextBlock());
        PastilleJoyOpacity = Label(Add(page, new ToggleButton()), "Ui.Pastille");
        // The range is 0.2 to 1, so the default Value of 0 is coerced to 0.2 at creation.
        SldJoyOpacity = Add(page, new Slider { Minimum = 0.2, Maximum = 1 });
        LblJoyOpacity = Add(page, new TextBlock());
        ChkJoyLock = Label(Add(page, new CheckBox()), "Ui.ChkJoyLock");
        ChkJoyDiag = Label(Add(page, new CheckBox()), "Ui.ChkJoyDiag");
        // One handler receives both the Checked and the Unchecked transition of the diagonal box.
        ChkJoyDiag.Checked += ChkJoyDiag_Changed;
        ChkJoyDiag.Unchecked += ChkJoyDiag_Changed;
        // Dead-zone slider from 0 to 60; its Value starts at 0.
        SldJoyDead = Add(page, new Slider { Minimum = 0, Maximum = 60 });
        LblJoyDead = Add(page, new TextBlock());
        // Sensitivity slider from 0.5 to 2; its Value starts at 0.5 through coercion.
        SldJoySens = Add(page, new Slider { Minimum = 0.5, Maximum = 2 });
        LblJoySens = Add(page, new TextBlock());

        // Mode zones
        PastilleZoneMode = Label(Add(page, new ToggleButton()), "Ui.Pastille");
        ChkZoneMode = Label(Add(page, new CheckBox()), "Ui.ChkZoneMode");
        ChkZoneMode.Checked += ChkZoneMode_Changed;
        ChkZoneMode.Unchecked += ChkZoneMode_Changed;
        PnlZoneOptions = Add(page, new StackPanel());
        CmbZoneProfile = Items(Add(PnlZoneOptions, new ComboBox()), "Ui.Profile.", "Arrows", "ZQSD", "WASD", "Custom");
        CmbZoneProfile.SelectionChanged += CmbZoneProfile_SelectionChanged;
        // With a null prefix, the items show the literal strings 4 and 8. Those same strings are
        // their Tags, and they are not translated.
        CmbZoneCount = Items(Add(PnlZoneOptions, new ComboBox()), null, "4", "8");
        CmbZoneCount.SelectionChanged += CmbZoneCount_Changed;
        ChkDwellMode = Label(Add(PnlZoneOptions, new CheckBox()), "Ui.ChkDwellMode");
        ChkDwellMode.Checked += ChkDwellMode_Changed;
        ChkDwellMode.Unchecked += ChkDwellMode_Changed;
        PnlDwellDelay = Add(PnlZoneOptions, new StackPanel());
        // Minimum, Maximum and then Value are set in the initializer, so 1.0 lands inside 0.5 to
        // 5. Because ValueChanged is attached only on the next line, that initial value does not
        // call SldDwellDelay_Changed, and nothing here fills LblDwellDelay.
        SldDwellDelay = Add(PnlDwellDelay, new Slider { Minimum = 0.5, Maximum = 5, Value = 1.0 });
        SldDwellDelay.ValueChanged += SldDwellDelay_Changed;
        LblDwellDelay = Add(PnlDwellDelay, new TextBlock());
        ChkLockMode = Label(Add(PnlZoneOptions, new CheckBox()), "Ui.ChkLockMode");
        ChkLockMode.Checked += ChkLockMode_Changed;
        ChkLockMode.Unchecked += ChkLockMode_Changed;

        // Survol du palet
        PastillePuckDwell = Label(Add(page, new ToggleButton()), "Ui.Pastille");
        ChkPuckDwell = Label(Add(page, new CheckBox()), "Ui.ChkPuckDwell");
        ChkPuckDwell.Checked += ChkPuckDwell_Changed;
        ChkPuckDwell.Unchecked += ChkPuckDwell_Changed;
        PnlPuckDwellDelay = Add(page, new StackPanel());
        // The same pattern as the zone dwell slider: it starts at 1.0 within 0.5 to 5 before its
        // handler is attached, so the handler is not called at build time.
        SldPuckDwellDelay = Add(PnlPuckDwellDelay, new Slider { Minimum = 0.5, Maximum = 5, Value = 1.0 });
        SldPuckDwellDelay.ValueChanged += SldPuckDwellDelay_Changed;
        LblPuckDwellDelay = Add(PnlPuckDwellDelay, new TextBlock());
        PastillePuckClickGrab = Label(Add(page, new ToggleButton()), "Ui.Pastille");
        ChkPuckClickGrab = Label(Add(page, new CheckBox()), "Ui.ChkPuckClickGrab");
        ChkPuckClickGrab.Checked += ChkPuckClickGrab_Changed;
        ChkPuckClickGrab.Unchecked += ChkPuckClickGrab_Changed;

        // Joystick unique
        PastilleSingleJoystick = Label(Add(page, new ToggleButton()), "Ui.Pastille");
        ChkSingleJoystick = Label(Add(page, new CheckBox()), "Ui.ChkSingleJoystick");
        ChkSingleJoystick.Checked += ChkSingleJoystick_Changed;
        ChkSingleJoystick.Unchecked += ChkSingleJoystick_Changed;
        PnlSingleJoystickOptions = Add(page, new StackPanel());
        // Offers only Arrows, ZQSD and WASD, without the Custom entry that CmbJoyProfile has.
        CmbSingleLeftProfile = Items(Add(PnlSingleJoystickOptions, new ComboBox()), "Ui.Profile.", "Arrows", "ZQSD", "WASD");
        CmbSingleLeftProfile.SelectionChanged += CmbSingleLeftProfile_SelectionChanged;
        // The four boxes for each side are added in the order up, down, left, right.
        TxtSingleLeftUp = Add(PnlSingleJoystickOptions, new TextBox());
        TxtSingleLeftDown = Add(PnlSingleJoystickOptions, new TextBox());
        TxtSingleLeftLeft = Add(PnlSingleJoystickOptions, new TextBox());
        TxtSingleLeftRight = Add(PnlSingleJoystickOptions, new TextBox());
        CmbSingleRightProfile = Items(Add(PnlSingleJoystickOptions, new ComboBox()), "Ui.Profile.", "Arrows", "ZQSD", "WASD");
        CmbSingleRightProfile.SelectionChanged += CmbSingleRightProfile_SelectionChanged;
        TxtSingleRightUp = Add(PnlSingleJoystickOptions, new TextBox());
        TxtSingleRightDown = Add(PnlSingleJoystickOptions, new TextBox());
        TxtSingleRightLeft = Add(PnlSingleJoystickOptions, new TextBox());
        TxtSingleRightRight = Add(PnlSingleJoystickOptions, new TextBox());
        BtnApplySingleJoyMap = Label(Add(PnlSingleJoystickOptions, new Button()), "Ui.BtnApplySingleJoyMap");
        BtnApplySingleJoyMap.Click += BtnApplySingleJoyMap_Click;

        // Mapping clavier du joystick
        CmbJoyProfile = Items(Add(page, new ComboBox()), "Ui.Profile.", "Arrows", "ZQSD", "WASD", "Custom");
        CmbJoyProfile.SelectionChanged += CmbJoyProfile_SelectionChanged;
        TxtJoyUp = Add(page, new TextBox());
        TxtJoyDown = Add(page, new TextBox());
        TxtJoyLeft = Add(page, new TextBox());
        TxtJoyRight = Add(page, new TextBox());
        // This uses Label rather than Action, so its key is Ui.BtnApplyJoyMap and does not follow
        // the handler name ApplyJoyMap_Click.
        BtnApplyJoyMap = Label(Add(page, new Button()), "Ui.BtnApplyJoyMap");
        BtnApplyJoyMap.Click += ApplyJoyMap_Click;

        // Avancé : apparence
        TogJoyAdvanced = Label(Add(page, new ToggleButton()), "Ui.TogJoyAdvanced");
        // Seven shape items keyed Ui.Shape.Rounded through Ui.Shape.Heart; the Tags keep the bare
        // names.
        CmbPuckShape = Items(Add(page, new ComboBox()), "Ui.Shape.", "Rounded", "Circle", "Square", "Octagon", "Hexagon", "Star", "Heart");
        CmbPuckShape.SelectionChanged += CmbPuckShape_SelectionChanged;
        // Action keys these buttons Ui.BtnPuckImagePick_Click and Ui.BtnPuckImageClear_Click. The
        // buttons it returns are not stored in fields.
        Action(page, BtnPuckImagePick_Click);
        Action(page, BtnPuckImageClear_Click);
        TxtPuckImageName = Add(page, new TextBlock());
        Action(page, BtnJoyImagePick_Click);
        Action(page, BtnJoyImageClear_Click);
        TxtJoyImageName = Add(page, new TextBlock());
        ChkJoyGlyph = Label(Add(page, new CheckBox()), "Ui.ChkJoyGlyph");
        ChkJoyGlyph.Checked += ChkJoyGlyph_Changed;
        ChkJoyGlyph.Unchecked += ChkJoyGlyph_Changed;
    }

    /// <summary>
    /// Builds the D-Pad page. Unlike the other tabs, its toggles attach separate Checked and
    /// Unchecked handlers instead of one shared handler.
    /// </summary>
    private void BuildDpadTab()
    {
        TabDPad = Label(new TabItem(), "Ui.TabDPad");
        var page = Page(Tabs, TabDPad);

        // The literal items 4 and 8 serve as both text and Tag.
        CmbDpadDirections = Items(Add(page, new ComboBox()), null, "4", "8");
        CmbDpadDirections.SelectionChanged += CmbDpadDirections_SelectionChanged;
        CmbDpadProfile = Items(Add(page, new ComboBox()), "Ui.Profile.", "Arrows", "ZQSD", "WASD", "Custom");
        CmbDpadProfile.SelectionChanged += CmbDpadProfile_SelectionChanged;
        PastilleDpadSize = Label(Add(page, new ToggleButton()), "Ui.Pastille");
        // The range is 48 to 320 and the Value is coerced to 48. That coercion happens before
        // ValueChanged is attached, so the handler does not see it.
        SldDpadSize = Add(page, new Slider { Minimum = 48, Maximum = 320 });
        SldDpadSize.ValueChanged += SldDpadSize_ValueChanged;
        PastilleDpadOpacity = Label(Add(page, new ToggleButton()), "Ui.Pastille");
        // The range is 0.2 to 1, and the starting value is 0.2.
        SldDpadOpacity = Add(page, new Slider { Minimum = 0.2, Maximum = 1 });
        SldDpadOpacity.ValueChanged += SldDpadOpacity_ValueChanged;
        TogDpadVisible = Label(Add(page, new ToggleButton()), "Ui.TogDpadVisible");
        // Showing and hiding go to two distinct handlers, one per transition.
        TogDpadVisible.Checked += TogDpadVisible_Checked;
        TogDpadVisible.Unchecked += TogDpadVisible_Unchecked;
        ChkDpadLocked = Label(Add(page, new CheckBox()), "Ui.ChkDpadLocked");
        ChkDpadLocked.Checked += ChkDpadLocked_Checked;
        ChkDpadLocked.Unchecked += ChkDpadLocked_Unchecked;
        PastilleDpadMaintain = Label(Add(page, new ToggleButton()), "Ui.Pastille");
        ChkDpadMaintain = Label(Add(page, new CheckBox()), "Ui.ChkDpadMaintain");
        ChkDpadMaintain.Checked += ChkDpadMaintain_Checked;
        ChkDpadMaintain.Unchecked += ChkDpadMaintain_Unchecked;
        PastilleDpadTurbo = Label(Add(page, new ToggleButton()), "Ui.Pastille");
        ChkDpadTurbo = Label(Add(page, new CheckBox()), "Ui.ChkDpadTurbo");
        ChkDpadTurbo.Checked += ChkDpadTurbo_Checked;
        ChkDpadTurbo.Unchecked += ChkDpadTurbo_Unchecked;
        PastilleDpadDwell = Label(Add(page, new ToggleButton()), "Ui.Pastille");
        ChkDpadDwell = Label(Add(page, new CheckBox()), "Ui.ChkDpadDwell");
        ChkDpadDwell.Checked += ChkDpadDwell_Changed;
        ChkDpadDwell.Unchecked += ChkDpadDwell_Changed;
        PnlDpadDwellDelay = Add(page, new StackPanel());
        // Dwell delay starts at 1.0 within 0.5 to 5, set before its handler is attached.
        SldDpadDwellDelay = Add(PnlDpadDwellDelay, new Slider { Minimum = 0.5, Maximum = 5, Value = 1.0 });
        SldDpadDwellDelay.ValueChanged += SldDpadDwellDelay_ValueChanged;
        LblDpadDwellDelay = Add(PnlDpadDwellDelay, new TextBlock());
    }

    /// <summary>
    /// Builds the Buttons page: count and target selectors, size, opacity and behaviour options,
    /// left and right keyboard mappings, pad mappings, the macro editor and appearance settings.
    /// </summary>
    private void BuildButtonsTab()
    {
        TabButtons = Label(new TabItem(), "Ui.TabButtons");
        var page = Page(Tabs, TabButtons);

        // This method adds no items to CmbButtonCount or CmbButtonTarget.
        CmbButtonCount = Add(page, new ComboBox());
        Action(page, AddButton_Click);
        Action(page, RemoveButton_Click);
        CmbButtonTarget = Add(page, new ComboBox());
        PastilleSize = Label(Add(page, new ToggleButton()), "Ui.Pastille");
        // The range is 24 to 320, a lower floor than the joystick's 80 or the D-pad's 48.
        SldBtnSize = Add(page, new Slider { Minimum = 24, Maximum = 320 });
        PastilleOpacity = Label(Add(page, new ToggleButton()), "Ui.Pastille");
        // The range is 0.05 to 1, so buttons can be made much fainter than the joystick or D-pad,
        // whose floor is 0.2.
        SldBtnOpacity = Add(page, new Slider { Minimum = 0.05, Maximum = 1 });
        TogBtnVisible = Label(Add(page, new ToggleButton()), "Ui.TogBtnVisible");
        ChkBtnLock = Label(Add(page, new CheckBox()), "Ui.ChkBtnLock");
        ChkShowButtonNumbers = Label(Add(page, new CheckBox()), "Ui.ChkShowButtonNumbers");
        PastilleMaintain = Label(Add(page, new ToggleButton()), "Ui.Pastille");
        ChkBtnMaintain = Label(Add(page, new CheckBox()), "Ui.ChkBtnMaintain");
        PastilleTurbo = Label(Add(page, new ToggleButton()), "Ui.Pastille");
        ChkBtnTurbo = Label(Add(page, new CheckBox()), "Ui.ChkBtnTurbo");
        // The range is 2 to 30 with an initial Value of 12, which lies inside it.
        SldTurboHz = Add(page, new Slider { Minimum = 2, Maximum = 30, Value = 12 });
        LblTurboHz = Add(page, new TextBlock());
        PastilleSurvol = Label(Add(page, new ToggleButton()), "Ui.Pastille");
        ChkBtnDwell = Label(Add(page, new CheckBox()), "Ui.ChkBtnDwell");
        ChkBtnDwell.Checked += ChkBtnDwell_Changed;
        ChkBtnDwell.Unchecked += ChkBtnDwell_Changed;
        PnlBtnDwellDelay = Add(page, new StackPanel());
        SldBtnDwellDelay = Add(PnlBtnDwellDelay, new Slider { Minimum = 0.5, Maximum = 5, Value = 1.0 });
        SldBtnDwellDelay.ValueChanged += SldBtnDwellDelay_Changed;
        LblBtnDwellDelay = Add(PnlBtnDwellDelay, new TextBlock());

        // Mapping clavier (clic gauche / clic droit)
        CmbKeyCatalog = Add(page, new ComboBox());
        CmbKeyCatalog.SelectionChanged += CmbKeyCatalog_SelectionChanged;
        Action(page, SaveButtonMapping_Click);
        ChkMapCtrl = Label(Add(page, new CheckBox()), "Ui.ChkMapCtrl");
        ChkMapAlt = Label(Add(page, new CheckBox()), "Ui.ChkMapAlt");
        ChkMapShift = Label(Add(page, new CheckBox()), "Ui.ChkMapShift");
        ChkMapWin = Label(Add(page, new CheckBox()), "Ui.ChkMapWin");
        CmbKeyCatalogRight = Add(page, new ComboBox());
        CmbKeyCatalogRight.SelectionChanged += CmbKeyCatalogRight_SelectionChanged;
        Action(page, SaveButtonRightMapping_Click);
        ChkMapCtrlRight = Label(Add(page, new CheckBox()), "Ui.ChkMapCtrlRight");
        ChkMapAltRight = Label(Add(page, new CheckBox()), "Ui.ChkMapAltRight");
        ChkMapShiftRight = Label(Add(page, new CheckBox()), "Ui.ChkMapShiftRight");
        ChkMapWinRight = Label(Add(page, new CheckBox()), "Ui.ChkMapWinRight");

        // Mapping manette
        CmbPadCatalog = Add(page, new ComboBox());
        Action(page, SavePadMapping_Click);
        CmbPadCatalogRight = Add(page, new ComboBox());
        Action(page, SavePadRightMapping_Click);

        // Macros
        TogBtnMacro = Label(Add(page, new ToggleButton()), "Ui.TogBtnMacro");
        Action(page, BtnMacroLocate_Click);
        TxtMacroEditing = Add(page, new TextBlock());
        // The prefix Lbl.MacroTarget has no trailing dot, so the item keys are Lbl.MacroTargetLeft
        // and Lbl.MacroTargetRight; the Tags stay Left and Right.
        CmbMacroTarget = Items(Add(page, new ComboBox()), "Lbl.MacroTarget", "Left", "Right");
        CmbMacroTarget.SelectionChanged += CmbMacroTarget_Changed;
        LstMacroSteps = Add(page, new ListBox());
        LstMacroSteps.SelectionChanged += LstMacroSteps_SelectionChanged;
        ChkMacroCtrl = Label(Add(page, new CheckBox()), "Ui.ChkMacroCtrl");
        ChkMacroAlt = Label(Add(page, new CheckBox()), "Ui.ChkMacroAlt");
        ChkMacroShift = Label(Add(page, new CheckBox()), "Ui.ChkMacroShift");
        ChkMacroWin = Label(Add(page, new CheckBox()), "Ui.ChkMacroWin");
        CmbMacroKey = Add(page, new ComboBox());
        Action(page, BtnMacroAddKey_Click);
        CmbMacroPad = Add(page, new ComboBox());
        Action(page, BtnMacroAddPad_Click);
        PnlMacroStepEdit = Add(page, new StackPanel());
        // Hold runs from 10 to 2000 and starts at 10. Pause runs from 0 to 3000 and starts at 0.
        // Both handlers are attached after creation.
        SldMacroHold = Add(PnlMacroStepEdit, new Slider { Minimum = 10, Maximum = 2000 });
        SldMacroHold.ValueChanged += SldMacroHold_Changed;
        LblMacroHold = Add(PnlMacroStepEdit, new TextBlock());
        SldMacroPause = Add(PnlMacroStepEdit, new Slider { Minimum = 0, Maximum = 3000 });
        SldMacroPause.ValueChanged += SldMacroPause_Changed;
        LblMacroPause = Add(PnlMacroStepEdit, new TextBlock());
        // The up, down and remove buttons go inside PnlMacroStepEdit, so they sit together with
        // the hold and pause controls.
        Action(PnlMacroStepEdit, BtnMacroUp_Click);
        Action(PnlMacroStepEdit, BtnMacroDown_Click);
        Action(PnlMacroStepEdit, BtnMacroRemove_Click);
        ChkMacroRepeat = Label(Add(page, new CheckBox()), "Ui.ChkMacroRepeat");
        ChkMacroRepeat.Checked += ChkMacroRepeat_Changed;
        ChkMacroRepeat.Unchecked += ChkMacroRepeat_Changed;
        // The clear button is added to the page, after the repeat box, outside the step panel.
        Action(page, BtnMacroClear_Click);

        // Avancé : apparence
        TogBtnAdvanced = Label(Add(page, new ToggleButton()), "Ui.TogBtnAdvanced");
        CmbBtnShape = Items(Add(page, new ComboBox()), "Ui.Shape.", "Rounded", "Circle", "Square", "Octagon", "Hexagon", "Star", "Heart");
        CmbBtnShape.SelectionChanged += CmbBtnShape_SelectionChanged;
        Action(page, BtnBtnImagePick_Click);
        Action(page, BtnBtnImageClear_Click);
        TxtBtnImageName = Add(page, new TextBlock());
        // Label is used here instead of Action, so the key Ui.BtnRecenterBtn is fixed and
        // independent of the name RecenterBtn_Click.
        BtnRecenterBtn = Label(Add(page, new Button()), "Ui.BtnRecenterBtn");
        BtnRecenterBtn.Click += RecenterBtn_Click;
        BtnHighlightAll = Label(Add(page, new Button()), "Ui.BtnHighlightAll");
        BtnHighlightAll.Click += HighlightAll_Click;
    }

    /// <summary>
    /// Builds the Profiles page: a name box with save, load, delete and open-folder buttons, status
    /// texts, the sharing toggle with its export, import and duplicate buttons, then the profile
    /// list.
    /// </summary>
    private void BuildProfilesTab()
    {
        TabProfiles = Label(new TabItem(), "Ui.TabProfiles");
        var page = Page(Tabs, TabProfiles);

        TxtProfileName = Add(page, new TextBox());
        // The four Action buttons are keyed Ui.BtnProfileSave_Click, Ui.BtnProfileLoad_Click,
        // Ui.BtnProfileDelete_Click and Ui.BtnProfileOpenFolder_Click, and they appear in that
        // order below the name box.
        Action(page, BtnProfileSave_Click);
        Action(page, BtnProfileLoad_Click);
        Action(page, BtnProfileDelete_Click);
        Action(page, BtnProfileOpenFolder_Click);
        TxtActiveProfile = Add(page, new TextBlock());
        TxtProfileStatus = Add(page, new TextBlock());
        TogProfileSharing = Label(Add(page, new ToggleButton()), "Ui.TogProfileSharing");
        Action(page, BtnProfileExport_Click);
        Action(page, BtnProfileImport_Click);
        Action(page, BtnProfileDuplicate_Click);
        // Added last on the page; no items or handlers are attached to it here.
        LstProfiles = Add(page, new ListBox());
    }

    /// <summary>
    /// Builds the Outputs page: the effective-output text, the output mode and fallback selectors,
    /// and the status texts and buttons for the virtual pad.
    /// </summary>
    private void BuildOutputsTab()
    {
        TabOutputs = Label(new TabItem(), "Ui.TabOutputs");
        var page = Page(Tabs, TabOutputs);

        TxtEffectiveOutput = Add(page, new TextBlock());
        PastilleOutputMode = Label(Add(page, new ToggleButton()), "Ui.Pastille");
        // This prefix has no Ui. part, so the keys are Output.Keyboard, Output.Mouse and
        // Output.XInput.
        CmbOutputMode = Items(Add(page, new ComboBox()), "Output.", "Keyboard", "Mouse", "XInput");
        PastilleAutoFollow = Label(Add(page, new ToggleButton()), "Ui.Pastille");
        ChkAutoFollow = Label(Add(page, new CheckBox()), "Ui.ChkAutoFollow");
        // The fallback offers only Keyboard and Mouse, and uses the same Output. keys as the first
        // two mode items.
        CmbFallback = Items(Add(page, new ComboBox()), "Output.", "Keyboard", "Mouse");
        TxtViGEmStatus = Add(page, new TextBlock());
        BtnRefreshViGEm = Label(Add(page, new Button()), "Ui.BtnRefreshViGEm");
        BtnOpenDependencies = Label(Add(page, new Button()), "Ui.BtnOpenDependencies");
        TxtPadStatus = Add(page, new TextBlock());
        BtnPadConnect = Label(Add(page, new Button()), "Ui.BtnPadConnect");
        BtnPadDisconnect = Label(Add(page, new Button()), "Ui.BtnPadDisconnect");
        BtnPadTestA = Label(Add(page, new Button()), "Ui.BtnPadTestA");
        BtnPadTestB = Label(Add(page, new Button()), "Ui.BtnPadTestB");
    }

    /// <summary>
    /// Builds the Webcam page: enable box and camera index, status, preview image and motion
    /// indicators, then the zone list with its geometry, sensitivity, cooldown and triggered-action
    /// controls.
    /// </summary>
    private void BuildWebcamTab()
    {
        TabWebcam = Label(new TabItem(), "Ui.TabWebcam");
        var page = Page(Tabs, TabWebcam);

        PastilleWebcam = Label(Add(page, new ToggleButton()), "Ui.Pastille");
        ChkWebcamEnabled = Label(Add(page, new CheckBox()), "Ui.ChkWebcamEnabled");
        ChkWebcamEnabled.Checked += ChkWebcamEnabled_Changed;
        ChkWebcamEnabled.Unchecked += ChkWebcamEnabled_Changed;
        // The literal items 0 to 3 are both the shown text and the Tag.
        CmbWebcamIndex = Items(Add(page, new ComboBox()), null, "0", "1", "2", "3");
        CmbWebcamIndex.SelectionChanged += CmbWebcamIndex_Changed;
        TxtWebcamStatus = Add(page, new TextBlock());
        ImgWebcamPreview = Add(page, new Image());
        PbWebcamMotion = Add(page, new ProgressBar());
        // Width and Height are set because a Shape has no content size of its own and would
        // otherwise collapse in the StackPanel.
        DotWebcamTrigger = Add(page, new Ellipse { Width = 16, Height = 16, Fill = new SolidColorBrush(Color.FromRgb(0x66, 0x66, 0x66)) });

        // Zones
        LstWebZones = Add(page, new ListBox());
        LstWebZones.SelectionChanged += LstWebZones_Changed;
        BtnWebZoneAdd = Label(Add(page, new Button()), "Ui.BtnWebZoneAdd");
        BtnWebZoneAdd.Click += BtnWebZoneAdd_Click;
        BtnWebZoneRemove = Label(Add(page, new Button()), "Ui.BtnWebZoneRemove");
        BtnWebZoneRemove.Click += BtnWebZoneRemove_Click;
        TxtWebZoneName = Add(page, new TextBox());
        // Name edits reach the handler on LostFocus and on KeyDown, not on every text change.
        TxtWebZoneName.LostFocus += TxtWebZoneName_Changed;
        TxtWebZoneName.KeyDown += TxtWebZoneName_KeyDown;

        // X and Y range from 0 to 1, while W and H below have a floor of 0.05, so the sliders
        // cannot set a zero width or height. All four sliders share WebcamZone_Changed, and each
        // is followed by its NumericBox.
        SldWebZoneX = Add(page, new Slider { Minimum = 0, Maximum = 1 });
        SldWebZoneX.ValueChanged += WebcamZone_Changed;
        TxtWebZoneX = NumericBox(page);
        SldWebZoneY = Add(page, new Slider { Minimum = 0, Maximum = 1 });
        SldWebZoneY.ValueChanged += WebcamZone_Changed;
        TxtWebZoneY = NumericBox(page);
        SldWebZoneW = Add(page, new Slider { Minimum = 0.05, Maximum = 1 });
        SldWebZoneW.ValueChanged += WebcamZone_Changed;
        TxtWebZoneW = NumericBox(page);
        SldWebZoneH = Add(page, new Slider { Minimum = 0.05, Maximum = 1 });
        SldWebZoneH.ValueChanged += WebcamZone_Changed;
        TxtWebZoneH = NumericBox(page);

        // Sensitivity runs from 1 to 100 and cooldown from 200 to 2500; both start at their
        // Minimum through coercion.
        SldWebSensitivity = Add(page, new Slider { Minimum = 1, Maximum = 100 });
        SldWebSensitivity.ValueChanged += WebcamSensitivity_Changed;
        TxtWebSensitivity = NumericBox(page);
        SldWebCooldown = Add(page, new Slider { Minimum = 200, Maximum = 2500 });
        SldWebCooldown.ValueChanged += WebcamCooldown_Changed;
        TxtWebCooldown = NumericBox(page);

        // Action déclenchée
        CmbWebActionType = Items(Add(page, new ComboBox()), "Ui.WebAction.", "mouse", "key");
        CmbWebActionType.SelectionChanged += CmbWebActionType_Changed;
        // The keys are Ui.WebMouse.left, Ui.WebMouse.right, Ui.WebMouse.middle and
        // Ui.WebMouse.double.
        CmbWebMouseAction = Items(Add(page, new ComboBox()), "Ui.WebMouse.", "left", "right", "middle", "double");
        CmbWebMouseAction.SelectionChanged += CmbWebMouseAction_Changed;
        // The key combo gets no items here, only its SelectionChanged handler.
        CmbWebcamKey = Add(page, new ComboBox());
        CmbWebcamKey.SelectionChanged += CmbWebcamKey_Changed;
    }

    private void BuildAboutTab()
    {
        TabAbout = Label(new TabItem(), "Ui.TabAbout");
        var page = Page(Tabs, TabAbout);

        // Two Hyperlink inlines sit in one TextBlock. Neither gets text or a NavigateUri here, and
        // both share a single RequestNavigate handler.
        var links = Add(page, new TextBlock());
        var firstLink = new Hyperlink();
        firstLink.RequestNavigate += Hyperlink_RequestNavigate;
        links.Inlines.Add(firstLink);
        var secondLink = new Hyperlink();
        secondLink.RequestNavigate += Hyperlink_RequestNavigate;
        links.Inlines.Add(secondLink);
        TxtAboutVersion = Add(page, new TextBlock());
    }

    // ---------- Helpers de construction ----------

    private static T Add<T>(Panel parent, T element) where T : UIElement
    {
        // Returning the same typed element lets callers nest Add inside Label or Items and assign
        // the result to a field in one expression.
        parent.Children.Add(element);
        return element;
    }

    /// <summary>
    /// Shows a Localization/Strings resource key as the element's header, content or text, by
    /// resource reference, so that a language change relabels it.
    /// </summary>
    private static T Label<T>(T element, string key) where T : FrameworkElement
    {
        // Arm order matters: HeaderedContentControl derives from ContentControl, so it must be
        // tested first. TabItem and Expander get a Header; Button, ToggleButton, CheckBox and
        // ComboBoxItem get Content; TextBlock gets Text; any other element only gets a ToolTip. A
        // key missing from the resources leaves the property at its default, for example empty
        // text.
        element.SetResourceReference(element switch
        {
            HeaderedContentControl => HeaderedContentControl.HeaderProperty,
            ContentControl => ContentControl.ContentProperty,
            TextBlock => TextBlock.TextProperty,
            _ => ToolTipProperty,
        }, key);
        return element;
    }

    /// <summary>
    /// Adds one item per tag, in order; its text is the resource keyPrefix + tag, or the tag
    /// itself when keyPrefix is null.
    /// </summary>
    private static ComboBox Items(ComboBox combo, string? keyPrefix, params string[] tags)
    {
        // Items are appended in the order of tags, so index i matches tags[i]; for example, prefix
        // Ui.Shape. and tag Star give the key Ui.Shape.Star. No item is selected here, so
        // SelectedIndex stays at -1 until something sets it.
        foreach (var tag in tags)
            combo.Items.Add(keyPrefix == null ? new ComboBoxItem { Tag = tag, Content = tag } : Label(new ComboBoxItem { Tag = tag }, keyPrefix + tag));
        return combo;
    }

    /// <summary>
    /// The page is wrapped in a ScrollViewer that shows a vertical bar only when the content
    /// overflows. The tab is appended to the TabControl right away, and callers add their controls
    /// to the returned inner panel.
    /// </summary>
    private static StackPanel Page(TabControl tabs, TabItem tab)
    {
        var page = new StackPanel();
        tab.Content = new ScrollViewer { Content = page, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        tabs.Items.Add(tab);
        return page;
    }

    private static Button Action(Panel parent, RoutedEventHandler onClick)
    {
        // For a method-group handler, onClick.Method.Name is that method's own name, so
        // Activate_Click yields Ui.Activate_Click. Renaming a handler therefore changes the key
        // the resources must provide.
        var button = Label(Add(parent, new Button()), "Ui." + onClick.Method.Name);
        button.Click += onClick;
        return button;
    }

    /// <summary>
    /// This helper is an instance method because it attaches this window's WebNumeric handlers.
    /// Every box it creates shares the same two handlers, which receive the edited box as sender.
    /// </summary>
    private TextBox NumericBox(Panel parent)
    {
        var box = Add(parent, new TextBox());
        box.LostFocus += WebNumeric_Changed;
        box.KeyDown += WebNumeric_KeyDown;
        return box;
    }
}
