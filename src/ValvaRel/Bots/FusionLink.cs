using System;
using System.Collections.Generic;
using System.Reflection;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using LabFusion.Entities;
using LabFusion.Marrow.Extenders;
using LabFusion.Marrow.Messages;
using LabFusion.Marrow.Patching;
using LabFusion.MonoBehaviours;
using LabFusion.Network;
using LabFusion.Player;
using LabFusion.Scene;
using LabFusion.SDK.Modules;
using UnityEngine;

namespace ValvaRel.Bots
{
    // The whole conversation with a friend's game, in one place.
    //
    // Fusion only talks to what inherits a ModuleMessageHandler it knows about, so
    // we make one of our own, under a fixed number of ours.
    //
    // A module handler needs three things done to it before Fusion will use it:
    // its number, its NetAttributes array and its place in the tables Fusion
    // looks a message up in.
    public static class FusionLink
    {
        /// <summary>
        /// The number this mod's messages travel under; another module handler on the same number
        /// would be handed our packets, so it must stay unique among loaded modules.
        /// </summary>
        private const long Tag = 5929072799880532017L;

        public static void Start()
        {
            // Ours must be gone before ours goes in. Two handlers out on the same
            // number end in one class getting handed the packet that was meant for
            // the other, and no sign of which one it was.
            if (ModuleMessageManager.TagToHandlerLookup.TryGetValue(Tag, out var mine))
            {
                ModuleMessageManager.TagToHandlerLookup.Remove(Tag);
                ModuleMessageManager.Handlers.Remove(mine);
                ModuleMessageManager.TypeToHandlerLookup.Remove(mine.GetType());
            }

            var handler = new DoppelMessage();

            // The tag has no public setter, so it is written by reflection; if the field is
            // renamed this throws rather than registering a handler under no number.
            var tag = typeof(ModuleMessageHandler).GetField("_tag", BindingFlags.NonPublic | BindingFlags.Instance);
            if (tag == null)
            {
                throw new Exception("this Fusion keeps its handlers' numbers some other way");
            }
            tag.SetValue(handler, Tag);

            // An empty array rather than null, so code that walks a handler's attributes finds
            // nothing instead of failing.
            handler.NetAttributes = Array.Empty<Net.NetAttribute>();

            // All three tables are filled so the handler is found by type when sending and by tag
            // when a message arrives; missing either one loses that direction.
            ModuleMessageManager.Handlers.Add(handler);
            ModuleMessageManager.TypeToHandlerLookup[typeof(DoppelMessage)] = handler;
            ModuleMessageManager.TagToHandlerLookup[Tag] = handler;

            // Online only while the level is networked and someone else is in it, so nothing is
            // sent into an empty session.
            NetBots.Online = () => NetworkSceneManager.IsLevelNetworked && PlayerIDManager.HasOtherPlayers;
            NetBots.Send = (bytes, sure) => MessageRelay.RelayModule<DoppelMessage, DoppelData>(
                new DoppelData { bytes = bytes },
                sure ? CommonMessageRoutes.ReliableToOtherClients : CommonMessageRoutes.UnreliableToOtherClients);

            // A player counts as with us only when they have an ID and are in the current level.
            NetBots.WithUs = who =>
            {
                var id = PlayerIDManager.GetPlayerID(who);
                return id != null && NetworkSceneManager.InCurrentLevel(id);
            };

            NetBots.GunShot = Shot;

            NetBots.Me = () => PlayerIDManager.LocalSmallID;

            // Only remote players with a rig: entries owned here, with no entity or no rig are
            // skipped.
            NetBots.Others = () =>
            {
                var list = new List<RigManager>();
                foreach (var p in NetworkPlayer.Players)
                {
                    if (p == null || p.NetworkEntity == null || p.NetworkEntity.IsOwner || !p.HasRig)
                    {
                        continue;
                    }
                    var rig = p.RigRefs != null ? p.RigRefs.RigManager : null;
                    if (rig != null)
                    {
                        list.Add(rig);
                    }
                }
                return list;
            };
            NetBots.Own = Own;
            NetBots.Hide = Hide;
            NetBots.Shared = number =>
            {
                var entity = NetworkEntityManager.IDManager.RegisteredEntities.GetEntity(number);
                var ex = entity != null ? entity.GetExtender<IMarrowEntityExtender>() : null;
                return ex != null && ex.MarrowEntity != null ? ex.MarrowEntity.transform : null;
            };
        }

