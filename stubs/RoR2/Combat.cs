// Stand-in for the game (RoR2): bodies, health, hurt boxes, teams, target searches and blast attacks.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2
{
    /// <summary>
    /// The game's TeamIndex also has Lunar and Void teams, so TeamMask.all here covers only
    /// Neutral, Player and Monster.
    /// </summary>
    public enum TeamIndex
    {
        None = -1,
        Neutral,
        Player,
        Monster
    }

    public struct TeamMask
    {
        private int bits;

        public static TeamMask all => new TeamMask { bits = (1 << 3) - 1 };

        public bool HasTeam(TeamIndex team)
        {
            return team >= TeamIndex.Neutral && (bits & (1 << (int)team)) != 0;
        }

        public static TeamMask GetEnemyTeams(TeamIndex team)
        {
            TeamMask mask = all;
            if (team >= TeamIndex.Neutral)
            {
                mask.bits &= ~(1 << (int)team);
            }
            return mask;
        }
    }

    public class TeamComponent : MonoBehaviour
    {
        public TeamIndex teamIndex = TeamIndex.None;
    }

    public enum DamageType
    {
        Generic = 0
    }

    public class DamageInfo
    {
        public GameObject attacker;
        public GameObject inflictor;
        public float damage;
        public Vector3 position;
        public bool crit;
        public float procCoefficient = 1f;
        public DamageType damageType;
        public Vector3 force;
    }

    public class CharacterBody : MonoBehaviour
    {
        public string baseNameToken;
        public float baseDamage = 12f;
        public float baseMaxHealth = 100f;

        // The stats come from the base values; this stand-in has no levels or items to add.
        public float damage => baseDamage;
        public float maxHealth => baseMaxHealth;

        public TeamComponent teamComponent => GetComponent<TeamComponent>();
        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public ModelLocator modelLocator => GetComponent<ModelLocator>();
        public InputBankTest inputBank => GetComponent<InputBankTest>();
        public SkillLocator skillLocator => GetComponent<SkillLocator>();

        // The body's shape is its solid collider: core at its centre, feet at its bottom.
        public Vector3 corePosition => Shape(out _, out _);

        public Vector3 footPosition
        {
            get
            {
                Vector3 core = Shape(out float halfHeight, out _);
                return core - Vector3.up * halfHeight;
            }
        }

        public float bestFitRadius
        {
            get
            {
                Shape(out float halfHeight, out float radius);
                return Mathf.Max(radius, halfHeight);
            }
        }

        private Vector3 Shape(out float halfHeight, out float radius)
        {
            Vector3 scale = transform.lossyScale;
            foreach (Collider collider in GetComponents<Collider>())
            {
                if (collider.isTrigger)
                {
                    continue;
                }
                if (collider is SphereCollider sphere)
                {
                    radius = halfHeight = sphere.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z));
                    return transform.TransformPoint(sphere.center);
                }
                if (collider is BoxCollider box)
                {
                    halfHeight = box.size.y * 0.5f * Mathf.Abs(scale.y);
                    radius = Mathf.Max(box.size.x * Mathf.Abs(scale.x), box.size.z * Mathf.Abs(scale.z)) * 0.5f;
                    return transform.TransformPoint(box.center);
                }
            }
            halfHeight = 0f;
            radius = 1f;
            return transform.position;
        }
    }

    public class HealthComponent : MonoBehaviour
    {
        // Unset until first changed, so a body spawns at its full health whenever its stats are set.
        private float? currentHealth;

        public CharacterBody body => GetComponent<CharacterBody>();
        public float fullHealth => body ? body.maxHealth : 0f;

        public float health
        {
            get => currentHealth ?? fullHealth;
            set => currentHealth = value;
        }

        public bool alive => health > 0f;

        public void TakeDamage(DamageInfo damageInfo)
        {
            if (!alive)
            {
                return;
            }
            float amount = damageInfo.crit ? damageInfo.damage * 2f : damageInfo.damage;
            // Health drops by the raw amount here, while the game's TakeDamage also applies armor,
            // takes shield and barrier first and runs only on the server.
            health = Mathf.Max(0f, health - amount);
        }
    }

    public class HurtBox : MonoBehaviour
    {
        // The hurt boxes of live objects; searches and blasts look only here.
        internal static readonly List<HurtBox> active = new List<HurtBox>();

        public HealthComponent healthComponent;
        public Collider collider;
        [SerializeField]
        private TeamIndex assignedTeam = TeamIndex.None;

        // A hurt box on a body answers for the body's team.
        public TeamIndex teamIndex
        {
            get
            {
                TeamComponent team = healthComponent ? healthComponent.GetComponent<TeamComponent>() : null;
                return team ? team.teamIndex : assignedTeam;
            }
            set => assignedTeam = value;
        }

        private void Awake()
        {
            if (!healthComponent)
            {
                healthComponent = GetComponentInParent<HealthComponent>();
            }
        }

        private void OnEnable()
        {
            active.Add(this);
        }

        private void OnDisable()
        {
            active.Remove(this);
        }
    }

    public class BullseyeSearch
    {
        public enum SortMode
        {
            None,
            Distance,
            Angle
        }

        public TeamMask teamMaskFilter = TeamMask.all;
        public bool filterByLoS = true;
        public bool filterByDistinctEntity;
        public Vector3 searchOrigin;
        public Vector3 searchDirection;
        public float maxDistanceFilter = float.PositiveInfinity;
        public float maxAngleFilter = 180f;
        public SortMode sortMode = SortMode.Distance;
        private List<HurtBox> candidates = new List<HurtBox>();

        public void RefreshCandidates()
        {
            // Every enabled hurt box is a candidate here, while the game's search looks only at
            // its bullseye hurt boxes.
            IEnumerable<HurtBox> found = HurtBox.active.Where(Accepts);
            if (sortMode == SortMode.Distance)
            {
                found = found.OrderBy(hurtBox => (hurtBox.transform.position - searchOrigin).sqrMagnitude);
            }
            else if (sortMode == SortMode.Angle)
            {
                found = found.OrderBy(hurtBox => Vector3.Angle(searchDirection, hurtBox.transform.position - searchOrigin));
            }
            candidates = found.ToList();
        }

        public void FilterOutGameObject(GameObject gameObject)
        {
            candidates.RemoveAll(hurtBox => hurtBox.healthComponent.gameObject == gameObject);
        }

        public IEnumerable<HurtBox> GetResults()
        {
            return filterByDistinctEntity ? candidates.GroupBy(hurtBox => hurtBox.healthComponent).Select(group => group.First()) : candidates;
        }

        private bool Accepts(HurtBox hurtBox)
        {
            if (!hurtBox.healthComponent || !hurtBox.healthComponent.alive || !teamMaskFilter.HasTeam(hurtBox.teamIndex))
            {
                return false;
            }
            Vector3 toTarget = hurtBox.transform.position - searchOrigin;
            float distance = toTarget.magnitude;
            if (distance > maxDistanceFilter)
            {
                return false;
            }
            if (maxAngleFilter < 180f && searchDirection != Vector3.zero && Vector3.Angle(searchDirection, toTarget) > maxAngleFilter)
            {
                return false;
            }
            return !filterByLoS || !Physics.Raycast(searchOrigin, toTarget, distance, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
        }
    }

    public enum AttackerFiltering
    {
        Default,
        AlwaysHitSelf,
        NeverHitSelf
    }

    public class BlastAttack
    {
        /// <summary>
        /// The game also has Linear and SweetSpot models, which scale damage by distance from the
        /// centre; this stub has only None and never scales damage.
        /// </summary>
        public enum FalloffModel
        {
            None
        }

        public struct HitPoint
        {
            public HurtBox hurtBox;
            public Vector3 hitPosition;
        }

        public struct Result
        {
            public int hitCount;
            public HitPoint[] hitPoints;
        }

        public GameObject attacker;
        public GameObject inflictor;
        public TeamIndex teamIndex = TeamIndex.None;
        public float baseDamage;
        public float baseForce;
        public Vector3 position;
        public float radius;
        public bool crit;
        public float procCoefficient = 1f;
        public FalloffModel falloffModel;
        public DamageType damageType;
        public AttackerFiltering attackerFiltering;

        // Each health component is struck once, through its hurt box nearest the centre.
        public Result Fire()
        {
            Dictionary<HealthComponent, HitPoint> nearest = new Dictionary<HealthComponent, HitPoint>();
            foreach (HurtBox hurtBox in HurtBox.active)
            {
                HealthComponent health = hurtBox.healthComponent;
                if (!health || !health.alive || !Strikes(hurtBox))
                {
                    continue;
                }
                // Distance is measured to the hurt box's origin, while the game finds hurt boxes
                // by a physics overlap against their colliders.
                Vector3 point = hurtBox.transform.position;
                float distance = (point - position).sqrMagnitude;
                if (distance > radius * radius)
                {
                    continue;
                }
                if (!nearest.TryGetValue(health, out HitPoint known) || (known.hitPosition - position).sqrMagnitude > distance)
                {
                    nearest[health] = new HitPoint { hurtBox = hurtBox, hitPosition = point };
                }
            }
            HitPoint[] hits = nearest.Values.OrderBy(hit => (hit.hitPosition - position).sqrMagnitude).ToArray();
            foreach (HitPoint hit in hits)
            {
                hit.hurtBox.healthComponent.TakeDamage(new DamageInfo
                {
                    attacker = attacker,
                    inflictor = inflictor,
                    damage = baseDamage,
                    position = hit.hitPosition,
                    crit = crit,
                    procCoefficient = procCoefficient,
                    damageType = damageType,
                    force = (hit.hitPosition - position).normalized * baseForce
                });
            }
            return new Result { hitCount = hits.Length, hitPoints = hits };
        }

        private bool Strikes(HurtBox hurtBox)
        {
            if (attacker && hurtBox.healthComponent.gameObject == attacker)
            {
                return attackerFiltering == AttackerFiltering.AlwaysHitSelf;
            }
            return teamIndex == TeamIndex.None || hurtBox.teamIndex != teamIndex;
        }
    }
}
