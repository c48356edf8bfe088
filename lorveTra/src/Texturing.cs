using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace lorveTra;

/// <summary>Greyscale relief textures baked onto a solid's surface.
/// The field is sampled bilinearly (tileable); light texels raise the
/// surface, or sink it when engraved.</summary>
public static class Texturing
{
    /// <summary>The folder holding the installed textures.</summary>
    public static string Folder => Path.Combine(
        AppContext.BaseDirectory, "textures");

    /// <summary>The installed textures, by file name, ordinally.</summary>
    public static string[] List() => !Directory.Exists(Folder)
        ? Array.Empty<string>()
        : Directory.GetFiles(Folder)
            .Where(f => f.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase)
                     || f.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
            .Select(Path.GetFileName)
            .OfType<string>()
            .OrderBy(s => s, StringComparer.OrdinalIgnoreCase)
            .ToArray();

    /// <summary>A greyscale map: brightness per texel, 0 dark to 255
    /// light; hills are the light texels.</summary>
    public sealed record Field(int W, int H, byte[] Data)
    {
        /// <summary>Bilinear with wrap; u, v wrap into [0, 1).</summary>
        public float Sample(float u, float v)
        {
            float At(int xx, int yy) =>
                Data[((yy % H + H) % H) * W + (xx % W + W) % W] / 255f;

            u -= MathF.Floor(u);
            v -= MathF.Floor(v);

            // Texel centres at (i + 0.5) / size.
            float fx = u * W - 0.5f, fy = v * H - 0.5f;
            int ix = (int)MathF.Floor(fx), iy = (int)MathF.Floor(fy);
            float tx = fx - ix, ty = fy - iy;
            float a = At(ix, iy) + (At(ix + 1, iy) - At(ix, iy)) * tx;
            float b = At(ix, iy + 1) + (At(ix + 1, iy + 1) - At(ix, iy + 1)) * tx;
            return a + (b - a) * ty;
        }
    }

    /// <summary>Load and decode a texture at a working width of
    /// 1024 px, far beyond a relief's detail.</summary>
    public static Field? Load(string file)
    {
        string path = Path.Combine(Folder, file);
        if (!File.Exists(path)) return null;
        var source = new BitmapImage();
        source.BeginInit();
        source.CacheOption = BitmapCacheOption.OnLoad;
        source.UriSource = new Uri(path);
        source.DecodePixelWidth = 1024;
        source.EndInit();
        var converted = new FormatConvertedBitmap(
            source, PixelFormats.Bgra32, null, 0);
        int w = converted.PixelWidth, h = converted.PixelHeight;
        var pixels = new byte[w * h * 4];
        converted.CopyPixels(pixels, w * 4, 0);
        var data = new byte[w * h];
        for (int i = 0, n = w * h; i < n; i++)
        {
            float luma = 0.299f * pixels[i * 4 + 2]
                       + 0.587f * pixels[i * 4 + 1]
                       + 0.114f * pixels[i * 4];
            data[i] = (byte)luma;
        }
        return new Field(w, h, data);
    }

    // ---- Region selection ----

    /// <summary>Largest turn between neighbouring faces of a region.</summary>
    private const float RegionStepCos = 0.8192f;      // ~35 degrees

    /// <summary>Largest turn of any region face from the seed face.</summary>
    private const float RegionSpreadCos = 0.1736f;    // ~80 degrees

    /// <summary>Across this crease, vertices stay fixed during smoothing
    /// and relief.</summary>
    private const float CreaseCos = 0.8192f;          // ~35 degrees

    /// <summary>Lattice spacing of the flat re-tiling, relative to the
    /// group's length limit.</summary>
    private const double RemeshSpacing = 0.9;

    /// <summary>Faces this close to the region's normal count as flat.</summary>
    private const float FlatCos = 0.995f;

    /// <summary>
    /// A watertight triangle set and a seed face: the selection grows
    /// from that face across welded edges, joining every neighbour whose
    /// normal turns by less than the step limit and stays within the
    /// spread limit of the seed's normal.
    /// </summary>
    public static bool[]? SelectRegion(EditMesh m, int seedTri)
    {
        int triCount = m.Indices.Length / 3;
        if (seedTri < 0 || seedTri >= triCount) return null;

        var positions = m.Positions;
        var indices = m.Indices;
        int[] canon = Weld(positions);

        var normal = new Vector3[triCount];
        for (int t = 0; t < triCount; t++)
        {
            var n = Vector3.Cross(
                positions[indices[3 * t + 1]] - positions[indices[3 * t]],
                positions[indices[3 * t + 2]] - positions[indices[3 * t]]);
            normal[t] = n.LengthSquared() > 1e-18f
                ? Vector3.Normalize(n) : Vector3.Zero;
        }

        var seedNormal = normal[seedTri];
        if (seedNormal == Vector3.Zero) return null;

        // Each welded edge is shared by at most two triangles of a
        // watertight set.
        var edges = new Dictionary<(int, int), (int, int)>();
        for (int t = 0; t < triCount; t++)
            for (int k = 0; k < 3; k++)
            {
                int p = canon[indices[3 * t + k]];
                int q = canon[indices[3 * t + (k + 1) % 3]];
                if (p == q) continue;
                var key = p < q ? (p, q) : (q, p);
                if (!edges.TryGetValue(key, out var pair))
                    edges[key] = (t, -1);
                else if (pair.Item2 < 0)
                    edges[key] = (pair.Item1, t);
            }

        var selected = new bool[triCount];
        var queue = new Queue<int>();
        selected[seedTri] = true;
        queue.Enqueue(seedTri);

        while (queue.Count > 0)
        {
            int t = queue.Dequeue();
            for (int k = 0; k < 3; k++)
            {
                int p = canon[indices[3 * t + k]];
                int q = canon[indices[3 * t + (k + 1) % 3]];
                if (p == q) continue;
                var (a, b) = edges[p < q ? (p, q) : (q, p)];
                int other = a == t ? b : a;
                if (other < 0 || selected[other]) continue;
                if (normal[other] == Vector3.Zero) continue;
                if (Vector3.Dot(normal[t], normal[other]) < RegionStepCos) continue;
                if (Vector3.Dot(normal[other], seedNormal) < RegionSpreadCos) continue;
                selected[other] = true;
                queue.Enqueue(other);
            }
        }
        return selected;
    }

