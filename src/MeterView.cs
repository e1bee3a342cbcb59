/*
 * Builds and drives a screen-space overlay with a damage table and a separate settings panel.
 * Update reads hotkeys every frame. At most every 0.2 s of unscaled time it refreshes the
 * language, ticks GameBridge, feeds the boss lifetime, decides visibility, builds the canvas on
 * first need, redraws the rows and repositions both panels. Rows are pooled TableLine objects
 * handed out in order by Next and counted by `used`, and LayoutMeter then measures them to size
 * the columns and the window. Drag results and placement are written back through the shared
 * Options, and LateUpdate temporarily takes over the cursor and restores it afterwards.
 */
using BepInEx.Configuration;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Attributes;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.UI;

namespace BrigadeDps;

/// <summary>
/// Tabular overlay for damage per team member, placed for every supported resolution.
/// </summary>
public sealed class MeterView : MonoBehaviour
{
    /// <summary>
    /// Palette: Ink fills panels and the meter background, Paper is primary text, Gold marks
    /// captions and edited values, and Muted is used for secondary values and disabled states.
    /// </summary>
    private static readonly Color Ink = new Color(.115f, .105f, .13f);
    private static readonly Color Paper = new Color(.95f, .94f, .97f);
    private static readonly Color Gold = new Color(.82f, .79f, .89f);
    private static readonly Color Muted = new Color(.62f, .68f, .68f);
    /// <summary>
    /// Initial and build-time meter width. LayoutMeter replaces it with a measured width on every
    /// redraw.
    /// </summary>
    private const float PanelWidth = 320f;
    private const float RowHeight = 25f;
    private const float ColumnGap = 6f;
    private const float RowInset = 4f;
    /// <summary>
    /// Inset of the scroll area from each window edge. The literal 36 used for widths and heights
    /// elsewhere is twice this value.
    /// </summary>
    private const float FramePadding = 18f;

    /// <summary>
    /// One pooled table row: a background, an optional spell icon and four text columns. Rows are
    /// reused across redraws, so Set must reset every per-row field it owns; otherwise state from a
    /// previous use would leak, such as the centered alignment a Section row leaves behind.
    /// </summary>
    private sealed class TableLine
    {
        internal readonly RectTransform Root;
        internal readonly Image Background;
        internal readonly Image Icon;
        internal readonly TextMeshProUGUI Name;
        internal readonly TextMeshProUGUI Dps;
        internal readonly TextMeshProUGUI Damage;
        internal readonly TextMeshProUGUI Share;
        /// <summary>
        /// True only for message rows. Such a row spans the full width in Layout and is measured
        /// apart from the columns. Set clears it, so Note sets it after calling Set.
        /// </summary>
        internal bool IsNote;
        /// <summary>
        /// Horizontal shift of the name text past RowInset: 0 for player and section rows, 23 for
        /// spell rows with an icon and 8 for spell rows without one.
        /// </summary>
        internal float Indent;

        /// <summary>
        /// Extra shift applied to both the icon and the name. AddLine sets it after Set has zeroed
        /// it.
        /// </summary>
        internal float SpellInset;

        internal TableLine(MeterView owner, Transform parent)
        {
            // Rect anchors at the top-left, and raising anchorMax.x to 1 stretches the row across
            // the whole body. With sizeDelta.x at 0, the row is exactly the parent's width and
            // RowHeight tall.
            Root = Rect("Row", parent, 0, 0, 0, RowHeight);
            Root.anchorMax = new Vector2(1, 1);
            Background = Root.gameObject.AddComponent<Image>();
            Background.raycastTarget = false;
            // A 19 px icon placed 3 px from the top, which centres it in the 25 px row (3 + 19 +
            // 3).
            Icon = Rect("SpellIcon", Root, RowInset, 3, 19, 19).gameObject.AddComponent<Image>();
            Icon.preserveAspect = true;
            Icon.raycastTarget = false;
            // Explicit, non-padded anchors keep text boxes independent; with an overflowing first column,
            // layout-group padding in parent space would otherwise move every text inside its own field.
            Name = owner.Text(Root, "", 0, 0, 1, RowHeight, 14, Paper);
            // Names are shown literally, so tag-like text in a player name is not interpreted as
            // TextMeshPro markup.
            Name.richText = false;
            Dps = owner.Text(Root, "", 0, 0, 1, RowHeight, 14, Paper);
            Damage = owner.Text(Root, "", 0, 0, 1, RowHeight, 14, Paper);
            Share = owner.Text(Root, "", 0, 0, 1, RowHeight, 14, Paper);
            Dps.alignment = Damage.alignment = Share.alignment = TextAlignmentOptions.MidlineRight;
        }

        /// <summary>
        /// Player and section rows pass bold: they get a larger bold name, Paper-coloured values
        /// and a faint background. Spell rows get Muted values and no background. A null sprite
        /// hides the icon.
        /// </summary>
        internal void Set(string name, string dps, string damage, string share, Color tint, Sprite sprite, bool bold, float indent)
        {
            Name.text = name;
            Dps.text = dps;
            Damage.text = damage;
            Share.text = share;
            Indent = indent;
            SpellInset = 0;
            IsNote = false;
            Name.alignment = TextAlignmentOptions.MidlineLeft;
            Dps.alignment = Damage.alignment = Share.alignment = TextAlignmentOptions.MidlineRight;
            Name.color = tint;
            Name.fontStyle = bold ? FontStyles.Bold : FontStyles.Normal;
            Name.fontSize = bold ? 15 : 13;
            Damage.color = Dps.color = Share.color = bold ? Paper : Muted;
            Icon.sprite = sprite;
            Icon.gameObject.SetActive(sprite != null);
            Background.color = bold ? new Color(.6f, .65f, .65f, .06f) : Color.clear;
        }

        /// <summary>
        /// Width the text would need, rounded up, plus 2 px of slack; for example, 41.3 becomes 44.
        /// Empty text measures 0, so a blank column adds no width.
        /// </summary>
        internal float Measure(TextMeshProUGUI label) =>
            !string.IsNullOrEmpty(label.text) ? Mathf.Ceil(label.GetPreferredValues(label.text).x) + 2 : 0;

        /// <summary>
        /// Places the columns left to right from RowInset with ColumnGap between them. For example,
        /// with name 120, dps 40 and damage 50, Dps starts at 4+120+6=130, Damage at 176 and Share
        /// at 232. The name box starts after Indent and SpellInset and shrinks by the same amount,
        /// so it still ends at the column edge; the minimum of 0 stops a negative width.
        /// </summary>
        internal void Layout(float width, float nameWidth, float dpsWidth, float damageWidth, float shareWidth)
        {
            // The icon moves with SpellInset so it stays aligned with the shifted name. The y of
            // -3 matches the offset set in the constructor.
            Icon.rectTransform.anchoredPosition = new Vector2(RowInset + SpellInset, -3);
            Position(Name, RowInset + Indent + SpellInset, IsNote ? width - 8 : Mathf.Max(0, nameWidth - Indent - SpellInset));
            var x = RowInset + nameWidth + ColumnGap;
            Position(Dps, x, dpsWidth);
            x += dpsWidth + ColumnGap;
            Position(Damage, x, damageWidth);
            x += damageWidth + ColumnGap;
            Position(Share, x, shareWidth);
        }

        /// <summary>
        /// The label keeps Rect's top-left anchor, so x is measured from the row's left edge and
        /// the box is a full row tall.
        /// </summary>
        private static void Position(TextMeshProUGUI label, float x, float width)
        {
            label.rectTransform.anchoredPosition = new Vector2(x, 0);
            label.rectTransform.sizeDelta = new Vector2(width, RowHeight);
        }
    }

