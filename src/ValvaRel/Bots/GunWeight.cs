using MelonLoader;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using UnityEngine;

using System;
using System.Collections.Generic;
namespace ValvaRel.Bots;

/// A gun a bot holds weighs no more than one hand is set to carry.
static class GunWeight
{
    /// A bot's own gun, and only those parts of it that carry their own weight.
    static readonly Dictionary<IntPtr, Was> lightened = new Dictionary<IntPtr, Was>();
    class Was
    {
        public GameObject root;
        public string name;
        public List<Rigidbody> bodies;
        public List<float> masses;
        public float k;
        public bool saidBack;
    }

    static float sweptAt;

    /// Which transform is the gun you hold: its own root when it has one, because that is
    /// the piece of it that lets go, the whole gun with everything on it.
    public static Transform RootOf(Component c)
    {
        var entity = c.GetComponentInParent<MarrowEntity>();
        return entity != null ? entity.transform : c.transform.root;
    }

    /// The weight a gun gives a hand, taken off while a bot holds it and put back when it is let go.
    public static void Lighten(Gun g)
    {
        try
        {
            if (g == null)
            {
                return;
            }
            var root = RootOf(g);
            // Keyed by the root's native pointer, so a gun already lightened is never scaled twice
            // and its first weights stay the ones put back.
            if (lightened.ContainsKey(root.gameObject.Pointer))
            {
                return;
            }
            float carries = Tuning.F("hold.onehand.kg", 0.8f);
            var was = new Was { root = root.gameObject, name = g.name, bodies = new List<Rigidbody>(), masses = new List<float>() };
            float mass = 0;
            foreach (var b in root.GetComponentsInChildren<Rigidbody>(true))
            {
                // Kinematic bodies give a hand no weight, so they neither count towards the total
                // nor get scaled.
                if (b == null || b.isKinematic || b.name.Contains("Tracker"))
                {
                    continue;
                }
                // A magazine is left out because it comes and goes with reloads, so its weight
                // would be restored onto whatever gun it sits in next.
                if (b.GetComponentInParent<Magazine>() != null)
                {
                    continue;
                }
                was.bodies.Add(b);
                was.masses.Add(b.mass);
                mass += b.mass;
            }
            // A gun already within what one hand carries is left as it is, and a total of zero
            // returns before the division below.
            if (mass <= carries || mass <= 0)
            {
                return;
            }
            // Scale every counted body by the same factor so the gun keeps its balance; 2.4 kg
            // against 0.8 kg gives k = 0.333, so a 1.2 kg body becomes 0.4 kg.
            float k = carries / mass;
            was.k = k;
            foreach (var b in was.bodies)
            {
                b.mass *= k;
            }
            // Recorded only after scaling, so a gun left at its own weight is never listed and
            // never restored.
            lightened[root.gameObject.Pointer] = was;
            string parts = "";
            for (int i = 0; i < was.bodies.Count; i++)
            {
                parts += (i > 0 ? ", " : "") + was.bodies[i].name + " " + was.masses[i].ToString("0.00");
            }
            Lab.Event("gun weight: " + g.name + " " + mass.ToString("0.00") + " kg -> " + carries.ToString("0.00") + " kg while a bot holds it (" + parts + ")");
        }
        catch (Exception)
        {
        }
    }

    /// Again if the game has put back each one's own weight since last seeing the gun 
    private static void KeepLight(Was was)
    {
        try
        {
            bool reset = false;
            for (int i = 0; i < was.bodies.Count; i++)
            {
                var b = was.bodies[i];
                float want = was.masses[i] * was.k;
                // The 5% margin keeps float rounding from counting as the game restoring the
                // weight.
                if (b != null && b.mass > want * 1.05f)
                {
                    b.mass = want;
                    reset = true;
                }
            }
            // Logged once per holding, however many times the weight has to be taken off again.
            if (reset && !was.saidBack)
            {
                was.saidBack = true;
                Lab.Event("gun weight: the game put " + was.name + "'s own weight back: made light again");
            }
        }
        catch (Exception)
        {
        }
    }

    /// Light every gun a bot holds and turn back those that belong to none any more, at most every tenth of a second.
    public static void Sweep()
    {
        // The 0.1 s throttle uses Time.time, so it stops with the game when the time scale is
        // zero.
        if (Time.time - sweptAt < 0.1f)
        {
            return;
        }
        sweptAt = Time.time;
        HashSet<IntPtr> seen = new HashSet<IntPtr>();
        foreach (var b in BotManager.All)
        {
            b.LockGunInHand();
            foreach (var g in b.GunsInHand())
            {
                Lighten(g);
                seen.Add(RootOf(g).gameObject.Pointer);
            }
        }
        List<IntPtr> gone = null;
        foreach (var kv in lightened)
        {
            // A gun whose root is destroyed or that no bot holds any more is dropped from the
            // list; only a living one gets its weights back.
            if (kv.Value.root != null && seen.Contains(kv.Key))
            {
                KeepLight(kv.Value);
                continue;
            }
            (gone ??= new List<IntPtr>()).Add(kv.Key);
        }
        if (gone == null)
        {
            return;
        }
        foreach (var ptr in gone)
        {
            // Taken off the list before restoring, so a throw below still leaves it forgotten
            // rather than restored again on every sweep.
            var was = lightened[ptr];
            lightened.Remove(ptr);
            try
            {
                if (was.root == null)
                {
                    continue;
                }
                float mass = 0;
                for (int i = 0; i < was.bodies.Count; i++)
                {
                    if (was.bodies[i] == null)
                    {
                        continue;
                    }
                    was.bodies[i].mass = was.masses[i];
                    mass += was.masses[i];
                }
                Lab.Event("gun weight: " + was.name + " let go, its own " + mass.ToString("0.00") + " kg back");
            }
            catch (Exception)
            {
            }
        }
    }
}