    /// <summary>
    /// Subdivides the selected triangles by their per-face length
    /// limits with red-green closure: a selected triangle with one
    /// long edge splits in two, two long edges in three, all three in
    /// four, while neighbours that stay whole keep their shared edge
    /// midpoints, so the surface never cracks. Original vertices keep
    /// their indices; positions and colours grow by the midpoints.
    /// </summary>
    private static EditMesh SubdivideSelected(
        EditMesh src, float[] limit, long maxTris,
        out float[] newLimit, int maxPasses = 24, bool boundaryOnly = false)
    {
        var positions = src.Positions.ToList();
        var colors = src.VertexColors?.ToList();
        var indices = src.Indices.ToList();
        var limits = limit.ToList();

        for (int pass = 0; pass < maxPasses; pass++)
        {
            // Canonical vertices for adjacency.
            int[] canon = Weld(positions.ToArray());
            var markedEdges = new HashSet<(int, int)>();
            int splitting = 0;
            // Per welded edge: how many selected and unselected faces
            // share it.
            var selectionEdges = boundaryOnly ? new Dictionary<(int, int), (int Sel, int Unsel)>() : null;
            if (boundaryOnly)
                for (int t = 0; t < indices.Count; t += 3)
                    for (int k = 0; k < 3; k++)
                    {
                        int p = canon[indices[t + k]],
                            q = canon[indices[t + (k + 1) % 3]];
                        var ek = p < q ? (p, q) : (q, p);
                        selectionEdges!.TryGetValue(ek, out var v);
                        selectionEdges[ek] = limits[t / 3] > 0
                            ? (v.Sel + 1, v.Unsel) : (v.Sel, v.Unsel + 1);
                    }
            for (int t = 0; t < indices.Count; t += 3)
            {
                float lim = limits[t / 3];
                if (lim <= 0) continue;
                // Under boundary-only subdivision the selection's
                // interior edges stay put and only a boundary edge may
                // split.
                bool triSplits = false;
                for (int k = 0; k < 3; k++)
                {
                    int a = indices[t + k];
                    int b = indices[t + (k + 1) % 3];
                    var ek = canon[a] < canon[b]
                        ? (canon[a], canon[b]) : (canon[b], canon[a]);
                    if (selectionEdges != null
                        && selectionEdges[ek] is { Sel: >= 2, Unsel: 0 })
                        continue;
                    if (Vector3.Distance(positions[a], positions[b]) > lim)
                    {
                        markedEdges.Add(ek);
                        triSplits = true;
                    }
                }
                if (triSplits) splitting++;
            }
            if (markedEdges.Count == 0 ||
                indices.Count / 3 + 3L * splitting > maxTris) break;

            var mids = new Dictionary<(int, int), int>();
            int Mid(int a, int b) =>
                mids.TryGetValue(TKey(a, b), out var v) ? v : -1;

            for (int t = 0; t < indices.Count; t += 3)
                for (int k = 0; k < 3; k++)
                {
                    int a = indices[t + k], b = indices[t + (k + 1) % 3];
                    if (markedEdges.Contains(TKey(canon[a], canon[b]))
                        && !mids.ContainsKey(TKey(a, b)))
                    {
                        positions.Add((positions[a] + positions[b]) * 0.5f);
                        colors?.Add((colors[a] + colors[b]) * 0.5f);
                        mids[TKey(a, b)] = positions.Count - 1;
                    }
                }

            var newIndices = new List<int>(indices.Count + markedEdges.Count * 6);
            var newLimits = new List<float>(limits.Count + markedEdges.Count * 2);
            for (int t = 0; t < indices.Count; t += 3)
            {
                int start = newIndices.Count;
                int[] c = [indices[t], indices[t + 1], indices[t + 2]];
                int[] m = [Mid(c[0], c[1]), Mid(c[1], c[2]), Mid(c[2], c[0])];
                int n = (m[0] >= 0 ? 1 : 0) + (m[1] >= 0 ? 1 : 0) + (m[2] >= 0 ? 1 : 0);
                if (n == 0) { newIndices.AddRange(c); }
                else if (n == 3)
                    newIndices.AddRange(new[]
                    {
                        c[0], m[0], m[2], m[0], c[1], m[1],
                        m[2], m[1], c[2], m[0], m[1], m[2],
                    });
                else
                {
                    int k = 0;
                    if (n == 1) { while (m[k] < 0) k++; }
                    else { int start2 = 0; while (m[start2] >= 0) start2++; k = (start2 + 1) % 3; }
                    int a = c[k], b = c[(k + 1) % 3], cc = c[(k + 2) % 3];
                    int mab = m[k], mbc = m[(k + 1) % 3];
                    if (n == 1)
                        newIndices.AddRange(new[] { a, mab, cc, mab, b, cc });
                    else
                        newIndices.AddRange(new[] { mab, b, mbc, a, mab, mbc, a, mbc, cc });
                }
                int count = (newIndices.Count - start) / 3;
                for (int k = 0; k < count; k++)
                    newLimits.Add(limits[t / 3]);
            }
            indices = newIndices;
            limits = newLimits;
        }

        newLimit = limits.ToArray();
        return new EditMesh(positions.ToArray(), indices.ToArray(), colors?.ToArray());
    }

    /// <summary>
    /// How the mesh's winding points on average: +1 outward, -1
    /// inward, so the relief follows the mesh's own winding rather
    /// than an assumed one.
    /// </summary>
    public static float Outward(EditMesh m)
    {
        double sum = 0;
        for (int t = 0; t < m.Indices.Length; t += 3)
            sum += Vector3.Dot(m.Positions[m.Indices[t]],
                Vector3.Cross(m.Positions[m.Indices[t + 1]],
                              m.Positions[m.Indices[t + 2]]));
        return sum < 0 ? -1f : 1f;
    }

    /// <summary>The six axis directions: which face a triangle is.</summary>
    private static int FaceGroup(Vector3 n)
    {
        float ax = MathF.Abs(n.X), ay = MathF.Abs(n.Y), az = MathF.Abs(n.Z);
        int axis = ax >= ay && ax >= az ? 0 : (ay >= az ? 1 : 2);
        float comp = axis == 0 ? n.X : (axis == 1 ? n.Y : n.Z);
        return axis * 2 + (comp >= 0 ? 1 : 0);
    }

