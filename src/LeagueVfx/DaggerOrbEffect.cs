using R2API;
using RoR2;
using RoR2.Projectile;
using System.Collections.Generic;
using UnityEngine;

namespace KatarinaMod.Modules.LeagueVfx
{
    // The dagger's in-flight look: an effect flown along an arc from its origin to the target hurtbox.
    //
    // The visual is a copy of the knife's projectile ghost, cloned once per ghost and cached. A skin that restyles
    // its knife supplies its own ghost through its projectile ghost replacements, so the look follows what is equipped.
    internal class DaggerOrbEffect : MonoBehaviour
    {
        internal static GameObject prefab;

        private const float SpinSpeed = 1260f;   // degrees per second
        private const float ArcPerMeter = 0.12f; // lob height, so it reads as thrown rather than fired
        private const float MinArc = 0.3f;
        private const float MaxArc = 2.5f;

        private static readonly Dictionary<GameObject, Template> templates = new Dictionary<GameObject, Template>();
        private static GameObject holder;

        private EffectComponent effectComponent;
        private GameObject visualSource;
        private GameObject visual;
        private Template template;
        private Renderer[] visualRenderers;
        private ParticleSystem[] visualParticles;
        private DaggerAfterimages afterimages;

        private bool started;
        private bool arrived;
        private float age;
        private float duration;
        private float spin;
        private Vector3 origin;
        private Vector3 lastTargetPosition;
        private Vector3 lastDirection = Vector3.forward;
        private HurtBox target;

        // ---------- prefab (definition only — call once, at content load) ----------
        internal static void CreatePrefab()
        {
            GameObject emptyObject = new GameObject("KatarinaDaggerOrbEffect");
            prefab = PrefabAPI.InstantiateClone(emptyObject, "KatarinaDaggerOrbEffect", false);
            UnityEngine.Object.Destroy(emptyObject);

            prefab.AddComponent<DaggerOrbEffect>();

            EffectComponent efc = prefab.AddComponent<EffectComponent>();
            efc.applyScale = false;             // the ghost carries its own size
            efc.parentToReferencedTransform = false;
            efc.positionAtReferencedTransform = false;
            efc.effectIndex = EffectIndex.Invalid;
            efc.soundName = "";                 // no sound of its own

            VFXAttributes vfx = prefab.AddComponent<VFXAttributes>();
            vfx.vfxPriority = VFXAttributes.VFXPriority.Always;
            vfx.vfxIntensity = VFXAttributes.VFXIntensity.Low;

            // The timer frees the object after 4 s, so the flight plus the particle fade must
            // finish within that time.
            prefab.AddComponent<DestroyOnTimer>().duration = 4f;

            Assets.AddNewEffectDef(prefab);
        }

        // ---------- spawn (the dagger's only entry point) ----------
        internal static void Spawn(Vector3 origin, HurtBox target, float duration, GameObject attacker)
        {
            // Without a registered prefab or a target there is nothing to fly to, so nothing is
            // spawned.
            if (!prefab || !target) return;

            EffectData data = new EffectData
            {
                origin = origin,
                genericFloat = duration,
                rootObject = attacker
            };
            data.SetHurtBoxReference(target);
            // The last argument sends the effect to clients as well.
            EffectManager.SpawnEffect(prefab, data, true);
        }

        // ---------- fly ----------
        private void Awake()
        {
            effectComponent = GetComponent<EffectComponent>();
        }

        /// <summary>
        /// A pooled or reused instance gets reset here, so the next Update runs Begin again. The
        /// random start angle keeps consecutive daggers from spinning in sync.
        /// </summary>
        private void OnEnable()
        {
            started = false;
            arrived = false;
            age = 0f;
            spin = UnityEngine.Random.Range(0f, 360f);
        }

        private void OnDestroy()
        {
            // The cached ghost clone persists; this one was made for this instance.
            if (visual) Destroy(visual);
        }

