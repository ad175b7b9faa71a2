/*
 * Loads the mod through the plugin loader, checks what it registered, then plays one scene. The
 * scene shows the character-select display in a League skin, a Q that strikes an enemy and drops
 * its dagger, a walk onto the dagger that sets off the pickup spin, and a second Q after the
 * skills mod levels the skill. Every step advances the engine through Run, a fixed
 * 60-frames-per-second loop, so orbs, projectiles and effects only change between the prints.
 * Objects are found by their runtime names. Single, Last or a -1 skin index throws when the mod
 * makes none of an object, or more than one where Single expects one.
 */
using BepInEx;
using BepInEx.Bootstrap;
using KatarinaMod;
using KatarinaMod.SkillStates.Katarina.Weapon;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Projectile;
using SkillsPlusPlus;
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

// Does the game's part, which cannot run here: loads the mod through the BepInEx replacement and plays one
// short session on the engine and game stand-ins, printing what the mod made.
internal static class Program
{
    private static void Main()
    {
        // Must come before LoadPlugins: the plugin's Config is created on first use from
        // Paths.ConfigPath, so the .cfg ends up under BepInEx/config next to the program.
        Paths.ConfigPath = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
        // All content is registered inside KatarinaPlugin.Awake, so the lookups below depend on
        // this call.
        Chainloader.LoadPlugins(typeof(KatarinaPlugin).Assembly);
        // Single throws unless exactly one survivor has this cached name.
        SurvivorDef survivor = ContentManager.survivorDefs.Single(def => def.cachedName == "Katarina");
        Console.WriteLine("Registered: survivor " + Language.GetString(survivor.displayNameToken) + ", "
            + ContentManager.projectilePrefabs.Count + " projectile, " + ContentManager.effectDefs.Count + " effects");

        // Uneven ground on the world layer: a floor and a raised step where the enemy stands.
        Box("Floor", new Vector3(0f, -0.5f, 0f), new Vector3(60f, 1f, 60f));
        // The floor's top is at y 0. The step's top is at 0.2 and it spans z 12 to 15, so the
        // ground around the enemy at z 12 has two heights.
        Box("Step", new Vector3(0f, 0.1f, 13.5f), new Vector3(6f, 0.2f, 3f));
        LocalUserManager.AddLocalUser(new GameObject("Camera").AddComponent<Camera>());

        // Character select: the display model wearing a League skin.
        GameObject display = Object.Instantiate(survivor.displayPrefab);
        ModelSkinController displaySkins = display.GetComponentInChildren<ModelSkinController>();
        // FindIndex gives -1 when no skin has this token, and skins[skin] below then throws.
        int skin = Array.FindIndex(displaySkins.skins, def => def.nameToken == "KATARINA_SKIN29_NAME");
        displaySkins.ApplySkin(skin);
        // 0.1 s is six 1/60 frames.
        Run(0.1f);
        Console.WriteLine("Display wears " + Language.GetString(displaySkins.skins[skin].nameToken) + " of "
            + displaySkins.skins.Length + " skins; parts shown: " + string.Join(", ", display.GetComponentsInChildren<SkinnedMeshRenderer>()
                .Select(renderer => renderer.name.Replace("LeagueSkin_Skin29_", ""))));

        // Katarina in the same skin, and an enemy ahead of her.
        GameObject katarina = Object.Instantiate(survivor.bodyPrefab, Vector3.zero, Quaternion.identity);
        CharacterBody body = katarina.GetComponent<CharacterBody>();
        // The same index works on the body because Survivor gives the display and the body one
        // shared skins array.
        body.modelLocator.modelTransform.GetComponent<ModelSkinController>().ApplySkin(skin);
        HealthComponent enemy = Enemy(new Vector3(0f, 1.2f, 12f));
        Run(0.1f);

        Throw(body, enemy, "Q at the enemy");
        // Single assumes the first knife has already been picked up or destroyed by the time of
        // any later check.
        ProjectileController knife = Object.FindObjectsOfType<ProjectileController>().Single();
        GameObject ring = GameObject.Find("KatarinaDaggerGroundIndicator");
        LineRenderer outline = ring.GetComponent<LineRenderer>();
        // The radius is measured with both points flattened to y 0, so a ring that follows uneven
        // ground is not made to look wider. The min and max heights run over every outline point.
        Console.WriteLine("Landed at " + knife.transform.position + ": markers " + string.Join(", ",
            new[] { "KatarinaDaggerIndicator(Clone)", "KatarinaDaggerGroundIndicator", "KatarinaDaggerLootBeam" }.Where(name => GameObject.Find(name)))
            + "; ring radius " + Vector3.Distance(Flat(outline.GetPosition(0)), Flat(ring.transform.position)).ToString("0.00")
            + ", ring heights " + Enumerable.Range(0, outline.positionCount).Min(i => outline.GetPosition(i).y).ToString("0.00")
            + " to " + Enumerable.Range(0, outline.positionCount).Max(i => outline.GetPosition(i).y).ToString("0.00"));

        // Katarina walks onto the dagger.
        float before = enemy.health;
        // A pickup needs the dagger to have lain still for 0.1 s and her foot position to be
        // within the trigger's scaled radius.
        katarina.transform.position = knife.transform.position;
        Run(0.1f);
        // Casting a Unity object to bool gives false once it is destroyed, so !knife reads true
        // after the pickup.
        Console.WriteLine("Pickup: spin " + (bool)GameObject.Find("KatarinaVoracitySpinEffect(Clone)") + ", enemy took "
            + (before - enemy.health) + ", hit effects " + Named("KatarinaDaggerPickupHitEffect(Clone)").Length
            + ", dagger gone " + !knife + ", markers gone " + !GameObject.Find("KatarinaDaggerLootBeam"));
        Run(3f);

        // The skills mod levels the Q, and the next throw hits harder.
        int level = SkillUpgrades.LevelUp(body, body.skillLocator.primary);
        Console.WriteLine("Q levelled to " + level + ": damage coefficient " + ThrowDagger.damageCoefficient);
        // Brings her back about 12 units from the enemy, inside ThrowDagger's 40-unit, 15-degree
        // search.
        katarina.transform.position = Vector3.zero;
        Throw(body, enemy, "Q again");
    }

