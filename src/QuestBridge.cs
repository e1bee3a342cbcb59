/*
 * Turns the game's contribution events into per-player scores for whichever supported quest is
 * active, on the host only, and keeps a final copy for ten seconds after the quest ends. Started
 * records the live objective and clears every table. Capture, hunt, statue, stock, herding and
 * order hooks then add to the shared scores table through Add, which drops any event once that
 * objective is no longer the live one. Push and clean totals are not accumulated; they are read
 * from game state whenever Capture builds a QuestProgress. Ended or FinishActive stores a final
 * sample before ClearActive wipes the live state, and Snapshot returns either a live capture or
 * that stored result until it expires.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Unity.Netcode;
using UnityEngine;

namespace BrigadeDps;

/// <summary>
/// Live and post-completion quest measurements. The active tables mirror the
/// game's contribution events exactly and are discarded when the director leaves
/// the run. Quest types whose native result is a timer, completion, or winner are
/// never sampled here; callers use their game-provided authoritative result.
/// </summary>
[HarmonyPatch]
internal static class QuestBridge
{
    /// <summary>
    /// Set together with activeKind by Started and cleared together by ClearActive; hooks compare
    /// native Pointer values against it to ignore callbacks from any other objective.
    /// </summary>
    private static IAmObjective? active;
    private static Objective? activeKind;
    /// <summary>
    /// Final result of the last finished quest, returned by Snapshot until finishedUntil, measured
    /// in unscaled seconds.
    /// </summary>
    private static QuestProgress? finished;
    private static double finishedUntil;
    /// <summary>
    /// Native pointer of the objective that produced finished; zeroed whenever finished is dropped.
    /// </summary>
    private static IntPtr finishedObjective;
    /// <summary>
    /// Event totals per client id, summed by RecordScore and copied into every capture.
    /// </summary>
    private static readonly Dictionary<ulong, QuestPlayerScore> scores = new();
    /// <summary>
    /// One trip per herding target, keyed by its NetworkObjectId.
    /// </summary>
    private static readonly Dictionary<ulong, HerdTrip> herdTrips = new();
    /// <summary>
    /// Spheres in the push zone per last pusher, rebuilt from scratch on each read.
    /// </summary>
    private static readonly Dictionary<ulong, int> pushSample = new();
    /// <summary>
    /// Cached clean percentages, 0 to 100 per client id, refreshed at most once a second.
    /// </summary>
    private static readonly Dictionary<ulong, double> cleanSample = new();
    /// <summary>
    /// Keyed by the emitter's instance id; the stored emitter reference is compared on lookup so a
    /// reused id is not mistaken for the saved one.
    /// </summary>
    private static readonly Dictionary<int, (ParticleSystem Cleaner, Color Color)> tintedCleaners = new();
    /// <summary>
    /// Set only while the order RPC handler runs, so order results reached from that handler know
    /// who sent it.
    /// </summary>
    [ThreadStatic] private static ulong? orderSender;
    /// <summary>
    /// Once set, push sampling reuses the count taken just before teardown instead of reading a
    /// manager that is ending.
    /// </summary>
    private static bool pushEnding;
    /// <summary>
    /// Zero lets the first clean sample read immediately.
    /// </summary>
    private static float nextCleanSample;

    /// <summary>
    /// Distance is the last sampled horizontal distance to the pen, Pressure holds each player's
    /// push weight from the latest sample, and Progress sums the distance credited to each player
    /// over the whole trip.
    /// </summary>
    private sealed class HerdTrip
    {
        public float Distance;
        public float NextSample;
        public bool Sampled;
        public bool Delivered;
        public readonly Dictionary<ulong, float> Pressure = new();
        public readonly Dictionary<ulong, double> Progress = new();
    }

    /// <summary>
    /// Also drops any finished result, so a newly started quest replaces a result still on screen.
    /// </summary>
    internal static void Reset()
    {
        finished = null;
        finishedObjective = IntPtr.Zero;
        finishedUntil = 0;
        ClearActive();
    }

    /// <summary>
    /// Leaves finished alone, which lets FinishActive store the final result and then clear the
    /// live state.
    /// </summary>
    private static void ClearActive()
    {
        active = null;
        activeKind = null;
        scores.Clear();
        ResetSamples();
        ResetHerdingAndOrders();
    }

    private static void ResetSamples()
    {
        pushSample.Clear();
        pushEnding = false;
        cleanSample.Clear();
        nextCleanSample = 0;
        // Puts every tinted cleaner particle back to its saved colour whenever the live state is
        // cleared.
        RestoreSludgeExplosionColors();
    }

    private static void ResetHerdingAndOrders()
    {
        herdTrips.Clear();
        orderSender = null;
    }

    [HarmonyPatch(typeof(ObjectiveDirector), nameof(ObjectiveDirector.NotifyObjectiveStarted))]
    [HarmonyPostfix]
    private static void Started(IAmObjective objective)
    {
        // Clients never set active, so every other hook stays idle on them.
        if (!GameBridge.IsHost) return;
        try
        {
            if (objective == null || objective.WasCollected) return;
            // A repeated start notification for the objective already tracked is ignored, so its
            // scores are not wiped.
            if (active != null && !active.WasCollected && active.Pointer == objective.Pointer) return;

            var configuration = objective.GetConfiguration();
            // An unsupported objective returns before Reset, leaving any quest already tracked
            // untouched.
            if (configuration == null || !QuestProgress.Supports(configuration.Objective)) return;

            Reset();
            active = objective;
            activeKind = configuration.Objective;
        }
        catch (Exception exception) { GameBridge.Error("Quest start", exception); }
    }

    /// <summary>
    /// As a prefix this runs before the director's own end handling, so the final sample still
    /// reads the live manager.
    /// </summary>
    [HarmonyPatch(typeof(ObjectiveDirector), nameof(ObjectiveDirector.NotifyObjectiveEnded))]
    [HarmonyPrefix]
    private static void Ended(IAmObjective objective)
    {
        if (active != null && !active.WasCollected && objective != null && !objective.WasCollected && active.Pointer == objective.Pointer)
            FinishActive();
    }

    /// <summary>
    /// Does nothing when no supported objective is live. The final capture passes finalSample true
    /// so the clean sample skips its throttle; a quest ending at 120.0 stays visible until 130.0.
    /// </summary>
    internal static void FinishActive()
    {
        if (!(activeKind is { } kind && IsActive(kind))) return;
        var now = Time.unscaledTimeAsDouble;
        finishedUntil = now + 10;
        finishedObjective = active!.Pointer;
        finished = Capture(kind, true);
        finished.Completed = true;
        finished.EndedAt = now;
        ClearActive();
    }

    /// <summary>
    /// True only while the tracked kind matches and the tracked objective has not been collected.
    /// </summary>
    private static bool IsActive(Objective kind) =>
        activeKind is { } live && live == kind && active != null && !active.WasCollected;

    private static void Add(Objective kind, ulong player, double amount, bool error = false)
    {
        if (!IsActive(kind)) return;
        RecordScore(scores, player, amount, error);
    }

    private static void RecordScore(Dictionary<ulong, QuestPlayerScore> target, ulong player, double amount, bool error = false)
    {
        // Ordinary amounts must be finite and positive; error records ignore the amount and add
        // one to Errors, as a failed order does.
        if (!error && (!double.IsFinite(amount) || amount <= 0)) return;
        // A new player starts from the default score; the score is a value type, so the changed
        // copy must be written back.
        target.TryGetValue(player, out var score);
        if (error) score.Errors++;
        else score.Value += amount;
        target[player] = score;
    }

    /// <summary>
    /// Replaces the player's value instead of adding to it; zero is allowed, negative or non-finite
    /// samples are skipped.
    /// </summary>
    private static void SetSample(QuestProgress state, ulong clientId, double amount)
    {
        if (!double.IsFinite(amount) || amount < 0) return;
        state.Players.TryGetValue(clientId, out var score);
        score.Value = amount;
        state.Players[clientId] = score;
    }

    internal static QuestProgress? Snapshot()
    {
        // A live quest always wins over a finished one.
        if (activeKind is { } kind && IsActive(kind)) return Capture(kind, false);
        if (finished == null) return null;
        var now = Time.unscaledTimeAsDouble;
        if (now >= finishedUntil)
        {
            finished = null;
            finishedObjective = IntPtr.Zero;
            return null;
        }

        // Counts down from 10; with finishedUntil at 130.0 and now at 126.5 this gives 3.5.
        finished.RemainingSeconds = Math.Min(10, finishedUntil - now);
        finished.SetLocalDeadline(now, null);
        return finished;
    }

    private static QuestProgress Capture(Objective kind, bool finalSample)
    {
        // Copies scores, so later events do not change a snapshot already handed out; sampled
        // kinds then overwrite values in the copy.
        var state = new QuestProgress
        {
            Kind = kind,
            Players = new Dictionary<ulong, QuestPlayerScore>(scores),
        };
        try { SampleGameState(active!, state, finalSample); }
        // One failed measurement should not hide the recorded scores.
        catch (Exception exception) { GameBridge.Error("Live quest sample", exception); }
        return state;
    }

    // Herding has no first-touch contribution API. Build at-least-once trips
    // from authoritative server transforms, range booleans, and pull vectors;
    // the real in-zone RPC ends the trip exactly once.
    [HarmonyPostfix]
    [HarmonyPatch(typeof(HerdingTarget), nameof(HerdingTarget.Update))]
    private static void SampleHerding(HerdingTarget __instance)
    {
        // Targets already in the pen are skipped; their trip is closed by HerdEnteredPen.
        if (!IsActive(Objective.Herding) || !__instance.IsServer || !__instance.IsSpawned ||
            __instance.IsInZone || __instance.isDespawning || __instance.playerManager == null) return;
        try { UpdateHerdTrip(__instance); }
        catch (Exception exception) { GameBridge.Error("Herding movement", exception); }
    }

    /// <summary>
    /// Samples each target every 0.1 s of game time. RecordHerdTravel first credits the distance
    /// closed since the previous sample using the pressure stored then, and only afterwards is
    /// pressure rebuilt for the next interval.
    /// </summary>
    private static void UpdateHerdTrip(HerdingTarget target)
    {
        var id = target.NetworkObjectId;
        if (!herdTrips.TryGetValue(id, out var trip)) herdTrips.Add(id, trip = new HerdTrip());
        var now = Time.time;
        if (trip.Delivered || now < trip.NextSample) return;
        trip.NextSample = now + 0.1f;

        var position = target.transform.position;
        // Heights are ignored, so slopes do not change distance or direction.
        var toward = Horizontal(target.zonePosition - position);
        var distance = toward.magnitude;
        RecordHerdTravel(trip, distance);
        trip.Pressure.Clear();
        // At the pen or without a state the pressure stays empty, so the next distance gain
        // credits nobody.
        if (distance < 0.001f || target.currentState == null) return;
        toward /= distance;

        var state = target.currentState;
        var followState = state.TryCast<HerdingTargetFollowState>();
        // A follow state counts only when it can still follow its target.
        var follow = followState != null && !followState.CannotFollowTarget() ? followState.followTarget : null;
        var running = state.TryCast<HerdingTargetRunningState>() != null;
        // Push vectors are used only when the target follows herders and its agent is enabled on
        // the navmesh.
        var pushes = target.WillFollowHerders && target.agent != null &&
            target.agent.isActiveAndEnabled && target.agent.isOnNavMesh;
        var herders = target.playerManager.AlivePlayers;
        if (herders == null) return;
        for (var index = 0; index < herders.Count; index++)
        {
            var player = herders[index];
            if (player == null) continue;
            var playerTransform = player.transform;
            var toPlayer = Horizontal(playerTransform.position - position).normalized;
            // Pressure is the part of the player's push vector that points toward the pen.
            var pressure = pushes ? Vector3.Dot(target.GetPushVectorFromPlayer(player), toward) : 0f;
            // A leading player counts by how far they stand pen-ward; a player the target runs
            // from counts by how far they stand on the far side. The largest of the candidate
            // values is kept.
            if (follow != null && follow == playerTransform)
                pressure = Mathf.Max(pressure, Vector3.Dot(toPlayer, toward));
            else if (running && target._AreHerdersWithinRange_b__66_0(player))
                pressure = Mathf.Max(pressure, Vector3.Dot(-toPlayer, toward));
            // Only players pushing toward the pen get a share.
            if (pressure > 0) trip.Pressure[player.OwnerClientId] = pressure;
        }
    }

    private static Vector3 Horizontal(Vector3 value) => new(value.x, 0, value.z);

    /// <summary>
    /// The first call only sets the baseline. With distance going from 10 to 8 and pressures A 0.6
    /// and B 0.2, the gain of 2 splits as A +1.5 and B +0.5. Moving away credits nobody and
    /// subtracts nothing.
    /// </summary>
    private static void RecordHerdTravel(HerdTrip trip, float distance)
    {
        var decrease = trip.Distance - distance;
        if (trip.Sampled && decrease > 0 && trip.Pressure.Count > 0)
        {
            var total = 0f;
            foreach (var force in trip.Pressure.Values) total += force;
            foreach (var (player, force) in trip.Pressure)
                trip.Progress[player] =
                    trip.Progress.GetValueOrDefault(player) + decrease * force / total;
        }
        trip.Sampled = true;
        trip.Distance = distance;
    }

    // The game only gives group credit. Assign the whole trip to the player
    // with the largest accumulated progress.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(HerdingTarget), "SetInZoneRpc")]
    private static void HerdEnteredPen(HerdingTarget __instance)
    {
        // Only targets with a trip that has not yet been delivered are credited.
        if (!IsActive(Objective.Herding) || !__instance.IsServer || !__instance.IsSpawned ||
            !herdTrips.TryGetValue(__instance.NetworkObjectId, out var trip) || trip.Delivered) return;
        try
        {
            var manager = active!.TryCast<HerdingObjectiveManager>();
            // Credit is given only when the herding manager really lists this target as in the
            // pen.
            if (manager?.currentHerdingTargetsInZone?.ContainsKey(__instance) != true) return;
            // Marked before crediting, so a repeated RPC and later Update samples both skip this
            // trip.
            trip.Delivered = true;
            // Credits the final leg to the pressure from the last sample.
            RecordHerdTravel(
                trip,
                Horizontal(__instance.zonePosition - __instance.transform.position).magnitude);

            // The largest sampled progress wins, lowest client id breaking ties.
            ulong player = ulong.MaxValue;
            // Starting at zero means a player with no progress cannot win; with A and B both at
            // 1.5 the lower client id takes the delivery.
            var best = 0d;
            foreach (var (key, value) in trip.Progress)
                if (value > best || (value == best && key < player)) { player = key; best = value; }
            if (best > 0) Add(Objective.Herding, player, 1);
        }
        catch (Exception exception) { GameBridge.Error("Herding delivery", exception); }
    }

    // Capture the sender of the valid generated server RPC. Responses are
    // broadcast to everyone, so they do not identify who entered the order.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(OrderObjectiveInteractable), "__rpc_handler_3590276047")]
    private static void EnterOrderRpc(NetworkBehaviour target, __RpcParams rpcParams, out ulong? __state)
    {
        // The previous sender is saved and restored by the finalizer, which runs even if the
        // handler throws, so a nested call cannot leak its sender.
        __state = orderSender;
        // Null outside the server or the orders quest, which makes RecordOrderResult ignore the
        // result.
        orderSender = target.IsServer && IsActive(Objective.Orders)
            ? rpcParams.Ext.Receive.SenderClientId : null;
    }

    [HarmonyFinalizer]
    [HarmonyPatch(typeof(OrderObjectiveInteractable), "__rpc_handler_3590276047")]
    private static void LeaveOrderRpc(ulong? __state) => orderSender = __state;

    [HarmonyPostfix]
    [HarmonyPatch(typeof(RandomOrderDeterminer), nameof(RandomOrderDeterminer.TryOrderCheck))]
    private static void RandomOrderChecked(RandomOrderDeterminer __instance, OrderResult __result) =>
        RecordOrderResult(__instance.Pointer, __result);

    [HarmonyPostfix]
    [HarmonyPatch(typeof(SimonSaysOrderDeterminer), nameof(SimonSaysOrderDeterminer.TryOrderCheck))]
    private static void SimonOrderChecked(SimonSaysOrderDeterminer __instance, OrderResult __result) =>
        RecordOrderResult(__instance.Pointer, __result);

    private static void RecordOrderResult(IntPtr determiner, OrderResult result)
    {
        // Only terminal Success/Fail results carry the player that entered a
        // server-selected order. Ignore the element-wise "Check" diagnostics.
        if (orderSender == null || result == OrderResult.Check || !IsActive(Objective.Orders)) return;
        try
        {
            var manager = active!.TryCast<OrderObjective>();
            // Only the determiner currently used by the live order objective counts; success adds
            // one, failure adds one error.
            if (manager?.currentOrderDeterminer?.Pointer == determiner)
                Add(Objective.Orders, orderSender.Value, 1, result == OrderResult.Fail);
        }
        catch (Exception exception) { GameBridge.Error("Brazier activation", exception); }
    }

    // Patch the exact closure method that already holds the normalized item,
    // its player, and PDM.
    [HarmonyPatch(
        typeof(CollectObjectiveManager.__c__DisplayClass32_0),
        nameof(CollectObjectiveManager.__c__DisplayClass32_0.Method_Internal_Void_Collectable_UInt64_PDM_0))]
    [HarmonyPrefix]
    private static void CollectItem(CollectObjectiveManager.__c__DisplayClass32_0 __instance, ulong __1)
    {
        // Each collected item credits one to the client id passed to the closure.
        if (!IsActive(Objective.Stock)) return;
        try
        {
            var manager = __instance.__4__this;
            if (IsCurrentManager(manager) && !manager.isDespawning) Add(Objective.Stock, __1, 1);
        }
        catch (Exception exception) { GameBridge.Error("Collect objective", exception); }
    }

    // This closure is where the damage owner and the statue manager are both
    // at hand when a statue is killed.
    [HarmonyPatch(
        typeof(PetrifiedEnemiesObjectiveManager.__c__DisplayClass43_0),
        nameof(PetrifiedEnemiesObjectiveManager.__c__DisplayClass43_0.Method_Internal_Void_Boolean_DamageInfo_PDM_0))]
    [HarmonyPrefix]
    private static void StatueKilled(PetrifiedEnemiesObjectiveManager.__c__DisplayClass43_0 __instance, DamageInfo __1)
    {
        if (!IsActive(Objective.Statues)) return;
        try
        {
            var manager = __instance.__4__this;
            // A statue kill counts only when a damage owner can be found.
            if (IsCurrentManager(manager) && !manager.isDespawning &&
                    GameBridge.TryGetDamageOwner(__1, out var player, out _))
                Add(Objective.Statues, player, 1);
        }
        catch (Exception exception) { GameBridge.Error("Petrified objective", exception); }
    }

    // Every current occupant of the point is credited with the capture amount.
    [HarmonyPatch(typeof(CapturePoint), nameof(CapturePoint.RecordObjectiveContribution))]
    [HarmonyPrefix]
    private static void CaptureProgress(CapturePoint __instance, Il2CppSystem.Collections.Generic.List<ITargetablePlayer> __0, float __1)
    {
        // Each tick's amount must be finite and positive. Every listed occupant receives the full
        // amount, so two players on a point during a 0.5 tick each get 0.5.
        if (!IsActive(Objective.Capture) || __0 == null || !float.IsFinite(__1) || __1 <= 0) return;
        try
        {
            // Only capture points spawned by the active objective count.
            if (!__instance.IsServer || active!.TryCast<CaptureObjectiveManager>()?.spawnedCapturePoints?.Contains(__instance) != true) return;
            foreach (var player in __0)
                if (player != null) Add(Objective.Capture, player.OwnerClientId, __1);
        }
        catch (Exception exception) { GameBridge.Error("Capture objective", exception); }
    }

    // Damage dealt to the hunt target, credited to the player who owns the
    // DamageInfo.
    [HarmonyPatch(typeof(HuntTargetObjective), nameof(HuntTargetObjective.RecordObjectiveContribution))]
    [HarmonyPrefix]
    private static void HuntDamage(HuntTargetObjective __instance, float __0, DamageInfo __1)
    {
        if (!IsActive(Objective.Hunt)) return;
        try
        {
            // Credits the damage amount itself, so the total follows damage dealt rather than
            // hits.
            if (IsCurrentManager(__instance) && !__instance.isDespawning &&
                    GameBridge.TryGetDamageOwner(__1, out var player, out _))
                Add(Objective.Hunt, player, __0);
        }
        catch (Exception exception) { GameBridge.Error("Hunt objective", exception); }
    }

    // Objective managers share a topology base. Pointer equality prevents a
    // late callback from another objective polluting the active tallies.
    private static bool IsCurrentManager(ObjectiveManagerBase manager) =>
        manager != null && manager.IsServer && active!.Pointer == manager.Pointer;

    /// <summary>
    /// Only the push and clean cases read live game state; every other kind returns the copied
    /// event totals unchanged.
    /// </summary>
    private static void SampleGameState(IAmObjective objective, QuestProgress state, bool finalSample)
    {
        switch (state.Kind)
        {
            case QuestKind.Push:
                SamplePush(objective.TryCast<PushObjectiveManager>(), state);
                break;
            case QuestKind.Clean:
                SampleClean(objective.TryCast<CleanObjectiveManager>(), state, finalSample);
                break;
        }
    }

    private static void SamplePush(PushObjectiveManager? manager, QuestProgress state)
    {
        // After teardown has begun, the count frozen by BeforePushTeardown is reused.
        if (!pushEnding && manager != null) ReadSpheresInZone(manager);

        foreach (var (player, count) in pushSample)
            SetSample(state, player, count);
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(PushObjectiveManager), nameof(PushObjectiveManager.EndObjective))]
    private static void BeforePushTeardown(PushObjectiveManager __instance)
    {
        // Capture the count while `active` is still this manager, before the
        // objective tears down.
        if (!IsActive(Objective.Push) || pushEnding) return;
        try
        {
            // Only the manager of the live objective is read.
            if (!IsCurrentManager(__instance)) return;
            ReadSpheresInZone(__instance);
            // Set only after a successful read, so a throwing read leaves live reads enabled.
            pushEnding = true;
        }
        catch (Exception exception) { GameBridge.Error("Final spell core tally", exception); }
    }

    /// <summary>
    /// Counts spheres currently in the pen per last pusher; spheres nobody pushed count for no one,
    /// and a missing zone list leaves the sample empty.
    /// </summary>
    private static void ReadSpheresInZone(PushObjectiveManager manager)
    {
        pushSample.Clear();
        if (manager.pushablesInZone == null) return;
        foreach (var pushable in manager.pushablesInZone)
            if (pushable != null && pushable.lastPusherId != null)
            {
                var player = pushable.LastPusherId;
                pushSample.TryGetValue(player, out var count);
                pushSample[player] = count + 1;
            }
    }

    private static void SampleClean(CleanObjectiveManager manager, QuestProgress state, bool finalSample)
    {
        // Counting pixels by colour is costly, so refresh the sample at most
        // once a second unless this is the final sample.
        if (manager == null || manager.cleanZone == null) return;
        var now = Time.unscaledTime;
        if (finalSample || now >= nextCleanSample)
        {
            // The timer restarts on every refresh, including the final one.
            nextCleanSample = now + 1;
            // Cleared before recounting, so a player who left disappears and missing identities
            // leave no one sampled.
            cleanSample.Clear();
            var cleanZone = manager.cleanZone;
            var identities = manager.gameplayPlayerManager?.Identities;
            // A missing tracker gives zero, which skips sampling.
            var target = manager.GetCompletionTracker()?.TargetProgress ?? 0;
            // Without identities or a positive target, no player is sampled.
            if (identities != null && float.IsFinite(target) && target > 0)
            {
                foreach (var identity in identities)
                {
                    if (identity == null) continue;
                    // With 300 matching pixels against a target of 1200 the share is 25; results
                    // above the target are clamped to 100.
                    var amount = 100d * cleanZone.CalculateFactorPixelsByColor(identity.PlayerColor) / target;
                    if (double.IsFinite(amount))
                        cleanSample[identity.OwnerClientId] = Math.Clamp(amount, 0, 100);
                }
            }
        }
        // Between refreshes the cached values are reused.
        foreach (var (player, amount) in cleanSample) SetSample(state, player, amount);
    }

    // Remember the sacrifice target and its health while the game removes
    // health from it; the finalizer restores the outer value.
    [HarmonyPatch(typeof(EnemyHealthContainer), nameof(EnemyHealthContainer.RemoveHealthOnOwner))]
    [HarmonyPrefix]
    private static void BeforeSacrificeHit(EnemyHealthContainer __instance, out SacrificeHit __state)
    {
        // The outer value is saved and cleared so a nested call never sees it; the finalizer puts
        // it back when the call returns or throws.
        __state = sacrificeHit;
        sacrificeHit = default;
        if (!IsActive(Objective.Sacrifice)) return;
        try
        {
            var manager = active!.TryCast<SacrificeObjectiveManager>();
            if (manager == null || manager.hasEnded) return;
            var point = manager.activeSacrificePoint;
            if (point == null || point.isDespawning || point.IsSpawning()) return;
            // Recorded only for an enemy standing in the live sacrifice point while that point is
            // fully spawned.
            if (point.TargetsInZone?.ContainsKey(__instance) == true)
                sacrificeHit = new SacrificeHit(__instance.Pointer, active!.Pointer, __instance.CurrentHealth);
        }
        catch (Exception exception) { GameBridge.Error("Sacrifice target", exception); }
    }

    [HarmonyPatch(typeof(EnemyHealthContainer), nameof(EnemyHealthContainer.RemoveHealthOnOwner))]
    [HarmonyFinalizer]
    private static void AfterSacrificeHit(SacrificeHit __state) => sacrificeHit = __state;

    /// <summary>
    /// Per thread, like orderSender, because it only describes the call in progress.
    /// </summary>
    [ThreadStatic] private static SacrificeHit sacrificeHit;

    /// <summary>
    /// Called by GameBridge for each credited hit: the owner's damage counts toward the sacrifice when the hit lands
    /// on the enemy that BeforeSacrificeHit recorded for the live objective, capped at the health it had before.
    /// </summary>
    internal static void RecordSacrificeDamage(EnemyHealthContainer enemy, ulong owner, double amount)
    {
        var hit = sacrificeHit;
        if (hit.Enemy != enemy.Pointer || active == null || hit.ObjectiveInstance != active.Pointer) return;
        Add(Objective.Sacrifice, owner, Math.Min(amount, hit.HealthBeforeHit));
    }

    private readonly record struct SacrificeHit(IntPtr Enemy, IntPtr ObjectiveInstance, float HealthBeforeHit);

    // Tint the cleaner particle with the owning player's colour so the cleaned
    // area is counted for that player; the original colour is kept for restoring.
    [HarmonyPatch(typeof(Explosion), nameof(Explosion.Explode))]
    [HarmonyPrefix]
    private static void ColorSludgeExplosion(Explosion __instance, DamageInfo __0)
    {
        // Tinting happens only during the clean quest, where pixel colour decides which player
        // gets credit.
        if (!IsActive(Objective.Clean)) return;
        try
        {
            var cleaner = __instance.cleanerParticle?.emitter;
            if (cleaner == null) return;
            var id = cleaner.GetInstanceID();
            var main = cleaner.main;

            // Without an attributable player, put the saved colour back so the
            // previous player is not credited.
            if (__0?.TryCast<PlayerSpellDamageInfo>() is not { } damage ||
                    active!.TryCast<CleanObjectiveManager>()?.gameplayPlayerManager
                        ?.GetClientIdentity(damage.OwnerClientId) is not { } owner)
            {
                // The saved colour is restored only when it belongs to this same emitter.
                if (tintedCleaners.TryGetValue(id, out var original) &&
                        original.Cleaner == cleaner) main.startColor = original.Color;
                tintedCleaners.Remove(id);
                return;
            }

            // The original colour is saved once, so repeated tints never overwrite it with a
            // player colour.
            if (!tintedCleaners.TryGetValue(id, out var saved) || saved.Cleaner != cleaner)
            {
                var gradient = main.startColor;
                // Only single-colour start colours are saved and tinted; gradients are left alone.
                if (gradient.mode != ParticleSystemGradientMode.Color) return;
                saved = (cleaner, gradient.color);
                tintedCleaners[id] = saved;
            }
            var color = owner.PlayerColor;
            // The player's hue with the original alpha keeps the particle's transparency.
            color.a = saved.Color.a;
            main.startColor = color;
        }
        catch (Exception exception) { GameBridge.Error("Sludge explosion attribution", exception); }
    }

    private static void RestoreSludgeExplosionColors()
    {
        // Every saved emitter gets its original colour back; one that throws is logged and the
        // rest are still restored.
        foreach (var (cleaner, original) in tintedCleaners.Values)
        {
            // Emitters that compare equal to null are skipped.
            if (cleaner == null) continue;
            // The cleaner particle is the same saved colour-preserving emitter.
            try
            {
                var main = cleaner.main;
                main.startColor = original;
            }
            catch (Exception exception) { GameBridge.Error("Restore sludge cleaner color", exception); }
        }
        // Cleared afterwards, so the next clean quest saves fresh originals.
        tintedCleaners.Clear();
    }
}
