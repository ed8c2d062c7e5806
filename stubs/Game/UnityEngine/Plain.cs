// Stands in for the engine's render, camera, audio, texture, joint and animation parts (UnityEngine) the mod touches: plain values, nothing drawn or heard.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;

        public Material material { get; set; }
    }

    public class SkinnedMeshRenderer : Renderer { }

    public class Shader : Object
    {
        /// <summary>The live shader of that name; the stand-in game makes none unless it adds some.</summary>
        public static Shader Find(string name)
        {
            foreach (Shader s in AllOfType<Shader>()) if (s.name == name) return s;
            return null;
        }
    }

    public class Material : Object
    {
        /// <summary>
        /// The shader is dropped and the material keeps no shader, unlike Unity, whose constructor
        /// makes a material that uses it.
        /// </summary>
        public Material(Shader shader) { }

        public Color color { get; set; } = Color.white;
    }

    public enum TextureFormat { RGB24 = 3 }

    public class Texture : Object
    {
        public int width { get; set; }

        public int height { get; set; }
    }

    public class Texture2D : Texture
    {
        /// <summary>
        /// The format and mipChain arguments are ignored here, while Unity builds the texture with
        /// that pixel format and those mip levels.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }

        /// <summary>Nothing is rendered, so the pixels read are black.</summary>
        public void ReadPixels(Rect source, int destX, int destY) { }

        public void Apply() { }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth)
        {
            this.width = width;
            this.height = height;
        }

        public static RenderTexture active { get; set; }
    }

    public static class ImageConversion
    {
        /// <summary>A PNG of the texture's size; its pixels are black, as nothing is rendered.</summary>
        public static Il2CppStructArray<byte> EncodeToPNG(Texture2D tex)
        {
            int w = Math.Max(tex.width, 1), h = Math.Max(tex.height, 1);
            var raw = new byte[(w * 3 + 1) * h];
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var header = new byte[13];
            BigEndian(header, 0, w);
            BigEndian(header, 4, h);
            header[8] = 8;          // bits per channel
            header[9] = 2;          // RGB
            Chunk(png, "IHDR", header);
            var packed = new MemoryStream();
            using (var z = new ZLibStream(packed, CompressionLevel.Optimal, true)) z.Write(raw);
            Chunk(png, "IDAT", packed.ToArray());
            Chunk(png, "IEND", Array.Empty<byte>());
            return new Il2CppStructArray<byte>(png.ToArray());
        }

        private static void BigEndian(byte[] into, int at, int v)
        {
            into[at] = (byte)(v >> 24); into[at + 1] = (byte)(v >> 16); into[at + 2] = (byte)(v >> 8); into[at + 3] = (byte)v;
        }

        private static void Chunk(Stream png, string type, byte[] data)
        {
            var head = new byte[8];
            BigEndian(head, 0, data.Length);
            for (int i = 0; i < 4; i++) head[4 + i] = (byte)type[i];
            png.Write(head);
            png.Write(data);
            uint crc = 0xFFFFFFFF;
            for (int i = 4; i < 8 + data.Length; i++)
            {
                crc ^= i < 8 ? head[i] : data[i - 8];
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            var end = new byte[4];
            BigEndian(end, 0, (int)~crc);
            png.Write(end);
        }
    }

    public enum StereoTargetEyeMask { None = 0 }

    public class Camera : Behaviour
    {
        /// <summary>The enabled cameras on active objects.</summary>
        public static Il2CppReferenceArray<Camera> allCameras
        {
            get
            {
                var found = new List<Camera>();
                foreach (Camera c in AllOfType<Camera>()) if (c.enabled && !(c.gameObject is null) && c.gameObject.activeInHierarchy) found.Add(c);
                return new Il2CppReferenceArray<Camera>(found.ToArray());
            }
        }

        public float fieldOfView { get; set; } = 60f;

        public float nearClipPlane { get; set; } = 0.3f;

        public StereoTargetEyeMask stereoTargetEye { get; set; }

        public RenderTexture targetTexture { get; set; }

        /// <summary>Nothing is drawn.</summary>
        public void Render() { }
    }

    public class AudioListener : Behaviour { }

    /// <summary>A sound; the stand-in holds no samples.</summary>
    public class AudioClip : Object { }

    public class AudioSource : Behaviour
    {
        /// <summary>Nothing is heard, so nothing is ever playing.</summary>
        public bool isPlaying => false;

        public float spatialBlend { get; set; }
    }

    public enum HumanBodyBones { Chest = 8 }

    public class Animator : Behaviour
    {
        /// <summary>The bones of a humanoid, as the stand-in game sets them up.</summary>
        internal readonly Dictionary<HumanBodyBones, Transform> bones = new Dictionary<HumanBodyBones, Transform>();

        public bool isHuman => bones.Count > 0;

        public Transform GetBoneTransform(HumanBodyBones humanBoneId) => bones.TryGetValue(humanBoneId, out Transform t) ? t : null;
    }

    public enum ConfigurableJointMotion { Locked = 0, Free = 2 }

    public enum JointProjectionMode { None = 0 }

    public enum RotationDriveMode { XYAndZ = 0 }

    public struct JointDrive
    {
        public float positionSpring { get; set; }

        public float positionDamper { get; set; }

        public float maximumForce { get; set; }
    }

    public class Joint : Component
    {
        public Rigidbody connectedBody { get; set; }

        public Vector3 anchor { get; set; }

        public Vector3 connectedAnchor { get; set; }

        public bool autoConfigureConnectedAnchor { get; set; } = true;

        public float breakForce { get; set; } = float.PositiveInfinity;

        public float breakTorque { get; set; } = float.PositiveInfinity;

        public bool enableCollision { get; set; }
    }

    public class ConfigurableJoint : Joint
    {
        public ConfigurableJointMotion xMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion yMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion zMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularXMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularYMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularZMotion { get; set; } = ConfigurableJointMotion.Free;
        public JointDrive angularXDrive { get; set; }
        public JointDrive slerpDrive { get; set; }
        public JointProjectionMode projectionMode { get; set; }
        public RotationDriveMode rotationDriveMode { get; set; }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;

        public RectTransform rectTransform => transform as RectTransform;
    }

    public class MaskableGraphic : Graphic { }
}

namespace UnityEngine.Playables
{
    /// <summary>Only here so that `using UnityEngine.Playables;` resolves; nothing of it is used.</summary>
    public static class UsingOnly { }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>Only here so that `using UnityEngine.SceneManagement;` resolves; nothing of it is used.</summary>
    public static class UsingOnly { }
}
