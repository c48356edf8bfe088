using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace lorveTra;

/// <summary>
/// Core sculpting: stroke-model CSG and brush deformations, all on plain
/// triangle soup (verts + tris). Operations first weld the mesh into one
/// shared vertex per position and colour, then edit that pool.
/// </summary>
public static class SculptEngine
{
	const float SmoothCos = 0.766f; // ~40° feature angle for solidify smoothing

	public static string Label( SculptTool t ) => t switch
	{
		SculptTool.Carve => "Carve",
		SculptTool.Add => "Add",
		SculptTool.Pull => "Pull/Push",
		SculptTool.Simplify => "Simplify",
		SculptTool.Smooth => "Smooth",
		SculptTool.Fix => "Fix surface",
		SculptTool.Flatten => "Flatten",
		SculptTool.Inflate => "Inflate/Deflate",
		SculptTool.Crease => "Crease/Sharpen",
		SculptTool.Pinch => "Pinch",
		SculptTool.Relax => "Relax edges",
		SculptTool.Grab => "Grab/Move",
		_ => "Fill hole",
	};

	public static string Help( SculptTool t ) => t switch
	{
		SculptTool.Carve => "Carve: removes material under the brush. Hold Shift to add instead.",
		SculptTool.Add => "Add: builds material up under the brush. Hold Shift to carve instead.",
		SculptTool.Pull => "Pull/Push: moves the surface out along its normal by the Distance value. Hold Shift to push it in.",
		SculptTool.Simplify => "Simplify: smooths the surface and flattens spikes under the brush. Strength sets how far it moves.",
		SculptTool.Smooth => "Smooth: relaxes bumps and roughness under the brush. Strength sets how much it softens.",
		SculptTool.Flatten => "Flatten: flattens the surface under the brush onto a plane through the first point of the stroke.",
		SculptTool.Inflate => "Inflate/Deflate: moves the surface under the brush in by the Distance value. Hold Shift to move it out.",
		SculptTool.Crease => "Crease/Sharpen: pulls the surface toward the stroke line to make a sharper edge.",
		SculptTool.Pinch => "Pinch: draws the surface toward the brush centre to form a rounded nub.",
		SculptTool.Relax => "Relax edges: softens only sharp edges and creases under the brush, leaving flat faces alone.",
		SculptTool.Grab => "Grab/Move: drag from the start point to the end point to move the area under the brush.",
		SculptTool.Fill => "Fill hole: closes open holes under the brush so the body becomes watertight.",
		_ => "Fix surface: click to place dots around a bump (drag a dot to move it), then press Strong, Medium, Small or Custom to smooth the area inside them.",
	};

	public static bool UsesBrushShape( SculptTool t ) => t is SculptTool.Carve or SculptTool.Add;
	public static bool UsesDepth( SculptTool t ) => t is SculptTool.Carve or SculptTool.Add or SculptTool.Pull or SculptTool.Inflate;
	public static bool UsesStrength( SculptTool t ) => t is SculptTool.Simplify or SculptTool.Smooth or SculptTool.Flatten
		or SculptTool.Crease or SculptTool.Pinch or SculptTool.Relax;
	public static bool UsesSmoothStroke( SculptTool t ) => t is SculptTool.Carve or SculptTool.Add or SculptTool.Pull or SculptTool.Inflate;
	public static bool IsPushLike( SculptTool t ) => t is SculptTool.Pull or SculptTool.Simplify or SculptTool.Smooth;
	/// <summary>Does running this tool report progress?</summary>
	public static bool ReportsProgress( SculptTool t ) => !IsPushLike( t ) && t != SculptTool.Fill;

	/// <summary>Apply one stroke. Sculpt tools move the subdivided vertex pool
	/// under the brush; Carve/Add run the stroke's solid through the mesh
	/// boolean and return a fresh mesh.</summary>
	public static EditMesh Run( SculptTool tool, EditMesh src, IReadOnlyList<StrokePt> pts, SculptOptions o,
		System.IProgress<double> progress = null )
	{
		if ( pts.Count == 0 ) throw new System.InvalidOperationException( "Empty stroke." );
		float str = System.Math.Clamp( o.Strength, 0, 1 );

		if ( tool is SculptTool.Carve or SculptTool.Add )
			return CarveAdd( src, pts, o, progress );

		if ( tool == SculptTool.Pull )
			return PushPull( src, pts, o );

		if ( tool == SculptTool.Smooth )
			return Relax( src, pts, o.Size, str, false );
		if ( tool == SculptTool.Simplify )
			return Relax( src, pts, o.Size, str, true );
		if ( tool == SculptTool.Fill )
			return FillHole( src, pts, o.Size / 2 );
		if ( tool == SculptTool.Grab && pts.Count < 2 )
			throw new System.InvalidOperationException( "Drag to move the area." );

		var p = MakePatch( Weld( src ), pts, o.Size / 2, 4,
			segments: tool == SculptTool.Inflate && o.Smooth );
		progress?.Report( 0.3 );

		switch ( tool )
		{
			case SculptTool.Flatten: // pinch the area onto a plane
				{
					var pl = pts[0].P; var nn = pts[0].N;
					for ( var i = 0; i < p.Wt.Length; i++ )
						if ( p.Wt[i] != 0 )
							p.P[i] -= nn * (Vector3.Dot( p.P[i] - pl, nn ) * p.Wt[i] * str);
				}
				break;
			case SculptTool.Grab: // translate
				{
					var d = pts[^1].P - pts[0].P;
					for ( var i = 0; i < p.Wt.Length; i++ )
						if ( p.Wt[i] != 0 ) p.P[i] += d * p.Wt[i];
				}
				break;
			case SculptTool.Inflate: // uniform offset; smooth = along one reference normal
				{
					float sg = o.Depth * (o.Add ? 1 : -1);
					for ( var i = 0; i < p.Wt.Length; i++ )
					{
						if ( p.Wt[i] == 0 ) continue;
						var n = o.Smooth && pts.Count > 1
							? StrokeNormal( p.P[i], pts ) : pts[0].N;
						p.P[i] += n * (sg * p.Wt[i]);
					}
				}
				break;
			case SculptTool.Crease: // pull in toward the stroke line
				for ( var i = 0; i < p.Wt.Length; i++ )
				{
					if ( p.Wt[i] == 0 ) continue;
					var nearest = NearestOnPath( p.P[i], pts );
					p.P[i] += (nearest - p.P[i]) * (p.Wt[i] * str * 0.5f);
				}
				break;
			case SculptTool.Pinch: // draw toward the nearest sample, in its tangent plane
				for ( var i = 0; i < p.Wt.Length; i++ )
				{
					if ( p.Wt[i] == 0 ) continue;
					var pt = pts[NearestIndex( p.P[i], pts )];
					var d = pt.P - p.P[i];
					d -= pt.N * Vector3.Dot( d, pt.N ); // stay in the tangent plane
					p.P[i] += d * (p.Wt[i] * str * 0.5f);
				}
				break;
			case SculptTool.Relax:
				RelaxEdges( p, str ); break;
			default: throw new System.InvalidOperationException( "Unsupported tool." );
		}
		progress?.Report( 0.8 );
		return Finish( p.P, p.S.T, p.S.C );
	}

	/// <summary>Paint a stroke. Crisp mode colours each triangle whose centroid
	/// is under the brush, on its own split vertices, so the stroke edge is a
	/// hard line; feather blends vertex colours with a smooth falloff.</summary>
	public static EditMesh Paint( EditMesh src, IReadOnlyList<StrokePt> pts, float radius, float strength,
		Vector3 color, Vector3 baseColor, bool feather, System.IProgress<double> progress = null )
	{
		if ( pts.Count == 0 ) throw new System.InvalidOperationException( "Empty stroke." );
		float t = System.Math.Clamp( strength, 0, 1 );
		float r = MathF.Max( radius, 0.05f );
		var s = Weld( src );
		progress?.Report( 0.1 );
		s.C ??= System.Linq.Enumerable.Repeat( baseColor, s.V.Count ).ToList();
		Bounds( pts, r, out var lo, out var hi );
		// Feather wants smooth falloff across faces; plain needs tri by tri cutting
		Subdivide( s, lo, hi, MathF.Max( r / 3, 0.05f ), null );
		progress?.Report( 0.6 );
		var C = s.C;
		// crisp: cut at the stroke distance; feather: per-vertex smoothstep blend
		if ( !feather )
		{
			var flag = new bool[s.T.Count / 3];
			for ( var i = 0; i < flag.Length; i++ )
			{
				var c = (s.V[s.T[i * 3]] + s.V[s.T[i * 3 + 1]] + s.V[s.T[i * 3 + 2]]) / 3;
				if ( InBox( c, lo, hi ) && PolylineDistance( c, pts ) < r ) flag[i] = true;
			}
			progress?.Report( 0.9 );
			return Finish( Crisp( s, flag, v => Vector3.Lerp( C[v], color, t ) ) );
		}
		for ( var i = 0; i < s.V.Count; i++ )
		{
			var p = s.V[i];
			if ( !InBox( p, lo, hi ) ) continue;
			var d = PolylineDistance( p, pts );
			if ( d >= r ) continue;
			C[i] = Vector3.Lerp( C[i], color, Smoothstep( d, r ) * t );
		}
		progress?.Report( 0.9 );
		return Finish( s );
	}

