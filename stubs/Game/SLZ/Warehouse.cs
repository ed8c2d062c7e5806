// Stands in for the game's content warehouse (Il2CppSLZ.Marrow.Warehouse): crates by barcode, references to them, loadable assets.
// The stand-in level has no data cards, so the warehouse holds none.
using System.Collections.Generic;
using UnityEngine;

namespace Il2CppSLZ.Marrow.Warehouse
{
    public class Barcode : Il2CppSystem.Object
    {
        public Barcode(string id) { ID = id; }

        public string ID { get; }

        public override string ToString() => ID;
    }

    /// <summary>Every crate and data card the game knows, by barcode.</summary>
    public class AssetWarehouse : Il2CppSystem.Object
    {
        private readonly Dictionary<string, Crate> crates = new Dictionary<string, Crate>();

        public static AssetWarehouse Instance { get; set; } = new AssetWarehouse();

        /// <summary>Adds or replaces the crate under its barcode.</summary>
        public void AddCrate(Crate crate) => crates[crate.Barcode.ID] = crate;

        public bool HasCrate(Barcode barcode) => barcode != null && barcode.ID != null && crates.ContainsKey(barcode.ID);

        public bool HasDataCard(Barcode barcode) => false;

        public bool TryGetCrate(Barcode barcode, out Crate crate)
        {
            crate = null;
            return barcode != null && barcode.ID != null && crates.TryGetValue(barcode.ID, out crate);
        }

        /// <summary>The crate under the barcode if it is a <typeparamref name="T"/>.</summary>
        public bool TryGetCrate<T>(Barcode barcode, out T crate) where T : Crate
        {
            crate = TryGetCrate(barcode, out Crate found) ? found as T : null;
            return crate != null;
        }

        public bool TryGetDataCard<T>(Barcode barcode, out T dataCard) where T : DataCard
        {
            dataCard = null;
            return false;
        }
    }

    /// <summary>Anything the warehouse holds.</summary>
    public class Scannable : ScriptableObject
    {
        public Barcode Barcode { get; set; }
        public string Title { get; set; }
        public bool Redacted { get; set; }
        public Il2CppSystem.Collections.Generic.List<string> Tags { get; } = new Il2CppSystem.Collections.Generic.List<string>();
    }

    public class Crate : Scannable { }

    public class LevelCrate : Crate { }

    /// <summary>A crate whose content is an object.</summary>
    public class GameObjectCrate : Crate
    {
        public MarrowGameObject MainGameObject { get; set; }

        /// <summary>The box around the colliders of the crate's object, or an empty box when it has none.</summary>
        public Bounds ColliderBounds
        {
            get
            {
                GameObject asset = MainGameObject != null ? MainGameObject.Asset : null;
                if (asset == null) return default;
                bool any = false;
                Vector3 min = Vector3.zero, max = Vector3.zero;
                foreach (Collider collider in asset.GetComponentsInChildren<Collider>(true))
                {
                    Bounds b = collider.bounds;
                    Vector3 lo = b.min, hi = b.max;
                    min = any ? new Vector3(Mathf.Min(min.x, lo.x), Mathf.Min(min.y, lo.y), Mathf.Min(min.z, lo.z)) : lo;
                    max = any ? new Vector3(Mathf.Max(max.x, hi.x), Mathf.Max(max.y, hi.y), Mathf.Max(max.z, hi.z)) : hi;
                    any = true;
                }
                return any ? new Bounds((min + max) * 0.5f, max - min) : default;
            }
        }
    }

    public class SpawnableCrate : GameObjectCrate { }

    public class AvatarCrate : SpawnableCrate { }

    public class DataCard : Scannable { }

    public class BoneTag : DataCard { }

    public class SurfaceDataCard : DataCard
    {
        public MarrowAssetT<Il2CppSLZ.Data.SurfaceData> SurfaceData { get; set; }
    }

    public class MarrowAsset : Il2CppSystem.Object { }

    /// <summary>An asset of a crate or card; it is in memory here, so loading hands it back at once.</summary>
    public class MarrowAssetT<T> : MarrowAsset where T : Object
    {
        public MarrowAssetT(T asset) { Asset = asset; }

        public T Asset { get; set; }

        public void LoadAsset(Il2CppSystem.Action<T> loadCallback) => loadCallback?.Invoke(Asset);
    }

    public class MarrowGameObject : MarrowAssetT<GameObject>
    {
        public MarrowGameObject(GameObject asset) : base(asset) { }
    }

    /// <summary>A barcode standing for something in the warehouse.</summary>
    public class ScannableReference : Il2CppSystem.Object
    {
        public ScannableReference(Barcode barcode) { Barcode = barcode; }

        public Barcode Barcode { get; }
    }

    public class CrateReference : ScannableReference
    {
        public CrateReference(Barcode barcode) : base(barcode) { }
    }

    public class SpawnableCrateReference : CrateReference
    {
        public SpawnableCrateReference(Barcode barcode) : base(barcode) { }

        /// <summary>The crate in the warehouse under this barcode, or null.</summary>
        public SpawnableCrate Crate => AssetWarehouse.Instance.TryGetCrate(Barcode, out SpawnableCrate crate) ? crate : null;
    }

    public class AvatarCrateReference : SpawnableCrateReference
    {
        public AvatarCrateReference(Barcode barcode) : base(barcode) { }
    }

    public class DataCardReference<T> : ScannableReference where T : DataCard
    {
        public DataCardReference(Barcode barcode) : base(barcode) { }
    }

    public class BoneTagReference : DataCardReference<BoneTag>
    {
        public BoneTagReference(Barcode barcode) : base(barcode) { }
    }
}
