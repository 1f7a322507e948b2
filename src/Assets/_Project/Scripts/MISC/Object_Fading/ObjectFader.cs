/*
 * Switches every material of the first child MeshRenderer between an opaque look and a transparent
 * one, changing alpha to fadedInAlpha or fadedOutAlpha. Awake caches the materials and starts the
 * object faded out. Each switch sets the blend factors, depth writing, surface type, render queue,
 * depth-only and shadow passes, render-type tag and transparency keyword together, so the material
 * stays consistent.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ObjectFader : MonoBehaviour
{
    public float fadedOutAlpha = 0.5f;
    public float fadedInAlpha = 1.0f;
    
    /// <summary>
    /// Renderer.materials returns per-renderer instances, so these edits affect only this object
    /// and not other users of the shared materials.
    /// </summary>
    private List<Material> materials;

    void Awake()
    {
        // Cache the materials of the first child mesh renderer
        materials = GetComponentInChildren<MeshRenderer>().materials.ToList();

        // We make the starting state the fadedOut transparent variant
        FadeOut();
    }

    public void FadeIn()
    {
        foreach (Material material in materials)
        {
            //ALPHA
            if (material.HasProperty("_Color"))
            {
                // Keeps RGB and replaces only alpha; materials without _Color keep their color.
                material.color = new Color(material.color.r, material.color.g, material.color.b, fadedInAlpha); 
            }
            
            //RENDER MODE
            material.SetInt("_SrcBlend", (int) UnityEngine.Rendering.BlendMode.One);
            // One/Zero blending with depth writing on and queue 2000 renders the material as
            // ordinary opaque geometry, with shadows and the depth pass restored.
            material.SetInt("_DstBlend", (int) UnityEngine.Rendering.BlendMode.Zero);
            material.SetInt("_ZWrite", 1);
            material.SetInt("_Surface", 0);
            material.renderQueue = 2000;
            material.SetShaderPassEnabled("DepthOnly", true);
            material.SetShaderPassEnabled("SHADOWCASTER", true);
            material.SetOverrideTag("RenderType", "Opaque");
            material.DisableKeyword("_SURFACE_TYPE_TRANSPARENT");
        }
    }
    
    public void FadeOut()
    {
        foreach (Material material in materials)
        {
            //ALPHA
            if (material.HasProperty("_Color"))
            {
                material.color = new Color(material.color.r, material.color.g, material.color.b, fadedOutAlpha); 
            }
            
            //RENDER MODE 
            material.SetInt("_SrcBlend", (int) UnityEngine.Rendering.BlendMode.SrcAlpha);
            // Standard alpha blending: with fadedOutAlpha 0.5, the result is half this object and
            // half what lies behind it.
            material.SetInt("_DstBlend", (int) UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            // Transparent objects stop writing depth, render in queue 3000 after opaque geometry,
            // and lose the depth-only and shadow passes, so a faded object casts no shadow.
            material.SetInt("_ZWrite", 0);
            material.SetInt("_Surface", 1);
            material.renderQueue = 3000;
            material.SetShaderPassEnabled("DepthOnly", false);
            material.SetShaderPassEnabled("SHADOWCASTER", false);
            material.SetOverrideTag("RenderType", "Transparent");
            material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        }
    }
}