	/// <summary>Colour-fill: paint the whole region around a seed triangle whose
	/// faces all lie parallel to the clicked face (within the tolerance).
	/// Flood-fills on an edge-normal-angle criterion, so a cube face's two
	/// triangles fill together while the sides stop the fill.</summary>
	public static EditMesh FillRegion( EditMesh src, int seedTri, Vector3 color, Vector3 baseColor,
		float toleranceDeg = 5, System.IProgress<double> progress = null )
	{
		toleranceDeg = System.Math.Clamp( toleranceDeg, 0.5f, 85 );
		var triCount = src.TriangleCount;
		if ( seedTri < 0 || seedTri >= triCount )
			throw new System.InvalidOperationException( "No face under the cursor." );
		var pos = src.Positions;
		var idx = src.Indices;
		var canon = src.Canon(); // shared edges across split vertices
		// Unit normals
		var normals = new Vector3[triCount];
		var areas = new float[triCount];
		for ( var t = 0; t < triCount; t++ )
		{
			var i0 = idx[t * 3]; var i1 = idx[t * 3 + 1]; var i2 = idx[t * 3 + 2];
			var cross = Vector3.Cross( pos[i1] - pos[i0], pos[i2] - pos[i0] );
			normals[t] = cross.LengthSquared() > 1e-18f ? Vector3.Normalize( cross ) : Vector3.Zero;
			areas[t] = cross.Length() * 0.5f;
		}
		var seedNormal = normals[seedTri];
		if ( seedNormal == Vector3.Zero )
			throw new System.InvalidOperationException( "The face under the cursor is degenerate." );
		// Canonical edge -> adjacent triangles
		var edgeTris = new Dictionary<(int, int), List<int>>();
		for ( var t = 0; t < triCount; t++ )
			for ( var k = 0; k < 3; k++ )
			{
				var a = canon[idx[t * 3 + k]]; var b = canon[idx[t * 3 + (k + 1) % 3]];
				if ( a == b ) continue;
				var key = a < b ? (a, b) : (b, a);
				if ( !edgeTris.TryGetValue( key, out var lst ) ) edgeTris[key] = lst = new List<int>( 2 );
				lst.Add( t );
			}
		progress?.Report( 0.2 );
		// Flood fill: a neighbour joins if its normal agrees with the plane
		// direction within the tolerance (either direction)
		var minDot = MathF.Cos( toleranceDeg * MathF.PI / 180 );
		bool[] Flood( Vector3 direction )
		{
			var m = new bool[triCount];
			var q = new Queue<int>();
			m[seedTri] = true; q.Enqueue( seedTri );
			while ( q.Count > 0 )
			{
				var t = q.Dequeue();
				for ( var k = 0; k < 3; k++ )
				{
					var a = canon[idx[t * 3 + k]]; var b = canon[idx[t * 3 + (k + 1) % 3]];
					if ( a == b ) continue;
					foreach ( var n in edgeTris[a < b ? (a, b) : (b, a)] )
					{
						if ( m[n] || MathF.Abs( Vector3.Dot( normals[n], direction ) ) < minDot ) continue;
						m[n] = true; q.Enqueue( n );
					}
				}
			}
			return m;
		}
		var sel = Flood( seedNormal );
		// Refine: the true plane normal is the (signed, area-weighted) mean of
		// the region, which the seed click only estimated
		for ( var pass = 0; pass < 2; pass++ )
		{
			var avg = Vector3.Zero;
			for ( var t = 0; t < triCount; t++ )
				if ( sel[t] )
					avg += normals[t] * (Vector3.Dot( normals[t], seedNormal ) < 0 ? -areas[t] : areas[t]);
			if ( avg.LengthSquared() < 1e-18f ) break;
			sel = Flood( Vector3.Normalize( avg ) );
		}
		progress?.Report( 0.6 );
		// Duplicate the selected faces' vertices with the paint colour; the rest
		// of the shape keeps its own colours.
		var vp = new List<Vector3>( pos );
		var vc = new List<Vector3>( src.VertexColors ?? System.Linq.Enumerable.Repeat( baseColor, pos.Length ).ToArray() );
		var ni = (int[])idx.Clone();
		var remap = new Dictionary<int, int>();
		for ( var t = 0; t < triCount; t++ )
		{
			if ( !sel[t] ) continue;
			for ( var k = 0; k < 3; k++ )
			{
				var v = idx[t * 3 + k];
				if ( !remap.TryGetValue( v, out var nv ) ) { nv = vp.Count; vp.Add( pos[v] ); vc.Add( color ); remap[v] = nv; }
				ni[t * 3 + k] = nv;
			}
		}
		progress?.Report( 0.9 );
		var used = new bool[vp.Count];
		foreach ( var u in ni ) used[u] = true;
		var compact = new int[vp.Count];
		var cp = new List<Vector3>();
		var cc = new List<Vector3>();
		for ( var i = 0; i < vp.Count; i++ )
		{
			if ( !used[i] ) continue;
			compact[i] = cp.Count; cp.Add( vp[i] ); cc.Add( vc[i] );
		}
		for ( var i = 0; i < ni.Length; i++ ) ni[i] = compact[ni[i]];
		return new EditMesh( cp.ToArray(), ni, cc.ToArray() );
	}

	/// <summary>Give each flagged triangle its own copies of its vertices,
	/// coloured by <paramref name="paint"/>; unflagged triangles keep theirs.</summary>
	static Soup Crisp( Soup s, bool[] flagged, Func<int, Vector3> paint )
	{
		var V = new List<Vector3>( s.V );
		var C = new List<Vector3>( s.C );
		var T = new List<int>( s.T.Count );
		var split = new Dictionary<int, int>();
		for ( var t = 0; t < flagged.Length; t++ )
			for ( var k = 0; k < 3; k++ )
			{
				var v = s.T[t * 3 + k];
				if ( !flagged[t] ) { T.Add( v ); continue; }
				if ( !split.TryGetValue( v, out var nv ) )
				{
					nv = V.Count; V.Add( s.V[v] ); C.Add( paint( v ) ); split[v] = nv;
				}
				T.Add( nv );
			}
		return new Soup { V = V, T = T, C = C };
	}

	static EditMesh CarveAdd( EditMesh src, IReadOnlyList<StrokePt> pts, SculptOptions o,
		System.IProgress<double> progress = null )
	{
		// Carve/Add act on the welded version of the mesh.
		if ( !src.IsClosed() )
			throw new System.InvalidOperationException( "Carve and Add need a closed (watertight) shape; this one has open edges." );
		var cur = ToMesh( Weld( src ) );
		var brush = BrushPoints( o.Brush, o.Size, o.Depth, o.Add );
		var tol = 1e-5f * MathF.Max( o.Size, 1 );
		// A smoothed stroke is thinned to its significant samples.
		if ( o.Smooth && pts.Count > 2 )
			pts = SimplifyStroke( pts, MathF.Max( o.Size * 0.1f, 0.05f ) );
		// Each brush stamp at a sample position; with Smooth, consecutive
		// stamps merge into capsule pieces.
		var stamps = pts.Select( p =>
		{
			var rot = FromZ( p.N );
			return brush.Select( b => Vector3.Transform( b, rot ) + p.P ).ToArray();
		} ).ToList();
		var ptC = cur.VertexColors == null ? null
			: SurfaceColorsAt( cur, pts.Select( p => p.P ).ToList() );
		EditMesh Tinted( EditMesh piece, Vector3 c ) =>
			ptC != null ? new EditMesh( piece.Positions, piece.Indices,
				System.Linq.Enumerable.Repeat( c, piece.Positions.Length ).ToArray() ) : piece;
		var pieces = new List<EditMesh>();
		if ( o.Smooth && stamps.Count > 1 )
		{// Stabilised curve: segment hulls between neighbouring stamps,
		 // tinted with the blend of their end colours.
			for ( var i = 0; i + 1 < stamps.Count; i++ )
			{
				var seg = SculptEngine.Hull.Build(
					stamps[i].Concat( stamps[i + 1] ).ToList(), tol );
				if ( seg != null )
					pieces.Add( ptC != null ? Tinted( seg, (ptC[i] + ptC[i + 1]) * 0.5f ) : seg );
			}
		}
		else
		{// Per-sample stamps, each in its own colour.
			for ( var i = 0; i < stamps.Count; i++ )
			{
				var hull = SculptEngine.Hull.Build( stamps[i].ToList(), tol );
				if ( hull != null ) pieces.Add( ptC != null ? Tinted( hull, ptC[i] ) : hull );
			}
		}
		if ( pieces.Count == 0 )
			throw new System.InvalidOperationException( "The brush is too small to cut with." );

		var prog = new WorkProgress( progress, pieces.Count );
		var merged = cur;
		var touchedRef = false;
		foreach ( var piece in pieces )
		{
			var result = SculptEngine.ApplyPiece( merged, piece, o.Add, ref touchedRef );
			if ( result == null ) throw new System.InvalidOperationException( "The stroke removed the whole solid." );
			merged = result;
			prog.Tick( 1 );
		}
		prog.Finish();
		if ( !touchedRef ) throw new System.InvalidOperationException( "The brush doesn't touch the body." );
		return Finish( Weld( merged, exact: true ) );
	}

