/*
 * Jobs 7 to 9 (issue 6), the overlay and settings panel in RU/EN: hotkeys, settings, dragging, placement, spell rows;
 * and the rules of WindowAnchorAxis and UiText.
 */
using System;
using System.Linq;
using StandIn;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using Xunit;

namespace BrigadeDps.Tests;

/// <summary>
/// These tests share one host built once by World and run one at a time, so each test begins with
/// World.Start, which resets every option to its default, selects the "ru" locale and closes a
/// settings panel left open.
/// </summary>
public class OverlayTests
{
    /// <summary>
    /// These are the plug-in's live options: writes here reach the running overlay, and World.Start
    /// restores their defaults before the next test.
    /// </summary>
    private static Options Cfg => EntryPoint.Settings;

    /// <summary>
    /// First throws when no panel has this GameObject name, and the cast assumes each panel is a
    /// RectTransform.
    /// </summary>
    private static RectTransform Panel(string name) => (RectTransform)Overlay.Panels().First(p => p.gameObject.name == name);

    /// <summary>A panel's top left in canvas units from the screen's top left; the canvas is the 1920x1080 screen.</summary>
    private static Vector2 TopLeft(string name) => Vector2.Scale(Panel(name).anchoredPosition, new Vector2(1, -1));

    /// <summary>
    /// Both axes together must fall within 0.01 canvas units, the straight-line distance between
    /// the points.
    /// </summary>
    private static void Near(Vector2 expected, Vector2 actual) => Assert.True(((Vector3)(expected - actual)).magnitude < .01f);

    /// <summary>A left-button drag from a point given from the screen's top left.</summary>
    private static void Drag(Vector2 from, Vector2 by)
    {
        // Mouse positions count y up from the bottom, so y is flipped against the 1080 height:
        // from (100, 50) by (300, 200) the drag ends at (400, 830).
        var to = new Vector2(from.x + by.x, 1080 - from.y - by.y);
        Devices.Mouse(new Vector2(from.x, 1080 - from.y), true);
        // A frame with the button held at the start point lets the press register before the
        // pointer moves, and the 0.3 s after release lets the drop be handled before any assert.
        World.Run(.1);
        Devices.Mouse(to, true);
        World.Run(.1);
        Devices.Mouse(to, false);
        World.Run(.3);
    }

    [Fact]
    public void HotkeysToggleMeterSpellRowsAndSettings()
    {
        World.Start();
        Game.Hit(0, "Fireball", 100);
        World.Run(1);
        // Ann's row is followed by her spell row, marked by "[icon]", and Bob has zeros; labels
        // are Russian because World.Start selects "ru".
        var full = new[] { "КОМАНДА | УВС | УРОН | %", "Ann | 10.0 | 100.0 | 100.0", "[icon] | Огненный шар | 10.0 | 100.0 | 100.0", "Bob | 0.0 | 0.0 | 0.0" };
        Assert.Equal(full, World.Rows("Meter"));
        // Rows starting with '[' are the spell rows, so F4 drops only those.
        World.Key(Key.F4);
        Assert.Equal(full.Where(r => !r.StartsWith('[')), World.Rows("Meter"));
        // F3 hides the whole meter, and the second F3 brings it back before F5 opens the settings.
        World.Key(Key.F3);
        Assert.Empty(World.Rows("Meter"));
        World.Key(Key.F3);
        World.Key(Key.F5);
        Assert.Contains("Строки заклинаний | ВЫКЛ", World.Rows("Settings"));
        // Clicking the row's title turns spell rows back on; the 0.3 s run lets the meter redraw.
        Overlay.Click("Строки заклинаний");
        World.Run(.3);
        Assert.Equal(full, World.Rows("Meter"));
        // Each round closes the panel another way (Escape, the "Готово" button, F5 again), then F5
        // reopens it for the next round; the Escape after the loop leaves it closed.
        foreach (var close in new Action[] { () => World.Key(Key.Escape), () => Overlay.Click("Готово"), () => World.Key(Key.F5) })
        {
            Assert.NotEmpty(World.Rows("Settings"));
            close();
            World.Run(.3);
            Assert.Empty(World.Rows("Settings"));
            World.Key(Key.F5);
        }
        World.Key(Key.Escape);
    }

