// Stand-in for UnityEngine.Mesh, MeshFilter and MeshCollider (Unity core), as AR Foundation's meshing and the Piglet importer hand them out: the geometry is kept, nothing is drawn; Physics.Raycast hits the colliders' meshes.
namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public int[] triangles { get; set; } = new int[0];
    }

    public sealed class MeshFilter : Component
    {
        [SerializeField] private Mesh m_Mesh;
        public Mesh sharedMesh { get => m_Mesh; set => m_Mesh = value; }
        public Mesh mesh { get => m_Mesh; set => m_Mesh = value; }
    }

    public sealed class MeshCollider : Component
    {
        [SerializeField] private Mesh m_Mesh;
        [SerializeField] private bool m_Enabled = true;
        public Mesh sharedMesh { get => m_Mesh; set => m_Mesh = value; }
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
    }
}
