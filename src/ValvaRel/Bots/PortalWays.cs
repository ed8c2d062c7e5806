using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppSLZ.Marrow;
using MelonLoader;
using System.Runtime.CompilerServices;
using UnityEngine;
using Portals.MonoBehaviours;

namespace ValvaRel.Bots
{
    // The portals in the scene that are wide open now (Portals mod), each a way
    // between two open mouths. Read lazily, once a second.
    public static class PortalWays
    {
        /// <summary>
        /// Mouth positions and the ways they face, one end taken as entry and the other as exit; id
        /// is the entry portal's native pointer.
        /// </summary>
        public struct Way
        {
            public Vector3 inAt, inOpen;
            public Vector3 outAt, outOpen;
            public nint id;
            public Component portal;
            public Component other;
        }

        /// <summary>
        /// Set once the Portals types cannot be loaded, after which the list stays empty for the
        /// rest of the session.
        /// </summary>
        static bool missing;
        static readonly System.Collections.Generic.List<Way> ways = new System.Collections.Generic.List<Way>();
        /// <summary>
        /// Starts far enough in the past that the first read of All always looks.
        /// </summary>
        static float lookedAt = -10f;

        // A portal the PLAYER went through - where, and when (Update fills it in).
        public static Way PlayerTook;
        public static float PlayerTookAt = -100f;
        static Vector3 playerWas;
        static bool playerHas;

        public static System.Collections.Generic.List<Way> All
        {
            get
            {
                // At most one scene search a second; between searches callers get the same list
                // object, so it can change under a caller holding it across a second.
                if (!missing && Time.time - lookedAt > 1f)
                {
                    lookedAt = Time.time;
                    ways.Clear();
                    // Only load failures switch the search off for good; any other failure is
                    // logged and retried a second later.
                    try { Look(); }
                    catch (System.TypeLoadException) { missing = true; }
                    catch (System.IO.FileNotFoundException) { missing = true; }
                    catch (System.MissingMethodException) { missing = true; }
                    catch (System.Exception e) { Lab.Event("portals: could not be looked for: " + e.Message); }
                }
                return ways;
            }
        }

        /// <summary>
        /// Kept out of line so a missing Portals assembly fails at this call, where All can catch
        /// it, and not when All itself is compiled.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void Look() // Portals referenced here only
        {
            foreach (var p in GameObject.FindObjectsOfType<Portal>())
            {
                // A portal pair yields one Way per end, since each end is found in turn as p.
                if (p == null || !p.gameObject.activeInHierarchy) continue;
                var o = p.OtherPortal;
                if (o == null || !o.gameObject.activeInHierarchy) continue;
                ways.Add(new Way
                {
                    inAt = p.transform.position, inOpen = Open(p.transform),
                    outAt = o.transform.position, outOpen = Open(o.transform),
                    id = p.Pointer, portal = p, other = o,
                });
            }
        }

        // Where a portal's mouth faces out of it; through it, players come out heading this way.
        static Vector3 Open(Transform portal) => portal.forward;

        // Something solid within half a metre of a point, in a given direction.
        static bool Blocked(Vector3 at, Vector3 dir)
        {
            var hits = Physics.RaycastAll(at + dir * 0.02f, dir, 0.5f, ~0, QueryTriggerInteraction.Ignore);
            foreach (var hit in hits)
                if (hit.collider != null && hit.collider.attachedRigidbody == null)
                    return true; // a wall or the floor - people and limbs have bodies
            return false;
        }

        // Every frame, from Driver.Update: see the player move. A jump from near one
        // mouth to near its other - went in and came out.
        public static void Update()
        {
            var head = BoneLib.Player.Head;
            if (head == null) { playerHas = false; return; }
            var at = head.position;
            // A jump of over 2 m in one frame cannot be walking, so it is taken as a teleport; the
            // first frame after a missing head only records a position.
            if (playerHas && (at - playerWas).magnitude > 2f) // only a real step counts
                foreach (var w in All)
                    if ((w.inAt - playerWas).magnitude < 2.5f && (w.outAt - at).magnitude < 3.5f)
                    {
                        PlayerTook = w;
                        PlayerTookAt = Time.time;
                        Lab.Event("portals: you went through one");
                        break;
                    }
            playerWas = at; playerHas = true;
        }

