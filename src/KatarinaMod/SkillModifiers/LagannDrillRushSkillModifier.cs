/*
 * Sets the dagger-throw state's damage coefficient each time the skill levels up, computing it
 * from the configured base, a 0.3 factor and the level capped at 25.
 */
using RoR2;
using RoR2.Skills;
using SkillsPlusPlus.Modifiers;
using System;
using System.Linq;

namespace KatarinaMod.SkillModifiers
{
    [SkillLevelModifier("LagannDrillRush", typeof(SkillStates.Katarina.Weapon.ThrowDagger))]
    class LagannDrillRushSkillModifier : SimpleSkillModifier<SkillStates.Katarina.Weapon.ThrowDagger>
    {
        public override void OnSkillLeveledUp(int level, CharacterBody characterBody, SkillDef skillDef)
        {
            base.OnSkillLeveledUp(level, characterBody, skillDef);
            var clampedLevel = Math.Min(25, level); // Ensures level is capped at 25, regardless if there's a mod for non capped levels.

            // The coefficient is static, so each new value applies to every ThrowDagger state; it
            // is recomputed from the config base each time, not added onto the previous value.
            SkillStates.Katarina.Weapon.ThrowDagger.damageCoefficient = BaseSkillModifier.AdditiveScaling(Modules.Config.bouncingBlades_damageCoefficient.Value, 0.3f, clampedLevel);
        }
    }
}
