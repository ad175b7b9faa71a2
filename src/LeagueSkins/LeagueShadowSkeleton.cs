using UnityEngine;

namespace KatarinaMod.Modules.LeagueSkins
{
    /// <summary>
    /// Runs before default scripts so shadows are placed ahead of later readers in the same frame.
    /// </summary>
    [DefaultExecutionOrder(-50)]
    public class LeagueShadowSkeleton : MonoBehaviour
    {
        /// <summary>
        /// Relative stretch, 10%, beyond which the animated offset replaces the rest offset.
        /// </summary>
        private const float TranslationTolerance = 0.1f;
        /// <summary>
        /// Guards the stretch ratio against division by a near-zero base length.
        /// </summary>
        private const float MinBoneLength = 0.01f;
        public Transform[] anchors;
        public Matrix4x4[] anchorBind;
        public Matrix4x4[] rotation;
        public Vector3[] rest;
        public Vector3[] baseRest;
        public int[] parents;
        public int[] order;
        public bool[] mapped;
        public Transform[] shadows;
        public GameObject[] parts;
        public Behaviour[] dynamics;
        public Behaviour[] baseDynamics;

        private Vector3[] position;
        private Matrix4x4[] linear;
        private Matrix4x4[] animated;
        private bool dynamicsOn;
        private LeagueShadowSkeleton[] siblings;

        // After animation, place each shadow bone from its parent using the skin's own rest offsets.
        private void LateUpdate()
        {
            if (parts == null || anchors == null) { return; }
            bool visible = false;
            for (int i = 0; i < parts.Length; i++) { if (parts[i] && parts[i].activeInHierarchy) { visible = true; break; } }
            SetDynamics(visible);
            UpdateBaseDynamics(visible);
            // Hidden skins skip all bone solving.
            if (!visible) { return; }
            int count = anchors.Length;
            // Buffers are sized again when the number of anchors changes.
            if (position == null || position.Length != count) { position = new Vector3[count]; linear = new Matrix4x4[count]; animated = new Matrix4x4[count]; }
            for (int o = 0; o < order.Length; o++)
            {
                int i = order[o];
                Transform anchor = anchors[i];
                // A bone without an anchor keeps stale values, which its children still read.
                if (!anchor) { continue; }
                // The body may be posed or partly ragdolled, so re-read its transform every frame.
                Matrix4x4 animatedNode = anchor.localToWorldMatrix * anchorBind[i];
                Matrix4x4 node = animatedNode * rotation[i];
                int parent = parents[i];
                Vector3 next;
                if (parent < 0 || !anchors[parent]) { next = animatedNode.MultiplyPoint3x4(rest[i]); }
                else if (mapped[i] && mapped[parent])
                {
                    // When the animated distance to the parent departs from the base bone length,
                    // follow the animated offset instead of the skin's rest offset.
                    Vector3 shift = anchor.position - anchors[parent].position;
                    float baseLength = animated[parent].MultiplyVector(baseRest[i] - baseRest[parent]).magnitude;
                    // For example, base length 1 and animated distance 1.2 gives 0.2 above 0.1, so
                    // the animated offset is used.
                    next = baseLength > MinBoneLength && Mathf.Abs(shift.magnitude / baseLength - 1f) > TranslationTolerance
                        ? position[parent] + shift
                        : position[parent] + linear[parent].MultiplyVector(rest[i] - rest[parent]);
                }
                else { next = position[parent] + linear[parent].MultiplyVector(rest[i] - rest[parent]); }
                position[i] = next;
                linear[i] = node;
                animated[i] = animatedNode;
                Transform shadow = shadows[i];
                // Offsets the shadow from its anchor by the gap between the solved position and
                // the bindpose position.
                if (shadow) { shadow.localPosition = anchor.InverseTransformVector(next - node.MultiplyPoint3x4(rest[i])); }
            }
        }

        internal bool PartsVisible()
        {
            if (parts == null) { return false; }
            for (int i = 0; i < parts.Length; i++) { if (parts[i] && parts[i].activeInHierarchy) { return true; } }
            return false;
        }

        // The base skeleton's own springs stay off while any skin part on this model is visible.
        private void UpdateBaseDynamics(bool visible)
        {
            if (baseDynamics == null || baseDynamics.Length == 0) { return; }
            bool active = visible;
            if (!active)
            {
                if (siblings == null) { siblings = GetComponents<LeagueShadowSkeleton>(); }
                // Another enabled skeleton on the same model with visible parts also keeps the
                // base springs off.
                for (int i = 0; i < siblings.Length && !active; i++)
                { if (siblings[i] && siblings[i] != this && siblings[i].enabled && siblings[i].PartsVisible()) { active = true; } }
            }
            for (int i = 0; i < baseDynamics.Length; i++)
            {
                Behaviour dynamic = baseDynamics[i];
                // Writes only when the state needs to change.
                if (dynamic && dynamic.enabled == active) { dynamic.enabled = !active; }
            }
        }

        private void SetDynamics(bool on)
        {
            // Toggles only on change, so other code can enable springs without being undone each
            // frame.
            if (dynamics == null || on == dynamicsOn) { return; }
            dynamicsOn = on;
            for (int i = 0; i < dynamics.Length; i++) { if (dynamics[i]) { dynamics[i].enabled = on; } }
        }

        private void OnDisable()
        {
            // Springs stop while this driver is disabled, and the base springs it held off run again.
            SetDynamics(false);
            UpdateBaseDynamics(false);
        }
    }
}
