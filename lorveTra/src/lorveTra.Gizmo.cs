namespace lorveTra;

/// <summary>The gizmo's tool; None shows no manipulator.</summary>
public enum TransformMode { None, Move, Rotate, Scale }

/// <summary>An object's placement, as the gizmo reads, edits, and restores it.</summary>
public readonly record struct Xform(System.Numerics.Vector3 Position,
    System.Numerics.Quaternion Rotation, System.Numerics.Vector3 Scale)
{
     /// <summary>The node's own placement.</summary>
     public static Xform From(SceneNode n) => new(n.Position, n.Rotation, n.Scale);

     /// <summary>Puts the placement into the node.</summary>
     public void Apply(SceneNode n) { n.Position = Position; n.Rotation = Rotation; n.Scale = Scale; }

     /// <summary>The node's placement after applying the world-space transform <paramref name="world"/>
     /// to it - or null when no TRS decomposition of the result is exact: rotating/scaling under an
     /// already non-uniformly scaled parent leaves a shear outside the TRS class, which the node
     /// model cannot hold at all.</summary>
     public static Xform? InWorld(SceneNode n, System.Numerics.Matrix4x4 world)
     {
          var parent = n.Parent?.WorldMatrix ?? System.Numerics.Matrix4x4.Identity;
          if(!System.Numerics.Matrix4x4.Invert(parent, out var inv)) return null;
          var wanted = n.LocalMatrix * parent * world * inv;          // the parent's leftover factored out
          if(!System.Numerics.Matrix4x4.Decompose(wanted, out var scale, out var rot, out var pos)) return null;
          var rebuilt = System.Numerics.Matrix4x4.CreateScale(scale)
               * System.Numerics.Matrix4x4.CreateFromQuaternion(rot) * System.Numerics.Matrix4x4.CreateTranslation(pos);
          float err = 0f, mag = 1f;
          foreach(float v in new[] { (rebuilt - wanted).M11, (rebuilt - wanted).M12, (rebuilt - wanted).M13,
               (rebuilt - wanted).M21, (rebuilt - wanted).M22, (rebuilt - wanted).M23,
               (rebuilt - wanted).M31, (rebuilt - wanted).M32, (rebuilt - wanted).M33,
               (rebuilt - wanted).M41, (rebuilt - wanted).M42, (rebuilt - wanted).M43 }) err = MathF.Max(err, MathF.Abs(v));
          foreach(float v in new[] { wanted.M11, wanted.M12, wanted.M13, wanted.M21, wanted.M22, wanted.M23,
               wanted.M31, wanted.M32, wanted.M33, wanted.M41, wanted.M42, wanted.M43 }) mag = MathF.Max(mag, MathF.Abs(v));
          return err > 1e-4f * mag ? null : new Xform(pos, rot, scale);
     }
}

/// <summary>
/// The viewport's manipulator for the selected node: translate, rotate, or scale along the
/// X, Y and Z axes, routed through the node's Position/Rotation/Scale so whatever is built there
/// tracks the drag live. Pure geometry and state - the viewport takes the mouse and a ray, the host
/// decides what a finished drag is worth to undo.
/// </summary>
public sealed class Gizmo
{
     /// <summary>Every selected object beyond the primary one: the gesture carries them all along
     /// (each about the group's pivot), and <see cref="Begin"/> snapshots their placement together
     /// with the primary's so a cancelled drag can restore the whole group.</summary>
     public List<SceneNode> Extras { get; set; } = [];
     public List<(SceneNode Node, Xform Start)> ExtraStarts { get; private set; } = [];

     /// <summary>The pivot a multi-object drag turns and scales the whole selection about: the average
     /// of the objects' start positions, recorded once per gesture so all the objects move as a unit.</summary>
     private System.Numerics.Vector3 _pivot;

     /// <summary>Which tool is active; Move shows the axis arrows, Scale the boxes, Rotate the circles.</summary>
     public TransformMode Mode { get; set; }

     /// <summary>The node the gizmo sits on; null while nothing's selected.</summary>
     public SceneNode? Node { get; set; }