    /// <summary>
    /// The canvas root, the meter window with its scroll viewport and row body, and the settings
    /// panel with its scrolling option body.
    /// </summary>
    private RectTransform root, window, body, viewport, settings, settingsBody;
    private Canvas canvas;
    private ScrollRect meterScroll;
    private Image background;
    private TextMeshProUGUI settingsCaption;
    private TMP_FontAsset font;
    /// <summary>
    /// Found by sprite name in Build. If stoneBorder is missing, it is replaced by a generated
    /// texture.
    /// </summary>
    private Sprite stoneBorder, stoneFill;
    /// <summary>
    /// Generated textures and sprites created by this object; OnDestroy destroys them.
    /// </summary>
    private Texture2D generatedFrameTexture;
    private Sprite generatedFrame;
    private Texture2D windowFrameTexture;
    private Sprite windowFrame;
    /// <summary>
    /// Scanned for in Build and again every 2 s by UpdateCardFrames until both are found.
    /// </summary>
    private Sprite cardStone, cardLines;
    /// <summary>
    /// Created once both card sprites exist. A non-null meterCardFrame makes DrawScores leave the
    /// meter background clear.
    /// </summary>
    private NativeCardFrame meterCardFrame, settingsCardFrame;
    private NativeCardDivider bossDivider;
    /// <summary>
    /// While this field has focus, Update ignores hotkeys, so typing digits cannot toggle the
    /// meter.
    /// </summary>
    private TMP_InputField resultsHoldInput;
    private float nextCardSearch;
    /// <summary>
    /// The converted delegates are only ever added here, so every listener stays referenced by this
    /// object for its lifetime.
    /// </summary>
    private readonly List<UnityAction> actions = new List<UnityAction>();
    private readonly List<UnityAction<string>> textActions = new List<UnityAction<string>>();
    /// <summary>
    /// The row pool only grows. Rows at or after `used` are hidden at the end of each redraw.
    /// </summary>
    private readonly List<TableLine> lines = new List<TableLine>();
    /// <summary>
    /// Closures that each read one config value and write it into its widget. They run only while
    /// the settings panel is open.
    /// </summary>
    private readonly List<Action> settingsRefresh = new List<Action>();
    /// <summary>
    /// Every label created by Text; each one gets the font again after a language change.
    /// </summary>
    private readonly List<TextMeshProUGUI> textElements = new List<TextMeshProUGUI>();
    /// <summary>
    /// Labels whose source text UiText.Has recognises. They are translated again when the locale
    /// changes.
    /// </summary>
    private readonly List<(TextMeshProUGUI label, string key)> localizedLabels = new List<(TextMeshProUGUI, string)>();
    /// <summary>
    /// Icon cache keyed by spell id. An entry is checked with WasCollected before it is reused.
    /// </summary>
    private readonly Dictionary<int, Sprite> sprites = new Dictionary<int, Sprite>();
    /// <summary>
    /// Localized spell names. The cache is cleared on a locale change so names are looked up again
    /// in the new language.
    /// </summary>
    private readonly Dictionary<int, string> spellNames = new Dictionary<int, string>();
    private readonly BossDisplayLifetime bossLifetime = new BossDisplayLifetime();
    /// <summary>
    /// Null until the first UpdateLanguage, so the first call always applies fonts and
    /// translations.
    /// </summary>
    private string locale;
    /// <summary>
    /// Unscaled window size from the last LayoutMeter. Place multiplies it by the effective scale.
    /// </summary>
    private float currentHeight = 120, currentWidth = PanelWidth;
    /// <summary>
    /// `used` counts rows handed out in this redraw. dividerAfterRow is the index after the boss
    /// section where a 24 px gap and the divider go, or -1 when there is none.
    /// </summary>
    private int used, dividerAfterRow = -1;
    /// <summary>
    /// cursorOwned is true while LateUpdate has overridden the cursor and holds the saved previous
    /// state.
    /// </summary>
    private bool settingsOpen, dragging, settingsDragging, cursorOwned;
    private CursorLockMode savedLock;
    private bool savedVisible;
    /// <summary>
    /// Pointer position in screen pixels and panel position at the moment a drag began; each frame
    /// the movement is the difference from these.
    /// </summary>
    private Vector2 dragOrigin, dragWindow, settingsDragOrigin, settingsDragWindow;
    /// <summary>
    /// Unscaled time of the next throttled redraw.
    /// </summary>
    private float nextDraw;
    /// <summary>
    /// The shortcut that is waiting for a key. While it is non-null, Update rebinds it instead of
    /// handling hotkeys.
    /// </summary>
    private ConfigEntry<string> capturingKey;

    /// <summary>
    /// HideFromIl2Cpp keeps this managed-only member out of the type that Il2CppInterop registers.
    /// </summary>
    [HideFromIl2Cpp]
    private Options cfg => EntryPoint.Settings;

    /// <summary>Required by Il2CppInterop for Unity message discovery.</summary>
    public MeterView(IntPtr pointer) : base(pointer) { }

    /// <summary>
    /// Any exception is logged through GameBridge.Error under "Interface" instead of leaving the
    /// method.
    /// </summary>
    public void Update()
    {
        try
        {
            // Capture mode takes priority, so pressing the current toggle key during a rebind sets
            // the binding instead of hiding the meter.
            if (capturingKey != null) CaptureKey();
            else if (resultsHoldInput == null || !resultsHoldInput.isFocused)
            {
                if (KeyPressed(cfg.ToggleKey.Value)) cfg.Visible.Value = !cfg.Visible.Value;
                if (KeyPressed(cfg.DetailKey.Value)) cfg.Spells.Value = !cfg.Spells.Value;
                if (KeyPressed(cfg.SettingsKey.Value)) settingsOpen = !settingsOpen;
                // Escape closes an open panel here. During key capture, Escape only cancels the
                // capture, because that branch runs instead.
                if (settingsOpen && KeyPressed("Escape")) settingsOpen = false;
            }

            if (Time.unscaledTime >= nextDraw)
            {
                // Runs five times a second of unscaled time, so the meter still updates while the
                // game's time scale is 0.
                nextDraw = Time.unscaledTime + .2f;
                UpdateLanguage();
                GameBridge.Tick();
                bossLifetime.Observe(GameBridge.Current, Time.unscaledTimeAsDouble);
                var show = VisibilityPolicy.Show(cfg.Enabled.Value, GameBridge.Running, GameBridge.ResultsOpen, cfg.Results.Value);
                // In solo play the meter is hidden unless the Solo option is set, but the results
                // screen is still allowed.
                if (!cfg.Solo.Value && GameBridge.Solo && !GameBridge.ResultsOpen) show = false;
                show = show && cfg.Visible.Value;
                // The UI is built only when something needs to be shown. If no font is available,
                // Build leaves root null and the next tick tries again.
                if ((show || settingsOpen) && root == null) Build();
                if (root == null) return;
                window.gameObject.SetActive(show);
                settings.gameObject.SetActive(settingsOpen);
                if (show) DrawScores();
                if (settingsOpen) foreach (var refresh in settingsRefresh) refresh();
                // Hiding the meter in the middle of a drag ends the drag, which saves the
                // placement and turns scrolling back on.
                if (!show) EndDrag();
                // Runs every tick, so changes to screen size, scale or anchoring take effect
                // without a drag.
                Place();
                UpdateCardFrames();
            }
            if (root == null) return;
            // Dragging runs every frame rather than on the throttled tick, so the panels follow
            // the pointer smoothly.
            if (window.gameObject.activeSelf) Drag();
            DragSettings();
            // Closing the panel cancels a pending key capture.
            if (!settingsOpen) capturingKey = null;
        }
        catch (Exception e) { GameBridge.Error("Interface", e); }
    }

    // After ALL Update() methods: this game's own mouse look happens in Update(), so this is the only
    // place that reliably gets the last word about cursor state in the 1.5s before results appear.
    public void LateUpdate()
    {
        // Runs every frame so the boss divider follows the table's scroll offset.
        PlaceBossDivider();
        // The cursor is freed while settings are open, during a drag, or while Alt is held over a
        // visible meter. The first override saves the previous lock state and visibility;
        // ReleaseCursor restores them once no case applies.
        var altHeld = Keyboard.current != null &&
            (Keyboard.current.leftAltKey.isPressed || Keyboard.current.rightAltKey.isPressed);
        if (settingsOpen || dragging || (altHeld && window != null && window.gameObject.activeSelf))
        {
            if (!cursorOwned)
            {
                savedLock = Cursor.lockState;
                savedVisible = Cursor.visible;
                cursorOwned = true;
            }
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }
        else ReleaseCursor();
    }

    /// <summary>
    /// Does nothing unless this object changed the cursor, so the game's own cursor state is not
    /// overwritten.
    /// </summary>
    private void ReleaseCursor()
    {
        if (!cursorOwned) return;
        Cursor.lockState = savedLock;
        Cursor.visible = savedVisible;
        cursorOwned = false;
    }

