/*
 * Builds a lookup of skin weights taken from an embedded base mesh and answers nearest-vertex
 * queries against it. Create reads the mesh and skips excluded parts. It moves each kept vertex
 * into renderer space and maps its up to four influences onto transforms of the body model by bone
 * name. It then normalises those weights and buckets every weighted vertex in a uniform 3D grid.
 * Nearest searches that grid outward from a point. The grid and cell size are filled only inside
 * Create, so instances made any other way have nothing to search.
 */
using System.Collections.Generic;
using UnityEngine;

namespace KatarinaMod.Modules.LeagueSkins
{
    internal class BaseWeightSource
    {
        /// <summary>
        /// Indexed by kept-vertex order (target), not by the base mesh's own vertex numbers.
        /// </summary>
        internal Vector3[] positions;
        /// <summary>
        /// Four slots per target vertex, so influence k of vertex t sits at t * 4 + k; unmatched
        /// slots stay null.
        /// </summary>
        internal Transform[] bones;
        internal float[] weights;
        /// <summary>
        /// Maps a packed cell key to the target vertices inside that cell; vertices left with no
        /// weight are never added.
        /// </summary>
        private readonly Dictionary<long, List<int>> grid = new Dictionary<long, List<int>>();
        private float cellSize;

        /// <summary>
        /// Caps the outward search at 30 shells of cells around the query cell.
        /// </summary>
        private const int MaxRings = 30;

        /// <summary>
        /// Returns null when the embedded mesh bytes are missing, so callers must handle a null
        /// source.
        /// </summary>
        internal static BaseWeightSource Create(LeagueSkeleton baseSkeleton, GameObject bodyModel, SkinnedMeshRenderer bodyRenderer)
        {
            byte[] bytes = LeagueResources.Load(LeagueSkinBuilder.BaseFolder, LeagueSkinBuilder.BaseMeshFile);
            if (bytes == null)
            {
                Debug.LogWarning("[Katarina LeagueSkins] Missing embedded base mesh, extra bones will stay rigid");
                return null;
            }

            LeagueMesh baseMesh = LeagueMesh.Read(bytes);
            Dictionary<string, Transform> childBones = LeagueSkinBuilder.Bones(bodyModel);
            Matrix4x4 baseToRenderer = LeagueSkinBuilder.LeagueToRenderer(bodyModel, bodyRenderer);
            HashSet<string> excludedParts = new HashSet<string>(LeagueSkinBuilder.BaseExcludedParts, System.StringComparer.OrdinalIgnoreCase);
            List<int> usedVertices = new List<int>();
            foreach (LeagueMeshPart part in baseMesh.parts)
            {
                if (excludedParts.Contains(part.name))
                {
                    continue;
                }
                // The bound on positions.Length keeps a part whose range overruns the vertex data
                // from indexing past it.
                for (int i = part.vertexStart; i < part.vertexStart + part.vertexCount && i < baseMesh.positions.Length; i++)
                {
                    usedVertices.Add(i);
                }
            }

            BaseWeightSource source = new BaseWeightSource
            {
                positions = new Vector3[usedVertices.Count],
                bones = new Transform[usedVertices.Count * 4],
                weights = new float[usedVertices.Count * 4]
            };
            Bounds bounds = new Bounds();
            for (int target = 0; target < usedVertices.Count; target++)
            {
                int sourceVertex = usedVertices[target];
                Vector3 point = baseToRenderer.MultiplyPoint3x4(baseMesh.positions[sourceVertex]);
                source.positions[target] = point;
                if (target == 0)
                {
                    // Seeding from the first point stops the default bounds, centred on the
                    // origin, from stretching the extent.
                    bounds = new Bounds(point, Vector3.zero);
                }
                else
                {
                    bounds.Encapsulate(point);
                }

                for (int influence = 0; influence < 4; influence++)
                {
                    float weight = baseMesh.weights[sourceVertex * 4 + influence];
                    int localBone = baseMesh.boneIndices[sourceVertex * 4 + influence];
                    // An influence is dropped if its weight is not positive or its bone index has
                    // no skeleton entry; its slot keeps a null bone and zero weight.
                    if (weight <= 0f || localBone >= baseSkeleton.influences.Length)
                    {
                        continue;
                    }

                    int skeletonBone = baseSkeleton.influences[localBone];
                    if (skeletonBone >= baseSkeleton.names.Length)
                    {
                        continue;
                    }

                    string boneName = baseSkeleton.names[skeletonBone];
                    // Bones whose names match an ignored keyword, or that the body model lacks,
                    // also leave their slot empty.
                    if (!IsIgnored(boneName) && childBones.TryGetValue(boneName, out Transform bone))
                    {
                        source.bones[target * 4 + influence] = bone;
                        source.weights[target * 4 + influence] = weight;
                    }
                }

                float total = 0f;
                for (int influence = 0; influence < 4; influence++)
                {
                    total += source.weights[target * 4 + influence];
                }

                // Example: surviving weights 0.6 and 0.2 total 0.8 and become 0.75 and 0.25. If
                // only 0.4 survived, the vertex is cleared instead and never enters the grid.
                if (total >= 0.5f)
                {
                    for (int influence = 0; influence < 4; influence++)
                    {
                        source.weights[target * 4 + influence] /= total;
                    }
                }
                else
                {
                    for (int influence = 0; influence < 4; influence++)
                    {
                        source.bones[target * 4 + influence] = null;
                        source.weights[target * 4 + influence] = 0f;
                    }
                }
            }

            // About 40 cells span the largest extent, e.g. a 2-unit-tall mesh gives 0.05-unit
            // cells.
            source.cellSize = Mathf.Max(bounds.size.x, bounds.size.y, bounds.size.z) / 40f;
            if (source.cellSize <= 0f)
            {
                // A zero extent, from no kept vertices or all at one point, would make Cell divide
                // by zero.
                source.cellSize = 0.05f;
            }

            for (int target = 0; target < source.positions.Length; target++)
            {
                if (source.weights[target * 4] <= 0f
                    && source.weights[target * 4 + 1] <= 0f
                    && source.weights[target * 4 + 2] <= 0f
                    && source.weights[target * 4 + 3] <= 0f)
                {
                    continue;
                }

                long key = source.Key(source.Cell(source.positions[target].x), source.Cell(source.positions[target].y), source.Cell(source.positions[target].z));
                if (!source.grid.TryGetValue(key, out List<int> cell))
                {
                    cell = new List<int>();
                    source.grid[key] = cell;
                }

                cell.Add(target);
            }

            return source;
        }

