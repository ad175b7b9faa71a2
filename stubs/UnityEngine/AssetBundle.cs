// Stand-in for the Unity engine (UnityEngine): AssetBundle reading the plain text listing of the contract.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    // Listing lines: "<Type> <path> [x y z]"; '#' comments and blank lines are skipped. Component types build
    // (or reuse) the prefab hierarchy of the path and put the component on its leaf; asset types make a blank
    // asset of that name.
    public sealed class AssetBundle : Object
    {
        private readonly Dictionary<string, Object> assets = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);

        private AssetBundle()
        {
        }

        /// <summary>
        /// Unity reads its binary bundle format here and returns null for data it cannot load; this
        /// stub reads the text listing instead and throws InvalidDataException on a malformed line
        /// or an unknown component type.
        /// </summary>
        public static AssetBundle LoadFromStream(Stream stream)
        {
            AssetBundle bundle = new AssetBundle();
            using (StreamReader reader = new StreamReader(stream))
            {
                string line;
                int number = 0;
                while ((line = reader.ReadLine()) != null)
                {
                    number++;
                    line = line.Trim();
                    if (line.Length == 0 || line.StartsWith("#"))
                    {
                        continue;
                    }
                    string[] parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length != 2 && parts.Length != 5)
                    {
                        throw new InvalidDataException("Asset bundle listing line " + number + ": expected '<Type> <path> [x y z]'.");
                    }
                    bundle.Add(parts, number);
                }
            }
            return bundle;
        }

        private void Add(string[] parts, int number)
        {
            string typeName = parts[0], path = parts[1];
            switch (typeName)
            {
                case "Material":
                    assets[path] = new Material(Shader.standard) { name = path };
                    return;
                case "Texture2D":
                    // Textures and sprites are always blank 32 by 32 images, and materials only
                    // carry the standard shader of this stub, whereas a real bundle gives back the
                    // stored image and material data.
                    assets[path] = new Texture2D(32, 32) { name = path };
                    return;
                case "Sprite":
                    Texture2D texture = new Texture2D(32, 32) { name = path };
                    Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f));
                    sprite.name = path;
                    assets[path] = sprite;
                    return;
                case "Mesh":
                    assets[path] = new Mesh { name = path };
                    return;
            }
            Transform leaf = Leaf(path);
            if (parts.Length == 5)
            {
                leaf.localPosition = new Vector3(Number(parts[2]), Number(parts[3]), Number(parts[4]));
            }
            if (typeName == "GameObject" || typeName == "Transform")
            {
                return;
            }
            Type type = FindType(typeName);
            if (type == null || !typeof(Component).IsAssignableFrom(type))
            {
                throw new InvalidDataException("Asset bundle listing line " + number + ": unknown component type '" + typeName + "'.");
            }
            // The hierarchy sits under the inactive prefab holder, so nothing added here wakes.
            Component component = leaf.gameObject.AddComponent(type);
            // Each mesh and material set on these components is new and empty, named after the
            // leaf, where a real bundle restores the prefab's authored mesh and material.
            if (component is MeshFilter filter)
            {
                filter.sharedMesh = new Mesh { name = leaf.name };
            }
            else if (component is SkinnedMeshRenderer skinned)
            {
                skinned.sharedMesh = new Mesh { name = leaf.name };
            }
            if (component is Renderer renderer)
            {
                renderer.sharedMaterial = new Material(Shader.standard) { name = leaf.name };
            }
        }

        private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

        private Transform Leaf(string path)
        {
            string[] names = path.Split('/');
            if (!assets.TryGetValue(names[0], out Object found) || !(found is GameObject root))
            {
                root = new GameObject(names[0]);
                root.transform.SetParent(PrefabHolder.transform, false);
                assets[names[0]] = root;
            }
            Transform current = root.transform;
            for (int i = 1; i < names.Length; i++)
            {
                Transform next = current.Find(names[i]);
                if (next == null)
                {
                    next = new GameObject(names[i]).transform;
                    next.SetParent(current, false);
                }
                current = next;
            }
            return current;
        }

        // UnityEngine types by simple name first, then any loaded type of that simple name.
        private static Type FindType(string simpleName)
        {
            Type engineType = typeof(Object).Assembly.GetTypes().FirstOrDefault(t => t.Name == simpleName && t.Namespace != null && t.Namespace.StartsWith("UnityEngine"));
            if (engineType != null)
            {
                return engineType;
            }
            foreach (System.Reflection.Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (System.Reflection.ReflectionTypeLoadException e)
                {
                    types = e.Types.Where(t => t != null).ToArray();
                }
                Type match = types.FirstOrDefault(t => t.Name == simpleName);
                if (match != null)
                {
                    return match;
                }
            }
            return null;
        }

        // The same object on every call; null when the bundle has no such name of that type.
        public T LoadAsset<T>(string name) where T : Object
        {
            if (!assets.TryGetValue(name, out Object asset))
            {
                return null;
            }
            if (asset is T match)
            {
                return match;
            }
            return asset is GameObject prefab && typeof(Component).IsAssignableFrom(typeof(T)) ? prefab.GetComponent(typeof(T)) as T : null;
        }
    }
}
