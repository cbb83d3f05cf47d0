/*
 * Merges the meshes below a GameObject into combined meshes grouped by material, either at Start
 * or from context-menu commands. Combine collects the MeshFilters under the target. It turns each
 * enabled renderer's mesh into one part per material slot, with a matrix into the target's local
 * space, and files the parts in per-material NodeLists. The source objects are then destroyed or
 * deactivated as configured. CombinedMeshBuilder.CreateCombinedMesh builds one multi-material mesh
 * on the target when there is more than one material and the total stays under 65536 vertices.
 * Otherwise it builds one mesh per material, placed on the target itself or on a new child for
 * each material.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

[AddComponentMenu("Mesh/Combine Children")]
public class MeshCombiner : MonoBehaviour
{
    /// <summary>
    /// This is the number of frames Start waits before combining; 0 combines inside Start.
    /// </summary>
    public int frameToWait;

    public bool combineOnStart;

    public bool m_ReceiveShadow = true;

    public bool keepLayer = true;

    public bool addMeshCollider;

    public bool destroyAfterOptimized;

    public bool m_AddInactiveChildren = true;

    public bool m_DesactivateCombinedGameObject = true;

    public bool m_GenerateLightmappingUVs;

    public ShadowCastingMode m_CastShadow = ShadowCastingMode.On;

    public LightProbeUsage m_LightProbeUsage = LightProbeUsage.BlendProbes;

    public ReceiveGI m_ReceiveGI;

    public string m_SaveMeshPath;

    public string m_SaveMaterialPath;

    public string m_SaveTexturePath;

    private void Start()
    {
        if (combineOnStart)
        {
            if (frameToWait == 0)
            {
                CombineSelf();
            }
            else
            {
                StartCoroutine(WaitAndCombine());
            }
        }
        else
        {
            // Without combineOnStart the component only disables itself, and combining is left to
            // the context-menu commands.
            base.enabled = false;
        }
    }

    private System.Collections.IEnumerator WaitAndCombine()
    {
        for (int i = 0; i < frameToWait; i++)
        {
            // Each yield return 0 waits one frame, so with frameToWait 3 the combine happens three
            // frames after Start.
            yield return 0;
        }
        CombineSelf();
    }

    private GameObject[] GetChildren(bool includeSelf = false)
    {
        // Lists direct children only, in transform order. With includeSelf, the object itself goes
        // in the extra last slot.
        GameObject[] children = new GameObject[base.transform.childCount + (includeSelf ? 1 : 0)];
        for (int i = 0; i < base.transform.childCount; i++)
        {
            children[i] = base.transform.GetChild(i).gameObject;
        }
        if (includeSelf)
        {
            children[base.transform.childCount] = base.gameObject;
        }
        return children;
    }

    [ContextMenu("Combine Now on Children")]
    [ManualOnly]
    public void CombineChildren()
    {
        // Each direct child is combined into itself, so the child, not this object, receives the
        // merged mesh of its own subtree.
        GameObject[] children = GetChildren();
        int i = 0;
        for (int count = children.Length; i < count; i++)
        {
            GameObject child = children[i];
            if (child != base.gameObject)
            {
                MeshCombiner combiner = base.gameObject.GetComponent<MeshCombiner>();
                if (combiner != null && combiner.enabled)
                {
                    combiner.Combine(child, true);
                }
                else
                {
                    Combine(child, true);
                }
            }
        }
        // Clearing combineOnStart and disabling the component keep a later Start from combining
        // the result again.
        combineOnStart = (base.enabled = false);
    }

    [ContextMenu("Combine Now")]
    [ManualOnly]
    public void CombineSelf()
    {
        Combine(base.gameObject, false);
    }

    private void Combine(GameObject go, bool fromChildren)
    {
        // m_AddInactiveChildren decides whether filters on inactive objects are collected. The
        // renderers array stays index-aligned with meshFilters, and the slot for a filter on go
        // itself remains null.
        MeshFilter[] meshFilters = go.GetComponentsInChildren<MeshFilter>(m_AddInactiveChildren);
        Renderer[] renderers = new Renderer[meshFilters.Length];
        int enabledCount = 0;
        for (int i = 0; i < meshFilters.Length; i++)
        {
            if (meshFilters[i].gameObject == go)
            {
                continue;
            }
            renderers[i] = meshFilters[i].GetComponent<Renderer>();
            if (renderers[i] != null && renderers[i].enabled)
            {
                enabledCount++;
            }
        }
        // With no enabled renderer below go there is nothing to merge. Go's own Renderer and
        // MeshFilter are destroyed at the end of the frame, and nothing else changes.
        if (enabledCount == 0)
        {
            Renderer goRenderer = go.GetComponent<Renderer>();
            if (goRenderer != null)
            {
                Object.Destroy(goRenderer);
            }
            MeshFilter goFilter = go.GetComponent<MeshFilter>();
            if (goFilter != null)
            {
                Object.Destroy(goFilter);
            }
            return;
        }
        // Multiplying by this matrix maps each part from world space into go's local space, so the
        // merged mesh placed on go lines up with where the parts were.
        Matrix4x4 worldToLocalMatrix = go.transform.worldToLocalMatrix;
        Dictionary<Material, NodeList> dictionary = new Dictionary<Material, NodeList>();
        int vertexCount = 0;
        // Objects removed at once go after the loop, so that the mesh-bearing descendants of a
        // combined child are still there when their turn comes.
        List<GameObject> destroyLater = new List<GameObject>();
        for (int j = 0; j < meshFilters.Length; j++)
        {
            MeshFilter meshFilter = meshFilters[j];
            CombinedMeshBuilder.MeshPart part = new CombinedMeshBuilder.MeshPart();
            if (meshFilter.gameObject == go)
            {
                continue;
            }
            Renderer renderer = renderers[j];
            // A filter without a renderer draws nothing: it is left out below.
            if (renderer != null && !renderer.enabled)
            {
                meshFilter.gameObject.SetActive(value: false);
                continue;
            }
            part.mesh = meshFilter.sharedMesh;
            if (renderer != null && part.mesh != null)
            {
                // Counted once per mesh, even when its material slots produce several parts.
                vertexCount += part.mesh.vertexCount;
                part.WorldMatrix = worldToLocalMatrix * meshFilter.transform.localToWorldMatrix;
                // A placement mirrored by its own scale or a parent's has a negative determinant,
                // so the triangle winding has to be flipped to keep faces pointing outward.
                part.FlipWinding = (part.WorldMatrix.determinant < 0f);
                Material[] materials = (part.Materials = renderer.sharedMaterials);
                for (int k = 0; k < materials.Length; k++)
                {
                    // From the second slot on, a new MeshPart is built from the previous one, so
                    // the parts already filed keep their own submesh index.
                    if (k > 0)
                    {
                        part = new CombinedMeshBuilder.MeshPart(part);
                    }
                    // Slots beyond the mesh's submeshes reuse the last one: 3 materials on a
                    // 2-submesh mesh give indices 0, 1, 1.
                    part.subMeshIndex = Mathf.Min(k, part.mesh.subMeshCount - 1);
                    Material key = materials[k];
                    // Parts that share a material end up in the same NodeList, whichever objects
                    // they come from.
                    if (!dictionary.TryGetValue(key, out var value))
                    {
                        value = new NodeList();
                        dictionary.Add(key, value);
                    }
                    value.Add(part);
                }
                if (destroyAfterOptimized)
                {
                    // A deferred Destroy is used only during play with combineOnStart; otherwise
                    // the object is removed immediately once every part is gathered.
                    if (Application.isPlaying && combineOnStart)
                    {
                        Object.Destroy(renderer.gameObject);
                    }
                    else
                    {
                        destroyLater.Add(renderer.gameObject);
                    }
                }
                else if (m_DesactivateCombinedGameObject)
                {
                    renderer.gameObject.SetActive(value: false);
                }
            }
        }
        // Descendants come after their parents in the list: removed first.
        for (int d = destroyLater.Count - 1; d >= 0; d--)
        {
            Object.DestroyImmediate(destroyLater[d]);
        }
        // 65536 is the number of vertices 16-bit indices can address. A single material, or a
        // larger total, goes to the per-material path below. An empty dictionary builds nothing on
        // either path.
        if (dictionary.Count > 1 && vertexCount < 65536)
        {
            MeshFilter goFilter = go.GetComponent<MeshFilter>();
            if (goFilter == null)
            {
                goFilter = go.AddComponent<MeshFilter>();
            }
            if (go.GetComponent<MeshRenderer>() == null)
            {
                go.AddComponent<MeshRenderer>();
            }
            Material[] materials = new Material[dictionary.Count];
            // The materials array follows the dictionary's key order.
            dictionary.Keys.CopyTo(materials, 0);
            NodeList combined = new NodeList();
            foreach (KeyValuePair<Material, NodeList> item in dictionary)
            {
                NodeList value = item.Value;
                // NodeList.Add(NodeList) moves the nodes over and empties each per-material list,
                // putting each newly added group in front of the groups merged before it.
                combined.Add(value);
            }
            if (Application.isPlaying)
            {
                goFilter.mesh = CombinedMeshBuilder.CreateCombinedMesh(combined, go.name, materials);
            }
            else
            {
                goFilter.sharedMesh = CombinedMeshBuilder.CreateCombinedMesh(combined, go.name, materials);
            }
            Renderer goRenderer = go.GetComponent<Renderer>();
            goRenderer.materials = materials;
            goRenderer.enabled = true;
            if (addMeshCollider)
            {
                go.AddComponent<MeshCollider>();
            }
            ApplyRendererSettings(goRenderer);
            SaveCombinedMesh(go);
            return;
        }
        // This path runs with exactly one material, or with several when the total is 65536 or
        // more. With two materials and 70000 vertices, each material gets its own child object.
        MeshFilter singleMaterialFilter = go.GetComponent<MeshFilter>();
        foreach (KeyValuePair<Material, NodeList> item in dictionary)
        {
            NodeList value = item.Value;
            if (dictionary.Count == 1)
            {
                // With a single material, the mesh goes straight onto go, reusing go's filter and
                // renderer if they exist.
                if (singleMaterialFilter == null)
                {
                    singleMaterialFilter = go.AddComponent<MeshFilter>();
                }
                if (go.GetComponent<MeshRenderer>() == null)
                {
                    go.AddComponent<MeshRenderer>();
                }
                if (Application.isPlaying)
                {
                    singleMaterialFilter.mesh = CombinedMeshBuilder.CreateCombinedMesh(value, "Mesh", null);
                }
                else
                {
                    singleMaterialFilter.sharedMesh = CombinedMeshBuilder.CreateCombinedMesh(value, "Mesh", null);
                }
                Renderer goRenderer = go.GetComponent<Renderer>();
                goRenderer.material = item.Key;
                goRenderer.enabled = true;
                if (addMeshCollider)
                {
                    go.AddComponent<MeshCollider>();
                }
                ApplyRendererSettings(goRenderer);
                SaveCombinedMesh(go);
                continue;
            }
            Material key = item.Key;
            GameObject gameObject = new GameObject(go.name + "." + key.name);
            if (keepLayer)
            {
                gameObject.layer = go.layer;
            }
            // SetParent with worldPositionStays false keeps the new object's identity local
            // transform. The child therefore sits exactly on go, matching the go-local vertex
            // space of the parts.
            gameObject.transform.SetParent(go.transform, false);
            gameObject.AddComponent<MeshRenderer>();
            gameObject.GetComponent<Renderer>().material = key;
            MeshFilter childFilter = gameObject.AddComponent<MeshFilter>();
            if (Application.isPlaying)
            {
                childFilter.mesh = CombinedMeshBuilder.CreateCombinedMesh(value, key.name, null);
            }
            else
            {
                childFilter.sharedMesh = CombinedMeshBuilder.CreateCombinedMesh(value, key.name, null);
            }
            ApplyRendererSettings(gameObject.GetComponent<Renderer>());
            if (addMeshCollider)
            {
                gameObject.AddComponent<MeshCollider>();
            }
            SaveCombinedMesh(gameObject);
        }
    }

    /// <summary>
    /// Copies the inspector's shadow-casting, light-probe and receive-shadow settings onto a
    /// renderer that Combine built.
    /// </summary>
    private void ApplyRendererSettings(Renderer mr)
    {
        mr.shadowCastingMode = m_CastShadow;
        mr.lightProbeUsage = m_LightProbeUsage;
        mr.receiveShadows = m_ReceiveShadow;
    }

    private void SaveCombinedMesh(GameObject go)
    {
        // Acts only when m_SaveMeshPath is set. The asset path is that folder, passed through
        // ModFile.EnsureTrailingSlash, followed by the object's name.
        if (!string.IsNullOrEmpty(m_SaveMeshPath))
        {
            SaveMeshAsset(go, ModFile.EnsureTrailingSlash(m_SaveMeshPath) + go.name);
        }
    }

    [ContextMenu("Save mesh as asset")]
    private void SaveThisMesh()
    {
        SaveMeshAsset(base.gameObject);
    }

    public static void SaveMeshAsset(GameObject go, string assetPath = null)
    {
        // Reads the sharedMesh of go's MeshFilter, so go must have one.
        WriteAsset(go.GetComponent<MeshFilter>().sharedMesh, assetPath);
    }

    public static void WriteAsset(Object obj, string assetPath = null, string ext = "asset")
    {
    }
}
