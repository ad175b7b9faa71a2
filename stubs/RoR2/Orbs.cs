// Stand-in for the game (RoR2): orbs, travelling effects that act when they arrive.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2.Orbs
{
    public abstract class Orb
    {
        public Vector3 origin;
        public HurtBox target;
        public float duration;
        internal float timeUntilArrival;

        public float distanceToTarget => target ? Vector3.Distance(origin, target.transform.position) : 0f;

        public virtual void Begin()
        {
        }

        public virtual void OnArrival()
        {
        }
    }

    public class OrbManager : MonoBehaviour
    {
        private static OrbManager current;
        private readonly List<Orb> travelling = new List<Orb>();

        public static OrbManager instance
        {
            get
            {
                if (!current)
                {
                    current = new GameObject("OrbManager").AddComponent<OrbManager>();
                }
                return current;
            }
        }

        public void AddOrb(Orb orb)
        {
            orb.Begin();
            // Begin is where an orb works out its flight time, so the clock starts after it.
            orb.timeUntilArrival = orb.duration;
            travelling.Add(orb);
        }

        private void FixedUpdate()
        {
            foreach (Orb orb in travelling.ToArray())
            {
                orb.timeUntilArrival -= Time.fixedDeltaTime;
                if (orb.timeUntilArrival <= 0f)
                {
                    travelling.Remove(orb);
                    orb.OnArrival();
                }
            }
        }
    }
}
