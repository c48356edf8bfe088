/*
 * Turns editable meshes, each placed by a world matrix, into Manifold solids, runs union,
 * difference or intersection between them, and unpacks the result into an editable mesh again.
 * ToSolid moves every vertex into world space, welds vertices that round to the same 1e-4 grid
 * cell, flips winding under mirroring matrices and drops collapsed triangles. Apply and ToSolid
 * both throw when Manifold reports an error. When any input has vertex colors, each vertex carries
 * them as three extra properties, with white or a chosen fill for meshes that have none. RunBig
 * runs such work on its own large-stack thread.
 */
using System.Threading.Tasks;

namespace lorveTra;

/// <summary>
/// Difference has the same value as Subtract, so Apply treats the two identically.
/// </summary>
public enum BoolOp { Union, Subtract, Intersect, Difference = Subtract }

/// <summary>Volumetric set operations between solids, backed by Manifold.
/// Inputs are meshes with their world matrices; results become plain editable meshes again.</summary>
public static class MeshBoolean
{
     /// <summary>
     /// The message used by every exception thrown here, from ToSolid and from Apply.
     /// </summary>
     private const string Failed = "The shapes couldn't be combined. Check that they are closed (watertight).";
     private const float ShadingCrease = 35f;

     /// <summary>Applies <paramref name="op"/> left to right over the solids, each given with its
     /// world matrix; input that can't be combined makes it throw.</summary>
     public static EditMesh? Boolean(
               IReadOnlyList<(EditMesh Mesh, System.Numerics.Matrix4x4 World)> inputs, BoolOp op, IProgress<double>? progress = null)
     {
          if(inputs.Count == 0) return null;
          // Each input is budgeted 2 units: the first conversion ticks 1 and each later
          // convert-and-combine ticks 2. With 3 inputs, 5 of 6 units are spent before Finish
          // covers the conversion back.
          var wp = new WorkProgress(progress, 2 * inputs.Count);
          // If any one input has colors, every solid carries 6 properties; inputs without colors
          // are filled with white.
          bool colored = System.Linq.Enumerable.Any(inputs, i => i.Mesh.VertexColors is not null);
          var acc = ToSolid(inputs[0].Mesh, inputs[0].World, colored, System.Numerics.Vector3.One);
          wp.Tick();
          for(int i = 1; i < inputs.Count; i++)
          {
               acc = Apply(acc, ToSolid(inputs[i].Mesh, inputs[i].World, colored, System.Numerics.Vector3.One), op);
               wp.Tick(2);
          }
          var combined = ToEdit(acc, colored);
          wp.Finish();
          return combined;
     }

     /// <summary>Unions all solids, then subtracts the holes. The holes take the solids' average
     /// color, so the cutout wears the solids' color instead of the holes' own.</summary>
     public static EditMesh? Combine(
               IReadOnlyList<(EditMesh Mesh, System.Numerics.Matrix4x4 World)> solids,
               IReadOnlyList<(EditMesh Mesh, System.Numerics.Matrix4x4 World)> holes, IProgress<double>? progress = null)
     {
          if(solids.Count == 0) return null;
          var wp = new WorkProgress(progress, 2 * (solids.Count + holes.Count));
          bool colored = System.Linq.Enumerable.Any(solids, s => s.Mesh.VertexColors is not null);
          // Averaged per vertex: two colored vertices (1,0,0) and (0,0,1) give a fill of
          // (0.5,0,0.5).
          var fill = colored ? AverageColor(solids) : System.Numerics.Vector3.One;
          var acc = ToSolid(solids[0].Mesh, solids[0].World, colored, System.Numerics.Vector3.One);
          wp.Tick();
          for(int i = 1; i < solids.Count; i++)
          {
               acc = Apply(acc, ToSolid(solids[i].Mesh, solids[i].World, colored, System.Numerics.Vector3.One), BoolOp.Union);
               wp.Tick(2);
          }
          foreach(var h in holes)
          {
               // The hole is rebuilt with null in place of colors, so ToSolid paints every hole
               // vertex with fill.
               acc = Apply(acc, ToSolid(new(h.Mesh.Positions, h.Mesh.Indices, null), h.World, colored, fill), BoolOp.Subtract);
               wp.Tick(2);
          }
          var combined = ToEdit(acc, colored);
          wp.Finish();
          return combined;
     }

     /// <summary>True when the two solids share volume.</summary>
     public static bool Overlaps(
          EditMesh a, System.Numerics.Matrix4x4 aWorld, EditMesh b, System.Numerics.Matrix4x4 bWorld)
     {
          // Colors are left out, since only the shared volume is tested.
          var sa = ToSolid(a, aWorld, false, System.Numerics.Vector3.One);
          var sb = ToSolid(b, bWorld, false, System.Numerics.Vector3.One);
          // Apply throws on a Manifold error, so Overlaps can throw rather than return false.
          return !Apply(sa, sb, BoolOp.Intersect).IsEmpty();
     }
     /// <summary>Runs <paramref name="work"/> on a thread with a 512 MiB stack and hands back a task
     /// that completes when it does. The throwaway thread returns its stack pages to the OS when it
     /// finishes, unlike a threadpool thread that would keep the high-water mark for good.</summary>
     public static Task<T> RunBig<T>(System.Func<T> work)
     {
          var tcs = new System.Threading.Tasks.TaskCompletionSource<T>();
          new System.Threading.Thread(() =>
          {
               // Exceptions from work are routed into the task instead of escaping the thread.
               try { tcs.SetResult(work()); } catch(System.Exception e) { tcs.SetException(e); }
          }, 512 * 1024 * 1024) { IsBackground = true }.Start();
          return tcs.Task;
     }

