/*
 * Classifies a wall face section as Internal, Outer or Check by testing points in front of and
 * behind it against the room rectangles.
 */
using System.IO;using System.Text.RegularExpressions;using static ElviTia.Json;
namespace ElviTia;

public static class WallFaceGroups{
 /// <summary>
 /// Three points at 20, 50 and 80% along the section are pushed 100 mm out, or thickness plus 100
 /// mm in, and tested against rooms shrunk by 5 mm.
 /// </summary>
 public static string Detect(Scene scene,WallFace face){bool Inside(double x,double y)=>scene.Rooms.Any(r=>{if(r.Center.Length!=3||r.Width<=0||r.Depth<=0)return false;double a=-r.Rotation*Math.PI/180,dx=x-r.Center[0],dy=y-r.Center[1];return Math.Abs(dx*Math.Cos(a)-dy*Math.Sin(a))<r.Width/2-5&&Math.Abs(dx*Math.Sin(a)+dy*Math.Cos(a))<r.Depth/2-5;});var s=face.Area;if(s==null)return "Check";int i=0,o=0;foreach(double f in(double[])[.2,.5,.8]){double along=s.StartMm+s.WidthMm*f,px=face.Normal[1]*along+face.Normal[0]*s.SurfaceMm,py=-face.Normal[0]*along+face.Normal[1]*s.SurfaceMm;if(Inside(px+face.Normal[0]*100,py+face.Normal[1]*100))i++;if(Inside(px-face.Normal[0]*(s.ThicknessMm+100),py-face.Normal[1]*(s.ThicknessMm+100)))o++;}return i==3?"Internal":i==0&&o==3?"Outer":"Check";}}