    [Fact]
    public void TogglesFlipTheirOptionAndSteppersStayInRange()
    {
        World.Start();
        World.Key(Key.F5);
        // A toggle row ends in ON or OFF, and its first cell is the title that Overlay.Click
        // takes.
        var toggles = World.Rows("Settings").Where(r => r.EndsWith("| ВКЛ") || r.EndsWith("| ВЫКЛ")).Select(r => r.Split(" | ")[0]);
        // Zip pairs titles and options by position, so this list must follow the panel's toggle
        // order; the count check catches a row added or lost.
        var options = new[] { Cfg.Enabled, Cfg.Visible, Cfg.Spells, Cfg.Icons, Cfg.SpellNames, Cfg.AbbreviateSpells, Cfg.Boss, Cfg.Results, Cfg.Solo, Cfg.Locked };
        Assert.Equal(options.Length, toggles.Count());
        foreach (var (title, option) in toggles.Zip(options))
        {
            var was = option.Value;
            Overlay.Click(title);
            // The clicks run in order, so a later toggle sees the changes made by the earlier
            // ones.
            Assert.NotEqual(was, option.Value);
        }
        // Names off brought back the icons switched off before them; icons off brings back the names.
        Assert.True(Cfg.Icons.Value);
        Overlay.Click("Иконки заклинаний");
        Assert.True(Cfg.SpellNames.Value);
        // The display mode is a choice, not a toggle: one click gives Game, shown as "Как в игре",
        // and the next gives Interval.
        Overlay.Click("УВС команды и заклинаний");
        Assert.Equal(DpsDisplayMode.Game, Cfg.DpsMode.Value);
        World.Run(.3);
        Assert.Contains("УВС команды и заклинаний | Как в игре", World.Rows("Settings"));
        Overlay.Click("УВС команды и заклинаний");
        Assert.Equal(DpsDisplayMode.Interval, Cfg.DpsMode.Value);

        // Each stepper is title, reader, step, min and max; 60 presses up and 70 down cover every
        // range, e.g. the window reaches 60 and then needs at most 59 presses to get back to 1.
        foreach (var (title, read, step, min, max) in new (string, Func<float>, float, float, float)[]
                 {
                     ("Масштаб", () => Cfg.Scale.Value, .1f, .6f, 1.8f), ("Непрозрачность", () => Cfg.Opacity.Value, .1f, .1f, 1),
                     ("Предел высоты", () => Cfg.Height.Value, .05f, .3f, .95f), ("Заклинаний на игрока", () => Cfg.SpellLimit.Value, 1, 1, 20),
                     ("Окно УВС (задаёт хост)", () => Cfg.Window.Value, 1, 1, 60),
                 })
        {
            var start = read();
            Overlay.Click(title + " +");
            // Comparing to 4 decimal places absorbs float error from adding steps such as 0.1.
            Assert.Equal(start + step, read(), 4);
            for (var i = 0; i < 60; i++) Overlay.Click(title + " +");
            Assert.Equal(max, read(), 4);
            for (var i = 0; i < 70; i++) Overlay.Click(title + " −");
            Assert.Equal(min, read(), 4);
        }
        World.Run(.3);
        // After the loop the scale sits at its minimum, printed with one decimal.
        Assert.Contains("Масштаб | − | 0.6 | +", World.Rows("Settings"));
        World.Key(Key.Escape);
    }

