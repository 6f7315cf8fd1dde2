/*
 * Exports the scene's boxes, cylinders and ellipsoids as a binary STL triangle mesh. It writes to
 * a sibling .tmp file and moves that over the target only after every object is written. Each
 * object is rotated about X, then Y, then Z, then translated, and the triangle count is patched
 * into the header at the end.
 */
using System;
using System.IO;
using System.Windows.Media.Media3D;
namespace ElviTia;

public static class DesignMesh
{
public static void Save(Scene scene,string path)
{
var temp=path+".tmp";
// The inner block closes the writer and file before File.Move runs; the finally removes the temp
// file whenever the move did not happen.
try
{
{
// Binary STL layout: an 80-byte zero header, a uint32 count written as 0 and patched later, then
// 50 bytes per triangle.
using var file=File.Create(temp);using var writer=new BinaryWriter(file);writer.Write(new byte[80]);writer.Write(0u);uint count=0;
foreach(var item in scene.Objects)
{
if(item.Kind=="asset")throw new InvalidDataException("Design preview cannot represent native library assets. Load an exported STL instead.");
var transform=new Transform3DGroup();
transform.Children.Add(new RotateTransform3D(new AxisAngleRotation3D(new(1,0,0),item.Rotation[0])));
transform.Children.Add(new RotateTransform3D(new AxisAngleRotation3D(new(0,1,0),item.Rotation[1])));
transform.Children.Add(new RotateTransform3D(new AxisAngleRotation3D(new(0,0,1),item.Rotation[2])));
transform.Children.Add(new TranslateTransform3D(item.Position[0],item.Position[1],item.Position[2]));
// Size holds full width, depth and height, so x and y are half-extents, and every shape sits on
// z=0 and rises to z.
double x=item.Size[0]/2,y=item.Size[1]/2,z=item.Size[2];
void Face(Point3D a,Point3D b,Point3D c)
{
// With 2208 triangles per ellipsoid, 192 per cylinder and 12 per box, this cap bounds the file
// size.
if(count>=500_000)throw new InvalidDataException("Design preview is too large.");
writer.Write(0f);writer.Write(0f);writer.Write(0f);
foreach(var p in new[]{a,b,c}){var q=transform.Transform(p);writer.Write((float)q.X);writer.Write((float)q.Y);writer.Write((float)q.Z);}
writer.Write((ushort)0);count++;
}
Point3D At(int latitude,int longitude)
{
var phi=latitude*Math.PI/24;var theta=longitude*Math.PI/24;
// Latitude 0 gives phi=0 and the bottom pole at z=0; latitude 24 gives phi=pi and the top pole at
// z.
return new(x*Math.Sin(phi)*Math.Cos(theta),y*Math.Sin(phi)*Math.Sin(theta),z/2-z/2*Math.Cos(phi));
}
if(item.Kind=="box")
{
var p=new[]{new Point3D(-x,-y,0),new Point3D(x,-y,0),new Point3D(x,y,0),new Point3D(-x,y,0),new Point3D(-x,-y,z),new Point3D(x,-y,z),new Point3D(x,y,z),new Point3D(-x,y,z)};
foreach(var f in new[]{new[]{0,3,2,1},new[]{4,5,6,7},new[]{0,1,5,4},new[]{1,2,6,5},new[]{2,3,7,6},new[]{3,0,4,7}}){Face(p[f[0]],p[f[1]],p[f[2]]);Face(p[f[0]],p[f[2]],p[f[3]]);}
}
else if(item.Kind=="cylinder")
{
for(int i=0;i<48;i++)
{
double a=i*Math.PI/24,b=(i+1)*Math.PI/24;
var a0=new Point3D(x*Math.Cos(a),y*Math.Sin(a),0);var b0=new Point3D(x*Math.Cos(b),y*Math.Sin(b),0);
var a1=new Point3D(b0.X,b0.Y,z);var b1=new Point3D(a0.X,a0.Y,z);
Face(a0,b0,a1);Face(a0,a1,b1);Face(new Point3D(0,0,0),b0,a0);Face(new Point3D(0,0,z),b1,a1);
}
}
else if(item.Kind=="sphere")
{
for(int i=0;i<24;i++)
for(int j=0;j<48;j++)
{
// The first and last rings meet at a pole, so one triangle of each quad there collapses and is
// skipped.
if(i>0)Face(At(i,j),At(i,j+1),At(i+1,j+1));
if(i<23)Face(At(i,j),At(i+1,j+1),At(i+1,j));
}
}
else throw new InvalidDataException("Unsupported design preview primitive.");
}
writer.Seek(80,SeekOrigin.Begin);writer.Write(count);
}
File.Move(temp,path,true);
}
finally{if(File.Exists(temp))File.Delete(temp);}
}
}