        // Is there a portal, an easy walk away, that gets there much sooner than
        // walking? Answers "if it is quicker to get there directly, do that".
        public static bool Shorter(Vector3 from, Vector3 to, out Way best)
        {
            best = default;
            float worth = Tuning.F("portal.worth", 0.7f); // only for a real saving, not a wash
            // Walking 50 m with worth 0.7 allows a portal route of under 33 m; trips under about 3
            // m can never be beaten.
            float most = (to - from).magnitude * worth - 2f;
            bool found = false;
            foreach (var w0 in All)
            {
                // Copied so the loop variable can be assigned to the out parameter.
                var w = w0;
                if (w.inOpen.y < -0.5f) continue; // facing down, from a ceiling - nothing to stand before
                if (w.inAt.y - from.y > 2.2f) continue; // you cannot walk up to a portal high overhead

                float way = (w.inAt - from).magnitude + (to - w.outAt).magnitude;
                // Each better route lowers the bar, so best ends as the shortest one under it.
                if (way < most) { most = way; best = w; found = true; }
            }
            return found;
        }
    }

    // A race: you start one in passing, every bot of yours goes to a kart and lines
    // up, and after a count you all go for the finish.
    public static class Race
    {
        enum Stage { Off, LineUp, Count, Racing }
        static Stage stage = Stage.Off;
        static Vector3 finish;
        static float stageAt, goAt, endAt;
        static readonly System.Collections.Generic.List<Bot> racers = new System.Collections.Generic.List<Bot>();
        static readonly System.Collections.Generic.List<string> placed = new System.Collections.Generic.List<string>();
        static readonly System.Collections.Generic.List<(Vector3 at, float when)> toTurn = new(); // karts waiting to be turned
        static GameObject post;
        static bool youIn;
        static int countSaid, launched;

        public static bool On => stage != Stage.Off;

        // Turn the karts at their places to face the finish, once each has had a
        // moment to settle after spawning; given up on after a few seconds.
        static void TurnKarts()
        {
            // Backwards, so removing an entry does not skip the next.
            for (int i = toTurn.Count - 1; i >= 0; i--)
            {
                var (at, when) = toTurn[i];
                if (Time.time - when < 0.6f) continue; // let the body settle first
                try
                {
                    // The kart kind is looked up each time, so it follows whatever was last
                    // learned.
                    var drive = Driving.Of(Lessons.Drive()); // the kind the bots' seats are of
                    Seat seat = null;
                    Transform kart = null;
                    foreach (var c in Physics.OverlapSphere(at, 2f, ~0, QueryTriggerInteraction.Ignore))
                    {
                        var pee = c != null ? c.GetComponentInParent<Il2CppSLZ.Marrow.Pool.Poolee>() : null;
                        if (pee == null || pee.SpawnableCrate == null || drive == null
                            || pee.SpawnableCrate.Barcode.ID != drive.barcode) continue;
                        seat = pee.GetComponentInChildren<Seat>(true); kart = pee.transform;
                        if (seat != null) break;
                    }
                    if (seat == null || kart == null)
                    {
                        // An entry with no kart found is kept for 3 s after spawning, then
                        // dropped.
                        if (Time.time - when > 3f) { Lab.Event("race: no kart found at its place to turn"); toTurn.RemoveAt(i); }
                        continue; // keep waiting a few seconds
                    }
                    // The way the kart faces by its seat, with the learned sense of forward.
                    var heading = Flat(seat.transform.forward).normalized * (drive != null ? drive.forward : 1f);
                    var toGo = Flat(finish - kart.position).normalized;
                    float turn = Vector3.SignedAngle(heading, toGo, Vector3.up);
                    // Turned about the seat so the kart stays on its spot.
                    kart.RotateAround(seat.transform.position, Vector3.up, turn);
                    Lab.Event("race: kart turned " + turn.ToString("0") + " deg to face the finish");
                }
                catch (System.Exception e) { Lab.Event("race: kart not turned: " + e.Message); }
                // Reached after a turn or a failure, so each entry is tried to the end only once.
                toTurn.RemoveAt(i);
            }
        }

