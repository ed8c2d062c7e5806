using System;
using System.Collections.Generic;
using System.IO;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using UnityEngine;

namespace ValvaRel.Bots
{
    /// <summary>
    /// Doppel's bots, shared: each player's bots run on that player's own machine, and what
    /// they are and how they move goes out to everybody else with the mod. Three kinds of
    /// packet travel. A roster goes out every two seconds, and whenever the count changes, so
    /// anyone who joins is told. It holds each bot's id, side, avatar and scale, and where it
    /// stands. A pose for each bot goes out 20 times a second. A hit goes out when someone
    /// saw one land on a copy of somebody else's bot.
    ///
    /// What is made on the receiving side is a bot too: a puppet (Bot.BecomePuppet) that
    /// follows the poses and wears what the roster says (Bot.NetWear). A player who has not
    /// been heard from for a while has their puppets taken away.
    ///
    /// Every link to the game's network goes through the delegates below, which the link
    /// sets. Left alone, they make a player who is on their own.
    /// </summary>
    public static class NetBots
    {
        /// <summary>Whether other players are here (set by the link).</summary>
        public static Func<bool> Online = () => false;

        /// <summary>Sends what is handed to it to everybody (else) with the mod.</summary>
        public static Action<byte[], bool> Send = (bytes, sure) => { };

        /// <summary>Whether what arrived from this player may be acted on.</summary>
        public static Func<byte, bool> WithUs = who => true;

        /// <summary>Tells anything here that this gun was fired by a bot.</summary>
        public static Action<Gun> GunShot = gun => { };

        /// <summary>The network number of a shared thing (65535: none).</summary>
        public static Func<MarrowEntity, ushort> Own = thing => 65535;

        /// <summary>The shared thing with this network number, if there is one here.</summary>
        public static Func<ushort, Transform> Shared = number => null;

        /// <summary>This player's number on the link.</summary>
        public static Func<byte> Me = () => 0;

        /// <summary>The other players' rigs, as the link knows them.</summary>
        public static Func<List<RigManager>> Others = () => NoOthers;

        private static readonly List<RigManager> NoOthers = new List<RigManager>();
        private static List<RigManager> others = NoOthers;
        private static float othersAt = -10f;

        /// <summary>The other players' rigs, asked of the link no more than twice a second.</summary>
        public static List<RigManager> OtherPlayers()
        {
            // The links are asked at most every half second, since IsOther runs often and the link
            // may be slow; a failing link counts as nobody here.
            if (Time.time - othersAt > 0.5f)
            {
                othersAt = Time.time;
                try { others = Online() ? Others() : NoOthers; }
                catch (Exception) { others = NoOthers; }
            }
            return others;
        }

        /// <summary>Whether this rig is somebody else's player.</summary>
        public static bool IsOther(RigManager rig)
        {
            if (rig == null) return false;
            foreach (RigManager other in OtherPlayers())
                if (other == rig) return true;
            return false;
        }

