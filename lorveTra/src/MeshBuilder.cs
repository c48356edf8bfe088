using System;
using System.Collections.Generic;
using System.Numerics;

namespace lorveTra;

// Indexed triangle builder for the shape templates: positions are deduplicated by
// (coordinate, shading group) so `group` keeps flat facets apart for per-vertex normals, and
// everything is repositioned by ShapeDef.Create at the end.
internal sealed class MeshBuilder {
    private readonly List<Vector3> _p = new();
    private readonly List<int> _i = new();
    private readonly Dictionary<(int, int, int, int), int> _map = new();

    private static int R(float v) => (int)MathF.Round(v * 10000f);
    // Mesh vertices need a key distinct per face group so normals can differ; this keys
    // by quantized position + group together.
    private int V(Vector3 p, int g) {
        var key = (R(p.X), R(p.Y), R(p.Z), g);
        if (!_map.TryGetValue(key, out int v)) { v = _p.Count; _p.Add(p); _map[key] = v; }
        return v;
    }
    // Degenerate triangles are dropped here rather than by callers.
    public void Tri(Vector3 a, Vector3 b, Vector3 c, int g) {
        if (Vector3.Cross(b - a, c - a).LengthSquared() < 1e-12f) return;
        _i.Add(V(a, g)); _i.Add(V(b, g)); _i.Add(V(c, g));
    }
    public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, int g) { Tri(a, b, c, g); Tri(a, c, d, g); }
    public void Oriented(Vector3 a, Vector3 b, Vector3 c, int g) {
        if (Vector3.Dot(Vector3.Cross(b - a, c - a), a + b + c) < 0) (c, b) = (b, c);
        Tri(a, b, c, g);
    }

    // Tessellates the parallelogram o + u*s + v*t (s, t in [0, 1]) over an n × n grid of quads
    // in group g, wound so that they face the side given by `outward`.
    public void Grid(Vector3 o, Vector3 u, Vector3 v, int n, int g, Vector3 outward) {
        bool flip = Vector3.Dot(Vector3.Cross(u, v), outward) < 0;
        for (int j = 0; j < n; j++) for (int i = 0; i < n; i++) {
            var p00 = o + u * (i / (float)n) + v * (j / (float)n);
            var p10 = o + u * ((i + 1) / (float)n) + v * (j / (float)n);
            var p11 = o + u * ((i + 1) / (float)n) + v * ((j + 1) / (float)n);
            var p01 = o + u * (i / (float)n) + v * ((j + 1) / (float)n);
            if (flip) Quad(p00, p01, p11, p10, g); else Quad(p00, p10, p11, p01, g);
        }
    }
    public void Map(Func<Vector3, Vector3> f) { for (int i = 0; i < _p.Count; i++) _p[i] = f(_p[i]); }
    // For a closed mesh, every triangle is flipped when the signed volume comes out negative,
    // so the faces point outward.
    public EditMesh Build(bool flat = true) {
        var ind = _i.ToArray();
        if (flat) {
            double vol = 0;
            for (int t = 0; t < ind.Length; t += 3) vol += Vector3.Dot(_p[ind[t]], Vector3.Cross(_p[ind[t + 1]], _p[ind[t + 2]]));
            if (vol < 0) for (int t = 0; t < ind.Length; t += 3) (ind[t + 1], ind[t + 2]) = (ind[t + 2], ind[t + 1]);
        }
        return new EditMesh(_p.ToArray(), ind, null);
    }
}
