/*
 * Registers the plugin with BepInEx and, on load, builds the shared settings, applies the Harmony
 * patches declared on GameBridge and attaches a MeterView component. Options wraps the
 * configuration entries bound here and turns a dragged panel's pixel rectangle into saved
 * fractions. Other code reaches the plugin and its settings through the static Instance and
 * Settings fields, which are assigned only inside Load.
 */
using System;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;

namespace BrigadeDps.Earlier;

[BepInPlugin(Id, "Brigade DPS", "1.0.2")]
[BepInIncompatibility("other_author.DamageMeter")]
public sealed class EntryPoint : BasePlugin
{
    /// <summary>
    /// Serves as both the BepInEx plugin GUID and the Harmony instance ID.
    /// </summary>
    public const string Id = "belbevel.BrigadeDps";
    /// <summary>
    /// null! only silences nullable warnings, so reading these before Load runs yields null.
    /// </summary>
    internal static EntryPoint Instance = null!;
    internal static Options Settings = null!;
    MeterView view = null!;

    public override void Load()
    {
        // Both statics are set before patching and before the view is added, so anything those
        // steps reach through them already finds them assigned.
        Instance = this;
        Settings = new(Config);
        new Harmony(Id).PatchAll(typeof(GameBridge));
        view = Instance!.AddComponent<MeterView>();
        Log.LogInfo("Brigade DPS 1.0.2 loaded: F3 meter, F4 spells, F5 settings; configurable growth directions and draggable settings, per-spell DPS, RU/EN.");
    }
}

internal sealed class Options
{
    internal readonly ConfigEntry<bool> Enabled, Visible, Spells, Icons, Boss, Results, Solo, Locked, SpellNames, AbbreviateSpells;
    internal readonly ConfigEntry<float> Scale, Opacity, X, Y, Height, EdgeMarginX, EdgeMarginY, SettingsX, SettingsY;
    internal readonly ConfigEntry<bool> PlacementStored, AnchorRight, AnchorBottom;
    internal readonly ConfigEntry<int> Window, SpellLimit, BossHoldSeconds;
    internal readonly ConfigEntry<DpsDisplayMode> DpsMode;
    internal readonly ConfigEntry<string> ToggleKey, DetailKey, SettingsKey;
    internal readonly ConfigFile File;
    /// <summary>
    /// BepInEx stores each entry by section and key, not by field name, so Height is saved as
    /// MaxHeight and Window as DpsSeconds. SettingsX/SettingsY reuse the keys X and Y under a
    /// separate section. Renaming a key leaves users' saved values behind.
    /// </summary>
    internal Options(ConfigFile file)
    {
        File = file;
        Enabled=file.Bind("General","Enabled",true,"Enable display and host damage collection.");
        Visible=file.Bind("Display","Visible",true,"Show the panel; F3 toggles it.");
        Spells=file.Bind("Display","Spells",true,"Show damage by spell.");
        Icons=file.Bind("Display","Icons",true,"Show the game's spell icons.");
        Boss=file.Bind("Display","Boss",true,"Show the current or last boss encounter.");
        BossHoldSeconds=file.Bind("Display","BossHoldSeconds",10,new ConfigDescription("Real-time seconds to keep defeated boss statistics visible. 0 hides them immediately. Local display preference.",new AcceptableValueRange<int>(0,3600)));
        Results=file.Bind("Display","Results",true,"Show only while the run results panel is open.");
        Solo=file.Bind("Display","Solo",true,"Show during solo runs.");
        Locked=file.Bind("Window","Locked",false,"Prevent moving the panel.");
        SpellNames=file.Bind("Display","SpellNames",true,"Show spell names; when off, spell icons are always shown.");
        AbbreviateSpells=file.Bind("Display","AbbreviateSpells",false,"Use the first letter of each word of the localized spell name.");
        Scale=file.Bind("Window","Scale",1f,new ConfigDescription("Panel scale.",new AcceptableValueRange<float>(.6f,1.8f)));
        Opacity=file.Bind("Window","Opacity",.88f,new ConfigDescription("Panel background opacity.",new AcceptableValueRange<float>(.1f,1f)));
        X=file.Bind("Window","X",.02f,new ConfigDescription("Horizontal position within available screen space (0..1).",new AcceptableValueRange<float>(0,1)));
        Y=file.Bind("Window","Y",.18f,new ConfigDescription("Vertical position from top within available screen space (0..1).",new AcceptableValueRange<float>(0,1)));
        PlacementStored=file.Bind("Window","PlacementStored",false,"Whether the saved edge placement has been initialized.");
        AnchorRight=file.Bind("Window","AnchorRight",false,"Keep the right edge fixed and grow leftward.");
        AnchorBottom=file.Bind("Window","AnchorBottom",false,"Keep the bottom edge fixed and grow upward.");
        SettingsX=file.Bind("SettingsWindow","X",.5f,new ConfigDescription("Horizontal position within available screen space.",new AcceptableValueRange<float>(0,1)));
        SettingsY=file.Bind("SettingsWindow","Y",.5f,new ConfigDescription("Vertical position within available screen space.",new AcceptableValueRange<float>(0,1)));
        EdgeMarginX=file.Bind("Window","EdgeMarginX",.02f,new ConfigDescription("Distance from the chosen horizontal edge as fraction of screen width.",new AcceptableValueRange<float>(0,1)));
        EdgeMarginY=file.Bind("Window","EdgeMarginY",.18f,new ConfigDescription("Distance from the chosen vertical edge as fraction of screen height.",new AcceptableValueRange<float>(0,1)));
        Height=file.Bind("Window","MaxHeight",.72f,new ConfigDescription("Maximum height as fraction of the screen; scroll overflowing rows.",new AcceptableValueRange<float>(.3f,.95f)));
        Window=file.Bind("General","DpsSeconds",10,new ConfigDescription("Rolling DPS window, controlled by host.",new AcceptableValueRange<int>(1,60)));
        DpsMode=file.Bind("Display","DpsMode",DpsDisplayMode.Rolling,"Rolling: recent host-defined interval. Game: each spell's native DPS since it was equipped; player row sums equipped spells. Boss DPS averages total boss damage over the entire encounter. Local display preference.");
        SpellLimit=file.Bind("Display","SpellLimit",8,new ConfigDescription("Maximum spell rows per player.",new AcceptableValueRange<int>(1,20)));
        ToggleKey=file.Bind("Keys","Meter","F3","Unity Input System key name.");
        DetailKey=file.Bind("Keys","Spells","F4","Unity Input System key name.");
        SettingsKey=file.Bind("Keys","Settings","F5","Unity Input System key name.");
    }