        /// <summary>Tells the owner of a bot that its puppet here was hit (it goes to
        /// everyone; only the owner applies it).</summary>
        public static void SendHit(byte owner, byte id, float damage, int part, bool bullet)
        {
            try
            {
                using MemoryStream stream = new MemoryStream(16);
                using BinaryWriter w = new BinaryWriter(stream);
                // Hit packet, seven bytes after the kind: owner, bot id, damage as a float, part
                // clamped to a byte, and whether it was a bullet. ReadHit reads them in this
                // order.
                w.Write((byte)3); w.Write(owner); w.Write(id); w.Write(damage);
                w.Write((byte)Mathf.Clamp(part, 0, 255)); w.Write(bullet);
                Send(stream.ToArray(), true);
                hitsSent++;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// The visible puppet marker; other code may look for this exact text, so it is not to be
        /// changed on one side alone.
        /// </summary>
        public const string PuppetMark = "ValneLioNetPuppet";
        private const byte RosterKind = 1, PoseKind = 2, HitKind = 3;
        private const float PoseEvery = 0.05f, RosterEvery = 2f;
        public const float Behind = 0.12f;
        private const float Gone = 8f;

        private static float poseAt, rosterAt;

        /// <summary>The clock the sharing runs on: real time since the game started.</summary>
        public static float Now => Time.realtimeSinceStartup;

        /// <summary>Gives a bot's rig back if a player's grab has made its body a thing of the
        /// level's, and says how many times it did (set by the link).</summary>
        public static Func<RigManager, int> Hide = rig => 0;
        private static float hideAt;
        private static int hidden;
        private static int hitsSent;
        private static int hitsTaken;

        private static void Say(string what)
        {
            Lab.Event("net: " + what);
            MelonLoader.MelonLogger.Msg("Bot Player net: " + what);
        }

        /// <summary>
        /// One key per bot across players: owner in the high byte, id in the low. Player 3's bot 7
        /// is 3*256+7 = 775, so the owner is key &gt;&gt; 8.
        /// </summary>
        private static int Key(byte owner, byte id) => (owner << 8) | id;

        /// <summary>How many puppets of other players' bots are here.</summary>
        public static int PuppetCount => puppets.Count;

        /// <summary>Called every frame: gives back taken bodies, sends our bots' poses and
        /// roster, and makes or takes away puppets as the others' rosters say.</summary>
        public static void Update(IEnumerable<Bot> all)
        {
            // Taken bodies are looked for every two seconds; after a failure the link is left
            // alone for thirty.
            if (Now >= hideAt)
            {
                hideAt = Now + 2f;
                try
                {
                    // Any body of ours, or of a puppet, that a player's grab gave to the level is given back.
                    foreach (Bot b in all)
                        if (b.Alive)
                        {
                            int n = Hide(b.rig);
                            if (n > 0) { hidden += n; Say("the body of " + (b.Puppet ? "a puppet" : "our bot " + b.Name) + " had been taken as a thing of the level's by a player who took hold of it: given back (" + hidden + " times in all)"); }
                        }
                }
                catch (Exception e)
                {
                    Say("the bots' bodies could not be kept out of Fusion's sharing: " + e.Message);
                    hideAt = Now + 30f;
                }
            }

            // While on our own the count last sent is forgotten, so the roster goes out
            // again as soon as somebody else is here.
            bool online = false;
            try { online = Online(); } catch (Exception) { }
            if (online != wasOnline)
            {
                wasOnline = online;
                Say(online ? "with other players now: bots are shared" : "on our own again");
                // A tally is due fifteen seconds after going online or offline, then every thirty.
                tallyAt = Now + 15f;
            }
            if (!online)
            {
                // On our own: there is nobody to receive the bots, and any stand-in left over
                // (somebody has left) is taken down rather than left behind.
                if (puppets.Count > 0 || wanted.Count > 0) Clear("on our own again");
                // Forgetting the count sent makes here != ownCountSent true on the first frame
                // back online, so the roster goes out at once.
                ownCountSent = -1;
                return;
            }

            int here = 0;
            own_ = 0;
            foreach (Bot b in all)
                if (!b.Puppet && b.Alive)
                {
                    here++;
                    own_ = here;
                    // Ids run 1 to 250 and then wrap back to 1; 0 means none given yet, and bots
                    // without an id are left out of poses and rosters.
                    if (b.netId == 0)
                    {
                        b.netId = nextId;
                        nextId = nextId >= 250 ? (byte)1 : (byte)(nextId + 1);
                    }
                }

            if (Now >= tallyAt)
            {
                tallyAt = Now + 30f;
                Say("in the last while sent " + sent + ", got " + got + " (" + rosters + " lists); " + own_ + " of ours, " + puppets.Count + " puppet(s), " + wanted.Count + " wanted, heard from " + heardFrom.Count + " player(s); hits told " + hitsSent + ", taken " + hitsTaken + "; other players here " + OtherPlayers().Count);
                rosters = got = sent = 0;
            }

            if (Now >= poseAt)
            {
                poseAt = Now + PoseEvery;
                foreach (Bot b in all)
                    if (!b.Puppet && b.Alive && b.netId != 0)
                    {
                        byte[] p = b.NetPose();
                        if (p != null) { Send(p, false); sent++; }
                    }
            }
            // A change in our bot count sends the roster at once, not waiting out the two seconds,
            // so the others add or drop puppets without delay.
            if (Now >= rosterAt || here != ownCountSent)
            {
                rosterAt = Now + RosterEvery;
                ownCountSent = here;
                Send(Roster(all, here), true);
            }

            // Puppets are gathered first and removed after, since a dictionary cannot be changed
            // while it is enumerated.
            List<int> gone = null;
            foreach (KeyValuePair<int, Bot> p in puppets)
            {
                byte owner = (byte)(p.Key >> 8);
                // A player not heard from for longer than Gone (eight seconds) by roster or pose
                // loses their puppets, as does a player never heard from.
                bool quiet = !heardFrom.TryGetValue(owner, out float heard) || Now - heard > Gone;
                if (!p.Value.Alive || quiet) (gone ??= new List<int>()).Add(p.Key);
            }
            if (gone != null)
                foreach (int k in gone)
                {
                    BotManager.NetRemove(puppets[k]);
                    puppets.Remove(k);
                    wanted.Remove(k);
                }

            if (Now >= makeAt)
            {
                // Only one puppet is started every 0.3 seconds; both breaks leave the loop after
                // one try, whether the spawn began or failed.
                makeAt = Now + 0.3f;
                foreach (KeyValuePair<int, Wanted> w in wanted)
                {
                    // A key in making is already loading, so it is not spawned twice while its rig
                    // comes in.
                    if (w.Value.dead || puppets.ContainsKey(w.Key) || making.Contains(w.Key)) continue;
                    if (!heardFrom.TryGetValue(w.Value.owner, out float heard) || Now - heard > Gone) continue;
                    int key = w.Key;
                    making.Add(key);
                    if (!BotManager.NetSpawn(w.Value.enemy, w.Value.avatar, w.Value.scale, w.Value.feet, w.Value.yaw, bot =>
                    {
                        making.Remove(key);
                        if (bot == null) return;
                        // The roster may have dropped this bot while the rig was loading; it is
                        // then taken down instead of becoming a puppet.
                        if (!wanted.ContainsKey(key))
                        {
                            // The roster said he was gone while the rig was still loading.
                            BotManager.NetRemove(bot);
                            return;
                        }
                        bot.BecomePuppet(w.Value.owner, w.Value.id);
                        puppets[key] = bot;
                        Say("a puppet made of player " + w.Value.owner + "'s bot " + w.Value.id + (w.Value.enemy ? " (an enemy)" : "") + ", " + puppets.Count + " in all");
                    }))
                    {
                        // NetSpawn said no, so the key is freed for a later try.
                        making.Remove(key);
                        break;
                    }
                    break; // one rig at a time; the rest wait
                }
            }
        }

        private static void Clear(string why)
        {
            foreach (Bot b in puppets.Values) BotManager.NetRemove(b);
            if (puppets.Count > 0) Say(puppets.Count + " puppet(s) taken away: " + why);
            puppets.Clear();
            wanted.Clear();
            making.Clear();
            // heardFrom is cleared too, so a player is "new" again and announced when their next
            // roster arrives.
            heardFrom.Clear();
        }

        /// <summary>A level has changed: the stand-ins have gone with it (the other player's
        /// bots come back when the new level is up, from what they are heard saying again).</summary>
        public static void Forget() => Clear("the level is over");

        private struct Wanted
        {
            public byte owner, id;
            public bool enemy, dead;
            public string avatar;
            public Vector3 scale, feet;
            public float yaw;
        }

        private static readonly Dictionary<int, Bot> puppets = new Dictionary<int, Bot>();
        private static readonly HashSet<int> making = new HashSet<int>();
        private static readonly Dictionary<int, Wanted> wanted = new Dictionary<int, Wanted>();
        // When each player was last heard from; one quiet for longer than Gone has their puppets taken away.
        private static readonly Dictionary<byte, float> heardFrom = new Dictionary<byte, float>();
        private static float makeAt;
        private static int nextId = 1;
        private static int ownCountSent = -1;
        private static float complainedAt = -100f;
        private static int own_;
        private static int sent, got, rosters;
        private static float tallyAt;
        private static bool wasOnline;

        private static byte[] Roster(IEnumerable<Bot> all, int own)
        {
            using MemoryStream stream = new MemoryStream();
            using (BinaryWriter w = new BinaryWriter(stream))
            {
                w.Write(RosterKind);
                // Roster layout: kind, count, then per bot id, flags (1 enemy, 2 dead), avatar
                // string, scale, feet, yaw. ReadRoster must read in exactly this order.
                w.Write((byte)Mathf.Min(own, 255));
                int count = 0;
                foreach (Bot b in all)
                    if (!b.Puppet && b.Alive && b.netId != 0 && count < 255)
                    {
                        count++;
                        w.Write((byte)b.netId);
                        w.Write((byte)((b.enemy ? 1 : 0) | (b.dead ? 2 : 0)));
                        // A missing avatar is written as an empty string so the string field is
                        // always there.
                        w.Write(BotRig.AvatarOf(b.rig) ?? "");
                        Vector3 s = b.rig.avatar != null ? b.rig.avatar.transform.localScale : Vector3.one;
                        Put(w, s);
                        Put(w, b.NetFeet);
                        w.Write(b.NetYaw);
                    }
                return stream.ToArray();
            }
        }

        /// <summary>What another player with the mod sent: a roster, a pose or a hit.</summary>
        public static void Receive(byte from, byte[] bytes)
        {
            // Anything shorter than a kind byte and one more byte cannot be a packet and is
            // dropped before the link is asked.
            if (bytes == null || bytes.Length < 2) return;
            try
            {
                if (!WithUs(from)) return;
                using BinaryReader r = new BinaryReader(new MemoryStream(bytes));
                byte kind = r.ReadByte();
                got++;
                if (kind == RosterKind) { rosters++; ReadRoster(from, r); }
                else if (kind == PoseKind) ReadPose(from, r);
                else if (kind == HitKind) ReadHit(from, r);
            }
            catch (Exception e)
            {
                // Bad packets are reported at most once every five seconds, so a stream of them
                // does not flood the log.
                if (Now - complainedAt > 5f)
                {
                    complainedAt = Now;
                    Say("could not read what player " + from + " sent (" + bytes.Length + " bytes): " + e.Message);
                }
            }
        }

        private static void ReadRoster(byte from, BinaryReader r)
        {
            // Only a roster announces a player; a pose from an unknown player still marks them
            // heard but makes no puppet.
            if (!heardFrom.ContainsKey(from)) Say("player " + from + " has the mod too");
            heardFrom[from] = Now;
            int n = r.ReadByte();
            HashSet<int> seen = new HashSet<int>();
            for (int i = 0; i < n; i++)
            {
                Wanted w = new Wanted { owner = from, id = r.ReadByte() };
                byte flags = r.ReadByte();
                w.enemy = (flags & 1) != 0;
                w.dead = (flags & 2) != 0;
                w.avatar = r.ReadString();
                w.scale = Vec(r);
                w.feet = Vec(r);
                w.yaw = r.ReadSingle();
                int key = Key(from, w.id);
                seen.Add(key);
                wanted[key] = w;
                // What the bot wears now is put straight onto its puppet, unless that is dead.
                if (puppets.TryGetValue(key, out Bot b) && b.Alive && !b.dead) b.NetWear(w.avatar, w.scale);
            }
            // Anything of this player's that their roster no longer names has gone.
            List<int> gone = null;
            // Keys not named in this roster are gathered and removed after the loop, since wanted
            // cannot change while enumerated.
            foreach (int k in wanted.Keys)
                if (k >> 8 == from && !seen.Contains(k)) (gone ??= new List<int>()).Add(k);
            if (gone == null) return;
            foreach (int k in gone)
            {
                wanted.Remove(k);
                if (puppets.TryGetValue(k, out Bot b)) { BotManager.NetRemove(b); puppets.Remove(k); }
            }
        }

        private static void ReadHit(byte from, BinaryReader r)
        {
            byte target = r.ReadByte(), id = r.ReadByte();
            float damage = r.ReadSingle();
            int part = r.ReadByte();
            bool bullet = r.ReadBoolean();
            // Hits go to everyone; only the owner of the bot acts on one.
            if (target != Me()) return;
            foreach (Bot b in BotManager.All)
                if (!b.Puppet && b.netId == id && b.Alive)
                {
                    hitsTaken++;
                    b.NetHit(damage, part, bullet, from);
                    return;
                }
        }

        private static void ReadPose(byte from, BinaryReader r)
        {
            heardFrom[from] = Now;
            byte id = r.ReadByte();
            // The pose is read only for a live puppet; the rest of the bytes are left unread,
            // which is harmless since each packet has its own reader.
            if (!puppets.TryGetValue(Key(from, id), out Bot b) || !b.Alive) return;
            byte flags = r.ReadByte();
            Clone.Frame f = default;
            f.t = r.ReadSingle();
            f.pelvis = Vec(r);
            // Velocity is kept to a hundredth and offsets to a thousandth in a short: 1.234 m
            // becomes 1234. Clamped at 32000, an offset is kept within 32 m and a velocity within
            // 320 m/s.
            f.pelvisVelocity = Small(r, 100f);
            f.pelvisTurn = Turn(r);
            f.playspace = Turn(r);
            f.head = new Bot.Pose(Small(r, 1000f), Turn(r));
            f.left = new Bot.Pose(Small(r, 1000f), Turn(r));
            f.right = new Bot.Pose(Small(r, 1000f), Turn(r));
            f.leftIn = Fingers(r);
            f.rightIn = Fingers(r);
            // Crouch and feet come back in thousandths, as Pack writes them.
            f.crouch = r.ReadInt16() / 1000f;
            f.feet = r.ReadInt16() / 1000f;
            // Flags: 1 dead, 2 down; then the two held things' network numbers, left then right.
            b.NetFrame(f, (flags & 1) != 0, (flags & 2) != 0, r.ReadUInt16(), r.ReadUInt16());
        }

        public static byte[] Pack(byte id, bool dead, bool down, Clone.Frame f, ushort leftHolds, ushort rightHolds)
        {
            using MemoryStream stream = new MemoryStream(128); // a pose is about a hundred bytes
            using BinaryWriter w = new BinaryWriter(stream);
            // This order is read back field for field by ReadPose; any change has to be made on
            // both sides.
            w.Write(PoseKind);
            w.Write(id);
            w.Write((byte)((dead ? 1 : 0) | (down ? 2 : 0)));
            w.Write(f.t);
            Put(w, f.pelvis);
            PutSmall(w, f.pelvisVelocity, 100f);
            Put(w, f.pelvisTurn);
            Put(w, f.playspace);
            PutSmall(w, f.head.position, 1000f);
            Put(w, f.head.rotation);
            PutSmall(w, f.left.position, 1000f);
            Put(w, f.left.rotation);
            PutSmall(w, f.right.position, 1000f);
            Put(w, f.right.rotation);
            Put(w, f.leftIn);
            Put(w, f.rightIn);
            w.Write((short)Mathf.Clamp(f.crouch * 1000f, -32000, 32000));
            w.Write((short)Mathf.Clamp(f.feet * 1000f, -32000, 32000));
            w.Write(leftHolds);
            w.Write(rightHolds);
            return stream.ToArray();
        }

        private static void Put(BinaryWriter w, Vector3 v) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }
        private static Vector3 Vec(BinaryReader r) => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());