     /// <summary>Snap step in units for move drags, or 0 for free drags; any step above 0 also
     /// snaps rotate drags to 15 degrees.</summary>
     public float SnapStep { get; set; }

     private static readonly System.Numerics.Vector3[] Axes =
          [System.Numerics.Vector3.UnitX, System.Numerics.Vector3.UnitY, System.Numerics.Vector3.UnitZ];
     private static readonly System.Numerics.Vector3[] Colors =
          [new(0.95f, 0.25f, 0.25f), new(0.30f, 0.85f, 0.35f), new(0.30f, 0.50f, 1.00f)];
     private static readonly System.Numerics.Vector3 Yellow = new(1.00f, 0.90f, 0.20f);

     /// <summary>True when a manipulator is shown at all - a tool is active and something's selected.</summary>
     public bool Active => Mode != TransformMode.None && Node is not null;

     private int _axis = -1;
     /// <summary>The arrow or ring the cursor is over - lifted to yellow the same way a grabbed one is.</summary>
     public int Hot { get; set; } = -1;
     /// <summary>Whether a drag is in progress.</summary>
     public bool Dragging => _axis >= 0;
     private System.Numerics.Vector3 _origin, _startPos, _startScale;
     private System.Numerics.Quaternion _startRot;
     private float _startParam, _startSize;

     private static float SizeFor(float camDist) => camDist * 0.18f;

     /// <summary>The vector's component along axis <paramref name="i"/> (0 = X, 1 = Y, 2 = Z), and the
     /// vector with that component replaced.</summary>
     private static float Get(System.Numerics.Vector3 v, int i) => i == 1 ? v.Y : i == 0 ? v.X : v.Z;
     private static System.Numerics.Vector3 With(System.Numerics.Vector3 v, int i, float x)
          => i == 1 ? new(v.X, x, v.Z) : i == 0 ? new(x, v.Y, v.Z) : new(v.X, v.Y, x);

     /// <summary>Two unit vectors spanning the plane a ring lies in around <paramref name="a"/>.</summary>
     private static (System.Numerics.Vector3 U, System.Numerics.Vector3 V) Perp(System.Numerics.Vector3 a)
     {
          var helper = MathF.Abs(a.Y) < 0.9f ? System.Numerics.Vector3.UnitY : System.Numerics.Vector3.UnitX;
          var u = System.Numerics.Vector3.Normalize(System.Numerics.Vector3.Cross(a, helper));
          return (u, System.Numerics.Vector3.Cross(a, u));
     }

     /// <summary>Line segments for the viewport to draw, one axis at a time, in the axis's color:
     /// a shaft tipped with an arrowhead for Move, a shaft with a little box at its end for Scale,
     /// a 64-gon ring per axis for Rotate.</summary>
     public List<(System.Numerics.Vector3 Color, System.Numerics.Vector3[] Segments)> Build(float camDist)
     {
          var result = new List<(System.Numerics.Vector3, System.Numerics.Vector3[])>();
          if (!Active) return result;
          var size = SizeFor(camDist);
          var o = Node!.WorldMatrix.Translation;
          for(int a = 0; a < 3; a++)
          {
               var color = a == Hot || a == _axis ? Yellow : Colors[a];
               var dir = Axes[a]; var (u, v) = Perp(dir);
               var segs = new List<System.Numerics.Vector3>();
               if(Mode == TransformMode.Rotate)
               {
                    for(int i = 0; i < 64; i++)
                    {
                         float t0 = MathF.Tau * i / 64, t1 = MathF.Tau * (i + 1) / 64;
                         segs.Add(o + (u * MathF.Cos(t0) + v * MathF.Sin(t0)) * size);
                         segs.Add(o + (u * MathF.Cos(t1) + v * MathF.Sin(t1)) * size);
                    }
               }
               else
               {
                    var end = o + dir * size;
                    float h = size * 0.07f;
                    System.Numerics.Vector3 Corner(int i) => end + dir * ((i & 1) != 0 ? h : -h)
                         + u * ((i & 2) != 0 ? h : -h) + v * ((i & 4) != 0 ? h : -h);
                    segs.Add(o); segs.Add(end);
                    if(Mode == TransformMode.Move)
                    {
                         var tip = end - dir * (h * 2.5f);
                         foreach(var d in new[] { u, -u, v, -v }) { segs.Add(end); segs.Add(tip + d * h); }
                    }
                    else
                    {
                         for(int i = 0; i < 8; i++)
                              for(int bit = 0; bit < 3; bit++)
                                   if((i >> bit & 1) == 0) { segs.Add(Corner(i)); segs.Add(Corner(i | 1 << bit)); }
                    }
               }
               result.Add((color, segs.ToArray()));
          }
          return result;
     }

