// Stand-in for the game (RoR2): effects, their spawn data and their lifetime.
using System.Linq;
using RoR2.ContentManagement;
using UnityEngine;

namespace RoR2
{
    public enum EffectIndex
    {
        Invalid = -1
    }

    public class EffectData
    {
        public Vector3 origin;
        public Quaternion rotation = Quaternion.identity;
        public float scale = 1f;
        public float genericFloat;
        public GameObject rootObject;
        private HurtBox hurtBoxReference;
        private GameObject networkedObjectReference;

        public void SetHurtBoxReference(HurtBox hurtBox)
        {
            hurtBoxReference = hurtBox;
        }

        // Null once the hurt box is gone, as a lookup on a client would find nothing.
        public GameObject ResolveHurtBoxReference()
        {
            return hurtBoxReference ? hurtBoxReference.gameObject : null;
        }

        public void SetNetworkedObjectReference(GameObject networkedObject)
        {
            networkedObjectReference = networkedObject;
        }

        public GameObject ResolveNetworkedObjectReference()
        {
            return networkedObjectReference ? networkedObjectReference : null;
        }

        public EffectData Clone()
        {
            return (EffectData)MemberwiseClone();
        }
    }

    public class EffectComponent : MonoBehaviour
    {
        public EffectIndex effectIndex = EffectIndex.Invalid;
        public EffectData effectData;
        public bool applyScale;
        public bool parentToReferencedTransform;
        public bool positionAtReferencedTransform;
        public string soundName;
    }

    public class VFXAttributes : MonoBehaviour
    {
        public enum VFXPriority
        {
            Low,
            Medium,
            Always
        }

        public enum VFXIntensity
        {
            Low,
            Medium,
            High
        }

        public VFXPriority vfxPriority;
        public VFXIntensity vfxIntensity;
    }

    public class DestroyOnTimer : MonoBehaviour
    {
        public float duration;
        private float age;

        private void FixedUpdate()
        {
            age += Time.fixedDeltaTime;
            if (age >= duration)
            {
                Destroy(gameObject);
            }
        }
    }

    public static class EffectManager
    {
        // transmit would send the effect to the other clients; this process is the only one.
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
        {
            if (!effectPrefab || !ContentManager.effectDefs.Any(def => def.prefab == effectPrefab))
            {
                Debug.LogError("EffectManager: " + (effectPrefab ? effectPrefab.name : "null") + " is not a registered effect");
                return;
            }
            GameObject instance = Object.Instantiate(effectPrefab, effectData.origin, effectData.rotation);
            EffectComponent component = instance.GetComponent<EffectComponent>();
            if (component)
            {
                component.effectData = effectData.Clone();
                // Only applyScale acts here; in the game the effect component also plays soundName
                // and parents or positions itself at the referenced object as its flags ask.
                if (component.applyScale)
                {
                    instance.transform.localScale = Vector3.one * effectData.scale;
                }
            }
        }
    }
}