    /// <summary>
    /// Returns a new mesh carrying the selected faces raised or sunk by
    /// the texture: flat regions are re-tiled, the rest is improved and
    /// subdivided to each axis group's length limit, smoothed
    /// tangentially, and every free vertex is then offset along its
    /// normal by the sampled height. The progress runs 0-1.
    /// </summary>
    public static EditMesh Bake(
        EditMesh src, Field field, float size, float depth,
        bool engraved, bool[]? selection, float angleDeg = 0f,
        IProgress<double>? progress = null)
    {
        float outward = Outward(src);
        float th = size / field.H;
        int triCount = src.Indices.Length / 3;
        // Allow up to 8M triangles beyond the source.
        long budget = triCount + 8_000_000;
        var face = new int[triCount];
        var area = new double[6];
        for (int t = 0; t < triCount; t++)
        {
            face[t] = -1;
            if (selection != null && !selection[t]) continue;
            var a = src.Positions[src.Indices[3 * t]];
            var b = src.Positions[src.Indices[3 * t + 1]];
            var c = src.Positions[src.Indices[3 * t + 2]];
            var n = Vector3.Cross(b - a, c - a);
            float length = n.Length();
            if (length < 1e-12f) continue;
            face[t] = FaceGroup(n / length);
            area[face[t]] += length * 0.5;
        }

        // Length limit per group: about 700,000 cells over the group's
        // area, never finer than a texel.
        var groupLimit = new float[6];
        for (int g = 0; g < 6; g++)
            groupLimit[g] = MathF.Max((float)Math.Sqrt(4 * area[g] / 700_000), th);

        // No group is refined finer than half the coarsest one.
        float coarsestLimit = 0f;
        for (int g = 0; g < 6; g++)
            if (area[g] > 0) coarsestLimit = MathF.Max(coarsestLimit, groupLimit[g]);
        for (int g = 0; g < 6; g++)
            if (area[g] > 0)
                groupLimit[g] = MathF.Max(groupLimit[g], 0.5f * coarsestLimit);

        var selected = selection ?? Enumerable.Repeat(true, triCount).ToArray();

        // Large flat regions are re-tiled first; otherwise the
        // selection is improved by flips and subdivision.
        var remeshed = RemeshFlatRegion(src, selected, groupLimit, out bool[] remeshedSel);
        var work = remeshed ?? ImproveQuality(src, selected, groupLimit, out remeshedSel);
        progress?.Report(0.1);

        float borderReach = remeshed == null ? 1f : 1.3f;
        bool[] workSel = remeshedSel;

        var limit = new float[work.Indices.Length / 3];
        for (int t = 0; t < limit.Length; t++)
            if (workSel[t])
            {
                var a = work.Positions[work.Indices[3 * t]];
                var b = work.Positions[work.Indices[3 * t + 1]];
                var c = work.Positions[work.Indices[3 * t + 2]];
                var n = Vector3.Cross(b - a, c - a);
                float length = n.Length();
                if (length < 1e-12f) continue;
                limit[t] = groupLimit[FaceGroup(n / length)] * borderReach;
            }

        var subdivided = SubdivideSelected(
            work, limit, budget, out float[] triLimit);

        var positions = subdivided.Positions;
        var indices = subdivided.Indices;
        int finalTriCount = indices.Length / 3;
        int[] canon = Weld(positions);
        progress?.Report(0.3);

        // Final triangle normals and activity.
        var fnormal = new Vector3[finalTriCount];
        var active = new bool[finalTriCount];
        for (int t = 0; t < finalTriCount; t++)
        {
            var a = positions[indices[3 * t]];
            var b = positions[indices[3 * t + 1]];
            var c = positions[indices[3 * t + 2]];
            var n = Vector3.Cross(b - a, c - a);
            float length = n.Length();
            fnormal[t] = length > 1e-12f ? n / length * outward : Vector3.Zero;
            active[t] = triLimit[t] > 0;
        }

        // Canonical edges with the triangles sharing them; vertices on
        // open, inactive or creased edges are marked and stay fixed.
        var glued = new Dictionary<(int, int), (int A, int B, int Count)>();
        for (int t = 0; t < finalTriCount; t++)
            for (int k = 0; k < 3; k++)
            {
                int p = canon[indices[3 * t + k]];
                int q = canon[indices[3 * t + (k + 1) % 3]];
                if (p == q) continue;
                var key = p < q ? (p, q) : (q, p);
                var value = glued.TryGetValue(key, out var v) ? v : (t, -1, 0);
                if (value.Item3 == 1) value.Item2 = t;
                value.Item3++;
                glued[key] = value;
            }
        var marked = new bool[positions.Length];
        foreach (var (key, value) in glued)
            if (value.Item3 != 2 || !active[value.A] || !active[value.B]
                || Vector3.Dot(fnormal[value.A], fnormal[value.B]) < CreaseCos)
            { marked[key.Item1] = true; marked[key.Item2] = true; }

        // Vertices that fan among active faces only: a vertex of a
        // non-active triangle is never moved.
        var touches = new bool[positions.Length];
        Array.Fill(touches, true);
        for (int t = 0; t < finalTriCount; t++)
            if (!active[t])
                for (int k = 0; k < 3; k++) touches[canon[indices[3 * t + k]]] = false;

        // Three passes of tangential smoothing: each free vertex moves
        // halfway toward its neighbours' mean, within its tangent plane.
        for (int pass = 0; pass < 3; pass++)
        {
            var sums = new Vector3[positions.Length];
            var counts = new int[positions.Length];
            foreach (var (key, _) in glued)
            {
                sums[key.Item1] += positions[key.Item2];
                counts[key.Item1]++;
                sums[key.Item2] += positions[key.Item1];
                counts[key.Item2]++;
            }
            var moved = (Vector3[])positions.Clone();
            for (int i = 0; i < positions.Length; i++)
                if (canon[i] == i && touches[i] && !marked[i] && counts[i] != 0)
                {
                    var delta = sums[i] / counts[i] - positions[i];
                    var vn = subdivided.Normals[i];
                    delta -= Vector3.Dot(delta, vn) * vn;
                    moved[i] = positions[i] + delta * 0.5f;
                }
            for (int i = 0; i < positions.Length; i++)
                positions[i] = moved[canon[i]];
        }
        progress?.Report(0.6);

        // Per group, the texture blurred to about a third of the
        // group's length limit, so coarse triangles do not alias it.
        var tex = new Field[6];
        var softened = new Dictionary<int, Field>();
        for (int g = 0; g < 6; g++)
        {
            int radius = Math.Min((int)MathF.Round(
                groupLimit[g] / th * 0.35f),
                Math.Min(field.W, field.H) / 8);
            if (radius < 1) { tex[g] = field; continue; }
            if (!softened.TryGetValue(radius, out var blurred))
                softened[radius] = blurred = Soften(field, radius);
            tex[g] = blurred;
        }
        progress?.Report(0.8);

        var verts = (Vector3[])positions.Clone();
        float aspect = (float)field.W / field.H;
        float sign = engraved ? -depth : depth;
        // Rotation is about the origin.
        float cosA = MathF.Cos(angleDeg * MathF.PI / 180f);
        float sinA = MathF.Sin(angleDeg * MathF.PI / 180f);
        float Height(Field f, float x, float y) =>
            f.Sample((x * cosA + y * sinA) / (size * aspect),
                     (y * cosA - x * sinA) / size);
        for (int i = 0; i < positions.Length; i++)
        {
            int v = canon[i];
            if (!touches[v] || marked[v]) continue;
            var n = subdivided.Normals[v] * outward;
            var o = verts[i];
            Field f = tex[FaceGroup(n)];
            float wx = MathF.Pow(MathF.Abs(n.X), 8f);   // Y and Z at X faces
            float wy = MathF.Pow(MathF.Abs(n.Y), 8f);
            float hx = Height(f, n.X < 0 ? -o.Y : o.Y, -o.Z);
            float hy = Height(f, n.Y < 0 ? o.X : -o.X, -o.Z);
            float denom = wx + wy;
            float hz = denom > 0 ? (wx * hx + wy * hy) / denom
                                 : Height(f, o.X, o.Y);
            // Toward horizontal faces, blend to a projection along the
            // face's own tangents.
            var fn = Vector3.Normalize(n);
            float mix;
            if (MathF.Sqrt(fn.X * fn.X + fn.Y * fn.Y) > 0.05f)
            {
                // Tangent tt = UnitZ - fn·fn.Z (fn always has unit
                // length); the second tangent is tt cross fn.
                var tt = Vector3.Normalize(
                    Vector3.UnitZ - fn * fn.Z);
                var up = Vector3.Cross(tt, fn);
                hy = Height(f, Vector3.Dot(o, up), -Vector3.Dot(o, tt));
            }
            else hy = Height(f, o.X, o.Y);
            float phi = MathF.Min(1f, MathF.Max(0f, (MathF.Abs(fn.Z) - 0.3f) / 0.3f));
            mix = phi * phi * (3f - 2f * phi);
            float s = mix * hy + (1f - mix) * hz;
            positions[i] = o + n * (sign * s);
        }
        progress?.Report(0.95);

        // Open the surface along the boundary of the active faces.
        subdivided = SplitSelectedBoundary(subdivided, active);

        subdivided.Touch();
        return subdivided;
    }