    private static void Throw(CharacterBody body, HealthComponent enemy, string what)
    {
        float before = enemy.health;
        // Aims from the body's aim origin straight at the enemy, so the target search finds it at
        // an angle of about 0.
        body.inputBank.aimDirection = (enemy.transform.position - body.inputBank.aimOrigin).normalized;
        body.skillLocator.primary.ExecuteIfReady();
        // Three frames, enough for the orb's flight effect to exist while the dagger is still in
        // the air.
        Run(0.05f);
        // Last throws if no flight effect exists, for example when the search found no target.
        GameObject flight = Named("KatarinaDaggerOrbEffect(Clone)").Last();
        Console.WriteLine(what + ": flight effect flying " + string.Join(", ", flight.GetComponentsInChildren<MeshFilter>().Select(filter => filter.name + " " + filter.sharedMesh.name))
            + "; landing preview " + (bool)GameObject.Find("KatarinaDaggerLandingPreview"));
        // At 30 units a second, about 12 units of flight take about 0.4 s, so 2 s covers the
        // arrival and the knife's fall.
        Run(2f);
        // DaggerOrb deals the damageValue fixed at throw time, damageCoefficient times the body's
        // damage stat.
        Console.WriteLine(what + ": enemy took " + (before - enemy.health) + " (" + ThrowDagger.damageCoefficient + " x " + body.damage + ")");
    }

    private static HealthComponent Enemy(Vector3 position)
    {
        GameObject enemy = new GameObject("Lemurian");
        enemy.transform.position = position;
        // The Monster team makes it an enemy of the Player-team Katarina for the target search and
        // the pickup blast.
        enemy.AddComponent<TeamComponent>().teamIndex = TeamIndex.Monster;
        enemy.AddComponent<CharacterBody>().baseMaxHealth = 200f;
        HealthComponent health = enemy.AddComponent<HealthComponent>();
        SphereCollider hurtArea = enemy.AddComponent<SphereCollider>();
        hurtArea.isTrigger = true;
        // A trigger sphere carrying a HurtBox gives the search and the blast something to hit.
        enemy.AddComponent<HurtBox>().collider = hurtArea;
        return health;
    }

    private static void Box(string name, Vector3 position, Vector3 size)
    {
        // LayerIndex.world is the game's terrain layer.
        GameObject box = new GameObject(name) { layer = LayerIndex.world.intVal };
        box.transform.position = position;
        box.AddComponent<BoxCollider>().size = size;
    }

    /// <summary>
    /// Scans every object on each call.
    /// </summary>
    private static GameObject[] Named(string name) => Object.FindObjectsOfType<GameObject>().Where(go => go.name == name).ToArray();

    private static Vector3 Flat(Vector3 point) => new Vector3(point.x, 0f, point.z);

    private static void Run(float seconds)
    {
        // The 1e-4 slack keeps float rounding from adding a frame. Six steps of 1/60 can sum to
        // just under 0.1, and without the slack a seventh frame would run.
        for (float time = 0f; time < seconds - 1e-4f; time += 1f / 60f)
        {
            EngineLoop.RunFrame(1f / 60f);
        }
    }
}
