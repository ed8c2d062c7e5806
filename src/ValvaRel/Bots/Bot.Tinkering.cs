/*
 * Picks a place to take cover from threats, and runs the bot's tinkering with loose objects: find
 * or spawn something to try, run a set of timed tries on it, and score what each try did. FindSpot
 * scores ground spots around the feet by how well they are shielded from every threat and whether
 * the primary threat can be seen from a peek point. Tinkering begins in BeginTinker or
 * TinkerPending, which call FindTinker to commit to an item and walk to it. StartTrials then hands
 * each tick to TinkerStep, whose phases take a TrialBefore snapshot and later a TrialAfter
 * measurement. The pending spawn fields, the trial fields, recentSpawns and the held-for-lesson
 * body are shared across ticks, so these calls must keep this order.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using UnityEngine;
using BoneLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;

namespace ValvaRel.Bots
{
    public partial class Bot
    {
        /// <summary>
        /// Candidates come from two sources: points behind and beside the nearest solid colliders,
        /// and 16 jittered points on a ring. A candidate is kept only if a crouched eye there is
        /// covered from every threat, and the lowest score wins. For example, a 4 m walk with a
        /// working peek, low cover and the threat 7 m off scores 4 + 0 + 0 + (9 − 7) × 1.5 = 7.
        /// </summary>
        private bool FindSpot(Vector3 feet, List<Vector3> threats, out Vector3 best, out bool bestLow, out Vector3 bestPeek, out string bestBehind, out Rigidbody bestThing)
        {
            // With these defaults, a false return leaves best and bestPeek at the feet, bestLow
            // false, and no name or body.
            bestThing = null;
            best = feet;
            bestLow = false;
            bestPeek = feet;
            bestBehind = "";
            // The first threat is the primary one. An empty list throws here, so callers must pass
            // at least one threat.
            Vector3 primary = threats[0];
            Vector3 awayDir = Flat(feet - primary);
            // When the feet are within about 0.1 m of the primary threat on the flat, the away
            // direction can't be taken from it, so it falls back to straight behind the body's
            // yaw.
            awayDir = awayDir.sqrMagnitude > 0.01f ? awayDir.normalized : Quaternion.Euler(0f, bodyYaw + 180f, 0f) * Vector3.forward;
            float reach = Tuning.F("cover.reach", 13f);

            List<Vector3> candidates = new List<Vector3>();
            List<(Collider col, float d)> oks = new List<(Collider, float)>();
            // The sphere is centred one unit above the feet, ~0 takes every layer, and trigger
            // colliders are left out.
            Collider[] nearby = Physics.OverlapSphere(feet + Vector3.up, reach, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < nearby.Length; i++)
            {
                Collider col = nearby[i];
                if (col == null) continue;
                Bounds bb = col.bounds;
                // Cover must be at least 0.6 tall, at least 0.45 across on its wider horizontal
                // axis, and start no more than 1 above the feet.
                if (bb.size.y < 0.6f) continue;
                if (Mathf.Max(bb.size.x, bb.size.z) < 0.45f) continue;
                if (bb.min.y > feet.y + 1f) continue;
                if (!SolidCover(col, out _)) continue;
                // The flat distance from the feet to the collider's nearest point is kept for
                // sorting, so the closest cover is handled first.
                oks.Add((col, Flat(col.ClosestPoint(feet) - feet).magnitude));
            }
            oks.Sort((a, b) => a.d.CompareTo(b.d));
            // Only the 24 nearest colliders give candidates, which bounds the number of later
            // casts.
            for (int i = 0; i < oks.Count && i < 24; i++)
            {
                Collider col = oks[i].col;
                Bounds bb = col.bounds;
                Vector3 away = Flat(bb.center - primary);
                away = away.sqrMagnitude > 0.01f ? away.normalized : awayDir;
                // This is the box's half-size measured along the away direction. For example,
                // extents x 1 and z 0.5 with away (0.6, 0, 0.8) give 0.6 + 0.4 = 1.0.
                float depth = Mathf.Abs(bb.extents.x * away.x) + Mathf.Abs(bb.extents.z * away.z);
                // The cover.room.loose gap is used for a free-moving body and 0.55 for anything
                // fixed.
                float loose = (col.attachedRigidbody != null && !col.attachedRigidbody.isKinematic) ? Tuning.F("cover.room.loose", 0.8f) : 0.55f;
                // For boxes under 4 deep, this point lies just past the far face. With depth 1 and
                // gap 0.55 it is 1.55 from the centre, away from the threat.
                if (depth < 4f) candidates.Add(new Vector3(bb.center.x, feet.y, bb.center.z) + away * (depth + loose));
                // The second point starts at the collider's nearest point to chest height near the
                // bot and steps the gap away from the threat, so it can lie at the cover's near
                // side or edge.
                Vector3 edge = col.ClosestPoint(feet + Vector3.up * 0.8f);
                candidates.Add(new Vector3(edge.x, feet.y, edge.z) + away * loose);
            }
            // Ring points sit every 22.5° with ±8° jitter, at a random distance from 2 to reach,
            // so open ground is scored too.
            for (int j = 0; j < 16; j++)
                candidates.Add(feet + Quaternion.Euler(0f, j * 22.5f + UnityEngine.Random.Range(-8f, 8f), 0f) * Vector3.forward * UnityEngine.Random.Range(2f, reach));

            // closeKeep scales the standing eye drop and the peek offsets. best_score starts at
            // MaxValue, which lets the return tell whether any candidate was taken.
            float closeKeep = (Size), best_score = float.MaxValue;
            float close = Tuning.F("cover.close", 5f);
            foreach (Vector3 a in candidates)
            {
                // StandAt snaps the point onto ground. The walk limit is then checked on the
                // snapped foot, not the raw candidate.
                if (!StandAt(a, feet, out Vector3 foot)) continue;
                float walk = Flat(foot - feet).magnitude;
                if (walk > reach) continue;
                float towardThreat = Flat(primary - foot).magnitude;
                // The minimum distance from the primary threat is close + 1, so 6 with a close of
                // 5.
                if (towardThreat < close + 1f) continue; // too close to the threat to wait there

                Vector3 low = foot + Vector3.up * CrouchedEyes;
                // The standing eye is 0.1 × closeKeep below the standing height, and the peek
                // checks add that amount back.
                Vector3 stand = foot + Vector3.up * (standingHeight - 0.1f * closeKeep);
                bool lowDry = true, standDry = true;
                string behind = "";
                Rigidbody thing = null;
                // Each threat must be blocked from the crouched eye, and the loop stops at the
                // first one that isn't. Standing cover is tracked only while it still holds.
                foreach (Vector3 threat in threats)
                {
                    if (!Covered(low, threat)) { lowDry = false; break; }
                    if (standDry && !Covered(stand, threat)) standDry = false;
                }
                if (!lowDry) continue;
                // What the crouched eye's line to the primary hits is named through SolidCover,
                // and is also kept as the body to report if it moves freely.
                if (Physics.Linecast(low, primary, out RaycastHit hit, ~0, QueryTriggerInteraction.Ignore))
                {
                    SolidCover(hit.collider, out behind);
                    Rigidbody rb = hit.collider.attachedRigidbody;
                    thing = rb != null && !rb.isKinematic ? rb : null;
                }

                // When the standing eye is exposed to any threat, the cover is low: the bot
                // crouches behind it and peeks by standing up.
                bool parks = !standDry;
                Vector3 peek = foot;
                bool peekShows = false;
                if (parks)
                {
                    // low cover: standing up is enough to see over it
                    peekShows = Seen(stand + Vector3.up * 0.1f * closeKeep, primary);
                }
                else
                {
                    // tall cover: step out to one side of it, a little or a bit more, to see past it
                    peekShows = false;
                    // side is horizontal and perpendicular to the line to the threat. Steps of 0.9
                    // and 1.3 to each side, scaled by closeKeep, are tried in that order, and the
                    // first one with a clear view wins.
                    Vector3 side = Vector3.Cross(Vector3.up, Flat(primary - foot).normalized);
                    foreach (float half in new[] { 0.9f, -0.9f, 1.3f, -1.3f })
                    {
                        if (!StandAt(foot + side * half * closeKeep, foot, out Vector3 spot)) continue;
                        if (Seen(spot + Vector3.up * (standingHeight - 0.1f * closeKeep), primary)) { peek = spot; peekShows = true; break; }
                    }
                }
                // The straight route at 0.5 height must be clear of everything but rig parts. A
                // candidate with anything else in the way is dropped, not scored.
                bool blockedPath = Physics.Linecast(feet + Vector3.up * 0.5f, foot + Vector3.up * 0.5f, out RaycastHit walled, ~0, QueryTriggerInteraction.Ignore) && walled.collider.GetComponentInParent<RigManager>() == null;
                if (blockedPath) continue;
                // The score adds the walk length, the cover.noshot.cost when no peek can see the
                // threat, 0.5 for tall cover, and 1.5 for each metre closer than 9 to the primary.
                float score = walk + (peekShows ? 0f : Tuning.F("cover.noshot.cost", 6f)) + (parks ? 0f : 0.5f) + Mathf.Max(0f, 9f - towardThreat) * 1.5f;

                // Every other living bot whose taken cover is within 1.4 m adds 8, which pushes
                // bots toward separate spots.
                foreach (KeyValuePair<Bot, Vector3> taken in coverTaken)
                    if (taken.Key != this && taken.Key.Alive && Flat(taken.Value - foot).magnitude < 1.4f)
                        score += 8f;

                // The comparison is strict, so on a tie the earlier candidate stays.
                // Collider-based points are added before ring points.
                if (score >= best_score) continue;
                best_score = score;
                best = foot;
                bestLow = parks;
                bestPeek = peek;
                // An empty cover name is reported as "something".
                bestBehind = string.IsNullOrEmpty(behind) ? "something" : behind;
                bestThing = thing;
            }
            return best_score < float.MaxValue;
        }

        /// <summary>A spot to stand near a point: level enough ground straight below it, not a body,
        /// not far above or below the starting height, and with room to stand.</summary>
        private static bool StandAt(Vector3 near, Vector3 from, out Vector3 feet)
        {
            // On any false return, feet is left at the unsnapped point.
            feet = near;
            // The ray starts 1.5 above the point and runs 3.5 down, so ground from 1.5 above to 2
            // below the point can be found.
            if (!Physics.Raycast(near + Vector3.up * 1.5f, Vector3.down, out RaycastHit hit, 3.5f, ~0, QueryTriggerInteraction.Ignore)) return false;
            // A normal with y below 0.75 means a slope steeper than about 41°.
            if (hit.normal.y < 0.75f) return false;
            if (hit.collider.GetComponentInParent<RigManager>() != null) return false;
            // The ground must be within 1.2 of the starting height, up or down.
            if (Mathf.Abs(hit.point.y - from.y) > 1.2f) return false;
            feet = hit.point;
            // The capsule has radius 0.24 and centres 0.45 and 1.5 above the ground, so anything
            // from about 0.21 to 1.74 up blocks standing.
            return !Physics.CheckCapsule(feet + Vector3.up * 0.45f, feet + Vector3.up * 1.5f, 0.24f, ~0, QueryTriggerInteraction.Ignore);
        }

        /// <summary>Whether a ray reaches the point unblocked.</summary>
        private static bool Seen(Vector3 eye, Vector3 point)
        {
            // The point counts as seen when nothing is hit, when the first hit belongs to a rig,
            // or when the hit is within 0.6 of the point, so the target's own surface doesn't
            // block.
            return !Physics.Linecast(eye, point, out RaycastHit hit, ~0, QueryTriggerInteraction.Ignore) || hit.collider.GetComponentInParent<RigManager>() != null || (hit.point - point).magnitude < 0.6f;
        }
        // what just spawned, with when, so a thing that is coming to meet a bot can be told apart
        // from one around it that was always there
        public static void NoteSpawn(Poolee poolee)
        {
            // Spawns are ignored while Time.time is below Clone.SuppressUntil. BeginTinker calls
            // Clone.Suppress just before it spawns its own crate.
            if (poolee == null || Time.time < Clone.SuppressUntil) return;
            // Entries are appended in time order, so pruning from the front drops everything older
            // than 6 s. Pruning only runs when a new spawn arrives.
            recentSpawns.Add((poolee.transform.position, Time.time));
            while (recentSpawns.Count > 0 && Time.time - recentSpawns[0].Item2 > 6f) recentSpawns.RemoveAt(0);
        }

        // ----- holding things and trying them ----------------------------------------

        private void PutPresses(BaseController c)
        {
            // Each button's down and up flags come from comparing the new state with the
            // controller's previous held state. Down is true only on the frame a press starts, and
            // up only on the frame it ends.
            bool was = c._aButton;
            c._aButton = pressA;
            c._aButtonDown = pressA && !was;
            c._aButtonUp = !pressA && was;
            was = c._bButton;
            c._bButton = pressB;
            c._bButtonDown = pressB && !was;
            c._bButtonUp = !pressB && was;
            was = c._thumbstick;
            c._thumbstick = pressClick;
            c._thumbstickDown = pressClick && !was;
            c._thumbstickUp = !pressClick && was;
            // The menu has no held field on the controller, so menuWas carries its previous state
            // across ticks.
            c._menuTap = pressMenu && !menuWas;
            menuWas = pressMenu;
        }

        /// <summary>Something a bot may try: a spawned crate that is not a body, a spawner, a gun, a magazine
        /// or an NPC. Whether it does anything is not checked by asking, it is found out by trying it.</summary>
        private static bool Tryable(Rigidbody rb, out string code, out string name)
        {
            // Both outs are empty on every false return before the crate is read.
            code = name = "";
            Poolee pp = rb.GetComponentInParent<Poolee>();
            // Only objects that belong to a pooled spawnable crate can be tried.
            if (pp == null || pp.SpawnableCrate == null) return false;
            code = pp.SpawnableCrate.Barcode.ID;
            name = Lessons.NameOf(pp);
            string root = pp.gameObject.name.ToUpperInvariant();
            // Bodies, as judged by Clone.IsBody, are rejected, and so are roots whose upper-cased
            // name contains SPAWN or NIMBUS.
            if (Clone.IsBody(code, pp.gameObject.name) || root.Contains("SPAWN") || root.Contains("NIMBUS")) return false;
            // Anything with a Gun, Magazine or AIBrain anywhere under the pooled object is
            // rejected too.
            if (pp.GetComponentInChildren<Gun>() != null || pp.GetComponentInChildren<Magazine>() != null || pp.GetComponentInChildren<Il2CppSLZ.Marrow.AI.AIBrain>() != null) return false;
            return true;
        }

        /// <summary>
        /// An existing item is looked for first. Only when BotManager.OwnSpawns is set does the bot
        /// spawn a crate itself, which TinkerPending then follows up on.
        /// </summary>
        private bool BeginTinker(Vector3 feet)
        {
            // A wanted code is used once and cleared, and any earlier pending spawn is forgotten.
            string code = string.IsNullOrEmpty(tinkerWant) ? null : tinkerWant;
            tinkerWant = null;
            pendingCode = null;
            // The search radius is point.thing.far for a wanted code. Otherwise it is SeekRadius
            // when the bot may spawn, or tinker.seek when it may not.
            if (FindTinker(feet, code, code != null ? Tuning.F("point.thing.far", 40f) : BotManager.OwnSpawns ? SeekRadius : Tuning.F("tinker.seek", 25f))) return true;
            if (!BotManager.OwnSpawns) return false;
            Lessons.TellSeen();
            // With no wanted code, a code is drawn at random from those seen, skipping dull,
            // never-again and unspawnable ones. Each code's weight is 1.2 − Known, plus 0.6 if its
            // Best is at least 0.35. For example, Known 0.5 and Best 0.4 give 1.3, while Known 1
            // and Best 0.1 give 0.2.
            if (code == null)
            {
                List<string> opts = new List<string>();
                List<float> give = new List<float>();
                float total = 0f;
                foreach (string mine in SelfTaught.Data.seen.Keys)
                {
                    if (SelfTaught.Dull(mine) || SelfTaught.IsNever(mine) || !Spawnable(mine)) continue;
                    float w = 1.2f - SelfTaught.Known(mine) + (SelfTaught.Best(mine, out _, out _) >= 0.35f ? 0.6f : 0f);
                    opts.Add(mine); give.Add(w); total += w;
                }
                if (opts.Count == 0) return false;
                // This is a roulette draw: subtract weights until the pick runs out. The last
                // option is preset in case rounding leaves the pick above zero.
                float pick = UnityEngine.Random.value * total;
                code = opts[opts.Count - 1];
                for (int i = 0; i < opts.Count; i++) { pick -= give[i]; if (pick <= 0f) { code = opts[i]; break; } }
            }
            try
            {
                AssetWarehouse wh = AssetWarehouse.Instance;
                Transform hd = Head;
                // The barcode must exist in the warehouse, and the head is needed for the spawn
                // point.
                if (wh == null || hd == null || !wh.HasCrate(new Barcode(code))) return false;
                // The crate appears 1 ahead of the head along the body yaw and 0.5 below it.
                Vector3 at = hd.position + Quaternion.Euler(0f, bodyYaw, 0f) * new Vector3(0f, -0.5f, 1f);
                Clone.Suppress();
                HelperMethods.SpawnCrate(code, at, Quaternion.identity, Vector3.one, false, null, null);
                // These fields let TinkerPending look for the crate near pendingAt for up to 4 s.
                pendingCode = code;
                pendingAt = at;
                pendingUntil = Time.time + 4f;
                Lab.Event("curious: spawned a " + code + " to try");
                return true;
            }
            catch (Exception e) { Lab.Event("curious: could not spawn " + code + ": " + e.Message); return false; }
        }

        /// <summary>
        /// True only for crates the warehouse can return that are not Redacted and whose code
        /// doesn't contain FusionContent in any case. Any exception counts as false.
        /// </summary>
        private static bool Spawnable(string code)
        {
            try
            {
                AssetWarehouse wh = AssetWarehouse.Instance;
                if (wh == null || !wh.TryGetCrate(new Barcode(code), out Crate crate) || crate == null) return false;
                return !crate.Redacted && code.IndexOf("FusionContent", StringComparison.OrdinalIgnoreCase) < 0;
            }
            catch (Exception) { return false; }
        }

        // a crate it spawned for itself: go and try it once it is found, and clear it away if it
        // never turns up as something to try
        private bool TinkerPending()
        {
            // Returns false when nothing is pending or the wait ran out, and true when the crate
            // was found or is still being waited for.
            if (pendingCode == null) return false;
            // The search is centred 0.5 below the spawn point, has a 3.5 radius, and accepts only
            // the pending code.
            if (FindTinker(pendingAt - Vector3.up * 0.5f, pendingCode, 3.5f))
            {
                // The found item's pooled object, or null, is handed to Lessons.Litter.
                Lessons.Litter(item != null ? item.GetComponentInParent<Poolee>() : null);
                pendingCode = null;
                return true;
            }
            if (Time.time > pendingUntil)
            {
                Lab.Event("curious: the " + pendingCode + " it spawned is not something it can pick up and try: cleared away, and not spawned again");
                // Marking the code as never makes BeginTinker skip it when drawing codes later.
                SelfTaught.Never(pendingCode);
                try
                {
                    // The pointer set despawns each pooled object once, even when it has many
                    // colliders. Trigger colliders are included in this sweep, and only objects
                    // with the pending barcode are despawned.
                    HashSet<IntPtr> gone = new HashSet<IntPtr>();
                    Collider[] near = Physics.OverlapSphere(pendingAt, 2.5f, ~0, QueryTriggerInteraction.Collide);
                    for (int i = 0; i < near.Length; i++)
                    {
                        Poolee pp = near[i] != null ? near[i].GetComponentInParent<Poolee>() : null;
                        if (pp != null && gone.Add(pp.Pointer) && pp.SpawnableCrate != null && pp.SpawnableCrate.Barcode.ID == pendingCode) pp.Despawn();
                    }
                }
                catch (Exception) { }
                // pendingCode is cleared even when the cleanup throws.
                pendingCode = null;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Keeps the candidate with the lowest score, then commits the bot to it: item, grip,
        /// tinkering state, a GoTo play and a nav goal at its centre of mass.
        /// </summary>
        private bool FindTinker(Vector3 feet, string wanted, float within)
        {
            Rigidbody best = null;
            Grip grip = null;
            string code = "";
            string name = "";
            float keep = float.MaxValue;
            HashSet<IntPtr> seen = new HashSet<IntPtr>();
            Collider[] near = Physics.OverlapSphere(feet + Vector3.up * 0.5f, within, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < near.Length; i++)
            {
                Collider cc = near[i];
                Rigidbody rb = cc != null ? cc.attachedRigidbody : null;
                // One body can have many colliders, so each body is handled once, keyed by its
                // native pointer.
                if (rb == null || rb.isKinematic || !seen.Add(rb.Pointer)) continue;
                // Mass must lie between 0.05 and MaxMass.
                if (rb.mass < 0.05f || rb.mass > MaxMass) continue;
                if (rb.GetComponentInParent<RigManager>() != null) continue;
                if (!Tryable(rb, out string kind, out string nameOf)) continue;
                // With a wanted code only that kind qualifies. Otherwise any kind that isn't dull
                // does.
                if (wanted != null ? kind != wanted : SelfTaught.Dull(kind)) continue;
                if (NotForBots(rb)) continue;

                Grip g = GripOf(rb);
                if (g == null) continue;
                // The centre of mass must be from 0.5 below the feet to 1.8 above them.
                float drop = rb.worldCenterOfMass.y - feet.y;
                if (drop < -.5f || drop > 1.8f) continue;
                // The nearest thing, preferring kinds it knows less about.
                float k = (rb.worldCenterOfMass - feet).magnitude + SelfTaught.Known(kind) * 8f + UnityEngine.Random.value * 2f;
                // For example, an item 3 m off and half known scores 3 + 4 plus up to 2. An
                // unknown one 6 m off scores 6 to 8, so it can win.
                if (k >= keep) continue;
                {
                    keep = k;
                    best = rb;
                    grip = g;
                    code = kind;
                    name = nameOf;
                }
            }
            if (best == null) return false;
            item = best;
            this.grip = grip;
            // Any gun reference is cleared, because the item now in play is the thing to try.
            gun = null;
            tinkering = true;
            tinkerCode = code;
            tinkerName = name;
            play = Play.GoTo;
            playAt = Time.time;
            nav.SetGoal(item.worldCenterOfMass);
            Lab.Event("curious: going to try the " + name + " (known " + (SelfTaught.Known(code) * 100f).ToString("0") + "%)");
            return true;
        }

        /// <summary>Begin a set of tries with the thing in hand.</summary>
        private void StartTrials()
        {
            // The session count goes up once per set of tries, not once per try. trialsWanted is
            // rounded from curious.tries.
            SelfTaught.Of(tinkerCode, tinkerName).sessions++;
            trialN = 0;
            trialsWanted = Mathf.RoundToInt(Tuning.F("curious.tries", 5f));
            lastTrialAction = "";
            // NextTrial runs before the play switches, so trialAction is already set on the first
            // TinkerStep.
            NextTrial();
            Next(Play.Tinker);
        }

        /// <summary>Pick the next way to try the thing, given the last one.</summary>
        private void NextTrial()
        {
            // The previous action is passed to SelfTaught.Choose. Resetting the phase and clock
            // restarts TinkerStep at its pause.
            trialAction = SelfTaught.Choose(tinkerCode, tinkerName, lastTrialAction);
            lastTrialAction = trialAction;
            trialPhase = 0;
            trialAt = Time.time;
        }

        /// <summary>Before trying something: note the loose bodies at rest nearby, the thing's parts and
        /// sound, where the head is and how many portals there are.</summary>
        private void TrialBefore()
        {
            Transform head = Head;
            // At most 40 resting free bodies within 12 of the head are kept, leaving out the
            // item's own hierarchy and any rig. TrialAfter compares against this snapshot.
            trialBodies.Clear();
            HashSet<IntPtr> gone = new HashSet<IntPtr>();
            Transform own = item != null ? item.transform.root : null;
            Collider[] near = Physics.OverlapSphere(head.position, 12f, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < near.Length; i++)
            {
                Rigidbody rb = near[i] != null ? near[i].attachedRigidbody : null;
                if (rb == null || rb.isKinematic || !gone.Add(rb.Pointer)) continue;
                if (rb.transform.root == own || rb.GetComponentInParent<RigManager>() != null) continue;
                if (rb.velocity.magnitude > 0.3f) continue; // already moving, so not something it did
                trialBodies.Add((rb, rb.worldCenterOfMass));
                if (trialBodies.Count >= 40) break;
            }
            trialParts = Parts(out trialSound);
            trialHead = head.position;
            trialPortals = PortalWays.All.Count;
            trialBegan = Time.time;
        }

        /// <summary>How many pieces it is made of, and whether one of its sounds is going.</summary>
        private int Parts(out bool sound)
        {
            sound = false;
            if (item == null) return 0;
            Transform top = item.transform.root;
            AudioSource[] src = top.GetComponentsInChildren<AudioSource>();
            // Any one AudioSource that is playing sets the flag.
            for (int i = 0; i < src.Length; i++) sound |= src[i] != null && src[i].isPlaying;
            // This counts the root and every active child transform, so pieces being enabled,
            // disabled, added or detached change it.
            return top.GetComponentsInChildren<Transform>(false).Length;
        }

        /// <summary>Measure what the try did, and strip out spawns and bodies that were already there
        /// before it began, which are never because of the thing.</summary>
        private float TrialAfter(out string what)
        {
            List<string> got = new List<string>();
            float took = 0f;

            Transform head = Head;
            int fresh = 0, beforeTried = 0;
            // Spawns are measured around the item's centre of mass, or around the head if the item
            // is gone.
            Vector3 tried = item != null ? item.worldCenterOfMass : head.position;
            // Spawns near the item are counted in two groups: fresh ones at or after trialBegan,
            // and those in the 2 s just before it.
            foreach ((Vector3 where, float cameAt) in recentSpawns)
            {
                if ((where - tried).magnitude > Tuning.F("curious.near", 3f)) continue;
                if (cameAt >= trialBegan) fresh++;
                if (cameAt < trialBegan && cameAt > trialBegan - 2f) beforeTried++;
            }
            // Spawns earn credit only when none came just before the try, so spawning that was
            // already going on isn't credited.
            if (fresh > 0 && beforeTried == 0) { took += 0.6f; got.Add("makes things appear"); }

            int moved = 0;
            foreach ((Rigidbody rb, Vector3 from) in trialBodies)
                if (rb != null && (rb.worldCenterOfMass - from).magnitude > 0.4f) moved++;
            // Each body moved more than 0.4 adds 0.25, up to 3 bodies, for at most 0.75.
            if (moved > 0) { took += 0.25f * Mathf.Min(moved, 3); got.Add("moves things about"); }

            int parts = Parts(out bool sound);
            // A change in part count, or a sound that started, adds 0.4 once, and the note names
            // the part change first.
            if (parts != trialParts || (sound && !trialSound)) { took += 0.4f; got.Add(parts != trialParts ? "it changes" : "it makes a sound"); }
            if (PortalWays.All.Count != trialPortals) { took += 0.8f; got.Add("opens a portal"); }
            if ((head.position - trialHead).magnitude > 1.5f) { took += 0.6f; got.Add("carries it off"); }

            what = string.Join(", ", got);
            // The sum is clamped. A spawn (0.6) plus two moved bodies (0.5) gives 1.1, reported as
            // 1.
            return Mathf.Clamp01(took);
        }

        /// <summary>One step of a try: a pause first, then the press or motion, then watching what came of it.</summary>
        private bool TinkerStep(Transform you, Transform head, float dt)
        {
            // Walking and trigger are zeroed every tick, so only phase 1 sets the trigger.
            walk = Vector2.zero;
            trigger = 0f;
            if (!Holding() || head == null) return EndPlay();
            float ran = Time.time - trialAt;
            // The verb is the text before the first '/'. An action ending in "/down" uses the
            // pitched-down pose: wrist 42° and view 32°.
            string verb = trialAction.Split('/')[0];
            bool mine = trialAction.EndsWith("/down", StringComparison.Ordinal);
            float keep = standingHeight;
            // fit scales hand offsets to the standing height against 1.7. At 1.7 the resting hand
            // sits at (0.2, 1.32, 0.42).
            float fit = keep / 1.7f;
            Vector3 aside = new Vector3(0.2f * fit, keep - 0.38f * fit, 0.42f * fit);
            Quaternion relaxed = Quaternion.Euler(mine ? 42f : 0f, 0f, 0f);
            handOverride = true;
            playHeight = keep;
            playPitch = mine ? 32f : 10f;
            handAt = aside;
            handTurn = relaxed;

            switch (trialPhase)
            {
                case 0:
                {
                    // a short pause before each try; before the first, turn the thing over in view
                    float wait = trialN == 0 ? 1.1f : 0.45f;
                    // The first pause lasts 1.1 s and later ones 0.45 s. On the first try the item
                    // is turned over for the opening 0.8 s.
                    if (trialN == 0 && ran < wait - 0.3f)
                    {
                        handAt = new Vector3(0.16f * fit, keep - 0.36f * fit, 0.34f * fit);
                        handTurn = Quaternion.Euler(20f + Mathf.Sin(ran * 5f) * 25f, -20f, Mathf.Sin(ran * 4f) * 45f);
                        playPitch = 34f;
                    }
                    // TrialBefore takes its snapshot at the end of the pause, just before the
                    // action starts.
                    if (ran >= wait)
                    {
                        TrialBefore();
                        trialPhase = 1;
                        trialAt = Time.time;
                    }
                    return true;
                }
                case 1:
                {
                    // do it: trigger, A, B, click, menu, or move it about
                    float for_ = verb == "hold trigger" ? 1.1f : verb == "shake" ? 0.9f : verb == "swing" ? 0.55f : 0.25f;
                    // The action runs for 1.1 s for hold trigger, 0.9 for shake, 0.55 for swing,
                    // and 0.25 for any other verb.
                    switch (verb)
                    {
                        case "trigger":
                        case "hold trigger": trigger = 1f; break;
                        case "A": pressA = true; break;
                        case "B": pressB = true; break;
                        case "menu": pressMenu = true; break;
                        case "click": pressClick = true; break;
                        case "shake":
                        {
                            // Shake moves the hand about 7 cm, scaled by fit, at two different
                            // rates on x and y.
                            handAt = aside + new Vector3(Mathf.Sin(ran * 38f) * 0.07f, Mathf.Cos(ran * 33f) * 0.07f, 0f) * fit;
                            break;
                        }
                        case "swing":
                        {
                            // Swing moves the hand from up and behind to low and forward over its
                            // duration, pitching from −50° to 60°.
                            float t = Mathf.Clamp01(ran / for_);
                            handAt = Vector3.Lerp(new Vector3(0.3f * fit, keep - 0.1f * fit, -0.15f * fit), new Vector3(0.1f * fit, keep - 0.7f * fit, 0.55f * fit), t);
                            handTurn = Quaternion.Euler(Mathf.Lerp(-50f, 60f, t), 0f, 0f);
                            break;
                        }
                    }
                    if (ran >= for_) { trialPhase = 2; trialAt = Time.time; }
                    return true;
                }
                default:
                {
                    // let it settle, then see what came of that try
                    if (ran < Tuning.F("curious.watch", 1.3f)) return true;
                    // Only after the watch time are the effects measured. A result above 0.05 is
                    // logged with what was found, and anything lower is logged as nothing.
                    float took = TrialAfter(out string found);
                    bool surprised = SelfTaught.Tried(tinkerCode, tinkerName, trialAction, took, found, head.position);
                    Lab.Event("curious: " + tinkerName + ", " + trialAction + ": " + (took > 0.05f ? found + " (" + took.ToString("0.00") + ")" : "nothing"));
                    newsSeen = Mathf.Max(newsSeen, SelfTaught.NewsTime);
                    if (surprised) Spawnables.Notify("A bot worked out the " + tinkerName + " by itself: " + Said(trialAction) + " " + found);

                    trialN++;
                    // After the last try, a lesson for the item is played if TheirWayWith starts
                    // one. Otherwise the item is set down.
                    if (trialN >= trialsWanted)
                    {
                        // after the last try: use it the way it was shown if there is a lesson for it,
                        // else set it down
                        if (TheirWayWith()) return true;
                        then = Then.Drop;
                        Next(Play.Drop);
                    }
                    else NextTrial();
                    return true;
                }
            }
        }

        /// <summary>If there is a lesson for the thing in hand, play that lesson with this very thing, held
        /// still for a moment at the start.</summary>
        private bool TheirWayWith()
        {
            try
            {
                // Returns false when there is no lesson, nothing pooled is in the right hand, or
                // the bot is an enemy.
                Lessons.Lesson lesson = Lessons.With(tinkerCode);
                Hand hand = RightHand;
                GameObject shown = hand != null ? hand.m_CurrentAttachedGO : null;
                Poolee thing = shown != null ? shown.GetComponentInParent<Poolee>() : null;
                if (lesson == null || thing == null || enemy) return false;
                Rigidbody rb = thing.GetComponentInChildren<Rigidbody>();
                string TheThing = tinkerName;

                // Events are mapped and the body frozen only after UseLesson succeeds.
                if (!UseLesson(lesson, false)) return false;

                // Every lesson event with this barcode is keyed as barcode#number, with a negative
                // number keyed as 0, and mapped to the held object.
                foreach (Clone.Event e in lesson.take.events)
                    if (e.barcode == tinkerCode) lessonThings[e.barcode + "#" + Mathf.Max(0, Clone.ThingNumber(e))] = thing;
                if (rb != null)
                {
                    // held still while the lesson begins
                    heldForLesson = rb;
                    // The original kinematic flag is kept so TheirWayStep can restore it when it
                    // lets go.
                    heldForLessonWasKinematic = rb.isKinematic;
                    heldForLessonUntil = Time.time + Tuning.F("curious.theirway.hold", 4f);
                    rb.velocity = Vector3.zero;
                    rb.angularVelocity = Vector3.zero;
                    rb.isKinematic = true;
                }
                // An empty frame list throws here, and the catch logs it and returns false.
                Clone.Frame last = lesson.take.frames[lesson.take.frames.Count - 1];
                Lab.Event("curious: " + TheThing + ", now as you did with it (" + last.t.ToString("0") + " s)");
                return true;
            }
            catch (Exception e)
            {
                Lab.Event("curious: could not do it your way: " + e.Message);
                return false;
            }
        }

        /// <summary>Each tick: let go of a thing held still for a lesson once someone holds it, its time is
        /// up or the lesson is over; and after pointing, go back to what it was doing.</summary>
        private void TheirWayStep()
        {
            // The try covers only the release of the held body. The switch back to the earlier
            // mode after pointing runs after it.
            try
            {
                if (heldForLesson != null)
                {
                    Poolee pp = heldForLesson.GetComponentInParent<Poolee>();
                    // The body is let go when anyone holds it, when curious.theirway.hold runs
                    // out, or when the lesson ends. Its earlier kinematic flag is put back, and on
                    // any exception the reference is simply dropped.
                    if ((pp != null && HeldByAnyone(pp.transform, null)) || Time.time > heldForLessonUntil || !InLesson)
                    {
                        heldForLesson.isKinematic = heldForLessonWasKinematic;
                        heldForLesson = null;
                    }
                }
            }
            catch (Exception) { heldForLesson = null; }

            // once the pointing is over, go back to the mode it was in before
            if (pointBackAt > 0f && Time.time > pointBackAt && !Playing && !InLesson && act != Act.Tinker && mode == Mode.Wander) { pointBackAt = -1f; SetMode(pointBackTo); }
        }
    }
}