    [Fact]
    public void ShortcutTakesTheNextKeyAndHoldFieldTakesNumbersInRange()
    {
        World.Start();
        World.Key(Key.F5);
        // The show/hide key row shows its key, F3, and clicking it starts a capture.
        Overlay.Click("F3");
        World.Run(.3);
        Assert.Contains("Показать / скрыть | Нажми клавишу…", World.Rows("Settings"));
        // F6 is captured, so F3 no longer toggles visibility and F6 does.
        World.Key(Key.F6);
        World.Key(Key.F3);
        Assert.True(Cfg.Visible.Value);
        World.Key(Key.F6);
        Assert.False(Cfg.Visible.Value);
        // A capture takes F4 from the spell rows; Escape keeps it; closing the panel drops a capture.
        Overlay.Click("Открыть настройки");
        // F4 goes to the capture, not to the spell rows, so Spells stays on.
        World.Key(Key.F4);
        Assert.True(Cfg.Spells.Value);
        Overlay.Click("Открыть настройки");
        World.Key(Key.Escape);
        Assert.Contains("Открыть настройки | F4", World.Rows("Settings"));
        Overlay.Click("Открыть настройки");
        // Closing with × while a capture waits means the F7 after it is not taken.
        Overlay.Click("×");
        World.Run(.3);
        World.Key(Key.F7);
        Assert.Equal("F4", Cfg.SettingsKey.Value);
        // F4 is now the settings key, so this reopens the panel for the hold field.
        World.Key(Key.F4);

        const string hold = "Итоги босса после смерти (с)";
        // A number in range is kept, 5000 is clamped to 3600, and text that is no number leaves
        // the previous value.
        foreach (var (typed, held) in new[] { ("45", 45), ("5000", 3600), ("abc", 3600) })
        {
            Overlay.Type(typed);
            Assert.Equal(held, Cfg.ResultsHoldSeconds.Value);
            Assert.Contains($"{hold} | − | {held} | +", World.Rows("Settings"));
        }
        Overlay.Click(hold + " +");
        Assert.Equal(3600, Cfg.ResultsHoldSeconds.Value);
        // Whatever "-5" leaves, the − step ends at the bound 0, and + then gives 1, so the step is
        // 1.
        Overlay.Type("-5");
        Overlay.Click(hold + " −");
        Assert.Equal(0, Cfg.ResultsHoldSeconds.Value);
        Overlay.Click(hold + " +");
        Assert.Equal(1, Cfg.ResultsHoldSeconds.Value);
        World.Key(Key.Escape);
    }

    [Fact]
    public void DraggingTitleOrCaptionSavesPlacementUnlessLocked()
    {
        World.Start();
        Game.Hit(0, "Fireball", 100);
        World.Run(1);
        // Margins are stored as fractions of the screen, so the default top left is the margin
        // times 1920 and 1080.
        var at = new Vector2(Cfg.EdgeMarginX.Value * 1920, Cfg.EdgeMarginY.Value * 1080);
        Near(at, TopLeft("Meter"));
        // A grab 60 units below the top misses the draggable strip and leaves the meter still; a
        // grab 10 units down moves it.
        Drag(at + new Vector2(20, 60), new Vector2(300, 200));
        Near(at, TopLeft("Meter"));
        Drag(at + new Vector2(20, 10), new Vector2(300, 200));
        at += new Vector2(300, 200);
        Near(at, TopLeft("Meter"));
        // The new top left is saved as fractions, e.g. x / 1920.
        Assert.Equal(at.x / 1920, Cfg.EdgeMarginX.Value, 4);
        Assert.Equal(at.y / 1080, Cfg.EdgeMarginY.Value, 4);
        // A drag far off screen is clamped to the 6-unit edge margin.
        Drag(at + new Vector2(20, 10), new Vector2(-3000, -3000));
        Near(new Vector2(6, 6), TopLeft("Meter"));
        Cfg.Locked.Value = true;
        // (26, 16) is the same grab point, (6, 6) plus (20, 10), but the lock keeps the meter in
        // place.
        Drag(new Vector2(26, 16), new Vector2(300, 200));
        Near(new Vector2(6, 6), TopLeft("Meter"));

        World.Key(Key.F5);
        var settings = TopLeft("Settings");
        Drag(settings + new Vector2(100, 20), new Vector2(200, 100));
        settings += new Vector2(200, 100);
        // The settings panel's free range: 1920 - 550 - 12 wide, 1080 - 700 - 12 high.
        Assert.Equal((settings.x - 6) / 1358, Cfg.SettingsX.Value, 4);
        Assert.Equal((settings.y - 6) / 368, Cfg.SettingsY.Value, 4);
        World.Key(Key.Escape);
        // Reopening the panel puts it back at the saved position.
        World.Key(Key.F5);
        Near(settings, TopLeft("Settings"));
        World.Key(Key.Escape);
    }