        private void Update()
        {
            // Setup waits for the first Update instead of Awake or OnEnable, because EffectData is
            // only assigned after the effect is instantiated.
            if (!started)
            {
                started = true;
                Begin();
            }
            if (arrived) return; // the flight is over; the remaining particles fade until the timer frees the effect

            float dt = Time.deltaTime;
            age += dt;
            // If the target dies mid-flight, the dagger keeps flying to the last position it saw.
            if (target) lastTargetPosition = target.transform.position;

            // Begin clamps duration to at least 0.01, so this division never divides by zero.
            float t = Mathf.Clamp01(age / duration);
            float arc = Mathf.Clamp(Vector3.Distance(origin, lastTargetPosition) * ArcPerMeter, MinArc, MaxArc);

            // The lob is a parabola 4·arc·t·(1−t): zero at both ends, peak arc at t = 0.5. A 10 m
            // throw gives arc 1.2, so the dagger rises 1.2 m at midflight; a 30 m throw is capped
            // at 2.5.
            Vector3 position = Vector3.Lerp(origin, lastTargetPosition, t) + Vector3.up * (4f * arc * t * (1f - t));

            // Direction comes from this frame's motion, not the straight line to the target, so
            // the blade follows the arc. Tiny moves keep the previous direction, which avoids
            // normalizing a near-zero vector.
            Vector3 travel = position - transform.position;
            if (travel.sqrMagnitude > 1e-6f) lastDirection = travel.normalized;

            transform.position = position;
            spin += SpinSpeed * dt;

            PoseVisual(position, lastDirection);

            // Hiding happens on the same frame as the final pose, so the blade is seen landing for
            // exactly one frame.
            if (t >= 1f)
            {
                arrived = true;
                HideVisual();
            }
        }

        private void Begin()
        {
            EffectData data = effectComponent ? effectComponent.effectData : null;
            origin = data != null ? data.origin : transform.position;
            // Anything at or below 0.01 s, including a missing value, becomes 0.01 s, and the
            // dagger lands on the next frame.
            duration = data != null && data.genericFloat > 0.01f ? data.genericFloat : 0.01f;

            GameObject targetObject = data != null ? data.ResolveHurtBoxReference() : null;
            target = targetObject ? targetObject.GetComponent<HurtBox>() : null;

            lastTargetPosition = target ? target.transform.position : origin;
            Vector3 initialTravel = lastTargetPosition - origin;
            lastDirection = initialTravel.sqrMagnitude > 1e-6f ? initialTravel.normalized : Vector3.forward;

            transform.position = origin;
            transform.rotation = Quaternion.identity;

            SetupVisual(ResolveGhost(data != null ? data.rootObject : null));
            PoseVisual(origin, lastDirection);
        }

        // ---------- pose ----------
        // Lays the blade along the flight direction with its face turned to the side, spins it about the
        // sideways axis, and keeps the blade's measured center on the flight path.
        private void PoseVisual(Vector3 position, Vector3 direction)
        {
            if (!visual || template == null) return;

            // The spin axis is horizontal and at right angles to travel. When flight is nearly
            // vertical the cross product collapses, so world right is used instead.
            Vector3 spinAxis = Vector3.Cross(Vector3.up, direction);
            spinAxis = spinAxis.sqrMagnitude > 1e-4f ? spinAxis.normalized : Vector3.right;

            Transform t = visual.transform;
            // Maps the template's own face and blade axes onto local forward and up. Laying that
            // onto LookRotation(spinAxis, direction) then points the face sideways and the blade
            // along the flight, whatever the ghost's authored orientation.
            Quaternion toForward = Quaternion.Inverse(Quaternion.LookRotation(template.faceNormal, template.bladeAxis));
            Quaternion baseRotation = Quaternion.LookRotation(spinAxis, direction) * toForward;

            t.rotation = Quaternion.AngleAxis(spin, spinAxis) * baseRotation;
            // Offsets by the rotated, scaled mesh center so the blade's middle, not the ghost's
            // pivot, stays on the path.
            t.position = position - t.TransformVector(template.center);
        }

