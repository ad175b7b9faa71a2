// Stand-in for the DynamicBone plugin the game ships (global namespace): spring settings as plain data, found by reflection.
using System.Collections.Generic;
using UnityEngine;

public class DynamicBone : MonoBehaviour
{
    public Transform m_Root;
    public float m_UpdateRate = 60f;
    public float m_Damping = 0.1f;
    public float m_Elasticity = 0.1f;
    public float m_Stiffness = 0.1f;
    public float m_Inert;
    public float m_Radius;
    public Vector3 m_Gravity;
    public List<DynamicBoneCollider> m_Colliders;
}

public class DynamicBoneCollider : MonoBehaviour
{
    public Vector3 m_Center;
    public float m_Radius = 0.5f;
    public float m_Height;
}