    /// <summary>
    /// Converts the panel rectangle in pixels into screen-independent values: edge margins from
    /// WindowAnchorAxis.Capture, using the current anchor flags, and X/Y as the position within the
    /// free space.
    /// </summary>
    internal void SavePlacement(float x,float y,float width,float height,float screenWidth,float screenHeight,float padding)
    {
        var xAxis=WindowAnchorAxis.Capture(x,width,screenWidth,padding,AnchorRight.Value);
        var yAxis=WindowAnchorAxis.Capture(y,height,screenHeight,padding,AnchorBottom.Value);
        // Auto-save is switched off so the five assignments are written once by File.Save. The
        // finally block restores the caller's setting even if an assignment throws, though Save is
        // then skipped.
        bool saveOnSet=File.SaveOnConfigSet;
        File.SaveOnConfigSet=false;
        try
        {
            EdgeMarginX.Value=xAxis.MarginFraction;
            EdgeMarginY.Value=yAxis.MarginFraction;
            // With screen 1920, panel 320 and x 400, the value is 400/1600 = 0.25. A panel at
            // least as wide as the screen leaves no free space, so 0 is stored instead of dividing
            // by zero or a negative.
            X.Value=screenWidth>width?Math.Clamp(x/(screenWidth-width),0,1):0;
            Y.Value=screenHeight>height?Math.Clamp(y/(screenHeight-height),0,1):0;
            PlacementStored.Value=true;
        }
        finally{File.SaveOnConfigSet=saveOnSet;}
        File.Save();
    }

    internal void ResetPosition()
    {
        // Restores the Bind defaults for position and scale. Edge margins, anchor flags and the
        // settings window position are left unchanged.
        X.Value=.02f; Y.Value=.18f; Scale.Value=1f; Locked.Value=false; PlacementStored.Value=false;
    }
}
