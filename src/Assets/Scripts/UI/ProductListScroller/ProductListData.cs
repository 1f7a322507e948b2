/*
 * Holds one product and its texture as a row item of the product list.
 */
using App;
using EnhancedUI.EnhancedScroller;
using UnityEngine;

namespace AdminProductListScroller
{
    public class Data
    {
        public Product Product;
        public Texture2D Texture;

    }
}
