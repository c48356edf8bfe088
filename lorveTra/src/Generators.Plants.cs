/*
 * Builds closed, painted triangle meshes for a tree and a shrub, and declares the settings list
 * for a railway building generator. Tree recursively grows a trunk and branches into one shared
 * list of parts, adds roots, then either unions the parts or clips the roots at the ground and
 * appends everything together. Shrub scatters foliage blobs inside a half ellipsoid and unions
 * them, or passes the other shapes to ShrubBody, which builds one spiky rounded box or dome. Every
 * path ends in Finish, and an empty mesh gives null. A seed of zero is replaced with a random one.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using ManifoldSharp;

namespace lorveTra;

/// <summary>
/// The built in mesh generators.
/// </summary>
public static partial class Generators
{
    // ---------------------------------------------------------------- tree

    static EditMesh Tree(GenValues v)
    {
        // Builds the placement for a part modelled along local +Z. The Y rotation tilts +Z by the
        // polar angle of ax, the Z rotation turns it to ax's heading, and the translation moves it
        // to ay. With row vectors the leftmost matrix applies first, so (0,0,1) maps to (sin
        // az·cos yz, sin az·sin yz, cos az), which is ax itself when ax is unit length.
        Matrix4x4 Place(Vector3 ax, Vector3 ay)
        {
            // The clamp keeps Acos defined when rounding pushes Z slightly past ±1.
            float az = MathF.Acos(Math.Clamp(ax.Z, -1f, 1f));
            float yz = MathF.Atan2(ax.Y, ax.X);
            return Matrix4x4.CreateRotationY(az) * Matrix4x4.CreateRotationZ(yz)
                 * Matrix4x4.CreateTranslation(ay);
        }

        // All settings are read once up front; spread is in degrees and is converted to radians
        // where it is used.
        double H = v.N("height"), trunkD = v.N("trunk"), spread = v.N("spread");
        double lenRatio = v.N("lenRatio"), thin = v.N("thin"), leafSize = v.N("leaf");
        double barkDepth = v.N("bark"), rough = v.N("rough"), flare = v.N("flare");
        double rootLen = v.N("rootLen"), rootThick = v.N("rootThick");
        int levels = v.I("levels"), branches = v.I("branches");
        int ridges = v.I("ridges"), nRoots = v.I("roots");
        bool foliage = v.B("foliage"), cont = v.B("continue");
        double TwoPi = 2 * Math.PI;
        // vary scales every random jitter below, so 0 gives the most regular tree.
        double vary = Math.Clamp(v.N("vary"), 0.0, 1.0);
        uint seed = (uint)v.I("seed");
        if (seed == 0) seed = (uint)Random.Shared.Next(1, int.MaxValue);
        var Rnd = SeededRandom(seed);

        // Every generated piece is appended here in order; lastP later marks where the root parts
        // begin.
        var parts = new List<Tm>();
        var wood = Hex(0x603C22);
        var leafGreen = Hex(0x286428);
        // sin 16° ≈ 0.276, so no branch may point lower than 16° above horizontal.
        double minZ = Math.Sin(16 * Math.PI / 180); // keep branches above this slope

        /// <summary>One straight segment along bs; returns the tip.</summary>
        Vector3 Seg(Vector3 bi, Vector3 bs, double len, double r0, double r1)
        {
            // The cylinder runs from radius r0 to r1 over len with 12 sides, and Place starts it
            // at bi pointing along bs; bs must be unit length so the tip lands len away.
            parts.Add(Cylinder((float)len, (float)r0, (float)r1, 12).Xf(Place(bs, bi)).Paint(wood));
            var joint = bi + bs * (float)len;
            // A sphere slightly larger than the tip radius covers the joint, so a following
            // segment at any angle overlaps instead of leaving a gap; tips of 0.01 or thinner get
            // no sphere.
            if (r1 > 0.01)
                parts.Add(Sphere((float)(r1 * 1.1), 12)
                          .Xf(Matrix4x4.CreateTranslation(joint)).Paint(wood));
            return joint;
        }

        /// <summary>
        /// One tapered, bark ridged trunk segment as a closed mesh with a point
        /// cap at each end. Thick segments get more facets around; the base
        /// flare is only used on the lowest trunk. Returns the tip.
        /// </summary>
        Vector3 Trunk(Vector3 bi, Vector3 bs, double len, double r0, double r1,
                       bool flareOn)
        {
            var m = new Tm();
            double ph = Rnd() * TwoPi;
            // Compares this base radius with the trunk base radius, capped at 1. For example, half
            // the trunk radius gives 0.5, which selects 32 facets and also halves the bark depth
            // on that limb.
            double bigness = Math.Min(1.0, r0 / (trunkD / 2));
            int segs = bigness > 0.6 ? 48 : bigness > 0.3 ? 32 : 24;
            // Vertices are stored ring by ring, and the modulo wraps column segs back to 0 so each
            // ring closes at the seam.
            int R(int j, int h) => h * segs + j % segs; // ring vertices
            // About 1.2 rings per unit of length, kept between 8 and 40 intervals: a length of 20
            // gives 24, and a length of 3 gives 8.
            int axial = Math.Clamp((int)(len * 1.2), 8, 40);
            for (int k = 0; k <= axial; k++)
            {
                double w = (double)k / axial;
                double s = len * w;
                double rr = r0 + (r1 - r0) * w;
                // the flare fades out over about twice the base radius
                double fl = 1 + (flareOn ? flare : 0) * Math.Exp(-s / Math.Max(r0 * 2, 1e-6));
                for (int c = 0; c < segs; c++)
                {
                    double th = TwoPi * c / segs;
                    // |sin| keeps ridge in 0..1, and th·ridges/2 produces `ridges` crests around
                    // the ring; the inner sine of height and angle makes the crests twist as they
                    // climb.
                    double ridge = Math.Abs(Math.Sin(th * ridges / 2 + ph
                                         + 2 * Math.Sin(s * 0.15 + th * 2)));
                    // The ridge term swings by ±0.3·barkDepth·bigness; rough weights the
                    // per-vertex Hash term, which is keyed by column and ring.
                    double off = barkDepth * bigness
                                 * (0.6 * (ridge - 0.5) + rough * (Hash(c, k, 3) - 0.5));
                    // The 0.05 floor stops deep bark from pushing a vertex through the axis.
                    double rad = Math.Max(0.05, rr * fl + off);
                    m.Add(new Vector3((float)(rad * Math.Cos(th)),
                                      (float)(rad * Math.Sin(th)), (float)s));
                }
            }
            // The two cap centres come after all (axial+1)·segs ring vertices, so the indices from
            // R stay valid.
            int baseI = m.Add(Vector3.Zero);
            int apexI = m.Add(new Vector3(0, 0, (float)len));
            for (int k = 0; k < axial; k++)
                for (int c = 0; c < segs; c++)
                {
                    int a0 = R(c, k), a1 = R(c + 1, k), b0 = R(c, k + 1),
                        b1 = R(c + 1, k + 1);
                    // Each quad between ring k and ring k+1 splits into two triangles with the
                    // same winding.
                    m.Tri(a0, a1, b1); m.Tri(a0, b1, b0);
                }
            for (int c = 0; c < segs; c++)
            {
                // The base fan winds opposite to the apex fan, so the two caps face opposite ways
                // and close the tube.
                m.Tri(baseI, R(c + 1, 0), R(c, 0));
                m.Tri(apexI, R(c, axial), R(c + 1, axial));
            }
            // The mesh is built at the origin along +Z, fixed, and only then moved into place.
            parts.Add(m.Fix().Xf(Place(bs, bi)).Paint(wood));
            var tipSmall = bi + bs * (float)len;
            // This is the same joint sphere that Seg adds, so a Seg child starting at this tip is
            // covered.
            if (r1 > 0.01)
                parts.Add(Sphere((float)(r1 * 1.1), 12)
                          .Xf(Matrix4x4.CreateTranslation(tipSmall)).Paint(wood));
            return tipSmall;
        }

        void LeafCluster(Vector3 ic, double R)
        {
            // Warp grows with rough, and the random phase keeps neighbouring clusters from
            // matching.
            double warp = 0.5 + rough;
            parts.Add(Blob(R * 1.15, 12, 20, 0.6, warp, Rnd() * TwoPi)
                      .Xf(Matrix4x4.CreateTranslation(ic))
                      .Paint(leafGreen));
        }

        // Builds one limb and then recurses into its children, with level 0 being the trunk.
        // Leaves sit only on tips at level == levels. Levels up to 3 use the ridged Trunk mesh and
        // deeper levels use the plain 12-sided Seg.
        void Grow(Vector3 ioff, Vector3 kax, double len, double lo, int level)
        {
            // thin is the taper: the tip radius is lo·thin, and children start at about 0.9 of it.
            double hi = lo * thin;
            var tip = level <= 3 ? Trunk(ioff, kax, len, lo, hi, level == 0)
                                 : Seg(ioff, kax, len, lo, hi);
            if (level >= levels)
            {
                if (foliage)
                    LeafCluster(tip, leafSize * (1 + (Rnd() - 0.5) * vary * 0.6));
                return;
            }
            int nb = branches;
            // Above the trunk, when there are more than two branches, one is dropped with chance
            // vary·0.4.
            if (level > 0 && branches > 2 && Rnd() < vary * 0.4) nb--;
            // With continue on, an extra child at index nb extends the parent axis, while the yaw
            // spacing still divides the circle among the nb side branches only.
            int kb = nb + (cont ? 1 : 0);
            for (int k = 0; k < kb; k++)
            {
                // The pitch is spread jittered by up to ±(0.2+vary)/2 of itself, so spread 30 at
                // vary 0 gives 27° to 33°.
                double pit = spread * (1 + (Rnd() - 0.5) * (0.2 + vary))
                                    * Math.PI / 180;
                // Side branches sit 2π/nb apart around the parent, and each is pushed on by up to
                // (0.2+vary) of a slot.
                double yaw = TwoPi * (k + Rnd() * (0.2 + vary)) / nb;
                // the continuing branch carries on along the parent axis
                Vector3 rel = cont && k == nb
                    ? new Vector3(0, 0, 1)
                    : new Vector3((float)(Math.Sin(pit) * Math.Cos(yaw)),
                                  (float)(Math.Sin(pit) * Math.Sin(yaw)),
                                  (float)Math.Cos(pit));
                // Builds a frame around the parent axis. The helper switches to X when the axis is
                // within about 8° of vertical (|Z| ≥ 0.99), so the cross product cannot collapse
                // to zero.
                var right = kax;
                var helper = Math.Abs(kax.Z) < 0.99f ? new Vector3(0, 0, 1)
                                                    : new Vector3(1, 0, 0);
                var right2 = Vector3.Normalize(Vector3.Cross(right, helper));
                var up = Vector3.Cross(right, right2);
                // rel.Z maps onto the parent axis, so the pitch is measured from the parent rather
                // than from world vertical.
                var d = Vector3.Normalize(right * rel.Z + right2 * rel.X + up * rel.Y);
                if (d.Z < minZ)
                {
                    // same direction, slope clamped
                    float rt = (float)Math.Sqrt(1 - minZ * minZ)
                               / MathF.Max(MathF.Sqrt(d.X * d.X + d.Y * d.Y), 1e-6f);
                    d = new Vector3(d.X * rt, d.Y * rt, (float)minZ);
                }
                // The child length is len·lenRatio jittered by ±0.4·vary, and the child radius is
                // 0.9·hi jittered by ±0.15·vary.
                Grow(tip, d, len * lenRatio * (1 + (Rnd() - 0.5) * vary * 0.8),
                     hi * 0.9 * (1 + (Rnd() - 0.5) * vary * 0.3), level + 1);
            }
        }

        // With branching the trunk takes 40% of the height; with levels 0 the trunk is the whole
        // tree and carries the leaf cluster.
        double h = H * (levels > 0 ? 0.4 : 1.0);
        // A lean of up to 6°·vary in a random direction; k0 stays unit length, as Place needs.
        double lean = vary * 6 * Math.PI / 180 * Rnd();
        double dir0 = Rnd() * TwoPi;
        var k0 = new Vector3((float)(Math.Sin(lean) * Math.Cos(dir0)),
                             (float)(Math.Sin(lean) * Math.Sin(dir0)),
                             (float)Math.Cos(lean));
        Grow(Vector3.Zero, k0, h, trunkD / 2, 0);
        int lastP = parts.Count; // first root part, for the clip below

        // --- roots: radial arms wandering out along the ground. Drawn after
        // the trunk so the ground clip below only has to look at them. ---
        for (int ri = 0; ri < nRoots; ri++)
        {
            // The root base radius is rootThick times the trunk radius, and the total length is
            // rootLen trunk diameters. It is split into five segments, each ending 0.7 times
            // thinner, so the last tip is about 0.17·r0.
            double r0 = trunkD / 2 * rootThick;
            double len = trunkD * rootLen;
            // Roots are spread evenly around, each shifted by up to half a slot, and each segment
            // turns by up to ±0.35 rad.
            double th0 = TwoPi * (ri + Rnd() * 0.5) / nRoots;
            double r = r0;
            // Each root starts 0.8·r0 above the ground, inside the trunk base.
            var po = new Vector3(0f, 0f, (float)(r0 * 0.8));
            for (int sg = 0; sg < 5; sg++)
            {
                th0 += (Rnd() - 0.5) * 0.7;
                double r1 = r * 0.7;
                double seg = len / 5;
                // t is the vertical component that puts the segment end at 0.8·r1, so every joint
                // sits lower than its radius and dips below z = 0. For example, po.Z 0.8, r1 0.7
                // and seg 2 give t = −0.12 and an end height of 0.56. The ±0.9 clamp keeps some
                // horizontal reach, and rc makes the direction unit length.
                double t = Math.Max(-0.9, Math.Min(0.9, (r1 * 0.8 - po.Z) / seg));
                double rc = Math.Sqrt(Math.Max(0.0, 1 - t * t));
                po = Seg(po, new Vector3((float)(rc * Math.Cos(th0)),
                                         (float)(rc * Math.Sin(th0)), (float)t),
                         seg, r, r1);
                r = r1;
            }
        }

        // Trunk, branches, leaves and roots fuse into one solid when the union
        // option is on.
        var first = v.B("union") ? UnionParts(parts, true, 1e-4) : null;

        // --- ground: a large box above z = 0 clips the roots ---
        if (first == null)
        {
            // no union: clip the root parts that dip below the ground one by one
            // and concatenate all parts
            var ground = BoxMesh(new Vector3(-1000f, -1000f, 0f),
                                 new Vector3(1000f, 1000f, 1000f)).Paint(wood).ToEdit();
            // Only parts from lastP onward, the roots, are checked, because the trunk base starts
            // at z = 0.
            for (int i = lastP; i < parts.Count; i++)
            {
                // Parts reaching more than 1e-4 below the ground are intersected with the box,
                // which keeps only what lies above z = 0.
                if (parts[i].MinZ < -1e-4f)
                {
                    var gem = MeshBoolean.Boolean(new[]
                    {
                        (parts[i].ToEdit(), Matrix4x4.Identity),
                        (ground, Matrix4x4.Identity),
                    }, BoolOp.Intersect, null);
                    // A null boolean result becomes an empty mesh, so the list keeps its length
                    // and Append still works.
                    parts[i] = gem == null ? new Tm() : Tm.FromEdit(gem);
                }
            }
            // Without a union, the parts are simply appended one after another into a single mesh.
            first = new Tm();
            foreach (var p in parts) first.Append(p);
        }

        // An empty mesh returns null instead of a result.
        if (first.P.Count == 0) return null;
        return Finish(first.P, first.I, 60, first.Col, true);
    }

    // ------------------------------------------------------------- shrub

    /// <summary>A bush: foliage blobs scattered in a half ellipsoid and unioned
    /// into one solid, or a single spiky body for the other shapes.</summary>
    static EditMesh Shrub(GenValues v)
    {
        double L = v.N("length"), D = v.N("depth"), H = v.N("height"), leaf = v.N("leaf");
        double vary = Math.Clamp(v.N("vary"), 0.0, 1.0);
        const double TwoPi = 2 * Math.PI;
        uint seed = (uint)v.I("seed");
        if (seed == 0) seed = (uint)Random.Shared.Next(1, int.MaxValue);
        var Rnd = SeededRandom(seed);
        string shape = v.S("shape");

        // Every shape other than normal goes to ShrubBody, with half the length and half the depth
        // as the half-axes and the full height.
        if (shape != "normal")
        {
            double a = L / 2, b = D / 2;
            return ShrubBody(a, b, H, vary, shape, Rnd);
        }
        // Divides the half-ellipsoid volume by half of one lobe's sphere volume, clamped to 6–80.
        // For example, L = D = 4, H = 2 and leaf 0.5 give vol ≈ 16.76 and lobeVol ≈ 0.524, so n =
        // round(16.76/0.262) = 64.
        double vol = 2.0 / 3 * Math.PI * L / 2 * (D / 2) * H;
        double lobeVol = 4.0 / 3 * Math.PI * leaf * leaf * leaf;
        int n = (int)Math.Clamp(Math.Round(vol / (lobeVol * 0.5)), 6, 80);
        double shift = Rnd() * TwoPi;

        var blobs = new List<Tm>();
        for (int k = 0; k < n; k++)
        {
            double yaw = Rnd() * TwoPi;
            // a uniform direction on the upper hemisphere
            double uz = Rnd();
            double sinT = Math.Sqrt(1 - uz * uz);
            var uh = new Vector3((float)(sinT * Math.Cos(yaw)),
                                 (float)(sinT * Math.Sin(yaw)), (float)uz);
            // mod adds a three-lobed bulge to the outline, up to ±15% at vary 1, with one phase
            // shared by all blobs.
            double mod = 1 + 0.15 * vary * Math.Sin(3 * yaw + shift);
            // The cube root spreads the centres evenly through the volume instead of bunching them
            // at the middle, and 0.8 keeps them inside 80% of the ellipsoid before mod.
            double rad = 0.8 * Math.Cbrt(Rnd()) * mod;
            var off = new Vector3((float)(L / 2 * rad * uh.X),
                                  (float)(D / 2 * rad * uh.Y),
                                  (float)(H * rad * uh.Z));
            // The lobe radius varies by ±0.3·vary around leaf.
            double leafK = leaf * (1 + (Rnd() - 0.5) * vary * 0.6);
            blobs.Add(Blob(leafK * 1.15, 12, 20, 0.6, 0.5, Rnd() * TwoPi)
                      .Xf(Matrix4x4.CreateTranslation(off))
                      .Paint(Hex(0x286428)));
        }
        // The blobs must fuse into one solid; a null union becomes an exception that tells the
        // user what to change.
        var u = UnionParts(blobs, true, 1e-4)
                ?? throw new InvalidOperationException(
                    "The shrub could not be unioned into one solid. "
                  + "Try another seed or a smaller foliage radius.");
        if (u.P.Count == 0) return null;
        return Finish(u.P, u.I, 60, u.Col, true);
    }

    /// <summary>One closed spiky shrub body: a rounded box for the square
    /// shape, otherwise a dome over an ellipse.</summary>
    static EditMesh ShrubBody(double a, double b, double height, double vary, string shape,
                              Func<double> Rnd)
    {
        const double TwoPi = 2 * Math.PI;
        // cell is the detail size, one twentieth of the larger half-axis (0.5 for a half-axis of
        // 10). Square bodies get rarer and shorter spikes.
        double cell = Math.Max(a, b) / 20;
        bool sq = shape == "square";
        double spikeChance = sq ? 0.08 + 0.12 * vary : 0.30 + 0.20 * vary;
        double spikeMax = cell * (sq ? 1 + 1.0 * vary : 2 + 1.0 * vary);
        // e is the room reserved for spikes plus a quarter cell, and it is taken off the requested
        // size. The Max calls below keep each extent at no less than half of what was asked.
        double e = spikeMax + 0.25 * cell;
        // off is a random offset handed to the spike functions, so different seeds move the
        // spikes.
        double off = Rnd() * 1000;

        (int dx, int dy, int dz)[] neighbors =
        {
            (-1, 0, 0), (1, 0, 0), (0, -1, 0), (0, 1, 0), (0, 0, -1), (0, 0, 1)
        };
        (int dx, int dy, int dz)[] domeSteps = { (-1, 0, 0), (1, 0, 0), (0, -1, 0), (0, 1, 0) };
        var m = new Tm();
        if (sq)
        {
            // A, B and H are the body's half sizes; wm is the corner radius, 20% of the smallest
            // of them; pa, pb and ph form the inner box whose offset by wm gives the rounded box.
            double A = Math.Max(a - e, a * 0.5), B = Math.Max(b - e, b * 0.5);
            double H = Math.Max((height - e) / 2, height * 0.25);
            double wm = 0.2 * Math.Min(Math.Min(A, B), H);
            double pa = A - wm, pb = B - wm, ph = H - wm;
            int g = 40;
            // Only lattice points on the outer faces of the 41³ grid get vertices, and interior
            // entries stay −1. Adjacent faces read the same edge and corner entries, so they
            // stitch together without duplicate vertices.
            int[,,] idc = new int[g + 1, g + 1, g + 1];
            // Reads the grid with s on the given axis and x, y on the next two axes in cyclic
            // order, so one loop can cover all six faces.
            int At(int axis, int s, int x, int y)
            {
                int[] q = new int[3];
                q[axis] = s;
                q[(axis + 1) % 3] = x;
                q[(axis + 2) % 3] = y;
                return idc[q[0], q[1], q[2]];
            }
            for (int i = 0; i <= g; i++)
                for (int j = 0; j <= g; j++)
                    for (int k = 0; k <= g; k++)
                    {
                        idc[i, j, k] = -1;
                        bool fr = i == 0 || i == g || j == 0 || j == g || k == 0 || k == g;
                        if (!fr) continue;
                        double x0 = (2.0 * i / g - 1) * A;
                        double y0 = (2.0 * j / g - 1) * B;
                        double z0 = (2.0 * k / g - 1) * H;
                        // Each surface point is clamped onto the inner box and pushed out from
                        // there by wm plus any spike, which rounds the edges and corners. Every
                        // surface point lies wm beyond the inner box on some axis, so rr is not
                        // zero while wm is positive.
                        double cx = Math.Clamp(x0, -pa, pa);
                        double cy = Math.Clamp(y0, -pb, pb);
                        double cz = Math.Clamp(z0, -ph, ph);
                        double rx = x0 - cx, ry = y0 - cy, rz = z0 - cz;
                        double rr = Math.Sqrt(rx * rx + ry * ry + rz * rz);
                        double dirx = rx / rr, diry = ry / rr, dirz = rz / rr;
                        // Points facing down get no spike, so the base stays flat.
                        double lift = dirz < 0 ? 0.0
                            : SpikeLift(i, j, k, neighbors, 0, shape, cell, spikeChance, spikeMax, off);
                        double len = wm + lift;
                        idc[i, j, k] = m.Add(new Vector3(
                            (float)(cx + len * dirx),
                            (float)(cy + len * diry),
                            (float)(cz + len * dirz + H)));
                    }
            for (int axis = 0; axis < 3; axis++)
                for (int s = 0; s <= g; s += g)
                    for (int x = 0; x < g; x++)
                        for (int y = 0; y < g; y++)
                        {
                            int A0 = At(axis, s, x, y), A1 = At(axis, s, x + 1, y);
                            int B1 = At(axis, s, x + 1, y + 1), B0 = At(axis, s, x, y + 1);
                            // The faces at s = g and at s = 0 wind in opposite directions, so both
                            // face outward.
                            if (s == g) { m.Tri(A0, A1, B1); m.Tri(A0, B1, B0); }
                            else { m.Tri(A0, B1, A1); m.Tri(A0, B0, B1); }
                        }
        }
        else
        {
            double ea = Math.Max(a - e, a * 0.5), eb = Math.Max(b - e, b * 0.5);
            double eh = Math.Max(height - e, height * 0.5);
            double a2 = (ea + eb) / 2;
            // Facets come out about one cell wide; for example, ea = eb = 8.875 with cell 0.5
            // gives 112 sides and 28 rings.
            int sides = (int)Math.Round(TwoPi * a2 / cell);
            int rings = (int)Math.Round(Math.PI / 2 * a2 / cell);
            var ridx = new int[sides, rings];

            Vector3 V(int s, int r) =>
                DomeVertex(s, r, sides, rings, ea, eb, eh, shape, cell, spikeChance, spikeMax, off, domeSteps);

            for (int s = 0; s < sides; s++)
                for (int r = 0; r < rings; r++)
                    ridx[s, r] = m.Add(V(s, r));
            // The base centre is the origin, and V(0, rings), one ring past the stored rows, is
            // the apex that the top fan closes to.
            int bot = m.Add(Vector3.Zero), top = m.Add(V(0, rings));
            for (int s = 0; s < sides; s++)
            {
                int s1 = (s + 1) % sides;
                // the base closes with a fan to the origin, the top with a fan to the apex
                m.Tri(bot, ridx[s1, 0], ridx[s, 0]);
                m.Tri(top, ridx[s, rings - 1], ridx[s1, rings - 1]);
                for (int r = 0; r < rings - 1; r++)
                {
                    // s1 wraps around, so the last column joins the first.
                    int A = ridx[s, r], Bq = ridx[s1, r], D = ridx[s1, r + 1], Cq = ridx[s, r + 1];
                    m.Tri(A, Bq, D); m.Tri(A, D, Cq);
                }
            }
        }
        m.Paint(Hex(0x286428));
        return Finish(m.P, m.I, 60, m.Col, true);
    }

    // ----------------------------------------------------------- railroad

    static (string, string)[] RailroadTypes => new[]
    {
        ("countryStation", "Railroad - Old country station (gable roof, platform and canopy)"),
        ("victorianStation", "Railroad - Victorian brick station (hip roof, cornice, arched windows, raised platform and canopy)"),
        ("modernStation", "Railroad - Modern station (flat roof, storefront glass, raised platform and free-standing canopy)"),
        ("terminalStation", "Railroad - Terminal station (L-shaped, gable roofs, raised platform and free-standing canopy)"),
        ("freightDepot", "Railroad - Freight depot (long gable roof, dock doors on the track side)"),
        ("engineHouse", "Railroad - Engine shed (monitor roof, sectional doors at both ends)"),
        ("signalBox", "Railroad - Signal box (raised cabin with glazed operating floor)"),
        ("sectionHouse", "Railroad - Railway section house (two-storey gable house for the track gang)"),
        ("pumpHouse", "Railroad - Water tank pump house (small box, parapet roof)"),
        ("railsideShed", "Railroad - Railside shed (small tool and materials shed with a wide track-side door)"),
        ("railwayOffice", "Railroad - Railway company office block (multi-storey, flat roof)"),
    };

    /// <summary>
    /// Builds a new array on every call. The default index of each choice points into its own list:
    /// scale 3 is HO, roof 1 is gable, window 2 is double-hung, and platform 1 and canopy 1 are the
    /// attached front options.
    /// </summary>
    static GenField[] RailroadFields() => new[]
    {
        Choice("type", "Building type", 0, RailroadTypes),
        Choice("scale", "Model scale", 3, new[]
        {
            ("z", "Z (1:220)"), ("n", "N (1:160)"), ("tt", "TT (1:120)"), ("ho", "HO (1:87)"),
            ("s", "S (1:64)"), ("o", "O (1:48)"), ("g", "G (1:22.5)"), ("custom", "Custom ratio"),
        }),
        Num("customRatio", "Custom ratio (1 : x)", 87, 1, 1000),
        Choice("shape", "Building shape", 0, new[]
        {
            ("rect", "Rectangle"), ("L", "L-shape"), ("T", "T-shape"), ("U", "U-shape (courtyard in front)"),
        }),
        Int("floors", "Number of floors", 1, 1, 8),
        Num("width", "Width (x) m", 20, 1, 500),
        Num("depth", "Depth (y) m", 9, 1, 500),
        Num("armW", "Wing width m (L, T and U shapes)", 8, 2, 200),
        Num("armD", "Wing depth m (L, T and U shapes)", 4, 2, 200),
        Num("floorHeight", "Floor height m", 4.2, 2, 20),
        Num("foundation", "Foundation height m", 0.9, 0, 5),
        Check("hollow", "Hollow walls and floors", true),
        Num("wallT", "Wall thickness m", 0.4, 0.1, 1.5),
        Check("intFloors", "Interior floors", true),
        Num("floorT", "Floor slab thickness m", 0.09, 0.05, 0.5),
        Num("minFeature", "Thinnest printable detail mm (thinner details are thickened to this)", 1, 0.2, 5),
        Num("plinthOut", "Plinth projection m", 0, 0, 2),
        Check("bands", "Floor bands", false),
        Num("bandOut", "Band projection m", 0.12, 0.02, 1),
        Check("cornice", "Cornice", false),
        Num("corniceH", "Cornice height m", 0.5, 0.05, 3),
        Num("corniceOut", "Cornice projection m", 0.25, 0.02, 2),
        Choice("roof", "Roof style", 1, new[]
        {
            ("flat", "Flat"), ("gable", "Gable"), ("hip", "Hip"), ("shed", "Shed (lean-to)"),
            ("monitor", "Monitor (raised central roof)"),
        }),
        Choice("ridge", "Ridge direction", 0, new[]
        {
            ("auto", "Along the longest side"), ("width", "Along the width (x)"), ("depth", "Front to back (y)"),
        }),
        Num("pitch", "Roof pitch (degrees)", 30, 5, 55),
        Num("overhang", "Eave overhang m", 0.6, 0, 3),
        Num("slab", "Flat roof slab thickness m", 0.3, 0.05, 2),
        Check("parapet", "Parapet on flat roofs", true),
        Num("parapetH", "Parapet height m", 1, 0.2, 3),
        Num("monitorW", "Monitor width m (monitor roof)", 8, 2, 60),
        Num("monitorH", "Monitor height above the roof m (monitor roof)", 2.5, 0.5, 10),
        Int("rooftopUnits", "Rooftop air conditioning units (flat roofs)", 0, 0, 12),
        Check("detachRoof", "Detachable roof (separate piece)", false),
        Check("pegs", "Keying tabs and matching roof sockets (pitched roofs)", true),
        Num("pegSize", "Tab thickness m", 0.24, 0.05, 0.4),
        Num("pegH", "Tab height m", 0.15, 0.05, 0.2),
        Num("pegFit", "Socket and deck clearance m", 0.02, 0, 0.05),
        Num("pylonW", "Flat roof support post size m (corner posts under a detachable flat roof)", 0.6, 0.2, 2),
        Choice("platform", "Platform (raised, at track level)", 1, new[]
        {
            ("none", "None"), ("front", "Attached along the front wall"),
            ("setback", "Free-standing, set back from the front by the gap"),
        }),
        Num("platformW", "Platform length m", 18, 2, 200),
        Num("platformD", "Platform depth m", 3, 1, 30),
        Num("platformH", "Platform height m (an attached platform must not be higher than the foundation)", 0.9, 0.1, 3),
        Num("platformGap", "Gap between the building and a free-standing platform m", 1.5, 0, 20),
        Choice("canopy", "Canopy", 1, new[]
        {
            ("none", "None"), ("front", "Attached to the front"), ("island", "Free-standing canopy in front"),
        }),
        Num("canopyW", "Canopy length m", 20, 2, 100),
        Num("canopyD", "Canopy depth m", 3.5, 2, 30),
        Num("canopyH", "Canopy height m (an attached canopy must be below the first floor)", 4.3, 2, 20),
        Num("canopyT", "Canopy slab thickness m", 0.3, 0.05, 2),
        Num("canopyGap", "Gap between the building and a free-standing canopy m", 2.5, 0, 20),
        Int("canopyCols", "Canopy support columns", 4, 2, 12),
        Choice("window", "Window style", 2, new[]
        {
            ("plain", "Plain opening"), ("framed", "Framed"), ("doubleHung", "Double-hung"),
            ("casement", "Casement"), ("grid", "Grid panes"), ("arched", "Arched top"),
            ("round", "Round"), ("ribbon", "Ribbon"),
        }),
        Num("windowW", "Window width m", 1.2, 0.2, 10),
        Num("windowH", "Window height m", 1.9, 0.2, 10),
        Num("sillH", "Sill height above floor m", 0.9, 0, 3),
        Num("bayW", "Window spacing m (wider walls get more windows)", 3.5, 1.5, 10),
        Int("panesX", "Grid panes across", 2, 1, 8),
        Int("panesY", "Grid panes down", 3, 1, 8),
        Num("frameW", "Trim width m", 0.1, 0.01, 0.5),
        Num("recess", "Window recess depth m", 0.3, 0.02, 2),
        Check("glazing", "Glazing bars (muntins and mullions)", true),
        Num("glazeW", "Muntin and mullion width m", 0.06, 0.01, 0.5),
        Num("glazeD", "Muntin and mullion depth m (from inside wall)", 0.06, 0.01, 0.5),
        Num("ribbonSpacing", "Ribbon and storefront mullion spacing m", 2.5, 0.3, 5),
        Check("sills", "Window sills", false),
        Num("sillOut", "Sill projection m", 0.1, 0.02, 1),
        Check("winLeft", "Windows on left side", true),
        Check("winRight", "Windows on right side", true),
        Check("winFront", "Windows on front", true),
        Check("winBack", "Windows on back", false),
        Choice("storefront", "Storefront glass (large glass on the ground floor, waiting rooms and offices)", 0, new[]
        {
            ("none", "None"), ("front", "Entrance wall only"), ("all", "All walls with windows"),
        }),
        Num("storefrontSill", "Storefront sill height m", 0.5, 0, 2),
        Num("storefrontH", "Storefront glass height m", 2.4, 0.5, 8),
        Check("door", "Entrance door", true),
        Choice("entrance", "Entrance wall", 0, new[]
        {
            ("front", "Front"), ("left", "Left"), ("right", "Right"), ("back", "Back"),
        }),
        Choice("doorPos", "Door position on the wall", 0, new[]
        {
            ("center", "Center"), ("left", "Toward the left"), ("right", "Toward the right"),
        }),
        Int("units", "Entrances along the entrance wall", 1, 1, 12),
        Num("doorW", "Door width m (each leaf of a double door)", 1, 0.5, 4),
        Num("doorH", "Door height m", 2.2, 1.5, 5),
        Check("doubleDoor", "Double front door", false),
        Check("glassDoor", "Glass doors (frame around a large glass opening, with a push bar)", false),
        Check("backDoor", "Back door (uses the door size above)", false),
        Int("garageBays", "Loading dock or engine doors (per wall)", 0, 0, 12),
        Choice("garageWall", "Loading dock wall", 1, new[]
        {
            ("front", "Front"), ("back", "Back"), ("left", "Left"), ("right", "Right"),
            ("frontBack", "Front and back"), ("leftRight", "Left and right"),
        }),
        Choice("garageStyle", "Dock door style", 0, new[]
        {
            ("sectional", "Sectional (4 panels)"), ("rollup", "Roll-up (fine ribs)"),
            ("glass", "Glass-top sectional"), ("open", "Open bay (no door)"),
            ("allGlass", "Full glass (rows of window panes)"),
        }),
        Int("garagePaneRows", "Full glass door: rows of panes", 4, 1, 8),
        Int("garagePanes", "Full glass door: panes per row", 4, 1, 8),
        Int("garageOpen", "Dock bays left open (no door), counted from the left per wall", 0, 0, 12),
        Num("garageW", "Dock door width m", 4, 1.5, 10),
        Num("garageH", "Dock door height m", 3, 1.5, 8),
        Num("garagePier", "Wall between dock doors m", 1.5, 0.3, 5),
    };

    /// <summary>
    /// Ties the id, labels, colour and field list to the body, validation, roof and preset
    /// callbacks.
    /// </summary>
    static GenDef RailroadDef() =>
        new GenDef("railroad", "Railroad Generator", "Railroad", Hex(0xA0785A), RailroadFields(),
                   RailroadBody, ValidateRailroad, RailroadRoof, RailroadPreset);

    /// <summary>Adds the hidden values "cut" and "pumps" (both 0) when they are missing.</summary>
    static GenValues RailroadHidden(GenValues v)
    {
        // Returns the input unchanged when both keys exist; otherwise only the missing keys are
        // added at 0, so any value already present is kept.
        if (v.Has("cut") && v.Has("pumps")) return v;
        var extra = new Dictionary<string, double>();
        if (!v.Has("cut")) extra["cut"] = 0;
        if (!v.Has("pumps")) extra["pumps"] = 0;
        return v.With(extra);
    }
}
