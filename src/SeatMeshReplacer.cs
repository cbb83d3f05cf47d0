/*
 * Holds the settings for swapping or rebuilding seat meshes, together with the geometry helpers
 * those settings rely on. The static width routine walks each triangle and picks the two corners
 * lying below the seat's world-space centre. It adds up the horizontal texture-coordinate gap
 * between those corners and also tracks the vertical texture range. CReplace and CRecreate are
 * serializable rules matched against parent, object and material names, and CRecreate must be
 * normalized before it is matched. MultiSeatPlane builds one flat quad covering a row of seats and
 * compares itself with requested dimensions within tolerances.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using UnityEngine;

public class SeatMeshReplacer : MonoBehaviour
{
public GameObject m_Source;
public string m_SaveMeshPath;
public CReplace[] m_Replace;
public CRecreate[] m_Recreate;
private NodeList m_NodeListA;
private NodeList m_NodeListB;
private NodeList m_NodeListC;
private float m_Value;

/// <summary>
/// Discards the V range and scans every submesh, since no index array is passed.
/// </summary>
public static int   CalculateSeatWidth(Transform seat, Mesh mesh, int multiplier = 1)
{
    float   maxV, minV;
    return CalculateSeatWidthAndUvRange(seat, mesh, out maxV, out minV, multiplier, null);
}

public static int   CalculateSeatWidthAndUvRange(Transform seat, Mesh mesh, out float maxV, out float minV,
                                                 int multiplier = 1, int[] indices = null)
{
    Vector2[]   uv = mesh.uv;
    Vector3[]   vertices = mesh.vertices;
    int         width = 0;
    // Both the bounds centre and each vertex are moved to world space, so which corners count as
    // below depends on the seat's current rotation and scale.
    Vector3     center = seat.TransformPoint(mesh.bounds.center);
    bool        first = true;

    maxV = minV = 0f;

    // With an explicit index array a single pass uses it; otherwise each submesh's own indices are
    // read.
    int         nb_submeshes = indices != null ? 1 : mesh.subMeshCount;
    for (int sub = 0; sub < nb_submeshes; ++sub)
    {
        int[]   tris = indices ?? mesh.GetIndices(sub);
        for (int i = 0; i < tris.Length; i += 3)
        {
            int     nb_below = 0;
            float   u0 = 0f;
            float   u1 = 0f;
            for (int k = 0; k < 3; ++k)
            {
                int     vi = tris[i + k];
                // The u of the first two low corners is kept; a third low corner means the whole
                // triangle sits below the centre, and that triangle then adds no width.
                if (seat.TransformPoint(vertices[vi]).y < center.y)
                {
                    if (nb_below == 0)
                        u0 = uv[vi].x;
                    else if (nb_below == 1)
                        u1 = uv[vi].x;
                    else
                        Debug.LogWarning("All points are under the center of the seat mesh ?!? (is it a quad topo and thus the indices aren't correct ?)");
                    ++nb_below;
                }

                // The V range covers every visited corner, not just the low ones; an empty mesh
                // leaves both bounds at zero.
                float   v = uv[vi].y;
                if (first)
                {
                    first = false;
                    maxV = minV = v;
                }
                else if (maxV < v)
                    maxV = v;
                else if (minV > v)
                    minV = v;
            }

            // Example: low corners at u 0.10 and 0.35 with multiplier 1000 add RoundToInt(250) =
            // 250 to the width.
            if (nb_below == 2)
                width += Mathf.RoundToInt(Mathf.Abs(u0 - u1) * multiplier);
        }
    }
    return width;
}

[Serializable]
public class CReplace
{
public string       m_IfParentNameContains;
public string       m_IfNameContains;
[Tooltip("If zero, then it's loaded from the linked prefab rotation, if any")]
public Vector3      m_AngleAdd;
[Tooltip("If on, then AngleAdd is used as quaternion to transform the original seat rotation, then the resulting Euler angles are used\nIf off, then AngleAdd is added to the original seat Euler angles.")]
public bool         m_QuaternionMultiplyInsteadOfEulerAdd;
public Mesh         m_NewMesh;
public Material     m_NewMaterial;
public GameObject   m_NewObject;
internal Quaternion m_RotationToGetUpAxis = Quaternion.identity;
public float        m_MaxY = -1f;
};

[Serializable]
public class CRecreate
{
public string   m_IfParentNameContains;
public string   m_IfNameContains;
public int      m_NewSeatWidthInMm;
public int      m_SeatIndexInTexture;
public Material m_NewMaterial;
public string   m_IfMaterialContains = "ChairFake-";
public int      m_NbChairPerRow = 6;

public void     Normalize()
{
    // Match relies on these lowercase values, so callers must run Normalize first and pass
    // lowercase parent and object names.
    m_IfParentNameContains = m_IfParentNameContains.ToLowerInvariant();
    m_IfNameContains = m_IfNameContains.ToLowerInvariant();
    // A non-positive row size is replaced by 6 with a warning.
    if (m_NbChairPerRow <= 0)
    {
        Debug.LogWarningFormat("Invalid NbChairPerRow '{0}' ; changing it to 6", m_NbChairPerRow);
        m_NbChairPerRow = 6;
    }
}

public bool     Match(string parentName, string name, string matName)
{
    // An empty name filter matches anything, and both name filters must pass; a material hit alone
    // is also enough, and the material filter is compared as given, without lowercasing.
    return ((m_IfParentNameContains.Length == 0 || parentName.Contains(m_IfParentNameContains)) &&
            (m_IfNameContains.Length == 0 || name.Contains(m_IfNameContains))) ||
           (m_IfMaterialContains.Length > 0 && matName.Contains(m_IfMaterialContains));
}

};

private class MultiSeatPlane : ListNode
{
public Mesh     PlaneMesh;
public int      SeatsPerRow;
public int      SeatWidthMm;
public int      SeatHeightMm;
public float    MinV;
public float    MaxV;

public          MultiSeatPlane(int seatsPerRow, int seatWidthMm, int seatHeightMm, 
                               float minV, float maxV)
{
    SeatsPerRow = seatsPerRow;
    SeatWidthMm = seatWidthMm;
    SeatHeightMm = seatHeightMm;
    MinV = minV;
    MaxV = maxV;

    Vector3[]   vx = new Vector3[4];
    Vector3[]   vn = new Vector3[4];
    Vector2[]   tx = new Vector2[4];
    // Sizes are millimetres turned into metres: six seats of 500 mm give a 3 m wide quad, so
    // half_seat_width is 1.5.
    float       half_seat_width = 0.5f * SeatsPerRow * SeatWidthMm * 0.001f;
    float       half_seat_height = 0.5f * SeatHeightMm * 0.001f;

    vx[0].x = -half_seat_width;
    vx[3].x = -half_seat_width;
    vx[1].x = half_seat_width;
    vx[2].x = half_seat_width;

    // u runs from 0 to seatsPerRow, one unit per seat across the quad.
    tx[1].x = seatsPerRow;
    tx[2].x = seatsPerRow;

    vx[0].y = half_seat_height;
    vx[1].y = half_seat_height;
    // The top edge takes MinV and the bottom edge takes MaxV.
    tx[0].y = MinV;
    tx[1].y = MinV;

    vx[2].y = -half_seat_height;
    vx[3].y = -half_seat_height;
    tx[2].y = MaxV;
    tx[3].y = MaxV;

    for (int i = 0; i < vn.Length; ++i)
    {
        vn[i].z = 1f;
        vn[i].Normalize();
    }

    Mesh        mesh = new Mesh();
    // V bounds go into the name scaled by 100 and rounded, so 0.25 appears as 25.
    mesh.name = string.Format("MultiSeatPlane.{0}x{1}x{2}.{3}-{4}", seatsPerRow, seatWidthMm, seatHeightMm,
                              Mathf.RoundToInt(minV * 100), Mathf.RoundToInt(maxV * 100));
    mesh.vertices = vx;
    mesh.normals = vn;
    mesh.uv = tx;
    // Two triangles share the diagonal from vertex 1 to vertex 3 to form the quad.
    mesh.triangles = new int[] { 0, 3, 1, 1, 3, 2 };
    PlaneMesh = mesh;

    PlaneMesh.RecalculateTangents();
}

public bool     Match(int seatsPerRow, int seatWidthMm, int seatHeightMm, float minV, float maxV)
{
    // Seat count and width must be equal; height may differ by under 5 mm and each V bound by
    // under 0.05.
    return seatsPerRow == SeatsPerRow &&
           seatWidthMm == SeatWidthMm &&
           Mathf.Abs(seatHeightMm - SeatHeightMm) < 5 &&
           Mathf.Abs(minV - MinV) < 0.05f &&
           Mathf.Abs(maxV - MaxV) < 0.05f;
}
};

private class SeatObjectRef : ListNode
{
public GameObject   SeatObject;
public int          SeatIndex;

public              SeatObjectRef(GameObject seatObject, int seatIndex)
{
    SeatObject = seatObject;
    SeatIndex = seatIndex;
}
};

public Vector3  m_SeatForward = new Vector3(0f, 0f, -1f);
public float    m_PlaneSeatRotY = 180f;
public float    m_FindDistance = 1f;
[Tooltip("Max angle from the court center before a seat is not considered anymore to be looking in the correct direction")]
public float    m_AngleSeatBack = 30f;
public float    m_Density = 1f;
public float    m_DistanceForDensityCheck = 1f;
public int      m_MaxSeatPerGroup = 47;

}
