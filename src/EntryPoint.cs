/*
 * Registers the damage meter plugin with BepInEx, binds its persistent settings and attaches the
 * panel component. Load runs once: it sets the shared Instance and Settings statics, applies two
 * independent sets of Harmony patches, then adds MeterView. Options wraps every config entry and
 * renames a legacy hold-time key on first bind. SavePlacement converts a panel rectangle into
 * saved fractions, batching the writes into a single save.
 */
using BepInEx;
using BepInEx.Unity.IL2CPP;
using BepInEx.Configuration;
using HarmonyLib;
using System;

namespace BrigadeDps;

/// <summary>
/// BepInEx will not load this plugin alongside the plugin id named in the incompatibility
/// attribute.
/// </summary>
[BepInPlugin(Id, "Brigade DPS", "1.1.4")]
[BepInIncompatibility("example_author.DamageMeter")]
public sealed class EntryPoint : BasePlugin
{
    public const string Id = "belbevel.BrigadeDps";
    /// <summary>
    /// Set in Load and null until then; other code reaches the plugin and its config through these
    /// statics.
    /// </summary>
    internal static EntryPoint Instance = null!;
    internal static Options Settings = null!;
    private MeterView view = null!;

    public override void Load()
    {
        // Settings is assigned before any patching or component creation, so code run by the
        // patches or the view already sees a bound config.
        Instance = this; Settings = new(Config);
        // Two Harmony instances with separate ids keep the game and quest patches under distinct
        // owners.
        new Harmony(Id).PatchAll(typeof(GameBridge));
        new Harmony(Id + ".Quests").PatchAll(typeof(QuestBridge));
        view = AddComponent<MeterView>();
        Log.LogInfo("Brigade DPS 1.1.4 loaded: F3 meter, F4 spells, F5 settings; live objective contributions and boss statistics, RU/EN.");
    }
}

internal sealed class Options
{
    /// <summary>
    /// All entries are bound once in the constructor and read through .Value, so edits made through
    /// the config file show up at runtime.
    /// </summary>
    internal readonly ConfigEntry<bool> Enabled, Visible, Spells, Icons, Boss, Results, Solo, Locked, SpellNames, AbbreviateSpells;
    internal readonly ConfigEntry<float> Scale, Opacity, X, Y, Height;
    internal readonly ConfigEntry<bool> PlacementStored, AnchorRight, AnchorBottom;
    internal readonly ConfigEntry<float> EdgeMarginX, EdgeMarginY;
    internal readonly ConfigEntry<float> SettingsX, SettingsY;
    internal readonly ConfigEntry<int> Window, SpellLimit, ResultsHoldSeconds;
    internal readonly ConfigEntry<DpsDisplayMode> DpsMode;
    internal readonly ConfigEntry<string> ToggleKey, DetailKey, SettingsKey;
    internal readonly ConfigFile File;

    internal Options(ConfigFile file)
    {
        File = file;
        Enabled = file.Bind("General", "Enabled", true, "Enable display and host damage collection.");
        Visible = file.Bind("Display", "Visible", true, "Show the panel; F3 toggles it.");
        Spells = file.Bind("Display", "Spells", true, "Show damage by spell.");
        Icons = file.Bind("Display", "Icons", true, "Show the game's spell icons.");
        Boss = file.Bind("Display", "Boss", true, "Show the current or last boss encounter.");
        // Bound through a helper that carries over the old BossHoldSeconds value before the
        // current key exists.
        ResultsHoldSeconds = BindResultsHoldSeconds(file);
        Results = file.Bind("Display", "Results", true, "Show only while the run results panel is open.");
        Solo = file.Bind("Display", "Solo", true, "Show during solo runs.");
        Locked = file.Bind("Window", "Locked", false, "Prevent moving the panel.");
        SpellNames = file.Bind("Display", "SpellNames", true, "Show spell names; when off, spell icons are always shown.");
        AbbreviateSpells = file.Bind("Display", "AbbreviateSpells", false, "Use the first letter of each word of the localized spell name.");
        Scale = file.Bind("Window", "Scale", 1f, new ConfigDescription("Panel scale.", new AcceptableValueRange<float>(.6f, 1.8f)));
        Opacity = file.Bind("Window", "Opacity", .88f, new ConfigDescription("Panel background opacity.", new AcceptableValueRange<float>(.1f, 1f)));
        X = file.Bind("Window", "X", .02f, new ConfigDescription("Horizontal position within available screen space (0..1).", new AcceptableValueRange<float>(0f, 1f)));
        Y = file.Bind("Window", "Y", .18f, new ConfigDescription("Vertical position from top within available screen space (0..1).", new AcceptableValueRange<float>(0f, 1f)));
        PlacementStored = file.Bind("Window", "PlacementStored", false,
            "Whether the saved edge placement has been initialized.");
        AnchorRight = file.Bind("Window", "AnchorRight", false, "Keep the right edge fixed and grow leftward.");
        AnchorBottom = file.Bind("Window", "AnchorBottom", false, "Keep the bottom edge fixed and grow upward.");
        SettingsX = file.Bind("SettingsWindow", "X", .5f, new ConfigDescription("Horizontal position within available screen space.", new AcceptableValueRange<float>(0f, 1f)));
        SettingsY = file.Bind("SettingsWindow", "Y", .5f, new ConfigDescription("Vertical position within available screen space.", new AcceptableValueRange<float>(0f, 1f)));
        EdgeMarginX = file.Bind("Window", "EdgeMarginX", .02f, new ConfigDescription("Distance from the chosen horizontal edge as fraction of screen width.", new AcceptableValueRange<float>(0f, 1f)));
        EdgeMarginY = file.Bind("Window", "EdgeMarginY", .18f, new ConfigDescription("Distance from the chosen vertical edge as fraction of screen height.", new AcceptableValueRange<float>(0f, 1f)));
        Height = file.Bind("Window", "MaxHeight", .72f, new ConfigDescription("Maximum height as fraction of the screen; scroll overflowing rows.", new AcceptableValueRange<float>(.3f, .95f)));
        // Rolling DPS window in whole seconds, limited to 1 to 60 by the acceptable range.
        Window = file.Bind("General", "DpsSeconds", 10, new ConfigDescription("Rolling DPS window, controlled by host.", new AcceptableValueRange<int>(1, 60)));
        DpsMode = file.Bind("Display", "DpsMode", DpsDisplayMode.Rolling,
            "Rolling: recent host-defined interval. Game: each spell's native DPS since it was equipped; player row sums equipped spells. Boss DPS averages total boss damage over the entire encounter. Local display preference.");
        SpellLimit = file.Bind("Display", "SpellLimit", 8, new ConfigDescription("Maximum spell rows per player.", new AcceptableValueRange<int>(1, 20)));
        ToggleKey = file.Bind("Keys", "Meter", "F3", "Unity Input System key name.");
        DetailKey = file.Bind("Keys", "Spells", "F4", "Unity Input System key name.");
        SettingsKey = file.Bind("Keys", "Settings", "F5", "Unity Input System key name.");
    }

