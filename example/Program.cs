/*
 * The start: does the host program's part and no more. Loads the plug-in as the loader does, runs the engine's
 * frame loop, plays the game's events from commands read on standard input (one a line) and prints what the
 * overlay shows. --host PORT or --client PORT make it a networked host or client on 127.0.0.1; without them it is
 * a solo host. The commands are listed in the README.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using BrigadeDps;
using StandIn;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Localization;

var network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
var client = args.Length == 2 && args[0] == "--client";
if (args.Length == 2) network.Port = ushort.Parse(args[1]);
Game.Boot();
if (client) network.StartClient(); else network.StartHost();
var plugin = new EntryPoint();
plugin.Load();
Run(.25);

string line;
while ((line = Console.In.ReadLine()) != null)
{
    line = line.Trim();
    if (line.Length == 0 || line.StartsWith('#')) continue;
    Console.WriteLine("> " + line);
    try { Play(line.Split(' ', StringSplitOptions.RemoveEmptyEntries), line); }
    catch (Exception error) { Console.WriteLine("error: " + error.Message); }
    Run(.25);
}
network.Shutdown();

static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

/// <summary>Frames, ten a second, in real time.</summary>
static void Run(double seconds)
{
    var frames = Math.Max(1, (int)Math.Round(seconds * 10));
    for (var i = 0; i < frames; i++)
    {
        Engine.Frame((float)(seconds / frames));
        Thread.Sleep((int)(seconds / frames * 1000));
    }
}

static void Play(string[] word, string line)
{
    ulong Id(int index) => ulong.Parse(word[index]);
    switch (word[0])
    {
        case "join": Game.Join(Id(1), word[2], Hex(word[3])); break;
        case "start": Game.StartRun(); break;
        case "wait": Run(Number(word[1])); break;
        case "enemy": Game.Spawn(Id(1), Number(word[2]), false); break;
        case "boss": Game.Spawn(Id(1), Number(word[2]), true); break;
        case "despawn": Game.Despawn(Id(1)); break;
        case "hit": Game.Hit(Id(1), word[2], Number(word[3]), word.Length > 4 ? Id(4) : null); break;
        case "rune": Game.Rune(Id(1), Number(word[2])); break;
        case "results": Game.Results(); break;
        case "key":
            var key = Enum.Parse<Key>(word[1], true);
            Devices.Key(key, true);
            Run(.1);
            Devices.Key(key, false);
            break;
        case "click": Overlay.Click(line[6..].Trim()); break;
        case "type": Overlay.Type(line[5..].Trim()); break;
        case "drag":
            // Screen pixels from the top left; the engine counts from the bottom left.
            Vector2 from = new(Number(word[1]), Screen.height - Number(word[2])), to = new(Number(word[3]), Screen.height - Number(word[4]));
            Devices.Mouse(from, true);
            Run(.1);
            Devices.Mouse(to, true);
            Run(.1);
            Devices.Mouse(to, false);
            break;
        case "locale": UnityEngine.Localization.Settings.LocalizationSettings.SelectedLocale = new Locale(word[1]); break;
        case "show": Console.Write(Overlay.Show()); break;
        case "config": Console.Write(File.ReadAllText(Path.Combine("BepInEx", "config", EntryPoint.Id + ".cfg"))); break;
        case "objective":
            if (word[1] == "end") Game.EndObjective();
            else Game.StartObjective(Enum.Parse<Objective>(word[1], true), word.ElementAtOrDefault(2) == "simon");
            break;
        case "capture": Game.Capture(Number(word[1]), word.Skip(2).Select(ulong.Parse)); break;
        case "hunt": Game.Hunt(Id(1), word[2], Number(word[3])); break;
        case "statue": Game.Statue(Id(1), word[2]); break;
        case "collect": Game.Collect(Id(1)); break;
        case "herd": Game.Herd(Id(1), Number(word[2]), Number(word[3])); break;
        case "move": Game.Move(Id(1), Number(word[2]), Number(word[3])); break;
        case "order": Game.Order(Id(1), word[2] == "right"); break;
        case "push": Game.Push(word[1] == "none" ? null : Id(1)); break;
        case "sludge": Game.Sludge(Id(1), word[2]); break;
        case "lure": Game.Lure(Id(1)); break;
        default: throw new ArgumentException("unknown command " + word[0]);
    }
}

static Color Hex(string rgb)
{
    var value = Convert.ToUInt32(rgb, 16);
    return new Color((value >> 16 & 255) / 255f, (value >> 8 & 255) / 255f, (value & 255) / 255f);
}