    /// <summary>Removes transient and generated UI when the plugin canvas is destroyed.</summary>
    public void OnDestroy()
    {
        // Ending drags first saves the placement while root still exists. Only then are the cursor
        // restored and the objects destroyed.
        EndDrag();
        EndSettingsDrag();
        ReleaseCursor();
        bossDivider?.DestroyArtwork();
        // The canvas is created outside a scene and hides itself, but is not DontDestroyOnLoad: destroy its
        // transform recursively when the plugin is finalized so rows, handlers and fonts cannot outlive it.
        if (root != null) Destroy(root.gameObject);
        // Only the generated sprites and textures are destroyed. Sprites found by name belong to
        // the game and are left alone.
        if (generatedFrame != null) Destroy(generatedFrame);
        if (generatedFrameTexture != null) Destroy(generatedFrameTexture);
        if (windowFrame != null) Destroy(windowFrame);
        if (windowFrameTexture != null) Destroy(windowFrameTexture);
    }

    /// <summary>
    /// The config string is parsed case-insensitively as an Input System Key, so "f8" matches
    /// Key.F8. Unparsable text and "None" never fire.
    /// </summary>
    private static bool KeyPressed(string value) =>
        Keyboard.current != null && Enum.TryParse<Key>(value, true, out var key) && key != Key.None &&
        Keyboard.current[key].wasPressedThisFrame;

    /// <summary>
    /// Escape cancels without changing the binding. Otherwise the first key in allKeys pressed this
    /// frame is stored as its keyCode name, which KeyPressed parses back. If no key was pressed,
    /// capture continues next frame, and Escape itself cannot be bound this way.
    /// </summary>
    private void CaptureKey()
    {
        var keys = Keyboard.current;
        if (keys == null) return;
        if (keys.escapeKey.wasPressedThisFrame)
        {
            capturingKey = null;
            return;
        }
        foreach (var key in keys.allKeys)
            if (key.wasPressedThisFrame)
            {
                capturingKey.Value = key.keyCode.ToString();
                capturingKey = null;
                return;
            }
    }

    /// <summary>Translates during construction, when the controller has not refreshed yet.</summary>
    private string Tr(string text) => UiText.Translate(text, locale);

    /// <summary>Refreshes static framework labels when the player switches language.</summary>
    private void UpdateLanguage()
    {
        // Code of the locale selected in Unity Localization, or "en" while none is selected.
        var current = LocalizationSettings.SelectedLocale?.Identifier.Code ?? "en";
        if (locale == current) return;
        locale = current;
        spellNames.Clear();
        SelectGameFont();
        // Reapplies the font chosen by SelectGameFont to every tracked label.
        foreach (var text in textElements) if (font != null) text.font = font;
        foreach (var (label, key) in localizedLabels) label.text = Tr(key);
    }

    /// <summary>
    /// Uses the named game font when it is loaded. If it is not found, an earlier choice stays, and
    /// only a null font falls back to the TextMeshPro default.
    /// </summary>
    private void SelectGameFont()
    {
        foreach (var value in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
            if (value.name is "TitilliumWeb-Regular SDF") { font = value; break; }
        if (font == null) font = TMP_Settings.defaultFontAsset;
    }

    /// <summary>Creates the complete screen-space interface once.</summary>
    private void Build()
    {
        // No UI is created without a font. Returning here leaves root null, and Update tries
        // again.
        SelectGameFont();
        if (font == null)
        {
            EntryPoint.Instance.Log.LogWarning("No game font available yet.");
            return;
        }

        // Reuse quiet native frames instead of drawing temporary plugin chrome.
        foreach (var sprite in Resources.FindObjectsOfTypeAll<Sprite>())
        {
            if (sprite.name == "ui_button_frame_default") stoneBorder = sprite;
            if (sprite.name == "ui_button_frame_background") stoneFill = sprite;
            if (sprite.name == "ui_store_card") cardStone = sprite;
            if (sprite.name == "ui_store_card_lines_white") cardLines = sprite;
        }
        // Only the border gets a generated fallback. Without stoneFill, buttons keep a flat
        // colour.
        if (stoneBorder == null) stoneBorder = CreateStoneFrame();
        // Framed uses this sprite when it is non-null; the gold stroke-and-corner path runs only
        // when it is null.
        windowFrame = CreateWindowFrame();

        // Resolution-independent UI: 3840x2160, 2560x1440, 1920x1080 and later aspect ratios use the same code.
        root = Rect("BrigadeDps.UI", null, 0, 0, 0, 0);
        DontDestroyOnLoad(root.gameObject);
        canvas = root.gameObject.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // A sorting order of 450 draws this overlay above overlay canvases with a lower order.
        canvas.sortingOrder = 450;
        var scaler = root.gameObject.AddComponent<CanvasScaler>();
        // All layout uses units of a 1920x1080 reference, scaled by width and height equally.
        // root.rect therefore gives the screen size in those units.
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920, 1080);
        scaler.matchWidthOrHeight = .5f;
        root.gameObject.AddComponent<GraphicRaycaster>();

        window = Framed("Meter", root, PanelWidth, currentHeight);
        background = window.GetComponent<Image>();
        // The scroll area is inset by FramePadding. Its size of 100 is a placeholder until
        // LayoutMeter runs.
        meterScroll = Rect("Scroll", window, FramePadding, FramePadding, PanelWidth - 36, 100).gameObject.AddComponent<ScrollRect>();
        viewport = Rect("Viewport", meterScroll.transform, 0, 0, PanelWidth - 36, 100);
        // RectMask2D clips rows outside the viewport. The transparent Image gives pointer raycasts
        // something to hit there.
        viewport.gameObject.AddComponent<RectMask2D>();
        viewport.gameObject.AddComponent<Image>().color = Color.clear;
        body = Rect("Rows", viewport, 0, 0, PanelWidth - 36, 100);
        meterScroll.viewport = viewport;
        meterScroll.content = body;
        meterScroll.horizontal = false;
        meterScroll.vertical = true;
        // Clamped stops the table from overshooting past its ends.
        meterScroll.movementType = ScrollRect.MovementType.Clamped;
        meterScroll.scrollSensitivity = 24;
        // A fixed 550x700 panel; Place scales it down when the screen is smaller.
        settings = Framed("Settings", root, 550, 700);
        settingsCaption = Text(settings, "BRIGADE DPS · НАСТРОЙКИ", FramePadding, 8, 480, 32, 20, Gold);
        settingsCaption.overflowMode = TextOverflowModes.Overflow;
        Button(settings, "×", 510, 12, 28, 26, () => settingsOpen = false);
        Text(settings, "Изменения применяются и сохраняются сразу", FramePadding, 46, 514, 25, 13, Muted);
        // The option list scrolls between y 82 and 632, leaving the bottom buttons at 648 visible.
        var settingsScroll = Rect("Scroll", settings, 14, 82, 522, 550).gameObject.AddComponent<ScrollRect>();
        var settingsViewport = Rect("Viewport", settingsScroll.transform, 0, 0, 522, 550);
        settingsViewport.gameObject.AddComponent<RectMask2D>();
        settingsViewport.gameObject.AddComponent<Image>().color = Color.clear;
        settingsBody = Rect("Options", settingsViewport, 0, 0, 522, 760);
        settingsScroll.viewport = settingsViewport;
        settingsScroll.content = settingsBody;
        settingsScroll.horizontal = false;
        settingsScroll.vertical = true;
        settingsScroll.movementType = ScrollRect.MovementType.Clamped;
        settingsScroll.scrollSensitivity = 28;
        BuildSettings();
        // Layout and placement run at once, so the reset is visible without waiting for the next
        // tick.
        Button(settings, "Сбросить положение", FramePadding, 648, 260, 30, () => { cfg.ResetPosition(); LayoutMeter(); Place(); });
        Button(settings, "Готово", 376, 648, 156, 30, () => settingsOpen = false);
        // Hidden until the next throttled tick applies the visibility result.
        window.gameObject.SetActive(false);
        settings.gameObject.SetActive(settingsOpen);
    }

