/*
 * Stand-in for the game's own types: the run, the results panel, enemies and their damage, the game's own stat
 * tracker, the players, spells and their art, and the objectives with the contribution methods the plug-in patches.
 * Only the state that the plug-in reads and the behaviour that the example's commands need. StandIn.Game plays the
 * game's events for the example and the tests. Methods that the plug-in patches are never inlined, so patches fire.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;

/// <summary>
/// StandIn.Game.Boot clears the objects of any earlier session and creates the managers, and most
/// of the other commands read those managers, so Boot has to run first. Hit sends a damage source
/// built by Source to EnemyHealthContainer.RemoveHealthOnOwner, and RecordDamageDealtToEnemy passes
/// it on, on the server, to ServerPlayerStatsTracker.Count. Count credits the damage to the owning
/// client's PlayerStatsTracker according to the source's type, and spell damage is also totalled
/// per spell from that spell's first hit. The objective commands go through Live, which throws
/// unless the objective started last is of the asked kind.
/// </summary>
public enum SpellType { Fireball, FrostNova, ChainLightning, ArcaneMissile, PoisonCloud, Meteor }

public enum GameplayStatType { Damage, LethalRuneDamage }

public enum Objective { Survive, Capture, Hunt, Statues, Stock, Herding, Orders, Push, Clean, Sacrifice }

public sealed class SpellIconContainer
{
    public Sprite DefaultIcon;
}

public sealed class SpellConfiguration
{
    public SpellIconContainer IconContainer;
}

public static class SpellConfigurationRepository
{
    private static readonly Dictionary<SpellType, SpellConfiguration> spells = new();

    public static SpellConfiguration Get(SpellType spell)
    {
        if (!spells.TryGetValue(spell, out var configuration))
            spells[spell] = configuration = new SpellConfiguration
            {
                IconContainer = new SpellIconContainer { DefaultIcon = new Sprite { name = "icon_" + spell } },
            };
        return configuration;
    }
}

public sealed class RunManager : NetworkBehaviour
{
    public bool runHasStarted;
    public float currentRunTimeInSeconds;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnNetworkSpawn() { }

    private void Update()
    {
        if (runHasStarted && !StandIn.Game.Panel.IsOpen) currentRunTimeInSeconds += Time.deltaTime;
    }
}

public sealed class RunOverviewPanel : MonoBehaviour
{
    public bool IsOpen;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Open()
    {
        IsOpen = true;
        gameObject.SetActive(true);
    }
}

public class DamageInfo : Il2CppObjectBase { }

public sealed class PlayerSpellDamageInfo : DamageInfo
{
    public ulong OwnerClientId;
    public SpellType Spell;
}

public sealed class PlayerDamageInfo : DamageInfo
{
    public ulong OwnerClientId;
}

public sealed class PlayerExplosionDamageInfo : DamageInfo
{
    public ulong OwnerClientId;
}

public sealed class InfusedTornadoDamageInfo : DamageInfo
{
    public ulong InfusedByPlayerId;
}

public class HealthContainer : NetworkBehaviour
{
    public float CurrentHealth;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnNetworkSpawn() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnNetworkDespawn() { }
}

public sealed class EnemyHealthContainer : HealthContainer
{
    public bool IsBoss;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Initialize() { }

    /// <summary>Takes the health off, reports the damage, and dies at zero health.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveHealthOnOwner(float amount, DamageInfo damageSource)
    {
        CurrentHealth -= amount;
        RecordDamageDealtToEnemy(amount, damageSource);
        if (CurrentHealth > 0) return;
        HealthDepleted();
        Despawn();
    }

    /// <summary>The game's stat tracker counts the hit here, on the server.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RecordDamageDealtToEnemy(float amount, DamageInfo damageSource)
    {
        if (IsServer) UnityEngine.Object.FindObjectOfType<ServerPlayerStatsTracker>()?.Count(damageSource, amount);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HealthDepleted() { }
}

/// <summary>One spell's figures; Dps and TotalTime run from its first hit.</summary>
public sealed class SpellStatistics
{
    public float TotalPerformedDamage;
    internal double FirstHit;
    public float TotalTime => (float)(Time.unscaledTimeAsDouble - FirstHit);
    public float Dps => TotalTime > 0 ? TotalPerformedDamage / TotalTime : 0;
}

public sealed class PlayerStatsTracker
{
    public ulong TrackerClientId;
    private readonly Dictionary<GameplayStatType, float> stats = new();
    internal readonly Dictionary<SpellType, SpellStatistics> Spells = new();

    public Dictionary<GameplayStatType, float> GetStats() => stats;
    public Dictionary<SpellType, SpellStatistics> GetSpellStats() => Spells;

    internal void Add(GameplayStatType stat, float amount, SpellType? spell = null)
    {
        stats[stat] = stats.GetValueOrDefault(stat) + amount;
        if (spell is not { } type) return;
        if (!Spells.TryGetValue(type, out var spellStats))
            Spells[type] = spellStats = new SpellStatistics { FirstHit = Time.unscaledTimeAsDouble };
        spellStats.TotalPerformedDamage += amount;
    }
}

/// <summary>The game's own damage statistics, per player and per spell.</summary>
public sealed class ServerPlayerStatsTracker : NetworkBehaviour
{
    public Il2CppSystem.Collections.Generic.List<PlayerStatsTracker> playerStatsTrackers = new();

    internal PlayerStatsTracker For(ulong client)
    {
        var tracker = playerStatsTrackers.FirstOrDefault(t => t.TrackerClientId == client);
        if (tracker == null) playerStatsTrackers.Add(tracker = new PlayerStatsTracker { TrackerClientId = client });
        return tracker;
    }

    internal void Count(DamageInfo source, float amount)
    {
        switch (source)
        {
            case PlayerSpellDamageInfo spell: For(spell.OwnerClientId).Add(GameplayStatType.Damage, amount, spell.Spell); break;
            case PlayerDamageInfo melee: For(melee.OwnerClientId).Add(GameplayStatType.Damage, amount); break;
            case PlayerExplosionDamageInfo explosion: For(explosion.OwnerClientId).Add(GameplayStatType.Damage, amount); break;
            case InfusedTornadoDamageInfo tornado: For(tornado.InfusedByPlayerId).Add(GameplayStatType.Damage, amount); break;
        }
    }
}

/// <summary>A player's equipped spells: those the player has hit with.</summary>
public sealed class PlayerStats : NetworkBehaviour
{
    public Dictionary<SpellType, SpellStatistics> GetEquippedSpellStats() =>
        UnityEngine.Object.FindObjectOfType<ServerPlayerStatsTracker>()?.For(OwnerClientId).Spells ?? new();
}

public sealed class PlayerCharacter : NetworkBehaviour { }

public sealed class PlayerIdentity : NetworkBehaviour
{
    public string PlayerName;
    public Color PlayerColor;
}

/// <summary>The game's interface for anything that targets a player, a view of the player's object.</summary>
public sealed class ITargetablePlayer : Il2CppObjectBase
{
    public ITargetablePlayer(IntPtr pointer) : base(pointer) { }
    public ulong OwnerClientId => Cast<PlayerCharacter>().OwnerClientId;
}

public sealed class GameplayPlayerManager : NetworkBehaviour
{
    public readonly List<PlayerIdentity> Identities = new();
    public readonly List<PlayerCharacter> AlivePlayers = new();

    public PlayerIdentity GetClientIdentity(ulong clientId) => Identities.FirstOrDefault(i => i.OwnerClientId == clientId);
}

public sealed class ObjectiveConfiguration
{
    public Objective Objective;
}

/// <summary>The game's objective interface, a view of the objective manager's object.</summary>
public sealed class IAmObjective : Il2CppObjectBase
{
    public IAmObjective(IntPtr pointer) : base(pointer) { }
    public ObjectiveConfiguration GetConfiguration() => Cast<ObjectiveManagerBase>().Configuration;
}

public sealed class ObjectiveDirector : NetworkBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void NotifyObjectiveStarted(IAmObjective objective) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void NotifyObjectiveEnded(IAmObjective objective) { }
}

public class ObjectiveManagerBase : NetworkBehaviour
{
    public bool isDespawning;
    public ObjectiveConfiguration Configuration;

    public virtual void EndObjective() =>
        UnityEngine.Object.FindObjectOfType<ObjectiveDirector>().NotifyObjectiveEnded(new IAmObjective(Pointer));
}

public sealed class CapturePoint : NetworkBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RecordObjectiveContribution(Il2CppSystem.Collections.Generic.List<ITargetablePlayer> players, float amount) { }
}

public sealed class CaptureObjectiveManager : ObjectiveManagerBase
{
    public List<CapturePoint> spawnedCapturePoints = new();
}

public sealed class HuntTargetObjective : ObjectiveManagerBase
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RecordObjectiveContribution(float amount, DamageInfo damageInfo) { }
}

public sealed class PetrifiedEnemiesObjectiveManager : ObjectiveManagerBase
{
    /// <summary>The compiler's closure that runs when a statue is destroyed.</summary>
    public sealed class __c__DisplayClass43_0 : Il2CppObjectBase
    {
        public PetrifiedEnemiesObjectiveManager __4__this;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Method_Internal_Void_Boolean_DamageInfo_PDM_0(bool destroyed, DamageInfo damageInfo) { }
    }
}

public sealed class Collectable : Il2CppObjectBase { }

public sealed class CollectObjectiveManager : ObjectiveManagerBase
{
    /// <summary>The compiler's closure that runs when an item is collected.</summary>
    public sealed class __c__DisplayClass32_0 : Il2CppObjectBase
    {
        public CollectObjectiveManager __4__this;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Method_Internal_Void_Collectable_UInt64_PDM_0(Collectable item, ulong clientId) { }
    }
}

public class HerdingTargetState : Il2CppObjectBase { }

public sealed class HerdingTargetFollowState : HerdingTargetState
{
    public Transform followTarget;
    public bool CannotFollowTarget() => followTarget == null;
}

public sealed class HerdingTargetRunningState : HerdingTargetState { }

/// <summary>
/// Moves toward the pen while players push it there: each player within PushRange pushes it away from themselves, and
/// the part of the pushes that points at the pen moves it at two units a second per unit of push.
/// </summary>
public sealed class HerdingTarget : NetworkBehaviour
{
    public const float PushRange = 6;
    public GameplayPlayerManager playerManager;
    public Vector3 zonePosition;
    public HerdingTargetState currentState = new();
    public bool IsInZone, isDespawning, WillFollowHerders = true;
    public NavMeshAgent agent;
    public HerdingObjectiveManager Manager;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (IsInZone || !IsSpawned) return;
        var toward = zonePosition - transform.position;
        toward.y = 0;
        if (toward.magnitude < 1)
        {
            Manager.currentHerdingTargetsInZone[this] = true;
            SetInZoneRpc();
            return;
        }
        toward = toward.normalized;
        var push = playerManager.AlivePlayers.Sum(p => Math.Max(0, Vector3.Dot(GetPushVectorFromPlayer(p), toward)));
        transform.position += toward * (Math.Min(push * 2 * Time.deltaTime, (zonePosition - transform.position).magnitude));
    }

    public Vector3 GetPushVectorFromPlayer(PlayerCharacter player)
    {
        var away = transform.position - player.transform.position;
        away.y = 0;
        return away.magnitude < PushRange ? away.normalized : default;
    }

    public bool _AreHerdersWithinRange_b__66_0(PlayerCharacter player) => GetPushVectorFromPlayer(player).magnitude > 0;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetInZoneRpc() => IsInZone = true;
}

public sealed class HerdingObjectiveManager : ObjectiveManagerBase
{
    public Dictionary<HerdingTarget, bool> currentHerdingTargetsInZone = new();
}

public enum OrderResult { Check, Success, Fail }

/// <summary>Checks the orders entered for an orders objective.</summary>
public abstract class OrderDeterminer : Il2CppObjectBase
{
    /// <summary>The order that is right to enter next.</summary>
    public abstract int Expected { get; }

    public abstract OrderResult TryOrderCheck(int entered);
}

/// <summary>Compares an entered order with the one the objective asks for.</summary>
public class RandomOrderDeterminer : OrderDeterminer
{
    public int Order = 1;
    public override int Expected => Order;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override OrderResult TryOrderCheck(int entered) => entered == Order ? OrderResult.Success : OrderResult.Fail;
}

/// <summary>
/// Asks for a sequence of orders: Check for each right one before the last, Success for the last, Fail for a wrong
/// one; after a Success or a Fail the sequence starts again.
/// </summary>
public sealed class SimonSaysOrderDeterminer : OrderDeterminer
{
    public int[] Sequence = { 1, 2 };
    private int step;
    public override int Expected => Sequence[step];

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override OrderResult TryOrderCheck(int entered)
    {
        if (entered != Sequence[step])
        {
            step = 0;
            return OrderResult.Fail;
        }
        if (++step < Sequence.Length) return OrderResult.Check;
        step = 0;
        return OrderResult.Success;
    }
}

public sealed class OrderObjective : ObjectiveManagerBase
{
    public OrderDeterminer currentOrderDeterminer = new RandomOrderDeterminer();
}

public sealed class OrderObjectiveInteractable : NetworkBehaviour
{
    public OrderObjective Objective;
    public int Entered;

    /// <summary>The generated server RPC handler: the order entered at this interactable is checked.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void __rpc_handler_3590276047(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        var interactable = (OrderObjectiveInteractable)target;
        interactable.Objective.currentOrderDeterminer.TryOrderCheck(interactable.Entered);
    }
}

public sealed class Pushable
{
    public ulong? lastPusherId;
    public ulong LastPusherId => lastPusherId ?? 0;
}

public sealed class PushObjectiveManager : ObjectiveManagerBase
{
    public List<Pushable> pushablesInZone = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void EndObjective() => base.EndObjective();
}

/// <summary>The floor to clean, as counts of pixels painted in each colour.</summary>
public sealed class CleanZone
{
    private readonly Dictionary<string, int> pixels = new();
    internal void Paint(Color color, int count) =>
        pixels[ColorUtility.ToHtmlStringRGB(color)] = pixels.GetValueOrDefault(ColorUtility.ToHtmlStringRGB(color)) + count;
    public float CalculateFactorPixelsByColor(Color color) => pixels.GetValueOrDefault(ColorUtility.ToHtmlStringRGB(color));
}

public sealed class CompletionTracker
{
    public float TargetProgress = 1200;
}

public sealed class CleanObjectiveManager : ObjectiveManagerBase
{
    public CleanZone cleanZone = new();
    public GameplayPlayerManager gameplayPlayerManager;
    private readonly CompletionTracker tracker = new();
    public CompletionTracker GetCompletionTracker() => tracker;
}

public sealed class CleanerParticle
{
    public ParticleSystem emitter;
}

/// <summary>A sludge explosion: its cleaner particles paint the clean zone in their start colour.</summary>
public sealed class Explosion : MonoBehaviour
{
    public const int PaintedPixels = 150;
    public CleanerParticle cleanerParticle;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Explode(DamageInfo damageInfo) =>
        UnityEngine.Object.FindObjectOfType<CleanObjectiveManager>()?.cleanZone.Paint(cleanerParticle.emitter.main.startColor.color, PaintedPixels);
}

public sealed class SacrificePoint : NetworkBehaviour
{
    public bool isDespawning;
    public Dictionary<EnemyHealthContainer, bool> TargetsInZone = new();
    public bool IsSpawning() => !IsSpawned;
}

public sealed class SacrificeObjectiveManager : ObjectiveManagerBase
{
    public bool hasEnded;
    public SacrificePoint activeSacrificePoint;

    public override void EndObjective()
    {
        hasEnded = true;
        base.EndObjective();
    }
}

namespace StandIn
{
    /// <summary>Plays the game's events, as the example's commands and the tests call for them.</summary>
    public static class Game
    {
        private static readonly Dictionary<ulong, EnemyHealthContainer> enemies = new();
        public static RunManager Run { get; private set; }
        public static RunOverviewPanel Panel { get; private set; }
        public static ServerPlayerStatsTracker Stats { get; private set; }
        public static GameplayPlayerManager Players { get; private set; }
        public static ObjectiveDirector Director { get; private set; }
        /// <summary>The objective started last; it stays after it ends, so late events still reach it.</summary>
        public static ObjectiveManagerBase Objective { get; private set; }
        private static Explosion sludge;
        private static ulong nextObject = 10000;

        private static readonly List<GameObject> world = new();

        private static GameObject Create(string name)
        {
            var created = new GameObject(name);
            world.Add(created);
            return created;
        }

        private static T Spawned<T>(string name, ulong id = 0, bool spawn = true) where T : NetworkBehaviour
        {
            var behaviour = Create(name).AddComponent<T>();
            behaviour.NetworkObjectId = id != 0 ? id : nextObject++;
            if (spawn) behaviour.Spawn();
            return behaviour;
        }

        /// <summary>
        /// A new game session: the game's art and fonts as blank placeholders, its string table, and its managers; the
        /// objects of an earlier session are destroyed.
        /// </summary>
        public static void Boot()
        {
            foreach (var old in world) UnityEngine.Object.Destroy(old);
            world.Clear();
            enemies.Clear();
            Objective = null;
            sludge = null;
            if (Resources.FindObjectsOfTypeAll<TMP_FontAsset>().Length == 0)
            {
                new TMP_FontAsset { name = "TitilliumWeb-Regular SDF" };
                foreach (var art in new[] { "ui_button_frame_default", "ui_button_frame_background", "ui_store_card", "ui_store_card_lines_white" })
                    new Sprite { name = art };
            }
            LocalizationSettings.StringDatabase.Tables["ru"] = new()
            {
                ["SpellName_Fireball"] = "Огненный шар", ["SpellName_ChainLightning"] = "Цепная молния",
            };
            LocalizationSettings.StringDatabase.Tables["en"] = new()
            {
                ["SpellName_Fireball"] = "Fire Ball", ["SpellName_ChainLightning"] = "Chain Lightning",
            };
            LocalizationSettings.SelectedLocale = new Locale("ru");
            Run = Spawned<RunManager>("RunManager", spawn: false);
            Panel = Create("RunOverviewPanel").AddComponent<RunOverviewPanel>();
            Panel.gameObject.SetActive(false);
            Stats = Spawned<ServerPlayerStatsTracker>("ServerPlayerStatsTracker", spawn: false);
            Players = Spawned<GameplayPlayerManager>("GameplayPlayerManager");
            Director = Spawned<ObjectiveDirector>("ObjectiveDirector");
        }

        public static void Join(ulong id, string name, Color color)
        {
            var player = Spawned<PlayerCharacter>("Player " + name);
            player.OwnerClientId = id;
            var identity = player.gameObject.AddComponent<PlayerIdentity>();
            identity.OwnerClientId = id;
            identity.PlayerName = name;
            identity.PlayerColor = color;
            identity.Spawn();
            var stats = player.gameObject.AddComponent<PlayerStats>();
            stats.OwnerClientId = id;
            stats.Spawn();
            Players.Identities.Add(identity);
            Players.AlivePlayers.Add(player);
            Stats.For(id);
        }

        public static void StartRun()
        {
            Run.Spawn();
            Stats.Spawn();
            Run.runHasStarted = true;
        }

        public static void Results() => Panel.Open();

        public static EnemyHealthContainer Spawn(ulong id, float health, bool boss)
        {
            var enemy = Spawned<EnemyHealthContainer>(boss ? "Boss" : "Enemy", id, spawn: false);
            enemy.CurrentHealth = health;
            enemy.IsBoss = boss;
            enemy.Spawn();
            enemy.Initialize();
            return enemies[id] = enemy;
        }

        public static void Despawn(ulong id)
        {
            if (enemies.Remove(id, out var enemy) && enemy) enemy.Despawn();
        }

        /// <summary>A spell of SpellType, or melee, explosion, tornado, or none (damage that no player owns).</summary>
        public static DamageInfo Source(ulong player, string source) => source.ToLowerInvariant() switch
        {
            "melee" => new PlayerDamageInfo { OwnerClientId = player },
            "explosion" => new PlayerExplosionDamageInfo { OwnerClientId = player },
            "tornado" => new InfusedTornadoDamageInfo { InfusedByPlayerId = player },
            "none" => new DamageInfo(),
            _ => new PlayerSpellDamageInfo { OwnerClientId = player, Spell = Enum.Parse<SpellType>(source, true) },
        };

        /// <summary>Without an enemy id, a training dummy that never dies takes the hit.</summary>
        public static void Hit(ulong player, string source, float amount, ulong? enemy = null)
        {
            var target = enemy is { } id ? enemies[id] : enemies.GetValueOrDefault(0UL) is { } dummy && dummy ? dummy : Spawn(0, float.MaxValue, false);
            if (target) target.RemoveHealthOnOwner(amount, Source(player, source));
        }

        /// <summary>Lethal-rune damage, which only the game's own tracker counts.</summary>
        public static void Rune(ulong player, float amount) => Stats.For(player).Add(GameplayStatType.LethalRuneDamage, amount);

        /// <summary>Starts an objective; an orders objective asks for a sequence of orders when sequence is set.</summary>
        public static void StartObjective(global::Objective kind, bool sequence = false)
        {
            Objective = kind switch
            {
                global::Objective.Capture => Spawned<CaptureObjectiveManager>("Capture"),
                global::Objective.Hunt => Spawned<HuntTargetObjective>("Hunt"),
                global::Objective.Statues => Spawned<PetrifiedEnemiesObjectiveManager>("Statues"),
                global::Objective.Stock => Spawned<CollectObjectiveManager>("Stock"),
                global::Objective.Herding => Spawned<HerdingObjectiveManager>("Herding"),
                global::Objective.Orders => Spawned<OrderObjective>("Orders"),
                global::Objective.Push => Spawned<PushObjectiveManager>("Push"),
                global::Objective.Clean => Spawned<CleanObjectiveManager>("Clean"),
                global::Objective.Sacrifice => Spawned<SacrificeObjectiveManager>("Sacrifice"),
                _ => Spawned<ObjectiveManagerBase>(kind.ToString()),
            };
            Objective.Configuration = new ObjectiveConfiguration { Objective = kind };
            switch (Objective)
            {
                case CaptureObjectiveManager capture: capture.spawnedCapturePoints.Add(Spawned<CapturePoint>("CapturePoint")); break;
                case CleanObjectiveManager clean:
                    clean.gameplayPlayerManager = Players;
                    sludge ??= Create("SludgeExplosion").AddComponent<Explosion>();
                    sludge.cleanerParticle = new CleanerParticle { emitter = sludge.gameObject.AddComponent<ParticleSystem>() };
                    break;
                case OrderObjective orders when sequence: orders.currentOrderDeterminer = new SimonSaysOrderDeterminer(); break;
                case SacrificeObjectiveManager sacrifice: sacrifice.activeSacrificePoint = Spawned<SacrificePoint>("SacrificePoint"); break;
            }
            Director.NotifyObjectiveStarted(new IAmObjective(Objective.Pointer));
        }

        public static void EndObjective() => Objective.EndObjective();

        private static T Live<T>() where T : ObjectiveManagerBase =>
            Objective as T ?? throw new InvalidOperationException($"no {typeof(T).Name} objective");

        /// <summary>The players standing on the capture point for one tick of the given amount.</summary>
        public static void Capture(float amount, IEnumerable<ulong> players) =>
            Live<CaptureObjectiveManager>().spawnedCapturePoints[0].RecordObjectiveContribution(
                new(players.Select(p => new ITargetablePlayer(Player(p).Pointer))), amount);

        public static void Hunt(ulong player, string source, float amount) =>
            Live<HuntTargetObjective>().RecordObjectiveContribution(amount, Source(player, source));

        public static void Statue(ulong player, string source) =>
            new PetrifiedEnemiesObjectiveManager.__c__DisplayClass43_0 { __4__this = Live<PetrifiedEnemiesObjectiveManager>() }
                .Method_Internal_Void_Boolean_DamageInfo_PDM_0(true, Source(player, source));

        public static void Collect(ulong player) =>
            new CollectObjectiveManager.__c__DisplayClass32_0 { __4__this = Live<CollectObjectiveManager>() }
                .Method_Internal_Void_Collectable_UInt64_PDM_0(new Collectable(), player);

        /// <summary>A herding target at (x, z); the pen is at the origin.</summary>
        public static void Herd(ulong id, float x, float z)
        {
            var target = Spawned<HerdingTarget>("HerdingTarget", id, spawn: false);
            target.transform.position = new Vector3(x, 0, z);
            target.playerManager = Players;
            target.Manager = Live<HerdingObjectiveManager>();
            target.agent = target.gameObject.AddComponent<NavMeshAgent>();
            target.Spawn();
        }

        public static void Move(ulong player, float x, float z) => Player(player).transform.position = new Vector3(x, 0, z);

        /// <summary>An order entered at an interactable by the player, right or wrong.</summary>
        public static void Order(ulong player, bool right)
        {
            var objective = Live<OrderObjective>();
            var interactable = Spawned<OrderObjectiveInteractable>("OrderInteractable");
            interactable.Objective = objective;
            interactable.Entered = right ? objective.currentOrderDeterminer.Expected : -1;
            typeof(OrderObjectiveInteractable).GetMethod("__rpc_handler_3590276047", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
                .Invoke(null, new object[] { interactable, default(FastBufferReader), new __RpcParams { Ext = { Receive = { SenderClientId = player } } } });
            interactable.Despawn();
        }

        /// <summary>A sphere pushed into the zone, last pushed by the player or by nobody.</summary>
        public static void Push(ulong? player) => Live<PushObjectiveManager>().pushablesInZone.Add(new Pushable { lastPusherId = player });

        /// <summary>A sludge explosion set off by the player's spell.</summary>
        public static void Sludge(ulong player, string spell)
        {
            Live<CleanObjectiveManager>();
            sludge.Explode(Source(player, spell));
        }

        /// <summary>An enemy walks into the sacrifice point.</summary>
        public static void Lure(ulong enemy) => Live<SacrificeObjectiveManager>().activeSacrificePoint.TargetsInZone[enemies[enemy]] = true;

        private static PlayerCharacter Player(ulong id) => Players.AlivePlayers.First(p => p.OwnerClientId == id);
    }
}
