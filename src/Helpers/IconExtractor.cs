using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace LansaNex.Helpers;

/// <summary>Icône d'un exécutable ou d'un raccourci (tuiles de « Mes jeux »). Null si aucune.</summary>
public static class IconExtractor
{
    public static ImageSource? FromFile(string path, int size)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path) || path.Contains("://") || !File.Exists(path)) return null;
            IntPtr icon = IntPtr.Zero;
            // Un .exe donne son icône à la taille voulue ; sinon (raccourci…) l'icône du shell.
            if (path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                var icons = new IntPtr[1];
                PrivateExtractIcons(path, 0, size, size, icons, null, 1, 0);
                icon = icons[0];
            }
            if (icon == IntPtr.Zero)
            {
                var info = new SHFILEINFO();
                if (SHGetFileInfo(path, 0, ref info, (uint)Marshal.SizeOf<SHFILEINFO>(), SHGFI_ICON | SHGFI_LARGEICON) != IntPtr.Zero)
                    icon = info.hIcon;
            }
            if (icon == IntPtr.Zero) return null;
            try
            {
                var src = Imaging.CreateBitmapSourceFromHIcon(icon, Int32Rect.Empty, BitmapSizeOptions.FromWidthAndHeight(size, size));
                src.Freeze();
                return src;
            }
            finally { DestroyIcon(icon); }
        }
        catch { return null; }
    }

    private const uint SHGFI_ICON = 0x100, SHGFI_LARGEICON = 0x0;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEINFO
    {
        public IntPtr hIcon;
        public int iIcon;
        public uint dwAttributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string szTypeName;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern uint PrivateExtractIcons(string file, int index, int cx, int cy, IntPtr[] icons, uint[]? ids, uint count, uint flags);
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SHGetFileInfo(string path, uint attributes, ref SHFILEINFO info, uint size, uint flags);
    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr icon);
}