	/// <summary>Accumulate one brush piece onto the result.</summary>
	static EditMesh ApplyPiece( EditMesh cur, EditMesh brush, bool add, ref bool touchedRef )
	{
		// Quick AABB check for whether the mesh is touched at all.
		var lo = new Vector3( float.MaxValue ); var hi = new Vector3( float.MinValue );
		foreach ( var v in brush.Positions ) { lo = Vector3.Min( lo, v ); hi = Vector3.Max( hi, v ); }
		var eps = (hi - lo).Length() * 0.01f;
		lo -= new Vector3( eps ); hi += new Vector3( eps );
		var pos = cur.Positions;
		var idx = cur.Indices;
		var touched = false;
		for ( var t = 0; t < idx.Length && !touched; t += 3 )
		{
			var a = pos[idx[t]]; var b = pos[idx[t + 1]]; var c = pos[idx[t + 2]];
			var mn = Vector3.Min( a, Vector3.Min( b, c ) ); var mx = Vector3.Max( a, Vector3.Max( b, c ) );
			touched = mn.X <= hi.X && mx.X >= lo.X && mn.Y <= hi.Y && mx.Y >= lo.Y && mn.Z <= hi.Z && mx.Z >= lo.Z;
		}
		if ( !touched && !add ) return cur; // carving air changes nothing
		touchedRef = true;
		if ( !touched )
		{// disjoint union
			var np = pos.Length;
			var npos = new List<Vector3>( pos );
			npos.AddRange( brush.Positions );
			var nidx = new List<int>( idx );
			nidx.AddRange( brush.Indices.Select( i => i + np ) );
			var ncol = cur.VertexColors == null ? null : new List<Vector3>( cur.VertexColors );
			ncol?.AddRange( brush.VertexColors ?? System.Linq.Enumerable.Repeat( Vector3.One, brush.Positions.Length ) );
			return CompactMesh( npos, nidx, ncol );
		}
		return MeshBoolean.Boolean(
			new[] { (cur, Matrix4x4.Identity), (brush, Matrix4x4.Identity) },
			add ? BoolOp.Union : BoolOp.Difference );
	}

	/// <summary>Ramer–Douglas–Peucker over the stroke; endpoints always kept.</summary>
	static List<StrokePt> SimplifyStroke( IReadOnlyList<StrokePt> pts, float tol )
	{
		var keep = new bool[pts.Count];
		keep[0] = keep[^1] = true;
		var stack = new Stack<(int, int)>();
		stack.Push( (0, pts.Count - 1) );
		while ( stack.Count > 0 )
		{
			var (a, b) = stack.Pop();
			var seg = pts[b].P - pts[a].P;
			var seg2 = seg.LengthSquared();
			var worst = -1;
			var worstD = tol;
			for ( var i = a + 1; i < b; i++ )
			{
				var rel = pts[i].P - pts[a].P;
				var t = seg2 > 1e-12f ? Math.Clamp( Vector3.Dot( rel, seg ) / seg2, 0, 1 ) : 0;
				var d = (rel - seg * t).Length();
				if ( d > worstD ) { worstD = d; worst = i; }
			}
			if ( worst < 0 ) continue;
			keep[worst] = true;
			stack.Push( (a, worst) );
			stack.Push( (worst, b) );
		}
		var kept = new List<StrokePt>();
		for ( var i = 0; i < pts.Count; i++ ) if ( keep[i] ) kept.Add( pts[i] );
		return kept;
	}

	// ---------------------------------------------------------------- helpers

	/// <summary>Rebuild triangles referencing a subset of vertices.</summary>
	static EditMesh CompactMesh( List<Vector3> pos, List<int> idx, List<Vector3> cols = null )
	{
		var map = new Dictionary<int, int>();
		var np = new List<Vector3>();
		var nc = cols == null ? null : new List<Vector3>();
		var ti = new int[idx.Count];
		for ( var i = 0; i < idx.Count; i++ )
		{
			if ( !map.TryGetValue( idx[i], out var nv ) )
			{
				nv = np.Count; np.Add( pos[idx[i]] ); nc?.Add( cols[idx[i]] ); map[idx[i]] = nv;
			}
			ti[i] = nv;
		}
		return new EditMesh( np.ToArray(), ti, nc?.ToArray() );
	}

	/// <summary>Interpolated surface colour at the mesh point closest to each
	/// of the given points.</summary>
	static Vector3[] SurfaceColorsAt( EditMesh m, IReadOnlyList<Vector3> points )
	{
		var pos = m.Positions;
		var idx = m.Indices;
		var cols = m.VertexColors;
		var result = new Vector3[points.Count];
		System.Threading.Tasks.Parallel.For( 0, points.Count, k =>
		{
			var q = points[k];
			var bestD = float.MaxValue;
			var best = cols.Length != 0 ? cols[0] : Vector3.One;
			for ( var t = 0; t < idx.Length; t += 3 )
			{
				int i0 = idx[t], i1 = idx[t + 1], i2 = idx[t + 2];
				var a = pos[i0]; var b = pos[i1]; var c = pos[i2];
				var pad = new Vector3( MathF.Sqrt( bestD ) );
				if ( !InBox( q, Vector3.Min( a, Vector3.Min( b, c ) ) - pad, Vector3.Max( a, Vector3.Max( b, c ) ) + pad ) ) continue;
				var cp = ClosestOnTriangle( q, a, b, c, out var u, out var v );
				var d = Vector3.DistanceSquared( q, cp );
				if ( d >= bestD ) continue;
				bestD = d;
				best = cols[i0] * (1 - u - v) + cols[i1] * u + cols[i2] * v;
			}
			result[k] = best;
		} );
		return result;
	}

	/// <summary>Closest point on triangle abc to p, with its barycentric
	/// weights u (for b) and v (for c).</summary>
	static Vector3 ClosestOnTriangle( Vector3 p, Vector3 a, Vector3 b, Vector3 c, out float u, out float v )
	{
		var ab = b - a; var ac = c - a; var ap = p - a;
		float d1 = Vector3.Dot( ab, ap ), d2 = Vector3.Dot( ac, ap );
		if ( d1 <= 0 && d2 <= 0 ) { u = 0; v = 0; return a; }
		var bp = p - b;
		float d3 = Vector3.Dot( ab, bp ), d4 = Vector3.Dot( ac, bp );
		if ( d3 >= 0 && d4 <= d3 ) { u = 1; v = 0; return b; }
		var vc = d1 * d4 - d3 * d2;
		if ( vc <= 0 && d1 >= 0 && d3 <= 0 ) { u = d1 / (d1 - d3); v = 0; return a + ab * u; }
		var cp = p - c;
		float d5 = Vector3.Dot( ab, cp ), d6 = Vector3.Dot( ac, cp );
		if ( d6 >= 0 && d5 <= d6 ) { u = 0; v = 1; return c; }
		var vb = d5 * d2 - d1 * d6;
		if ( vb <= 0 && d2 >= 0 && d6 <= 0 ) { u = 0; v = d2 / (d2 - d6); return a + ac * v; }
		var va = d3 * d6 - d5 * d4;
		if ( va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0 )
		{
			var w = (d4 - d3) / (d4 - d3 + (d5 - d6));
			u = 1 - w; v = w;
			return b + (c - b) * w;
		}
		var denom = 1 / (va + vb + vc);
		u = vb * denom; v = vc * denom;
		return a + ab * u + ac * v;
	}

	static EditMesh ToMesh( Soup s ) => new( s.V.ToArray(), s.T.ToArray(), s.C?.ToArray() );