    /// <summary>
    /// Two passes of a separable, wrapping box filter; the result is
    /// mapped affinely back onto the original's min and max, so the
    /// full range of relief is kept.
    /// </summary>
    private static Field Soften(Field f, int radius)
    {
        int w = f.W, h = f.H;
        var src = new float[w * h];
        for (int i = 0; i < src.Length; i++) src[i] = f.Data[i];
        var tmp = new float[src.Length];
        float weight = 1f / (2 * radius + 1);
        for (int pass = 0; pass < 2; pass++)
        {
            // Horizontal, with running sums that wrap like the image.
            for (int y = 0; y < h; y++)
            {
                float sum = 0;
                for (int x = -radius; x <= radius; x++)
                    sum += src[y * w + ((x % w) + w) % w];
                for (int x = 0; x < w; x++)
                {
                    tmp[y * w + x] = sum * weight;
                    sum += src[y * w + ((x + radius + 1) % w)]
                         - src[y * w + ((x - radius) % w + w) % w];
                }
            }
            for (int x = 0; x < w; x++)
            {
                float sum = 0;
                for (int y = -radius; y <= radius; y++)
                    sum += tmp[((y % h) + h) % h * w + x];
                for (int y = 0; y < h; y++)
                {
                    src[y * w + x] = sum * weight;
                    sum += tmp[((y + radius + 1) % h) * w + x]
                         - tmp[((y - radius) % h + h) % h * w + x];
                }
            }
        }
        float lo = src.Min(), hi = src.Max();
        float oLo = f.Data.Min(), oHi = f.Data.Max();
        float ratio = hi - lo > 0.001f ? (oHi - oLo) / (hi - lo) : 1f;
        var data = new byte[src.Length];
        for (int i = 0; i < data.Length; i++)
            data[i] = (byte)Math.Clamp((int)MathF.Round(oLo + (src[i] - lo) * ratio), 0, 255);
        return new Field(w, h, data);
    }

    /// <summary>
    /// Improves the selected triangles: edge flips toward Delaunay and
    /// splitting of sliver triangles longer than their group's limit,
    /// applied on the selection's submesh.
    /// </summary>
    private static EditMesh ImproveQuality(
        EditMesh src, bool[] sel, float[] groupLimit, out bool[] newSel)
    {
        return OnRegion(src, sel, (sub, subSel) =>
        {
            bool[]? passive = null;
            return (ImproveQualityCore(sub, subSel, groupLimit, out var s, ref passive), s);
        }, out newSel)!;
    }

    /// <summary>
    /// Applies a mesh-to-mesh step to the selected submesh (with the
    /// unselected triangles sharing an edge with it) and grafts the
    /// result back: the other triangles come back whole, the submesh's
    /// vertices map to their originals, and every added vertex is
    /// appended at the end. Null when the step gives up.
    /// </summary>
    private static EditMesh? OnRegion(
        EditMesh src, bool[] sel,
        Func<EditMesh, bool[], (EditMesh, bool[])?> work, out bool[] newSel)
    {
        var positions = src.Positions;
        var indices = src.Indices;
        int triCount = indices.Length / 3;
        int[] canon = Weld(positions);

        var keep = new HashSet<(int, int)>();
        for (int t = 0; t < triCount; t++)
            if (sel[t])
                for (int k = 0; k < 3; k++)
                    keep.Add(EdgeKey(canon[indices[3 * t + k]],
                        canon[indices[3 * t + (k + 1) % 3]]));

        // Unselected triangles sharing an edge with the selection join
        // the submesh.
        var attach = new bool[triCount];
        for (int t = 0; t < triCount; t++)
        {
            if (sel[t]) { attach[t] = true; continue; }
            for (int k = 0; k < 3 && !attach[t]; k++)
                attach[t] = keep.Contains(EdgeKey(
                    canon[indices[3 * t + k]],
                    canon[indices[3 * t + (k + 1) % 3]]));
        }

        var remap = new Dictionary<int, int>();
        var raw = new List<int>();
        var localIdx = new List<int>();
        var mapped = new List<bool>();
        for (int t = 0; t < triCount; t++)
            if (attach[t])
            {
                for (int k = 0; k < 3; k++)
                {
                    int v = indices[3 * t + k];
                    if (!remap.TryGetValue(v, out int id))
                    {
                        id = raw.Count;
                        remap[v] = id;
                        raw.Add(v);
                    }
                    localIdx.Add(id);
                }
                mapped.Add(sel[t]);
            }

        var subCol = src.VertexColors;
        var sub = new EditMesh(raw.Select(v => positions[v]).ToArray(),
            localIdx.ToArray(), subCol == null ? null : raw.Select(v => subCol[v]).ToArray());

        var ret = work(sub, mapped.ToArray());
        if (ret == null) { newSel = sel; return null; }
        var (improved, newMapped) = ((EditMesh, bool[]))ret;

        var list = new List<Vector3>(positions);
        var colorList = subCol == null ? null : new List<Vector3>(subCol);
        int localN = raw.Count;
        for (int v = localN; v < improved.Positions.Length; v++)
        {
            list.Add(improved.Positions[v]);
            colorList?.Add(improved.VertexColors![v]);
        }
        var newIndices = new List<int>(indices.Length +
            (improved.Indices.Length - localIdx.Count));
        var newSelList = new List<bool>(newIndices.Capacity / 3);
        for (int t = 0; t < triCount; t++)
        {
            if (attach[t]) continue;
            newIndices.Add(indices[3 * t]);
            newIndices.Add(indices[3 * t + 1]);
            newIndices.Add(indices[3 * t + 2]);
            newSelList.Add(false);
        }
        foreach (int i in improved.Indices)
            newIndices.Add(i < localN ? raw[i] : positions.Length + (i - localN));
        newSelList.AddRange(newMapped);
        newSel = newSelList.ToArray();
        return new EditMesh(list.ToArray(), newIndices.ToArray(),
            colorList?.ToArray());
    }