    /// <summary>
    /// Each helper adds a 37 px row at y and advances y. The 22 rows end at y = 814, and the body
    /// height of 944 leaves room for the 110 px help text at y+10, so the list scrolls in the 550
    /// px viewport.
    /// </summary>
    private void BuildSettings()
    {
        var y = 0f;
        Toggle("Мод включён", cfg.Enabled, ref y);
        Toggle("Показывать окно", cfg.Visible, ref y);
        Toggle("Строки заклинаний", cfg.Spells, ref y);
        Toggle("Иконки заклинаний", cfg.Icons, ref y);
        Toggle("Названия заклинаний", cfg.SpellNames, ref y);
        Toggle("Названия по первым буквам", cfg.AbbreviateSpells, ref y);
        Toggle("Статистика босса", cfg.Boss, ref y);
        ResultsHoldField(ref y);
        Toggle("На экране результатов", cfg.Results, ref y);
        Toggle("В одиночной игре", cfg.Solo, ref y);
        Toggle("Закрепить окно", cfg.Locked, ref y);
        Direction("Рост по горизонтали", cfg.AnchorRight, "Вправо", "Влево", ref y);
        Direction("Рост по вертикали", cfg.AnchorBottom, "Вниз", "Вверх", ref y);
        // Ranges: scale steps by 0.1 within 0.6–1.8, opacity by 0.1 within 0.1–1, the height cap
        // by 0.05 within 0.3–0.95, and the spell limit by 1 within 1–20.
        Stepper("Масштаб", () => cfg.Scale.Value.ToString("0.0", CultureInfo.InvariantCulture),
            d => cfg.Scale.Value = Mathf.Clamp(cfg.Scale.Value + .1f * d, .6f, 1.8f), ref y);
        Stepper("Непрозрачность", () => $"{cfg.Opacity.Value:P0}", d => cfg.Opacity.Value = Mathf.Clamp(cfg.Opacity.Value + .1f * d, .1f, 1), ref y);
        Stepper("Предел высоты", () => $"{cfg.Height.Value:P0}", d => cfg.Height.Value = Mathf.Clamp(cfg.Height.Value + .05f * d, .3f, .95f), ref y);
        Stepper("Заклинаний на игрока", () => cfg.SpellLimit.Value.ToString(), d => cfg.SpellLimit.Value = Math.Clamp(cfg.SpellLimit.Value + d, 1, 20), ref y);
        DpsModeSetting(ref y);
        // Only the host or an offline player can change the window, which is clamped to 1–60 s. A
        // client sees the host's value from the snapshot, and its clicks are ignored.
        Stepper("Окно УВС (задаёт хост)", () => $"{(GameBridge.IsHost || !GameBridge.Running ? cfg.Window.Value : GameBridge.Current.Window)} {Tr("с")}",
            d => { if (GameBridge.IsHost || !GameBridge.Running) cfg.Window.Value = Math.Clamp(cfg.Window.Value + d, 1, 60); }, ref y);
        Shortcut("Показать / скрыть", cfg.ToggleKey, ref y);
        Shortcut("Строки заклинаний", cfg.DetailKey, ref y);
        Shortcut("Открыть настройки", cfg.SettingsKey, ref y);
        // Placed below the last row, using the final y.
        Text(settingsBody,
            "Таблица двигается за верхнюю строку, настройки — за заголовок.\n" +
            "Как в игре: УВС с получения спелла; у игрока — сумма спеллов.\n" +
            "УВС босса — среднее за всю его жизнь (хост 1.0.2+). Alt освобождает курсор.\n" +
            "Игровые значения требуют хоста 0.1.10+; без данных показано —.",
            4, y + 10, 504, 110, 12, Muted);
        settingsBody.sizeDelta = new Vector2(522, y + 130);
    }

    [HideFromIl2Cpp]
    private void DpsModeSetting(ref float y)
    {
        Text(settingsBody, "УВС команды и заклинаний", 4, y, 326, 31, 15, Paper);
        // Each click switches between the two DPS modes; the refresh closure writes the label.
        var value = Button(settingsBody, "", 350, y, 150, 29,
            () => cfg.DpsMode.Value = cfg.DpsMode.Value == DpsDisplayMode.Game ? DpsDisplayMode.Interval : DpsDisplayMode.Game);
        settingsRefresh.Add(() => value.text = Tr(cfg.DpsMode.Value == DpsDisplayMode.Game ? "Как в игре" : "За интервал"));
        y += 37;
    }

    [HideFromIl2Cpp]
    private void ResultsHoldField(ref float y)
    {
        Text(settingsBody, "Итоги босса после смерти (с)", 4, y, 322, 31, 15, Paper);
        // The buttons and the typed field all keep the value within 0–3600.
        Button(settingsBody, "−", 350, y, 32, 29, () => cfg.ResultsHoldSeconds.Value = Math.Max(0, cfg.ResultsHoldSeconds.Value - 1));
        var field = Rect("BossHoldSeconds", settingsBody, 387, y, 76, 29);
        var box = field.gameObject.AddComponent<Image>();
        box.color = new Color(.16f, .15f, .19f, 1);
        var text = Text(field, "", 3, 0, 70, 29, 14, Gold);
        text.alignment = TextAlignmentOptions.Center;
        text.richText = false;
        resultsHoldInput = field.gameObject.AddComponent<TMP_InputField>();
        resultsHoldInput.textViewport = field;
        resultsHoldInput.textComponent = text;
        resultsHoldInput.targetGraphic = box;
        resultsHoldInput.contentType = TMP_InputField.ContentType.IntegerNumber;
        resultsHoldInput.characterLimit = 4;
        resultsHoldInput.lineType = TMP_InputField.LineType.SingleLine;
        // On end of edit, text that is not an integer leaves the setting unchanged. The field is
        // then rewritten from the stored value, so "9999" becomes 3600 and an empty field reverts.
        // The character limit of 4 caps typed input at 9999.
        UnityAction<string> commit = DelegateSupport.ConvertDelegate<UnityAction<string>>(new Action<string>((string value) =>
        {
            if (int.TryParse(value, out var seconds)) cfg.ResultsHoldSeconds.Value = Math.Clamp(seconds, 0, 3600);
            resultsHoldInput.SetTextWithoutNotify(cfg.ResultsHoldSeconds.Value.ToString(CultureInfo.InvariantCulture));
        }));
        textActions.Add(commit);
        resultsHoldInput.onEndEdit.AddListener(commit);
        Button(settingsBody, "+", 468, y, 32, 29, () => cfg.ResultsHoldSeconds.Value = Math.Min(3600, cfg.ResultsHoldSeconds.Value + 1));
        // Skipped while the field has focus, so the 0.2 s refresh cannot overwrite text being
        // typed.
        settingsRefresh.Add(() => { if (!resultsHoldInput.isFocused) resultsHoldInput.SetTextWithoutNotify(cfg.ResultsHoldSeconds.Value.ToString(CultureInfo.InvariantCulture)); });
        y += 37;
    }

    [HideFromIl2Cpp]
    private void Toggle(string title, ConfigEntry<bool> option, ref float y)
    {
        Text(settingsBody, title, 4, y, 326, 31, 15, Paper);
        // Turning off one of Icons and SpellNames forces the other on. For example, with Icons
        // off, clicking SpellNames off switches Icons back on.
        var value = Button(settingsBody, "", 350, y, 150, 29, () =>
        {
            option.Value = !option.Value;
            // Keep at least one detail mode selected; both may be enabled without conflict.
            if (option == cfg.SpellNames && !option.Value) cfg.Icons.Value = true;
            if (option == cfg.Icons && !option.Value) cfg.SpellNames.Value = true;
        });
        settingsRefresh.Add(() => { value.text = Tr(option.Value ? "ВКЛ" : "ВЫКЛ"); value.color = option.Value ? Paper : Muted; });
        y += 37;
    }

    [HideFromIl2Cpp]
    private void Direction(string title, ConfigEntry<bool> option, string near, string far, ref float y)
    {
        Text(settingsBody, title, 4, y, 326, 31, 15, Paper);
        var value = Button(settingsBody, "", 350, y, 150, 29, () =>
        {
            option.Value = !option.Value;
            // After the flag flips, a stored placement is saved again from the window's current
            // position and scaled size, so it is based on where the window is now. y is negated
            // because stored values grow downward.
            if (cfg.PlacementStored.Value)
            {
                var scale = EffectiveScale();
                cfg.SavePlacement(window.anchoredPosition.x, -window.anchoredPosition.y, currentWidth * scale, currentHeight * scale,
                    root.rect.width, root.rect.height, 6 * scale);
            }
        });
        settingsRefresh.Add(() => value.text = Tr(option.Value ? far : near));
        y += 37;
    }

    [HideFromIl2Cpp]
    private void Stepper(string title, Func<string> read, Action<int> change, ref float y)
    {
        Text(settingsBody, title, 4, y, 322, 31, 15, Paper);
        Button(settingsBody, "−", 350, y, 32, 29, () => change(-1));
        var value = Text(settingsBody, "", 384, y, 80, 29, 14, Gold);
        value.alignment = TextAlignmentOptions.Center;
        Button(settingsBody, "+", 468, y, 32, 29, () => change(1));
        settingsRefresh.Add(() => value.text = read());
        y += 37;
    }

