/*
 * Draws fading, tinted copies of a set of meshes along the path they move through. SetSource
 * collects the meshes and allocates a ring of MaxSnapshots snapshots, each sized to the number of
 * parts. While emitting is true, each LateUpdate records the parts' world matrices into the next
 * ring slot, at most once per Interval. Every snapshot younger than Lifetime is then redrawn with
 * Graphics.DrawMesh, and its alpha falls toward zero. The material is built once and shared by
 * every instance; a failed build is remembered, after which nothing is drawn.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace KatarinaMod.Modules.LeagueVfx
{
    /// <summary>
    /// Послеобразы даггера: пока emitting включён, каждые Interval секунд запоминаем положения
    /// мешей источника и рисуем их копиями, которые гаснут за Lifetime.
    /// </summary>
    internal class DaggerAfterimages : MonoBehaviour
    {
        /// <summary>
        /// Snapshots are at least Interval apart, so 20 slots span at least 0.24 s, which is longer
        /// than Lifetime. The oldest slot has therefore expired before it is overwritten.
        /// </summary>
        private const float Interval = 0.012f;
        private const float Lifetime = 0.16f;
        private const float StartAlpha = 0.6f;
        private const int MaxSnapshots = 20;

        private static readonly Color Tint = new Color(1f, 0.12f, 0.22f, 1f);

        private static Material material;
        /// <summary>
        /// Latches a failed material build so later frames skip the attempt instead of retrying it.
        /// </summary>
        private static bool materialFailed;

        internal bool emitting;

        private Snapshot[] snapshots;
        private int next;
        private MaterialPropertyBlock block;
        private readonly List<Part> parts = new List<Part>();
        private float lastSnapshotTime = -1f;

        /// <summary>Собирает меши источника, по которым рисуются копии.</summary>
        internal void SetSource(Transform source)
        {
            parts.Clear();
            if (source)
            {
                // Inactive children are included too. A mesh is kept only if it sits on the same
                // object as a MeshRenderer.
                foreach (var filter in source.GetComponentsInChildren<MeshFilter>(true))
                {
                    if (!filter.sharedMesh || !filter.GetComponent<MeshRenderer>())
                    {
                        continue;
                    }
                    parts.Add(new Part { transform = filter.transform, mesh = filter.sharedMesh, layer = filter.gameObject.layer });
                }
            }
            // The ring is rebuilt on every call because each snapshot's matrix array must match
            // the new parts count.
            snapshots = new Snapshot[MaxSnapshots];
            for (int i = 0; i < MaxSnapshots; i++)
            {
                snapshots[i] = new Snapshot { matrices = new Matrix4x4[parts.Count] };
            }
            Clear();
        }

        internal void Clear()
        {
            if (snapshots != null)
            {
                foreach (var snapshot in snapshots)
                {
                    snapshot.used = false;
                }
            }
            next = 0;
            lastSnapshotTime = -1f;
        }

        private void OnDisable()
        {
            emitting = false;
            Clear();
        }

        private void LateUpdate()
        {
            // Nothing is drawn until SetSource has run and found at least one mesh.
            if (snapshots == null || parts.Count == 0)
            {
                return;
            }
            if (!EnsureMaterial())
            {
                return;
            }
            float time = Time.time;
            // A negative lastSnapshotTime, set by Clear, lets the first snapshot after a reset be
            // taken at once.
            if (emitting && (lastSnapshotTime < 0f || time - lastSnapshotTime >= Interval))
            {
                lastSnapshotTime = time;
                var snapshot = snapshots[next];
                next = (next + 1) % MaxSnapshots;
                snapshot.used = true;
                snapshot.time = time;
                for (int i = 0; i < parts.Count; i++)
                {
                    var t = parts[i].transform;
                    // A destroyed part gets a zero matrix, which collapses its copy to a single
                    // point.
                    snapshot.matrices[i] = t ? t.localToWorldMatrix : Matrix4x4.zero;
                }
            }
            if (block == null)
            {
                block = new MaterialPropertyBlock();
            }
            foreach (var snapshot in snapshots)
            {
                if (!snapshot.used)
                {
                    continue;
                }
                float age = time - snapshot.time;
                if (age >= Lifetime)
                {
                    snapshot.used = false;
                    continue;
                }
                // A snapshot taken this frame has age 0 and is skipped, so no copy sits exactly on
                // the source.
                if (age <= 0f)
                {
                    continue;
                }
                // The fade is quadratic. At age 0.08 s, fade is 0.5 and alpha is 0.6 × 0.25 =
                // 0.15.
                float fade = 1f - age / Lifetime;
                var color = Tint;
                color.a = StartAlpha * fade * fade;
                // The color is set under both property names, so it reaches the shader whichever
                // of the two it reads.
                block.SetColor("_TintColor", color);
                block.SetColor("_Color", color);
                for (int i = 0; i < parts.Count; i++)
                {
                    var part = parts[i];
                    if (!part.mesh)
                    {
                        continue;
                    }
                    for (int j = 0; j < part.mesh.subMeshCount; j++)
                    {
                        Graphics.DrawMesh(part.mesh, snapshot.matrices[i], material, part.layer, null, j, block, false, false);
                    }
                }
            }
        }

        private static bool EnsureMaterial()
        {
            if (material)
            {
                return true;
            }
            if (materialFailed)
            {
                return false;
            }
            material = LeagueVfxAssets.CreateMaterial(
                "matKatarinaDaggerAfterimage", Texture2D.whiteTexture, true, 5);
            if (!material)
            {
                materialFailed = true;
                return false;
            }
            return true;
        }

        private class Part
        {
            internal Transform transform;
            internal Mesh mesh;
            internal int layer;
        }

        private class Snapshot
        {
            internal Matrix4x4[] matrices;
            internal float time;
            internal bool used;
        }
    }
}
