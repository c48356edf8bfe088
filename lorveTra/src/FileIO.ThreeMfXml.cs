/*
 * Reads 3MF object graphs for ImportThreeMf. LoadModel parses a model part and indexes its
 * objects. ReadPieces walks the build items down through their components and collects each mesh
 * together with its combined transform. Models, objects and meshes are cached by path and by
 * "path|id" keys. A part therefore loads once, and a mesh used by several components is parsed
 * once yet yields one piece per reference.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.IO.Compression;
using System.Xml.Linq;
using System.Numerics;

namespace lorveTra;

public static partial class FileIO
{
    /// <summary>Walks a 3MF's build items and component references, flattening nested
    /// components into triangle lists with their combined transforms; components may
    /// live in other model files of the package.</summary>
    private sealed class ThreeMfReader(ZipArchive zip)
    {
        /// <summary>
        /// Component nesting deeper than this throws, which also stops objects that refer to each
        /// other in a cycle.
        /// </summary>
        private const int MaxDepth = 32;
        private readonly ZipArchive _zip = zip;

        private readonly Dictionary<string, XElement> _models = new(StringComparer.Ordinal);

        /// <summary>(model path, object id) → object element.</summary>
        private readonly Dictionary<string, XElement> _objects = new(StringComparer.Ordinal);

        /// <summary>(vertices, triangle vertex indices) per (model path, object id).</summary>
        private readonly Dictionary<string, (Vector3[] p, int[][] t)> _meshes = new(StringComparer.Ordinal);

        public XElement LoadModel(string path)
        {
            // A cached model returns at once, so its objects are indexed only on the first load.
            if (_models.TryGetValue(path, out XElement? model))
                return model;
            using Stream s = (_zip.GetEntry(path)
                                 ?? throw new InvalidDataException($"The 3MF file is missing '{path}'."))
                .Open();
            var root = XDocument.Load(s).Root
                       ?? throw new InvalidDataException("The 3MF model is empty.");

            _models[path] = root;
            // Only objects under the first resources element are indexed, and a later object with
            // the same id replaces an earlier one.
            foreach (XElement o in Named(Named(root, "resources").FirstOrDefault(), "object"))
                _objects[Key(path, Attr(o, "id"))] = o;

            return root;
        }

        public List<(Vector3[] pos, int[][] tris, Matrix4x4 m)> ReadPieces(string mainPath, XElement root)
        {
            var pieces = new List<(Vector3[], int[][], Matrix4x4)>();
            var items = Named(Named(root, "build").FirstOrDefault(), "item").ToList();

            if (items.Count == 0) // a model with resources only: take every mesh object
            {
                // Collect still follows any components these objects have.
                foreach (XElement o in Named(Named(root, "resources").FirstOrDefault(), "object"))
                    if (Named(o, "mesh").Any())
                        Collect(mainPath, Attr(o, "id"), Matrix4x4.Identity, pieces, 0);
                return pieces;
            }

            foreach (XElement it in items)
            {
                // An item without a transform is placed as is, and its matrix is passed down to
                // every nested component.
                Matrix4x4 m = it.Attribute("transform") is XAttribute t
                    ? ParseThreeMfTransform(t.Value)
                    : Matrix4x4.Identity;
                Collect(ModelPath(it, mainPath), Attr(it, "objectid"), m, pieces, 0);
            }

            return pieces;
        }

        private void Collect(string path, string id, Matrix4x4 m, List<(Vector3[], int[][], Matrix4x4)> pieces,
            int depth)
        {
            if (depth > MaxDepth)
                throw new InvalidDataException("The 3MF components are nested too deeply.");
            XElement obj = FindObject(path, id);
            // An object can have both a mesh and components, and both contribute pieces.
            if (Named(obj, "mesh").Any())
            {
                var (p, t) = ReadMesh(path, id, obj);
                pieces.Add((p, t, m));
            }

            foreach (XElement c in Named(Named(obj, "components").FirstOrDefault(), "component"))
            {
                // With row vectors a point becomes p·cm·m; for example, a component moved by (1,
                // 0, 0) inside an item moved by (0, 5, 0) lands at (1, 5, 0).
                Matrix4x4 cm = c.Attribute("transform") is XAttribute t
                    ? ParseThreeMfTransform(t.Value)
                    : Matrix4x4.Identity;
                // The component's transform applies first, then its parent's.
                Collect(ModelPath(c, path), Attr(c, "objectid"), cm * m, pieces, depth + 1);
            }
        }

        private XElement FindObject(string path, string id)
        {
            // Objects in another model part can be found only after that part has been loaded.
            if (!_models.ContainsKey(path))
                LoadModel(path);
            return _objects.TryGetValue(Key(path, id), out XElement? o)
                ? o
                : throw new InvalidDataException("A 3MF object refers to a missing object.");
        }

        private (Vector3[] p, int[][] t) ReadMesh(string path, string id, XElement obj)
        {
            string key = Key(path, id);
            // The cached arrays are shared by every piece that references this object.
            if (_meshes.TryGetValue(key, out var cached))
                return cached;
            XElement mesh = Named(obj, "mesh").First();

            // Missing vertices or triangles elements give empty arrays; ImportThreeMf does the
            // index range checks.
            var pos = Named(Named(mesh, "vertices").FirstOrDefault(), "vertex")
                .Select(v => new Vector3(Num(v, "x"), Num(v, "y"), Num(v, "z")))
                .ToArray();

            var tris = Named(Named(mesh, "triangles").FirstOrDefault(), "triangle")
                .Select(t => new[] { Index(t, "v1"), Index(t, "v2"), Index(t, "v3") })
                .ToArray();

            _meshes[key] = (pos, tris);
            return (pos, tris);
        }

        /// <summary>
        /// Example key: "3D/3dmodel.model|5".
        /// </summary>
        private static string Key(string path, string id) => path + "|" + id;

        /// <summary>Components in another model file reference it with a path.</summary>
        private static string ModelPath(XElement e, string current)
        {
            // The attribute is matched by local name in any namespace, and a leading slash is
            // removed to match zip entry names.
            string? p = e.Attributes().FirstOrDefault(a => a.Name.LocalName == "path")?.Value;
            return string.IsNullOrEmpty(p) ? current : p.TrimStart('/');
        }
    }
}
