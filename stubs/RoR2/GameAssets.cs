// Stand-in for the game (RoR2): the few built-in assets asked for, the position indicator, the local user's camera, layers and authority.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public static class LegacyResourcesAPI
    {
        private static readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>();

        // Each asset is made on first request and the same object answered after.
        public static T Load<T>(string path) where T : Object
        {
            if (!loaded.TryGetValue(path, out Object asset))
            {
                asset = Create(path);
                loaded[path] = asset;
            }
            return asset as T;
        }

        private static Object Create(string path)
        {
            switch (path)
            {
                case "Prefabs/PositionIndicators/PoiPositionIndicator":
                    return PositionIndicator.CreatePoiPrefab();
                case "Shaders/FX/HGCloudRemap":
                    return Shader.Find("Hopoo Games/FX/Cloud Remap") ?? new Shader("Hopoo Games/FX/Cloud Remap",
                        "_MainTex", "_RemapTex", "_TintColor", "_SrcBlend", "_DstBlend", "_Boost", "_AlphaBoost", "_AlphaBias",
                        "_InvFade", "_Cull", "_ZTest", "_DepthOffset", "_ExternalAlpha", "_Fade", "_CloudsOn", "_CloudOffsetOn",
                        "_DisableRemapOn", "_FadeCloseOn", "_VertexColorOn", "_VertexAlphaOn", "_CalcTextureAlphaOn",
                        "_VertexOffsetOn", "_FresnelOn", "_SkyboxOnly", "_UseUV1On");
                case "Shaders/Deferred/HGStandard":
                    return Shader.Find("Hopoo Games/Deferred/Standard") ?? new Shader("Hopoo Games/Deferred/Standard",
                        "_Color", "_MainTex", "_NormalTex", "_EmTex", "_EmColor", "_Cull", "_EnableCutout");
                default:
                    // Any other path gives null in this stub, while the game loads the asset from
                    // its resources.
                    return null;
            }
        }
    }

    // Marks a point of interest by following it. The point counts as on screen, so the inside-view part shows
    // and the outside-view arrow stays hidden; the indicator goes when its target does.
    public class PositionIndicator : MonoBehaviour
    {
        public Transform targetTransform;
        public GameObject insideViewObject;
        public GameObject outsideViewObject;
        public GameObject alwaysVisibleObject;

        private void LateUpdate()
        {
            if (!targetTransform)
            {
                Destroy(gameObject);
                return;
            }
            transform.position = targetTransform.position;
        }

        internal static GameObject CreatePoiPrefab()
        {
            GameObject prefab = new GameObject("PoiPositionIndicator");
            prefab.transform.SetParent(Object.PrefabHolder.transform, false);
            PositionIndicator indicator = prefab.AddComponent<PositionIndicator>();
            indicator.insideViewObject = SpritePart("InsideFrame", prefab.transform);
            GameObject icon = new GameObject("Icon");
            icon.transform.SetParent(indicator.insideViewObject.transform, false);
            icon.AddComponent<UnityEngine.UI.Image>();
            indicator.outsideViewObject = SpritePart("OutsideArrow", prefab.transform);
            indicator.alwaysVisibleObject = SpritePart("AlwaysVisible", prefab.transform);
            indicator.outsideViewObject.SetActive(false);
            return prefab;
        }

        private static GameObject SpritePart(string name, Transform parent)
        {
            GameObject part = new GameObject(name);
            part.transform.SetParent(parent, false);
            Texture2D texture = new Texture2D(64, 64);
            part.AddComponent<SpriteRenderer>().sprite = Sprite.Create(texture, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));
            return part;
        }
    }

    public class CameraRigController : MonoBehaviour
    {
        public Camera sceneCam;
    }

    public class LocalUser
    {
        public CameraRigController cameraRigController { get; internal set; }
    }

    public static class LocalUserManager
    {
        private static readonly List<LocalUser> localUsers = new List<LocalUser>();

        public static LocalUser GetFirstLocalUser()
        {
            return localUsers.Count > 0 ? localUsers[0] : null;
        }

        // The host's way in: a local user looking through this camera. Users whose rig is gone have left.
        public static LocalUser AddLocalUser(Camera sceneCam)
        {
            localUsers.RemoveAll(user => !user.cameraRigController);
            CameraRigController rig = sceneCam.gameObject.AddComponent<CameraRigController>();
            rig.sceneCam = sceneCam;
            LocalUser added = new LocalUser { cameraRigController = rig };
            localUsers.Add(added);
            return added;
        }
    }

    public struct LayerIndex
    {
        public static readonly LayerIndex world = new LayerIndex(11);

        public LayerIndex(int layer)
        {
            intVal = layer;
        }

        public int intVal { get; }
        public LayerMask mask => 1 << intVal;
    }

    public static class Util
    {
        public static bool HasEffectiveAuthority(NetworkIdentity networkIdentity)
        {
            // Only hasAuthority counts here; the game also gives the server authority over an
            // object no client owns, which answers false in this stub.
            return networkIdentity && networkIdentity.hasAuthority;
        }

        public static bool HasEffectiveAuthority(GameObject gameObject)
        {
            return gameObject && HasEffectiveAuthority(gameObject.GetComponent<NetworkIdentity>());
        }
    }
}
