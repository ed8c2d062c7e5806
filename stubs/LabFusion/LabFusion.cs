// Stands in for LabFusion, the game's multiplayer mod: players, networked entities, module messages and their routes. There is no
// server and no other player here, so nothing is networked, sent or received; the tables a module fills are real collections.
using System;
using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using LabFusion.Entities;
using LabFusion.Network;
using LabFusion.Network.Serialization;
using LabFusion.Player;
using LabFusion.SDK.Modules;
using UnityEngine;

namespace LabFusion
{
    /// <summary>Only here so that `using LabFusion;` resolves; nothing of it is used.</summary>
    public static class UsingOnly { }
}

namespace LabFusion.Representation
{
    /// <summary>Only here so that `using LabFusion.Representation;` resolves; nothing of it is used.</summary>
    public static class UsingOnly { }
}

namespace LabFusion.Utilities
{
    /// <summary>Which networked thing a game object belongs to; nothing is networked here.</summary>
    public class FusionComponentCache<TSource, TComponent> where TSource : UnityEngine.Object where TComponent : class
    {
        public TComponent Get(TSource source) => null;

        public bool TryGet(TSource source, out TComponent value)
        {
            value = Get(source);
            return value != null;
        }
    }
}

namespace LabFusion.Data
{
    /// <summary>Game components by a hash of their place in the scene; nothing is hashed here.</summary>
    public class ComponentHashTable<TComponent> where TComponent : Component
    {
        public void RemoveComponent(TComponent component) { }
    }
}

namespace LabFusion.Entities
{
    public interface INetworkRegistrable { }

    public interface IEntityExtender { }

    /// <summary>The part of a networked entity that ties it to a game entity.</summary>
    public interface IMarrowEntityExtender : IEntityExtender
    {
        public static readonly Utilities.FusionComponentCache<MarrowEntity, NetworkEntity> Cache = new Utilities.FusionComponentCache<MarrowEntity, NetworkEntity>();

        MarrowEntity MarrowEntity { get; }
    }

    /// <summary>Something shared over the network, with its extenders.</summary>
    public class NetworkEntity : INetworkRegistrable
    {
        public ushort ID { get; set; }
        public bool IsRegistered { get; set; }
        public bool IsOwner { get; set; }

        public TExtender GetExtender<TExtender>() where TExtender : IEntityExtender => default;
    }

    /// <summary>The registered entities by id; none are registered here.</summary>
    public class EntityIDList<TEntity>
    {
        public TEntity GetEntity(ushort id) => default;
    }

    public class EntityIDManager<TEntity> where TEntity : INetworkRegistrable
    {
        public EntityIDList<TEntity> RegisteredEntities { get; } = new EntityIDList<TEntity>();

        public void UnregisterEntity(TEntity entity) { }
    }

    public static class NetworkEntityManager
    {
        public static EntityIDManager<NetworkEntity> IDManager { get; } = new EntityIDManager<NetworkEntity>();

        public static void TakeOwnership(NetworkEntity entity)
        {
            if (entity != null) entity.IsOwner = true;
        }
    }

    /// <summary>An extender over the components of one kind in an entity.</summary>
    public abstract class EntityComponentArrayExtender<TComponent> : IEntityExtender where TComponent : Component
    {
        public ushort? GetIndex(TComponent component) => null;
    }

    public class RigRefs
    {
        public RigManager RigManager { get; set; }
    }

    /// <summary>A player in the session; <see cref="Players"/> holds every one connected (none here).</summary>
    public class NetworkPlayer : IEntityExtender
    {
        public static readonly HashSet<NetworkPlayer> Players = new HashSet<NetworkPlayer>();

        public NetworkEntity NetworkEntity { get; set; }
        public RigRefs RigRefs { get; set; }

        public bool HasRig => RigRefs != null && RigRefs.RigManager != null;
    }
}

namespace LabFusion.Marrow.Extenders
{
    public class GunExtender : EntityComponentArrayExtender<Gun>
    {
        public static readonly Utilities.FusionComponentCache<Gun, NetworkEntity> Cache = new Utilities.FusionComponentCache<Gun, NetworkEntity>();
    }
}

namespace LabFusion.Marrow.Patching
{
    public static class MarrowEntityPatches
    {
        public static readonly Data.ComponentHashTable<MarrowEntity> HashTable = new Data.ComponentHashTable<MarrowEntity>();
    }
}

