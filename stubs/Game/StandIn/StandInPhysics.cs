// Stand-in: the game's physics step, as little of it as the bodies need: a rig's pelvis carries the pushes it is given
// (and reports the legs' walk as its velocity), a vehicle goes as its seated driver's controllers say, loose things fall
// to the ground and slide to a stop.
using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace StandIn
{
    public static class StandInPhysics
    {
        /// <summary>How much of a push is left after one second on the ground.</summary>
        const float Friction = 0.05f;

        static readonly Dictionary<Rigidbody, Vector3> walked = new Dictionary<Rigidbody, Vector3>();

        /// <summary>One fixed step, after the mods' own: bodies move by their velocity.</summary>
        public static void Step()
        {
            float dt = Time.fixedDeltaTime, keep = (float)System.Math.Pow(Friction, dt);
            var seen = new HashSet<Rigidbody>();
            foreach (RigManager rig in Object.FindObjectsOfType<RigManager>())
            {
                Rigidbody pelvis = rig.physicsRig != null && rig.physicsRig.m_pelvis != null ? rig.physicsRig.m_pelvis.GetComponent<Rigidbody>() : null;
                if (pelvis == null) continue;
                seen.Add(pelvis);
                // Beyond the legs' walk, its velocity is a push: it carries the whole rig, and the ground takes it away.
                walked.TryGetValue(pelvis, out Vector3 was);
                Vector3 push = pelvis.velocity - was;
                push.y = 0f;
                if (rig.activeSeat == null) rig.transform.position += push * dt;
                Vector3 walk = rig.remapHeptaRig != null ? rig.remapHeptaRig._currentVelocity : Vector3.zero;
                pelvis.velocity = walk + push * keep;
                walked[pelvis] = walk;
            }
            foreach (Rigidbody gone in new List<Rigidbody>(walked.Keys)) if (!seen.Contains(gone)) walked.Remove(gone);

            foreach (Seat seat in Object.FindObjectsOfType<Seat>()) Drive(seat, dt);

            foreach (Rigidbody body in Object.FindObjectsOfType<Rigidbody>())
            {
                if (body.isKinematic || Held(body) || body.GetComponentInParent<RigManager>() != null || body.GetComponentInChildren<Seat>() != null) continue;
                Transform up = body.transform.parent;
                if (up != null && up.GetComponentInParent<Rigidbody>() != null) continue;
                Fall(body, dt, keep);
            }
        }

        /// <summary>A vehicle: its driver's right trigger drives it on, the left trigger back, the left stick side to side steers;
        /// it rolls on the ground, slows by itself, and carries its seated rig with it.</summary>
        static void Drive(Seat seat, float dt)
        {
            Rigidbody car = seat.seatRb;
            if (car == null) return;
            Transform t = car.transform;
            float go = 0f, steer = 0f;
            ControllerRig controls = seat.rigManager != null ? seat.rigManager.ControllerRig : null;
            if (controls != null && controls.leftController != null && controls.rightController != null)
            {
                go = controls.rightController._primaryAxis - controls.leftController._primaryAxis;
                steer = Mathf.Clamp(controls.leftController._thumbstickAxis.x, -1f, 1f);
            }
            Vector3 forward = t.forward;
            forward.y = 0f;
            forward = forward.sqrMagnitude > 0.001f ? forward.normalized : Vector3.forward;
            float speed = Vector3.Dot(car.velocity, forward);
            Vector3 seatWas = seat.transform.position;
            speed += (go * 6f - speed * (Mathf.Abs(go) > 0.05f ? 0.6f : 1.5f)) * dt;
            Quaternion turn = Quaternion.Euler(0f, steer * speed * 20f * dt, 0f);
            t.rotation = turn * t.rotation;
            Vector3 ahead = turn * forward;
            t.position += ahead * speed * dt;
            t.position = new Vector3(t.position.x, StandInGame.GroundUnder(t.position + Vector3.up).y, t.position.z);
            car.velocity = ahead * speed;
            RigManager driver = seat.rigManager;
            if (driver == null) return;
            // The driver is carried round with the seat.
            driver.transform.SetPositionAndRotation(seat.transform.position + turn * (driver.transform.position - seatWas), turn * driver.transform.rotation);
        }

        /// <summary>A loose body: gravity, then it rests on the ground under it and its slide dies away.</summary>
        static void Fall(Rigidbody body, float dt, float keep)
        {
            Vector3 v = body.velocity + Physics.gravity * dt;
            body.transform.position += v * dt;
            float bottom = Bottom(body);
            Vector3 ground = StandInGame.GroundUnder(new Vector3(body.transform.position.x, bottom + 0.05f, body.transform.position.z));
            if (bottom <= ground.y)
            {
                body.transform.position += Vector3.up * (ground.y - bottom);
                v = new Vector3(v.x * keep, 0f, v.z * keep);
            }
            body.velocity = v;
        }

        static float Bottom(Rigidbody body)
        {
            float bottom = float.PositiveInfinity;
            foreach (Collider c in body.GetComponentsInChildren<Collider>())
                if (!c.isTrigger && ReferenceEquals(c.attachedRigidbody, body)) bottom = Mathf.Min(bottom, c.bounds.min.y);
            return float.IsPositiveInfinity(bottom) ? body.transform.position.y : bottom;
        }

        /// <summary>Whether a hand holds the body by any of its grips (then the hand carries it).</summary>
        static bool Held(Rigidbody body)
        {
            foreach (Grip grip in body.GetComponentsInChildren<Grip>())
                if (grip.HasAttachedHands()) return true;
            return false;
        }
    }
}
