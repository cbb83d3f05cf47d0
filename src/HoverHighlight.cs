/*
 * Makes an object's renderers pulse while the component is enabled, and records whether the mouse
 * is over the object. Capture snapshots the materials of each active renderer on the object and
 * its children and makes one copy per material. Update scales the RGB of those copies each frame
 * and puts them on the renderers, and DisableHighlight puts the originals back. EnableHighlight
 * captures on first use, and OnDestroy frees the copies.
 */
using UnityEngine;

public class HoverHighlight : MonoBehaviour
{
    /// <summary>
    /// OriginalMaterials and HighlightMaterials are index-aligned, and BlinkEnabled[j] says whether
    /// Update may recolor HighlightMaterials[j].
    /// </summary>
    public class RendererState
    {
        public Renderer Renderer;

        public Material[] OriginalMaterials;

        public Material[] HighlightMaterials;

        public bool[] BlinkEnabled;
    }

    public static string[] m_DontBlink = new string[1] { "New_grass (Instance)" };

    public bool m_MouseIn;

    public RendererState[] m_Renderer;

    /// <summary>
    /// Destroys only the copied materials and does not put the originals back, so Capture restores
    /// them before calling this.
    /// </summary>
    private void OnDestroy()
    {
        if (m_Renderer != null)
        {
            for (int i = 0; i < m_Renderer.Length; i++)
            {
                RendererState state = m_Renderer[i];
                for (int j = 0; j < state.HighlightMaterials.Length; j++)
                {
                    Object.Destroy(state.HighlightMaterials[j]);
                }
                state.HighlightMaterials = null;
            }
            m_Renderer = null;
        }
    }

    private void OnMouseEnter()
    {
        m_MouseIn = true;
    }

    private void OnMouseExit()
    {
        m_MouseIn = false;
    }

    public void Capture()
    {
        // A new capture first puts the originals of the last one back and frees its copies.
        if (m_Renderer != null)
        {
            for (int i = 0; i < m_Renderer.Length; i++)
            {
                if (m_Renderer[i].Renderer != null)
                {
                    m_Renderer[i].Renderer.materials = m_Renderer[i].OriginalMaterials;
                }
            }
            OnDestroy();
        }
        Renderer[] renderers = GetComponentsInChildren<Renderer>();
        m_Renderer = ArrayExtensions.NewArray<RendererState>(renderers.Length, true);
        for (int i = 0; i < m_Renderer.Length; i++)
        {
            RendererState state = m_Renderer[i];
            state.Renderer = renderers[i];
            state.OriginalMaterials = renderers[i].materials;
            state.HighlightMaterials = new Material[state.OriginalMaterials.Length];
            state.BlinkEnabled = new bool[state.HighlightMaterials.Length];
            for (int j = 0; j < state.HighlightMaterials.Length; j++)
            {
                state.HighlightMaterials[j] = new Material(state.OriginalMaterials[j]);
                // A material without a _Color property gets BlinkEnabled false, because Update
                // reads and writes .color, which maps to _Color.
                if (!(state.BlinkEnabled[j] = state.HighlightMaterials[j].HasProperty("_Color")))
                {
                    continue;
                }
                // A material whose name matches an entry in m_DontBlink is copied but never
                // recolored.
                for (int k = 0; k < m_DontBlink.Length; k++)
                {
                    if (m_DontBlink[k] == state.HighlightMaterials[j].name)
                    {
                        state.BlinkEnabled[j] = false;
                        break;
                    }
                }
            }
        }
    }

    public void EnableHighlight()
    {
        if (m_Renderer == null)
        {
            // Capture runs only on the first call; later calls reuse the snapshot instead of
            // copying the materials again.
            Capture();
        }
        base.enabled = true;
    }

    public void DisableHighlight()
    {
        if (m_Renderer != null)
        {
            for (int i = 0; i < m_Renderer.Length; i++)
            {
                RendererState state = m_Renderer[i];
                // The snapshot is kept, so the next EnableHighlight goes straight back to the
                // copies.
                state.Renderer.materials = state.OriginalMaterials;
            }
        }
        base.enabled = false;
    }

    private void Update()
    {
        // The pulse factor runs from 0.5 to 1: the sine is shifted into 0..1 and fed to Lerp, so a
        // sine of 0 gives 0.5 and a factor of 0.75. Unscaled time keeps it moving when
        // Time.timeScale is 0, and the period is 2π/5, about 1.26 s.
        float pulse = Mathf.Lerp(0.5f, 1f, (Mathf.Sin(Time.unscaledTime * 5f) + 1f) * 0.5f);
        if (m_Renderer != null)
        {
            for (int i = 0; i < m_Renderer.Length; i++)
            {
                RendererState state = m_Renderer[i];
                for (int j = 0; j < state.HighlightMaterials.Length; j++)
                {
                    if (state.BlinkEnabled[j])
                    {
                        // Starting from the original color each frame keeps the scaling from
                        // compounding. Only the three RGB channels are scaled, and alpha is left
                        // unchanged.
                        Color color = state.OriginalMaterials[j].color;
                        for (int k = 0; k < 3; k++)
                        {
                            color[k] *= pulse;
                        }
                        state.HighlightMaterials[j].color = color;
                    }
                }
                state.Renderer.materials = state.HighlightMaterials;
            }
        }
    }
}