namespace LabFusion.MonoBehaviours
{
    /// <summary>Keeps an object out of Fusion's scene hashing.</summary>
    public class AntiHasher : MonoBehaviour { }
}

namespace LabFusion.Player
{
    public class PlayerID
    {
        public PlayerID(byte smallID) { SmallID = smallID; }

        public byte SmallID { get; }
    }

    /// <summary>The players in the session by their small id; the local one is always there.</summary>
    public static class PlayerIDManager
    {
        public static readonly List<PlayerID> PlayerIDs = new List<PlayerID> { new PlayerID(0) };

        public static byte LocalSmallID => 0;

        public static bool HasOtherPlayers => PlayerIDs.Exists(id => id.SmallID != LocalSmallID);

        public static PlayerID GetPlayerID(byte smallID) => PlayerIDs.Find(id => id.SmallID == smallID);
    }
}

namespace LabFusion.Scene
{
    public static class NetworkSceneManager
    {
        /// <summary>A level is networked only with a server.</summary>
        public static bool IsLevelNetworked => NetworkInfo.HasServer;

        /// <summary>Players here are all in the one level.</summary>
        public static bool InCurrentLevel(PlayerID player) => player != null && PlayerIDManager.PlayerIDs.Contains(player);
    }
}

namespace LabFusion.Network
{
    public static class NetworkInfo
    {
        /// <summary>There is never a server here.</summary>
        public static bool HasServer => false;
    }

    public static class Net
    {
        public abstract class NetAttribute : Attribute { }
    }

    public class MessageRoute { }

    public static class CommonMessageRoutes
    {
        public static readonly MessageRoute ReliableToOtherClients = new MessageRoute();
        public static readonly MessageRoute UnreliableToOtherClients = new MessageRoute();
    }

    /// <summary>A message as it arrives; nothing arrives here, so it carries no data.</summary>
    public struct ReceivedMessage
    {
        public byte? Sender { get; set; }

        public readonly TSerializable ReadData<TSerializable>() where TSerializable : INetSerializable, new() => new TSerializable();
    }

    public abstract class MessageHandler
    {
        public Net.NetAttribute[] NetAttributes { get; set; }

        protected virtual void OnHandleMessage(ReceivedMessage received) { }
    }

    /// <summary>Sends module messages to other players; there are none here, so nothing goes out.</summary>
    public static class MessageRelay
    {
        public static void RelayModule<TMessage, TData>(TData data, MessageRoute route) where TMessage : ModuleMessageHandler where TData : INetSerializable { }
    }
}

namespace LabFusion.Network.Serialization
{
    public interface INetSerializable
    {
        int? GetSize();

        void Serialize(INetSerializer serializer);
    }

    public interface INetSerializer
    {
        void SerializeValue(ref byte[] value);
    }
}

namespace LabFusion.SDK.Modules
{
    /// <summary>A message handler of a module, known by its tag.</summary>
    public abstract class ModuleMessageHandler : MessageHandler
    {
        /// <summary>The number the handler's messages travel under (set by the module, by reflection).</summary>
        private long? _tag;
    }

    /// <summary>The module handlers Fusion looks messages up in, by tag and by type.</summary>
    public static class ModuleMessageManager
    {
        public static List<ModuleMessageHandler> Handlers { get; private set; } = new List<ModuleMessageHandler>();
        public static Dictionary<long, ModuleMessageHandler> TagToHandlerLookup { get; private set; } = new Dictionary<long, ModuleMessageHandler>();
        public static Dictionary<Type, ModuleMessageHandler> TypeToHandlerLookup { get; private set; } = new Dictionary<Type, ModuleMessageHandler>();
    }
}

namespace LabFusion.Marrow.Messages
{
    /// <summary>A gun's shot: the rounds left, the gun's entity and its place among the entity's guns.</summary>
    public class GunShotData : INetSerializable
    {
        private byte[] bytes;

        public static GunShotData Create(byte ammoCount, ushort gunId, byte gunIndex)
            => new GunShotData { bytes = new[] { ammoCount, (byte)(gunId & 0xff), (byte)(gunId >> 8), gunIndex } };

        public int? GetSize() => bytes.Length;

        public void Serialize(INetSerializer serializer) => serializer.SerializeValue(ref bytes);
    }

    /// <summary>Fusion's own message for a gun's shot.</summary>
    public class GunShotMessage : ModuleMessageHandler { }
}