    [Fact]
    public void DirectionsGrowAwayFromTheEdgeAndResetRestores()
    {
        World.Start();
        Game.Hit(0, "Fireball", 100);
        World.Key(Key.F5);
        var meter = Panel("Meter");
        var size = meter.sizeDelta;
        // The corner opposite the top left must stay fixed once growth runs right-to-left and
        // bottom-to-top.
        var far = TopLeft("Meter") + size;
        Overlay.Click("Рост по горизонтали");
        Overlay.Click("Рост по вертикали");
        World.Run(.3);
        Assert.True(Cfg.AnchorRight.Value && Cfg.AnchorBottom.Value);
        Assert.Contains("Рост по вертикали | Вверх", World.Rows("Settings"));
        // Bob's large hit widens the number columns and adds his rows, so the meter grows in both
        // directions while the far corner holds.
        Game.Hit(1, "ArcaneMissile", 123456789);
        World.Run(1);
        Near(far, TopLeft("Meter") + meter.sizeDelta);
        Assert.True(meter.sizeDelta.x > size.x && meter.sizeDelta.y > size.y);

        (Cfg.EdgeMarginX.Value, Cfg.EdgeMarginY.Value, Cfg.X.Value, Cfg.Y.Value, Cfg.Scale.Value, Cfg.Locked.Value) = (.5f, .5f, .5f, .5f, 1.5f, true);
        World.Run(.3);
        // Reset sets X to .02, Y to .18 and the scale to 1, and unlocks the meter.
        Overlay.Click("Сбросить положение");
        Assert.Equal(.02, Cfg.X.Value, 4);
        Assert.Equal(.18, Cfg.Y.Value, 4);
        Assert.Equal((1f, false), (Cfg.Scale.Value, Cfg.Locked.Value));
        World.Run(.3);
        // The position is that fraction of the free space: a meter 400 wide sits at .02 × 1520 =
        // 30.4.
        Assert.Equal(.02f * (1920 - meter.sizeDelta.x), meter.anchoredPosition.x, 2);
        Assert.Equal(.18f * (1080 - meter.sizeDelta.y), -meter.anchoredPosition.y, 2);
        World.Key(Key.Escape);
    }

    [Fact]
    public void SpellRowsShowIconsNamesOrLettersUpToTheLimit()
    {
        World.Start();
        Game.Hit(0, "explosion", 500);
        Game.Hit(0, "Fireball", 300);
        Game.Hit(0, "ChainLightning", 200);
        Game.Hit(0, "Meteor", 100);
        // Applies a change, waits a second, then drops the header and Ann's row and cuts the last
        // three cells (DPS, damage, %) from each row.
        string[] Names(Action change)
        {
            change();
            World.Run(1);
            return World.Rows("Meter").Skip(2).Select(r => string.Join(" | ", r.Split(" | ").SkipLast(3))).ToArray();
        }
        Assert.Equal(new[] { "[icon] | Огненный шар", "[icon] | Цепная молния", "[icon] | Meteor", "Bob" }, Names(() => { }));
        Assert.Equal(new[] { "Огненный шар", "Цепная молния", "Meteor", "Bob" }, Names(() => Cfg.Icons.Value = false));
        // Abbreviation shortens each name to letters, so "Огненный шар" becomes "Ош".
        Assert.Equal(new[] { "Ош", "Цм", "M", "Bob" }, Names(() => Cfg.AbbreviateSpells.Value = true));
        // With names off only icons remain, even while abbreviation is on.
        Assert.Equal(new[] { "[icon]", "[icon]", "[icon]", "Bob" }, Names(() => Cfg.SpellNames.Value = false));
        // The explosion, the largest entry, is no spell row and does not count toward the limit.
        Assert.Equal(new[] { "[icon]", "Bob" }, Names(() => Cfg.SpellLimit.Value = 1));
    }

