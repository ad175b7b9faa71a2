/*
 * Binds the one player setting, the Q's damage coefficient, with a default of 2. KatarinaPlugin
 * copies it into ThrowDagger at load.
 */
using BepInEx.Configuration;

namespace KatarinaMod.Modules
{
    // Settings a player can change in the plugin's .cfg file.
    internal static class Config
    {
        internal static ConfigEntry<float> bouncingBlades_damageCoefficient;

        internal static void ReadConfig(ConfigFile config)
        {
            bouncingBlades_damageCoefficient = config.Bind("Q - Bouncing Blade", "Damage coefficient", 2f,
                "Damage of the thrown dagger, and of its pickup strike, as a multiple of Katarina's damage. Skill levels add to it.");
        }
    }
}