    [HideFromIl2Cpp]
    private void Shortcut(string title, ConfigEntry<string> option, ref float y)
    {
        Text(settingsBody, title, 4, y, 322, 31, 15, Paper);
        // A click arms capture for this entry. The label shows a prompt while armed, and Update's
        // capture branch takes the next key.
        var value = Button(settingsBody, "", 350, y, 150, 29, () => capturingKey = option);
        settingsRefresh.Add(() => value.text = capturingKey == option ? Tr("Нажми клавишу…") : option.Value);
        y += 37;
    }

    /// <summary>
    /// Rebuilds all rows each tick: `used` and the divider are reset, the optional boss section and
    /// the team section are added with spell rows per player, then the objective, and leftover
    /// pooled rows are hidden.
    /// </summary>
    private void DrawScores()
    {
        var snapshot = GameBridge.Current;
        used = 0;
        dividerAfterRow = -1;
        if (cfg.Boss.Value && bossLifetime.Show(Time.unscaledTimeAsDouble, cfg.ResultsHoldSeconds.Value))
        {
            // Boss rows are sorted by boss damage, highest first. The divider goes after the last
            // boss row.
            Section(snapshot.BossActive ? "БОСС · БОЙ" : "БОСС · ИТОГ", Gold);
            var bossTotal = snapshot.Players.Sum(p => p.BossDamage);
            foreach (var player in snapshot.Players.OrderByDescending(p => p.BossDamage))
                AddLine(PlayerName(player), player.BossDps, player.BossDamage, Percent(player.BossDamage, bossTotal),
                    PlayerTint(player.Color), -1, true);
            // From here on, Next adds a 24 px gap to every row.
            dividerAfterRow = used;
        }

        Section("КОМАНДА", Paper);
        // A client that has not received data yet sees a waiting note. The player loop below then
        // has nothing to draw.
        if (!GameBridge.IsHost && !GameBridge.Received) Note("Ожидание хоста с Brigade DPS 0.1.2…", Gold);
        else if (snapshot.Players.Count == 0) Note("Урон ещё не нанесён", Muted);
        // Shares are fractions of this sum; Percent handles a zero total.
        var total = snapshot.Players.Sum(p => p.Damage);
        foreach (var player in snapshot.Players)
        {
            // Team rows keep snapshot order and are not sorted here.
            AddLine(PlayerName(player), DpsDisplay.Select(cfg.DpsMode.Value, player.Dps, player.GameDps),
                player.Damage, Percent(player.Damage, total), PlayerTint(player.Color), -1, true);
            if (!cfg.Spells.Value) continue;
            var shown = 0;
            foreach (var spell in player.Spells)
            {
                // Entries that are not spells are skipped without counting. The count increases
                // before the check, so with a limit of 3 the fourth real spell finds 3 >= 3 and
                // stops.
                if (!UiText.IsSpell(spell.Spell)) continue;
                if (shown++ >= cfg.SpellLimit.Value) break;
                var label = UiText.SpellLabel(SpellName(spell.Spell), cfg.SpellNames.Value, cfg.AbbreviateSpells.Value);
                AddLine(label, DpsDisplay.Select(cfg.DpsMode.Value, spell.Dps, spell.GameDps), spell.Damage, Percent(spell.Damage, player.Damage), Paper, spell.Spell, false);
            }
        }
        var quest = GameBridge.DisplayQuest;
        // A live objective shows; a completed one stays for the hold time after it ended.
        if (quest != null && (!quest.Completed || Time.unscaledTimeAsDouble < quest.LocalEndedAt + cfg.ResultsHoldSeconds.Value))
            DrawQuest(quest, snapshot);
        for (var i = used; i < lines.Count; i++) lines[i].Root.gameObject.SetActive(false);
        LayoutMeter();
        // Opacity applies to the plain background only; once native card frames exist, their own
        // layout handles it.
        background.color = meterCardFrame != null ? Color.clear : new Color(Ink.r, Ink.g, Ink.b, cfg.Opacity.Value);
    }

    /// <summary>
    /// The objective's name, then a row per player with its part and share; clean is a percentage of the area, and
    /// orders also show the player's errors.
    /// </summary>
    [HideFromIl2Cpp]
    private void DrawQuest(QuestProgress quest, MeterSnapshot snapshot)
    {
        // The first value column has no header; the second is headed with the contribution label.
        // Players are sorted by score, highest first, and shares are fractions of the summed
        // scores.
        Section(QuestTitle(quest.Kind), Gold, "", "ВКЛАД");
        var total = quest.Players.Values.Sum(p => p.Value);
        foreach (var (id, score) in quest.Players.OrderByDescending(p => p.Value.Value))
        {
            // A scorer missing from the snapshot gets a bare PlayerScore with only its id, so
            // PlayerName falls back to the numbered label.
            var player = snapshot.Players.FirstOrDefault(p => p.Id == id) ?? new PlayerScore { Id = id };
            var value = quest.Kind == Objective.Clean ? score.Value.ToString("0.0", CultureInfo.InvariantCulture) + "%" : Number(score.Value);
            var errors = quest.Kind == Objective.Orders ? $"{Tr("ошибок")}: {score.Errors}" : "";
            Next().Set(PlayerName(player), errors, value, Percent(score.Value, total), PlayerTint(player.Color), null, true, 0);
        }
    }

    /// <summary>
    /// Any objective not listed here maps to the last title.
    /// </summary>
    private static string QuestTitle(Objective kind) => kind switch
    {
        Objective.Capture => "ЗАХВАТ",
        Objective.Hunt => "ОХОТА",
        Objective.Statues => "СТАТУИ",
        Objective.Stock => "ПРИПАСЫ",
        Objective.Herding => "ЗАГОН",
        Objective.Orders => "ЗАКАЗЫ",
        Objective.Push => "СФЕРЫ",
        Objective.Clean => "ОЧИСТКА",
        _ => "ЖЕРТВА",
    };

    /// <summary>
    /// A blank name becomes the translated word plus the 1-based id; for example, Id 2 gives "… 3".
    /// </summary>
    private string PlayerName(PlayerScore player) =>
        !string.IsNullOrWhiteSpace(player.Name) ? player.Name : $"{Tr("Игрок")} {player.Id + 1}";

    /// <summary>
    /// Takes the widest text per column over the used rows; note rows only set the note width.
    /// Example: name 120, dps 40, damage 50, share 36 give values 144 and needed 120+144+44 = 308.
    /// On a 1920-wide root at scale 1 the width stays 308, and the name column gets 308-36-8-144 =
    /// 120.
    /// </summary>
    private void LayoutMeter()
    {
        var scale = EffectiveScale();
        var name = 0f; var dps = 0f; var damage = 0f; var share = 0f; var note = 0f;
        for (var i = 0; i < used; i++)
        {
            var line = lines[i];
            if (line.IsNote) { note = Mathf.Max(note, line.Measure(line.Name)); continue; }
            name = Mathf.Max(name, line.Measure(line.Name) + line.Indent + line.SpellInset);
            dps = Mathf.Max(dps, line.Measure(line.Dps));
            damage = Mathf.Max(damage, line.Measure(line.Damage));
            share = Mathf.Max(share, line.Measure(line.Share));
        }
        // Keep name, total and share values separated.
        var values = dps + damage + share + FramePadding;
        var needed = Mathf.Max(name + values, note) + 8 + 36;
        // At least 100 units wide, and at most the screen width in unscaled units minus 12.
        currentWidth = Mathf.Min(Mathf.Max(100f, needed), root.rect.width / scale - 12);
        // The name column takes all remaining width, so a clamped window narrows names first, and
        // Text's ellipsis cuts them.
        name = Mathf.Max(0, currentWidth - 36 - 8 - values);
        var contentHeight = used * RowHeight + (dividerAfterRow >= 0 ? 24f : 0f);
        // Example: root height 1080, scale 1, Height 0.6 gives min(1068, 648) = 648. The window
        // never gets shorter than 61.
        var maxHeight = Mathf.Max(61f, Mathf.Min(root.rect.height - 12 * scale, root.rect.height * cfg.Height.Value) / scale);
        // Content beyond the cap scrolls inside the viewport.
        currentHeight = Mathf.Min(contentHeight + 36, maxHeight);
        window.sizeDelta = new Vector2(currentWidth, currentHeight);
        body.sizeDelta = new Vector2(currentWidth - 36, contentHeight);
        viewport.sizeDelta = new Vector2(currentWidth - 36, currentHeight - 36);
        // The ScrollRect object is the viewport's parent and is kept the same size.
        viewport.parent.Cast<RectTransform>().sizeDelta = viewport.sizeDelta;
        for (var i = 0; i < used; i++) lines[i].Layout(currentWidth - 36, name, dps, damage, share);
    }

