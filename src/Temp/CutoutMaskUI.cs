/*
 * An Image drawn only where the stencil value differs from the reference, through a NotEqual
 * comparison set on a copied material.
 */
using UnityEngine;
using UnityEngine.UI;

public class CutoutMaskUI : Image
{   
    public override Material materialForRendering
    {
        get
        {
            Material result = new Material(base.materialForRendering);
            result.SetFloat("_StencilComp", (float)UnityEngine.Rendering.CompareFunction.NotEqual);
            return result;
        }
    }
}
