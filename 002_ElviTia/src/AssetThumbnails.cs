/*
 * Loads thumbnail images for asset files and keeps every successful result in a static cache keyed
 * by path, ignoring case. At most two extractions run at once, and each runs on its own background
 * STA thread because the shell COM and WPF imaging calls are made there. Extraction first looks
 * for a companion image beside the file with the same name, decoded to 200 pixels wide. Only when
 * none can be decoded does it ask the Windows shell for a 144×112 image. Every returned bitmap is
 * frozen, so it can be used from threads other than the one that made it.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace ElviTia;

public static class AssetThumbnails
{
    static readonly SemaphoreSlim Gate = new(2);
    static readonly ConcurrentDictionary<string, BitmapSource> Cache = new(StringComparer.OrdinalIgnoreCase);

    public static async Task<BitmapSource?> Load(string path)
    {
        // This fast path returns a cached image without waiting on the gate.
        if (Cache.TryGetValue(path, out var cached)) return cached;
        await Gate.WaitAsync();
        try
        {
            // Checked again because another caller may have loaded the same path while this one
            // waited for the gate.
            if (Cache.TryGetValue(path, out cached)) return cached;
            // RunContinuationsAsynchronously keeps the awaiting code from running inline on the
            // STA thread when SetResult is called.
            var result = new TaskCompletionSource<BitmapSource?>(TaskCreationOptions.RunContinuationsAsynchronously);
            var thread = new Thread(() =>
            {
                // Any exception from Extract, including a failed shell item creation, becomes
                // null.
                try { result.SetResult(Extract(path)); }
                catch { result.SetResult(null); }
            }) { IsBackground = true, Name = "Asset thumbnail" };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            var image = await result.Task;
            // Null results are not cached, so a failed path is tried again on the next call.
            if (image is not null) Cache.TryAdd(path, image);
            return image;
        }
        finally { Gate.Release(); }
    }

    static BitmapSource? Extract(string path)
    {
        if (!File.Exists(path)) return null;
        // For example, "chair.max" is tried as "chair.jpg", then "chair.png", then "chair.jpeg",
        // and the first one that decodes wins.
        foreach (var ext in new[] { ".jpg", ".png", ".jpeg" })
        {
            var companion = Path.ChangeExtension(path, ext);
            // This stops an image file from using itself as its companion: for "photo.png" the
            // .png candidate is skipped.
            if (companion.Equals(path, StringComparison.OrdinalIgnoreCase) || !File.Exists(companion)) continue;
            try
            {
                var preview = new BitmapImage();
                preview.BeginInit();
                // OnLoad decodes the whole file during EndInit, so the file is not read after this
                // method returns.
                preview.CacheOption = BitmapCacheOption.OnLoad;
                preview.DecodePixelWidth = 200;
                preview.UriSource = new Uri(companion);
                preview.EndInit();
                preview.Freeze();
                return preview;
            }
            catch { }
        }
        var item = typeof(IShellItemImageFactory).GUID;
        SHCreateItemFromParsingName(path, IntPtr.Zero, ref item, out var factory);
        try
        {
            var size = new NativeSize { Width = 144, Height = 112 };
            const uint ThumbnailOrPreview = 0x00000008;    // thumbnail only
            var hr = factory.GetImage(size, ThumbnailOrPreview, out var hbitmap);
            // If the first call returns a failing HRESULT, it is retried once with no flags.
            if (hr != 0) hr = factory.GetImage(size, 0, out hbitmap);
            if (hr != 0 || hbitmap == IntPtr.Zero) return null;
            try
            {
                // DeleteObject in the finally releases the GDI bitmap handle even when the
                // conversion throws.
                var image = Imaging.CreateBitmapSourceFromHBitmap(hbitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                image.Freeze();
                return image;
            }
            finally { DeleteObject(hbitmap); }
        }
        finally { Marshal.ReleaseComObject(factory); }
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
    static extern void SHCreateItemFromParsingName(
        string path, IntPtr context, ref Guid iid,
        [MarshalAs(UnmanagedType.Interface)] out IShellItemImageFactory factory);

    [DllImport("gdi32.dll")]
    static extern bool DeleteObject(IntPtr handle);

    [StructLayout(LayoutKind.Sequential)]
    struct NativeSize
    {
        public int Width;
        public int Height;
    }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b")]
    interface IShellItemImageFactory
    {
        [PreserveSig]
        int GetImage(NativeSize size, uint flags, out IntPtr bitmap);
    }
}