        /// <summary>
        /// Send is replaced with a no-op before the handler is removed, so a late send goes nowhere
        /// instead of reaching a handler no longer in the tables.
        /// </summary>
        public static void Stop()
        {
            NetBots.Online = () => false;
            NetBots.Send = (_, _) => { };

            // Removed only when the handler under our tag is ours, so another module's handler on
            // that number is left alone.
            if (ModuleMessageManager.TagToHandlerLookup.TryGetValue(Tag, out var mine) && mine is DoppelMessage)
            {
                ModuleMessageManager.TagToHandlerLookup.Remove(Tag);
                ModuleMessageManager.Handlers.Remove(mine);
                ModuleMessageManager.TypeToHandlerLookup.Remove(typeof(DoppelMessage));
            }
        }

        // Keep Fusion from taking a body as its own: its entities leave Fusion's
        // hash table and, where registered, are unregistered.
        //
        // Returns how many things in the body were unregistered, for the log.
        private static int Hide(RigManager rig)
        {
            if (rig == null)
            {
                return 0;
            }

            // Added once per body; the check keeps a second component from going on when a body is
            // hidden again.
            if (rig.GetComponent<AntiHasher>() == null)
            {
                rig.gameObject.AddComponent<AntiHasher>();
            }

            var given = 0;
            var entities = rig.GetComponentsInChildren<MarrowEntity>(true);
            for (var i = 0; i < entities.Length; i++)
            {
                var me = entities[i];
                if (me == null)
                {
                    continue;
                }

                // Taken out of the hash table for every entity, whether or not it is registered.
                MarrowEntityPatches.HashTable.RemoveComponent(me);

                // Players' own entities stay registered.
                if (IMarrowEntityExtender.Cache.TryGet(me, out var e) && e != null && e.GetExtender<NetworkPlayer>() == null)
                {
                    NetworkEntityManager.IDManager.UnregisterEntity(e);
                    given++;
                }
            }

            return given;
        }

        // Own something we are carrying so what we do with it reaches the
        // other players.
        private static ushort Own(MarrowEntity thing)
        {
            var entity = IMarrowEntityExtender.Cache.Get(thing);
            if (entity == null || !entity.IsRegistered)
            {
                // 65535 is the value returned when nothing can be owned: no entity, or an
                // unregistered one.
                return 65535;
            }
            if (!entity.IsOwner)
            {
                NetworkEntityManager.TakeOwnership(entity);
            }
            return entity.ID;
        }

        // A shot, so it arrives as one: sent as the message Fusion's own code
        // sends a shot as, for that one shot.
        private static void Shot(Gun gun)
        {
            var entity = GunExtender.Cache.Get(gun);
            // No server, no shot message.
            if (entity == null || !NetworkInfo.HasServer)
            {
                return;
            }
            if (!entity.IsOwner)
            {
                NetworkEntityManager.TakeOwnership(entity);
            }
            var ex = entity.GetExtender<GunExtender>();
            if (ex == null)
            {
                return;
            }
            var index = ex.GetIndex(gun);
            if (index == null)
            {
                return;
            }
            MessageRelay.RelayModule<GunShotMessage, GunShotData>(
                GunShotData.Create((byte)(gun._magState != null ? Mathf.Clamp(gun._magState.AmmoCount, 0, 255) : 0), entity.ID, (byte)index.Value),
                CommonMessageRoutes.ReliableToOtherClients);
        }
    }
}