        private void SetupVisual(GameObject ghost)
        {
            if (!ghost)
            {
                if (visual) visual.SetActive(false);
                return;
            }

            // The clone is rebuilt only when the resolved ghost changes, such as after a skin
            // change, or when the clone is gone. Otherwise the existing clone is reused.
            if (ghost != visualSource || !visual)
            {
                if (visual) Destroy(visual);

                template = GetTemplate(ghost);
                // visualSource stays unchanged here, so a later Begin tries this ghost again.
                if (template == null)
                {
                    // No template: the effect still flies, just without a visual.
                    return;
                }

                visualSource = ghost;
                visual = UnityEngine.Object.Instantiate(template.root, transform);
                visual.name = ghost.name + "Flying";
                visualRenderers = visual.GetComponentsInChildren<Renderer>(true);
                visualParticles = visual.GetComponentsInChildren<ParticleSystem>(true);

                // The trail follows the flying visual, rebuilt whenever the visual is rebuilt.
                if (afterimages) Destroy(afterimages);
                // The trail is tied to the visual's transform, so it must be recreated whenever
                // the visual is.
                afterimages = gameObject.AddComponent<DaggerAfterimages>();
                afterimages.SetSource(visual.transform);
            }

            visual.SetActive(true);
            if (afterimages)
            {
                afterimages.Clear();        // the previous flight's trail must not be redrawn
                afterimages.emitting = true;
            }
            foreach (Renderer r in visualRenderers) if (r) r.enabled = true;
            foreach (ParticleSystem p in visualParticles)
            {
                if (!p) continue;
                p.Clear(false);         // reset the burst so every spawn looks the same
                p.Play(false);
            }
        }

        private void HideVisual()
        {
            if (afterimages) afterimages.emitting = false;
            if (!visual) return;
            // Disable only non-particle renderers (the blade mesh) — the particles already emitted need to fade.
            foreach (Renderer r in visualRenderers)
            {
                // ParticleSystemRenderer is itself a Renderer, so it is excluded by type to keep
                // live particles visible.
                if (r && !(r is ParticleSystemRenderer)) r.enabled = false;
            }
            foreach (ParticleSystem p in visualParticles)
            {
                // StopEmitting halts new particles and lets existing ones finish. DestroyOnTimer
                // (4 s) frees the object later.
                if (p) p.Stop(false, ParticleSystemStopBehavior.StopEmitting);
            }
        }

        // ---------- ghost resolution ----------
        private static GameObject DefaultGhost()
        {
            ProjectileController pc = Projectiles.knifePrefab ? Projectiles.knifePrefab.GetComponent<ProjectileController>() : null;
            return pc ? pc.ghostPrefab : null;
        }

        // The current skin's ghost replacement for the knife projectile, or the knife's own ghost.
        private static GameObject ResolveGhost(GameObject attacker)
        {
            GameObject fallback = DefaultGhost();
            if (!attacker) return fallback;

            CharacterBody body = attacker.GetComponent<CharacterBody>();
            // Accepts either a body or a bare object carrying a ModelLocator as the attacker.
            ModelLocator modelLocator = body ? body.modelLocator : attacker.GetComponent<ModelLocator>();
            Transform modelTransform = modelLocator ? modelLocator.modelTransform : null;
            ModelSkinController skin = modelTransform ? modelTransform.GetComponent<ModelSkinController>() : null;
            if (!skin || skin.skins == null) return fallback;

            int index = skin.currentSkinIndex;
            if (index < 0 || index >= skin.skins.Length) return fallback;

            SkinDef skinDef = skin.skins[index];
            if (!skinDef || skinDef.projectileGhostReplacements == null) return fallback;

            foreach (SkinDef.ProjectileGhostReplacement replacement in skinDef.projectileGhostReplacements)
            {
                // Only the knife projectile's entry counts, and an entry with no replacement
                // prefab is ignored.
                if (replacement.projectilePrefab == Projectiles.knifePrefab && replacement.projectileGhostReplacementPrefab)
                    return replacement.projectileGhostReplacementPrefab;
            }

            return fallback;
        }