        // Clear empty karts of the learned kind off the grid, so old ones do not crowd it.
        static void ClearGrid(Vector3 around, float within)
        {
            try
            {
                var drive = Driving.Of(Lessons.Drive());
                if (drive == null || string.IsNullOrEmpty(drive.barcode)) return;
                int gone = 0;
                // A kart with several seats is met once per seat; the pointer set handles it only
                // once.
                var done = new System.Collections.Generic.HashSet<nint>();
                foreach (var seat in Object.FindObjectsOfType<Seat>())
                {
                    var pee = seat != null ? seat.GetComponentInParent<Il2CppSLZ.Marrow.Pool.Poolee>() : null;
                    if (pee == null || !done.Add(pee.Pointer) || !pee.gameObject.activeInHierarchy) continue;
                    if (pee.SpawnableCrate == null || pee.SpawnableCrate.Barcode.ID != drive.barcode) continue;
                    bool occupied = false;
                    foreach (var s in pee.GetComponentsInChildren<Seat>(true))
                        occupied |= s != null && s.rigManager != null;
                    if (occupied) continue; // somebody driving it - never taken off them
                    if (Flat(pee.transform.position - around).magnitude > within) continue;
                    pee.Despawn();
                    gone++;
                }
                if (gone > 0) Lab.Event("race: " + gone + " empty karts cleared off the grid");
            }
            catch (System.Exception e) { Lab.Event("race: grid not cleared: " + e.Message); }
        }

        // Put a kart on the ground there, facing the finish, and queue it to be
        // turned once it has settled.
        static void SpawnKart(Vector3 at)
        {
            try
            {
                var drive = Driving.Of(Lessons.Drive());
                if (drive == null || string.IsNullOrEmpty(drive.barcode)) return;
                var toward = Flat(finish - at).normalized;
                // With the finish straight above or below, the flat direction is zero and
                // LookRotation needs a real one.
                if (toward.sqrMagnitude < 0.01f) toward = Vector3.forward;
                // Straight onto the ground there - or mid-air it falls and settles
                // sideways, a front wheel catching on the floor.
                if (Physics.Raycast(at + Vector3.up * 3f, Vector3.down, out var fl, 8f, ~0, QueryTriggerInteraction.Ignore))
                    at = fl.point;
                // Queued before the spawn so the turn is tried even if the spawned body lands
                // slightly off.
                toTurn.Add((at, Time.time));
                BoneLib.HelperMethods.SpawnCrate(drive.barcode, at + Vector3.up * 0.3f, Quaternion.LookRotation(toward), Vector3.one, false, null, null);
            }
            catch (System.Exception e) { Lab.Event("race: no kart: " + e.Message); }
        }