        private static void PutSmall(BinaryWriter w, Vector3 v, float per)
        {
            w.Write((short)Mathf.Clamp(v.x * per, -32000, 32000));
            w.Write((short)Mathf.Clamp(v.y * per, -32000, 32000));
            w.Write((short)Mathf.Clamp(v.z * per, -32000, 32000));
        }

        private static Vector3 Small(BinaryReader r, float per)
            => new Vector3(r.ReadInt16() / per, r.ReadInt16() / per, r.ReadInt16() / per);

        private static void Put(BinaryWriter w, Quaternion q)
        {
            // Quaternion parts lie within -1 to 1 and are kept as shorts of 32000 per unit: 0.5
            // becomes 16000.
            w.Write((short)(Mathf.Clamp(q.x, -1, 1) * 32000)); w.Write((short)(Mathf.Clamp(q.y, -1, 1) * 32000));
            w.Write((short)(Mathf.Clamp(q.z, -1, 1) * 32000)); w.Write((short)(Mathf.Clamp(q.w, -1, 1) * 32000));
        }

        private static Quaternion Turn(BinaryReader r)
        {
            Quaternion q = new Quaternion(r.ReadInt16() / 32000f, r.ReadInt16() / 32000f, r.ReadInt16() / 32000f, r.ReadInt16() / 32000f);
            float m = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            // Rounding leaves the length near one, so it is made one again; a length under 0.5 can
            // only be nonsense and becomes no turn.
            return m < 0.5f ? Quaternion.identity : new Quaternion(q.x / m, q.y / m, q.z / m, q.w / m);
        }

        /// <summary>
        /// Finger and trigger values 0 to 1 become a byte: 0.5 gives 127, read back as about 0.498.
        /// </summary>
        private static byte Share(float of) => (byte)(Mathf.Clamp01(of) * 255f);
        private static void Put(BinaryWriter w, Clone.HandInput h)
        {
            w.Write(Share(h.index)); w.Write(Share(h.middle)); w.Write(Share(h.ring)); w.Write(Share(h.pinky));
            w.Write(Share(h.thumb)); w.Write(Share(h.grip)); w.Write(Share(h.trigger));
        }
        private static Clone.HandInput Fingers(BinaryReader r)
        {
            Clone.HandInput h = new Clone.HandInput
            {
                index = r.ReadByte() / 255f, middle = r.ReadByte() / 255f, ring = r.ReadByte() / 255f,
                pinky = r.ReadByte() / 255f, thumb = r.ReadByte() / 255f, grip = r.ReadByte() / 255f,
                trigger = r.ReadByte() / 255f
            };
            // The primary button is not sent; it counts as pressed when the trigger is past half
            // way.
            h.primary = h.trigger > 0.5f;
            return h;
        }
    }
}
