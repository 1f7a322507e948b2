// Stand-in for UnityEngine.Renderer, MeshRenderer, SpriteRenderer and LineRenderer (Unity engine):
// nothing is drawn; they keep their values (materials, sprite, color, line points).
using System.Collections.Generic;

namespace UnityEngine
{
    public class Renderer : Component
    {
        [SerializeField] bool m_Enabled = true;
        [SerializeField] List<Material> m_Materials = new List<Material>();

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public Material[] materials { get => m_Materials.ToArray(); set => m_Materials = new List<Material>(value); }
        public Material[] sharedMaterials { get => materials; set => materials = value; }
        /// <summary>
        /// Unlike Unity, where reading material gives this renderer its own copy of the first
        /// material, this stub returns the shared entry itself, and setting it on an empty list
        /// appends.
        /// </summary>
        public Material material
        {
            get => m_Materials.Count > 0 ? m_Materials[0] : null;
            set { if (m_Materials.Count > 0) m_Materials[0] = value; else m_Materials.Add(value); }
        }
    }

    public class MeshRenderer : Renderer { }

    public sealed class SpriteRenderer : Renderer
    {
        [SerializeField] Sprite m_Sprite;
        [SerializeField] Color m_Color = Color.white;
        [SerializeField] Vector2 m_Size = Vector2.one;
        public Sprite sprite { get => m_Sprite; set => m_Sprite = value; }
        public Vector2 size { get => m_Size; set => m_Size = value; }
        public Color color { get => m_Color; set => m_Color = value; }
    }

    public sealed class LineRenderer : Renderer
    {
        [SerializeField] List<Vector3> m_Positions = new List<Vector3> { Vector3.zero, new Vector3(0, 0, 1) };
        [SerializeField] float m_StartWidth = 1f, m_EndWidth = 1f;

        public int positionCount
        {
            get => m_Positions.Count;
            set { while (m_Positions.Count < value) m_Positions.Add(Vector3.zero); if (m_Positions.Count > value) m_Positions.RemoveRange(value, m_Positions.Count - value); }
        }
        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= m_Positions.Count) Debug.LogError("SetPosition index out of bounds!");
            else m_Positions[index] = position;
        }
        public Vector3 GetPosition(int index) => index >= 0 && index < m_Positions.Count ? m_Positions[index] : Vector3.zero;
    }
}
