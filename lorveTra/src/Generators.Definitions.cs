/*
 * Collects every generator's dialog fields, input checks and build method in one list, and holds
 * the shared helpers those builds use: evenly spaced curve sampling, a matrix that aims +z along a
 * direction, and hashed bump heights for displacing dome vertices. BuildSpec reads a building's
 * dialog values once, converts real metres to model millimetres through the chosen scale, and
 * derives heights such as the eave from them. WallFrame places points on a wall in its own axes:
 * distance along the wall, height and depth through it. Holes and faces then carry a WallFrame to
 * say where on a wall they sit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;

namespace lorveTra;

public static partial class Generators {
    /// <summary>Every generator's dialog fields and build.</summary>
    public static IReadOnlyList<GenDef> All { get; } = [
        new GenDef("landscape", "Landscape Generator", "Landscape", Hex(0x4CAF50),
            [Choice("shape", "Shape", 0, ("round", "Round"), ("oval", "Oval"), ("roundedSquare", "Rounded square"), ("square", "Square")),
             Num("width", "Width (x) mm", 200, 1, 5000),
             Num("length", "Length (y) mm", 200, 1, 5000),
             Num("height", "Max height (z) mm", 30, 0.1, 5000),
             Choice("edges", "Edges", 0, ("tapered", "Tapered to plane"), ("straight", "Non-tapered")),
             Check("flatten", "Flatten peaks"),
             Int("detail", "Mesh detail (1 = coarse, 4 = fine)", 4, 1, 4),
             Int("seed", "Random seed (0 = new each time)", 0, 0, 1000000000)],
            Landscape),
        new GenDef("pedestal", "Pedestal Generator", "Pedestal", Hex(0x9E9E9E),
            [Choice("shape", "Footprint", 0, ("round", "Round"), ("oval", "Oval"), ("roundedSquare", "Rounded square"),
                ("square", "Square"), ("octagon", "Octagon"), ("star", "Star")),
             Choice("style", "Style", 0, ("plain", "Plain block"), ("chamfer", "Chamfered top"), ("bevel", "Chamfered base"),
                ("stepped", "Stepped plinth"), ("capped", "Overhanging cap"), ("tapered", "Tapered"), ("curved", "Curved taper"),
                ("hourglass", "Hourglass"), ("vase", "Vase"), ("cove", "Cove and bead"), ("doubleBulge", "Double bulge")),
             Num("width", "Width (x) mm", 100, 1, 5000),
             Num("length", "Length (y) mm", 100, 1, 5000),
             Num("height", "Height (z) mm", 20, 0.1, 5000),
             Num("trim", "Trim size mm", 5, 0, 5000)],
            Pedestal),
        new GenDef("plaque", "Plaque Generator", "Plaque", Hex(0xBCA77B),
            [Choice("shape", "Outline", 0, ("rectangle", "Rectangle"), ("rounded", "Rounded rectangle"), ("oval", "Oval"),
                ("shield", "Shield (angular)"), ("hexagon", "Hexagon"), ("clipped", "Clipped corners"), ("notched", "Notched (ticket) corners"),
                ("arch", "Arch (tombstone)"), ("scalloped", "Scalloped oval"),
                ("shieldFlat", "Shield: curved shoulders"), ("shieldCrown", "Shield: crowned top"), ("shieldPeak", "Shield: peaked top")),
             Choice("style", "Design", 0, ("plain", "Plain"), ("bevel", "Beveled edge"), ("rim", "Raised rim"), ("panel", "Raised panel"),
                ("rounded", "Rounded / domed top"), ("cove", "Concave cove"), ("stepped", "Stepped tiers"), ("groove", "Grooved border"),
                ("frame", "Sloped frame"), ("line", "Line border (raised ridge)")),
             Num("width", "Width (x) mm", 100, 1, 5000),
             Num("length", "Length (y) mm", 75, 1, 5000),
             Num("thickness", "Overall thickness (z) mm", 5, 0.1, 5000),
             Num("border", "Border inset mm", 5, 0.1, 5000),
             Num("relief", "Design depth mm", 1, 0.1, 5000),
             Num("corner", "Corner size mm (rounded, clipped, notched)", 15, 0.5, 5000),
             Int("scallops", "Scallop count (rounded to a multiple of 4)", 16, 4, 60),
             Choice("holes", "Mounting holes", 0, ("none", "None"), ("two", "Two (left and right)"), ("four", "Four corners"), ("top", "Top hanging hole")),
             Num("holeDia", "Hole diameter mm", 4, 0.5, 5000),
             Num("holeInset", "Hole distance from edge mm", 8, 1, 5000),
             Check("countersink", "Countersink holes")],
            Plaque,
            v => {
                // The check applies only when the style is not plain. For 100 by 75 the smaller
                // side is 75, so the border may be at most 33.75 mm.
                if (v.S("style") != "plain" && v.N("border") > 0.45 * Math.Min(v.N("width"), v.N("length")))
                    return "Border inset must be no more than 45% of the smaller plaque dimension.";
                // The 1e-9 lets a depth exactly equal to thickness minus 0.01 pass despite
                // rounding. A thickness of 5 allows a depth up to 4.99.
                if (v.S("style") != "plain" && v.N("relief") > v.N("thickness") - 0.01 + 1e-9)
                    return "Design depth must leave at least 0.01 mm of base thickness.";
                if (v.S("holes") != "none") {
                    var outline = PlaqueOutline(v);
                    // The clearance is the hole radius plus 0.5 mm, or the full diameter plus 0.5
                    // mm when countersunk. A 4 mm hole needs 2.5 mm, or 4.5 mm with a countersink.
                    double clearance = (v.B("countersink") ? v.N("holeDia") : v.N("holeDia") / 2) + 0.5;
                    // Every hole centre must lie inside the outline and at least the clearance
                    // away from its nearest edge. The first hole that fails stops the check with
                    // the message.
                    foreach (var (x, y) in PlaqueHoles(v))
                        if (!PointInPolygon(outline, x, y) || DistanceToPolygon(outline, x, y) < clearance)
                            return "The mounting holes do not fit inside this outline. Use a smaller hole diameter or distance from the edge, or a different hole layout.";
                }
                // Null means every check passed.
                return null;
            }),
        new GenDef("logwall", "Log Wall Generator", "Log Wall", Hex(0x8D6E63),
            [Num("width", "Wall length (x) mm", 75, 0.25, 5000),
             Num("height", "Wall height (z) mm", 37.5, 0.25, 5000),
             Num("diameter", "Log diameter mm", 5, 0.25, 5000),
             Num("gap", "Vertical gap mm", 0.5, 0, 5000),
             Num("texture", "Bark texture mm", 0.15, 0, 5000),
             Choice("flatten", "Flattening", 0, ("none", "None"), ("sides", "Flat sides"), ("topbottom", "Flat top and bottom")),
             Num("flatDepth", "Flat depth mm", 0.5, 0, 5000),
             Check("taper", "Taper log ends"),
             Num("plain", "Center plain length mm", 70, 0, 5000),
             Check("union", "Union into one watertight solid", true)],
            LogWall,
            v => v.N("diameter") > v.N("height") ? "Log diameter cannot be greater than the wall height."
                : v.S("flatten") != "none" && v.N("flatDepth") >= v.N("diameter") / 2 ? "Flat depth must be less than the log radius." : null),
        new GenDef("tree", "Tree Generator", "Tree", Hex(0x558B2F),
            [Num("height", "Height (z) mm", 60, 1, 5000),
             Num("trunk", "Trunk diameter mm", 6, 0.5, 5000),
             Int("levels", "Branch levels", 3, 0, 5),
             Int("branches", "Branches per node", 4, 1, 4),
             Num("spread", "Branch angle deg", 35, 5, 80), Num("lenRatio", "Length ratio", 0.7, 0.3, 1),
             Num("thin", "Taper ratio", 0.6, 0.2, 1),
             Int("seed", "Random seed (0 = new each time)", 0, 0, 1000000000), Num("vary", "Randomness (0 to 1)", 0.4, 0, 1),
             Check("foliage", "Foliage blobs", true), Num("leaf", "Foliage radius mm", 5, 0.5, 5000),
             Check("continue", "Trunk continues through branch levels", true),
             Num("bark", "Bark depth mm", 0.6, 0, 5000), Int("ridges", "Bark ridges", 14, 2, 40),
             Num("rough", "Bark roughness", 0.5, 0, 2), Num("flare", "Base flare", 0.5, 0, 2),
             Int("roots", "Root count", 6, 0, 12), Num("rootLen", "Root length (x trunk)", 2, 0.2, 4), Num("rootThick", "Root thickness", 1, 0.1, 1),
             Check("union", "Union into one watertight solid (slow for big trees)", true)],
            Tree),
        new GenDef("shrub", "Shrub Generator", "Shrub", Hex(0x4A7F2E),
            [Choice("shape", "Shape", 1, ("round", "Roundish"), ("normal", "Normal"), ("square", "Squarish"), ("pear", "Pear")),
             Num("length", "Length (x) mm", 40, 1, 5000),
             Num("depth", "Depth (y) mm", 30, 1, 5000),
             Num("height", "Height (z) mm", 25, 1, 5000),
             Num("leaf", "Foliage radius mm", 5, 0.5, 5000),
             Num("vary", "Randomness (0 to 1)", 0.4, 0, 1),
             Int("seed", "Random seed (0 = new each time)", 0, 0, 1000000000)],
            Shrub),
        BuildingDef(),
        BarnDef(),
        StoreDef(),
        FactoryDef(),
        RailroadDef()];

    /// <summary>
    /// A set of railroad field values with no platform and no canopy and a foundation of 0.5. The
    /// platform and canopy sizes are still given.
    /// </summary>
    private static readonly Dictionary<string, object?> RailroadPlain = new() {
        ["foundation"] = 0.5, ["platform"] = "none", ["platformW"] = 20.0, ["platformH"] = 0.5, ["canopy"] = "none", ["canopyH"] = 3.6
    };

    /// <summary>Samples <paramref name="f"/> at n + 1 evenly spaced points from 0 to 1.</summary>
    internal static (double u, double v)[] SampleEvenly(int n, Func<double, (double u, double v)> f) => [.. Enumerable.Range(0, n + 1).Select(i => f((double)i / n))];

    /// <summary>Maps +z onto the unit vector <paramref name="d"/>, translated to <paramref name="p"/>.</summary>
    internal static Matrix4x4 AimZAt(Vector3 d, Vector3 p) =>
        Matrix4x4.CreateRotationY(MathF.Acos(Math.Clamp(d.Z, -1, 1))) * Matrix4x4.CreateRotationZ(MathF.Atan2(d.Y, d.X)) * Matrix4x4.CreateTranslation(p);

    /// <summary>
    /// Returns a spike height only when the hash exceeds 1 - spikeChance, rising linearly to
    /// spikeMax. With spikeChance 0.1 and a hash of 0.95 it gives spikeMax * 0.05 / 0.1, half of
    /// spikeMax. Otherwise it returns 0.
    /// </summary>
    private static double SpikeHeight(double i, double j, double k, double spikeChance, double spikeMax, double off) {
        double id = Hash(i + off, j + 101.7, k + 53.1);
        return id > 1 - spikeChance ? spikeMax * (id - (1 - spikeChance)) / spikeChance : 0;
    }
    /// <summary>
    /// Adds a hashed base of up to a quarter cell (if the hash lies in 0 to 1) to the largest of
    /// this point's own spike and half of each stepped neighbour's spike. A wrap above 0 folds the
    /// neighbour's first index into 0 to wrap - 1, so with wrap 12 an index of -1 becomes 11 and
    /// the ring has no seam.
    /// </summary>
    private static double SpikeLift(double i, double j, double k, (int, int, int)[] steps, [Optional, DefaultParameterValue(0)] int wrap,
        string shape, double cell, double spikeChance, double spikeMax, double off) {
        double b = 0.25 * cell * Hash(i + off, j, k), v = SpikeHeight(i, j, k, spikeChance, spikeMax, off);
        foreach (var (di, dj, dk) in steps) { double x = i + di; if (wrap > 0) x = (x % wrap + wrap) % wrap; v = Math.Max(v, 0.5 * SpikeHeight(x, j + dj, k + dk, spikeChance, spikeMax, off)); }
        return b + v;
    }
    private static Vector3 DomeVertex(int i, int j, int sides, int rings, double ea, double eb, double eh, string shape, double cell,
        double spikeChance, double spikeMax, double off, (int, int, int)[] domeSteps) {
        // i steps around the ring and j climbs from the equator (j = 0) to the top (j = rings).
        double an = 2 * Math.PI * i / sides, az = Math.PI / 2 * j / rings;
        double cz = Math.Cos(az), x = cz * Math.Cos(an), y = cz * Math.Sin(an), z = Math.Sin(az);
        // The pear profile joins two elliptic arcs at z = 0.4, where both give 1. It narrows to
        // 0.5 at the base and 0.3 at the top. Other shapes grow from 0.7 at the equator to 1 once
        // the elevation reaches 0.4π.
        double k = shape == "pear" ? z < 0.4 ? 0.5 + 0.5 * Math.Sqrt(1 - Math.Pow((0.4 - z) / 0.4, 2)) : 0.3 + 0.7 * Math.Sqrt(1 - Math.Pow((z - 0.4) / 0.6, 2))
            : 0.7 + 0.3 * Math.Sin(Math.Min(1, az / (0.4 * Math.PI)) * Math.PI / 2);
        var p = new Vector3((float)(k * ea * x), (float)(k * eb * y), (float)(eh * z));
        // Pushes the point outward along its own radius by the SpikeLift bump. sides is the wrap, so
        // bumps match across the ring seam, and the constant 7 fills SpikeLift's third index.
        float m = p.Length(); return p * (float)((m + SpikeLift(i, j, 7, domeSteps, sides, shape, cell, spikeChance, spikeMax, off)) / m);
    }

    // --- Square Building Generator ---

    private sealed class BuildSpec {
        public readonly GenValues V;
        /// <summary>Model mm per real metre at the chosen scale.</summary>
        public readonly double K;
        /// <summary>
        /// Without a given eave, a half-round hut rises half its width above the foundation and
        /// other types rise one floor height per floor. At HO (K ≈ 11.49), a 0.5 m foundation and
        /// two 3 m floors give about 5.75 + 68.97 ≈ 74.7 mm.
        /// </summary>
        public readonly double H;
        /// <summary>
        /// A lower bound that FloorT never goes under.
        /// </summary>
        public double Min { get; init; }
        public BuildSpec(GenValues v, double? eave = null) {
            V = v;
            // K is model mm per metre, 1000 over the ratio, so HO's 87 gives about 11.49.
            K = 1000 / ScaleRatio(v);
            H = eave ?? (HalfRound ? Found + W / 2 : Found + Floors * FH);
        }
        /// <summary>
        /// Any scale key not listed falls back to the customRatio field.
        /// </summary>
        private static double ScaleRatio(GenValues v) => v.S("scale") switch {
            "z" => 220.0, "n" => 160, "tt" => 120, "ho" => 87, "s" => 64, "o" => 48, "g" => 22.5, _ => v.N("customRatio"),
        };
        /// <summary>A field's value, scaled to the model by K.</summary>
        public double M(string key) => V.N(key) * K;
        /// <summary>
        /// A key missing from the values reads as off rather than being looked up.
        /// </summary>
        public bool On(string key) => V.Has(key) && V.B(key);
        public string S(string key) => V.S(key);
        public double W => M("width");
        public double D => M("depth");
        public double FH => M("floorHeight");
        /// <summary>
        /// Types without a foundation field get 0.
        /// </summary>
        public double Found => V.Has("foundation") ? M("foundation") : 0;
        /// <summary>
        /// The scaled floor thickness is capped at 2 mm and then raised to at least Min. With no
        /// floorT field it is Min.
        /// </summary>
        public double FloorT => Math.Max(V.Has("floorT") ? Math.Min(M("floorT"), 2) : 0, Min);
        /// <summary>
        /// A half-round hut, or a type with no floors field, always has one floor.
        /// </summary>
        public int Floors => HalfRound || !V.Has("floors") ? 1 : V.I("floors");
        public double Recess => M("recess");
        /// <summary>
        /// A hollow wall is cut 0.05 real metres deeper than its thickness, so the hole passes
        /// through it. Otherwise the cut only goes as deep as the recess.
        /// </summary>
        public double HoleDepth => On("hollow") ? M("wallT") + 0.05 * K : Recess;
        public bool House => S("type") is "modernHouse" or "olderHouse" or "cottage";
        public bool Standalone => S("type") == "carGarage";
        public bool HalfRound => S("type") == "quonsetHut";
    }


    // --- Log Wall Generator ---

    private readonly record struct WallFrame(Vector3 O, Vector3 Eu, Vector3 Ed) {
        /// <summary>
        /// The point lies u along Eu from the origin, v straight up and d along Ed.
        /// </summary>
        public Vector3 Map(double u, double v, double d) => O + Eu * (float)u + Vector3.UnitZ * (float)v + Ed * (float)d;
    }
    private sealed record WallFace(WallFrame F, double Length, bool Front, bool Back, string WindowOption);
    /// <summary>A hole through a wall, placed along its frame; Door marks a door rather than a window.</summary>
    private sealed partial record WallHole(WallFrame F, string Shape, double U0, double U1, double Z0, double Z1, bool Door = false,
        bool Ribbon = false, bool TwoLeaf = false, bool Dormer = false);

}
