// Replacement for the SkillsPlusPlus mod: skill levels, and the modifiers that react to a skill's level-up.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using RoR2;
using RoR2.Skills;
using SkillsPlusPlus.Modifiers;

namespace SkillsPlusPlus.Modifiers
{
    [AttributeUsage(AttributeTargets.Class)]
    public class SkillLevelModifierAttribute : Attribute
    {
        public SkillLevelModifierAttribute(string skillName, params Type[] stateTypes)
        {
            this.skillName = skillName;
            this.stateTypes = stateTypes;
        }

        public string skillName { get; }
        public Type[] stateTypes { get; }
    }

    public abstract class BaseSkillModifier
    {
        public virtual void OnSkillLeveledUp(int level, CharacterBody characterBody, SkillDef skillDef)
        {
        }

        // Skills start at level 1, which gets the base value.
        public static float AdditiveScaling(float baseValue, float additiveValue, int level)
        {
            return baseValue + additiveValue * (level - 1);
        }
    }

    public abstract class SimpleSkillModifier<T> : BaseSkillModifier
    {
    }
}

namespace SkillsPlusPlus
{
    public static class SkillUpgrades
    {
        private static readonly Dictionary<GenericSkill, int> levels = new Dictionary<GenericSkill, int>();
        private static Dictionary<string, BaseSkillModifier> modifiers;

        public static int LevelUp(CharacterBody body, GenericSkill skill)
        {
            int level = (levels.TryGetValue(skill, out int known) ? known : 1) + 1;
            levels[skill] = level;
            if (skill.skillDef && Modifiers().TryGetValue(skill.skillDef.skillName, out BaseSkillModifier modifier))
            {
                modifier.OnSkillLeveledUp(level, body, skill.skillDef);
            }
            return level;
        }

        private static Dictionary<string, BaseSkillModifier> Modifiers()
        {
            if (modifiers != null)
            {
                return modifiers;
            }
            modifiers = new Dictionary<string, BaseSkillModifier>();
            foreach (Type type in AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).SelectMany(LoadableTypes))
            {
                SkillLevelModifierAttribute attribute = type.GetCustomAttribute<SkillLevelModifierAttribute>();
                if (attribute != null && typeof(BaseSkillModifier).IsAssignableFrom(type) && !type.IsAbstract)
                {
                    modifiers[attribute.skillName] = (BaseSkillModifier)Activator.CreateInstance(type, true);
                }
            }
            return modifiers;
        }

        // An assembly whose dependencies are missing still gives the types it could load.
        private static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException failure)
            {
                return failure.Types.Where(type => type != null);
            }
        }
    }
}