        public static void Start()
        {
            var head = BoneLib.Player.Head;
            if (head == null) return;
            // Starting again ends the running race first.
            if (On) Stop("a new one");
            if (Lessons.Drive() == null)
            { Spawnables.Notify("No race: show a bot how to drive first (drive a kart while it learns)"); return; }

            // The finish: where you are looking, if that is level ground far enough
            // off; else a set distance straight ahead, dropped onto the ground.
            var facing = Flat(head.forward); var fwd = facing.normalized;
            if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;
            // Fallback finish; the raycast below replaces it with the looked-at point when that is
            // fairly level (normal within about 53 degrees of up) and over 15 m away.
            finish = head.position + fwd * Tuning.F("race.far", 80f);
            if (Physics.Raycast(head.position, head.forward, out var raised, Tuning.F("race.most", 300f), ~0, QueryTriggerInteraction.Ignore)
                && Vector3.Dot(raised.normal, Vector3.up) > 0.6f
                && (raised.point - head.position) is var altout && altout.magnitude > 15f)
                finish = raised.point;
            else if (Physics.Raycast(finish + Vector3.up * 20f, Vector3.down, out var down, 60f, ~0, QueryTriggerInteraction.Ignore))
                finish = down.point;

            racers.Clear(); placed.Clear(); youIn = false;
            foreach (var b in BotManager.All)
                if (!b.enemy && !b.dead && !b.Puppet) racers.Add(b);
            if (racers.Count == 0) { Spawnables.Notify("No race: no bots of yours about"); return; }

            // Side by side across the way to the finish, you with them, on the side
            // with more room - probed each way.
            var ground = Physics.Raycast(head.position, Vector3.down, out var dg, 3f, ~0, QueryTriggerInteraction.Ignore)
                ? dg.point : head.position - Vector3.up * 1.5f;
            var across = Vector3.Cross(Vector3.up, Flat(finish - ground).normalized); // to your right
            // With 3 bots and 3.5 m apart: 2.5 + 3.5 * 4 = 16.5 m of room wanted beside you.
            float span = Tuning.F("race.apart", 3.5f), need = 2.5f + span * (racers.Count + 1);
            var from = ground + Vector3.up * 0.6f;
            float right = Physics.SphereCast(from, 0.5f, across, out var hr, need, ~0, QueryTriggerInteraction.Ignore) ? hr.distance : need;
            float left = Physics.SphereCast(from, 0.5f, -across, out var hl, need, ~0, QueryTriggerInteraction.Ignore) ? hl.distance : need;
            // The grid goes to the side whose probe ran further before hitting anything.
            if (left > right) across = -across;
            Lab.Event("race: grid to the " + (left > right ? "left" : "right") + " (room " + Mathf.Max(left, right).ToString("0.0") + " of " + need.ToString("0.0") + " m)");
            // A grid kept empty: old empty karts cleared out first.
            ClearGrid(ground, 2.5f + span * (racers.Count + 1) + 4f);
            // Your own kart, if you are not sitting in one.
            if (BoneLib.Player.RigManager != null && BoneLib.Player.RigManager.activeSeat == null)
                SpawnKart(ground + across * 2.5f);
            for (int i = 0; i < racers.Count; i++)
            {
                var line = ground + across * (2.5f + span * (i + 1));
                SpawnKart(line);
                // Stands 1.3 m back toward you from its kart, so it does not spawn inside it.
                racers[i].RaceLineUp(line - across * 1.3f); // the bot, beside its kart
            }
            // countSaid -1 so the first count number is always announced.
            stage = Stage.LineUp; stageAt = Time.time; launched = 0; countSaid = -1;
            MakePost();
            Spawnables.Notify("Race! Get in your kart; the bots are going to theirs");
            Lab.Event("race: to " + finish.ToString("0") + ", " + (finish - ground).magnitude.ToString("0") + " m off, " + racers.Count + " bots");
        }

        public static void Stop(string why)
        {
            // Safe to call twice; the second call does nothing.
            if (!On) return;
            stage = Stage.Off;
            foreach (var b in racers) b.RaceLineUpOff();
            if (post != null) Object.Destroy(post);
            post = null;
            Lab.Event("race over (" + why + "): " + (placed.Count > 0 ? string.Join(", ", placed) : "nobody finished"));
        }