    /// <summary>
    /// Set applies the header texts, then alignment and background are overridden. The next Set on
    /// this pooled row undoes both.
    /// </summary>
    private void Section(string title, Color color, string dps = "УВС", string damage = "УРОН")
    {
        var line = Next();
        line.Set(Tr(title), Tr(dps), Tr(damage), "%", color, null, true, 0);
        line.Name.alignment = line.Dps.alignment = line.Damage.alignment = line.Share.alignment = TextAlignmentOptions.Center;
        line.Background.color = new Color(.27f, .30f, .28f, .55f);
    }

    private void Note(string message, Color color)
    {
        var line = Next();
        line.Set(Tr(message), "", "", "", color, null, false, 0);
        // Must come after Set, because Set clears IsNote.
        line.IsNote = true;
    }

    /// <summary>
    /// Icons are looked up only for spell rows, and only when Icons is on or names are off. A spell
    /// row with neither an icon nor a label falls back to the abbreviated name so it is not blank.
    /// A null dps shows a dash.
    /// </summary>
    private void AddLine(string name, double? dps, double damage, string share, Color tint, int spell, bool player)
    {
        var icon = !player && (cfg.Icons.Value || !cfg.SpellNames.Value) ? SpellIcon(spell) : null;
        if (!player && icon == null && string.IsNullOrEmpty(name)) name = UiText.SpellLabel(SpellName(spell), true, true);
        var line = Next();
        line.Set(name, dps.HasValue ? Number(dps.Value) : "—", Number(damage), share, tint, icon, player, player ? 0 : icon != null ? 23f : 8f);
        // Names turned off or abbreviated shift both the icon and the text 8 px right.
        line.SpellInset = !player && (!cfg.SpellNames.Value || cfg.AbbreviateSpells.Value) ? 8f : 0;
    }

    [HideFromIl2Cpp]
    private TableLine Next()
    {
        // The pool grows only when every existing row is in use.
        if (used == lines.Count) lines.Add(new TableLine(this, body));
        var line = lines[used];
        // Rows are 25 px apart, and rows at or after the divider move down 24 px more; for
        // example, with the divider at 4, row 5 sits at -125-24 = -149. The position uses `used`
        // before it is incremented.
        var offset = dividerAfterRow >= 0 && used >= dividerAfterRow ? 24f : 0f;
        line.Root.anchoredPosition = new Vector2(0, -RowHeight * used++ - offset);
        line.Root.gameObject.SetActive(true);
        return line;
    }

    private Sprite SpellIcon(int spell)
    {
        // A negative id means no spell; player rows pass -1.
        if (spell < 0) return null;
        // A cached sprite is reused unless its native object was collected. Otherwise it is loaded
        // again, and null results are not cached, so they are retried.
        if (sprites.TryGetValue(spell, out var sprite) && sprite != null && !sprite.WasCollected) return sprite;
        sprite = SpellConfigurationRepository.Get((SpellType)spell)?.IconContainer?.DefaultIcon;
        if (sprite != null) sprites[spell] = sprite;
        return sprite;
    }

    private string SpellName(int spell)
    {
        if (spellNames.TryGetValue(spell, out var cached)) return cached;
        var type = ((SpellType)spell).ToString();
        try
        {
            // Looks up the key "SpellName_" plus the enum name. A result is rejected if it is
            // blank, reports a missing translation or just repeats the key.
            var localized = LocalizationSettings.StringDatabase.GetLocalizedString("SpellName_" + type);
            if (!string.IsNullOrWhiteSpace(localized) && !localized.Contains("No translation") &&
                !localized.StartsWith("SpellName_")) return spellNames[spell] = localized;
        }
        catch { }
        // Exact serialized enum name; never alter case or invent aliases.
        return type;
    }

    /// <summary>
    /// Caps the configured scale so a 240-unit-wide window fits the root. For example, a root width
    /// of 300 gives (300-12)/240 = 1.2, which limits a scale of 1.8 to 1.2.
    /// </summary>
    private float EffectiveScale()
    {
        // Never let an oversized saved/default scale hide the whole window on a smaller display.
        var horizontal = (root.rect.width - 12) / 240f;
        return Mathf.Min(cfg.Scale.Value, horizontal);
    }

    private void Place()
    {
        var scale = EffectiveScale();
        // Scaling uses localScale, so all sizes set by LayoutMeter stay in unscaled units.
        window.transform.localScale = new Vector3(scale, scale, 1);
        var scaledWidth = currentWidth * scale;
        var scaledHeight = currentHeight * scale;
        var screenMargin = 6 * scale;
        // Without a stored placement, derive one from the relative X/Y position once the window is shown.
        if (!cfg.PlacementStored.Value && window.gameObject.activeSelf)
            cfg.SavePlacement(cfg.X.Value * Math.Max(0, root.rect.width - scaledWidth),
                cfg.Y.Value * Math.Max(0, root.rect.height - scaledHeight), scaledWidth, scaledHeight,
                root.rect.width, root.rect.height, screenMargin);
        // The top-left pivot makes anchoredPosition.y negative downward. It is negated for
        // clamping, which keeps the window within the margin while it moves.
        if (dragging)
            window.anchoredPosition = new Vector2(
                WindowAnchorAxis.Clamp(window.anchoredPosition.x, scaledWidth, root.rect.width, screenMargin),
                -WindowAnchorAxis.Clamp(-window.anchoredPosition.y, scaledHeight, root.rect.height, screenMargin));
        else if (cfg.PlacementStored.Value)
        {
            // Otherwise the position is worked out from the chosen anchor edges and stored
            // margins, so the window keeps its distance to that edge when size or screen changes.
            var horizontal = new WindowAnchorAxis(cfg.AnchorRight.Value, cfg.EdgeMarginX.Value);
            var vertical = new WindowAnchorAxis(cfg.AnchorBottom.Value, cfg.EdgeMarginY.Value);
            window.anchoredPosition = new Vector2(
                horizontal.Resolve(scaledWidth, root.rect.width, screenMargin),
                -vertical.Resolve(scaledHeight, root.rect.height, screenMargin));
        }

        // Fits the 550x700 panel into the root minus 24, never above 1; for example, a root height
        // of 600 gives 576/700 ≈ 0.82.
        var settingsScale = Mathf.Min(1, Mathf.Min((root.rect.height - 24) / 700, (root.rect.width - 24) / 550));
        settings.transform.localScale = new Vector3(settingsScale, settingsScale, 1);
        var settingsMaxX = Mathf.Max(0, root.rect.width - 550 * settingsScale - 12);
        var settingsMaxY = Mathf.Max(0, root.rect.height - 700 * settingsScale - 12);
        settings.anchoredPosition = settingsDragging
            ? new Vector2(Mathf.Clamp(settings.anchoredPosition.x, 6, 6 + settingsMaxX), -Mathf.Clamp(-settings.anchoredPosition.y, 6, 6 + settingsMaxY))
            : new Vector2(6 + cfg.SettingsX.Value * settingsMaxX, -(6 + cfg.SettingsY.Value * settingsMaxY));
        // Keeps the settings panel drawn above the meter.
        settings.SetAsLastSibling();
    }

    /// <summary>Moves the independent settings panel by its caption while it remains fully visible.</summary>
    private void DragSettings()
    {
        var mouse = Mouse.current;
        // Any drag in progress ends when the panel closes, the mouse is missing or the application
        // loses focus.
        if (!settingsOpen || mouse == null || !Application.isFocused) { EndSettingsDrag(); return; }
        var screen = mouse.position.ReadValue();
        // A null camera is correct for a screen-space overlay canvas.
        RectTransformUtility.ScreenPointToLocalPointInRectangle(settings, screen, null, out var local);
        // Only the caption strip starts a drag: local x 8–502 and y -4 to -44 in panel
        // coordinates, where y is negative downward.
        var titleVisible = local.x >= 8 && local.x < 502 && local.y <= -4 && local.y >= -44;
        if (mouse.leftButton.wasPressedThisFrame && titleVisible)
        {
            settingsDragging = true;
            settingsDragOrigin = screen;
            settingsDragWindow = settings.anchoredPosition;
        }
        if (!settingsDragging) return;
        // Screen-pixel movement is divided by the canvas scale factor to get canvas units.
        settings.anchoredPosition = settingsDragWindow + (screen - settingsDragOrigin) / canvas.scaleFactor;
        Place();
        if (!mouse.leftButton.isPressed) EndSettingsDrag();
    }

