// Stand-in for Piglet (runtime glTF importer): reads the .gltf/.glb with SharpGLTF and builds the model's GameObject tree over the frames that MoveNext is called.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using SharpGLTF.Schema2;
using UnityEngine;
using GMaterial = SharpGLTF.Schema2.Material;
using Material = UnityEngine.Material;
using Mesh = UnityEngine.Mesh;
using Num = System.Numerics;

namespace Piglet
{
    public class GltfImportOptions
    {
        public bool ShowModelAfterImport = true;
        public bool AutoScale;
        public float AutoScaleSize = 1.0f;
    }

    public enum GltfImportStep { Download, Parse, Material, Mesh, Node, Scene }

    public delegate void ProgressCallback(GltfImportStep step, int completed, int total);

    public class GltfImportTask
    {
        public enum ExecutionState { Running, Completed, Aborted, Failed }

        public ProgressCallback OnProgress;
        public Action<GameObject> OnCompleted;
        public Action<Exception> OnException;
        public Action OnAborted;
        public ExecutionState State { get; private set; } = ExecutionState.Running;

        internal IEnumerator Steps;
        internal GameObject Root;

        // Advances the import by one step; false once it has completed, failed or been aborted.
        public bool MoveNext()
        {
            if (State != ExecutionState.Running) return false;
            try
            {
                if (Steps.MoveNext()) return true;
                State = ExecutionState.Completed;
                OnCompleted?.Invoke(Root);
            }
            catch (Exception e)
            {
                State = ExecutionState.Failed;
                if (Root) UnityEngine.Object.Destroy(Root);
                if (OnException == null) throw;
                OnException(e);
            }
            return false;
        }

        public void Abort()
        {
            if (State != ExecutionState.Running) return;
            State = ExecutionState.Aborted;
            if (Root) UnityEngine.Object.Destroy(Root);
            OnAborted?.Invoke();
        }
    }

    public static class RuntimeGltfImporter
    {
        static readonly HttpClient http = new HttpClient();

        public static GltfImportTask GetImportTask(string uri, GltfImportOptions importOptions = null)
        {
            var task = new GltfImportTask();
            task.Steps = Import(task, uri, null, importOptions ?? new GltfImportOptions());
            return task;
        }

        public static GltfImportTask GetImportTask(Uri uri, GltfImportOptions importOptions = null) => GetImportTask(uri.ToString(), importOptions);

        public static GltfImportTask GetImportTask(byte[] data, GltfImportOptions importOptions = null)
        {
            var task = new GltfImportTask();
            task.Steps = Import(task, null, data, importOptions ?? new GltfImportOptions());
            return task;
        }

        static IEnumerator Import(GltfImportTask task, string uri, byte[] data, GltfImportOptions options)
        {
            string path = null, name = "model";
            if (uri != null)
            {
                name = Path.GetFileNameWithoutExtension(new Uri(uri, UriKind.RelativeOrAbsolute).IsAbsoluteUri ? new Uri(uri).LocalPath : uri);
                if (uri.StartsWith("http://") || uri.StartsWith("https://"))
                {
                    var download = http.GetByteArrayAsync(uri);
                    FrameLoop.Track(download);
                    while (!download.IsCompleted) yield return null;
                    data = download.GetAwaiter().GetResult();
                }
                else path = uri.StartsWith("file://") ? new Uri(uri).LocalPath : uri;
            }
            task.OnProgress?.Invoke(GltfImportStep.Download, 1, 1);
            yield return null;

            ModelRoot model;
            if (path != null) model = ModelRoot.Load(path);
            else if (data.Length >= 4 && data[0] == 'g' && data[1] == 'l' && data[2] == 'T' && data[3] == 'F') model = ModelRoot.ParseGLB(data);
            else
            {
                path = Path.Combine(Path.GetTempPath(), "piglet-" + Guid.NewGuid().ToString("N") + ".gltf");
                File.WriteAllBytes(path, data);
                try { model = ModelRoot.Load(path); } finally { File.Delete(path); }
            }
            task.OnProgress?.Invoke(GltfImportStep.Parse, 1, 1);
            yield return null;

            var root = task.Root = new GameObject(name);
            root.SetActive(false);

            var materials = new List<Material>();
            foreach (var m in model.LogicalMaterials)
            {
                materials.Add(ToMaterial(m));
                task.OnProgress?.Invoke(GltfImportStep.Material, materials.Count, model.LogicalMaterials.Count);
            }
            var meshes = new List<Mesh>();
            foreach (var m in model.LogicalMeshes)
            {
                meshes.Add(ToMesh(m));
                task.OnProgress?.Invoke(GltfImportStep.Mesh, meshes.Count, model.LogicalMeshes.Count);
            }
            yield return null;

            var scene = model.DefaultScene ?? (model.LogicalScenes.Count > 0 ? model.LogicalScenes[0] : null);
            int built = 0, total = model.LogicalNodes.Count;
            var pending = new Stack<(Node node, Transform parent)>();
            if (scene != null) foreach (var n in Reverse(scene.VisualChildren)) pending.Push((n, root.transform));
            while (pending.Count > 0)
            {
                var (node, parent) = pending.Pop();
                var go = new GameObject(string.IsNullOrEmpty(node.Name) ? "node_" + node.LogicalIndex : node.Name);
                go.transform.SetParent(parent, false);
                var t = node.LocalTransform;
                // glTF is right-handed, Unity left-handed: mirror the X axis.
                go.transform.localPosition = new Vector3(-t.Translation.X, t.Translation.Y, t.Translation.Z);
                go.transform.localRotation = new Quaternion(t.Rotation.X, -t.Rotation.Y, -t.Rotation.Z, t.Rotation.W);
                go.transform.localScale = new Vector3(t.Scale.X, t.Scale.Y, t.Scale.Z);
                if (node.Mesh != null)
                {
                    go.AddComponent<MeshFilter>().sharedMesh = meshes[node.Mesh.LogicalIndex];
                    var mats = new List<Material>();
                    foreach (var p in node.Mesh.Primitives) mats.Add(p.Material != null ? materials[p.Material.LogicalIndex] : ToMaterial(null));
                    go.AddComponent<MeshRenderer>().sharedMaterials = mats.ToArray();
                }
                foreach (var c in Reverse(node.VisualChildren)) pending.Push((c, go.transform));
                task.OnProgress?.Invoke(GltfImportStep.Node, ++built, total);
                yield return null;
            }

            if (options.AutoScale && scene != null)
            {
                float extent = Extent(scene);
                if (extent > 0f) root.transform.localScale = Vector3.one * (options.AutoScaleSize / extent);
            }
            task.OnProgress?.Invoke(GltfImportStep.Scene, 1, 1);
            root.SetActive(options.ShowModelAfterImport);
        }