        // Each frame: while lining up, wait until the bots are ready (or too long has
        // passed), count down, then launch them one after another, a short gap apart.
        public static void Step()
        {
            if (!On) return;
            float now = Time.time;
            // A bot that has died, or is gone, is racing no more.
            racers.RemoveAll(b => b == null || b.dead);
            if (racers.Count == 0) { Stop("no bots left"); return; }
            // Turn karts that have settled.
            TurnKarts();
            if (stage == Stage.LineUp)
            {
                // Waits for every bot to be by its kart, but no longer than race.lineup seconds.
                if (racers.TrueForAll(b => b.RaceReady) || now - stageAt > Tuning.F("race.lineup", 20f))
                {
                    stage = Stage.Count; stageAt = now; goAt = now + Tuning.F("race.count", 3f);
                    endAt = goAt + Tuning.F("race.longest", 240f);
                    Lab.Event("race: lined up (" + racers.FindAll(b => b.RaceReady).Count + " of " + racers.Count + " by their karts)");
                }
                return;
            }
            if (stage == Stage.Count)
            {
                // Ceiling gives 3, 2, 1 during the count and 0 at GO; negative values are never
                // shown.
                int said = Mathf.CeilToInt(goAt - now); // 3, 2, 1... GO
                if (said != countSaid && said >= 0) { countSaid = said; Spawnables.Notify(said > 0 ? said.ToString() : "GO! Race to the glowing post"); }
                // Falls through into launching on the very frame GO is reached.
                if (now < goAt) return;
                stage = Stage.Racing;
            }

            // Bot k leaves gap * k seconds after GO; several can leave in one frame after a stall.
            while (launched < racers.Count && now >= goAt + launched * Tuning.F("race.gap", 0.4f))
            {
                var b = racers[launched++];
                b.RaceLineUpOff(); // off the waypoint and heading for the finish now
                if (!b.RaceDrive(finish))
                    Lab.Event("race: " + b.Name + " could not set off");
            }

            // Who has got there.
            float near = Tuning.F("race.finish", 8f);
            foreach (var b in racers)
            {
                string name = b.Name;
                // Placed lines begin with the name and a space, which marks a bot as already in.
                if (placed.Exists(p => p.StartsWith(name + " "))) continue;
                var where = b.BodyAt;
                if (where != null && Flat(where.Value - finish).magnitude < near) Place(name);
            }
            var head = BoneLib.Player.Head;
            if (!youIn && head != null && Flat(head.position - finish).magnitude < near)
            { youIn = true; Place("you"); }

            // Finishing needs every bot and you; placed.Count includes you.
            if (placed.Count >= racers.Count + 1 || now > endAt) Stop(now > endAt ? "out of time" : "everyone in");
        }

        static void Place(string who)
        {
            int pos = placed.Count + 1;
            string line = who + " " + Nth(pos) + " (" + (Time.time - goAt).ToString("0.0") + " s)";
            placed.Add(line);
            Spawnables.Notify(line); // on screen, and in the log
            Lab.Event("race: " + line);
        }

        static string Nth(int n) => n == 1 ? "1st" : n == 2 ? "2nd" : n == 3 ? "3rd" : n + "th";
        static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0, v.z);

        // A tall glowing post over the finish. No collider, so nothing runs into it.
        static void MakePost()
        {
            try
            {
                post = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                // Destroyed at the end of the frame, so the post never blocks anything.
                Object.Destroy(post.GetComponent<Collider>());
                post.name = "Race finish";
                post.transform.position = finish + Vector3.up * 6f;
                post.transform.localScale = new Vector3(1.5f, 6f, 1.5f);
                var col = post.GetComponent<Renderer>();
                // The URP unlit shader first, then the built-in one, whichever the game has.
                var look = Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Unlit/Color");
                if (col != null && look != null)
                {
                    col.material = new Material(look);
                    col.material.color = new Color(1f, 0.85f, 0.1f);
                }
            }
            catch (System.Exception e) { Lab.Event("race: no post: " + e.Message); }
        }
    }
}
