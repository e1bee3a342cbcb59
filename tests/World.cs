/*
 * The game session that every test plays in: the plug-in is loaded once, as the loader does, into a solo host
 * with its config file in a fresh folder; each test starts a new game session with the options at their defaults.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BrigadeDps;
using StandIn;
using Unity.Netcode;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrigadeDps.Tests;

internal static class World
{
    internal static readonly StringWriter Log = new();
    internal static readonly NetworkManager Host;

    static World()
    {
        Environment.CurrentDirectory = Directory.CreateTempSubdirectory("brigade").FullName;
        Console.SetOut(Log);
        Host = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        Host.StartHost();
        Game.Boot();
        new EntryPoint().Load();
        Run(.5);
    }

    /// <summary>A new game session with players 0 (Ann, red) and 1 (Bob, blue) and the options at their defaults.</summary>
    internal static void Start(bool run = true)
    {
        NetworkManager.Singleton = Host;
        if (Rows("Settings").Length > 0) Key(UnityEngine.InputSystem.Key.Escape);
        foreach (var field in typeof(Options).GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
                     .Where(f => f.FieldType.IsGenericType && f.FieldType.GetGenericTypeDefinition() == typeof(ConfigEntry<>)))
        {
            var entry = field.GetValue(EntryPoint.Settings);
            entry.GetType().GetProperty("Value").SetValue(entry, entry.GetType().GetProperty("DefaultValue").GetValue(entry));
        }
        LocalizationSettingsReset();
        Game.Boot();
        Game.Join(0, "Ann", new Color(1, 0, 0));
        Game.Join(1, "Bob", new Color(0, 0, 1));
        if (run) Game.StartRun();
        Run(1);
    }

    private static void LocalizationSettingsReset() =>
        UnityEngine.Localization.Settings.LocalizationSettings.SelectedLocale = new UnityEngine.Localization.Locale("ru");

    /// <summary>Frames of 0.1 s.</summary>
    internal static void Run(double seconds)
    {
        for (var i = 0; i < Math.Max(1, (int)Math.Round(seconds * 10)); i++) Engine.Frame(.1f);
    }

    internal static void Key(UnityEngine.InputSystem.Key key)
    {
        Devices.Key(key, true);
        Run(.1);
        Devices.Key(key, false);
        Run(.3);
    }

    /// <summary>The visible rows of a panel as the example's show prints them, each "a | b | c".</summary>
    internal static string[] Rows(string panel) =>
        Overlay.Panels().Where(p => p.gameObject.name == panel)
            .SelectMany(Overlay.Rows).Select(row => string.Join(" | ", row.Select(item => item.Text))).ToArray();
}