	/// <summary>Drop collapsed triangles and split each vertex into one copy per
	/// group of faces whose normals agree within the smoothing angle, so hard
	/// edges stay sharp.</summary>
	static EditMesh Finish( IList<Vector3> V, IList<int> T, IList<Vector3> C = null )
	{
		var tris = new List<int>( T.Count );
		var facenormals = new List<Vector3>( T.Count / 3 );
		for ( var i = 0; i < T.Count; i += 3 )
		{
			var a = T[i]; var b = T[i + 1]; var c = T[i + 2];
			if ( a == b || b == c || a == c ) continue;
			var cross = Vector3.Cross( V[b] - V[a], V[c] - V[a] );
			var len = cross.Length();
			tris.Add( a ); tris.Add( b ); tris.Add( c );
			facenormals.Add( len < 1e-10f ? Vector3.Zero : cross / len );
		}
		if ( tris.Count == 0 ) throw new System.InvalidOperationException( "The sculpt left nothing of the body." );

		var nv = V.Count;
		var start = new int[nv + 1];
		foreach ( var u in tris ) start[u + 1]++;
		for ( var i = 0; i < nv; i++ ) start[i + 1] += start[i];
		var fill = (int[])start.Clone();
		var inc = new int[tris.Count];
		for ( var t = 0; t < tris.Count; t++ ) inc[fill[tris[t]]++] = t;

		var rv = new List<Vector3>( nv );
		var idx = new int[tris.Count];
		var rc = C == null ? null : new List<Vector3>( nv );
		var remap = new int[tris.Count];
		var reps = new List<(Vector3 n, int v)>( 8 );
		for ( var v = 0; v < nv; v++ )
		{
			if ( start[v] == start[v + 1] ) continue;
			reps.Clear();
			for ( var i = start[v]; i < start[v + 1]; i++ )
			{
				var t = inc[i];
				var fn = facenormals[t / 3];
				int rep = -1;
				foreach ( var r in reps )
					if ( Vector3.Dot( r.n, fn ) >= SmoothCos ) { rep = r.v; break; }
				if ( rep < 0 ) { rep = rv.Count; rv.Add( V[v] ); rc?.Add( C[v] ); reps.Add( (fn, rep) ); }
				remap[t] = rep;
			}
		}
		for ( var t = 0; t < tris.Count; t++ ) idx[t] = remap[t];
		return new EditMesh( rv.ToArray(), idx, rc?.ToArray() );
	}

	static EditMesh Finish( Soup s ) => Finish( s.V, s.T, s.C );

	static void Bounds( IReadOnlyList<StrokePt> pts, float r, out Vector3 lo, out Vector3 hi )
	{
		lo = new Vector3( float.MaxValue ); hi = new Vector3( float.MinValue );
		foreach ( var p in pts )
		{
			lo = Vector3.Min( lo, p.P - new Vector3( r ) );
			hi = Vector3.Max( hi, p.P + new Vector3( r ) );
		}
	}

	static bool InBox( Vector3 p, Vector3 lo, Vector3 hi ) =>
		p.X >= lo.X && p.X <= hi.X && p.Y >= lo.Y && p.Y <= hi.Y && p.Z >= lo.Z && p.Z <= hi.Z;

	/// <summary>Unsigned distance from a point to the stroke polyline (single sample → point distance).</summary>
	static float PolylineDistance( Vector3 p, IReadOnlyList<StrokePt> pts )
	{
		if ( pts.Count == 1 ) return Vector3.Distance( p, pts[0].P );
		var best = float.MaxValue;
		for ( var i = 0; i + 1 < pts.Count; i++ )
		{
			var a = pts[i].P;
			var seg = pts[i + 1].P - a;
			var s2 = seg.LengthSquared();
			var t = s2 > 0 ? Math.Clamp( Vector3.Dot( p - a, seg ) / s2, 0, 1 ) : 0;
			best = MathF.Min( best, Vector3.Distance( p, a + seg * t ) );
		}
		return best;
	}

	static float Smoothstep( float d, float r )
	{
		var u = 1 - d / r;
		return u * u * (3 - 2 * u);
	}

	/// <summary>Distance from point to segment (for capsule weighting).</summary>
	static float SegDist( Vector3 p, Vector3 a, Vector3 b )
	{
		var ab = b - a; var s2 = ab.LengthSquared();
		var t = s2 > 0 ? Math.Clamp( Vector3.Dot( p - a, ab ) / s2, 0, 1 ) : 0;
		return Vector3.Distance( p, a + ab * t );
	}

	/// <summary>Reference normal at a point near the stroke: the normal of its
	/// nearest stroke segment, linearly interpolated between the segment's two
	/// samples. Inflate's Smooth option uses this instead of the first
	/// sample's normal.</summary>
	static Vector3 StrokeNormal( Vector3 p, IReadOnlyList<StrokePt> pts )
	{
		float best = float.MaxValue;
		Vector3 bestN = pts[0].N;
		for ( var i = 0; i + 1 < pts.Count; i++ )
		{
			var a = pts[i].P;
			var seg = pts[i + 1].P - a;
			var s2 = seg.LengthSquared();
			var t = s2 > 0 ? Math.Clamp( Vector3.Dot( p - a, seg ) / s2, 0, 1 ) : 0;
			var d = Vector3.Distance( p, a + seg * t );
			if ( d < best )
			{
				best = d;
				var n = Vector3.Lerp( pts[i].N, pts[i + 1].N, t );
				bestN = n.LengthSquared() > 1e-12f ? Vector3.Normalize( n ) : pts[i].N;
			}
		}
		return bestN;
	}

	static int NearestIndex( Vector3 p, IReadOnlyList<StrokePt> pts )
	{
		var best = 0;
		var bestD = float.MaxValue;
		for ( var i = 0; i < pts.Count; i++ )
		{
			var d = Vector3.DistanceSquared( p, pts[i].P );
			if ( d < bestD ) { bestD = d; best = i; }
		}
		return best;
	}

	static Vector3 NearestOnPath( Vector3 p, IReadOnlyList<StrokePt> pts )
	{
		var best = pts[0].P;
		var bestD = float.MaxValue;
		for ( var i = 0; i + 1 < pts.Count; i++ )
		{
			var a = pts[i].P;
			var seg = pts[i + 1].P - a;
			var s2 = seg.LengthSquared();
			var t = s2 > 0 ? Math.Clamp( Vector3.Dot( p - a, seg ) / s2, 0, 1 ) : 0;
			var q = a + seg * t;
			var d = Vector3.DistanceSquared( p, q );
			if ( d < bestD ) { bestD = d; best = q; }
		}
		return best;
	}

	/// <summary>Midpoint splitting of long edges inside a box, up to 10 passes.</summary>
	static void Subdivide( Soup s, Vector3 lo, Vector3 hi, float maxLen, Func<Vector3, float, bool> near )
	{
		var V = s.V;
		var C = s.C;
		bool Want( int a, int b )
		{
			var va = V[a]; var vb = V[b];
			var d = Vector3.Distance( va, vb );
			if ( d <= maxLen ) return false;
			var segLo = Vector3.Min( va, vb ); var segHi = Vector3.Max( va, vb );
			if ( segHi.X < lo.X || segLo.X > hi.X || segHi.Y < lo.Y || segLo.Y > hi.Y || segHi.Z < lo.Z || segLo.Z > hi.Z )
				return false;
			return near == null || near( (va + vb) * 0.5f, d / 2 );
		}
		var T = s.T;
		for ( var pass = 0; pass < 10; pass++ ) // 10 levels max
		{
			var mid = new Dictionary<long, int>();
			int Split( int a, int b )
			{
				long key = a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
				if ( !mid.TryGetValue( key, out var m ) )
				{
					m = V.Count; V.Add( (V[a] + V[b]) * 0.5f );
					C?.Add( Vector3.Lerp( C[a], C[b], 0.5f ) );
					mid[key] = m;
				}
				return m;
			}
			var nt = new List<int>( T.Count );
			var split = false;
			for ( var t = 0; t < T.Count; t += 3 )
			{
				var a = T[t]; var b = T[t + 1]; var c = T[t + 2];
				var w0 = Want( a, b ); var w1 = Want( b, c ); var w2 = Want( c, a );
				var n = (w0 ? 1 : 0) + (w1 ? 1 : 0) + (w2 ? 1 : 0);
				if ( n == 0 ) { nt.Add( a ); nt.Add( b ); nt.Add( c ); continue; }
				split = true;
				if ( n == 3 )
				{
					var ab = Split( a, b ); var bc = Split( b, c ); var ca = Split( c, a );
					nt.AddRange( new[] { a, ab, ca, ab, b, bc, ca, bc, c, ab, bc, ca } );
					continue;
				}
				// rotate so a-b is the split (or lone) edge
				int rot;
				if ( n == 1 ) rot = w0 ? 0 : w1 ? 1 : 2;
				else rot = !w0 ? 1 : !w1 ? 2 : 0;
				for ( var r = 0; r < rot; r++ ) { (a, b, c) = (b, c, a); }
				if ( n == 1 )
				{
					var ab = Split( a, b );
					nt.AddRange( new[] { a, ab, c, ab, b, c } );
				}
				else
				{
					var ab = Split( a, b ); var bc = Split( b, c );
					nt.AddRange( new[] { ab, b, bc, a, ab, bc, a, bc, c } );
				}
			}
			T = nt; s.T = nt;
			if ( !split || T.Count > 9_000_000 ) break;
		}
	}