    private static EditMesh ImproveQualityCore(EditMesh src, bool[] sel, float[] groupLimit, out bool[] newSel, ref bool[]? passive)
    {
        for (int pass = 0; pass < 150; pass++)
        {
            src = FlipSelectedEdges(src, sel);
            var positions = src.Positions;
            var indices = src.Indices;
            int triCount = indices.Length / 3;
            if (triCount > 400_000) break;
            var limit = new float[triCount];
            bool any = false;
            for (int t = 0; t < triCount; t++)
            {
                if (!sel[t])
                {
                    // Passive triangles carry a negative limit through
                    // the subdivision.
                    if (passive != null && passive[t]) limit[t] = -1f;
                    continue;
                }
                var a = positions[indices[3 * t]];
                var b = positions[indices[3 * t + 1]];
                var c = positions[indices[3 * t + 2]];
                limit[t] = 1e30f;
                var n = Vector3.Cross(b - a, c - a);
                float area = n.Length();
                if (area < 1e-12f) continue;
                float edge0 = Vector3.Distance(a, b);
                float edge1 = Vector3.Distance(b, c);
                float edge2 = Vector3.Distance(c, a);
                float maxEdge = MathF.Max(edge0, MathF.Max(edge1, edge2));
                // Smallest angle of at least ~22 degrees is good enough.
                if (MathF.Asin(Math.Clamp(SmallestSine(edge0, edge1, edge2, area), 0f, 1f)) >= 0.38397247f) continue;
                if (maxEdge <= groupLimit[FaceGroup(n / area)]) continue;
                // Split just the longest edge of each sliver.
                limit[t] = maxEdge * 0.999f;
                any = true;
            }
            if (!any) break;
            src = SubdivideSelected(src, limit, long.MaxValue, out float[] newLimit, maxPasses: 1, boundaryOnly: false);
            sel = newLimit.Select(x => x > 0f).ToArray();
            if (passive != null)
                passive = newLimit.Select(x => x < 0f).ToArray();
        }
        src = FlipSelectedEdges(src, sel);
        newSel = sel;
        return src;
    }

    private static float SmallestSine(float edge0, float edge1, float edge2, float area2)
    {
        // 2A / (b c) = sin A, the smallest angle's sine, and so on.
        float s0 = area2 / (edge1 * edge2);
        float s1 = area2 / (edge2 * edge0);
        float s2 = area2 / (edge0 * edge1);
        return MathF.Min(s0, MathF.Min(s1, s2));
    }

    /// <summary>
    /// Flips interior edges between coplanar selected triangles when
    /// the angles opposite the edge sum to more than π and the
    /// quadrilateral is convex, in passes until none flips.
    /// </summary>
    private static EditMesh FlipSelectedEdges(EditMesh src, bool[] sel, int maxPasses = 30)
    {
        var positions = src.Positions;
        var indices = (int[])src.Indices.Clone();
        int triCount = indices.Length / 3;
        for (int pass = 0; pass < maxPasses; pass++)
        {
            // Edges shared by triangle pairs; -2 marks an edge shared
            // by more than two.
            var edges = new Dictionary<(int, int), (int, int)>();
            for (int t = 0; t < triCount; t++)
                for (int k = 0; k < 3; k++)
                {
                    int a = indices[3 * t + k], b = indices[3 * t + (k + 1) % 3];
                    var key = a < b ? (a, b) : (b, a);
                    if (!edges.TryGetValue(key, out var pair))
                        edges[key] = (t, -1);
                    else
                        edges[key] = (pair.Item1, pair.Item2 == -1 ? t : -2);
                }

            var used = new bool[triCount];
            var created = new HashSet<(int, int)>();
            int flipped = 0;
            bool Directed(int t, int a, int b)
            {
                for (int k = 0; k < 3; k++)
                    if (indices[3 * t + k] == a && indices[3 * t + (k + 1) % 3] == b)
                        return true;
                return false;
            }
            int Opposite(int t, int a, int b)
            {
                for (int k = 0; k < 3; k++)
                    if (indices[3 * t + k] != a && indices[3 * t + k] != b)
                        return indices[3 * t + k];
                return -1;
            }
            float AngleAt(Vector3 at, Vector3 x, Vector3 y)
            {
                var e1 = x - at;
                var e2 = y - at;
                return MathF.Atan2(Vector3.Cross(e1, e2).Length(), Vector3.Dot(e1, e2));
            }
            foreach (var (key, pair) in edges)
            {
                if (pair.Item2 < 0) continue;
                if (!sel[pair.Item1] || !sel[pair.Item2]) continue;
                if (used[pair.Item1] || used[pair.Item2]) continue;
                var (u, v) = key;
                if (!Directed(pair.Item1, u, v)) (u, v) = (v, u);
                int w = Opposite(pair.Item1, u, v), x = Opposite(pair.Item2, u, v);
                if (w < 0 || x < 0 || w == x) continue;
                var n1 = Vector3.Normalize(Vector3.Cross(positions[v] - positions[u], positions[w] - positions[u]));
                var n2 = Vector3.Normalize(Vector3.Cross(positions[u] - positions[v], positions[x] - positions[v]));
                if (Vector3.Dot(n1, n2) <= 0.999f) continue; // keep creased selected faces
                var newKey = w < x ? (w, x) : (x, w);
                if (edges.ContainsKey(newKey) || created.Contains(newKey)) continue;

                float opposite = AngleAt(positions[w], positions[u], positions[v]) + AngleAt(positions[x], positions[u], positions[v]);
                if (opposite <= 3.1416028f) continue;

                // Convex quadrilateral or the flip would fold it.
                var c1 = Vector3.Cross(positions[v] - positions[u], positions[w] - positions[u]);
                if (Vector3.Dot(Vector3.Cross(positions[x] - positions[u], positions[w] - positions[u]), c1) <= 0) continue;
                if (Vector3.Dot(Vector3.Cross(positions[w] - positions[v], positions[x] - positions[v]), c1) <= 0) continue;

                indices[3 * pair.Item1] = u; indices[3 * pair.Item1 + 1] = x; indices[3 * pair.Item1 + 2] = w;
                indices[3 * pair.Item2] = v; indices[3 * pair.Item2 + 1] = w; indices[3 * pair.Item2 + 2] = x;
                used[pair.Item1] = used[pair.Item2] = true;
                created.Add(newKey);
                flipped++;
            }
            if (flipped == 0) break;
        }
        return new EditMesh(positions, indices, src.VertexColors);
    }

    /// <summary>
    /// Gives every vertex that a selected triangle shares with an
    /// unselected one its own duplicate in the selected triangles, so
    /// the surface becomes open along the selection's boundary.
    /// </summary>
    private static EditMesh SplitSelectedBoundary(EditMesh m, bool[] sel)
    {
        var indices = m.Indices;
        int triCount = indices.Length / 3;
        var boundary = new bool[m.VertexCount];
        for (int t = 0; t < triCount; t++)
            if (!sel[t])
                for (int k = 0; k < 3; k++) boundary[indices[3 * t + k]] = true;
        var positions = m.Positions.ToList();
        var colors = m.VertexColors?.ToList();
        var duplicate = new int[m.VertexCount];
        Array.Fill(duplicate, -1);
        var remapped = (int[])indices.Clone();
        for (int t = 0; t < triCount; t++)
        {
            if (!sel[t]) continue;
            for (int k = 0; k < 3; k++)
            {
                int v = indices[3 * t + k];
                if (!boundary[v]) continue;
                if (duplicate[v] < 0)
                {
                    positions.Add(m.Positions[v]);
                    colors?.Add(m.VertexColors![v]);
                    duplicate[v] = positions.Count - 1;
                }
                remapped[3 * t + k] = duplicate[v];
            }
        }
        return new EditMesh(positions.ToArray(), remapped, colors?.ToArray());
    }

