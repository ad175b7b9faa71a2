/*
 * Awake runs the mod's setup steps in an order that matters. The config is read before its
 * coefficient is copied into ThrowDagger. The asset bundle is loaded before the knife ghost, the
 * effects and the survivor load from it. The survivor comes last.
 */
using BepInEx;
using KatarinaMod.Modules;
using KatarinaMod.Modules.LeagueVfx;
using KatarinaMod.SkillStates.Katarina.Weapon;

namespace KatarinaMod
{
    // The mod's start: the mod loader finds this plugin and calls Awake once, at content load.
    [BepInPlugin(MODUID, MODNAME, MODVERSION)]
    public class KatarinaPlugin : BaseUnityPlugin
    {
        public const string MODUID = "com.KatarinaMod.Katarina";
        public const string MODNAME = "KatarinaMod";
        public const string MODVERSION = "1.0.0";

        private void Awake()
        {
            Modules.Config.ReadConfig(Config);
            // The value is copied once, so editing the config entry later does not reach
            // ThrowDagger.
            ThrowDagger.damageCoefficient = Modules.Config.bouncingBlades_damageCoefficient.Value;
            Assets.PopulateAssets();
            Projectiles.RegisterProjectiles();
            DaggerOrbEffect.CreatePrefab();
            DaggerPickupHitEffect.CreatePrefab();
            VoracitySpinEffect.CreatePrefab();
            Survivor.CreateSurvivor();
            Logger.LogInfo("Katarina loaded");
        }
    }
}
