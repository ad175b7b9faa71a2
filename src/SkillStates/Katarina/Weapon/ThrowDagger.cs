using EntityStates;
using KatarinaMod.Modules;
using RoR2;
using RoR2.Orbs;
using UnityEngine;

namespace KatarinaMod.SkillStates.Katarina.Weapon
{
    // Q: throws the dagger at the enemy in the aim. It flies as an orb, strikes the enemy and drops to the
    // ground beside it, where Katarina can pick it up.
    public class ThrowDagger : BaseSkillState
    {
        // Set from the config at start; skill levels raise it.
        public static float damageCoefficient;

        private const float maxDistance = 40f;
        private const float maxAngle = 15f;

        public override void OnEnter()
        {
            base.OnEnter();
            if (isAuthority)
            {
                Ray aimRay = GetAimRay();
                HurtBox target = FindTarget(aimRay);
                if (target)
                {
                    OrbManager.instance.AddOrb(new DaggerOrb
                    {
                        origin = aimRay.origin,
                        target = target,
                        attacker = gameObject,
                        damageValue = damageCoefficient * damageStat
                    });
                }
            }
            outer.SetNextStateToMain();
        }

        private HurtBox FindTarget(Ray aimRay)
        {
            BullseyeSearch search = new BullseyeSearch
            {
                teamMaskFilter = TeamMask.GetEnemyTeams(characterBody.teamComponent.teamIndex),
                filterByLoS = false,
                searchOrigin = aimRay.origin,
                searchDirection = aimRay.direction,
                maxDistanceFilter = maxDistance,
                maxAngleFilter = maxAngle,
                sortMode = BullseyeSearch.SortMode.Angle
            };
            search.RefreshCandidates();
            search.FilterOutGameObject(gameObject);
            foreach (HurtBox hurtBox in search.GetResults())
            {
                return hurtBox;
            }
            return null;
        }
    }
}