    /// <summary>Canonical indices. Position-based, because the mesh
    /// may hold coincident copies at different indices.</summary>
    private static int[] Weld(Vector3[] p)
    {
        var map = new Dictionary<(int, int, int), int>();
        var canon = new int[p.Length];
        for (int i = 0; i < p.Length; i++)
        {
            var key = ((int)MathF.Round(p[i].X * 1000), (int)MathF.Round(p[i].Y * 1000),
                       (int)MathF.Round(p[i].Z * 1000));
            if (!map.TryGetValue(key, out int c)) map[key] = c = i;
            canon[i] = c;
        }
        return canon;
    }

    /// <summary>
    /// Re-tiles the selection's flat part over a regular lattice in the
    /// plane of its averaged normal. Null when no region's flat faces
    /// cover at least a quarter of the selected area, or the
    /// re-tiling gives up.
    /// </summary>
    private static EditMesh? RemeshFlatRegion(
        EditMesh src, bool[] sel, float[] groupLimit, out bool[] newSel)
    {
        newSel = sel;
        var positions = src.Positions;
        var indices = src.Indices;
        int triCount = indices.Length / 3;
        // The anchor is the region's largest triangle.
        int anchor = -1; float best = 0; double total = 0;
        for (int t = 0; t < triCount; t++)
        {
            if (!sel[t]) continue;
            float area = Vector3.Cross(
                positions[indices[3 * t + 1]] - positions[indices[3 * t]],
                positions[indices[3 * t + 2]] - positions[indices[3 * t]]).Length();
            total += area * 0.5;
            if (area > best) { best = area; anchor = t; }
        }
        if (anchor < 0 || best < 1e-9f) return null;
        Vector3 normal = Vector3.Normalize(Vector3.Cross(
            positions[indices[3 * anchor + 1]] - positions[indices[3 * anchor]],
            positions[indices[3 * anchor + 2]] - positions[indices[3 * anchor]]));

        // The area-weighted normal of the faces flat with the anchor.
        Vector3 kept = Vector3.Zero;
        for (int t = 0; t < triCount; t++)
        {
            if (!sel[t]) continue;
            var n = Vector3.Cross(
                positions[indices[3 * t + 1]] - positions[indices[3 * t]],
                positions[indices[3 * t + 2]] - positions[indices[3 * t]]);
            float length = n.Length();
            if (length > 1e-12f && Vector3.Dot(n / length, normal) >= FlatCos)
                kept += n;
        }
        float CoverageMinimum = 0.25f;
        var averaged = Vector3.Normalize(kept);
        double flat = 0;
        for (int t = 0; t < triCount; t++)
        {
            if (!sel[t]) continue;
            var n = Vector3.Cross(
                positions[indices[3 * t + 1]] - positions[indices[3 * t]],
                positions[indices[3 * t + 2]] - positions[indices[3 * t]]);
            float length = n.Length();
            if (length > 1e-12f && Vector3.Dot(n / length, averaged) >= FlatCos)
                flat += length * 0.5;
        }
        if (flat < CoverageMinimum * total) return null;
        var origin = positions[indices[3 * anchor]];
        float limit = groupLimit[FaceGroup(averaged)];

        return OnRegion(src, sel, (sub, subSel) =>
            RemeshWork(sub, subSel, groupLimit, limit, averaged, origin), out newSel);
    }

    /// <summary>
    /// Splits the submesh's selection into flat and other faces,
    /// improves the other faces (keeping the flat ones passive) and
    /// re-tiles the flat ones.
    /// </summary>
    private static (EditMesh, bool[])? RemeshWork(
        EditMesh sub, bool[] subSel, float[] groupLimit,
        float limit, Vector3 normal, Vector3 origin)
    {
        var positions = sub.Positions;
        var indices = sub.Indices;
        int sn = indices.Length / 3;
        var isFlat = new bool[sn];
        var other = new bool[sn];
        bool hasOther = false;
        for (int t = 0; t < sn; t++)
        {
            if (!subSel[t]) continue;
            var n = Vector3.Cross(
                positions[indices[3 * t + 1]] - positions[indices[3 * t]],
                positions[indices[3 * t + 2]] - positions[indices[3 * t]]);
            float length = n.Length();
            if (length > 1e-12f && Vector3.Dot(n / length, normal) >= FlatCos)
                isFlat[t] = true;
            else { other[t] = true; hasOther = true; }
        }
        var improveBase = sub; bool[]? improveFlat = isFlat; var improveOther = other;
        if (hasOther)
        {
            improveBase = ImproveQualityCore(sub, other, groupLimit, out improveOther, ref improveFlat);
        }

        return RemeshPatch(
            improveBase, improveFlat!, improveOther, limit, normal, origin);
    }

