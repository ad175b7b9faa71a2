// Stand-in for the Unity engine (UnityEngine): Object (fake null, Destroy, Instantiate) and the serialisation copy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int nextInstanceId;
        private static GameObject prefabHolder;

        private int instanceId = ++nextInstanceId;
        private string objectName = "";
        internal bool destroyed;

        // Inactive, never-unloaded root under which prefab copies and bundle prefabs live, so they never run.
        internal static GameObject PrefabHolder
        {
            get
            {
                if (!prefabHolder)
                {
                    prefabHolder = new GameObject("PrefabHolder");
                    prefabHolder.SetActive(false);
                    DontDestroyOnLoad(prefabHolder);
                }
                return prefabHolder;
            }
        }

        public string name
        {
            get => GetName();
            set => SetName(value);
        }

        internal virtual string GetName() => objectName;
        internal virtual void SetName(string value) => objectName = value;

        public int GetInstanceID() => instanceId;

        // A memberwise copy becomes a new, live object.
        internal void ResetIdentity()
        {
            instanceId = ++nextInstanceId;
            destroyed = false;
        }

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;

        public static implicit operator bool(Object o) => !IsNull(o);

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = IsNull(a), bNull = IsNull(b);
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);
        public override int GetHashCode() => instanceId;
        public override string ToString() => IsNull(this) ? "null" : name + " (" + GetType().FullName + ")";

        // Destruction waits for the end of the current frame (or t seconds more), as in Unity.
        public static void Destroy(Object obj, float t = 0f)
        {
            if (obj)
            {
                EngineLoop.QueueDestroy(obj, t);
            }
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj)
            {
                obj.DestroyNow();
            }
        }

        internal virtual void DestroyNow()
        {
            destroyed = true;
        }

        // Scenes are never unloaded here, so there is nothing more to keep alive.
        // Loaded objects only: nothing inactive, no prefabs or bundle assets.
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return GameObject.all.Where(go => go.activeInHierarchy)
                .SelectMany(go => go.components.Where(c => !c.destroyed).Cast<Object>().Prepend(go)).OfType<T>().ToArray();
        }

        public static void DontDestroyOnLoad(Object target)
        {
        }

        public static T Instantiate<T>(T original) where T : Object => Clone(original, null, false, default(Vector3), default(Quaternion));
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Clone(original, parent, false, default(Vector3), default(Quaternion));
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Clone(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => Clone(original, parent, true, position, rotation);

        private static T Clone<T>(T original, Transform parent, bool placed, Vector3 position, Quaternion rotation) where T : Object
        {
            if (!original)
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            GameObject sourceObject = original is GameObject g ? g : original is Component c ? c.gameObject : null;
            if (sourceObject == null)
            {
                Object asset = original.CloneAsset();
                asset.name = original.name + "(Clone)";
                return (T)asset;
            }
            Dictionary<Object, Object> map = Serialization.CopyHierarchy(sourceObject);
            GameObject copy = (GameObject)map[sourceObject];
            copy.name = sourceObject.name + "(Clone)";
            if (parent)
            {
                copy.transform.AttachTo(parent);
            }
            if (placed)
            {
                copy.transform.SetPositionAndRotation(position, rotation);
            }
            if (copy.activeInHierarchy)
            {
                GameObject.Propagate(copy, true);
            }
            return (T)map[original];
        }

        // Assets (materials, meshes, textures, scriptable objects) copy their own data.
        internal virtual Object CloneAsset()
        {
            Object copy = (Object)Activator.CreateInstance(GetType(), true);
            Serialization.CopyFields(this, copy, new Dictionary<Object, Object>(), 0);
            return copy;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order)
        {
            this.order = order;
        }

        public int order { get; }
    }

    // Unity's serialisation rules for Instantiate: public or [SerializeField] fields of serialisable types are
    // copied; references to objects inside the copied hierarchy are redirected to their copies.
    internal static class Serialization
    {
        private const int MaxDepth = 10;
        private static readonly Dictionary<Type, List<FieldInfo>> fieldCache = new Dictionary<Type, List<FieldInfo>>();

        internal static Dictionary<Object, Object> CopyHierarchy(GameObject source)
        {
            Dictionary<Object, Object> map = new Dictionary<Object, Object>(new ReferenceComparer());
            CopyStructure(source, map);
            foreach (KeyValuePair<Object, Object> pair in new List<KeyValuePair<Object, Object>>(map))
            {
                if (pair.Key is Component)
                {
                    CopyFields(pair.Key, pair.Value, map, 0);
                }
            }
            return map;
        }

        private static GameObject CopyStructure(GameObject source, Dictionary<Object, Object> map)
        {
            GameObject copy = new GameObject(source.name, source.activeSelf) { layer = source.layer, tag = source.tag };
            map[source] = copy;
            map[source.transform] = copy.transform;
            foreach (Component component in source.components)
            {
                if (!(component is Transform))
                {
                    Component clone = (Component)Activator.CreateInstance(component.GetType(), true);
                    copy.Attach(clone);
                    map[component] = clone;
                }
            }
            foreach (Transform child in source.transform)
            {
                CopyStructure(child.gameObject, map).transform.AttachTo(copy.transform);
            }
            return copy;
        }

        internal static void CopyFields(object source, object target, Dictionary<Object, Object> map, int depth)
        {
            foreach (FieldInfo field in SerializedFields(source.GetType()))
            {
                if (TryCopy(field.GetValue(source), field.FieldType, map, depth, out object value))
                {
                    field.SetValue(target, value);
                }
            }
        }

        private static List<FieldInfo> SerializedFields(Type type)
        {
            if (fieldCache.TryGetValue(type, out List<FieldInfo> fields))
            {
                return fields;
            }
            fields = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(Object) && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    bool marked = f.IsPublic || f.IsDefined(typeof(SerializeField), false);
                    if (marked && !f.IsInitOnly && !f.IsNotSerialized && IsSerializable(f.FieldType))
                    {
                        fields.Add(f);
                    }
                }
            }
            fieldCache[type] = fields;
            return fields;
        }

        private static bool IsSerializable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t))
            {
                return true;
            }
            if (t.IsArray)
            {
                // Nested collections such as int[][] or List<int[]> pass this check and get
                // copied, whereas Unity does not serialise a collection of collections.
                return t.GetArrayRank() == 1 && IsSerializable(t.GetElementType());
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                return IsSerializable(t.GetGenericArguments()[0]);
            }
            if (EngineValue(t))
            {
                return true;
            }
            bool system = t.Namespace != null && t.Namespace.StartsWith("System");
            return !system && !t.IsAbstract && !t.IsInterface && !typeof(Delegate).IsAssignableFrom(t) && t.IsDefined(typeof(SerializableAttribute), false);
        }

        // The engine's own structs (Vector3, Color, Matrix4x4...) hold no references and copy as they are.
        private static bool EngineValue(Type t) => t.IsValueType && t.Assembly == typeof(Object).Assembly && t.Namespace != null && t.Namespace.StartsWith("UnityEngine");

        private static bool TryCopy(object value, Type type, Dictionary<Object, Object> map, int depth, out object result)
        {
            result = value;
            // A null field stays null in the copy; Unity's serialiser does not keep null for a
            // [Serializable] class, array or list field and gives a new empty one instead.
            if (value == null || value is string || type.IsPrimitive || type.IsEnum)
            {
                return true;
            }
            if (value is Object unityObject)
            {
                result = map.TryGetValue(unityObject, out Object copy) ? copy : unityObject;
                return true;
            }
            if (depth >= MaxDepth)
            {
                return false;
            }
            if (value is Array array)
            {
                Type elementType = type.GetElementType();
                Array copy = Array.CreateInstance(elementType, array.Length);
                for (int i = 0; i < array.Length; i++)
                {
                    if (TryCopy(array.GetValue(i), elementType, map, depth + 1, out object element))
                    {
                        copy.SetValue(element, i);
                    }
                }
                result = copy;
                return true;
            }
            if (value is IList list)
            {
                Type elementType = type.GetGenericArguments()[0];
                IList copy = (IList)Activator.CreateInstance(type);
                foreach (object item in list)
                {
                    copy.Add(TryCopy(item, elementType, map, depth + 1, out object element) ? element : null);
                }
                result = copy;
                return true;
            }
            if (EngineValue(type))
            {
                return true;
            }
            // A [Serializable] struct or class: a new value whose fields are copied the same way.
            object target = type.IsValueType ? Activator.CreateInstance(type) : Activator.CreateInstance(value.GetType(), true);
            CopyFields(value, target, map, depth + 1);
            result = target;
            return true;
        }

        private sealed class ReferenceComparer : IEqualityComparer<Object>
        {
            public bool Equals(Object a, Object b) => ReferenceEquals(a, b);
            public int GetHashCode(Object o) => o.GetInstanceID();
        }
    }
}
