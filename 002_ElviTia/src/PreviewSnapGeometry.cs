/*
 * Turns a mesh into snap references: welded corners, edge midpoints, edges and area-weighted face
 * centres, with coplanar neighbouring triangles merged into one face. Build walks the triangles
 * once to weld vertices and record edge owners, then unions triangles across flat shared edges.
 * Pick projects these references through the camera and keeps those within 14 pixels, preferring
 * points over edges. It then accepts the first whose ray pick lands on it, so points behind
 * geometry are skipped.
 */
using System.Windows;
using System.Windows.Media.Media3D;
namespace ElviTia;
/// <summary>Snapping candidates rebuilt from the exact visible mesh.</summary>
public sealed class PreviewSnapGeometry
{
	public sealed record Candidate(Point3D Point,string Kind);
	public List<Candidate> Points{get;}=[];
	public List<(Point3D A,Point3D B)> Edges{get;}=[];

	/// <summary>Builds corner, midpoint, edge and face centre references, skipping edges shared by two coplanar triangles.</summary>
	public static PreviewSnapGeometry Build(PreviewMesh mesh)
	{
		var result=new PreviewSnapGeometry();
		// Without indices every three positions form one triangle, and leftover positions are
		// ignored.
		var pts=mesh.Geometry.Positions;var indices=mesh.Geometry.TriangleIndices;var triCount=(indices.Count>0?indices.Count:pts.Count)/3;
		var map=new Dictionary<(long,long,long),int>();var verts=new List<Point3D>();
		// Welds positions by rounding to 1e-8 units, so 1.000000001 and 1.000000004 share one id;
		// the first position seen is kept.
		int GetOrAddVertex(Point3D p){var k=((long)Math.Round(p.X*100000000),(long)Math.Round(p.Y*100000000),(long)Math.Round(p.Z*100000000));if(!map.TryGetValue(k,out var id)){id=verts.Count;verts.Add(p);map[k]=id;}return id;}
		// parent is a union-find over triangles; each root marks one flat face.
		var edges=new Dictionary<(int,int),List<int>>();var normals=new Vector3D[triCount];var centres=new Point3D[triCount];var areas=new double[triCount];var parent=Enumerable.Range(0,triCount).ToArray();
		// Halves the path while walking up, so repeated lookups stay short.
		int FindRoot(int n){while(parent[n]!=n){parent[n]=parent[parent[n]];n=parent[n];}return n;}
		for(var t=0;t<triCount;t++)
		{
			int[] i=new int[3];for(var k=0;k<3;k++)i[k]=GetOrAddVertex(pts[indices.Count>0?indices[t*3+k]:t*3+k]);
			// areas holds the cross product length, twice the triangle area, which does not change
			// the weighted centres. A degenerate triangle keeps its near-zero normal.
			var a=verts[i[0]];var b=verts[i[1]];var c=verts[i[2]];var n=Vector3D.CrossProduct(b-a,c-a);areas[t]=n.Length;if(n.Length>1e-12)n.Normalize();normals[t]=n;centres[t]=new Point3D((a.X+b.X+c.X)/3,(a.Y+b.Y+c.Y)/3,(a.Z+b.Z+c.Z)/3);
			// Sorting the endpoints makes both triangles on a shared edge land under the same key.
			for(var k=0;k<3;k++){var u=i[k];var v=i[(k+1)%3];var key=(Math.Min(u,v),Math.Max(u,v));if(!edges.TryGetValue(key,out var owners))edges[key]=owners=[];owners.Add(t);}
		}
		var boundary=new HashSet<int>();
		foreach(var ((u,v),owners) in edges)
		{
			// Two owners whose normals are parallel or opposite merge their faces, and the edge is
			// dropped. Open edges and edges with three or more owners are kept.
			if(owners.Count==2&&Math.Abs(Vector3D.DotProduct(normals[owners[0]],normals[owners[1]]))>0.999999){parent[FindRoot(owners[1])]=FindRoot(owners[0]);continue;}
			var a=verts[u];var b=verts[v];result.Edges.Add((a,b));boundary.Add(u);boundary.Add(v);result.Points.Add(new(new Point3D((a.X+b.X)/2,(a.Y+b.Y)/2,(a.Z+b.Z)/2),"Midpoint"));
		}
		// Only vertices on kept edges become corners, so vertices inside a flat face give no snap
		// point.
		foreach(var v in boundary)result.Points.Add(new(verts[v],"Corner"));
		// Degenerate triangles are left out so they neither form a face nor divide by zero.
		foreach(var region in Enumerable.Range(0,triCount).Where(t=>areas[t]>1e-12).GroupBy(FindRoot))
		{
			var weight=region.Sum(t=>areas[t]);
			result.Points.Add(new(new Point3D(region.Sum(t=>centres[t].X*areas[t])/weight,region.Sum(t=>centres[t].Y*areas[t])/weight,region.Sum(t=>centres[t].Z*areas[t])/weight),"Face centre"));
		}
		return result;
	}

	/// <summary>Uses the saved camera and nearest visible mesh depth, so hidden points behind a solid are excluded.</summary>
	public MeasureHit? Pick(PreviewMesh mesh,PerspectiveCamera camera,Point pixel,double width,double height,string mode,Func<int,bool>? include=null)
	{
		var nearby=new List<(Point3D Point,string Kind,double Distance)>();
		void consider(Point3D p,string kind){var s=PreviewRuler.Project(p,camera,width,height);if(s is Point q&&(q-pixel).Length<=14)nearby.Add((p,kind,(q-pixel).Length));}
		foreach(var x in Points)if(mode=="All"||mode==x.Kind)consider(x.Point,x.Kind);
		if(mode is "All"or"Edge")foreach(var(a,b)in Edges)
		{
			// f is where the cursor's closest point falls along the projected segment, clamped to
			// the endpoints.
			var start=PreviewRuler.Project(a,camera,width,height);var end=PreviewRuler.Project(b,camera,width,height);if(start is not Point A||end is not Point B)continue;var segment=B-A;if(segment.LengthSquared<.00000001)continue;var f=Math.Clamp(Vector.Multiply(pixel-A,segment)/segment.LengthSquared,0,1);
			if((A+f*segment-pixel).Length>14)continue;
			var direction=camera.LookDirection;direction.Normalize();
			var da=Vector3D.DotProduct(a-camera.Position,direction);var ea=Vector3D.DotProduct(b-camera.Position,direction);
			// Converts the screen fraction to a 3D fraction using depths along the view: with
			// depths 1 and 3 and f 0.5, w is 0.5/(1.5+0.5)=0.25.
			var w=f*da/((1-f)*ea+f*da);consider(a+(b-a)*w,"Edge");
		}
		// Point kinds are tried before edges, then nearest first, at most twelve.
		foreach(var x in nearby.OrderBy(c=>c.Kind=="Edge"?1:0).ThenBy(c=>c.Distance).Take(12))
		{
			// Keeps a candidate only when the visible hit at its own projection lies within 1e-5
			// of it.
			var onScreen=PreviewRuler.Project(x.Point,camera,width,height)!.Value;if(PreviewRuler.Pick(mesh,camera,onScreen,width,height,false,include)is {} exact&&(exact.Point-x.Point).Length<.00001)return new(x.Point,true,exact.Triangle,x.Kind);
		}
		return null;
	}
}