        static List<Node> Reverse(IEnumerable<Node> nodes) { var l = new List<Node>(nodes); l.Reverse(); return l; }

        // The primitives' positions and triangles in one mesh, mirrored on X like the nodes (which flips the winding).
        static Mesh ToMesh(SharpGLTF.Schema2.Mesh m)
        {
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            foreach (var p in m.Primitives)
            {
                var positions = p.GetVertexAccessor("POSITION");
                if (positions == null) continue;
                int first = vertices.Count;
                foreach (var v in positions.AsVector3Array()) vertices.Add(new Vector3(-v.X, v.Y, v.Z));
                foreach (var (a, b, c) in p.GetTriangleIndices()) { triangles.Add(first + a); triangles.Add(first + c); triangles.Add(first + b); }
            }
            return new Mesh { name = string.IsNullOrEmpty(m.Name) ? "mesh_" + m.LogicalIndex : m.Name, vertices = vertices.ToArray(), triangles = triangles.ToArray() };
        }

        /// <summary>
        /// Only the base colour factor is copied and no texture is loaded in this stub, unlike
        /// Piglet, which also imports a material's textures.
        /// </summary>
        static Material ToMaterial(GMaterial m)
        {
            var mat = new Material(Shader.Find("Piglet/MetallicRoughnessOpaque")) { name = m == null ? "default" : string.IsNullOrEmpty(m.Name) ? "material_" + m.LogicalIndex : m.Name };
            var baseColor = m?.FindChannel("BaseColor");
            if (baseColor != null) { var c = baseColor.Value.Color; mat.color = new Color(c.X, c.Y, c.Z, c.W); }
            return mat;
        }

        // The longest side of the scene's bounding box, from the meshes' vertex positions in world space.
        static float Extent(Scene scene)
        {
            var min = new Num.Vector3(float.MaxValue); var max = new Num.Vector3(float.MinValue);
            var nodes = new Stack<Node>(scene.VisualChildren);
            while (nodes.Count > 0)
            {
                var node = nodes.Pop();
                foreach (var c in node.VisualChildren) nodes.Push(c);
                if (node.Mesh == null) continue;
                foreach (var p in node.Mesh.Primitives)
                {
                    var positions = p.GetVertexAccessor("POSITION");
                    if (positions == null) continue;
                    foreach (var v in positions.AsVector3Array())
                    {
                        var w = Num.Vector3.Transform(v, node.WorldMatrix);
                        min = Num.Vector3.Min(min, w); max = Num.Vector3.Max(max, w);
                    }
                }
            }
            if (min.X > max.X) return 0f;
            var size = max - min;
            return Math.Max(size.X, Math.Max(size.Y, size.Z));
        }
    }
}