	sealed class Soup
	{
		public List<Vector3> V = new(), C;
		public List<int> T = new();
	}

	/// <summary>Subdivided vertex patch with soft weights + neighbour sets.</summary>
	sealed class Patch
	{
		public Soup S;
		public Vector3[] P;
		public float[] Wt;
		public HashSet<int>[] Nb;
	}

	/// <summary>Subdivide the soup under the stroke, weight each vertex by its
	/// smoothstep falloff from the nearest sample (or segment) and collect
	/// neighbours of every triangle that has a weighted corner.</summary>
	static Patch MakePatch( Soup s, IReadOnlyList<StrokePt> pts, float r, float div, bool segments = false )
	{
		Bounds( pts, r, out var lo, out var hi );
		Subdivide( s, lo, hi, MathF.Max( r / div, 0.05f ), null );
		var n = s.V.Count;
		var wt = new float[n];
		var any = false;
		for ( var i = 0; i < n; i++ )
		{
			var v = s.V[i];
			if ( !InBox( v, lo, hi ) ) continue;
			float w = 0;
			for ( var k = 0; k < pts.Count; k++ )
			{
				var d = segments && k + 1 < pts.Count ? SegDist( v, pts[k].P, pts[k + 1].P ) : Vector3.Distance( v, pts[k].P );
				if ( d >= r ) continue;
				var f = Smoothstep( d, r );
				if ( f > w ) w = f;
			}
			if ( w > 0 ) { wt[i] = w; any = true; }
		}
		if ( !any ) throw new System.InvalidOperationException( "Nothing under the brush." );
		var nb = new HashSet<int>[n];
		void Link( int a, int b ) => (nb[a] ??= new HashSet<int>()).Add( b );
		for ( var t = 0; t < s.T.Count; t += 3 )
		{
			var a = s.T[t]; var b = s.T[t + 1]; var c = s.T[t + 2];
			if ( wt[a] == 0 && wt[b] == 0 && wt[c] == 0 ) continue;
			Link( a, b ); Link( a, c );
			Link( b, a ); Link( b, c );
			Link( c, a ); Link( c, b );
		}
		return new Patch { S = s, P = s.V.ToArray(), Wt = wt, Nb = nb };
	}

	static Soup Weld( EditMesh m, bool exact = false )
	{
		var s = new Soup { C = m.VertexColors == null ? null : new List<Vector3>() };
		var map = new Dictionary<(long, long, long, long, long, long), int>();
		var remap = new int[m.Positions.Length];
		for ( var i = 0; i < remap.Length; i++ )
		{
			var p = m.Positions[i];
			var col = m.VertexColors?[i] ?? Vector3.Zero;
			// exact welds only bit-identical positions and colours; otherwise
			// positions are rounded to 1e-4 and colours to 1e-3.
			var key = exact
				? ((long)BitConverter.SingleToInt32Bits( p.X + 0f ), (long)BitConverter.SingleToInt32Bits( p.Y + 0f ), (long)BitConverter.SingleToInt32Bits( p.Z + 0f ),
					(long)BitConverter.SingleToInt32Bits( col.X + 0f ), (long)BitConverter.SingleToInt32Bits( col.Y + 0f ), (long)BitConverter.SingleToInt32Bits( col.Z + 0f ))
				: ((long)MathF.Round( p.X * 10000f ), (long)MathF.Round( p.Y * 10000f ), (long)MathF.Round( p.Z * 10000f ),
					(long)MathF.Round( col.X * 1000f ), (long)MathF.Round( col.Y * 1000f ), (long)MathF.Round( col.Z * 1000f ));
			if ( !map.TryGetValue( key, out var vi ) )
			{
				vi = s.V.Count; s.V.Add( p ); s.C?.Add( m.VertexColors[i] ); map[key] = vi;
			}
			remap[i] = vi;
		}
		for ( var i = 0; i < m.Indices.Length; i += 3 )
		{
			var a = remap[m.Indices[i]]; var b = remap[m.Indices[i + 1]]; var c = remap[m.Indices[i + 2]];
			if ( a == b || b == c || a == c ) continue;
			s.T.Add( a ); s.T.Add( b ); s.T.Add( c );
		}
		return s;
	}

	/// <summary>Vertices where a face normal differs by more than ~30° from
	/// the first face seen at that vertex. Relax-edges only moves these.</summary>
	static bool[] SharpVerts( Vector3[] V, List<int> T )
	{
		var sharp = new bool[V.Length];
		var n0 = new Vector3[V.Length];
		var set = new bool[V.Length];
		for ( var t = 0; t < T.Count; t += 3 )
		{
			var a = T[t]; var b = T[t + 1]; var c = T[t + 2];
			var nn = Vector3.Cross( V[b] - V[a], V[c] - V[a] );
			var l = nn.Length();
			if ( l == 0 ) continue;
			nn /= l;
			foreach ( var x in new[] { a, b, c } )
			{
				if ( !set[x] ) { set[x] = true; n0[x] = nn; }
				else if ( Vector3.Dot( n0[x], nn ) < 0.866f ) sharp[x] = true;
			}
		}
		return sharp;
	}

	/// <summary>Laplacian smoothing over the patch vertices. despike moves
	/// vertices far from their neighbour average at full strength (Simplify).</summary>
	static EditMesh Relax( EditMesh src, IReadOnlyList<StrokePt> pts, float size, float s, bool despike )
	{
		// Weld first, then subdivide under the brush.
		var patch = MakePatch( Weld( src ), pts, size / 2, 4 );

		var tol = MathF.Max( size * 0.05f, 0.02f );
		var P = patch.P;
		for ( var pass = 0; pass < 8; pass++ )
		{
			var next = (Vector3[])P.Clone();
			for ( var i = 0; i < P.Length; i++ )
			{
				if ( patch.Wt[i] == 0 ) continue;
				var nb = patch.Nb[i];
				if ( nb == null || nb.Count == 0 ) continue;
				var avg = Vector3.Zero;
				foreach ( var j in nb ) avg += P[j];
				avg /= nb.Count;
				float str;
				if ( despike )
				{
					var spike = Vector3.Distance( avg, P[i] ) > tol;
					// Spikes get the full stroke strength; already-flat
					// vertices only a light nudge.
					str = MathF.Min( 1, patch.Wt[i] * s * (spike ? 1.0f : 0.6f) );
				}
				else
					str = patch.Wt[i] * s * 0.6f;
				next[i] = P[i] + (avg - P[i]) * str;
			}
			P = next;
		}
		return Finish( P, patch.S.T, patch.S.C );
	}

	static void RelaxEdges( Patch p, float s )
	{
		var sharp = SharpVerts( p.P, p.S.T );
		var P = p.P;
		for ( var pass = 0; pass < 4; pass++ )
		{
			var next = (Vector3[])P.Clone();
			for ( var i = 0; i < P.Length; i++ )
			{
				if ( p.Wt[i] == 0 || !sharp[i] ) continue;
				var nb = p.Nb[i];
				if ( nb == null || nb.Count == 0 ) continue;
				var avg = Vector3.Zero;
				foreach ( var j in nb ) avg += P[j];
				avg /= nb.Count;
				next[i] = P[i] + (avg - P[i]) * MathF.Min( 1, p.Wt[i] * s * 0.6f );
			}
			Array.Copy( next, P, P.Length );
		}
	}

	static EditMesh PushPull( EditMesh src, IReadOnlyList<StrokePt> pts, SculptOptions o )
	{
		float r = o.Size / 2;
		float sgn = o.Add ? 1 : -1;
		var s = Weld( src );
		Bounds( pts, r, out var lo, out var hi );
		var samp = new List<Vector3>();
		foreach ( var p in pts )
			if ( samp.Count == 0 || Vector3.Distance( p.P, samp[^1] ) >= r / 2 ) samp.Add( p.P );
		// Subdivide only near the stroke samples.
		var reach = r * 1.25f;
		Subdivide( s, lo, hi, MathF.Max( r / 3, 0.05f ),
			(m, pad) =>
			{
				foreach ( var q in samp )
					if ( Vector3.Distance( m, q ) <= reach + pad ) return true;
				return false;
			} );
		var V = s.V.ToArray();
		for ( var i = 0; i < V.Length; i++ )
		{
			if ( !InBox( V[i], lo, hi ) ) continue;
			float best = 0; int bi = -1;
			for ( var k = 0; k < pts.Count; k++ )
			{
				var d = o.Smooth && k + 1 < pts.Count ? SegDist( V[i], pts[k].P, pts[k + 1].P ) : Vector3.Distance( V[i], pts[k].P );
				if ( d >= r ) continue;
				var w = Smoothstep( d, r );
				if ( w > best ) { best = w; bi = k; }
			}
			if ( bi >= 0 ) V[i] += pts[bi].N * (o.Depth * sgn * best);
		}
		return Finish( V, s.T, s.C );
	}

