using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

[AddComponentMenu("Mesh/Combine Children")]
public class MeshCombiner : MonoBehaviour
{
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
            base.enabled = false;
        }
    }

    private System.Collections.IEnumerator WaitAndCombine()
    {
        // Yields frameToWait frames before combining.
        for (int i = 0; i < frameToWait; i++)
        {
            yield return 0;
        }
        CombineSelf();
    }

    private GameObject[] GetChildren(bool includeSelf = false)
    {
        GameObject[] array = new GameObject[base.transform.childCount + (includeSelf ? 1 : 0)];
        for (int i = 0; i < base.transform.childCount; i++)
        {
            array[i] = base.transform.GetChild(i).gameObject;
        }
        if (includeSelf)
        {
            array[base.transform.childCount] = base.gameObject;
        }
        return array;
    }

    [ContextMenu("Combine Now on Children")]
    [ManualOnly]
    public void CombineChildren()
    {
        GameObject[] array = GetChildren();
        int i = 0;
        for (int num = array.Length; i < num; i++)
        {
            GameObject gameObject = array[i];
            if (gameObject != base.gameObject)
            {
                // Prefers an enabled MeshCombiner on this object so that its settings are used.
                MeshCombiner component = base.gameObject.GetComponent<MeshCombiner>();
                if (component != null && component.enabled)
                {
                    component.Combine(gameObject, true);
                }
                else
                {
                    Combine(gameObject, true);
                }
            }
        }
        // A manual combine turns off further automatic combining.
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
        MeshFilter[] componentsInChildren = go.GetComponentsInChildren<MeshFilter>(m_AddInactiveChildren);
        Renderer[] array = new Renderer[componentsInChildren.Length];
        int num = 0;
        for (int i = 0; i < componentsInChildren.Length; i++)
        {
            // Skips go's own filter, which will receive the combined result.
            if (((Component)componentsInChildren[i]).gameObject == go)
            {
                continue;
            }
            array[i] = componentsInChildren[i].GetComponent<Renderer>();
            if (array[i] != null && array[i].enabled)
            {
                num++;
            }
        }
        // With no enabled child renderers, go's own renderer and filter are removed and nothing is
        // combined.
        if (num == 0)
        {
            Renderer component = go.GetComponent<Renderer>();
            if (component != null)
            {
                Object.Destroy(component);
            }
            MeshFilter component2 = go.GetComponent<MeshFilter>();
            if (component2 != null)
            {
                Object.Destroy(component2);
            }
            return;
        }
        Matrix4x4 worldToLocalMatrix = go.transform.worldToLocalMatrix;
        Dictionary<Material, NodeList> dictionary = new Dictionary<Material, NodeList>();
        int num2 = 0;
        // Objects removed at once go after the loop, so that the mesh-bearing descendants of a
        // combined child are still there when their turn comes.
        List<GameObject> destroyLater = new List<GameObject>();
        for (int j = 0; j < componentsInChildren.Length; j++)
        {
            MeshFilter meshFilter = componentsInChildren[j];
            CombinedMeshBuilder.MeshPart part = new CombinedMeshBuilder.MeshPart();
            if (((Component)meshFilter).gameObject == go)
            {
                continue;
            }
            Renderer renderer = array[j];
            // A filter without a renderer draws nothing: it is left out below.
            if (renderer != null && !renderer.enabled)
            {
                ((Component)meshFilter).gameObject.SetActive(value: false);
                continue;
            }
            part.mesh = meshFilter.sharedMesh;
            if (renderer != null && part.mesh != null)
            {
                num2 += part.mesh.vertexCount;
                // Transforms into go's local space, so the result still lines up under go's
                // transform.
                part.WorldMatrix = worldToLocalMatrix * ((Component)meshFilter).transform.localToWorldMatrix;
                // A placement mirrored by its own scale or a parent's has a negative determinant,
                // so the triangle winding has to be flipped to keep faces pointing outward.
                part.FlipWinding = (part.WorldMatrix.determinant < 0f);
                Material[] array2 = (part.Materials = renderer.sharedMaterials);
                for (int k = 0; k < array2.Length; k++)
                {
                    if (k > 0)
                    {
                        // Each extra material slot gets its own part copy, because one node cannot
                        // be in two lists.
                        part = new CombinedMeshBuilder.MeshPart(part);
                    }
                    // Clamps to the last submesh when the renderer has more materials than the
                    // mesh has submeshes.
                    part.subMeshIndex = Mathf.Min(k, part.mesh.subMeshCount - 1);
                    Material key = array2[k];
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
                    ((Component)renderer).gameObject.SetActive(value: false);
                }
            }
        }
        // Descendants come after their parents in the list: removed first.
        for (int d = destroyLater.Count - 1; d >= 0; d--)
        {
            Object.DestroyImmediate(destroyLater[d]);
        }
        // Builds one multi-material mesh only when every part fits 16-bit indices (under 65536
        // vertices). Otherwise it builds one child object per material, or reuses go itself when
        // there is just one material.
        if (dictionary.Count > 1 && num2 < 65536)
        {
            MeshFilter meshFilter2 = go.GetComponent<MeshFilter>();
            if (meshFilter2 == null)
            {
                meshFilter2 = go.AddComponent<MeshFilter>();
            }
            if (go.GetComponent<MeshRenderer>() == null)
            {
                go.AddComponent<MeshRenderer>();
            }
            Material[] array3 = new Material[dictionary.Count];
            // Material slot order follows the dictionary key order.
            dictionary.Keys.CopyTo(array3, 0);
            NodeList combined = new NodeList();
            foreach (KeyValuePair<Material, NodeList> item in dictionary)
            {
                NodeList value2 = item.Value;
                // Each Add prepends a whole group, so the combined list holds the groups in
                // reverse key order.
                combined.Add(value2);
            }
            // .mesh is used in play mode; edit mode must use sharedMesh to avoid leaking mesh
            // instances.
            if (Application.isPlaying)
            {
                meshFilter2.mesh = CombinedMeshBuilder.CreateCombinedMesh(combined, ((Object)go).name, array3);
            }
            else
            {
                meshFilter2.sharedMesh = CombinedMeshBuilder.CreateCombinedMesh(combined, ((Object)go).name, array3);
            }
            Renderer component3 = go.GetComponent<Renderer>();
            component3.materials = array3;
            component3.enabled = true;
            if (addMeshCollider)
            {
                go.AddComponent<MeshCollider>();
            }
            ApplyRendererSettings(component3);
            SaveCombinedMesh(go);
            return;
        }
        MeshFilter meshFilter3 = go.GetComponent<MeshFilter>();
        foreach (KeyValuePair<Material, NodeList> item2 in dictionary)
        {
            NodeList value3 = item2.Value;
            if (dictionary.Count == 1)
            {
                if (meshFilter3 == null)
                {
                    meshFilter3 = go.AddComponent<MeshFilter>();
                }
                if (go.GetComponent<MeshRenderer>() == null)
                {
                    go.AddComponent<MeshRenderer>();
                }
                if (Application.isPlaying)
                {
                    meshFilter3.mesh = CombinedMeshBuilder.CreateCombinedMesh(value3, "Mesh", null);
                }
                else
                {
                    meshFilter3.sharedMesh = CombinedMeshBuilder.CreateCombinedMesh(value3, "Mesh", null);
                }
                Renderer component4 = go.GetComponent<Renderer>();
                component4.material = item2.Key;
                component4.enabled = true;
                if (addMeshCollider)
                {
                    go.AddComponent<MeshCollider>();
                }
                ApplyRendererSettings(component4);
                SaveCombinedMesh(go);
                continue;
            }
            Material key2 = item2.Key;
            GameObject gameObject = new GameObject(((Object)go).name + "." + ((Object)key2).name);
            if (keepLayer)
            {
                gameObject.layer = go.layer;
            }
            gameObject.transform.SetParent(go.transform, false);
            gameObject.AddComponent<MeshRenderer>();
            gameObject.GetComponent<Renderer>().material = key2;
            MeshFilter meshFilter4 = gameObject.AddComponent<MeshFilter>();
            if (Application.isPlaying)
            {
                meshFilter4.mesh = CombinedMeshBuilder.CreateCombinedMesh(value3, ((Object)key2).name, null);
            }
            else
            {
                meshFilter4.sharedMesh = CombinedMeshBuilder.CreateCombinedMesh(value3, ((Object)key2).name, null);
            }
            ApplyRendererSettings(gameObject.GetComponent<Renderer>());
            if (addMeshCollider)
            {
                gameObject.AddComponent<MeshCollider>();
            }
            SaveCombinedMesh(gameObject);
        }
    }

    private void ApplyRendererSettings(Renderer mr)
    {
        mr.shadowCastingMode = m_CastShadow;
        mr.lightProbeUsage = m_LightProbeUsage;
        mr.receiveShadows = m_ReceiveShadow;
    }

    /// <summary>
    /// Saves only when a mesh path is set; the asset is named after the object.
    /// </summary>
    private void SaveCombinedMesh(GameObject go)
    {
        if (!string.IsNullOrEmpty(m_SaveMeshPath))
        {
            SaveMeshAsset(go, ModFile.EnsureTrailingSlash(m_SaveMeshPath) + ((Object)go).name);
        }
    }

    [ContextMenu("Save mesh as asset")]
    private void SaveThisMesh()
    {
        SaveMeshAsset(base.gameObject);
    }

    public static void SaveMeshAsset(GameObject go, string sceneName = null)
    {
        WriteAsset(go.GetComponent<MeshFilter>().sharedMesh, sceneName);
    }

    public static void WriteAsset(Object obj, string sceneName = null, string ext = "asset")
    {
    }
}