     internal static ManifoldSharp.Manifold Apply(ManifoldSharp.Manifold a, ManifoldSharp.Manifold b, BoolOp op)
     {
          // Any op other than Union or Subtract falls through to Intersection.
          var r = op switch
          {
               BoolOp.Union => a.Union(b),
               BoolOp.Subtract => a.Difference(b),
               _ => a.Intersection(b)
          };
          if(r.Status() != ManifoldSharp.Error.NoError) throw new System.InvalidOperationException(Failed);
          return r;
     }

     private static System.Numerics.Vector3 AverageColor(
          IEnumerable<(EditMesh Mesh, System.Numerics.Matrix4x4 World)> inputs)
     {
          var sum = System.Numerics.Vector3.Zero;
          int n = 0;
          foreach(var i in inputs)
               if(i.Mesh.VertexColors is { } cs) { foreach(var c in cs) { sum += c; n++; } }
          return n > 0 ? sum / n : System.Numerics.Vector3.One;
     }

     private static ManifoldSharp.Manifold ToSolid(
          EditMesh mesh, System.Numerics.Matrix4x4 world, bool colored, System.Numerics.Vector3 fill)
     {
          var pos = mesh.Positions; var idx = mesh.Indices; var cols = mesh.VertexColors;
          // Vertex properties are XYZ, then RGB when colored; the stride must match what ToEdit
          // reads back.
          var mesh2 = new ManifoldSharp.MeshGL { NumProp = 3 };
          if(colored) mesh2.NumProp = 6;
          var remap = new int[pos.Length];
          // Maps each rounded position to the first vertex index seen there.
          var firstAt = new Dictionary<(long, long, long), int>();
          for(int i = 0; i < pos.Length; i++)
          {
               var v = System.Numerics.Vector3.Transform(pos[i], world);
               // Vertices within 1e-4 of the Z=0 plane are placed exactly on it.
               if(MathF.Abs(v.Z) < 1e-4f) v.Z = 0;
               mesh2.VertProperties.Add(v.X); mesh2.VertProperties.Add(v.Y); mesh2.VertProperties.Add(v.Z);
               if(colored)
               {
                    var col = cols is not null ? cols[i] : fill;
                    mesh2.VertProperties.Add(col.X); mesh2.VertProperties.Add(col.Y); mesh2.VertProperties.Add(col.Z);
               }
               // Rounds to a 1e-4 grid: x = 0.12344 and x = 0.12341 both give 1234 and weld
               // together.
               var key = ((long) Math.Round(v.X * 1e4), (long) Math.Round(v.Y * 1e4), (long) Math.Round(v.Z * 1e4));
               // The merge lists tell Manifold that vertex i is the same as f; triangles keep
               // their original indices.
               if(firstAt.TryGetValue(key, out int f)) { remap[i] = f; mesh2.MergeFromVert.Add((uint) i); mesh2.MergeToVert.Add((uint) f); }
               else { firstAt[key] = i; remap[i] = i; }
          }
          // A negative determinant mirrors the mesh, which would turn faces inside out; swapping
          // two corners restores the winding.
          bool reflected = world.GetDeterminant() < 0;
          // A trailing index group shorter than three is ignored.
          for(int i = 0; i + 2 < idx.Length; i += 3)
          {
               int a = idx[i], b = idx[i + 1], c = idx[i + 2];
               if(reflected) (b, c) = (c, b);
               // Drops triangles where any two corners weld to the same vertex, since they have no
               // area.
               if(remap[a] != remap[b] && remap[b] != remap[c] && remap[a] != remap[c])
                    { mesh2.TriVerts.Add((uint) a); mesh2.TriVerts.Add((uint) b); mesh2.TriVerts.Add((uint) c); }
          }
          // A mesh with no usable triangles becomes an empty solid instead of an error.
          if(mesh2.TriVerts.Count == 0) return ManifoldSharp.Manifold.Empty();
          var m = ManifoldSharp.Manifold.FromMeshGL(mesh2);
          // When the plain construction reports an error, the robust builder is tried on the same
          // data.
          if(m.Status() != ManifoldSharp.Error.NoError) m = ManifoldSharp.Manifold.FromMeshGLRobust(mesh2);
          return m.Status() != ManifoldSharp.Error.NoError ? throw new System.InvalidOperationException(Failed) : m;
     }

     private static EditMesh? ToEdit(ManifoldSharp.Manifold solid, bool colored)
     {
          var m = solid.GetMeshGL();
          int stride = (int) m.NumProp;
          // Colors are read only when requested and the result actually carries at least 6
          // properties.
          bool withCols = colored && stride >= 6;
          // For example, 60 floats at stride 6 give 10 vertices.
          int n = m.VertProperties.Count / stride;
          var pos = new System.Numerics.Vector3[n];
          var cols = withCols ? new System.Numerics.Vector3[n] : null;
          for(int v = 0; v < n; v++)
          {
               int o = v * stride;
               pos[v] = new(m.VertProperties[o], m.VertProperties[o + 1], m.VertProperties[o + 2]);
               if(cols is not null) cols[v] = new(m.VertProperties[o + 3], m.VertProperties[o + 4], m.VertProperties[o + 5]);
          }
          var idx = new int[m.TriVerts.Count];
          for(int i = 0; i < idx.Length; i++) idx[i] = (int) m.TriVerts[i];
          // An empty result yields null; otherwise the mesh is passed to Generators.Finish with
          // the shading crease and exact welding.
          return idx.Length == 0 ? null : Generators.Finish(pos, idx, ShadingCrease, cols, exactWeld: true);
     }
}