        private static Template GetTemplate(GameObject ghost)
        {
            // Cached per ghost. An entry whose clone was destroyed is rebuilt and overwritten
            // below.
            if (templates.TryGetValue(ghost, out Template template) && template != null && template.root) return template;

            if (!holder)
            {
                holder = new GameObject("KatarinaDaggerOrbTemplates");
                // The holder is inactive, so template clones never render or run; only instances
                // made from them activate.
                holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(holder);
            }

            GameObject root = UnityEngine.Object.Instantiate(ghost, holder.transform);
            root.name = ghost.name;
            root.transform.localPosition = Vector3.zero;
            root.transform.localRotation = Quaternion.identity;
            StripComponents(root);

            template = new Template { root = root };

            // Measure the blade off the actual model, in the clone's own frame.
            MeshFilter mesh = null;
            // Only the first mesh found with a mesh assigned is measured. A ghost with no mesh
            // keeps the Template defaults.
            foreach (MeshFilter candidate in root.GetComponentsInChildren<MeshFilter>(true))
            {
                if (!candidate.sharedMesh) continue;
                mesh = candidate;
                break;
            }

            if (mesh)
            {
                Bounds bounds = mesh.sharedMesh.bounds;
                // Combines the mesh's local frame with the clone root's inverse, so the axes and
                // center are expressed in the root's frame. Those are the frame PoseVisual
                // rotates.
                Matrix4x4 toRoot = root.transform.worldToLocalMatrix * mesh.transform.localToWorldMatrix;

                Vector3 extentX = toRoot.MultiplyVector(new Vector3(bounds.extents.x, 0f, 0f));
                Vector3 extentY = toRoot.MultiplyVector(new Vector3(0f, bounds.extents.y, 0f));
                Vector3 extentZ = toRoot.MultiplyVector(new Vector3(0f, 0f, bounds.extents.z));

                // The longest extent is taken as the blade and the shortest as the face normal.
                Vector3 blade = extentX;
                if (extentY.sqrMagnitude > blade.sqrMagnitude) blade = extentY;
                if (extentZ.sqrMagnitude > blade.sqrMagnitude) blade = extentZ;

                Vector3 face = extentX;
                if (extentY.sqrMagnitude < face.sqrMagnitude) face = extentY;
                if (extentZ.sqrMagnitude < face.sqrMagnitude) face = extentZ;

                if (blade.sqrMagnitude > 1e-6f) template.bladeAxis = blade.normalized;

                // The face normal is the thinnest axis; if that can't be told apart from the blade,
                // fall back to a direction perpendicular to the blade.
                if (face.sqrMagnitude > 1e-6f && face != blade) template.faceNormal = face.normalized;
                else template.faceNormal = Vector3.Cross(template.bladeAxis, Vector3.right).sqrMagnitude > 0.01f
                    ? Vector3.Cross(template.bladeAxis, Vector3.right).normalized
                    : Vector3.forward;

                template.center = toRoot.MultiplyPoint3x4(bounds.center);
            }

            templates[ghost] = template;
            return template;
        }

        // A ghost can carry behaviours meant for a live projectile instance. Remove the behaviours, colliders,
        // rigidbodies and other components, but keep transforms, renderers, mesh filters and particle systems.
        private static void StripComponents(GameObject root)
        {
            List<Component> behaviours = new List<Component>();
            List<Component> colliders = new List<Component>();
            List<Component> rigidbodies = new List<Component>();
            List<Component> others = new List<Component>();

            foreach (Component component in root.GetComponentsInChildren<Component>(true))
            {
                // Transforms, renderers, mesh filters and particle systems are what the flying
                // visual needs to show.
                if (!component || component is Transform || component is Renderer || component is MeshFilter || component is ParticleSystem) continue;
                if (component is Behaviour) behaviours.Add(component);
                else if (component is Collider) colliders.Add(component);
                else if (component is Rigidbody) rigidbodies.Add(component);
                else others.Add(component);
            }

            // Behaviours go first, then colliders, then rigidbodies, then the rest. Components
            // another component depends on are removed after their dependents, so none is refused
            // while still required.
            foreach (Component component in behaviours) if (component) UnityEngine.Object.DestroyImmediate(component);
            foreach (Component component in colliders) if (component) UnityEngine.Object.DestroyImmediate(component);
            foreach (Component component in rigidbodies) if (component) UnityEngine.Object.DestroyImmediate(component);
            foreach (Component component in others) if (component) UnityEngine.Object.DestroyImmediate(component);
        }

        private class Template
        {
            internal GameObject root;
            internal Vector3 bladeAxis = Vector3.up;
            internal Vector3 faceNormal = Vector3.forward;
            internal Vector3 center = Vector3.zero;
        }
    }
}