    private void EndSettingsDrag()
    {
        if (!settingsDragging) return;
        settingsDragging = false;
        // Turns the final position back into 0–1 fractions of the free space. If the panel does
        // not fit, 0.5 is stored; for example, maxX 1358 at x 685 gives (685-6)/1358 = 0.5.
        var maxX = root.rect.width - settings.rect.width * settings.transform.localScale.x - 12;
        var maxY = root.rect.height - settings.rect.height * settings.transform.localScale.y - 12;
        cfg.SettingsX.Value = maxX > 0 ? Mathf.Clamp01((settings.anchoredPosition.x - 6) / maxX) : .5f;
        cfg.SettingsY.Value = maxY > 0 ? Mathf.Clamp01((-settings.anchoredPosition.y - 6) / maxY) : .5f;
    }

    private void Drag()
    {
        var mouse = Mouse.current;
        // Drag starts only inside the compact title strip and never reacts to a click in the detailed table.
        // Unlocking this window does not grab gameplay input elsewhere on screen.
        if (mouse == null || cfg.Locked.Value || settingsOpen || !Application.isFocused) { EndDrag(); return; }
        var screen = mouse.position.ReadValue();
        RectTransformUtility.ScreenPointToLocalPointInRectangle(window, screen, null, out var local);
        // Local coordinates are unscaled, so the top 43 units of the window compare against
        // currentWidth directly.
        var titleVisible = local.x >= 0 && local.x <= currentWidth && local.y <= 0 && local.y >= -43;
        if (mouse.leftButton.wasPressedThisFrame && titleVisible)
        {
            dragging = true;
            dragOrigin = screen;
            dragWindow = window.anchoredPosition;
            // The pointer now owns scrolling. This does not clear the underlying table data.
            meterScroll.StopMovement();
            // Scrolling stays off during the drag, so the same press does not also scroll the
            // table.
            meterScroll.enabled = false;
        }
        if (!dragging) return;
        var delta = (screen - dragOrigin) / canvas.scaleFactor;
        window.anchoredPosition = dragWindow + delta;
        Place();
        if (!mouse.leftButton.isPressed) EndDrag();
    }

    private void EndDrag()
    {
        if (!dragging) return;
        dragging = false;
        // Preserve both the exact margin and whether the window grows down or up.
        var scale = EffectiveScale();
        // The final position and scaled size go to SavePlacement, which keeps the exact margin and
        // the growth direction.
        cfg.SavePlacement(window.anchoredPosition.x, -window.anchoredPosition.y,
            currentWidth * scale, currentHeight * scale, root.rect.width, root.rect.height, 6 * scale);
        // Guards teardown, where OnDestroy calls this method.
        if (meterScroll != null) meterScroll.enabled = true;
    }

