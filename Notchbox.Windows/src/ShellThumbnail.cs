/*
 * Asks the Windows shell for a 240×240 thumbnail of a file through its image-factory interface and
 * copies the result into a frozen WPF BitmapSource. Returns null when the shell cannot supply one.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace Notchbox.Windows;

internal static class ShellThumbnail
{
    [StructLayout(LayoutKind.Sequential)]
    private struct PixelSize
    {
        public int Width;
        public int Height;
    }

    [ComImport]
    [Guid("BCC18B79-BA16-442F-80C4-8A59C30C463B")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IImageFactory
    {
        [PreserveSig]
        int GetImage(PixelSize size, uint flags, out nint bitmap);
    }

    /// <summary>
    /// With PreserveSig false, a failing HRESULT throws: COMException, or the mapped exception for a
    /// missing file, denied access or a bad path. Read turns each of them into null.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
    private static extern void SHCreateItemFromParsingName(
        string path, nint context, ref Guid interfaceId, out IImageFactory factory);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(nint bitmap);

    public static BitmapSource? Read(string path)
    {
        IImageFactory? factory = null;
        var bitmap = IntPtr.Zero;
        try
        {
            var identifier = typeof(IImageFactory).GUID;
            SHCreateItemFromParsingName(path, IntPtr.Zero, ref identifier, out factory);
            // A failing HRESULT or a zero handle means there is no thumbnail, so the method
            // returns null.
            if (factory.GetImage(new PixelSize { Width = 240, Height = 240 }, 8, out bitmap) != 0 ||
                bitmap == IntPtr.Zero) return null;
            // The pixels are copied into a WPF bitmap, so the GDI handle can be deleted in
            // finally; Freeze lets callers on other threads use the result.
            var source = Imaging.CreateBitmapSourceFromHBitmap(
                bitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            source.Freeze();
            return source;
        }
        catch (Exception exception) when (exception is COMException or IOException or UnauthorizedAccessException
            or ArgumentException) { return null; }
        finally
        {
            // The bitmap handle and the COM wrapper are released on every path, including the
            // early null return and caught exceptions.
            if (bitmap != IntPtr.Zero) DeleteObject(bitmap);
            if (factory != null) Marshal.ReleaseComObject(factory);
        }
    }
}