    private static (EditMesh, bool[])? RemeshPatch(
        EditMesh sub, bool[] flat, bool[] kept,
        float limit, Vector3 normal, Vector3 origin)
    {
        var merge = new float[flat.Length];
        for (int t = 0; t < merge.Length; t++)
            merge[t] = flat[t] ? limit : (kept[t] ? -1f : 0f);
        var halved = SubdivideSelected(sub, merge, long.MaxValue, out var faceLimit, 30, true);
        var positions = halved.Positions;
        var indices = halved.Indices;
        int segments = indices.Length / 3;
        int[] canon = Weld(positions);

        // In-plane tangents built from the unit normal.
        Vector3 arbitrary = MathF.Abs(normal.X) < 0.9f
            ? Vector3.UnitX : Vector3.UnitY;
        var xAxis = Vector3.Normalize(Vector3.Cross(arbitrary, normal));
        var yAxis = Vector3.Cross(normal, xAxis);

        var localOf = new Dictionary<int, int>();
        var rep = new List<int>();          // local -> raw subdivided vertex
        var xs = new List<double>();
        var ys = new List<double>();
        var ws = new List<double>();
        int Local(int raw)
        {
            int c = canon[raw];
            if (!localOf.TryGetValue(c, out int local))
            {
                local = rep.Count;
                localOf[c] = local;
                rep.Add(raw);
                var d = positions[raw] - origin;
                xs.Add(Vector3.Dot(d, xAxis));
                ys.Add(Vector3.Dot(d, yAxis));
                ws.Add(Vector3.Dot(d, normal));
            }
            return local;
        }

        // Lattice points within the margin of a fixed vertex are
        // dropped.
        double margin;
        Dictionary<(int, int), List<int>> near;
        bool Crowded(double px, double py)
        {
            int cx = (int)Math.Floor(px / margin), cy = (int)Math.Floor(py / margin);
            for (int a = -1; a <= 1; a++)
                for (int b = -1; b <= 1; b++)
                    if (near.TryGetValue((cx + a, cy + b), out var bin))
                        foreach (int i in bin)
                        {
                            double dx = xs[i] - px, dy = ys[i] - py;
                            if (dx * dx + dy * dy < margin * margin) return true;
                        }
            return false;
        }

        // Raw-index reference for triangulated vertices: fixed ones
        // keep their local representative, inserted points are
        // appended after the existing vertices.
        int localN;
        int Raw(int r) => r < localN ? rep[r] : positions.Length + (r - localN);

        // The region: every flat triangle, as welded-local vertices.
        var tri = new List<int>();
        for (int t = 0; t < segments; t++)
        {
            if (faceLimit[t] <= 0) continue;
            int a = Local(indices[3 * t]), b = Local(indices[3 * t + 1]), c = Local(indices[3 * t + 2]);
            if (a == b || b == c || c == a) return null;
            tri.Add(a); tri.Add(b); tri.Add(c);
        }
        localN = rep.Count;
        int n = tri.Count / 3;
        if (n == 0) return null;

        // Lattice spacing and an estimate of the points it inserts.
        double spacing = limit * RemeshSpacing;
        double coveredArea = 0;
        for (int t = 0; t < n; t++)
        {
            int i0 = tri[3 * t], i1 = tri[3 * t + 1], i2 = tri[3 * t + 2];
            double twice = Tin.Orient(xs[i0], ys[i0], xs[i1], ys[i1], xs[i2], ys[i2]);
            if (twice < 1e-9) return null;
            coveredArea += twice * 0.5;
        }
        double cutArea = 0.866 * spacing * spacing;
        double areaEstimate = coveredArea / cutArea;
        if (areaEstimate > 6_000_000) return null;
        var tin = new Tin(localN + (int)areaEstimate + 1024,
            n + (int)(areaEstimate * 2.2) + 1024, 1e-9 * spacing * spacing * spacing * spacing);
        for (int v = 0; v < localN; v++) tin.AddVertex(xs[v], ys[v], ws[v]);
        var edgeMap = new Dictionary<long, int>(n * 3);
        for (int t = 0; t < n; t++)
        {
            tin.AddTri(tri[3 * t], tri[3 * t + 1], tri[3 * t + 2]);
            for (int k = 0; k < 3; k++)
            {
                long key = (long)tri[3 * t + k] * localN + tri[3 * t + (k + 1) % 3];
                if (!edgeMap.TryAdd(key, 3 * t + k)) return null;
            }
        }
        for (int t = 0; t < n; t++)
            for (int k = 0; k < 3; k++)
            {
                long key = (long)tri[3 * t + (k + 1) % 3] * localN + tri[3 * t + k];
                tin.Tn[3 * t + k] = edgeMap.TryGetValue(key, out int e) ? e / 3 : -1;
            }

        margin = 0.7 * spacing;
        near = new Dictionary<(int, int), List<int>>();
        for (int local = 0; local < localN; local++)
        {
            var cell = ((int)Math.Floor(xs[local] / margin), (int)Math.Floor(ys[local] / margin));
            if (!near.TryGetValue(cell, out var bin)) near[cell] = bin = [];
            bin.Add(local);
        }

        // Triangular lattice fill at spacing, slightly jittered.
        double height = spacing * 0.8660254037844386;  // sqrt(3)/2
        var bounds = new double[3];
        var Xs = new double[3];
        var Ys = new double[3];
        for (int t = 0; t < n; t++)
        {
            for (int k = 0; k < 3; k++)
            {
                Xs[k] = xs[tri[3 * t + k]]; Ys[k] = ys[tri[3 * t + k]];
            }
            double lo = Math.Min(Ys[0], Math.Min(Ys[1], Ys[2])),
                hi = Math.Max(Ys[0], Math.Max(Ys[1], Ys[2]));
            int hint = t;
            for (int row = (int)Math.Ceiling(lo / height); row * height <= hi; row++)
            {
                double y0 = row * height;
                int count = 0;
                for (int k = 0; k < 3; k++)
                {
                    int l = (k + 1) % 3;
                    if ((Ys[k] <= y0) != (Ys[l] <= y0))
                        bounds[count++] = Xs[k] + (y0 - Ys[k]) *
                            (Xs[l] - Xs[k]) / (Ys[l] - Ys[k]);
                }
                if (count < 2) continue;
                double a = Math.Min(bounds[0], bounds[1]), b = Math.Max(bounds[0], bounds[1]);
                double shift = (row & 1) * 0.5;
                for (int column = (int)Math.Ceiling(a / spacing - shift);
                    (column + shift) * spacing < b; column++)
                {
                    double px = (column + shift) * spacing +
                        Jitter(column, row, 1) * 0.06 * spacing;
                    double py = y0 + Jitter(column, row, 2) * 0.06 * spacing;
                    if (Crowded(px, py)) continue;
                    int at = tin.Locate(px, py, hint);
                    if (at < 0 && hint != t) at = tin.Locate(px, py, t);
                    if (at < 0) continue;
                    if (tin.Insert(px, py, at) < 0) continue;
                    hint = at;
                }
            }
        }
        if (!tin.Legalize(true)) return null;

        var verts = positions.ToList();
        var colors = halved.VertexColors;
        var colorList = colors?.ToList();
        for (int i = localN; i < tin.Nv; i++)
        {
            verts.Add(origin + xAxis * (float)tin.X[i] + yAxis * (float)tin.Y[i]
                             + normal * (float)tin.W[i]);
            colorList?.Add(colors![rep[0]]);
        }
        var newTris = new List<int>(indices.Length + 3 * tin.Nt);
        var newSelList = new List<bool>(segments + tin.Nt);
        for (int t = 0; t < segments; t++)
            if (faceLimit[t] <= 0)
            {
                newTris.Add(indices[3 * t]);
                newTris.Add(indices[3 * t + 1]);
                newTris.Add(indices[3 * t + 2]);
                newSelList.Add(faceLimit[t] < 0);
            }
        for (int t = 0; t < tin.Nt; t++)
        {
            newTris.Add(Raw(tin.Tv[3 * t]));
            newTris.Add(Raw(tin.Tv[3 * t + 1]));
            newTris.Add(Raw(tin.Tv[3 * t + 2]));
            newSelList.Add(true);
        }
        return (new EditMesh(verts.ToArray(), newTris.ToArray(), colorList?.ToArray()),
            newSelList.ToArray());
    }

    /// <summary>A deterministic hash in [-0.5, 0.5): the lattice
    /// jitter.</summary>
    private static double Jitter(int i, int j, int k)
    {
        unchecked
        {
            int n = i * 73856093 ^ j * 19349663 ^ k * 83492791;
            n = (n ^ (int)((uint)n >> 13)) * 1540483477;
            n = n ^ (int)((uint)n >> 15);
            return ((uint)n & 0xFFFFFF) / 16777216.0 - 0.5;
        }
    }

    internal static (int, int) TKey(int a, int b) => a < b ? (a, b) : (b, a);
    internal static (int, int) EdgeKey(int a, int b) => a < b ? (a, b) : (b, a);

    /// <summary>Incremental Delaunay triangulation in the plane: the
    /// fixed vertices and triangles are placed first, points are
    /// inserted into the triangle found by a walk, and edges are
    /// legalized by the in-circle test; hull edges are never
    /// flipped.</summary>
    private sealed class Tin
    {
        public double[] X, Y, W;                 // vertices (W is the offset along the normal)
        public int Nv;
        public int[] Tv;                         // 3 vertices per triangle (ccw)
        public int[] Tn;                         // 3 neighbours, -1 on the hull
        public int Nt;
        private readonly double eps;
        private readonly Stack<int> pending = [];

        public Tin(int vertexCapacity, int triCapacity, double inCircleEps)
        {
            X = new double[vertexCapacity]; Y = new double[vertexCapacity];
            W = new double[vertexCapacity];
            Tv = new int[3 * triCapacity]; Tn = new int[3 * triCapacity];
            eps = inCircleEps;
        }