    /// <summary>Transparent geometry with outer and inner strokes; no opaque border strips.</summary>
    private RectTransform Framed(string name, Transform parent, float width, float height)
    {
        var panel = Rect(name, parent, 0, 0, width, height);
        // The panel fill is Ink at 0.96 alpha.
        panel.gameObject.AddComponent<Image>().color = new Color(Ink.r, Ink.g, Ink.b, .96f);
        // With the generated card frame, the gold strokes and corners are skipped.
        if (windowFrame != null)
        {
            StoneEdge(panel, 2, windowFrame);
            return panel;
        }
        // Four 2 px strokes along the edges, each 8 units shorter so the corner diamonds cover the
        // ends.
        Border(panel, "Top", new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, -2), new Vector2(-8, 2));
        Border(panel, "Bottom", new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 2), new Vector2(-8, 2));
        Border(panel, "Left", new Vector2(0, 0), new Vector2(0, 1), new Vector2(2, 0), new Vector2(2, -8));
        Border(panel, "Right", new Vector2(1, 0), new Vector2(1, 1), new Vector2(-2, 0), new Vector2(2, -8));
        // A 7 px square turned 45° and centred on each corner forms a diamond.
        foreach (var corner in new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) })
        {
            var decoration = Rect("Corner", panel, 0, 0, 7, 7);
            decoration.anchorMin = decoration.anchorMax = corner;
            decoration.pivot = new Vector2(.5f, .5f);
            decoration.anchoredPosition = Vector2.zero;
            decoration.localRotation = Quaternion.Euler(0, 0, 45);
            var image = decoration.gameObject.AddComponent<Image>();
            image.color = Gold;
            image.raycastTarget = false;
        }
        return panel;
    }

    private void UpdateCardFrames()
    {
        // The scan runs at most every 2 s until both card sprites are found.
        if (cardStone == null || cardLines == null)
        {
            if (Time.unscaledTime >= nextCardSearch)
            {
                nextCardSearch = Time.unscaledTime + 2;
                foreach (var sprite in Resources.FindObjectsOfTypeAll<Sprite>())
                {
                    if (sprite.name == "ui_store_card") cardStone = sprite;
                    if (sprite.name == "ui_store_card_lines_white") cardLines = sprite;
                }
            }
        }
        if (cardStone == null || cardLines == null) return;
        // The native frames are created once. The generated edges are hidden and the backgrounds
        // cleared, because the card artwork replaces them.
        if (meterCardFrame == null)
        {
            meterCardFrame = new NativeCardFrame(window, cardStone, cardLines);
            settingsCardFrame = new NativeCardFrame(settings, cardStone, cardLines);
            bossDivider = new NativeCardDivider(window, cardStone, cardLines);
            // Retain the attached generated edge for graceful fallback, but hide it once native card artwork exists.
            window.Find("StoneFrame")?.gameObject.SetActive(false);
            settings.Find("StoneFrame")?.gameObject.SetActive(false);
            background.color = Color.clear;
            settings.GetComponent<Image>().color = Color.clear;
            EntryPoint.Instance.Log.LogInfo("Native subdued card frames ready; upper ornaments mirror the lower edge.");
        }
        // The meter frame follows the opacity option; the settings frame uses a fixed 0.96.
        meterCardFrame.Layout(cfg.Opacity.Value);
        settingsCardFrame.Layout(.96f);
        PlaceBossDivider();
    }

    private void PlaceBossDivider()
    {
        if (bossDivider == null) return;
        // Shown only while the meter is visible and there is a boss section. Its height comes from
        // the row index and the current scroll offset of the body.
        var enabled = window.gameObject.activeSelf && dividerAfterRow >= 0;
        bossDivider.Place(enabled, currentWidth, viewport.rect.height, FramePadding,
            dividerAfterRow * RowHeight, body.anchoredPosition.y);
    }

    /// <summary>Generated outline around a square panel; this is not a scaled market texture.</summary>
    private Sprite CreateStoneFrame()
    {
        // A 256 px texture where each pixel's colour depends on its distance to the nearest edge.
        // Pixels 34 or more from the edge stay clear, so the middle is transparent.
        const int size = 256;
        var pixels = new Color[size * size];
        for (var y = 0; y < size; y++)
            for (var x = 0; x < size; x++)
            {
                var edgeX = Math.Min(x, size - 1 - x);
                var edgeY = Math.Min(y, size - 1 - y);
                // Multiplying by 0.7071 (1/√2) turns edgeX+edgeY-25 into a distance from a 45°
                // line. At edgeX = edgeY = 10, it gives (20-25)·0.7071 ≈ -3.5, so the corner pixel
                // is cut away.
                var distance = Math.Min(Math.Min(edgeX, edgeY), (edgeX + edgeY - 25) * .7071f);
                // A regular 45-degree chamfer, drawn as a game-like stone outline rather than two swapped borders.
                if (edgeX > 29 && edgeX < 38 && edgeY < 7 || edgeY > 36 && edgeY < 43 && edgeX < 5) distance -= 5;
                Color color = Color.clear;
                if (distance >= 0 && distance < 34)
                {
                    if (distance < 4) color = new Color(.11f, .095f, .14f);      // dark outer edge
                    else if (distance < 12) color = new Color(.25f, .22f, .31f); // worn outer stone
                    else if (distance < 20) color = new Color(.39f, .35f, .46f); // bright lower bevel
                    else if (distance < 25) color = new Color(.2f, .18f, .25f);  // shadowed inner edge
                    else if (distance < 28) color = new Color(.86f, .83f, .93f); // thin upper highlight
                    else color = new Color(.28f, .25f, .34f);                    // soft inner wear
                }
                pixels[y * size + x] = color;
            }
        // The 55 px slice borders contain the whole 34 px band, so nine-slicing stretches only the
        // clear middle.
        generatedFrameTexture = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = "BrigadeDps.StoneFrame" };
        generatedFrameTexture.SetPixels(pixels);
        generatedFrameTexture.Apply();
        // Single fine stroke: inner and outer bevels are the same width and do not wrap comparable surfaces.
        generatedFrame = Sprite.Create(generatedFrameTexture, new Rect(0, 0, size, size), new Vector2(.5f, .5f), 100,
            0, SpriteMeshType.FullRect, new Vector4(55, 55, 55, 55));
        return generatedFrame;
    }

    /// <summary>The generated framed-card texture also wraps this plugin's tables and settings.</summary>
    private Sprite CreateWindowFrame()
    {
        // Unpacks packed ARGB: bits 16–23 are red, 8–15 green, 0–7 blue and 24–31 alpha. For
        // example, low bits 0x336699 give r 0.2, g 0.4, b 0.6.
        var argb = FrameArtwork.CreatePixels();
        var pixels = new Color[argb.Length];
        for (var i = 0; i < argb.Length; i++)
        {
            var value = argb[i];
            pixels[i] = new Color((value >> 16 & 255) / 255f, (value >> 8 & 255) / 255f, (value & 255) / 255f, (value >> 24) / 255f);
        }
        windowFrameTexture = new Texture2D(FrameArtwork.Size, FrameArtwork.Size, TextureFormat.RGBA32, false) { name = "BrigadeDps.CardFrame" };
        // Clamp stops bilinear filtering from sampling across the opposite edge.
        windowFrameTexture.wrapMode = TextureWrapMode.Clamp;
        windowFrameTexture.filterMode = FilterMode.Bilinear;
        windowFrameTexture.SetPixels(pixels);
        windowFrameTexture.Apply();
        // Sliced with FrameArtwork.Slice on every side, so the corners keep their size while the
        // panel resizes.
        return Sprite.Create(windowFrameTexture, new Rect(0, 0, FrameArtwork.Size, FrameArtwork.Size), new Vector2(.5f, .5f), 100,
            0, SpriteMeshType.FullRect, new Vector4(FrameArtwork.Slice, FrameArtwork.Slice, FrameArtwork.Slice, FrameArtwork.Slice));
    }

    private void StoneEdge(RectTransform parent, float multiplier, Sprite artwork = null)
    {
        var rectTransform = Rect("StoneFrame", parent, 0, 0, 0, 0);
        rectTransform.anchorMin = Vector2.zero;
        rectTransform.anchorMax = Vector2.one;
        // The frame stretches over the parent and reaches 5 units past each side.
        rectTransform.offsetMin = new Vector2(-5, -5);
        rectTransform.offsetMax = new Vector2(5, 5);
        var image = rectTransform.gameObject.AddComponent<Image>();
        image.sprite = artwork != null ? artwork : stoneBorder;
        image.type = Image.Type.Sliced;
        image.fillCenter = false;
        // Full texture stretched uniformly: all four edges form one continuous frame.
        image.pixelsPerUnitMultiplier = multiplier;
        image.raycastTarget = false;
    }

    /// <summary>One touching 2px edge of the original stone-card frame.</summary>
    private void Border(Transform parent, string name, Vector2 min, Vector2 max, Vector2 position, Vector2 size)
    {
        // Anchors and the centred pivot place each stroke along one parent edge, using the given
        // offset and size.
        var rectTransform = Rect(name, parent, 0, 0, 0, 0);
        rectTransform.anchorMin = min;
        rectTransform.anchorMax = max;
        rectTransform.pivot = new Vector2(.5f, .5f);
        rectTransform.anchoredPosition = position;
        rectTransform.sizeDelta = size;
        var stroke = rectTransform.gameObject.AddComponent<Image>();
        stroke.color = Gold;
        stroke.raycastTarget = false;
    }

    private static RectTransform Rect(string name, Transform parent, float x, float y, float width, float height)
    {
        // All elements use a top-left anchor and pivot, so (x, y) is an offset from the parent's
        // top-left corner with y going down, which is why y is negated. A null parent leaves the
        // object at the root.
        var rectTransform = new GameObject(name).AddComponent<RectTransform>();
        if (parent != null) rectTransform.SetParent(parent, false);
        rectTransform.anchorMin = rectTransform.anchorMax = rectTransform.pivot = new Vector2(0, 1);
        rectTransform.anchoredPosition = new Vector2(x, -y);
        rectTransform.sizeDelta = new Vector2(width, height);
        return rectTransform;
    }

    private TextMeshProUGUI Text(Transform parent, string value, float x, float y, float width, float height,
        float size, Color color)
    {
        // Every label is tracked for font changes. Labels do not block raycasts, so buttons under
        // their text still receive clicks.
        var label = Rect("Label", parent, x, y, width, height).gameObject.AddComponent<TextMeshProUGUI>();
        label.font = font;
        label.fontSize = size;
        label.color = color;
        label.text = Tr(value);
        textElements.Add(label);
        // Track static labels whose initially selected locale may differ from the later runtime one.
        if (UiText.Has(value)) localizedLabels.Add((label, value));
        label.raycastTarget = false;
        label.alignment = TextAlignmentOptions.MidlineLeft;
        label.textWrappingMode = TextWrappingModes.NoWrap;
        // Labels never wrap; text that is too long ends in an ellipsis.
        label.overflowMode = TextOverflowModes.Ellipsis;
        return label;
    }

    [HideFromIl2Cpp]
    private TextMeshProUGUI Button(Transform parent, string label, float x, float y, float width, float height, Action action)
    {
        // A stone-textured button when the game sprites were found, otherwise a flat one.
        var rectTransform = Rect("Button", parent, x, y, width, height);
        var image = rectTransform.gameObject.AddComponent<Image>();
        image.color = new Color(.24f, .22f, .30f, .95f);
        if (stoneFill != null)
        {
            image.sprite = stoneFill;
            image.type = Image.Type.Sliced;
            image.pixelsPerUnitMultiplier = 7;
            image.color = new Color(.24f, .22f, .30f, 1);
        }
        if (stoneBorder != null) StoneEdge(rectTransform, 7, null);
        var button = rectTransform.gameObject.AddComponent<Button>();
        button.targetGraphic = image;
        var colors = button.colors;
        colors.normalColor = Color.white;
        // Tint values above 1 brighten the graphic on hover and selection.
        colors.highlightedColor = new Color(1.25f, 1.2f, 1.35f);
        colors.selectedColor = colors.highlightedColor;
        colors.pressedColor = new Color(.75f, .7f, .85f);
        button.colors = colors;
        var navigation = button.navigation;
        // With navigation off, no button joins keyboard or gamepad navigation.
        navigation.mode = Navigation.Mode.None;
        button.navigation = navigation;
        // The managed Action is converted to an Il2Cpp UnityAction and kept in `actions`. The
        // caption label is returned so refresh closures can rewrite it.
        UnityAction click = DelegateSupport.ConvertDelegate<UnityAction>(action);
        actions.Add(click);
        button.onClick.AddListener(click);
        var text = Text(rectTransform, label, 3, 0, width - 6, height, 13, Paper);
        text.alignment = TextAlignmentOptions.Center;
        return text;
    }

    /// <summary>
    /// The negated test also catches zero, negative and NaN totals and returns "0.0". For example,
    /// 250 of 1000 gives "25.0".
    /// </summary>
    private static string Percent(double part, double total) =>
        !(total > 0) ? "0.0" : (100d * part / total).ToString("0.0", CultureInfo.InvariantCulture);

    /// <summary>
    /// 2,500,000 gives "2.5M", 12,345 gives "12.3k", and 9,999 gives "9999.0", since the k form
    /// starts at 10,000.
    /// </summary>
    private static string Number(double value) => value >= 1000000 ? (value / 1000000).ToString("0.0", CultureInfo.InvariantCulture) + "M" :
        value >= 10000 ? (value / 1000).ToString("0.0", CultureInfo.InvariantCulture) + "k" : value.ToString("0.0", CultureInfo.InvariantCulture);

    private static Color PlayerTint(string value)
    {
        try
        {
            // Parsed as hex with channels from the low 24 bits, then lightened 25% toward white;
            // for example, "FF0000" gives (1, 0.25, 0.25). Text that cannot be parsed falls back
            // to Paper.
            var rgb = Convert.ToUInt32(value, 16);
            return Color.Lerp(new Color((rgb >> 16 & 255) / 255f, (rgb >> 8 & 255) / 255f, (rgb & 255) / 255f), Color.white, .25f);
        }
        catch { return Paper; }
    }
}