        private static bool IsIgnored(string jointName)
        {
            foreach (string keyword in LeagueSkinBuilder.TransferIgnoredBoneKeywords)
            {
                if (jointName.IndexOf(keyword, System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        private int Cell(float value)
        {
            return Mathf.FloorToInt(value / cellSize);
        }

        private long Key(int x, int y, int z)
        {
            // Each axis keeps its low 21 bits in its own field, so a negative cell index cannot
            // bleed into the next axis's bits.
            return ((long)(x & 0x1FFFFF) << 42) | ((long)(y & 0x1FFFFF) << 21) | (long)(z & 0x1FFFFF);
        }

        // Returns the target index closest to the given point or negative when nothing is in range.
        internal int Nearest(Vector3 point)
        {
            // The search starts in the cell holding the query point.
            int baseX = Cell(point.x);
            int baseY = Cell(point.y);
            int baseZ = Cell(point.z);
            int best = -1;
            float bestDistance = float.MaxValue;
            for (int ring = 0; ring <= MaxRings; ring++)
            {
                for (int dx = -ring; dx <= ring; dx++)
                {
                    for (int dy = -ring; dy <= ring; dy++)
                    {
                        for (int dz = -ring; dz <= ring; dz++)
                        {
                            // Only cells whose Chebyshev distance equals the ring are visited, so
                            // each ring is the hollow shell not covered by earlier rings.
                            if (System.Math.Max(System.Math.Abs(dx), System.Math.Max(System.Math.Abs(dy), System.Math.Abs(dz))) != ring)
                            {
                                continue;
                            }

                            if (!grid.TryGetValue(Key(baseX + dx, baseY + dy, baseZ + dz), out List<int> cell))
                            {
                                continue;
                            }

                            foreach (int candidate in cell)
                            {
                                float distance = (positions[candidate] - point).sqrMagnitude;
                                if (distance < bestDistance)
                                {
                                    bestDistance = distance;
                                    best = candidate;
                                }
                            }
                        }
                    }
                }

                // Any cell in the next ring lies at least ring * cellSize from the point. Once the
                // best squared distance is within that, no unvisited cell can hold a closer
                // vertex. Example: with 0.05 cells, a best distance of 0.08 after ring 2 (limit
                // 0.1) stops the search.
                if (best >= 0)
                {
                    float ringDistance = ring * cellSize;
                    if (bestDistance <= ringDistance * ringDistance)
                    {
                        break;
                    }
                }
            }

            // Stays -1 if the 31 rings from 0 through MaxRings hold no weighted vertex.
            return best;
        }
    }
}