	/// <summary>Fill-hole click: caps the one open hole nearest along the ray
	/// whose gap the ray crosses or whose edge it passes within tol of.</summary>
	public static EditMesh FillHoleAtRay( EditMesh src, Vector3 origin, Vector3 dir, float tol ) =>
		FillHole( src, Array.Empty<StrokePt>(), tol, new Ray( origin, dir ) );

	/// <summary>Ray parameter where the ray passes within tol of segment ab, else MaxValue.</summary>
	static float RayEdge( Ray ray, Vector3 a, Vector3 b, float tol )
	{
		var d = ray.Direction; var e = b - a; var w = ray.Origin - a;
		float dd = Vector3.Dot( d, d ), de = Vector3.Dot( d, e ), ee = Vector3.Dot( e, e ), den = dd * ee - de * de;
		var t = den > 1e-12f ? Math.Clamp( (dd * Vector3.Dot( e, w ) - de * Vector3.Dot( d, w )) / den, 0, 1 ) : 0;
		var s = MathF.Max( 0, Vector3.Dot( a + e * t - ray.Origin, d ) / dd );
		return Vector3.Distance( ray.Origin + d * s, a + e * t ) < tol ? s : float.MaxValue;
	}

	/// <summary>Close open holes under the brush: each boundary ring of up to
	/// 200 vertices that the brush touches is capped with a fan to its
	/// centroid. With a ray, only the ring FillHoleAtRay picks is capped.</summary>
	static EditMesh FillHole( EditMesh src, IReadOnlyList<StrokePt> pts, float r, Ray? ray = null )
	{
		var s = Weld( src ); // fill from the welded soup: disjoint duplicates seal nothing
		var pos = s.V;
		var T = s.T;
		// Boundary half-edges
		var edges = new HashSet<long>();
		static long Key( int a, int b ) => ((long)a << 32) | (uint)b;
		for ( var t = 0; t < T.Count; t += 3 ) { edges.Add( Key( T[t], T[t + 1] ) ); edges.Add( Key( T[t + 1], T[t + 2] ) ); edges.Add( Key( T[t + 2], T[t] ) ); }
		var bnd = new List<(int, int)>();
		for ( var t = 0; t < T.Count; t += 3 )
			for ( var k = 0; k < 3; k++ )
			{
				var a = T[t + k]; var b = T[t + (k + 1) % 3];
				if ( !edges.Contains( Key( b, a ) ) ) bnd.Add( (a, b) );
			}
		// Hole rings: connected components of the boundary edges
		var adj = new Dictionary<int, List<int>>();
		foreach ( var (a, b) in bnd ) { Link( a, b ); Link( b, a ); }
		var comp = new Dictionary<int, int>();
		var rings = new List<List<int>>();
		foreach ( var start in adj.Keys.ToList() )
		{
			if ( comp.ContainsKey( start ) ) continue;
			var id = rings.Count;
			var ring = new List<int>();
			var st = new Stack<int>();
			st.Push( start ); comp[start] = id;
			while ( st.Count > 0 )
			{
				var v = st.Pop(); ring.Add( v );
				foreach ( var w in adj[v] )
					if ( !comp.ContainsKey( w ) ) { comp[w] = id; st.Push( w ); }
			}
			rings.Add( ring );
		}
		var pick = -1;
		if ( ray is Ray rr )
		{
			var best = float.MaxValue;
			for ( var ri = 0; ri < rings.Count; ri++ )
			{
				if ( rings[ri].Count > 200 ) continue;
				// The ring's cap fan, as FillHole builds it, stands in for the gap.
				var fp = new List<Vector3> { rings[ri].Aggregate( Vector3.Zero, ( acc, v ) => acc + pos[v] ) / rings[ri].Count };
				var fi = new List<int>();
				foreach ( var (u, v) in bnd )
				{
					if ( comp[u] != ri ) continue;
					fi.AddRange( new[] { fp.Count, fp.Count + 1, 0 } ); fp.Add( pos[v] ); fp.Add( pos[u] );
					var te = RayEdge( rr, pos[u], pos[v], r );
					if ( te < best ) { best = te; pick = ri; }
				}
				if ( new EditMesh( fp.ToArray(), fi.ToArray() ).Raycast( rr, out var tg, out _ ) && tg < best ) { best = tg; pick = ri; }
			}
		}
		var capCenter = new Dictionary<int, int>();
		for ( var ri = 0; ri < rings.Count; ri++ )
		{
			var ring = rings[ri];
			if ( ring.Count > 200 || (ray != null ? ri != pick : !ring.Any( within )) ) continue;
			var sum = Vector3.Zero;
			var sc = Vector3.Zero;
			foreach ( var v in ring ) { sum += pos[v]; if ( s.C != null ) sc += s.C[v]; }
			capCenter[ri] = pos.Count;
			pos.Add( sum / ring.Count ); s.C?.Add( sc / ring.Count );
		}
		if ( capCenter.Count == 0 ) throw new System.InvalidOperationException( "No open hole under the brush." );
		foreach ( var (u, v) in bnd )
			if ( capCenter.TryGetValue( comp[u], out var cc ) )
			{ T.Add( v ); T.Add( u ); T.Add( cc ); }
		return Finish( s );

		void Link( int a, int b ) => (adj.TryGetValue( a, out var lst ) ? lst : adj[a] = new List<int>()).Add( b );
		bool within( int v ) { foreach ( var p in pts ) if ( Vector3.Distance( pos[v], p.P ) < r ) return true; return false; }
	}

	/// <summary>Fix Surface dots sorted by angle around their centroid, with the
	/// plane frame: C centroid, N plane normal, U and W in-plane axes; each
	/// entry holds the original dot index, its plane coordinates and angle.</summary>
	public sealed record OrderedDots( Vector3 C, Vector3 N, Vector3 U, Vector3 W,
		List<(int orig, float u, float v, float a)> Pts );

	/// <summary>Plane frame for the Fix Surface dots: a plane through their
	/// centroid with the mean dot normal, and the dots sorted by angle around
	/// the centroid.</summary>
	public static OrderedDots OrderDots( IReadOnlyList<StrokePt> dots )
	{
		var C = Vector3.Zero; var N = Vector3.Zero;
		foreach ( var dot in dots ) { C += dot.P; N += dot.N; }
		C /= dots.Count;
		if ( N.LengthSquared() < 1e-9f ) N = Vector3.UnitZ;
		N = Vector3.Normalize( N );
		var U = Vector3.Normalize( Vector3.Cross( MathF.Abs( N.Z ) < 0.9f ? Vector3.UnitZ : Vector3.UnitX, N ) );
		var W = Vector3.Cross( N, U );
		// Pts: (original-dot-index, u, v, angle).
		var Pts = new List<(int, float, float, float)>();
		for ( var k = 0; k < dots.Count; k++ )
		{
			var rel = dots[k].P - C;
			var u = Vector3.Dot( rel, U );
			var v = Vector3.Dot( rel, W );
			Pts.Add( (k, u, v, MathF.Atan2( v, u )) );
		}
		Pts.Sort( ( a, b ) => a.Item4.CompareTo( b.Item4 ) );
		return new OrderedDots( C, N, U, W, Pts );
	}

	/// <summary>Ray-casting point-in-polygon test.</summary>
	static bool InsidePoly( (double, double)[] poly, double x, double y )
	{
		var inside = false;
		for ( int i = 0, j = poly.Length - 1; i < poly.Length; j = i++ )
		{
			var (xi, yi) = poly[i];
			var (xj, yj) = poly[j];
			if ( ((yi > y) != (yj > y)) && (x < (xj - xi) * (y - yi) / (yj - yi) + xi) )
				inside = !inside;
		}
		return inside;
	}

	/// <summary>Distance to the polygon boundary (closest segment).</summary>
	static double DistToPoly( (double, double)[] poly, double x, double y )
	{
		double best = double.MaxValue;
		for ( int i = 0, j = poly.Length - 1; i < poly.Length; j = i++ )
		{
			var (xi, yi) = poly[i];
			var (xj, yj) = poly[j];
			var sx = xj - xi; var sy = yj - yi;
			var s2 = sx * sx + sy * sy;
			var t = s2 > 0 ? Math.Clamp( ((x - xi) * sx + (y - yi) * sy) / s2, 0, 1 ) : 0;
			best = Math.Min( best, Math.Sqrt( (x - (xi + t * sx)) * (x - (xi + t * sx)) + (y - (yi + t * sy)) * (y - (yi + t * sy)) ) );
		}
		return best;
	}