    [Fact]
    public void EnglishLocaleTurnsLabelsAndSpellNamesEnglish()
    {
        World.Start();
        Game.Spawn(7, 1000, true);
        Game.Hit(0, "Fireball", 100, 7);
        Game.Hit(0, "Meteor", 50);
        World.Key(Key.F5);
        // Switching the locale while the settings panel is open relabels both panels.
        LocalizationSettings.SelectedLocale = new Locale("en");
        World.Run(.3);
        var rows = World.Rows("Meter");
        Assert.Equal("BOSS · FIGHT | DPS | DAMAGE | %", rows[0]);
        Assert.Contains(rows, r => r.StartsWith("[icon] | Fire Ball | "));
        Assert.Contains(rows, r => r.StartsWith("[icon] | Meteor | "));
        Assert.Contains("Mod enabled | ON", World.Rows("Settings"));
        // No character in the Cyrillic block U+0400–U+04FF may remain.
        Assert.DoesNotContain(rows.Concat(World.Rows("Settings")), r => r.Any(c => c is >= '\u0400' and <= '\u04FF'));
        Overlay.Click("Done");
        // After "Done" and the switch back, the panel stays closed and the spell name is Russian
        // again.
        LocalizationSettings.SelectedLocale = new Locale("ru");
        World.Run(.3);
        Assert.Empty(World.Rows("Settings"));
        Assert.Contains(World.Rows("Meter"), r => r.StartsWith("[icon] | Огненный шар | "));
    }

    [Fact]
    public void AnchorAxisKeepsItsEdgeInsideTheMargin()
    {
        // The margin is measured from the chosen edge: near edge at 100 gives 100/1920, far edge
        // gives 1920 − 1000 − 300 = 620.
        var near = WindowAnchorAxis.Capture(100, 300, 1920, 6, false);
        Assert.Equal(100 / 1920f, near.MarginFraction, 5);
        Assert.Equal(100, near.Resolve(500, 1920, 6), 3);
        var far = WindowAnchorAxis.Capture(1000, 300, 1920, 6, true);
        Assert.Equal(620 / 1920f, far.MarginFraction, 5);
        // Wider by 200, it keeps its right edge at 1300.
        Assert.Equal(800, far.Resolve(500, 1920, 6), 3);
        // Positions past either edge are clamped to the 6-unit margin.
        Assert.Equal(6 / 1920f, WindowAnchorAxis.Capture(-50, 300, 1920, 6, false).MarginFraction, 5);
        Assert.Equal(6 / 1920f, WindowAnchorAxis.Capture(1800, 300, 1920, 6, true).MarginFraction, 5);
        // 0.9 × 1920 = 1728 is too far right for width 300, so it is held at 1920 − 300 − 6 =
        // 1614.
        Assert.Equal(1614, new WindowAnchorAxis(false, .9f).Resolve(300, 1920, 6), 3);
        // A window wider than the screen gets margin 0 and resolves to the 6-unit margin.
        Assert.Equal(0, WindowAnchorAxis.Capture(100, 2000, 1920, 6, true).MarginFraction);
        Assert.Equal(6, new WindowAnchorAxis(true, 0).Resolve(2000, 1920, 6));
    }

    [Fact]
    public void UiTextIsRussianOnlyForRuAndShapesSpellLabels()
    {
        // Only "ru" and "ru-RU" give Russian; other locales and null give English, and unknown
        // text passes through unchanged.
        foreach (var locale in new[] { "ru", "ru-RU" }) Assert.Equal("Готово", UiText.Translate("Готово", locale));
        foreach (var locale in new[] { "en", "de", null }) Assert.Equal("Done", UiText.Translate("Готово", locale));
        Assert.Equal("Ann", UiText.Translate("Ann", "en"));
        Assert.True(UiText.Has("Готово"));
        Assert.False(UiText.Has("Ann"));
        Assert.True(UiText.IsSpell((int)SpellType.Fireball));
        // Explosion, tornado and misc sources are not spells, which is why they get no spell row.
        Assert.DoesNotContain(new[] { GameBridge.ExplosionSource, GameBridge.TornadoSource, GameBridge.MiscSource }, UiText.IsSpell);
        Assert.Equal("Fire Ball", UiText.SpellLabel("Fire Ball", true, false));
        // Abbreviation keeps the first letter of each word split at hyphens and spaces; with names
        // off the label is empty.
        Assert.Equal("FNB", UiText.SpellLabel("Frost-Nova  Blast", true, true));
        Assert.Equal("", UiText.SpellLabel("Fire Ball", false, true));
    }
}
