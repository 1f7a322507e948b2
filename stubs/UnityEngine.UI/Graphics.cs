// Stand-in for the graphics of UnityEngine.UI (Unity UI): Graphic, MaskableGraphic, Image, RawImage,
// Text and the effect/mask components. Nothing is drawn: each keeps the values it is given
// (color, sprite, texture, fill...). Missing art stays a blank placeholder.
using System;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(CanvasRenderer))]
    public abstract class Graphic : UIBehaviour
    {
        [SerializeField] protected Color m_Color = Color.white;
        [SerializeField] bool m_RaycastTarget = true;
        [SerializeField, HideInInspector] protected Material m_Material;

        public virtual Color color { get => m_Color; set => m_Color = value; }
        static Material s_DefaultUI;
        public virtual Material defaultMaterial => s_DefaultUI ??= new Material(Shader.Find("UI/Default"));
        public virtual Material material { get => m_Material != null ? m_Material : defaultMaterial; set => m_Material = value; }
        public virtual Material materialForRendering => material;
        public RectTransform rectTransform => (RectTransform)transform;
        public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>();
        public Canvas canvas => GetComponentInParent<Canvas>();

    }

    public abstract class MaskableGraphic : Graphic
    {
        [SerializeField] bool m_Maskable = true;
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple = 0, Sliced = 1, Tiled = 2, Filled = 3 }
        public enum FillMethod { Horizontal = 0, Vertical = 1, Radial90 = 2, Radial180 = 3, Radial360 = 4 }

        [SerializeField] Sprite m_Sprite;
        [NonSerialized] Sprite m_OverrideSprite;
        [SerializeField] Type m_Type;
        [SerializeField] bool m_PreserveAspect;
        [SerializeField] FillMethod m_FillMethod = FillMethod.Radial360;
        [SerializeField] float m_FillAmount = 1f;
        [SerializeField] bool m_FillClockwise = true;
        [SerializeField] int m_FillOrigin;

        public Sprite sprite { get => m_Sprite; set => m_Sprite = value; }
        public Sprite overrideSprite { get => m_OverrideSprite ? m_OverrideSprite : m_Sprite; set => m_OverrideSprite = value; }
        public Type type { get => m_Type; set => m_Type = value; }
        public float fillAmount { get => m_FillAmount; set => m_FillAmount = Mathf.Clamp01(value); }
        /// <summary>
        /// With no sprite this stub gives null; Unity's Image gives the material's main texture
        /// instead, or a plain white texture when the material has none.
        /// </summary>
        public Texture mainTexture => overrideSprite ? overrideSprite.texture : null;
    }

    public class RawImage : MaskableGraphic
    {
        [SerializeField] Texture m_Texture;
        [SerializeField] Rect m_UVRect = new Rect(0f, 0f, 1f, 1f);

        public Texture texture { get => m_Texture; set => m_Texture = value; }
        /// <summary>
        /// With no texture set this stub gives null; Unity's RawImage gives the material's main
        /// texture instead, or a plain white texture when the material has none.
        /// </summary>
        public Texture mainTexture => m_Texture;
    }

    public class Text : MaskableGraphic
    {
        [SerializeField] protected string m_Text = "";
        [SerializeField] Font m_Font;
        [SerializeField] int m_FontSize = 14;

        public virtual string text { get => m_Text; set => m_Text = value ?? ""; }
        public Font font { get => m_Font; set => m_Font = value; }
        public int fontSize { get => m_FontSize; set => m_FontSize = value; }
    }

    public class Shadow : UIBehaviour
    {
        [SerializeField] Color m_EffectColor = new Color(0f, 0f, 0f, 0.5f);
        [SerializeField] Vector2 m_EffectDistance = new Vector2(1f, -1f);
    }

    public class Outline : Shadow { }

    public class Mask : UIBehaviour
    {
        [SerializeField] bool m_ShowMaskGraphic = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class RectMask2D : UIBehaviour
    {
        public RectTransform rectTransform => (RectTransform)transform;
    }
}
