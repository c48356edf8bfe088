using System.Numerics;

namespace lorveTra;

/// Sculpt tools, in the order of the tool list (SculptEngine.Label).
public enum SculptTool { Carve, Add, Pull, Simplify, Smooth, Fix, Flatten, Inflate, Crease, Pinch, Relax, Grab, Fill }

/// Carve/add brush shapes, in the order of the brush-shape list.
public enum BrushShape { Sphere, Cone, Cylinder, Box }

/// A continuous-coverage stroke sample: world hit point + hit-face normal.
public readonly record struct StrokePt(Vector3 P, Vector3 N);

public sealed record SculptOptions(
    BrushShape Brush, float Size, float Depth, float Strength, bool Add, bool Smooth);
