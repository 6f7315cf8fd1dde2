/*
 * Renders the world offscreen through the preview's camera lens at 1920 pixels on the long side
 * and saves it as a new PNG. Throws when the aspect is unusable or the file already exists.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using ElviTia.Commercial;

namespace ElviTia;
public static class PreviewSnapshot
{
	/// <summary>Renders the model through the same camera lens as the preview.</summary>
	public static void Save(string path,Model3DGroup world,PerspectiveCamera camera,double aspect)
	{
		if(!double.IsFinite(aspect)||aspect<=0)throw new InvalidDataException("Preview size is unavailable.");
		// Aspect 1.5 gives 1920×1280; aspect 0.5 gives 960×1920.
		var width=(int)Math.Round(aspect>=1?1920:1920*aspect);
		var height=(int)Math.Round(aspect>=1?1920/aspect:1920);
		// Extreme aspects can round a side to zero, which the bitmap would reject.
		width=Math.Max(1,width);
		height=Math.Max(1,height);
		var viewport=new Viewport3D{Camera=CameraLens.Projection(camera.Clone(),aspect)};
		viewport.Children.Add(new ModelVisual3D{Content=world.Clone()});
		var surface=new Border{Width=width,Height=height,Background=new SolidColorBrush(Color.FromRgb(57,61,66)),Child=viewport};
		// The surface is in no window, so layout must run by hand before rendering, or the bitmap
		// comes out empty.
		surface.Measure(new Size(width,height));
		surface.Arrange(new(0,0,width,height));
		surface.UpdateLayout();
		var bitmap=new RenderTargetBitmap(width,height,96,96,PixelFormats.Pbgra32);
		bitmap.Render(surface);
		var encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(bitmap));
		Directory.CreateDirectory(Path.GetDirectoryName(path)!);
		// CreateNew fails rather than overwriting an existing file.
		using var stream=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None);encoder.Save(stream);
	}
}
