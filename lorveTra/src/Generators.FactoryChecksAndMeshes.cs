/*
 * Checks factory settings for fit and returns the first failing message, builds small primitive
 * meshes, welds triangle soups into shared vertices split at creases, unions parts through
 * ManifoldSharp, and shapes landscape and pedestal geometry. ValidateFactory runs its checks in a
 * fixed order, so later checks can assume the earlier limits hold. The layout and part-count
 * checks come last and need StoreFootprint and StoreLayoutOf. Part meshes pass through ToManifold
 * and are merged by UnionParts in parallel chunks, with optional per-vertex color. Landscape
 * samples a height field on rings scaled from an Outline and hands its triangles to Finish.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using ManifoldSharp;

namespace lorveTra
{
    public static partial class Generators
    {
        /// <summary>
        /// Returns null when every check passes, otherwise the message of the first failing check.
        /// The StoreLayoutOf pass and the part count run only after all simpler checks have passed.
        /// </summary>
        private static string ValidateFactory(GenValues v)
        {
            // v is replaced by the results of FactoryHidden and StorePrinted before anything is
            // read, so every check sees those adjusted values.
            v = FactoryHidden(v);
            v = StorePrinted(v);
            var b = new BuildSpec(v) { Min = v.N("minFeature") };
            var K = b.K;
            double w = v.N("width"), d = v.N("depth");
            double armW = v.N("armW"), armD = v.N("armD");
            // The usable floor height is floorHeight minus DoorFrameW minus the larger of the band
            // and cornice allowances. For example, with bandOut 1 (counted twice, so 2) and
            // corniceH 3, the larger allowance, 3, is subtracted.
            double floorAll = v.N("floorHeight") - DoorFrameW - Math.Max(
                v.B("bands") ? 2 * v.N("bandOut") : 0, v.B("cornice") ? v.N("corniceH") : 0);
            // Starts as the narrower of width and depth; the shaped cases below replace it with
            // the narrower wing dimension, and the later wall, recess, cornice and post checks all
            // measure against it.
            double footprint = Math.Min(w, d);
            switch (v.S("shape"))
            {
                case "L": if (armW >= w - 1 || armD >= d - 1) return "The L-shape wings are too big for the width and depth. Use narrower or shallower wings."; footprint = Math.Min(armW, armD); break;
                case "T": if (armW >= w - 2 || armD >= d - 1) return "The T-shape wings are too big for the width and depth. Use a narrower stem or a shallower bar."; footprint = Math.Min(armW, armD); break;
                // A U has two arms plus a margin across the width: with w = 20, armW 9 gives 2·9 +
                // 2 = 20 and fails, while armW 8.9 passes.
                case "U": if (2 * armW + 2 >= w || armD >= d - 1) return "The U-shape arms are too big for the width and depth. Use narrower arms or a shallower back bar."; footprint = Math.Min(armW, armD); break;
            }
            // Two walls plus 0.5 of clearance must fit across the footprint: footprint 6 with
            // wallT 3 needs 6.5 and fails.
            if (v.B("hollow") && 2 * v.N("wallT") + 0.5 > footprint)
                return "The walls are too thick for this footprint.";
            if (v.B("hollow") && v.N("recess") > v.N("wallT"))
                return "With hollow walls, the window recess cannot be deeper than the wall thickness.";
            // The limit is strictly below half the footprint, so a footprint of 10 allows a recess
            // under 5.
            if (v.N("recess") >= footprint / 2)
                return "The window recess is too deep for this footprint.";
            // Glazing depth may use at most 80% of the opening depth, which is the wall thickness
            // when hollow and the recess otherwise: wallT 2 on a hollow building allows glazeD up
            // to 1.6.
            if (v.B("glazing") && (v.N("glazeD") > 0.8 * (v.B("hollow") ? v.N("wallT") : v.N("recess"))))
                return "The muntin and mullion depth is too deep for the window opening. Use a smaller depth, or a thicker wall or deeper recess.";
            // Equivalent to corniceOut < footprint / 4, so a footprint of 12 allows a cornice
            // projection under 3.
            if (v.B("cornice") && v.N("corniceOut") * 2 >= footprint / 2)
                return "The cornice is too deep for this footprint.";
            var style = v.S("window");
            // For windowW 4, an arched window needs windowH of at least 2.
            if (style == "arched" && v.N("windowH") < v.N("windowW") / 2)
                return "Arched windows need a height of at least half their width.";
            bool wantsWindows = v.B("winLeft") || v.B("winRight") || v.B("winFront") || v.B("winBack");
            // Round windows use windowW as their height, so their top is the sill plus the width.
            double winTop = v.N("sillH") + (style == "round" ? v.N("windowW") : v.N("windowH"));
            // The height check applies only when at least one facade has windows enabled.
            if (wantsWindows && winTop > floorAll)
                return "Windows do not fit on the floor. Lower the sill or window height, or raise the floor height.";
            if (v.S("storefront") != "none" && v.N("storefrontSill") + v.N("storefrontH") > floorAll)
                return "The storefront glass does not fit on the floor. Lower it or raise the floor height.";
            if (v.B("door") && v.N("doorH") > floorAll)
                return "The door is too tall for the ground floor. Lower it or raise the floor height.";
            // The back door uses the same doorH and the same message as the front door.
            if (v.B("backDoor") && v.N("doorH") > floorAll)
                return "The door is too tall for the ground floor. Lower it or raise the floor height.";
            if (v.I("garageBays") > 0 && v.N("garageH") > floorAll)
                return "The dock doors are too tall for the ground floor. Lower them or raise the floor height.";
            var rt = v.S("roof");
            // Each wing's span divided by K and by the tooth count must be at least 1.2: a span of
            // 60 with K 2 gives 1.5 per tooth at 20 teeth but 1.0 at 30 teeth, which fails.
            if (rt == "sawtooth")
                foreach (var (Cx, Cz, wing, depth) in StoreWings(b))
                    if (wing / K / v.I("sawTeeth") < 1.2)
                        return "The sawtooth bays are too narrow. Use fewer sawtooth bays, or a wider building.";
            // The monitor plus a 1.2 margin must fit inside every wing's span divided by K.
            if (rt == "monitor")
                foreach (var (Cx, Cz, wing, depth) in StoreWings(b))
                    if (v.N("monitorW") + 1.2 > wing / K)
                        return "The monitor is too wide for the roof. Use a narrower monitor or a wider building.";
            // Compares stackD scaled by K against four times the minimum feature set from
            // minFeature.
            if (v.S("stack") != "none" && v.N("stackD") * K < 4 * b.Min)
                return "The smokestack is too narrow to print at this scale. Make it wider.";
            // Tab checks apply only to a detachable roof with pegs that is not a DeckRoof.
            if (v.B("detachRoof") && v.B("pegs") && !DeckRoof(b))
            {
                double pegTip = v.N("pegSize"), pegGap = v.N("pegFit");
                // The tab is pegSize thick; it must still fit the wall behind it with gap.
                if (pegTip + 2 * pegGap >= v.N("wallT"))
                    return "The tab thickness plus its clearance must be less than the wall thickness. Use thinner tabs or thicker walls.";
                // Flat roofs add the slab thickness to the overlap. pegH plus pegFit must stay
                // within 85% of it: an overlap of 4 with a fit of 0.2 allows tabs up to 3.2 tall.
                double slideOverlap = SlideOverlap + (rt == "flat" ? v.N("slab") : 0);
                if (v.N("pegH") + pegGap > 0.85 * slideOverlap)
                    return "The tabs are too tall for the roof edge. Use shorter tabs.";
            }
            // The inner span left by two walls must exceed two posts plus 0.5 of clearance.
            if (DeckRoof(b) && v.B("hollow") && footprint - 2 * v.N("wallT") < 2 * v.N("pylonW") + 0.5)
                return "The roof support posts are too big for this footprint. Use smaller posts.";
            var fp = StoreFootprint(b);
            var lay = StoreLayoutOf(b, fp);
            // A layout problem is returned as is and stops validation before the part count.
            if (lay.Problem != null) return lay.Problem;
            // All-glass dock doors count 4 plus one per pane row and one per pane (3 rows and 4
            // panes give 11); every other style counts 12.
            int dockParts = v.S("garageStyle") == "allGlass" ? 4 + v.I("garagePaneRows") + v.I("garagePanes") : 12;
            // Sums HoleParts over every window and door, then adds the dock parts once per garage
            // bay; the total is compared against MaxWindowParts.
            int parts = lay.Windows.Concat(lay.Doors).Sum(h => HoleParts(b, h).Count) + lay.Garage.Count * dockParts;
            if (parts > MaxWindowParts)
                return $"Too many window parts for one build ({parts}, limit {MaxWindowParts}). Use wider window spacing, fewer floors, fewer grid panes, or wider ribbon spacing.";
            return null;
        }

        /// <summary>
        /// Integer, Check and Choice fields reuse one numeric value slot; Check stores true as 1
        /// and false as 0 within 0..1, and Num defaults its maximum to 5000.
        /// </summary>
        private static GenField Num(string key, string label, double v, double min, double max = 5000) => new(key, label, GenKind.Number, v, min, max);
        private static GenField Int(string key, string label, double v, double min, double max) => new(key, label, GenKind.Integer, v, min, max);
        private static GenField Check(string key, string label, bool v = false) => new(key, label, GenKind.Check, v ? 1 : 0, 0, 1);
        /// <summary>
        /// A Choice value is the selected option's index, bounded by 0 and the last option index.
        /// </summary>
        private static GenField Choice(string key, string label, int sel, params (string, string)[] options) => new(key, label, GenKind.Choice, sel, 0, options.Length - 1, options);

        /// <summary>
        /// Unpacks a 0xRRGGBB integer into 0..1 channels: 0xFF8000 gives (1, about 0.502, 0).
        /// </summary>
        private static Vector3 Hex(int rgb) => new(((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f, (rgb & 0xFF) / 255f);

        /// <summary>
        /// Returns the first entry with a matching Id, or the default value when none matches.
        /// </summary>
        public static GenDef Get(string id) => All.FirstOrDefault(g => g.Id == id);

        /// <summary>
        /// Clamped smoothstep with zero slope at both ends: values at or below 0 give 0, at or
        /// above 1 give 1, 0.5 gives 0.5, and 0.25 gives 0.15625.
        /// </summary>
        private static double Smooth(double t)
        {
            double c = Math.Clamp(t, 0, 1);
            return c * c * (3 - 2 * c);
        }

        /// <summary>
        /// A deterministic value in [0, 1) taken as the fractional part of a scaled sine, so equal
        /// inputs always give equal values.
        /// </summary>
        private static double Hash(double i, double j, double k)
        {
            double h = Math.Sin(i * 12.9898 + j * 78.233 + k * 37.719) * 43758.5453;
            return h - Math.Floor(h);
        }

        // The boundary of an arbitrary footprint: for each direction, bisect for the farthest point
        // the shape still reaches. Valid for any star-shaped region.
        private static (double X, double Y)[] Outline(Func<double, double, bool> inside, int n, double reach)
        {
            var pts = new (double, double)[n];
            for (int i = 0; i < n; i++)
            {
                // n evenly spaced directions, starting along +X and turning counterclockwise.
                double a = i / (double)n * 2 * Math.PI;
                double cx = Math.Cos(a), cy = Math.Sin(a);
                // Bisection assumes the origin is inside and reach is outside; 60 halvings narrow
                // the interval to reach / 2^60. A direction that never tests inside keeps lo at 0
                // and yields the origin.
                double lo = 0, hi = reach;
                for (int k = 0; k < 60; k++)
                {
                    double mid = (lo + hi) / 2;
                    if (inside(mid * cx, mid * cy)) lo = mid; else hi = mid;
                }
                pts[i] = (lo * cx, lo * cy);
            }
            return pts;
        }

        // Whether (x, y) lies inside the named footprint of half sizes a and b, centred on the
        // origin; rc is the rounded square's corner radius. Every footprint is star-shaped, so
        // Outline can trace it.
        private static bool InFootprint(string shape, double x, double y, double a, double b, double rc)
        {
            double u = Math.Abs(x), w = Math.Abs(y), ex = u - (a - rc), ey = w - (b - rc);
            return shape switch
            {
                "round" or "oval" => (u / a) * (u / a) + (w / b) * (w / b) <= 1,
                "roundedSquare" => u <= a && w <= b && (ex <= 0 || ey <= 0 || ex * ex + ey * ey <= rc * rc),
                "square" => u <= a && w <= b,
                // A regular octagon when a equals b: its diagonal sides cut the corners at 45°.
                "octagon" => u <= a && w <= b && u / a + w / b <= Math.Sqrt(2),
                // Five points, the first straight up, with the inner corners at half the radius.
                "star" => PointInPolygon([.. Enumerable.Range(0, 10).Select(i => (
                    (i % 2 == 0 ? 1 : 0.5) * Math.Cos(Math.PI / 2 + i * Math.PI / 5),
                    (i % 2 == 0 ? 1 : 0.5) * Math.Sin(Math.PI / 2 + i * Math.PI / 5)))], x / a, y / b),
                _ => throw new InvalidOperationException($"Unknown footprint shape: {shape}"),
            };
        }

        // The landscape's footprint, random bumps and triangle list, shared by the steps of
        // Landscape.
        private sealed class LandscapeShape
        {
            public string shape = "";
            public double a, b, rc;
            public int Segs, n;
            public Random rnd = new();
            public (double Phase, double Amp, double Cx, double Cy)[] bumps = [];
            public List<int> tris = [];
            public bool Inside(double x, double y) => InFootprint(shape, x, y, a, b, rc);
            // A bump centred in the unit square with a random phase and amplitude.
            public (double Phase, double Amp, double Cx, double Cy) Bump(int _) =>
                (rnd.NextDouble() * 2 * Math.PI, rnd.NextDouble(), (rnd.NextDouble() - 0.5) * 2, (rnd.NextDouble() - 0.5) * 2);
            // The height field at a point in half-size units: the bumps' ripples summed.
            public double Field(double x, double y) =>
                bumps.Sum(k => k.Amp * Math.Cos(Math.Sqrt((x - k.Cx) * (x - k.Cx) + (y - k.Cy) * (y - k.Cy)) * 3 + k.Phase));
            // The vertex of ring k at outline point i; ring 0 is the centre.
            public int At(int k, int i) => k == 0 ? 0 : 1 + (k - 1) * Segs + i % Segs;
            public void AddTri(int i0, int i1, int i2) { tris.Add(i0); tris.Add(i1); tris.Add(i2); }
        }

        // Collapse near-duplicate vertices and recompute normals from the welded mesh. The geometry
        // generators emit every corner and side twice, and the two copies can sit a hair apart
        // after rounding; without welding they stay two vertices, the render draws a seam along
        // every edge, and the export prints a crack. Normals are averaged within the crease angle
        // and kept separate across anything sharper, so hard corners stay hard.
        internal static EditMesh Finish(IList<Vector3> pos, IList<int> idx, float creaseDeg,
            IList<Vector3>? colors = null, bool exactWeld = false)
        {
            // A crease of 50° gives a cosine of about 0.643; adjacent triangles whose normals
            // differ by less than that share an output vertex.
            float cosCrease = MathF.Cos(creaseDeg * MathF.PI / 180);
            // Positions are quantized to micron steps so that coincident vertices share a bucket.
            var byKey = new Dictionary<(float, float, float), int>();
            var newPos = new List<Vector3>();
            var remap = new int[pos.Count];
            for (int i = 0; i < remap.Length; i++)
            {
                var p = pos[i];
                // Without exactWeld, keys round to 0.001 units: 1.0004 and 0.9996 both become 1000
                // and merge, but 1.0004 and 1.0006 become 1000 and 1001 and stay apart. The first
                // vertex seen at a key supplies the kept position.
                var key = exactWeld
                    ? (p.X, p.Y, p.Z)
                    : (MathF.Round(p.X * 1000), MathF.Round(p.Y * 1000), MathF.Round(p.Z * 1000));
                if (!byKey.TryGetValue(key, out int v))
                {
                    v = newPos.Count;
                    newPos.Add(p);
                    byKey[key] = v;
                }
                remap[i] = v;
            }
            var corner = new List<(int A, int B, int C, Vector3 N)>(idx.Count / 3);
            var cornerSrc = new List<int>(idx.Count / 3);
            // Counts are shifted up one slot so that the prefix sums below become start offsets.
            var count = new int[newPos.Count + 1];
            for (int i = 0; i + 2 < idx.Count; i += 3)
            {
                int a = remap[idx[i]], b = remap[idx[i + 1]], c = remap[idx[i + 2]];
                // Triangles collapsed by the weld are dropped; cornerSrc keeps each survivor's
                // original index position so its per-corner colors can still be read.
                if (a == b || b == c || a == c) continue;
                var n = Vector3.Cross(newPos[b] - newPos[a], newPos[c] - newPos[a]);
                float len = n.Length();
                // A zero-area triangle falls back to +Z as its normal.
                corner.Add((a, b, c, len < 1e-9f ? Vector3.UnitZ : n / len));
                cornerSrc.Add(i);
                count[a + 1]++; count[b + 1]++; count[c + 1]++;
            }
            var offs = new int[newPos.Count + 1];
            // After this prefix sum, offs[v] up to offs[v + 1] is the slice of adjIdx holding the
            // triangles that touch welded vertex v.
            for (int i = 0; i < newPos.Count; i++) offs[i + 1] = offs[i] + count[i + 1];
            var adj = new int[newPos.Count];
            var adjIdx = new int[offs[offs.Length - 1]];
            // adj[v] serves as the fill cursor within v's slice.
            for (int t = 0; t < corner.Count; t++)
                foreach (int v in new[] { corner[t].A, corner[t].B, corner[t].C })
                    adjIdx[offs[v] + adj[v]++] = t;

            var outPos = new List<Vector3>(newPos.Count);
            var outCol = colors == null ? null : new List<Vector3>(newPos.Count);
            var outIdx = new int[corner.Count * 3];
            var group = new List<Vector3>();
            var gCol = new List<Vector3>();
            var gOut = new List<int>();
            // For each welded vertex, each touching triangle joins the first group whose summed
            // normal lies within the crease and whose color matches. Otherwise it opens a new
            // output vertex. Grouping is greedy, so triangle order can change which triangles end
            // up together.
            for (int v = 0; v < newPos.Count; v++)
            {
                group.Clear(); gCol.Clear(); gOut.Clear();
                for (int m = offs[v]; m < offs[v + 1]; m++)
                {
                    int t = adjIdx[m];
                    var N = corner[t].N;
                    // Finds which corner of the triangle is v; the same position selects both the
                    // output index slot and the original color.
                    int which = corner[t].A == v ? 0 : corner[t].B == v ? 1 : 2;
                    var c = colors == null ? Vector3.Zero : colors[idx[cornerSrc[t] + which]];
                    int g = -1;
                    for (int h = 0; h < group.Count; h++)
                        if (Vector3.Dot(Vector3.Normalize(group[h]), N) >= cosCrease &&
                            (colors == null || Vector3.DistanceSquared(gCol[h], c) < 1e-6f))
                        {
                            g = h;
                            break;
                        }
                    if (g < 0)
                    {
                        g = group.Count;
                        group.Add(Vector3.Zero);
                        gCol.Add(c);
                        gOut.Add(outPos.Count);
                        outPos.Add(newPos[v]);
                        if (outCol != null) outCol.Add(c);
                    }
                    group[g] += N;
                    outIdx[t * 3 + which] = gOut[g];
                }
            }

            // Each term is six times the signed volume of the tetrahedron formed by the origin and
            // a triangle; over a closed shell the sum does not depend on where the origin lies.
            double signed = 0;
            for (int i = 0; i < outIdx.Length; i += 3)
                signed += Vector3.Dot(outPos[outIdx[i]], Vector3.Cross(outPos[outIdx[i + 1]], outPos[outIdx[i + 2]]));

            // An outward-wound shell has positive signed volume; if the weld came out negative
            // the whole thing is inside-out, so flip every triangle.
            if (signed < 0)
                for (int i = 0; i < outIdx.Length; i += 3)
                    (outIdx[i + 1], outIdx[i + 2]) = (outIdx[i + 2], outIdx[i + 1]);
            // The color array is null when no colors were supplied.
            return new EditMesh(outPos.ToArray(), outIdx, outCol?.ToArray());
        }

        private static Manifold ToManifold(Tm t)
        {
            // Positions are keyed at 0.0001-unit steps, a finer grid than the one Finish uses.
            var keys = new Dictionary<(long, long, long), uint>();
            // With colors, each vertex stores six properties, xyz then rgb; the color kept at a
            // merged position is that of its first vertex.
            var src = new MeshGL { NumProp = t.Col == null ? 3u : 6u };
            var map = new uint[t.P.Count];
            for (int i = 0; i < map.Length; i++)
            {
                var p = t.P[i];
                var key = ((long)Math.Round(p.X * 10_000), (long)Math.Round(p.Y * 10_000), (long)Math.Round(p.Z * 10_000));
                if (!keys.TryGetValue(key, out var v))
                {
                    v = (uint)keys.Count;
                    keys[key] = v;
                    src.VertProperties.Add(p.X); src.VertProperties.Add(p.Y); src.VertProperties.Add(p.Z);
                    if (t.Col != null) { var c = t.Col[i]; src.VertProperties.Add(c.X); src.VertProperties.Add(c.Y); src.VertProperties.Add(c.Z); }
                }
                map[i] = v;
            }
            for (int i = 0; i + 2 < t.I.Count; i += 3)
            {
                uint a = map[t.I[i]], b = map[t.I[i + 1]], c = map[t.I[i + 2]];
                if (a == b || b == c || a == c) continue;
                src.TriVerts.Add(a); src.TriVerts.Add(b); src.TriVerts.Add(c);
            }
            var m = Manifold.FromMeshGL(src);
            // If the strict import reports an error, the robust import is tried; null is returned
            // when it still fails or yields no triangles.
            if (m.Status() != Error.NoError) m = Manifold.FromMeshGLRobust(src);
            return m.Status() == Error.NoError && m.NumTri() > 0 ? m : null;
        }

        private static Tm UnionParts(IEnumerable<Tm> parts, bool trimBelowZero = false, double tolerance = 2e-2)
        {
            var src = parts.ToList();
            var imported = new Manifold[src.Count];
            // Each index writes only its own slot, so the parallel import needs no locking.
            Parallel.For(0, src.Count, i => imported[i] = ToManifold(src[i]));
            var valid = imported.Where(m => m != null).ToList();
            if (valid.Count == 0) return null;
            // Union in parallel chunks, then union the chunk results.
            int chunks = Math.Min(Environment.ProcessorCount, Math.Max(1, valid.Count / 6));
            var partial = new Manifold[chunks];
            Parallel.For(0, chunks, c =>
            {
                // Integer division splits the indices so every part falls into exactly one chunk;
                // 50 parts in 8 chunks gives sizes of 6 or 7.
                int a = c * valid.Count / chunks, b = (c + 1) * valid.Count / chunks;
                partial[c] = Manifold.BatchBoolean(valid.GetRange(a, b - a), OpType.Add);
            });
            var u = chunks == 1 ? partial[0] : Manifold.BatchBoolean(partial, OpType.Add);
            if (u.Status() != Error.NoError) return null;
            u = u.SetTolerance(tolerance);
            // Keeps the half-space on the side the +Z normal points to, which discards everything
            // below z = 0.
            if (trimBelowZero) u = u.TrimByPlane(new(0, 0, 1), 0);
            if (u.Status() != Error.NoError || u.NumTri() == 0) return null;
            var g = u.GetMeshGL();
            var outT = new Tm();
            int stride = (int)g.NumProp;
            // Color survives only when the parts carried it, so a plain family still unions at stride 3.
            bool colored = stride >= 6 && src.Any(s => s.Col != null);
            if (colored) outT.Col = new List<Vector3>();
            for (int v = 0; v + stride <= g.VertProperties.Count; v += stride)
            {
                outT.Add(new Vector3(g.VertProperties[v], g.VertProperties[v + 1], g.VertProperties[v + 2]));
                if (colored) outT.Col.Add(new Vector3(
                    g.VertProperties[v + 3], g.VertProperties[v + 4], g.VertProperties[v + 5]));
            }
            foreach (var i in g.TriVerts) outT.I.Add((int)i);
            return outT;
        }

        private static Tm BoxMesh(Vector3 lo, Vector3 hi)
        {
            var t = new Tm();
            // Corner i takes hi on X, Y and Z when bits 0, 1 and 2 are set: i = 5 gives (hi.X,
            // lo.Y, hi.Z).
            for (int i = 0; i < 8; i++)
                t.Add(new Vector3((i & 1) == 0 ? lo.X : hi.X, (i & 2) == 0 ? lo.Y : hi.Y, (i & 4) == 0 ? lo.Z : hi.Z));
            // Faces in order −Z, +Z, −Y, +Y, −X, +X; each quad is split into two triangles fanned
            // from its first corner.
            int[][] faces = { new[] { 0, 2, 3, 1 }, new[] { 4, 5, 7, 6 }, new[] { 0, 1, 5, 4 }, new[] { 2, 6, 7, 3 }, new[] { 0, 4, 6, 2 }, new[] { 1, 3, 7, 5 } };
            foreach (var f in faces) { t.Tri(f[0], f[1], f[2]); t.Tri(f[0], f[2], f[3]); }
            return t.Fix();
        }


        private static Tm Cylinder(float len, float r0, float r1, int seg)
        {
            var t = new Tm();
            // Even indices lie on the bottom ring at radius r0 and z = 0, odd indices on the top
            // ring at radius r1 and z = len, so unequal radii make a frustum.
            for (int k = 0; k < seg; k++)
            {
                float a = 2 * MathF.PI * k / seg, cx = MathF.Cos(a), cy = MathF.Sin(a);
                t.Add(new Vector3(r0 * cx, r0 * cy, 0));
                t.Add(new Vector3(r1 * cx, r1 * cy, len));
            }
            int c0 = t.Add(Vector3.Zero), c1 = t.Add(new Vector3(0, 0, len));
            for (int k = 0; k < seg; k++)
            {
                // Wraps the last segment back to the first.
                int k2 = (k + 1) % seg;
                int a = k * 2, b = k * 2 + 1, c = k2 * 2, d = k2 * 2 + 1;
                // Two triangles form each side quad; the others fan the bottom and top caps from
                // the centers c0 and c1.
                t.Tri(a, c, d); t.Tri(a, d, b); t.Tri(c0, c, a); t.Tri(c1, b, d);
            }
            return t.Fix();
        }

        private static Tm Sphere(float r, int seg)
        {
            // seg 16 gives 8 bands: 7 latitude rings of 16 vertices, plus the two poles.
            int rings = Math.Max(3, seg / 2);
            // Maps (segment, ring) to a vertex index, wrapping the segment: with seg 16, Idx(16,
            // 1) equals Idx(0, 1), which is 0.
            int Idx(int s, int rr) => (rr - 1) * seg + (s % seg);
            var t = new Tm();
            for (int ring = 1; ring < rings; ring++)
            {
                float phi = MathF.PI * ring / rings;
                // The rings run from bottom to top, because z is −cos φ.
                float rr = MathF.Sin(phi), zz = -MathF.Cos(phi);
                for (int s = 0; s < seg; s++)
                {
                    float a = 2 * MathF.PI * s / seg;
                    t.Add(new Vector3(r * rr * MathF.Cos(a), r * rr * MathF.Sin(a), r * zz));
                }
            }
            int bot = t.Add(new Vector3(0, 0, -r)), top = t.Add(new Vector3(0, 0, r));
            for (int ring = 1; ring < rings - 1; ring++)
                for (int s = 0; s < seg; s++)
                {
                    int a = Idx(s, ring), b = Idx(s + 1, ring), c = Idx(s, ring + 1), d = Idx(s + 1, ring + 1);
                    t.Tri(a, b, d); t.Tri(a, d, c);
                }
            for (int s = 0; s < seg; s++)
            {
                t.Tri(bot, Idx(s + 1, 1), Idx(s, 1));
                t.Tri(top, Idx(s, rings - 1), Idx(s + 1, rings - 1));
            }
            return t.Fix();
        }
        /// <summary>
        /// Ground topography with two edge treatments: "Sheer" hangs the landscape straight
        /// to z=0 as a slab to stand on; "Tapered" lowers it over the last 40% of the radius
        /// to a thin rim.
        /// </summary>
        private static EditMesh Landscape(GenValues v)
        {
            var b = new LandscapeShape();
            // Detail is clamped to 1..4; level 2 gives 256 outline segments and 64 sample rings.
            int level = Math.Clamp(v.I("detail"), 1, 4); b.Segs = 128 * level;
            int sampleRings = 32 * level;
            b.shape = v.S("shape");
            double width = v.N("width"), length = v.N("length"), height = v.N("height");
            bool tapered = v.S("edges") == "tapered", flatten = v.B("flatten");
            bool round = b.shape == "round";
            // A round shape uses the smaller half-size for both semi-axes.
            b.a = round ? Math.Min(width, length) / 2 : width / 2;
            b.b = round ? b.a : length / 2;
            b.rc = 0.25 * Math.Min(b.a, b.b);

            // The bisection starts at twice the larger semi-axis, so its upper end begins outside
            // the shape.
            var outline = Outline(b.Inside, b.Segs, Math.Max(b.a, b.b) * 2);

            int seed = v.I("seed");
            // Seed 0 gives a differently seeded Random each run; any other seed repeats the same
            // ten bumps and therefore the same terrain.
            b.rnd = seed == 0 ? new Random() : new Random(seed);
            b.bumps = Enumerable.Range(0, 10).Select(b.Bump).ToArray();

            // Vertices: ring k lies at fraction k/sampleRings of each outline point — the rim
            // is ring sampleRings.
            b.n = 1 + sampleRings * b.Segs;
            double[] px = new double[b.n], py = new double[b.n];
            int[] ring = new int[b.n];
            for (int k = 1; k <= sampleRings; k++)
                for (int i = 0; i < b.Segs; i++)
                {
                    // For k = 2, i = 3 and 128 segments, the index is 1 + 128 + 3 = 132.
                    int idx = 1 + (k - 1) * b.Segs + i;
                    px[idx] = outline[i].X * k / sampleRings;
                    py[idx] = outline[i].Y * k / sampleRings;
                    ring[idx] = k;
                }

            // Auto range: scale so the field spans its own floor (0) to its own highest point,
            // so the landscape always uses the full height.
            double[] ph = new double[b.n];
            for (int i = 0; i < b.n; i++) ph[i] = b.Field(px[i] / b.a, py[i] / b.b);
            double lo = ph.Min();
            double hiP = ph.Max() - lo;
            // A perfectly flat field would otherwise divide by zero; with the fallback every d is
            // 0.
            if (hiP == 0) hiP = 1;
            double frame = Math.Min(1, height); // tapered edge must stay within the floor height
            var pts = new List<Vector3>(b.n * 2);
            // Flatten caps the field near 70% of its range, giving plateaus.
            static double CapPeaks(double dc)
            {
                // Below 0.7 − BarnFrameW the result is dc / 0.7 (0.35 becomes 0.5), and from 0.7
                // upward it is exactly 1; the Min below clamps any blend overshoot.
                double edge = Smooth((dc - (0.7 - BarnFrameW)) / BarnFrameW);
                return (dc - edge * (dc - 0.7)) / 0.7;
            }
            var z = new double[b.n];
            for (int i = 0; i < b.n; i++)
            {
                double d = (ph[i] - lo) / hiP;   // 0 is the lowest field point, 1 the highest
                double dc = flatten ? Math.Min(1.0, CapPeaks(d)) : d;
                // d is normalized so its floor (0) and high point (1) both exist always.
                double k = (double)ring[i] / sampleRings;
                // Tapered: the outer 40% of rings descend smoothly, and at the rim k = 1 gives z =
                // frame. Sheer: z runs from height·DoorFrameW at dc 0 to height·(DoorFrameW + 0.9)
                // at dc 1.
                z[i] = tapered ? frame + (height - frame) * dc * Smooth((1 - k) / 0.4) : height * (DoorFrameW + 0.9 * dc);
            }
            for (int i = 0; i < b.n; i++) pts.Add(new Vector3((float)px[i], (float)py[i], (float)z[i]));
            // A second copy at z = 0 occupies indices n to 2n − 1; only its centre and rim points
            // are used, by the base and the outer wall.
            for (int i = 0; i < b.n; i++) pts.Add(new Vector3((float)px[i], (float)py[i], 0f));

            b.tris = new List<int>();
            // Center ring fans.
            for (int i = 0; i < b.Segs; i++) b.AddTri(0, b.At(1, i), b.At(1, i + 1));
            for (int k = 1; k < sampleRings; k++)
                for (int i = 0; i < b.Segs; i++)
                {
                    int p00 = b.At(k, i), p01 = b.At(k, i + 1), p11 = b.At(k + 1, i + 1), p10 = b.At(k + 1, i);
                    b.AddTri(p00, p10, p11); b.AddTri(p00, p11, p01);
                }
            // Outer wall down to the ground.
            for (int i = 0; i < b.Segs; i++)
            {
                int p0 = b.At(sampleRings, i), p1 = b.At(sampleRings, i + 1);
                // Each rim segment joins its top pair to its copies at z = 0 with two triangles.
                b.tris.AddRange(new[] { p1, p0, b.n + p0, p1, b.n + p0, b.n + p1 });
                // The base fans the rim copies to the centre copy, wound to face down.
                b.AddTri(b.n, b.n + p1, b.n + p0);
            }
            
            // At a 50° crease, the steep drop into the wall keeps separate vertices while gentle
            // slopes share them.
            return Finish(pts, b.tris, 50);
        }

        /// <summary>
        /// Profile in R–Z for a pedestal of height H, base radius t, about the z axis.
        /// </summary>
        private static (double R, double Z)[] PedestalProfile(string style, double H, double t)
        {
            switch (style)
            {
                case "plain":
                    return new[] { (0.0, 0.0), (0.0, H) };
                case "chamfer":
                    // With H 10 and t 2, the chamfer profile is (0, 0), (0, 8), (2, 10).
                    return new[] { (0.0, 0.0), (0.0, H - t), (t, H) };
                case "bevel":
                    return new[] { (t, 0.0), (0.0, t), (0.0, H) };
                case "stepped":
                    // The step height is a BarnFrameW fraction of H.
                    double step = H * BarnFrameW;
                    return new[] { (0.0, 0.0), (0.0, step), (t, step), (t, H) };
                case "capped":
                    double rim = H * 0.85;
                    return new[] { (t, 0.0), (t, rim), (0.0, rim), (0.0, H) };
                case "tapered":
                    return new[] { (0.0, 0.0), (t, H) };
                case "curved":
                    return SampleEvenly(16, u => (t * u * u, u * H));
                case "hourglass":
                    // R equals t at u = 0 and u = 1 and narrows to 0.5·t at u = 0.5.
                    return SampleEvenly(16, u => (t * (0.5 + (u - 0.5) * (u - 0.5) * 2), u * H));
                case "vase":
                    // The inverse of hourglass: 0.5·t at both ends and t at u = 0.5.
                    return SampleEvenly(16, u => (t * (0.5 + u * (1 - u) * 2), u * H));
                case "cove":
                    double cove = H * 0.15, bead = H * BarnFrameW;
                    var p = new List<( double R, double Z)> { (t, 0), (t, cove) };
                    // Skip(1) drops the first generated point; at u = 0 the lambda gives (t,
                    // cove), which is already in the list.
                    p.AddRange(SampleEvenly(8, u => (t * (1 - Math.Sin(u * Math.PI / 2)), cove + (H - bead - cove) * Math.Sin(u * Math.PI / 2)))
                        .Skip(1));
                    p.Add((t * 0.6, H - cove));
                    p.Add((t, H - cove));
                    p.Add((0.0, H));
                    return p.ToArray();
                case "doubleBulge":
                    // R runs from 0.6·t at the ends to t at u = 0.5.
                    return SampleEvenly(32, u => (t * (0.6 + 0.4 * Math.Sin(u * Math.PI)), u * H));
                default:
                    // Any style name not matched above throws, so a new style needs a case here.
                    throw new InvalidOperationException($"Unknown pedestal style: {style}");
            }
        }
    }
}
