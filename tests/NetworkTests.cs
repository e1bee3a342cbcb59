/*
 * Job 5, multiplayer: the host publishes snapshots over the named channel and a client, in the same process
 * over 127.0.0.1, registers the handler, checks each snapshot and shows it.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using StandIn;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace BrigadeDps.Tests;

public class NetworkTests
{
    /// <summary>
    /// One host and one client are started once for the whole class, in one process, and each test
    /// switches which one NetworkManager.Singleton is.
    /// </summary>
    private static readonly NetworkManager host, client;

    static NetworkTests()
    {
        // Binding port 0 makes the system pick a free port, which is released at once for the host
        // to bind.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var port = (ushort)((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        host = new GameObject("Host").AddComponent<NetworkManager>();
        client = new GameObject("Client").AddComponent<NetworkManager>();
        host.Port = client.Port = port;
        host.StartHost();
        client.StartClient();
    }

    /// <summary>The process plays the host; the client handles no messages meanwhile.</summary>
    private static void AsHost()
    {
        NetworkManager.Singleton = host;
        // Disabling the client keeps it from taking messages while the process acts as host.
        client.enabled = false;
    }

    /// <summary>The process plays the client, with frames until the condition holds or two seconds pass.</summary>
    private static void Until(Func<bool> condition)
    {
        NetworkManager.Singleton = client;
        client.enabled = true;
        // Twenty rounds of a 50 ms sleep, for the socket, and a 0.1 s frame give at most two
        // seconds; a condition that stays false runs them all.
        for (var i = 0; i < 20 && !condition(); i++)
        {
            Thread.Sleep(50);
            World.Run(.1);
        }
    }

    private static void Send(MeterSnapshot snapshot)
    {
        var json = JsonSerializer.Serialize(snapshot);
        // The snapshot goes as a JSON string; the capacity allows two bytes a character plus room
        // for the length prefix.
        var writer = new FastBufferWriter(json.Length * 2 + 64, Allocator.Temp);
        writer.WriteValueSafe(json);
        // Sending on the meter's channel straight from the host lets the tests feed crafted
        // snapshots to the client's checks.
        host.CustomMessagingManager.SendNamedMessageToAll("belbevel.BrigadeDps/state/2", writer, NetworkDelivery.ReliableFragmentedSequenced);
    }

    [Fact]
    public void ClientWaitsForTheHostThenShowsItsSnapshots()
    {
        World.Start();
        Until(() => false);
        // Twenty frames as client with nothing received leave the waiting message.
        Assert.Contains("Ожидание хоста с Brigade DPS 0.1.2…", World.Rows("Meter"));
        // A hit made while the process plays the client is not credited, so player 1's row stays
        // at 0.0.
        Game.Hit(1, "Fireball", 999);
        AsHost();
        Game.Hit(0, "Fireball", 100);
        World.Run(1);
        // Host and client share GameBridge here: what the host showed itself goes, so the rows are the client's.
        GameBridge.Current = new();
        Until(() => GameBridge.Received);
        Assert.True(GameBridge.Received);
        // Half a second more lets the view redraw from the received snapshot.
        World.Run(.5);
        Assert.Equal(new[] { "КОМАНДА | УВС | УРОН | %", "Ann | 10.0 | 100.0 | 100.0", "[icon] | Огненный шар | 10.0 | 100.0 | 100.0", "Bob | 0.0 | 0.0 | 0.0" },
            World.Rows("Meter"));
    }

    [Fact]
    public void ReceiveDropsASnapshotThatFailsACheckAndABadQuestAlone()
    {
        World.Start();
        Until(() => false);
        Send(new MeterSnapshot { Window = 10, Players = { new PlayerScore { Id = 0, Damage = 5 } } });
        Until(() => GameBridge.Received);
        var accepted = GameBridge.Current;
        // Each of these fails a check and is dropped whole: negative damage, a window of 61, a
        // boss end after the current time, negative spell DPS.
        Send(new MeterSnapshot { Window = 10, Players = { new PlayerScore { Id = 0, Damage = -1 } } });
        Send(new MeterSnapshot { Window = 61 });
        Send(new MeterSnapshot { Seconds = 1, BossEndedAt = 2, Window = 10 });
        Send(new MeterSnapshot { Window = 10, Players = { new PlayerScore { Spells = { new SpellScore { GameDps = -1 } } } } });
        // This one is kept but loses its quest alone, as Survive is not a supported kind; being
        // sent last, waiting for its window of 20 means the earlier ones were handled first.
        Send(new MeterSnapshot { Window = 20, Quest = new QuestProgress { Kind = Objective.Survive } });
        Until(() => GameBridge.Current.Window == 20);
        Assert.Equal((20, null), (GameBridge.Current.Window, GameBridge.Current.Quest));
        Assert.NotSame(accepted, GameBridge.Current);
        // A later bad snapshot leaves the accepted one in place through twenty frames.
        Send(new MeterSnapshot { Window = 10, Players = { new PlayerScore { Id = 0, Damage = -1 } } });
        var kept = GameBridge.Current;
        Until(() => false);
        Assert.Same(kept, GameBridge.Current);
    }
}
