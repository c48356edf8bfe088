// Stand-in for the ManifoldSharp library (no registry serves it): our own code, written from
// the program's calls.
namespace ManifoldSharp.Linalg;

public readonly record struct Vec2(double X, double Y);

public readonly record struct Vec3(double X, double Y, double Z);
