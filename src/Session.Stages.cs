/*
 * Runs a host-timed stage machine for a shared mini-level. The authority advances `stage` through
 * Change, which stamps `at` with a shared-clock start time and bumps `rev`, and Send broadcasts
 * that state, the token set and the car data as event 163. Clients turn input into actions through
 * Command (event 164), and the host checks them in Act and AcceptJump. Start waits for the level,
 * the shared seed and epoch and every active player's ready flag before building. After that,
 * Update drives the roster, timed transitions, recovery warps and visuals, and FixedUpdate pins
 * the body to the lift or cart.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace JalbeVex;

internal sealed partial class Session : MonoBehaviour
{
    const float Tau = 2f * Mathf.PI;
    /// <summary>
    /// Parses the car block of a 163 payload starting at index k: a count, then seven ints per car
    /// (actor, order, jump, route, checked count, cleared count, lead in thousandths). It returns
    /// false when the count is outside 0..64, when exactly count*7 ints don't remain, or when the
    /// orders don't run 0,1,2 in sequence. For example, a count of 2 needs exactly 14 ints after
    /// it.
    /// </summary>
    bool ReadCars(int[] data, int k)
    {
        int count = data[k++];
        if (count < 0 || count > 64 || data.Length - k != count * 7) return false;
        for (int j = 0; j < count; j++) {
            int actor = data[k++], order = data[k++];
            if (order != j) return false;
            var car = EnsureCar(actor, order);
            car.jump = data[k++];
            car.route = data[k++];
            int oldChecked = car.checkedCount, oldWins = car.cleared;
            car.checkedCount = data[k++];
            car.cleared = data[k++];
            // Lead travels as thousandths, so 1250 becomes 1.25; it is then clamped to 0.9..1.6.
            car.lead = Mathf.Clamp(data[k++] * 0.001f, 0.9f, 1.6f);
            // Only the local car gives pass or knock feedback, and only when the host's checked
            // count has moved past this client's; a rise in cleared means the obstacle was passed.
            if (car == local && car.checkedCount > oldChecked) Feedback(car.cleared > oldWins);
        }
        return true;
    }
    /// <summary>
    /// Host-side check of a client jump. The claimed time relative to `at` is clamped to no later
    /// than now and at most 280 ms earlier, so some latency is credited but never more. For
    /// example, age 5000 and a claim of 4600 give a token of 4720.
    /// </summary>
    void AcceptJump(int actor, int tick)
    {
        foreach (var car in cars) if (car.actor == actor) {
            int age = Now - at, token = Mathf.Clamp(tick - at, age - 280, age);
            float x = Plan.Progress(token * 0.001f, car.order);
            // Rejects positions off the 0–350 stretch and any jump within 1080 ms of the car's
            // previous accepted jump.
            if (x < 0f || x > 350f || token - car.jump < 1080) return;
            // A press made after the car has already passed its next unjudged obstacle is ignored,
            // so a late jump cannot count for it.
            if (car.lost || car.checkedCount < Plan.Obstacles.Length && x > Plan.Obstacles[car.checkedCount]) return;
            car.jump = token;
            // Route bits are only ever set, one for each of three branches where Plan.PickHigh
            // accepts x.
            for (int i = 0; i < 3; i++) if (Plan.PickHigh(x, i)) car.route |= 1 << i;
            // Sends straight away so the accepted jump reaches clients without waiting for the
            // periodic resend.
            Send();
            return;
        }
    }
    /// <summary>
    /// Starts a highlight window read through goodUntil or hitUntil: 0.66 s after a pass, 0.38 s
    /// after a hit.
    /// </summary>
    void Feedback(bool success)
    {
        if (success) { goodUntil = Time.time + 0.66f; SoundAt(passClip, 0.42f); }
        else { hitUntil = Time.time + 0.38f; SoundAt(knockClip, 0.42f); }
    }
    /// <summary>
    /// Host judges one car's next unjudged obstacle once Plan.Pending says it is due. The margin is
    /// arrival time minus the last jump time, in seconds, and Plan.Cleared turns it into a win; a
    /// miss kills the rider. The outcome also trains `timing`, which then sets every car's lead.
    /// </summary>
    void CheckCrossing(Coach c, PlayerAvatar rider)
    {
        int expected = c.checkedCount;
        if (c.lost || expected >= Plan.Obstacles.Length || Dead(rider)) return;
        int jumpIndex = Plan.Obstacles[expected];
        if (Plan.Pending(Age, jumpIndex, c.order, remote: c != local)) return;
        float margin = Plan.Arrival(jumpIndex, c.order) - (c.jump * 0.001f);
        bool won = Plan.Cleared(margin);
        // The count advances before feedback and Send, so the same obstacle is never judged twice,
        // and clients see the increase in ReadCars.
        c.checkedCount = expected + 1;
        if (won) c.cleared++; else rider.PlayerDeath(-1);
        if (c == local) Feedback(won);
        // Margins above 1.4 s earn 0.46; otherwise the reward is 0.52 minus the margin, clamped to
        // ±0.48. For example, a margin of 0.3 gives 0.22, which is learned as 0.44.
        float reward = margin > 1.4f ? 0.46f : Mathf.Clamp(0.52f - margin, -0.48f, 0.48f);
        var previous = new AlranixN.Observation(c.Lane(jumpIndex), c.order * 0.5f, expected * 0.32f, c.lead - 1.25f);
        timing.Learn(previous, reward * 2f);
        // Each lead becomes 1.25 + 0.25 × prediction, clamped to 1..1.55; a prediction of 0.4
        // gives 1.35.
        foreach (var car in cars) { var state = new AlranixN.Observation(car.Lane(jumpIndex), car.order * 0.5f, expected * 0.32f, car.lead - 1.25f); car.lead = Mathf.Clamp(1.25f + 0.25f * timing.Predict(state), 1f, 1.55f); }
        Send();
    }
    Vector3 CartPosition(Coach c, float z) => map.Track(z, c.Lane(z)) + Vector3.up * JumpHeight(c);
    /// <summary>
    /// Takes the track direction from points 0.36 ahead and behind, then rolls by −9 degrees per
    /// unit of sideways change in that direction.
    /// </summary>
    Quaternion Heading(Coach c, float z)
    {
        int l = c.Lane(z); Vector3 v = map.Track(z + .36f, l) - map.Track(z - .36f, l);
        return Quaternion.LookRotation(v) * Quaternion.Euler(0, 0, -v.x * 9f);
    }
    /// <summary>
    /// Runs each frame during stage 4. A local press is pre-checked against the same track,
    /// obstacle and 1080 ms rules as AcceptJump, measured from the later of the confirmed jump and
    /// lastPrediction. That throttles repeat presses before the host replies, and the jump sound
    /// plays at once.
    /// </summary>
    void RideTrain()
    {
        if (local != null && !Spectating && !Paused && SemiFunc.InputDown(InputKey.Jump)) {
            int time = Now - at; float along = DistanceOnLine(local);
            if (along >= 0f && along < 350f && (local.checkedCount >= Plan.Obstacles.Length || along <= Plan.Obstacles[local.checkedCount]) && time - Mathf.Max(local.jump, lastPrediction) >= 1080) {
                lastPrediction = time; SoundAt(jumpClip, 0.42f); Command(1);
            }
        }
        // watch chooses the car to follow when spectating: the first active car, replaced by the
        // local car whenever the local car is active.
        watch = null;
        foreach (var car in cars) {
            PlayerAvatar rider = null;
            foreach (var candidate in live) if (Id(candidate) == car.actor) { rider = candidate; break; }
            // Only the authority judges crossings; other peers only place carts from synced data.
            if (rider && authority) CheckCrossing(car, rider);
            float x = DistanceOnLine(car);
            // A cart is shown only with a live rider, when it is not lost and is between 0 and 354
            // along the line.
            bool active = rider && !car.lost && x >= 0f && x < Plan.Run;
            if (car.frame.gameObject.activeSelf != active) car.frame.gameObject.SetActive(active);
            if (!active) continue;
            if (watch == null || car == local) watch = car;
            car.frame.SetPositionAndRotation(Plan.Origin + CartPosition(car, x), Heading(car, x));
            // Wheels turn 262 degrees per unit of distance travelled.
            foreach (var wheel in car.wheels) wheel.localRotation = Quaternion.Euler(x * 262f, 0f, 0f);
        }
        Coach shown = Spectating ? watch : local;
        float line = shown != null ? DistanceOnLine(shown) : Plan.Run;
        if (Spectating) wheels.Stop(); else if (local != null) RailMix(line);
        UpdateObstacles(line);
    }
    /// <summary>
    /// Hides every cart, stops the rail sound and gives the local player 4 s of fall-damage reset
    /// for the drop off the ride.
    /// </summary>
    void Dismount()
    {
        foreach (var car in cars) car.frame.gameObject.SetActive(false);
        if (wheels) wheels.Stop();
        if (me) me.FallDamageResetSet(4f);
    }
    /// <summary>
    /// Gives where the local body is held during stage 4. As x runs from −Ride to 0 it eases from a
    /// seat by mark 4 to the boarding point, and past 354 it eases from the track end to a seat
    /// near point 5. In between it rides 0.43 above its cart.
    /// </summary>
    Vector3 Passenger(Coach c)
    {
        float x = DistanceOnLine(c);
        if (x >= Plan.Run) {
            Vector3 clear = map.Point(5) + Vector3.back * 5f + Plan.Seat(c.order, cars.Count);
            return Vector3.Lerp(map.Track(Plan.Run, 0) + Plan.Origin + Vector3.up * .43f, clear + Vector3.up * .08f, Plan.Ease((x - Plan.Run) / Ride));
        }
        if (x < 0f) return Vector3.Lerp(Plan.Origin + map.Marks[4] + Vector3.back * 2.6f + Plan.Seat(c.order, cars.Count), map.Point(4) + Vector3.up * .43f, Plan.Ease(1f + x / Ride));
        return Plan.Origin + CartPosition(c, x) + Vector3.up * .43f;
    }
    /// <summary>
    /// While the lift rides, moves the platform, the gate and the player up to 14 units on an eased
    /// curve over Ride seconds. The player's offset stays inside a ±2.42 box, and their height
    /// above the moving floor, taken from liftY, is kept within 0.025–2.1.
    /// </summary>
    void FixedUpdate()
    {
        if (!running || !prepared || leaving || !me || !PlayerController.instance || !Portal.Active) return;
        var controller = PlayerController.instance;
        if (riding) {
            float height = 14f * Plan.Ease(Age / Ride);
            var rigidbody = controller.rb;
            var local = rigidbody.position - map.Point(3);
            float kept = Mathf.Clamp(local.y - liftY, .025f, 2.1f);
            local.x = Mathf.Clamp(local.x, -2.42f, 2.42f);
            local.z = Mathf.Clamp(local.z, -2.42f, 2.42f);
            local.y = height + kept;
            lifts[0].localPosition = map.Marks[3] + Vector3.up * height;
            gates[0].localPosition = lifts[0].localPosition + Ink.V(0, 2.5f, 2.93f);
            liftY = height;
            rigidbody.position = map.Point(3) + local;
            me.FallDamageResetSet(2f);
        }
        // Stage 6 only blocks input; stage 4 pins the body to Passenger with zero velocity.
        if (Spectating) return;
        if (stage == 6) { controller.InputDisable(.08f); return; }
        if (stage != 4 || local == null) return;
        controller.InputDisable(.08f);
        me.FallDamageResetSet(2f);
        controller.rb.position = Passenger(local);
        controller.rb.linearVelocity = Vector3.zero;
    }
    bool authority => !online || PhotonNetwork.IsMasterClient;
    internal bool CanTransfer => online && prepared && running && stage >= 0 && PhotonNetwork.InRoom;
    /// <summary>
    /// Milliseconds from the server clock online, from local time offline; all `at` and Age
    /// arithmetic depends on this shared clock.
    /// </summary>
    int Now => online ? PhotonNetwork.ServerTimestamp : (int)(Time.timeAsDouble * 1000.0);
    float Age => (Now - at) * .001f;
    int Id(PlayerAvatar p) => online ? p.photonView.OwnerActorNr : 1;
    PlayerAvatar me => PlayerAvatar.instance;
    bool Paused => MenuManager.instance && Page(MenuManager.instance);
    /// <summary>
    /// The host accepts the same action out to 3.35 rather than 3, which leaves room for position
    /// lag.
    /// </summary>
    bool AtMira => stage == 1 && sister && !tokens.Contains(Id(me)) && Vector3.Distance(me.transform.position, sister.position) < 3f;
    bool InLift(PlayerAvatar p) => p && Plan.Inside(p.transform.position - map.Point(3));
    int Aboard { get { int n = 0; foreach (var p in live) if (InLift(p)) n++; return n; } }
    /// <summary>
    /// departed is set when an active room member has no avatar in players; Plan.CanDepart weighs
    /// it with the aboard and live counts.
    /// </summary>
    bool Together { get { bool departed = false; if (online) foreach (var entry in PhotonNetwork.CurrentRoom.Players.Values) if (!entry.IsInactive && !players.Exists(x => Id(x) == entry.ActorNumber)) departed = true; return Plan.CanDepart(Aboard, live.Count, departed); } }
    /// <summary>
    /// Rebuilds players (valid and active in the room) and live (also not Dead or Off). Both are
    /// sorted by actor number, so every peer gets the same seat order; slot falls back to 0 when
    /// the local avatar is absent.
    /// </summary>
    void Roster()
    {
        players.Clear(); live.Clear();
        foreach (var p in SemiFunc.PlayerGetList()) {
            if (!p) continue;
            if (online && (!p.photonView || !PhotonNetwork.CurrentRoom.Players.TryGetValue(Id(p), out var info) || info.IsInactive)) continue;
            players.Add(p);
            if (!Dead(p) && !Off(p)) live.Add(p);
        }
        players.Sort((x, y) => Id(x).CompareTo(Id(y)));
        live.Sort((x, y) => Id(x).CompareTo(Id(y)));
        slot = Mathf.Max(0, players.IndexOf(me));
    }
    /// <summary>
    /// The host publishes seed and epoch first. Every peer reads them back, so all build the same
    /// Plan, and waits up to 95 s for the properties and 50 s for readiness before leaving the
    /// room.
    /// </summary>
    IEnumerator Start()
    {
        online = Portal.Online;
        if (online) PhotonNetwork.NetworkingClient.EventReceived += OnNet;
        if (online && authority) {
            epoch = Now;
            PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { KeySeed, Portal.Seed }, { KeyRun, epoch } });
        }
        while (!LevelGenerator.Instance || !LevelGenerator.Instance.Generated || !me || !GameDirector.instance ||
               GameDirector.instance.currentState != GameDirector.gameState.Main)
        {
            if (online && !PhotonNetwork.InRoom) yield break;
            yield return null;
        }
        if (online) {
            float wait = Time.realtimeSinceStartup;
            while (PhotonNetwork.InRoom && (PhotonNetwork.CurrentRoom.CustomProperties[KeyRun] is not int || PhotonNetwork.CurrentRoom.CustomProperties[KeySeed] is not int))
            {
                if (Time.realtimeSinceStartup - wait > 95f) { Abort(); yield break; }
                yield return null;
            }
            if (!PhotonNetwork.InRoom) yield break;
            var props = PhotonNetwork.CurrentRoom.CustomProperties;
            epoch = (int)props[KeyRun]; seed = (int)props[KeySeed];
        } else seed = Portal.Seed;
        transform.position = Plan.Origin;
        map = new Plan(seed);
        Build();
        Broadcast();
        Theatre();
        BuildLine();
        InitView();
        InitSound();
        RailAudio();
        prepared = true;
        if (online) {
            // The ready flag carries epoch, so a flag from an earlier run with another epoch never
            // counts.
            PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable { { KeyReady, epoch } });
            float wait = Time.realtimeSinceStartup;
            while (PhotonNetwork.InRoom && PhotonNetwork.PlayerList.Any(p => !p.IsInactive && (p.CustomProperties[KeyReady] is not int ready || ready != epoch)))
            {
                if (Time.realtimeSinceStartup - wait > 50f) { Abort(); yield break; }
                yield return null;
            }
            if (!PhotonNetwork.InRoom) yield break;
        }
        Roster();
        // wasHost and masterId are the baselines Update uses to detect a change of host.
        running = true; wasHost = authority; masterId = online ? PhotonNetwork.CurrentRoom.MasterClientId : 0;
        if (authority) {
            for (int i = 0; i < players.Count; i++) Warp(players[i], Plan.Origin + Plan.Seat(i, players.Count));
            // Online, the first stage is scheduled 1100 ms ahead, so clients receive it before it
            // begins.
            Change(0, false, online ? 1100 : 250);
        }
    }
    void Abort()
    {
        leaving = true;
        RunManager.instance.LeavePhotonRoom();
    }
    void Warp(PlayerAvatar p, Vector3 position) { p.FallDamageResetSet(3f); p.Spawn(position + Vector3.up * .12f, Quaternion.identity, false); }
    /// <summary>
    /// A delay puts `at` in the future, which keeps Age negative until then; bumping rev makes
    /// clients treat the state as new.
    /// </summary>
    void Change(int n, bool lift = false, int delay = 0)
    {
        stage = n; riding = lift; at = Now + delay; rev++;
        OnChange();
        Send();
    }
    void OnChange()
    {
        if (!prepared) return;
        shutter.gameObject.SetActive(riding || stage >= 4);
        if (riding) SoundAt(startClip, 0.42f);
        if (stage == 5) { Dismount(); SoundAt(stopClip, 0.42f); }
        if (stage == 6) BeginFinale();
    }
    /// <summary>
    /// Payload layout: epoch, rev, stage, at, riding, token count, the tokens, then the car block.
    /// Each send pushes the next periodic resend back by 0.65 s.
    /// </summary>
    void Send()
    {
        if (!online || !authority || !PhotonNetwork.InRoom || stage < 0 || leaving) return;
        var values = new List<int> { epoch, rev, stage, at, riding ? 1 : 0, tokens.Count };
        values.AddRange(tokens);
        WriteCars(values);
        PhotonNetwork.RaiseEvent(StateCode, values.ToArray(), Others, SendOptions.SendReliable);
        nextSend = Time.unscaledTime + .65f;
    }
    /// <summary>
    /// Client actions (164) reach only the authority and must match the current epoch and rev, so
    /// actions against an older state are dropped. State (163) is taken only from the current
    /// master, with the same epoch, a rev no older than this one, stage 0..6, a token count that
    /// fits, and car data that parses. OnChange runs only when rev advanced; a resend with the same
    /// rev just refreshes cars and tokens.
    /// </summary>
    void OnNet(EventData e)
    {
        if (!prepared || leaving || !PhotonNetwork.InRoom) return;
        if (e.Code == UseCode && authority && running && e.CustomData is int[] value && value.Length == 5 && value[0] == epoch && value[1] == rev) {
            var player = live.Find(x => x && Id(x) == e.Sender);
            if (player) Act(player, value[2], value[3], value[4]);
        }
        if (!authority && e.Sender == PhotonNetwork.CurrentRoom.MasterClientId && e.Code == StateCode &&
            e.CustomData is int[] data && data.Length >= 7 && data[0] == epoch && data[1] >= rev && data[2] >= 0 && data[2] <= 6 &&
            data[5] >= 0 && data[5] <= data.Length - 7 && ReadCars(data, 6 + data[5])) {
            bool changed = data[1] != rev;
            rev = data[1]; stage = data[2]; at = data[3]; riding = data[4] != 0;
            tokens.Clear(); for (int i = 0; i < data[5]; i++) tokens.Add(data[i + 6]);
            if (changed) OnChange();
        }
    }
    /// <summary>
    /// Ignored while the lift rides, outside stages 1–5, within 0.15 s of a stage start or from a
    /// player not in live. Action 2 in stage 1 claims a token, and tokens.Add returning false stops
    /// a duplicate from resending. Action 0 starts the lift in stage 3 when Together allows it, and
    /// otherwise advances the stage within 3.3 of that stage's point.
    /// </summary>
    void Act(PlayerAvatar p, int action, int value, int tick)
    {
        if (!authority || !p || riding || stage is < 1 or >= 6 || Age < .15f || !live.Contains(p)) return;
        if (stage == 4) { if (action == 1) AcceptJump(Id(p), tick); return; }
        if (action == 2 && stage == 1 && Vector3.Distance(p.transform.position, sister.position) < 3.35f && tokens.Add(Id(p))) Send();
        else if (action == 0 && stage == 3) { if (Together) Change(3, true, online ? 320 : 0); }
        else if (action == 0 && Vector3.Distance(p.transform.position, map.Point(stage)) <= 3.3f)
        {
            // Stage 5 goes to 6 with a delay online; every other stage steps up by one with no
            // delay.
            if (stage == 5) Change(6, false, online ? 250 : 0); else Change(stage + 1);
        }
    }
    /// <summary>
    /// The host applies its own action directly; clients send their epoch and rev so the host can
    /// drop it if the stage has since moved.
    /// </summary>
    void Command(int action)
    {
        int token = Now;
        if (authority) Act(me, action, 0, token);
        else PhotonNetwork.RaiseEvent(UseCode, new[] { epoch, rev, action, 0, token }, Master, SendOptions.SendReliable);
    }
    /// <summary>
    /// Plan.Claim updates `awarded` by reference, which gates the award of 20 currency and haul and
    /// the level change.
    /// </summary>
    void Finish()
    {
        if (Portal.Active && RunManager.instance && StatsManager.instance && Plan.Claim(authority, stage, ref awarded))
        {
            SemiFunc.StatSetRunCurrency(SemiFunc.StatGetRunCurrency() + Plan.Credit);
            SemiFunc.StatSetRunTotalHaul(SemiFunc.StatGetRunTotalHaul() + Plan.Credit);
            leaving = true;
            RunManager.instance.ChangeLevel(true, false, RunManager.ChangeLevelType.Normal);
        }
    }
    void Update()
    {
        if (!running || leaving) return;
        if (online && !PhotonNetwork.InRoom) { leaving = true; return; }
        if (!me || !Portal.Active) return;
        Roster();
        if (online && masterId != PhotonNetwork.CurrentRoom.MasterClientId) { masterId = PhotonNetwork.CurrentRoom.MasterClientId; handoffUntil = Time.unscaledTime + 3f; }
        // A peer that has just become the authority bumps rev and sends, so clients accept its
        // state over the previous host's.
        if (authority && !wasHost && stage >= 0) { rev++; Send(); }
        wasHost = authority;
        if (stage < 0) { if (authority) Change(0); return; }
        if (authority) {
            if (online && Time.unscaledTime >= nextSend) Send();
            // Host timeline: 17 s in stage 0, 5.6 s on the lift, then TripTime riding before
            // everyone is warped to station 5.
            if (stage == 0 && Age >= 17f) Change(1);
            if (riding && Age >= Ride) {
                // Cars are assigned in roster order, so car order matches the sorted live list on
                // every peer.
                for (int i = 0; i < live.Count; i++) EnsureCar(Id(live[i]), i);
                Change(4, false, online ? 400 : 0);
            }
            if (stage == 4 && live.Count > 0 && Age > TripTime) { Change(5); for (int i = 0; i < live.Count; i++) Warp(live[i], map.Point(5) + Vector3.back * 5f + Plan.Seat(i, live.Count)); }
            if (stage == 6 && Plan.Complete(Age)) { Finish(); return; }
            // Every 0.5 s, players outside the current station are warped back to it: station 1
            // from stage 5 on, otherwise station 0.
            if (stage is > 0 and < 6 && stage != 4 && !riding && Age > 1f && Time.time > nextRecover) {
                nextRecover = Time.time + .5f;
                for (int i = 0; i < live.Count; i++) {
                    PlayerAvatar p = live[i];
                    Vector3 local = p.transform.position - Plan.Origin;
                    int stationIndex = stage >= 5 ? 1 : 0;
                    if (map.Outside(local, stationIndex)) Warp(p, Plan.Origin + Ink.V(0, Plan.Y[stationIndex], map.Start(stationIndex) + 6) + Plan.Seat(i, live.Count));
                }
            }
        }
        var controller = PlayerController.instance;
        // Stage 0 holds each player at their seat with turning and input disabled.
        if (controller && stage == 0) {
            controller.InputDisable(.12f);
            controller.OverrideDisableTurn(.12f);
            controller.rb.position = Plan.Origin + Plan.Seat(slot, players.Count) + Vector3.up * .06f;
            controller.rb.linearVelocity = Vector3.zero;
            me.FallDamageResetSet(.5f);
        }
        if (stage == 4) RideTrain();
        else if (!Spectating && !riding && !Paused && stage is > 0 and < 6 && SemiFunc.InputDown(InputKey.Interact)) Command(AtMira ? 2 : 0);
        float dt = Time.deltaTime;
        // Online, animation time runs from epoch, so every peer shows the same phase.
        Animate(online ? (Now - epoch) * .001f : Time.time, dt);
        Play(dt);
        Outfit();
        // Every 0.3 s outside stage 6, each detail renderer is shown only within its paired
        // distance of the camera.
        if (stage != 6 && Time.time > nextDetail) { nextDetail = Time.time + .3f; foreach (var (renderer, d) in detail) if (renderer) renderer.enabled = renderer.bounds.SqrDistance(eye.transform.position) < d * d; }
    }
    /// <summary>
    /// Unsubscribes from network events and detaches each camera before releasing its render
    /// texture.
    /// </summary>
    void OnDestroy()
    {
        if (Portal.Current == this) { Portal.Current = null; Portal.RestoreAudio(); }
        StopMedia();
        if (online && PhotonNetwork.NetworkingClient != null) PhotonNetwork.NetworkingClient.EventReceived -= OnNet;
        if (mirror) mirror.targetTexture = null;
        if (silver) silver.Release();
        if (eye) eye.targetTexture = null;
        if (screen) screen.Release();
        foreach (var asset in assets) if (asset) Destroy(asset);
        assets.Clear();
    }

    /// <summary>
    /// The extra camera renders into a texture at most 1920 wide with the screen's aspect, so
    /// 2560×1440 becomes 1920×1080. Two mirrored tapered tubes of 14 rings by 24 segments are then
    /// built and attached to the camera.
    /// </summary>
    void InitView()
    {
        var node = Node("Retina", Vector3.zero).gameObject;
        eye = node.AddComponent<Camera>();
        eye.allowHDR = true;
        eye.depth = 20f;
        eye.backgroundColor = Ink.C(0x0C2037);
        eye.clearFlags = CameraClearFlags.SolidColor;
        eye.nearClipPlane = .045f;
        eye.farClipPlane = 238f;
        eye.useOcclusionCulling = true;
        eye.cullingMask = GameDirector.instance.MainCamera.cullingMask | 1;
        int width = Mathf.Min(1920, Screen.width);
        var format = SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.DefaultHDR) ? RenderTextureFormat.DefaultHDR : RenderTextureFormat.ARGB32;
        screen = Own(new RenderTexture(width, Mathf.Max(1, Mathf.RoundToInt(width * (float)Screen.height / Screen.width)), 24, format));
        screen.Create();
        eye.targetTexture = screen;
        var specs = new Loom();
        for (int side = -1; side <= 1; side += 2) {
            Vector3 pivot = Ink.V(side * .175f, -.136f, .37f), axis = Ink.V(-side * .103f, .095f, .42f).normalized, normal = Vector3.Cross(axis, Vector3.up).normalized, binormal = Vector3.Cross(normal, axis);
            Vector3 At(float progress, float m) => pivot + axis * (progress * .45f - .22f) + (normal * Mathf.Sin(m) + binormal * Mathf.Cos(m)) * Mathf.Lerp(.078f, .012f, progress);
            for (int i = 0; i < 14; i++) {
                float p0 = i / 14f, p1 = (i + 1f) / 14f;
                for (int j = 0; j < 24; j++) {
                    float m0 = Tau / 24 * j, m1 = Tau / 24 * (j + 1);
                    // Rings 2 and 8 and every eighth segment are bright ice; the rest are glass
                    // for the first five rings and plate after, shaded by the cosine of the angle.
                    Color col = i is 2 or 8 ? Ink.Shade(Ink.Ice, 1.5f) : j % 8 == 0 ? Ink.Shade(Ink.Ice, 1.5f) : Ink.Shade(i < 5 ? Ink.Glass : Ink.Plate, .55f + .48f * Mathf.Cos(m0));
                    specs.Face(At(p0, m0), At(p0, m1), At(p1, m1), At(p1, m0), col);
                }
            }
        }
        Optics();
        Exposure();
        cuffs = Put(specs, "Armour", Vector3.zero, eye.transform);
    }
    /// <summary>
    /// Resizes only when the target size changes, detaching each camera before releasing its
    /// texture. The mirror texture is half width clamped to 256..704, so 1920 becomes 704, with its
    /// height following the aspect and never below 128.
    /// </summary>
    void MatchScreen()
    {
        if (Screen.width < 2 || Screen.height < 2) return;
        int width = Mathf.Min(1920, Screen.width), height = Mathf.Max(1, Mathf.RoundToInt(width * (float)Screen.height / Screen.width));
        if (screen.width == width && screen.height == height) return;
        eye.targetTexture = null;
        screen.Release();
        screen.width = width;
        screen.height = height;
        screen.Create();
        eye.targetTexture = screen;
        eye.ResetAspect();
        mirror.targetTexture = null;
        silver.Release();
        silver.width = Mathf.Clamp(width / 2, 256, 704); silver.height = Mathf.Max(128, Mathf.RoundToInt(height * silver.width / (float)width)); silver.Create();
        mirror.targetTexture = silver; reflectedDeck = -1;
    }
}
