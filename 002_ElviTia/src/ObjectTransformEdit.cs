/*
 * Applies a scale, mirror or rotation request to selected scene objects and returns the edited
 * scene. Create checks the request and then takes one of three paths: it passes pelmet width
 * changes to PelmetEditing, it scales and mirrors textures only, or it moves and resizes whole
 * upright objects about their common centre. It then runs the scene's Validate on the result.
 * Validate re-runs Create on the earlier scene and compares JSON, so an edited scene is accepted
 * only if it is exactly what the request produces.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Media.Media3D;

namespace ElviTia;

public sealed class ObjectTransformRequest {
    public string[] Ids { get; set; } = [];
    public double Scale { get; set; } = 1;   // 1.40 = 140%
    /// <summary>
    /// When set, every other field is ignored and Create returns the result of PelmetEditing.Resize
    /// directly.
    /// </summary>
    public PelmetWidthChange PelmetWidth { get; set; }
    public bool TextureOnly { get; set; }
    public bool Mirror { get; set; }
    public double AxisDegrees { get; set; }
    public double RotateDegrees { get; set; }
}

public static class ObjectTransformEdit {
    public static Scene Create(Scene source, ObjectTransformRequest r) {
        if (r.PelmetWidth != null)
            return PelmetEditing.Resize(source, r.Ids, r.PelmetWidth);
        if (r.Ids.Length == 0 || r.Ids.Any(id => !source.Objects.Any(o => o.Id == id)))
            throw new IOException("Select the object again.");
        // The IsFinite check is what rejects a NaN scale, since both range comparisons are false
        // for NaN.
        if (r.Scale < 0.05 || r.Scale > 20 || !double.IsFinite(r.Scale) || !double.IsFinite(r.AxisDegrees) || !double.IsFinite(r.RotateDegrees))
            throw new IOException("Enter scale between 5% and 2000%.");
        var s = OpeningGeometry.Copy(source);
        var selected = s.Objects.Where(o=>r.Ids.Contains(o.Id)).ToArray();
        if (r.TextureOnly && r.RotateDegrees != 0) throw new IOException("Rotation requires whole object mode.");
        if (r.TextureOnly) {
            var textured=selected.Where(o=>o.TextureId.Length>0).ToArray();
            if (textured.Length==0) throw new IOException("Select a part with an image/texture, or choose Object mode.");
            // Texture mode changes only parts that have a texture. Positions and sizes stay as
            // they are, and Scale multiplies the existing TextureScale.
            foreach (var o in textured) { if(r.Mirror)o.TextureMirror=!o.TextureMirror; o.TextureScale*=r.Scale; }
        } else {
            // Object mode refuses walls, wall finishes and any part of an opening group.
            if (selected.Any(o=>o.FinishFaceKey.Length>0||o.WallCode.Length>0||WallFaceSections.BoundaryWall(o)) || OpeningGeometry.Groups(source,r.Ids).Count>0)
                throw new IOException("Use Image / Texture mode for a wall image; use Resize opening for windows and doors.");
            if (selected.Any(o=>Math.Abs(o.Rotation[0])>0.001||Math.Abs(o.Rotation[1])>0.001||o.PlanOutline.Length!=0||o.PlanDetails.Length!=0)) throw new IOException("This control supports upright objects. Use remodel instructions for tilted or custom-plan geometry.");
            var points=selected.SelectMany(WallFaceSections.Corners).ToArray();
            double angle=r.AxisDegrees*Math.PI/180,ux=Math.Cos(angle),uy=Math.Sin(angle);
            // The centre is the middle of the corners' bounding box measured along the axis
            // direction u and its perpendicular, then turned back into world X and Y. With
            // AxisDegrees 0, u is (1,0) and this is the plain box centre. Z uses the plain
            // vertical midpoint.
            double rotatedCentreX=(points.Min(p=>p.X*ux+p.Y*uy)+points.Max(p=>p.X*ux+p.Y*uy))/2;
            double rotatedCentreY=(points.Min(p=>-p.X*uy+p.Y*ux)+points.Max(p=>-p.X*uy+p.Y*ux))/2;
            double cx=rotatedCentreX*ux-rotatedCentreY*uy,cy=rotatedCentreX*uy+rotatedCentreY*ux,cz=(points.Min(p=>p.Z)+points.Max(p=>p.Z))/2;
            foreach (var o in selected) {
                double ox = o.Position[0] - cx, oy = o.Position[1] - cy;
                if (r.Mirror) {
                    // Subtracting twice the component along u reflects the offset across the line
                    // through the centre perpendicular to u, so at axis 0 only X is negated. The
                    // heading becomes 2*AxisDegrees minus the old heading, so 30 becomes -30 at
                    // axis 0.
                    double p=ox*ux+oy*uy;ox-=2*p*ux;oy-=2*p*uy;
                    o.Rotation[2]=Normalize(2*r.AxisDegrees-o.Rotation[2]);
                    o.MirrorX=!o.MirrorX;
                }
                // Mirror, then rotation, then scale act on the same offset from the centre, so the
                // order of these blocks affects the result.
                if (r.RotateDegrees != 0) { double rotation=r.RotateDegrees*Math.PI/180,cos=Math.Cos(rotation),sin=Math.Sin(rotation);double tx=ox*cos-oy*sin;oy=ox*sin+oy*cos;ox=tx;o.Rotation[2]=Normalize(o.Rotation[2]+r.RotateDegrees); }
                o.Position = [
                    cx + ox * r.Scale, cy + oy * r.Scale,
                    cz + (o.Position[2] - cz) * r.Scale
                ];
                // Sizes and the arch, frame and bevel measurements scale by the same factor as the
                // offsets.
                o.Size = o.Size.Select(v => v * r.Scale).ToArray();
                o.ArchRise *= r.Scale;
                o.FrameWidth *= r.Scale;
                o.BevelRadius *= r.Scale;
            }
        }
        s.Validate();
        return s;
    }
    /// <summary>
    /// Wraps an angle into [-180, 180). The second +360 handles C#'s negative remainder, so 190
    /// gives -170 and -190 gives 170.
    /// </summary>
    static double Normalize(double a) { return (((a + 180) % 360) + 360) % 360 - 180; }
    public static void Validate(Scene before, Scene after, ObjectTransformRequest r) {
        // Applying the same request to the previous model must produce exactly
        // this complete scene. No hidden geometry, texture, issue, or energy
        // data may be lost while moving/resizing furniture.
        if (Json.Encode(Create(before, r)) != Json.Encode(after))
            throw new IOException("Mirror/scale must preserve unrelated model data.");
    }
}
