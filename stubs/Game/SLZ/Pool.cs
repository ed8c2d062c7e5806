// Stands in for the game's object pool (Il2CppSLZ.Marrow.Pool): spawning a crate's object and despawning it.
using System;
using System.Runtime.CompilerServices;
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;

namespace Il2CppSLZ.Marrow.Pool
{
    /// <summary>Marks an object the pool spawned from a crate; <see cref="OnSpawn"/> runs on every spawn.</summary>
    public class Poolee : MonoBehaviour
    {
        private Action<GameObject> despawned;

        public SpawnableCrate SpawnableCrate { get; set; }

        /// <summary>The pool's notice to the object that it has just been placed and switched on.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnSpawn() { }

        /// <summary>The object goes back to the pool: it is switched off at once and gone at the end of the frame.</summary>
        public void Despawn()
        {
            Action<GameObject> told = despawned;
            despawned = null;
            gameObject.SetActive(false);
            told?.Invoke(gameObject);
            Destroy(gameObject);
        }

        /// <summary>Spawns the crate's object at a place (a zero <paramref name="scale"/> keeps its own), marks it with a Poolee,
        /// runs <see cref="OnSpawn"/> and hands it to <paramref name="spawned"/>; <paramref name="despawnedAction"/> hears when it goes.</summary>
        public static void Spawn(SpawnableCrate crate, Vector3 position, Quaternion rotation, Vector3 scale,
            Action<GameObject> spawned, Action<GameObject> despawnedAction)
        {
            if (crate == null || crate.MainGameObject == null) return;
            crate.MainGameObject.LoadAsset(new Action<GameObject>(asset =>
            {
                if (asset == null) return;
                GameObject made = Instantiate(asset);
                made.name = asset.name;
                if (rotation.x == 0f && rotation.y == 0f && rotation.z == 0f && rotation.w == 0f) rotation = Quaternion.identity;
                made.transform.SetPositionAndRotation(position, rotation);
                if (scale != Vector3.zero) made.transform.localScale = scale;
                made.SetActive(true);
                Poolee poolee = made.GetComponent<Poolee>();
                if (poolee == null) poolee = made.AddComponent<Poolee>();
                poolee.SpawnableCrate = crate;
                poolee.despawned = despawnedAction;
                poolee.OnSpawn();
                spawned?.Invoke(made);
            }));
        }
    }
}
