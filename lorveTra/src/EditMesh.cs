/*
 * Stores a triangle mesh as flat position and index arrays and derives everything else from them.
 * Normals are rebuilt from face cross products in the constructor and on request. Closedness and
 * component splitting first merge vertices that coincide within 1/1000 units through Canon.
 * Neighbor lists are built on first request and cached. The factory methods pass grids through a
 * private Builder that welds matching points, so grid seams share vertices, and Version rises on
 * Touch and on every normal rebuild.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace lorveTra;

// In-memory triangle mesh with per-vertex normals and optional per-vertex
// colors. Version bumps on mutation.
public sealed class EditMesh{
    /// <summary>
    /// Set by the first GetNeighbors call and returned by every later one.
    /// </summary>
    private int[][]? _neighbors;

    public Vector3[] Positions{get;}
    public Vector3[] Normals{get;}
    public int[] Indices{get;}
    public Vector3[]? VertexColors{get;}
    public int Version{get;private set;}

    public int VertexCount=>Positions.Length;
    /// <summary>
    /// Integer division drops any trailing one or two indices that do not form a whole triangle.
    /// </summary>
    public int TriangleCount=>Indices.Length/3;

    public EditMesh(Vector3[] positions,int[] indices,Vector3[]? colors=null){
        Positions=positions;Indices=indices;VertexColors=colors;
        // Allocated before RecomputeNormals because that method accumulates into existing
        // per-vertex slots, and that call also moves Version from 0 to 1.
        Normals=new Vector3[positions.Length];
        RecomputeNormals();
    }

    public void Touch()=>Version++;
    /// <summary>
    /// Vector3 is a value type, so the cloned arrays are independent, while normals are recomputed
    /// by the new constructor and Version starts over.
    /// </summary>
    public EditMesh Clone()=>new(
        (Vector3[])Positions.Clone(),(int[])Indices.Clone(),(Vector3[]?)VertexColors?.Clone());

    // Canon representative per vertex: smallest original index sharing a
    // position (1/1000-unit tolerance).
    internal int[] Canon(){
        var first=new Dictionary<(int,int,int),int>();
        var canon=new int[Positions.Length];
        for(int i=0;i<canon.Length;i++){
            var p=Positions[i];
            // The key is the position in thousandths, e.g. X=0.0004 gives 0 and X=0.0006 gives 1,
            // so two points only 0.0002 apart can still land in different buckets.
            var k=((int)MathF.Round(p.X*1000),(int)MathF.Round(p.Y*1000),(int)MathF.Round(p.Z*1000));
            // The first index seen for a key is kept, so canon[i] is never greater than i.
            if(!first.TryGetValue(k,out var c)){c=i;first[k]=i;}
            canon[i]=c;
        }
        return canon;
    }

    // True if every canon-deduped edge is shared by exactly two triangles,
    // or used equally often in both directions.
    public bool IsClosed(){
        var canon=Canon();
        var edges=new Dictionary<(int,int),(int,int)>();
        void Edge(int a,int b){
            // Edges whose two ends merge into one vertex are ignored.
            a=canon[a];b=canon[b];if(a==b)return;
            var k=a<b?(a,b):(b,a);
            var v=edges.GetValueOrDefault(k);
            // Item1 counts traversals from the lower to the higher index and Item2 the reverse, so
            // two triangles sharing an edge with opposite winding give (1,1).
            edges[k]=a<b?(v.Item1+1,v.Item2):(v.Item1,v.Item2+1);
        }
        for(int t=0;t<Indices.Length;t+=3){
            Edge(Indices[t],Indices[t+1]);Edge(Indices[t+1],Indices[t+2]);Edge(Indices[t+2],Indices[t]);
        }
        // Counts of (2,0) also pass because the sum is 2, and (2,2) passes because the counts are
        // equal, while a mesh with no edges returns false.
        return edges.Count>0&&edges.Values.All(c=>c.Item1+c.Item2==2||(c.Item1==c.Item2&&c.Item1>0));
    }
    // Connected components as standalone meshes.
    public List<EditMesh> SplitComponents(){
        var canon=Canon();
        var parent=new int[Positions.Length];
        int Find(int x){
            // Each step points a node at its grandparent, shortening the path for later lookups.
            for(;parent[x]!=x;x=parent[x])parent[x]=parent[parent[x]];
            return x;
        }
        for(int i=0;i<parent.Length;i++)parent[i]=i;
        void Union(int a,int b)=>parent[Find(canon[a])]=Find((canon[b]));
        // Two unions per triangle suffice because the third edge joins vertices already linked.
        for(int t=0;t<Indices.Length;t+=3){Union(Indices[t],Indices[t+1]);Union(Indices[t+1],Indices[t+2]);}
        var bins=new Dictionary<int,List<int>>();var roots=new List<int>();
        for(int t=0;t<Indices.Length;t+=3){
            var r=Find(canon[Indices[t]]);
            // Roots are recorded in order of first appearance, so parts follow triangle order.
            if(!bins.TryGetValue(r,out var l)){l=new List<int>();bins[r]=l;roots.Add(r);}
            l.Add(t);
        }
        var parts=new List<EditMesh>();
        foreach(var r in roots){
            // The remap is keyed by the original index, not the canon index, so coincident
            // duplicates remain separate vertices in the part and unreferenced vertices are
            // dropped.
            var remap=new Dictionary<int,int>();
            var pos=new List<Vector3>();var colors=VertexColors==null?null:new List<Vector3>();
            var idx=new List<int>();
            foreach(var t in bins[r])for(int k=0;k<3;k++){
                var i=Indices[t+k];
                if(!remap.TryGetValue(i,out var m)){m=pos.Count;pos.Add(Positions[i]);colors?.Add(VertexColors![i]);remap[i]=m;}
                idx.Add(m);
            }
            parts.Add(new EditMesh(pos.ToArray(),idx.ToArray(),colors?.ToArray()));
        }
        return parts;
    }

    public void RecomputeNormals(){
        Array.Clear(Normals);
        for(int t=0;t<Indices.Length;t+=3){
            int i=Indices[t],j=Indices[t+1],k=Indices[t+2];
            // The unnormalized cross product has a length of twice the triangle area, so larger
            // faces weigh more, and its direction follows the i, j, k winding.
            var n=Vector3.Cross(Positions[j]-Positions[i],Positions[k]-Positions[i]);
            Normals[i]+=n;Normals[j]+=n;Normals[k]+=n;
        }
        for(int i=0;i<Normals.Length;i++){
            var l=Normals[i].Length();
            // Vertices with no triangles, or whose face normals cancel, get UnitY.
            Normals[i]=l>1e-12f?Normals[i]/l:Vector3.UnitY;
        }
        Version++;
    }

    // Per-vertex adjacency (triangle-adjacent, deduplicated), computed
    // once and cached.
    public int[][] GetNeighbors(){
        if(_neighbors!=null)return _neighbors;
        var adj=new HashSet<int>[Positions.Length];
        for(int i=0;i<adj.Length;i++)adj[i]=new HashSet<int>();
        // Raw indices are used, so coincident duplicate vertices are not neighbors of each other
        // unless a triangle joins them.
        for(int t=0;t<Indices.Length;t+=3){int i=Indices[t],j=Indices[t+1],k=Indices[t+2];adj[i].Add(j);adj[i].Add(k);adj[j].Add(i);adj[j].Add(k);adj[k].Add(i);adj[k].Add(j);}
        _neighbors=adj.Select(s=>s.ToArray()).ToArray();
        return _neighbors;
    }

    /// <summary>
    /// This is the Möller–Trumbore test; t is measured in multiples of Direction, and the nearest
    /// hit in front of the origin wins.
    /// </summary>
    public bool Raycast(Ray ray,out float t,out int triangle){
        t=float.MaxValue;triangle=-1;
        var origin=ray.Origin;var dir=ray.Direction;
        for(int i=0;i<Indices.Length;i+=3){
            var a=Positions[Indices[i]];var ab=Positions[Indices[i+1]]-a;var ac=Positions[Indices[i+2]]-a;
            var h=Vector3.Cross(dir,ac);var det=Vector3.Dot(ab,h);
            // Rays parallel to the triangle plane are skipped, and faces are hit from either side.
            if(MathF.Abs(det)<1e-12f)continue;
            float inv=1/det;var s=origin-a;
            float u=Vector3.Dot(s,h)*inv;
            if(u<0||u>1)continue;
            var q=Vector3.Cross(s,ab);float v=Vector3.Dot(dir,q)*inv;
            if(v<0||u+v>1)continue;
            float dist=Vector3.Dot(ac,q)*inv;
            if(dist>0&&dist<t){t=dist;triangle=i/3;}
        }
        return triangle>=0;
    }

    public static EditMesh CreatePlane(int divisions,float size){
        var b=new Builder();
        float h=size/2;
        // Spans a square in the XZ plane centered on the origin at y=0.
        b.AddGrid(new(-h,0,-h),new(0,0,size),new(size,0,0),divisions);
        return b.ToMesh();
    }
    public static EditMesh CreateBox(int divisions,float size)
    {
        var b=new Builder();
        AddCube(b,divisions,size);
        return b.ToMesh();
    }
    public static EditMesh CreateSphere(int divisions,float radius)
    {
        var b=new Builder();
        // Builds a cube with half-extent 1, then projects each vertex onto the sphere of the given
        // radius.
        AddCube(b,divisions,2);
        for(int i=0;i<b.Positions.Count;i++)b.Positions[i]=Vector3.Normalize(b.Positions[i])*radius;
        return b.ToMesh();
    }
    // ±X, ±Y, ±Z faces wound CCW from outside.
    private static void AddCube(Builder b,int n,float s)
    {
        float h=s/2;
        b.AddGrid(new(h,-h,-h),new(0,s,0),new(0,0,s),n);
        b.AddGrid(new(-h,-h,-h),new(0,0,s),new(0,s,0),n);
        b.AddGrid(new(-h,h,-h),new(0,0,s),new(s,0,0),n);
        b.AddGrid(new(-h,-h,-h),new(s,0,0),new(0,0,s),n);
        b.AddGrid(new(-h,-h,h),new(s,0,0),new(0,s,0),n);
        b.AddGrid(new(-h,-h,-h),new(0,s,0),new(s,0,0),n);
    }
    private sealed class Builder{
        public readonly List<Vector3> Positions=[];
        private readonly List<int> _indices=[];
        /// <summary>
        /// Welds points that round to the same thousandth, so adjacent grids share their border
        /// vertices.
        /// </summary>
        private readonly Dictionary<(int,int,int),int> _map=[];
        private int Add(Vector3 p){
            var k=((int)MathF.Round(p.X*1000),(int)MathF.Round(p.Y*1000),(int)MathF.Round(p.Z*1000));
            if(_map.TryGetValue(k,out var i))return i;
            i=Positions.Count;Positions.Add(p);_map[k]=i;
            return i;
        }
        public void AddGrid(Vector3 origin,Vector3 u,Vector3 v,int n){
            var row=new int[(n+1)*(n+1)];
            for(int r=0;r<=n;r++)for(int c=0;c<=n;c++)
                row[r*(n+1)+c]=Add(origin+u*(c/(float)n)+v*(r/(float)n));
            for(int r=0;r<n;r++)for(int c=0;c<n;c++){
                // The quad is split along the a–cc diagonal into two triangles with the same
                // winding.
                int a=row[r*(n+1)+c],b=row[r*(n+1)+c+1],cc=row[(r+1)*(n+1)+c+1],d=row[(r+1)*(n+1)+c];
                _indices.AddRange([a,b,cc,a,cc,d]);
            }
        }
        public EditMesh ToMesh()=>new([..Positions],[.._indices]);
    }
}