        public static double Orient(double ax, double ay, double bx, double by, double cx, double cy)
            => (bx - ax) * (cy - ay) - (by - ay) * (cx - ax);

        public int AddVertex(double x, double y, double w)
        {
            if (Nv == X.Length)
            {
                Array.Resize(ref X, Nv * 2); Array.Resize(ref Y, Nv * 2); Array.Resize(ref W, Nv * 2);
            }
            X[Nv] = x; Y[Nv] = y; W[Nv] = w;
            return Nv++;
        }

        public int AddTri(int a, int b, int c)
        {
            if (3 * Nt == Tv.Length)
            {
                Array.Resize(ref Tv, Tv.Length * 2); Array.Resize(ref Tn, Tn.Length * 2);
            }
            Tv[3 * Nt] = a; Tv[3 * Nt + 1] = b; Tv[3 * Nt + 2] = c;
            Tn[3 * Nt] = Tn[3 * Nt + 1] = Tn[3 * Nt + 2] = -1;
            return Nt++;
        }

        private double OrientAt(int a, int b, double px, double py)
            => Orient(X[a], Y[a], X[b], Y[b], px, py);

        private double InCircle(int a, int b, int c, int d)
        {
            double ax = X[a] - X[d], ay = Y[a] - Y[d];
            double bx = X[b] - X[d], by = Y[b] - Y[d];
            double cx = X[c] - X[d], cy = Y[c] - Y[d];
            return (ax * ax + ay * ay) * (bx * cy - cx * by)
                 + (bx * bx + by * by) * (cx * ay - ax * cy)
                 + (cx * cx + cy * cy) * (ax * by - bx * ay);
        }

        private double Dist(int a, int b) => Math.Sqrt((X[a] - X[b]) * (X[a] - X[b]) + (Y[a] - Y[b]) * (Y[a] - Y[b]));

        // Walk with a step limit instead of trusting termination:
        // pathological geometry fails the location rather than
        // stalling.
        public int Locate(double px, double py, int start)
        {
            int t = start;
            for (int steps = 0; steps < 2000000; steps++)
            {
                bool moved = false;
                for (int edge = 0; edge < 3; edge++)
                {
                    int e = (edge + steps) % 3;      // rotate the scan start, help degenerate cases round
                    if (!(OrientAt(Tv[3 * t + e], Tv[3 * t + (e + 1) % 3], px, py) >= 0))
                    {
                        t = Tn[3 * t + e];
                        if (t < 0) return -1;
                        moved = true;
                        break;
                    }
                }
                if (!moved) return t;
            }
            return -1;
        }

        private void SetNeighbour(int n, int u, int v, int to)
        {
            if (n < 0) return;
            for (int k = 0; k < 3; k++)
                if (Tv[3 * n + k] == u && Tv[3 * n + (k + 1) % 3] == v)
                { Tn[3 * n + k] = to; return; }
        }

        /// <summary>Returns the new vertex, or -1 when the point lies
        /// too close to an edge of triangle t.</summary>
        public int Insert(double px, double py, int t)
        {
            int a = Tv[3 * t], b = Tv[3 * t + 1], c = Tv[3 * t + 2];
            double o0 = OrientAt(a, b, px, py), o1 = OrientAt(b, c, px, py), o2 = OrientAt(c, a, px, py);
            if (o0 < 1e-7 * Dist(a, b) || o1 < 1e-7 * Dist(b, c) || o2 < 1e-7 * Dist(c, a))
                return -1;
            double s = o0 + o1 + o2;
            double w = (o1 * W[a] + o2 * W[b] + o0 * W[c]) / s;
            int x1 = Tn[3 * t], x2 = Tn[3 * t + 1], x3 = Tn[3 * t + 2];
            int v = AddVertex(px, py, w);

            // t becomes abv; two new triangles complete the fan, with
            // neighbour indices resolved after both exist.
            int n1 = AddTri(b, c, v), n2 = AddTri(c, a, v);
            Tv[3 * t + 2] = v; Tn[3 * t] = x1; Tn[3 * t + 1] = n1; Tn[3 * t + 2] = n2;
            Tn[3 * n1] = x2; Tn[3 * n1 + 1] = n2; Tn[3 * n1 + 2] = t;
            Tn[3 * n2] = x3; Tn[3 * n2 + 1] = t; Tn[3 * n2 + 2] = n1;
            SetNeighbour(x2, c, b, n1); SetNeighbour(x3, a, c, n2);
            pending.Push(3 * t); pending.Push(3 * n1); pending.Push(3 * n2);
            Legalize(false);
            return v;
        }

        /// <summary>Flips pending edges whose in-circle test exceeds
        /// eps and whose quadrilateral is convex, until none remain;
        /// with all set, every interior edge is checked. False when
        /// the flip budget runs out.</summary>
        public bool Legalize(bool all)
        {
            if (all)
                for (int t = 0; t < Nt; t++)
                    for (int e = 0; e < 3; e++)
                        if (Tn[3 * t + e] > t) pending.Push(3 * t + e);
            long budget = 40L * Nt + 1_000_000;

            while (pending.Count > 0)
            {
                if (budget-- < 0) { pending.Clear(); return false; }
                int code = pending.Pop();
                int t = code / 3, e = code % 3, n = Tn[code];
                if (n < 0) continue;
                int u = Tv[3 * t + e], v = Tv[3 * t + (e + 1) % 3], outC = Tv[3 * t + (e + 2) % 3];
                int m = -1;
                for (int k = 0; k < 3; k++)
                    if (Tn[3 * n + k] == t && Tv[3 * n + k] == v && Tv[3 * n + (k + 1) % 3] == u)
                    { m = k; break; }
                if (m < 0) continue;
                int inD = Tv[3 * n + (m + 2) % 3];
                double ic = InCircle(u, v, outC, inD);
                if (ic <= eps) continue;
                if (OrientAt(outC, u, X[inD], Y[inD]) <= 0) continue;
                if (OrientAt(outC, inD, X[v], Y[v]) <= 0) continue;

                // Swap: t = (outC, u, inD), n = (inD, v, outC).
                int aT = Tn[3 * t + (e + 1) % 3], aT2 = Tn[3 * t + (e + 2) % 3];
                int bN = Tn[3 * n + (m + 1) % 3], bN2 = Tn[3 * n + (m + 2) % 3];
                Tv[3 * t] = outC; Tv[3 * t + 1] = u; Tv[3 * t + 2] = inD;
                Tn[3 * t] = aT2; Tn[3 * t + 1] = bN; Tn[3 * t + 2] = n;
                Tv[3 * n] = inD; Tv[3 * n + 1] = v; Tv[3 * n + 2] = outC;
                Tn[3 * n] = bN2; Tn[3 * n + 1] = aT; Tn[3 * n + 2] = t;
                SetNeighbour(bN, inD, u, t);
                SetNeighbour(aT, outC, v, n);
                pending.Push(3 * t); pending.Push(3 * t + 1);
                pending.Push(3 * n); pending.Push(3 * n + 1);
            }
            return true;
        }
    }
}
