// Stands in for the game's entities and scene state (Il2CppSLZ.Marrow.Interaction, .SceneStreaming, .Audio), and the namespaces the mod only imports.
using System;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;

namespace Il2CppSLZ.Marrow.Interaction
{
    /// <summary>Only here so that `using static ...FrameworkResources` resolves; nothing of it is used.</summary>
    public static class FrameworkResources { }

    /// <summary>A thing in the world (a body, a gun): its tags, and whether the game has culled it or put it to sleep.</summary>
    public class MarrowEntity : MonoBehaviour
    {
        public enum HibernationSources { _All }

        private bool keepOnWhenCulled;

        public InactiveStatus _inactiveStatus = new InactiveStatus();

        public TagList Tags { get; private set; } = new TagList();

        public bool IsCulled => _inactiveStatus != null && _inactiveStatus.IsCulled;

        public bool IsHibernating { get; private set; }

        public void Hibernate(bool hibernate, HibernationSources source) => IsHibernating = hibernate;

        public void PreventDisableOnCull(bool prevent) => keepOnWhenCulled = prevent;
    }

    /// <summary>Whether an entity is culled; copied with it.</summary>
    public class InactiveStatus : Il2CppSystem.Object, IRemapCopy
    {
        public bool IsCulled { get; private set; }

        public void Cull(bool isCulled) => IsCulled = isCulled;

        object IRemapCopy.CopyRemapped(Func<object, object> map)
        {
            var copy = (InactiveStatus)MemberwiseClone();
            copy.NewPointer();
            return copy;
        }
    }

    /// <summary>An entity's tags; copied with it.</summary>
    public class TagList : Il2CppSystem.Object, IRemapCopy
    {
        public Il2CppSystem.Collections.Generic.List<BoneTagReference> Tags = new Il2CppSystem.Collections.Generic.List<BoneTagReference>();

        /// <summary>Brings the game's tag lookup up to date; the tags are read from the list directly here.</summary>
        public void UpdateCache(bool force) { }

        object IRemapCopy.CopyRemapped(Func<object, object> map)
        {
            var copy = (TagList)MemberwiseClone();
            copy.NewPointer();
            copy.Tags = (Il2CppSystem.Collections.Generic.List<BoneTagReference>)((IRemapCopy)Tags).CopyRemapped(map);
            return copy;
        }
    }

    public class MarrowBody : MonoBehaviour { }

    public class Tracker : MonoBehaviour { }
}

namespace Il2CppSLZ.Marrow.SceneStreaming
{
    public class SceneStreamer : MonoBehaviour
    {
        /// <summary>The level being played.</summary>
        public static StreamSession Session { get; set; }
    }

    public class StreamSession : Il2CppSystem.Object
    {
        public LevelCrate Level { get; set; }
    }
}

namespace Il2CppSLZ.Marrow.Audio
{
    /// <summary>The game's one-shot sounds; nothing is played here.</summary>
    public class Audio3dManager : MonoBehaviour
    {
        public static UnityEngine.Audio.AudioMixerGroup hardInteraction;

        public static void PlayAtPoint(Il2CppReferenceArray<AudioClip> clips, Vector3 position, UnityEngine.Audio.AudioMixerGroup mixerGroup, float volume, float pitch,
            Il2CppSystem.Nullable<float> minDistance, Il2CppSystem.Nullable<float> spatialBlend, Il2CppSystem.Nullable<float> dopplerLevel) { }
    }
}

// Namespaces the mod imports without using anything from them; each holds one type only so that it exists.
namespace Il2CppSLZ.Interaction { public static class UsingOnly { } }
namespace Il2CppSLZ.Marrow.Behaviours { public static class UsingOnly { } }
namespace Il2CppSLZ.Marrow.PuppetMasta { public static class UsingOnly { } }
namespace Il2CppSLZ.Marrow.VFX { public static class UsingOnly { } }
namespace Il2CppSLZ.Marrow.VisualControl { public static class UsingOnly { } }
namespace Il2CppSLZ.Marrow.Zones { public static class UsingOnly { } }
