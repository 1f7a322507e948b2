/*
 * An Image that renders with a cached copy of its base material whose stencil test is NotEqual, so
 * it draws where the stencil value differs.
 */
using UnityEngine;
using UnityEngine.UI;

public class CutoutMaskUI : Image
{   
    private Material sourceMaterial;
    private Material result;

    public override Material materialForRendering
    {
        get
        {
            Material source = base.materialForRendering;
            // Rebuild only when no copy exists or the base material changed.
            if (result == null || source != sourceMaterial)
            {
                // Destroy the old copy before replacing it, so copies don't pile up.
                if (result != null) Destroy(result);
                sourceMaterial = source;
                result = new Material(source);
                // Unity UI materials expose the stencil comparison function as the _StencilComp
                // float.
                result.SetFloat("_StencilComp", (float)UnityEngine.Rendering.CompareFunction.NotEqual);
            }
            return result;
        }
    }
}