	/// <summary>Least-squares fit of h = a + bx + cy + dx² + exy + fy² over the
	/// ring's vertices, with coordinates scaled by R, solved from the normal
	/// equations by Gauss-Jordan elimination with partial pivoting.</summary>
	static double[] FitQuadric( List<int> ring, double[] X, double[] Y, double[] H, double R )
	{
		// Normal equations, augmented with the right-hand side; a tiny
		// diagonal term keeps the matrix from being exactly singular.
		double[,] A = new double[6, 7];
		double[] row = new double[6];
		foreach ( var i in ring )
		{
			var rx = X[i] / R; var ry = Y[i] / R; var rh = H[i] / R;
			row[0] = 1.0; row[1] = rx; row[2] = ry; row[3] = rx * rx; row[4] = rx * ry; row[5] = ry * ry;
			for ( var a = 0; a < 6; a++ )
			{
				for ( var b = 0; b < 6; b++ ) A[a, b] += row[a] * row[b];
				A[a, 6] += row[a] * rh;
			}
		}
		for ( var k = 0; k < 6; k++ ) A[k, k] += 1e-9;
		for ( var col = 0; col < 6; col++ )
		{
			var piv = col;
			for ( var row2 = col + 1; row2 < 6; row2++ )
				if ( Math.Abs( A[row2, col] ) > Math.Abs( A[piv, col] ) ) piv = row2;
			if ( piv != col )
				for ( var k = 0; k < 7; k++ ) { var tmp = A[col, k]; A[col, k] = A[piv, k]; A[piv, k] = tmp; }
			var d = A[col, col];
			if ( Math.Abs( d ) < 1e-12 ) throw new System.InvalidOperationException( "The dots are too close together to fit a surface." );
			for ( var row2 = 0; row2 < 6; row2++ )
			{
				if ( row2 == col ) continue;
				var factor = A[row2, col] / d;
				for ( var k = col; k < 7; k++ ) A[row2, k] -= factor * A[col, k];
			}
		}
		var coef = new double[6];
		for ( var k = 0; k < 6; k++ ) coef[k] = A[k, 6] / A[k, k];
		return coef;
	}

	/// <summary>Fix Surface: the dots define a polygon around a bump. A 6-term
	/// quadric z = a + bx + cy + dx² + exy + fy² is least-squares fitted to the
	/// ring of vertices just outside the enclosed surface (in the dots' plane
	/// frame), then the vertices inside slide along the plane normal toward
	/// the fit, feathered to the polygon edge.</summary>
	public static EditMesh FixSurface( EditMesh src, IReadOnlyList<StrokePt> dots, float dotSize, float strength,
		System.IProgress<double> progress = null )
	{
		if ( dots.Count < 3 ) throw new System.InvalidOperationException( "Place at least 3 dots around the bump." );

		var ordered = OrderDots( dots );
		var C = ordered.C; var N = ordered.N; var U = ordered.U; var W = ordered.W;
		var Pts = ordered.Pts;
		var poly = Pts.Select( p => ((double)p.u, (double)p.v) ).ToArray();
		var R = System.Math.Max( (double)dotSize, poly.Max( p => System.Math.Sqrt( p.Item1 * p.Item1 + p.Item2 * p.Item2 ) ) );
		var patch = Weld( src );
		progress?.Report( 0.1 );
		var vCount = patch.V.Count;
		var u = new double[vCount]; var v = new double[vCount]; var h = new double[vCount];
		for ( var i = 0; i < vCount; i++ )
		{
			var rel = patch.V[i] - C;
			u[i] = Vector3.Dot( rel, U );
			v[i] = Vector3.Dot( rel, W );
			h[i] = Vector3.Dot( rel, N );
		}
		// Per-vertex area-weighted normals
		var vn = new Vector3[vCount];
		for ( var t = 0; t < patch.T.Count; t += 3 )
		{
			int a0 = patch.T[t], a1 = patch.T[t + 1], a2 = patch.T[t + 2];
			var fn = Vector3.Cross( patch.V[a1] - patch.V[a0], patch.V[a2] - patch.V[a0] );
			vn[a0] += fn; vn[a1] += fn; vn[a2] += fn;
		}
		// Surface inside the dots, on the side the dots face
		var inR = R + dotSize;
		var surface = new bool[vCount];
		var sIdx = new List<int>();
		for ( var i = 0; i < vCount; i++ )
		{
			if ( System.Math.Abs( u[i] ) > R || System.Math.Abs( v[i] ) > R || System.Math.Abs( h[i] ) > inR ) continue;
			if ( !InsidePoly( poly, u[i], v[i] ) ) continue;
			var an = vn[i].Length(); if ( an == 0 ) an = 1;
			if ( Vector3.Dot( vn[i], N ) / an < 0.1f ) continue; // own side only
			surface[i] = true; sIdx.Add( i );
		}
		if ( sIdx.Count == 0 ) throw new System.InvalidOperationException( "No surface was found inside the dots." );
		// Ring of vertices sharing a triangle with the enclosed surface: the
		// quadric is fitted to these only
		var excl = new bool[vCount];
		var exclIdx = new List<int>();
		for ( var t = 0; t < patch.T.Count; t += 3 )
		{
			int a0 = patch.T[t], a1 = patch.T[t + 1], a2 = patch.T[t + 2];
			if ( !surface[a0] && !surface[a1] && !surface[a2] ) continue;
			foreach ( var x in new[] { a0, a1, a2 } ) if ( !surface[x] && !excl[x] ) { excl[x] = true; exclIdx.Add( x ); }
		}
		if ( exclIdx.Count < 8 )
			throw new System.InvalidOperationException( "Not enough surface around the dots. Use larger dots or a finer mesh." );
		progress?.Report( 0.5 );
		var row = FitQuadric( exclIdx, u, v, h, R );

		// Apply: interior vertices follow the fit, feathered to the polygon edge
		var featherR = System.Math.Max( R * 0.35, 1e-6 );
		var strengthClamp = System.Math.Clamp( strength, 0, 1 );
		var P = patch.V.ToArray();
		foreach ( var i in sIdx )
		{
			var uu = u[i] / R; var vv = v[i] / R;
			var uRad = (row[0] + row[1] * uu + row[2] * vv + row[3] * uu * uu + row[4] * uu * vv + row[5] * vv * vv) * R;
			var edge = System.Math.Min( 1.0, DistToPoly( poly, u[i], v[i] ) / featherR );
			var feather = edge * edge * (3 - 2 * edge);
			var shift = (uRad - h[i]) * feather * strengthClamp;
			P[i] += N * (float)shift;
		}
		progress?.Report( 0.9 );
		return Finish( P, patch.T, patch.C );
	}

	// ------------- carve/add brush shapes (each centred at origin, Z = stroke normal)

	static Vector3[] BrushPoints( BrushShape b, float size, float depth, bool add )
	{
		var r = size / 2;
		var d = MathF.Max( depth, 0.01f );
		var ext = MathF.Max( size, 1 );
		var z = add ? -ext * 0.5f : -d;
		var z2 = add ? d : ext;
		var pts = new List<Vector3>();
		void Ring( float zz, float rad, int n = 16 )
		{
			for ( var i = 0; i < n; i++ )
			{
				var a = MathF.PI * 2 * i / n;
				pts.Add( new( rad * MathF.Cos( a ), rad * MathF.Sin( a ), zz ) );
			}
		}
		switch ( b )
		{
			case BrushShape.Cone:
				if ( add ) Ring( -ext * 0.5f, r * (d + ext * 0.5f) / d );
				else Ring( ext, r * (d + ext) / d );
				pts.Add( new( 0, 0, add ? d : -d ) );
				break;
			case BrushShape.Cylinder:
				Ring( z, r ); Ring( z2, r );
				break;
			case BrushShape.Box:
				foreach ( float sx in new[] { -r, r } )
					foreach ( var sy in new[] { -r, r } )
						foreach ( var zz in new[] { z, z2 } )
							pts.Add( new( sx, sy, zz ) );
				break;
			default: // Sphere
				float capZ = MathF.Min( d, r * 1.8f ); // a deep/tall plug caps rather than staying full-dome
				float cz0 = add ? capZ - r : r - capZ;
				pts.Add( new( 0, 0, cz0 + r ) );
				pts.Add( new( 0, 0, cz0 - r ) );
				// Latitude rings between the poles, radius shrinking toward them.
				for ( var i = 1; i <= 7; i++ )
				{
					var lat = MathF.PI * i / 8;
					Ring( cz0 + r * MathF.Cos( lat ), r * MathF.Sin( lat ) );
				}
				break;
		}
		return pts.ToArray();
	}

