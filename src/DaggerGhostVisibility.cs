using KatarinaMod.Modules.LeagueVfx;
using R2API;
using RoR2;
using RoR2.Projectile;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace KatarinaMod.Modules
{
    // Attached to the dagger ghost. The ghost is shown only on the client with authority over the
    // thrower. On that client it also:
    //
    //  - tumbles the model end over end while in flight, with after-images trailing it;
    //  - once the dagger has stayed still for a moment (landed or lodged in a wall), stops the spin
    //    and the particles, and marks the dagger with an on-screen icon, a ground ring and a loot beam.
    internal class DaggerGhostVisibility : MonoBehaviour
    {
        // Tint of the marker's off-screen and always-visible parts.
        private static readonly Color markerTint = new Color(0.9f, 0.15f, 0.2f, 1f);

        /// <summary>
        /// Built lazily on the first landing and shared by every ghost; if building fails it stays
        /// null and the build is retried at the next landing.
        /// </summary>
        private static GameObject indicatorPrefab;

        private ProjectileGhostController ghostController;
        private Renderer[] renderers;
        private GameObject indicatorInstance;

        // Ground ring marking the dagger's pickup area and a loot beam over the dagger. Both are
        // spawned once the dagger has settled and destroyed together with the ghost.
        private GameObject groundIndicatorInstance;
        private GameObject lootBeamInstance;
        private ParticleSystem[] particleSystems;
        /// <summary>
        /// Set once the owning projectile and its owner have been found; cleared in OnEnable so a
        /// reused ghost resolves again.
        /// </summary>
        private bool resolved;

        // The dagger must fly this long before it can count as landed.
        private const float minAirTime = 0.5f;
        // How long the dagger must then stay still (moving less than settleDistance per frame) before
        // it is treated as landed.
        private const float settleTime = 0.1f;
        private const float settleDistance = 0.02f;
        /// <summary>
        /// True only on the thrower's client, from resolution until the dagger settles.
        /// </summary>
        private bool waitingForLanding;
        /// <summary>
        /// Counts only while waitingForLanding is set, so the minimum air time is measured from
        /// resolution rather than from spawn.
        /// </summary>
        private float aliveTime;
        private float stillTime;
        private Vector3 lastPosition;
        private Transform projectileTransform;

        // The ghost's model tumbles in flight, and is reset to its authored pose on landing and
        // whenever a ghost is reused for another projectile.
        private const float FlightSpinSpeed = 1980f;
        private Transform model;
        private Vector3 modelLocalPosition;
        private Quaternion modelLocalRotation;
        /// <summary>
        /// Mesh bounds centre in the model's local space; the spin pivots about this point rather
        /// than the model's origin.
        /// </summary>
        private Vector3 modelCenter;
        private Quaternion modelBladeFrame = Quaternion.identity;
        private float spin;
        private Vector3 spinPreviousPosition;
        private Vector3 spinAxis = Vector3.right;
        private DaggerAfterimages afterimages;

        private void Awake()
        {
            // Ghosts can be pooled and reused, so the per-instance setup below runs once here and
            // per-flight state is reset in OnEnable.
            ghostController = GetComponent<ProjectileGhostController>();
            // Includes particle renderers, so SetVisible(true) also re-enables any that
            // SetParticles(false) turned off.
            renderers = GetComponentsInChildren<Renderer>(true);
            particleSystems = GetComponentsInChildren<ParticleSystem>(true);

            foreach (Transform child in GetComponentsInChildren<Transform>(true))
            {
                // Only the first child named "Model" is spun; without one there is no spin, no
                // reset pose and no after-images.
                if (child.name == "Model")
                {
                    model = child;
                    break;
                }
            }
            if (model)
            {
                modelLocalPosition = model.localPosition;
                modelLocalRotation = model.localRotation;
                MeshFilter meshFilter = model.GetComponent<MeshFilter>();
                modelCenter = meshFilter && meshFilter.sharedMesh ? meshFilter.sharedMesh.bounds.center : Vector3.zero;
                if (meshFilter && meshFilter.sharedMesh)
                {
                    modelBladeFrame = BladeFrame(meshFilter.sharedMesh.bounds);
                }

                // Added only when a model exists, so every later use of afterimages checks for it
                // first.
                afterimages = gameObject.AddComponent<DaggerAfterimages>();
                afterimages.SetSource(model);
            }
        }

        private void ResetModel()
        {
            spin = 0f;
            if (model)
            {
                model.localPosition = modelLocalPosition;
                model.localRotation = modelLocalRotation;
            }
            if (afterimages)
            {
                // Stops new after-images; Clear in OnEnable is what drops existing ones.
                afterimages.emitting = false;
            }
        }

        // The frame in the mesh's own space that puts its max extent (the blade) on local y and its min
        // extent (the thickness) on z, so the spin is applied the same way no matter which way the model
        // asset happens to be oriented. Identity when the mesh has no usable bounds.
        internal static Quaternion BladeFrame(Bounds bounds)
        {
            // Example: extents (0.4, 0.05, 0.02) give max = x and min = z, so the result turns
            // mesh x onto y and mesh z onto z.
            Vector3 e = bounds.extents;
            Vector3[] axes = { Vector3.right, Vector3.up, Vector3.forward };
            float[] size = { e.x, e.y, e.z };
            int max = 0, min = 0;
            // Strict comparisons keep the lower axis on ties, so max and min only coincide when
            // all three extents are equal.
            for (int i = 1; i < 3; i++)
            {
                if (size[i] > size[max]) max = i;
                if (size[i] < size[min]) min = i;
            }
            if (max == min) return Quaternion.identity;
            return Quaternion.Inverse(Quaternion.LookRotation(axes[min], axes[max]));
        }

        // Tumbles the dagger end over end about the horizontal axis perpendicular to its movement.
        // When the dagger is momentarily still the last axis is kept.
        private void SpinModel()
        {
            Vector3 position = transform.position;
            // The previous position is updated before the model check, so the axis keeps tracking
            // travel even without a model.
            Vector3 delta = position - spinPreviousPosition;
            spinPreviousPosition = position;
            delta.y = 0f;
            // 0.000025 is 0.005 squared: horizontal movement under 5 mm in a frame keeps the
            // previous axis, and vertical movement is ignored.
            if (delta.sqrMagnitude > 0.000025f)
            {
                // Crossing up with the horizontal travel gives a horizontal axis at right angles
                // to travel, the axis of an end-over-end tumble.
                spinAxis = Vector3.Cross(Vector3.up, delta).normalized;
            }
            if (!model)
            {
                return;
            }

            // Spin accumulates without wrapping; AngleAxis accepts any angle.
            spin += FlightSpinSpeed * Time.deltaTime;

            // Start from the authored pose every frame.
            model.localPosition = modelLocalPosition;
            model.localRotation = modelLocalRotation;

            // World position of the mesh centre in the authored pose, taken before the rotation
            // below moves it.
            Vector3 center = model.TransformPoint(modelCenter);

            // The blade lies along the horizontal travel direction and its thickness along the spin
            // axis; the model is then turned about that axis and moved back so its mesh centre stays put.
            Vector3 tieBreak = Vector3.Cross(spinAxis, Vector3.up);
            // The cross product vanishes only when spinAxis is vertical, which can happen with the
            // initial transform.right.
            if (tieBreak.sqrMagnitude < 0.0001f) tieBreak = Vector3.forward;
            // Local z goes along the spin axis and local y along horizontal travel;
            // modelBladeFrame first brings the mesh's blade to y and its thickness to z.
            Quaternion frame = Quaternion.LookRotation(spinAxis, tieBreak.normalized) * modelBladeFrame;
            model.rotation = Quaternion.AngleAxis(spin, spinAxis) * frame;

            // Shifts the model so its mesh centre returns to where it was before rotating, making
            // the dagger turn in place.
            model.position += center - model.TransformPoint(modelCenter);
        }

        private void OnEnable()
        {
            resolved = false;
            waitingForLanding = false;
            aliveTime = 0f;
            stillTime = 0f;
            lastPosition = transform.position;
            // Hidden until the owner is resolved, so the ghost never shows on a client that did
            // not throw it.
            SetVisible(false);
            // Restarts particles that a previous use of this ghost stopped.
            SetParticles(true);
            ResetModel();
            spinPreviousPosition = transform.position;
            // Starting axis until the first frame with enough horizontal movement.
            spinAxis = transform.right;
            if (afterimages)
            {
                afterimages.Clear();
            }
        }

        private void OnDisable()
        {
            // The marker objects are not children of the ghost, so they are destroyed here or they
            // would outlive a disabled or reused ghost.
            if (indicatorInstance)
            {
                Destroy(indicatorInstance);
            }
            indicatorInstance = null;
            if (groundIndicatorInstance)
            {
                Destroy(groundIndicatorInstance);
            }
            groundIndicatorInstance = null;
            if (lootBeamInstance)
            {
                Destroy(lootBeamInstance);
            }
            lootBeamInstance = null;
            projectileTransform = null;
        }

        private void LateUpdate()
        {
            if (waitingForLanding)
            {
                // Runs before resolution only if a previous frame resolved, so landing checks
                // start the frame after the owner is known.
                CheckLanded();
                // CheckLanded may just have settled the dagger; a landed dagger keeps its model reset.
                if (waitingForLanding)
                {
                    SpinModel();
                    if (afterimages)
                    {
                        afterimages.emitting = true;
                    }
                }
                else
                {
                    ResetModel();
                }
            }
            // Resolution is retried every frame until both the projectile and its owner exist.
            if (resolved || !ghostController)
            {
                return;
            }

            // The projectile this ghost follows: the authority one if present, otherwise the locally
            // predicted one.
            Transform projectile = ghostController.authorityTransform
                ? ghostController.authorityTransform
                : ghostController.predictionTransform;
            if (!projectile)
            {
                return;
            }
            ProjectileController pc = projectile.GetComponent<ProjectileController>();
            if (!pc || !pc.owner)
            {
                return;
            }
            resolved = true;
            projectileTransform = projectile;

            // Other clients keep the ghost hidden and never spin it or spawn markers for it.
            bool local = Util.HasEffectiveAuthority(pc.owner.GetComponent<NetworkIdentity>());
            SetVisible(local);
            waitingForLanding = local; // only the thrower's client watches for the landing
        }

        private void CheckLanded()
        {
            aliveTime += Time.deltaTime;
            Vector3 current = transform.position;
            // A fixed per-frame distance, so the speed that counts as still depends on frame rate:
            // at 60 fps it is 0.02 × 60 = 1.2 m/s.
            bool still = (current - lastPosition).sqrMagnitude < settleDistance * settleDistance;
            lastPosition = current;

            // Any movement resets the timer, so the dagger must stay still for settleTime without
            // a break.
            if (aliveTime < minAirTime || !still)
            {
                stillTime = 0f;
                return;
            }
            stillTime += Time.deltaTime;
            // At 60 fps, 0.1 s is about six consecutive still frames.
            if (stillTime >= settleTime)
            {
                waitingForLanding = false;
                CreateIndicator();
                // Position is read after settling, so the markers appear where the dagger actually
                // came to rest.
                groundIndicatorInstance = DaggerGroundIndicator.Create(transform.position, GetPickupRadius());
                SetParticles(false);
                // May be null; the Destroy in OnDisable is guarded against that.
                lootBeamInstance = DaggerLootBeam.Create(transform.position);
            }
        }

        // The dagger's own acquisition radius, so the ring and disc cover exactly the area it picks up.
        // A trigger collider can be non-uniformly scaled, so take its radius at the largest scale axis.
        private float GetPickupRadius()
        {
            SphereCollider trigger = projectileTransform
                ? projectileTransform.GetComponent<SphereCollider>()
                : null;
            if (!trigger)
            {
                return Projectiles.pickupRadius; // fallback when the projectile has no sphere collider
            }
            return ScaledRadius(trigger);
        }

        // The pickup behaviour on the knife picks up over the same radius.
        internal static float ScaledRadius(SphereCollider trigger)
        {
            Vector3 scale = trigger.transform.lossyScale;
            // Example: radius 1.5 with scale (2, 1, -3) gives 1.5 × 3 = 4.5. Abs covers mirrored
            // (negative) scale.
            return trigger.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z));
        }

        private void SetParticles(bool on)
        {
            if (particleSystems == null)
            {
                return;
            }
            foreach (ParticleSystem ps in particleSystems)
            {
                if (!ps)
                {
                    continue;
                }
                if (on)
                {
                    // Clearing first keeps particles from a previous use of a pooled ghost from
                    // reappearing.
                    ps.Clear(false);
                    ps.Play(false);
                }
                else
                {
                    // Stops emitting and clears at once, so no particles linger over the landed
                    // dagger.
                    ps.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                    // Hide the particle renderers as well.
                    Renderer psRenderer = ps.GetComponent<Renderer>();
                    if (psRenderer)
                    {
                        psRenderer.enabled = false;
                    }
                }
            }
        }

        private void SetVisible(bool visible)
        {
            if (renderers == null)
            {
                return;
            }
            foreach (Renderer r in renderers)
            {
                if (r)
                {
                    r.enabled = visible;
                }
            }
        }

        private void CreateIndicator()
        {
            if (!indicatorPrefab)
            {
                indicatorPrefab = BuildIndicatorPrefab();
            }
            if (!indicatorPrefab)
            {
                return;
            }

            // Not parented to the ghost; PositionIndicator follows the ghost through
            // targetTransform.
            indicatorInstance = Instantiate(indicatorPrefab, transform.position, Quaternion.identity);
            PositionIndicator positionIndicator = indicatorInstance.GetComponent<PositionIndicator>();
            if (positionIndicator)
            {
                positionIndicator.targetTransform = transform;
            }
        }

        // The game's point-of-interest indicator with its on-screen sprites replaced by the Q icon and
        // its off-screen and always-visible parts tinted.
        private static GameObject BuildIndicatorPrefab()
        {
            GameObject prefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/PositionIndicators/PoiPositionIndicator");
            if (!prefab)
            {
                return null;
            }
            // The last argument keeps the clone from being registered as a network prefab; the
            // marker is purely local.
            GameObject clone = PrefabAPI.InstantiateClone(prefab, "KatarinaDaggerIndicator", false);

            PositionIndicator indicator = clone.GetComponent<PositionIndicator>();
            Sprite icon = Assets.mainAssetBundle
                ? Assets.mainAssetBundle.LoadAsset<Sprite>("KatarinaQ")
                : null;
            if (indicator && indicator.insideViewObject && icon)
            {
                // Every sprite and image in the on-screen part shows the icon; sprites are rescaled so
                // the icon keeps the width of the sprite it replaces.
                foreach (SpriteRenderer spriteRenderer in indicator.insideViewObject.GetComponentsInChildren<SpriteRenderer>(true))
                {
                    if (spriteRenderer.sprite)
                    {
                        // Scale is taken from the old sprite before it is replaced. Example: old
                        // width 1 and icon width 2 halve the scale.
                        spriteRenderer.transform.localScale *= spriteRenderer.sprite.bounds.size.x / icon.bounds.size.x;
                    }
                    spriteRenderer.sprite = icon;
                    spriteRenderer.color = Color.white;
                }
                foreach (UnityEngine.UI.Image image in indicator.insideViewObject.GetComponentsInChildren<UnityEngine.UI.Image>(true))
                {
                    image.sprite = icon;
                    image.color = Color.white;
                    image.preserveAspect = true;
                }
            }

            if (indicator)
            {
                Tint(indicator.outsideViewObject);
                Tint(indicator.alwaysVisibleObject);
            }
            return clone;
        }

        private static void Tint(GameObject root)
        {
            if (!root)
            {
                return;
            }
            foreach (SpriteRenderer spriteRenderer in root.GetComponentsInChildren<SpriteRenderer>(true))
            {
                spriteRenderer.color = markerTint;
            }
            foreach (UnityEngine.UI.Image image in root.GetComponentsInChildren<UnityEngine.UI.Image>(true))
            {
                image.color = markerTint;
            }
        }
    }
}