     /// <summary>Which axis' grip the ray goes through, or -1: for Move and Scale the picked
     /// shaft has to come within a small distance of the ray itself, and for Rotate the picked
     /// ring spot has to sit near the circle rather than just anywhere on its plane. The nearest hit wins.</summary>
     public int HitTest(Ray ray, float camDist)
     {
          if(!Active) return -1;
          var size = SizeFor(camDist);
          float tol = camDist * 0.025f;
          var o = Node!.WorldMatrix.Translation;
          int best = -1;
          float bestT = float.MaxValue;
          for(int a = 0; a < 3; a++)
          {
               float t;
               if(Mode == TransformMode.Rotate)
               {
                    if(!RayPlane(ray, o, Axes[a], out t) || t < 0) continue;
                    if(MathF.Abs(((ray.Origin + ray.Direction * t) - o).Length() - size) >= tol) continue;
               }
               else if(RaySegment(ray, o, Axes[a], size, out t) >= tol) continue;
               if(t < bestT) { bestT = t; best = a; }
          }
          return best;
     }

     /// <summary>Starts a drag along or around axis <paramref name="axis"/>; false when nothing
     /// can be dragged (no tool, nothing selected, or the ray runs along the axis).</summary>
     public bool Begin(int axis, Ray ray, float camDist)
     {
          if(!Active) return false;
          var node = Node!;
          _origin = node.WorldMatrix.Translation;
          _startPos = node.Position; _startRot = node.Rotation; _startScale = node.Scale;
          ExtraStarts = Extras.Where(e => e != node).Select(e => (e, Xform.From(e))).ToList();
          _pivot = ExtraStarts.Aggregate(_startPos, (a, x) => a + x.Start.Position) / (ExtraStarts.Count + 1);
          _startSize = SizeFor(camDist);
          if(!Param(ray, axis, out _startParam)) return false;
          _axis = axis;
          return true;
     }

     /// <summary>Where the ray is along the axis line (Move/Scale) or the angle around it
     /// (Rotate). False when the ray runs along the axis or parallel to the ring's plane,
     /// which determines no param at all.</summary>
     private bool Param(Ray ray, int axis, out float param)
     {
          if(Mode == TransformMode.Rotate)
          {
               param = 0f;
               // Rings lie in the plane - intersect the ray with it, then measure the angle of the
               // hit around the center: a plain line-param would track the cursor's along-axis drift
               // instead, calling a sideways mouse move around the ring "no rotation at all".
               var a = Axes[axis];
               if(!RayPlane(ray, _origin, a, out float t)) return false;
               var (u, v) = Perp(a); var hit = ray.Origin + ray.Direction * t - _origin;
               param = MathF.Atan2(System.Numerics.Vector3.Dot(hit, v), System.Numerics.Vector3.Dot(hit, u));
               return true;
          }
          return RayLineParam(ray, _origin, Axes[axis], out param);
     }

