/*
 * Pairs an origin with a direction for EditMesh.Raycast.
 */
using System.Numerics;

namespace lorveTra;

public readonly record struct Ray(Vector3 Origin, Vector3 Direction);