	/// <summary>Quaternion taking +Z ((0,0,1)) onto n.</summary>
	static Quaternion FromZ( Vector3 n )
	{
		var c = n.Z;
		if ( c > 0.999999f ) return Quaternion.Identity;
		if ( c < -0.999999f ) return Quaternion.CreateFromAxisAngle( Vector3.UnitX, MathF.PI );
		return Quaternion.CreateFromAxisAngle( Vector3.Normalize( Vector3.Cross( Vector3.UnitZ, n ) ), MathF.Acos( Math.Clamp( c, -1, 1 ) ) );
	}

	/// <summary>Wireframe lines (two points per segment) for the live brush cursor.</summary>
	public static Vector3[] PreviewLines( SculptTool tool, BrushShape shape, float size, float depth,
		bool add, Vector3 p, Vector3 n )
	{
		var lines = new List<Vector3>();
		var r = size / 2; var d = MathF.Max( depth, 0.01f );
		var ext = MathF.Max( size, 1 );
		if ( !UsesBrushShape( tool ) ) shape = BrushShape.Sphere; // other tools preview as their radius ring
		var z = add ? -ext * 0.5f : -d;
		var z2 = add ? d : ext;
		switch ( shape )
		{
			case BrushShape.Cone:
				var ringZ = add ? d + ext * 0.5f : d + ext; // stroke-side opening (what the hull uses)
				var ringR = r * ringZ / d;
				var apexZ = add ? -ext * 0.5f : ext;
				var apexPt = new Vector3( 0, 0, add ? d : -d );
				Ring( apexZ, ringR );
				foreach ( var ap in new[] { new Vector3( ringR, 0, apexZ ), new Vector3( -ringR, 0, apexZ ),
					new Vector3( 0, ringR, apexZ ), new Vector3( 0, -ringR, apexZ ) })
					S( ap, apexPt );
				break;
			case BrushShape.Cylinder:
				Ring( z, r ); Ring( z2, r );
				foreach ( var o in new[] { new Vector2( r, 0 ), new Vector2( -r, 0 ), new Vector2( 0, r ), new Vector2( 0, -r ) })
					S( new Vector3( o, z ), new Vector3( o, z2 ) );
				break;
			case BrushShape.Box:
				foreach ( float sx in new[] { -r, r } )
					foreach ( var sy in new[] { -r, r } )
						S( new Vector3( sx, sy, z ), new Vector3( sx, sy, z2 ) );
				foreach ( var zz in new[] { z, z2 } )
				{
					S( new Vector3( -r, -r, zz ), new Vector3( r, -r, zz ) );
					S( new Vector3( r, -r, zz ), new Vector3( r, r, zz ) );
					S( new Vector3( r, r, zz ), new Vector3( -r, r, zz ) );
					S( new Vector3( -r, r, zz ), new Vector3( -r, -r, zz ) );
				}
				break;
			default:
				var capZ = UsesBrushShape( tool ) ? MathF.Min( d, r * 1.8f ) : r; // plug previews show the dome
				var cz0 = add ? capZ - r : r - capZ;
				Ring( cz0, r, 0 ); Ring( cz0, r, 1 ); Ring( cz0, r, 2);
				break;
		}
		var rot = FromZ( n );
		for ( var i = 0; i < lines.Count; i++ ) lines[i] = Vector3.Transform( lines[i], rot ) + p;
		return lines.ToArray();
		void S( Vector3 a, Vector3 b ) { lines.Add( a ); lines.Add( b ); }
		void Ring( float zz, float rad, int axis = 0, int seg = 28, float cx = 0 )
		{
			Vector3 PtOn( float a )
			{
				switch ( axis )
				{
					case 0: return new( rad * MathF.Cos( a ), rad * MathF.Sin( a ), zz );
					case 1: return new( rad * MathF.Cos( a ), 0, zz + rad * MathF.Sin( a ) );
					default: return new( 0, rad * MathF.Cos( a ), zz + rad * MathF.Sin( a ) );
				}
			}
			for ( var i = 0; i < seg; i++ )
			{
				var a0 = MathF.PI * 2 * i / seg;
				var a1 = MathF.PI * 2 * (i + 1) / seg;
				S( PtOn( a0 ), PtOn( a1 ) );
			}
		}
	}

	/// <summary>Incremental 3D convex hull of a point set.</summary>
	static class Hull
	{
		struct Face
		{
			public int A, B, C;
			public Vector3 N;
			public float D;
		}

		static Face Make( List<Vector3> p, int a, int b, int c )
		{
			var n = Vector3.Cross( p[b] - p[a], p[c] - p[a] );
			var len = n.Length();
			n = len > 0 ? n / len : Vector3.UnitZ;
			return new Face { A = a, B = b, C = c, N = n, D = Vector3.Dot( n, p[a] ) };
		}

		/// <summary>Hull as a mesh, or null when the points are too few or too flat.</summary>
		public static EditMesh Build( List<Vector3> p, float eps )
		{
			if ( p.Count < 4 ) return null;
			// Initial tetrahedron: leftmost point, the point farthest from it,
			// the point farthest from that line, the point farthest from that plane
			var i0 = 0;
			for ( var i = 1; i < p.Count; i++ ) if ( p[i].X < p[i0].X ) i0 = i;
			var i1 = 0; var best = -1f;
			for ( var i = 0; i < p.Count; i++ )
			{
				var d = Vector3.DistanceSquared( p[i], p[i0] );
				if ( d > best ) { best = d; i1 = i; }
			}
			if ( best < eps * eps ) return null;
			var i2 = -1; best = -1;
			var dir = Vector3.Normalize( p[i1] - p[i0] );
			for ( var i = 0; i < p.Count; i++ )
			{
				var rel = p[i] - p[i0];
				var d = (rel - dir * Vector3.Dot( rel, dir )).LengthSquared();
				if ( d > best ) { best = d; i2 = i; }
			}
			if ( best < eps * eps ) return null;
			var pn = Vector3.Normalize( Vector3.Cross( p[i1] - p[i0], p[i2] - p[i0] ) );
			var i3 = -1; best = -1;
			for ( var i = 0; i < p.Count; i++ )
			{
				var d = MathF.Abs( Vector3.Dot( p[i] - p[i0], pn ) );
				if ( d > best ) { best = d; i3 = i; }
			}
			if ( best < eps ) return null;
			var centre = (p[i0] + p[i1] + p[i2] + p[i3]) * 0.25f;
			var faces = new List<Face>();
			void AddOriented( int a, int b, int c )
			{
				var face = Make( p, a, b, c );
				if ( Vector3.Dot( face.N, centre ) - face.D > 0 ) face = Make( p, a, c, b );
				faces.Add( face );
			}
			AddOriented( i0, i1, i2 );
			AddOriented( i0, i1, i3 );
			AddOriented( i0, i2, i3 );
			AddOriented( i1, i2, i3 );
			for ( var v = 0; v < p.Count; v++ )
			{
				if ( v == i0 || v == i1 || v == i2 || v == i3 ) continue;
				var q = p[v];
				List<int> visible = null;
				for ( var f = 0; f < faces.Count; f++ )
					if ( Vector3.Dot( faces[f].N, q ) - faces[f].D > eps ) (visible ??= new List<int>()).Add( f );
				if ( visible == null ) continue;
				// Horizon: edges of visible faces whose reverse edge is not visible
				var edges = new HashSet<(int, int)>();
				foreach ( var f in visible )
				{
					var fc = faces[f];
					edges.Add( (fc.A, fc.B) ); edges.Add( (fc.B, fc.C) ); edges.Add( (fc.C, fc.A) );
				}
				var horizon = new List<(int, int)>();
				foreach ( var (ea, eb) in edges )
					if ( !edges.Contains( (eb, ea) ) ) horizon.Add( (ea, eb) );
				var gone = new HashSet<int>( visible );
				var kept = new List<Face>( faces.Count );
				for ( var f = 0; f < faces.Count; f++ )
					if ( !gone.Contains( f ) ) kept.Add( faces[f] );
				faces = kept;
				foreach ( var (ea, eb) in horizon ) faces.Add( Make( p, ea, eb, v ) );
			}
			// Keep only the points the hull uses
			var map = new Dictionary<int, int>();
			var verts = new List<Vector3>();
			var tris = new List<int>();
			foreach ( var face in faces )
				foreach ( var i in new[] { face.A, face.B, face.C } )
				{
					if ( !map.TryGetValue( i, out var ni ) ) { ni = verts.Count; verts.Add( p[i] ); map[i] = ni; }
					tris.Add( ni );
				}
			return new EditMesh( verts.ToArray(), tris.ToArray(), null );
		}
	}
}
