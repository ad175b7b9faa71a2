/*
 * Builds and plays a short hit burst. CreatePrefab registers one effect prefab, Spawn aims it at a
 * hurt box, and each played copy builds its own child quads on its first Update. Textures and
 * materials are built once by EnsureAssets into static fields that every copy shares. Begin adds
 * the particles through Add, stretches their timing, and Tick moves, recolours, rescales and turns
 * each one every frame from the copy's age. Cleanup destroys the child quads whenever the copy is
 * disabled, destroyed or started again. CreatePrefab has to run before Spawn, which otherwise does
 * nothing.
 */
using System.Collections.Generic;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace KatarinaMod.Modules.LeagueVfx
{
	/// <summary>
	/// Played when Katarina picks a thrown dagger up: the 'Katarina_Base_Dagger_Pickup_Slash'
	/// effect. A brief flash at the hit, a red/dark shard burst and tapered embers,
	/// built at run time from particle quads placed at the struck target.
	/// </summary>
	internal class DaggerPickupHitEffect : MonoBehaviour
	{
		/// <summary>
		/// Set by CreatePrefab; Spawn returns without doing anything while it is still null.
		/// </summary>
		internal static GameObject prefab;

		// Author-space units to world units.
		private const float LeagueUnit = 0.012f;
		// Authored start times and lifetimes are stretched by this; drag and speed are divided by it.
		private const float DurationScale = 1.5f;
		// How hard the whole flash pushes past 1x.
		private const float Brightness = 1.5f;

		// The eroding materials run their 8 slices across each particle's life with a small feather band.
		private const int ErosionFrames = 8;
		/// <summary>
		/// Width of the soft edge passed to BuildShape with each slice's cut-off.
		/// </summary>
		private const float ErosionFeather = 0.3f;

		/// <summary>
		/// Static build state shared by every copy: assetsBuilt is set on the first attempt, so a
		/// failed build is never retried, and from then on assetsFailed alone decides whether
		/// copies show anything.
		/// </summary>
		private static bool assetsBuilt;
		private static bool assetsFailed;
		private static Mesh quadMesh;
		private static Mesh[] atlasCells;
		private static Material[] slashArcMaterials;
		private static Material starMaterial;
		private static Material glowMaterial;
		private static Material cutMaterial;
		private static Material shardMaterial;
		private static Material[] spikeBlendMaterials;
		private static Material[] spikeAddMaterials;
		/// <summary>
		/// Animation state for each child quad. Entries are added only by Add and cleared only by
		/// Cleanup.
		/// </summary>
		private readonly List<Particle> particles = new List<Particle>();
		/// <summary>
		/// Holds the same children as particles and is kept only so that Cleanup can destroy them.
		/// </summary>
		private readonly List<GameObject> spawned = new List<GameObject>();
		private EffectComponent effectComponent;
		/// <summary>
		/// Makes the first Update build the particles; it is reset in OnEnable so that a reused
		/// copy builds them again.
		/// </summary>
		private bool started;
		/// <summary>
		/// Seconds since the first Update. Tick compares it with each particle's stretched start
		/// and life.
		/// </summary>
		private float age;

		/// <summary>
		/// The empty base object is cloned into a prefab and then destroyed, so only the clone,
		/// with its effect components, is registered through Assets.AddNewEffectDef.
		/// </summary>
		internal static void CreatePrefab()
		{
			GameObject baseEffect = new GameObject("KatarinaDaggerPickupHitEffect");
			prefab = PrefabAPI.InstantiateClone(baseEffect, "KatarinaDaggerPickupHitEffect", false);
			Object.Destroy(baseEffect);

			prefab.AddComponent<DaggerPickupHitEffect>();
			EffectComponent effectComponent = prefab.AddComponent<EffectComponent>();
			effectComponent.applyScale = false;
			effectComponent.parentToReferencedTransform = false;
			effectComponent.positionAtReferencedTransform = false;
			effectComponent.effectIndex = EffectIndex.Invalid;
			effectComponent.soundName = "";

			VFXAttributes vfxAttributes = prefab.AddComponent<VFXAttributes>();
			vfxAttributes.vfxPriority = VFXAttributes.VFXPriority.Medium;
			vfxAttributes.vfxIntensity = VFXAttributes.VFXIntensity.Medium;

			// Every particle has finished well before this timer runs out: the latest end is the
			// third dust fan, at a start of 0.1 s plus a life of at most 0.9 s.
			prefab.AddComponent<DestroyOnTimer>().duration = 1.9499999f;

			Assets.AddNewEffectDef(prefab);
		}

		/// <summary>
		/// Centred on the dagger's target, facing away from the attacker along the ground
		/// and scaled to the target's size.
		/// </summary>
		internal static void Spawn(HurtBox target, Vector3 attackerPosition)
		{
			// Either a missing prefab or a destroyed target makes the call a no-op.
			if (!prefab || !target)
			{
				return;
			}

			CharacterBody body = target.healthComponent ? target.healthComponent.body : null;
			Vector3 origin = body ? body.corePosition : target.transform.position;
			// Only the horizontal part of the line from the attacker to the target is kept, so the
			// effect never tilts up or down.
			Vector3 outward = origin - attackerPosition;
			outward.y = 0f;
			// Attacker and target are directly above one another, so a random horizontal direction
			// is used. The random point can itself be almost zero, which is why a second check
			// falls back to world forward.
			if (outward.sqrMagnitude < 0.0001f)
			{
				Vector2 circle = Random.insideUnitCircle;
				outward = new Vector3(circle.x, 0f, circle.y);
			}
			if (outward.sqrMagnitude < 0.0001f)
			{
				outward = Vector3.forward;
			}

			// The target's size becomes the effect's scale and is clamped to between 0.8 and 3. A
			// bestFitRadius of 5 gives 3, and a target with no body gives 1.
			float radius = body ? Mathf.Clamp(body.bestFitRadius, 0.8f, 3f) : 1f;

			EffectData effect = new EffectData
			{
				origin = origin,
				rotation = Quaternion.LookRotation(outward.normalized, Vector3.up),
				scale = radius
			};
			EffectManager.SpawnEffect(prefab, effect, true);
		}

		private void Awake()
		{
			effectComponent = GetComponent<EffectComponent>();
		}

		private void OnEnable()
		{
			// A pooled effect is re-enabled with the same sub-objects still alive.
			started = false;
			age = 0f;
		}

		private void OnDisable()
		{
			Cleanup();
		}

		private void OnDestroy()
		{
			Cleanup();
		}

		private void Update()
		{
			// started is set before the asset check, so a failed build is not retried every frame.
			// The particle list then stays empty, and the loop below does nothing.
			if (!started)
			{
				started = true;
				if (!EnsureAssets())
				{
					return;
				}
				Begin();
			}

			float deltaTime = Time.deltaTime;
			age += deltaTime;

			// The camera is looked up once per frame and shared by every particle's facing.
			Camera camera = LeagueVfxAssets.BillboardCamera();
			for (int i = 0; i < particles.Count; i++)
			{
				Tick(particles[i], deltaTime, camera);
			}
		}

		private void Begin()
		{
			// Removes any children left over from an earlier play before new ones are added.
			Cleanup();

			EffectData effectData = effectComponent ? effectComponent.effectData : null;
			// A scale of zero or less, or no effect data, falls back to 1. A scale of 2 gives a
			// unit of 0.024, so the 180-unit flash becomes 4.32 world units wide.
			float scale = effectData != null && effectData.scale > 0f ? effectData.scale : 1f;
			float unit = LeagueUnit * scale;
			Vector3 position = transform.position;
			Vector3 forward = transform.rotation * Vector3.forward;
			forward.y = 0f;
			// Forward is flattened onto the ground. If it is almost vertical, world forward is
			// used instead.
			forward = forward.sqrMagnitude > 0.0001f ? forward.normalized : Vector3.forward;

			// 'Flash_Add': a short flash lying flat on the hit, 20 author units up,
			// swelling quickly and turning reddish as it fades.
			Particle cross = Add("Flash_Add", slashArcMaterials, quadMesh, Facing.Flat);
			cross.position = position + Vector3.up * (20f * unit);
			cross.direction = forward;
			// After the stretch the flash lasts 0.45 s.
			cross.life = 0.3f;
			cross.size = new Vector2(180f, 180f) * unit;
			cross.scaleTimes = new[] { 0f, 0.1f, 1f };
			cross.scaleX = new[] { 0.2f, 1.4f, 0.7f };
			cross.scaleY = cross.scaleX;
			cross.colorTimes = new[] { 0f, 0.3f, 1f };
			cross.colors = new[]
			{
				new Color(1f, 1f, 1f, 1f),
				new Color(1f, 1f, 1f, 0.7255f),
				new Color(1f, 0.0118f, 0.0118f, 0.5882f)
			};
			cross.birthColor = new Color(1f, 0.55f, 0.5f, 1f);

			// 'flash1': faint white core that sizzles small, for a brief instant.
			Particle star = Add("flash1", new[] { starMaterial }, quadMesh, Facing.Billboard);
			star.position = position;
			star.roll = Random.Range(0f, 360f);
			star.life = 0.35f;
			star.size = new Vector2(400f, 400f) * unit;
			star.scaleTimes = new[] { 0f, 0.3f, 1f };
			star.scaleX = new[] { 0.3f, 1f, 0f };
			star.scaleY = star.scaleX;
			star.birthColor = new Color(1f, 0.149f, 0.3059f, 0.8235f);
			star.colorTimes = new[] { 0f, 0.5f, 1f };
			star.colors = new[]
			{
				new Color(1f, 1f, 1f, 0f),
				new Color(1f, 1f, 1f, 0.4235f),
				new Color(1f, 1f, 1f, 0f)
			};

			// 'flash3': dark violet/gold glow swelling and shifting hue.
			Particle glow = Add("flash3", new[] { glowMaterial }, quadMesh, Facing.Billboard);
			glow.position = position;
			glow.roll = Random.Range(0f, 360f);
			glow.life = 0.35f;
			glow.size = new Vector2(400f, 400f) * unit;
			glow.scaleTimes = new[] { 0f, 0.2f, 1f };
			glow.scaleX = new[] { 0.3f, 1f, 0f };
			glow.scaleY = glow.scaleX;
			glow.birthColor = new Color(0.3333f, 0f, 0.498f, 0.3686f);
			glow.colorTimes = new[] { 0f, 1f };
			glow.colors = new[]
			{
				new Color(1f, 0.9882f, 0.5451f, 1f),
				new Color(0.1647f, 0f, 1f, 0f)
			};

			// 'Cuts': long pink-white sliver at a random angle, squashing flat as it fades.
			Particle cut = Add("Cuts", new[] { cutMaterial }, quadMesh, Facing.Billboard);
			cut.position = position;
			// Gives a random roll between -180 and 180 degrees.
			cut.roll = 180f * Random.Range(-1f, 1f);
			cut.start = 0.03f;
			cut.life = 0.3f;
			// The sliver is up to 220 units wide and 140 to 280 units tall, then scaled by unit.
			cut.size = new Vector2(220f * Random.Range(0.8f, 1f), 140f * Random.Range(1f, 2f)) * unit;
			cut.scaleTimes = new[] { 0f, 0.35f, 0.65f, 1f };
			cut.scaleX = new[] { 0.5f, 0.75f, 1f, 1.25f };
			cut.scaleY = new[] { 2f, 1f, 0.3f, 0f };
			cut.birthColor = new Color(1f, 0.8f, 0.45f, 1f);
			cut.colorTimes = new[] { 0f, 1f };
			cut.colors = new[]
			{
				new Color(1f, 0.7176f, 0.7176f, 1f),
				new Color(0.4863f, 0f, 0.0471f, 0f)
			};

			// 'Alpha_Spikes' *3: dark dust hair-fans, flung forward.
			for (int i = 0; i < 3; i++)
			{
				Particle dust = Add("Alpha_Spikes", new[] { shardMaterial }, RandomCell(), Facing.Ray);
				// At scale 1 this is 20.1 to 30 world units per second, before the division by
				// DurationScale further down.
				float speed = 2500f * Random.Range(0.67f, 1f) * unit;
				Vector3 direction = Quaternion.AngleAxis(Random.Range(-50f, 50f), Vector3.up) * forward;
				// The three fans start 0, 1/30 and 2/30 s apart, which becomes 0, 0.05 and 0.1 s
				// after the stretch.
				dust.start = i / 30f;
				dust.position = position + Vector3.up * (50f * unit) + forward * (20f * unit);
				dust.velocity = direction * speed;
				// Drag of 4 to 12, reduced to about 2.67 to 8 by the stretch. Tick uses it as an
				// exponential decay of velocity.
				dust.drag = 4f * Random.Range(1f, 3f);
				dust.direction = direction;
				dust.life = 0.5f * Random.Range(0.6f, 1.2f);
				dust.size = new Vector2(160f * Random.Range(0.7f, 1f), 160f * Random.Range(0.7f, 1.5f)) * unit;
				dust.scaleTimes = new[] { 0f, 1f };
				dust.scaleX = new[] { 0.5f, 0.2f };
				dust.scaleY = dust.scaleX;
				dust.birthColor = new Color(0.4392f, 0.4392f, 0.4392f, 1f);
				dust.colorTimes = new[] { 0f, 0.1f, 0.8f, 0.9f, 1f };
				dust.colors = new[]
				{
					new Color(0.5804f, 0.0157f, 0.0157f, 0f),
					new Color(0.302f, 0f, 0f, 1f),
					new Color(0.2275f, 0.0078f, 0.0078f, 0.6f),
					new Color(0.2118f, 0.0235f, 0.0275f, 0.3647f),
					new Color(0.051f, 0f, 0.0314f, 0f)
				};
			}

			// 'Spikes_Blend' / 'Spikes_Add' * 5: the dagger embers - red bursts, tapering into
			// alpha-blended embers and then additive lingering sparks.
			for (int i = 0; i < 5; i++)
			{
				// Indices 0 to 2 are blended and 3 to 4 are additive. The blended starts are 0.05,
				// 0.1 and 0.15, and the additive starts are 0 and 0.05, all before the stretch.
				bool additive = i >= 3;
				Particle ember = Add(additive ? "Spikes_Add" : "Spikes_Blend",
					additive ? spikeAddMaterials : spikeBlendMaterials, RandomCell(), Facing.Ray);
				ember.start = additive ? (i - 3) * 0.05f : 0.05f + i * 0.05f;
				ember.position = position + Vector3.up * (40f * unit);
				// Embers get a random horizontal direction and no velocity, so they stay where
				// they appear and only grow, recolour and erode.
				ember.direction = Quaternion.AngleAxis(Random.Range(0f, 360f), Vector3.up) * Vector3.forward;
				ember.life = 0.3f * Random.Range(0.5f, 1f);
				ember.size = new Vector2(110f * Random.Range(0.5f, 1.5f), 180f * Random.Range(0.5f, 1.5f)) * unit;
				ember.scaleTimes = new[] { 0f, 0.2f, 1f };
				ember.scaleX = new[] { 0.5f, 2f, 2f };
				ember.scaleY = new[] { 0.5f, 1.2f, 1.7f };
				ember.colorTimes = new[] { 0f, 0.3f, 0.8f, 0.9f, 1f };
				ember.colors = additive
					? new[]
					{
						new Color(0.9765f, 0.3412f, 0.0902f, 1f),
						new Color(0.9961f, 0.1373f, 0.1373f, 1f),
						new Color(0.8078f, 0.0471f, 0.0471f, 0.6f),
						new Color(0.2824f, 0f, 0f, 0.1608f),
						new Color(0.2549f, 0f, 0f, 0f)
					}
					: new[]
					{
						new Color(0.9765f, 0.3647f, 0.1804f, 1f),
						new Color(0.9961f, 0.1373f, 0.1373f, 1f),
						new Color(0.5098f, 0.0275f, 0.0275f, 0.6f),
						new Color(0.1294f, 0f, 0f, 0.1608f),
						new Color(0.0235f, 0f, 0f, 0f)
					};
			}

			// Start times and lifetimes are stretched by 1.5, drag and velocity divided by it,
			// so the whole effect plays out more slowly; every particle is brightened as well.
			for (int i = 0; i < particles.Count; i++)
			{
				// This pass has to run after every Add, because the values set above are authored
				// times and speeds. A dust fan with life 0.5 and drag 4 ends up with 0.75 and
				// about 2.67.
				Particle particle = particles[i];
				particle.start *= DurationScale;
				particle.life *= DurationScale;
				particle.drag /= DurationScale;
				particle.velocity /= DurationScale;
				particle.brightness = Brightness;
			}

			// A zero-length tick sets each particle's first colour, size, pose and visibility at
			// age 0. With a delta of zero, velocity and position are left unchanged.
			Camera camera = LeagueVfxAssets.BillboardCamera();
			for (int i = 0; i < particles.Count; i++)
			{
				Tick(particles[i], 0f, camera);
			}
		}

		/// <summary>
		/// Creates a hidden child quad under this effect, using the first material of frames, and
		/// records it in both lists. frames needs at least one entry. The caller then fills in the
		/// returned particle.
		/// </summary>
		private Particle Add(string name, Material[] frames, Mesh mesh, Facing facing)
		{
			GameObject child = new GameObject(name);
			child.transform.SetParent(transform, false);

			MeshFilter meshFilter = child.AddComponent<MeshFilter>();
			meshFilter.sharedMesh = mesh;
			MeshRenderer renderer = child.AddComponent<MeshRenderer>();
			renderer.sharedMaterial = frames[0];
			renderer.shadowCastingMode = ShadowCastingMode.Off;
			renderer.receiveShadows = false;
			renderer.lightProbeUsage = LightProbeUsage.Off;
			renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
			// Stays hidden until Tick finds the particle inside its start and life window.
			renderer.enabled = false;
			spawned.Add(child);

			Particle particle = new Particle
			{
				gameObject = child,
				renderer = renderer,
				frames = frames,
				facing = facing,
				life = 1f
			};
			particles.Add(particle);
			return particle;
		}

		/// <summary>
		/// Works out the particle's progress as age minus start over life. Outside 0 to 1 the
		/// renderer is hidden and nothing else is updated. Inside that range it moves the particle,
		/// picks its erosion slice, sets its colour and size from the keyed curves, and turns it
		/// according to its Facing.
		/// </summary>
		private void Tick(Particle particle, float deltaTime, Camera camera)
		{
			if (!particle.gameObject)
			{
				return;
			}

			// Example: start 0.045, life 0.45 and age 0.27 give (0.27 - 0.045) / 0.45 = 0.5.
			float normalizedAge = (age - particle.start) / particle.life;
			bool active = normalizedAge >= 0f && normalizedAge < 1f;
			// The renderer is switched only when visibility actually changes.
			if (particle.renderer.enabled != active)
			{
				particle.renderer.enabled = active;
			}
			if (!active)
			{
				return;
			}

			// Authored drag over particle time, integrated in world space here.
			if (particle.drag > 0f)
			{
				// Velocity is multiplied by e to the power of minus drag times delta. With drag 8
				// over a 0.02 s frame, about 85% of the speed is left.
				particle.velocity *= Mathf.Exp(-particle.drag * deltaTime);
			}
			particle.position += particle.velocity * deltaTime;

			// Eroding particles step through their slices across their life, one slice at a time.
			if (particle.frames.Length > 1)
			{
				// With 8 slices, a progress of 0.5 selects slice 4. The clamp keeps a value just
				// under 1 from going past the last slice.
				int frame = Mathf.Clamp((int)(normalizedAge * particle.frames.Length), 0, particle.frames.Length - 1);
				particle.renderer.sharedMaterial = particle.frames[frame];
			}

			// The curve value is multiplied by birthColor. Then only red, green and blue are
			// raised by brightness and may go above 1, while alpha is held to 0 to 1.
			Color color = LeagueVfxAssets.Evaluate(normalizedAge, particle.colorTimes, particle.colors)
				* particle.birthColor;
			color.r *= particle.brightness;
			color.g *= particle.brightness;
			color.b *= particle.brightness;
			color.a = Mathf.Clamp01(color.a);
			LeagueVfxAssets.SetColor(particle.renderer, particle.block, color);

			float scaleX = LeagueVfxAssets.Evaluate(normalizedAge, particle.scaleTimes, particle.scaleX);
			float scaleY = LeagueVfxAssets.Evaluate(normalizedAge, particle.scaleTimes, particle.scaleY);

			Transform transform = particle.gameObject.transform;
			transform.position = particle.position;
			// The 0.0001 floor keeps the scale from becoming exactly zero when a curve ends at 0,
			// as the star and glow do.
			transform.localScale = new Vector3(
				Mathf.Max(0.0001f, particle.size.x * scaleX),
				Mathf.Max(0.0001f, particle.size.y * scaleY),
				1f);

			// With no camera, or with the camera inside the particle, the quad is faced toward
			// world up.
			Vector3 toCamera = camera ? camera.transform.position - particle.position : Vector3.up;
			if (toCamera.sqrMagnitude < 0.0001f)
			{
				toCamera = Vector3.up;
			}
			toCamera.Normalize();

			switch (particle.facing)
			{
				case Facing.Flat:
					// The quad is laid flat, facing straight down, turned along the particle's direction.
					transform.rotation = Quaternion.LookRotation(Vector3.down, particle.direction);
					break;
				case Facing.Ray:
					Vector3 ray = particle.direction;
					// Takes out the part of the camera direction that lies along the ray. The quad
					// keeps its up axis on the ray and turns about it to face the camera as
					// closely as it can.
					Vector3 forward = toCamera - ray * Vector3.Dot(toCamera, ray);
					if (forward.sqrMagnitude < 0.0001f)
					{
						// The camera lies along the ray, so any perpendicular will do, and one is
						// taken from world right.
						forward = Vector3.Cross(ray, Vector3.right);
					}
					transform.rotation = Quaternion.LookRotation(-forward.normalized, ray);
					break;
				case Facing.Billboard:
					// Faces the camera straight on, keeps the camera's up, and then rolls about
					// the view axis by the particle's fixed random roll.
					Vector3 up = camera ? camera.transform.up : Vector3.forward;
					transform.rotation = Quaternion.LookRotation(-toCamera, up)
						* Quaternion.Euler(0f, 0f, particle.roll);
					break;
			}
		}

		/// <summary>
		/// Returns one of the four quarter-cell quads built by EnsureAssets, chosen at random.
		/// </summary>
		private static Mesh RandomCell()
		{
			return atlasCells[Random.Range(0, atlasCells.Length)];
		}

		/// <summary>
		/// Destroys the children that still exist and empties both lists. Calling it again, from
		/// OnDisable and then OnDestroy, only goes over empty lists.
		/// </summary>
		private void Cleanup()
		{
			for (int i = 0; i < spawned.Count; i++)
			{
				if (spawned[i])
				{
					Object.Destroy(spawned[i]);
				}
			}
			spawned.Clear();
			particles.Clear();
		}

		/// <summary>
		/// Loads the five shape sources and builds the quads and materials into statics, on the
		/// first call only. Any load that returns null, any exception, or a missing material marks
		/// the whole build as failed. Later calls simply return the cached result.
		/// </summary>
		private static bool EnsureAssets()
		{
			if (assetsBuilt)
			{
				return !assetsFailed;
			}
			assetsBuilt = true;

			try
			{
				// The hit's own slash blocks plus four more shapes.
				float[] blocks = LeagueVfxAssets.LoadShapeValues(
					"katarina_base_dagger_pickup_slash.tex", false,
					out int blocksWidth, out int blocksHeight);
				float[] star = LeagueVfxAssets.LoadShapeValues(
					"katarina_base_z_hit_flash.tex", true,
					out int starWidth, out int starHeight);
				float[] glow = LeagueVfxAssets.LoadShapeValues(
					"katarina_base_r_reset_ground.tex", false,
					out int glowWidth, out int glowHeight);
				float[] cut = LeagueVfxAssets.LoadShapeValues(
					"katarina_base_r_slash_01.tex", false,
					out int cutWidth, out int cutHeight);
				float[] shard = LeagueVfxAssets.LoadShapeValues(
					"katarina_base_r_tar_impact.tex", false,
					out int shardWidth, out int shardHeight);
				if (blocks == null || star == null || glow == null || cut == null || shard == null)
				{
					assetsFailed = true;
					return false;
				}

				quadMesh = LeagueVfxAssets.CreateQuadXY(new Rect(0f, 0f, 1f, 1f));
				// The four cells are the quarters of a 2 by 2 grid. Cell 0 is given the rect at
				// (0, 0.5), cell 1 (0.5, 0.5), cell 2 (0, 0) and cell 3 (0.5, 0), each 0.5 on a
				// side.
				atlasCells = new Mesh[4];
				for (int cell = 0; cell < 4; cell++)
				{
					int column = cell % 2;
					int row = cell / 2;
					atlasCells[cell] = LeagueVfxAssets.CreateQuadXY(
						new Rect(column * 0.5f, 0.5f - row * 0.5f, 0.5f, 0.5f));
				}

				starMaterial = LeagueVfxAssets.CreateMaterial("matKatarinaPickupHitStar",
					LeagueVfxAssets.BuildShape(star, starWidth, starHeight, null, 0f, 1f, "texKatarinaPickupHitStar",
						TextureWrapMode.Clamp),
					true, 13);
				glowMaterial = LeagueVfxAssets.CreateMaterial("matKatarinaPickupHitGlow",
					LeagueVfxAssets.BuildShape(glow, glowWidth, glowHeight, null, 0f, 1f, "texKatarinaPickupHitGlow",
						TextureWrapMode.Clamp),
					true, 10);
				cutMaterial = LeagueVfxAssets.CreateMaterial("matKatarinaPickupHitCut",
					LeagueVfxAssets.BuildShape(cut, cutWidth, cutHeight, null, 0f, 1f, "texKatarinaPickupHitCut",
						TextureWrapMode.Clamp),
					true, 14);
				shardMaterial = LeagueVfxAssets.CreateMaterial("matKatarinaPickupHitShard",
					LeagueVfxAssets.BuildShape(shard, shardWidth, shardHeight, null, 0f, 1f, "texKatarinaPickupHitShard",
						TextureWrapMode.Clamp),
					false, 12);

				// Each of the 8 erosion slices keeps only the part of the texture above its cut-off.
				slashArcMaterials = new Material[ErosionFrames];
				spikeBlendMaterials = new Material[ErosionFrames];
				spikeAddMaterials = new Material[ErosionFrames];
				for (int frame = 0; frame < ErosionFrames; frame++)
				{
					// The cut-offs climb evenly from 1.5 × 0.5 / 8 = 0.09375 for slice 0 up to
					// 1.40625 for slice 7.
					float cutOff = 1.5f * (frame + 0.5f) / ErosionFrames;
					Texture2D arc = LeagueVfxAssets.BuildShape(blocks, blocksWidth, blocksHeight,
						blocks, cutOff, ErosionFeather, "texKatarinaPickupHitArc" + frame,
						TextureWrapMode.Clamp);
					Texture2D spike = LeagueVfxAssets.BuildShape(shard, shardWidth, shardHeight,
						shard, cutOff, ErosionFeather, "texKatarinaPickupHitSpike" + frame,
						TextureWrapMode.Clamp);
					slashArcMaterials[frame] = LeagueVfxAssets.CreateMaterial(
						"matKatarinaPickupHitArc" + frame, arc, true, 15);
					spikeBlendMaterials[frame] = LeagueVfxAssets.CreateMaterial(
						"matKatarinaPickupHitSpikeBlend" + frame, spike, false, 11);
					spikeAddMaterials[frame] = LeagueVfxAssets.CreateMaterial(
						"matKatarinaPickupHitSpikeAdd" + frame, spike, true, 12);
				}

				// This check covers the four single materials and slice 0 of each sliced array.
				if (!starMaterial || !glowMaterial || !cutMaterial || !shardMaterial
					|| !slashArcMaterials[0] || !spikeBlendMaterials[0] || !spikeAddMaterials[0])
				{
					assetsFailed = true;
				}
			}
			catch (System.Exception exception)
			{
				Debug.LogError("KatarinaMod: failed to build the dagger pickup hit VFX\n" + exception);
				assetsFailed = true;
			}
			return !assetsFailed;
		}

		/// <summary>
		/// Chooses how Tick turns a quad. Billboard faces the camera with a roll, Flat lies face
		/// down along the direction, and Ray keeps the quad's up along the direction while turning
		/// toward the camera.
		/// </summary>
		private enum Facing
		{
			Billboard,
			Flat,
			Ray
		}

		/// <summary>
		/// Mutable state for one child quad. Begin fills it in, and Tick updates position and
		/// velocity each frame. The scale curves share scaleTimes, and the colour curve uses
		/// colorTimes.
		/// </summary>
		private class Particle
		{
			internal GameObject gameObject;
			internal MeshRenderer renderer;
			internal Material[] frames;
			internal Facing facing;
			internal float start;
			internal float life;
			/// <summary>
			/// Each particle has its own block, which SetColor receives together with that
			/// particle's renderer.
			/// </summary>
			internal MaterialPropertyBlock block = new MaterialPropertyBlock();
			internal float[] colorTimes;
			internal Color[] colors;
			internal Color birthColor = Color.white;
			internal float brightness = 1f;
			internal Vector3 position;
			internal Vector3 velocity;
			internal float drag;
			internal Vector3 direction = Vector3.forward;
			internal float roll;
			internal Vector2 size;
			internal float[] scaleTimes;
			internal float[] scaleX;
			internal float[] scaleY;
		}
	}
}