    /// <summary>
    /// Reads the legacy key, derives a default for the new key and deletes the legacy definition.
    /// Autosave is paused so these steps produce at most one write.
    /// </summary>
    private static ConfigEntry<int> BindResultsHoldSeconds(ConfigFile file)
    {
        bool saveOnSet = file.SaveOnConfigSet;
        file.SaveOnConfigSet = false;
        try
        {
            // Bound only to read any stored value; without a stored value it yields 10.
            ConfigEntry<int> legacy = file.Bind("Display", "BossHoldSeconds", 10, (ConfigDescription)null!);
            // A value still at the old default of 10 becomes 30. Others are clamped, for example
            // 45 stays 45 and 5000 becomes 3600.
            int migrated = legacy.Value == 10 ? 30 : Math.Clamp(legacy.Value, 0, 3600);
            // The migrated number only seeds the default; a ResultsHoldSeconds value already in
            // the file takes precedence.
            ConfigEntry<int> current = file.Bind("Display", "ResultsHoldSeconds", migrated,
                new ConfigDescription("Real-time seconds to keep boss and objective results visible. 0 hides results immediately.", new AcceptableValueRange<int>(0, 3600)));
            file.Remove(legacy.Definition);
            return current;
        }
        finally
        {
            // Restores the caller's autosave setting and, if it was on, writes the file now
            // without the removed legacy key.
            file.SaveOnConfigSet = saveOnSet;
            if (saveOnSet) file.Save();
        }
    }

    /// <summary>
    /// Stores the panel's position both as edge margins from WindowAnchorAxis.Capture and as X/Y
    /// fractions of the free screen space.
    /// </summary>
    internal void SavePlacement(float x, float y, float width, float height, float screenWidth, float screenHeight, float padding)
    {
        var horizontal = WindowAnchorAxis.Capture(x, width, screenWidth, padding, AnchorRight.Value);
        var vertical = WindowAnchorAxis.Capture(y, height, screenHeight, padding, AnchorBottom.Value);
        bool saveOnSet = File.SaveOnConfigSet;
        File.SaveOnConfigSet = false;
        try
        {
            EdgeMarginX.Value = horizontal.MarginFraction;
            EdgeMarginY.Value = vertical.MarginFraction;
            // The fraction is measured against the space left after the panel. With screen 1920,
            // width 320 and x 800, the result is 800 / 1600 = 0.5. A panel as wide as the screen
            // or wider stores 0.
            X.Value = screenWidth > width ? Math.Clamp(x / (screenWidth - width), 0f, 1f) : 0f;
            Y.Value = screenHeight > height ? Math.Clamp(y / (screenHeight - height), 0f, 1f) : 0f;
            PlacementStored.Value = true;
        }
        finally { File.SaveOnConfigSet = saveOnSet; }
        // Always saves once, even when autosave is off, so a drag is persisted together.
        File.Save();
    }

    /// <summary>
    /// Restores the defaults for position, scale and lock, then clears PlacementStored. Anchors and
    /// edge margins are left as they were.
    /// </summary>
    internal void ResetPosition()
    {
        X.Value = .02f; Y.Value = .18f; Scale.Value = 1; Locked.Value = false;
        PlacementStored.Value = false;
    }
}