     /// <summary>Moves along the dragged axis by the ray's drift since the press, and writes the
     /// resulting placement straight into the node so whatever is built there follows while the
     /// button's still down.</summary>
     public void Update(Ray ray)
     {
          if(_axis < 0 || Node is null || !Param(ray, _axis, out float param)) return;
          var d = param - _startParam;
          if(Mode == TransformMode.Move)
          {
               float x = Get(_startPos, _axis) + d;
               if(SnapStep > 0) x = MathF.Round(x / SnapStep) * SnapStep;
               Node.Position = With(_startPos, _axis, x);
               foreach(var (e, s) in ExtraStarts) e.Position = s.Position + (Node.Position - _startPos);
          }
          else if(Mode == TransformMode.Scale)
          {
               float f = MathF.Max(0.01f, 1f + d / _startSize);
               Node.Scale = With(_startScale, _axis, Get(_startScale, _axis) * f);
               // With several selected, scale about the group's pivot so the objects spread/close
               // from one shared center instead of each from their own.
               foreach(var (e, s) in ExtraStarts)
               {
                    e.Scale = With(s.Scale, _axis, Get(s.Scale, _axis) * f);
                    e.Position = With(s.Position, _axis, Get(_pivot, _axis) + (Get(s.Position, _axis) - Get(_pivot, _axis)) * f);
               }
               if(ExtraStarts.Count > 0)
                    Node.Position = With(_startPos, _axis, Get(_pivot, _axis) + (Get(_startPos, _axis) - Get(_pivot, _axis)) * f);
          }
          else if(Mode == TransformMode.Rotate)
          {
               if(SnapStep > 0)
               {
                    var step = MathF.PI / 12;      // 15 degrees
                    d = MathF.Round(d / step) * step;
               }
               Node.Rotation = System.Numerics.Quaternion.CreateFromAxisAngle(Axes[_axis], d) * _startRot;
               // Several selected rotate as one about the pivot, each object also turning in place.
               var rot = System.Numerics.Quaternion.CreateFromAxisAngle(Axes[_axis], d);
               foreach(var (e, s) in ExtraStarts)
               {
                    e.Rotation = rot * s.Rotation;
                    e.Position = _pivot + System.Numerics.Vector3.Transform(s.Position - _pivot, rot);
               }
               if(ExtraStarts.Count > 0)
                    Node.Position = _pivot + System.Numerics.Vector3.Transform(_startPos - _pivot, rot);
          }
     }

     /// <summary>Stops the drag without changing what's already been written into the node:
     /// whether to keep that or put <see cref="Begin"/>'s captured placement back is the host's call.</summary>
     public void End() { _axis = -1; Hot = -1; }

     /// <summary>Where the ray meets the plane through <paramref name="point"/> with that normal,
     /// or false when it runs parallel to it.</summary>
     private static bool RayPlane(Ray r, System.Numerics.Vector3 point, System.Numerics.Vector3 normal, out float t)
     {
          float denom = System.Numerics.Vector3.Dot(r.Direction, normal);
          if(MathF.Abs(denom) < 1e-6f) { t = 0; return false; }
          t = System.Numerics.Vector3.Dot(point - r.Origin, normal) / denom;
          return true;
     }
     /// <summary>The line parameter where the ray and the line pass closest: the standard skew-line
     /// solution. False when they're parallel to each other.</summary>
     private static bool RayLineParam(Ray r, System.Numerics.Vector3 p, System.Numerics.Vector3 u, out float tc)
     {
          var w = r.Origin - p;
          float bv = System.Numerics.Vector3.Dot(r.Direction, u), d = System.Numerics.Vector3.Dot(r.Direction, w), e = System.Numerics.Vector3.Dot(u, w);
          float den = 1 - bv * bv;
          tc = 0;
          if(MathF.Abs(den) < 1e-6f) return false;
          tc = (e - bv * d) / den;
          return true;
     }
     /// <summary>How far off a ray, in front of its origin, passes the segment from <paramref name="p"/>
     /// along <paramref name="u"/> for <paramref name="len"/> - and the parameter of that ray point.</summary>
     private static float RaySegment(Ray r, System.Numerics.Vector3 p, System.Numerics.Vector3 u, float len, out float t)
     {
          RayLineParam(r, p, u, out float tc);
          tc = Math.Clamp(tc, 0f, len);
          var near = p + u * tc;
          t = MathF.Max(0f, System.Numerics.Vector3.Dot(near - r.Origin, r.Direction));
          return System.Numerics.Vector3.Distance(r.Origin + r.Direction * t, near);
     }
}
