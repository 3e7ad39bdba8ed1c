/*
 * Turns a game key and executable path into a frozen WPF icon by checking an in-memory cache, then
 * a PNG under AppDataFolder.Root/GameIcons, then extracting from the executable. On a cache miss,
 * Get builds the PNG name with SafeName, calls Extract only when that PNG is missing, and then
 * loads whatever file exists. Extract first tries the shell image factory at 128 px through
 * ShellImage and falls back to the associated-icon bitmap. Sync guards only the dictionary, so two
 * threads that miss on the same key can both extract, and the last write to Cache wins.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using FenvaRia.ApexWatch.Core;

namespace FenvaRia.ApexWatch.Desktop.Games
{
    /// <summary>
    /// The executable's icon for the Games/History lists: the shell image (IShellItemImageFactory::GetImage,
    /// 128 px with alpha), cached on disk as PNG, with the Icon.ExtractAssociatedIcon bitmap as fallback.
    /// </summary>
    public static class GameIcons
    {
        /// <summary>
        /// Keys match case-insensitively. Failed lookups are stored as null, and nothing in this
        /// class removes entries, so a failed key keeps returning null.
        /// </summary>
        private static readonly Dictionary<string, ImageSource> Cache = new Dictionary<string, ImageSource>(StringComparer.OrdinalIgnoreCase);
        private static readonly object Sync = new object();

        private static string Folder
        {
            get { return Path.Combine(AppDataFolder.Root, "GameIcons"); }
        }

        /// <summary>The icon as a frozen WPF ImageSource, or null when it cannot be extracted.</summary>
        public static ImageSource Get(string key, string exePath)
        {
            if (string.IsNullOrEmpty(key)) return null;
            // The lock covers only the dictionary read. Disk and shell work run outside it, so a
            // slow extraction does not block other lookups.
            lock (Sync) { ImageSource hit; if (Cache.TryGetValue(key, out hit)) return hit; }
            ImageSource img = null;
            try
            {
                // Example: the key "Game: X/1" keeps only the letters and digits and becomes
                // "GameX1.png".
                var png = Path.Combine(Folder, SafeName(key) + ".png");
                if (!File.Exists(png) && !string.IsNullOrEmpty(exePath) && File.Exists(exePath))
                    Extract(exePath, png);
                if (File.Exists(png))
                {
                    var bi = new BitmapImage();
                    bi.BeginInit();
                    // With OnLoad, EndInit reads the whole file, so the PNG is not held open.
                    // Freeze makes the image usable from threads other than the one that created
                    // it.
                    bi.CacheOption = BitmapCacheOption.OnLoad;
                    bi.UriSource = new Uri(png, UriKind.Absolute);
                    bi.EndInit();
                    bi.Freeze();
                    img = bi;
                }
            }
            catch (Exception e) { PluginLog.Warn("Game icon " + key + ": " + e.Message); }
            lock (Sync) { Cache[key] = img; }
            return img;
        }

        private static string SafeName(string key)
        {
            // Every character other than a letter, digit, '.', '-' or '_' is dropped. Every key
            // with no kept character maps to the same "game.png".
            var chars = key.Where(delegate (char c) { return char.IsLetterOrDigit(c) || c == '.' || c == '-' || c == '_'; }).ToArray();
            return chars.Length == 0 ? "game" : new string(chars);
        }

        private static void Extract(string exePath, string target)
        {
            Directory.CreateDirectory(Folder);
            Bitmap src = null;
            // Any exception from the COM or P/Invoke path is swallowed here so that the
            // associated-icon fallback runs.
            try { src = ShellImage(exePath, 128); } catch { src = null; }
            if (src == null)
            {
                using (var ico = System.Drawing.Icon.ExtractAssociatedIcon(exePath))
                {
                    if (ico == null) return;
                    src = ico.ToBitmap();
                }
            }
            // Extract owns src, which came from either path, and disposes it once the PNG is
            // written.
            using (src) src.Save(target, ImageFormat.Png);
        }

        /// <summary>Real icon via SHCreateItemFromParsingName + IShellItemImageFactory::GetImage;
        /// the returned HBITMAP is copied into an ARGB GDI+ Bitmap.</summary>
        private static Bitmap ShellImage(string path, int size)
        {
            IShellItemImageFactory factory;
            // PreserveSig is false, so a failing HRESULT throws. Extract catches that throw.
            SHCreateItemFromParsingName(path, IntPtr.Zero, typeof(IShellItemImageFactory).GUID, out factory);
            if (factory == null) return null;
            IntPtr hbmp;
            if (factory.GetImage(new NativeSize { Width = size, Height = size }, 0x05 /* BIGGERSIZEOK | ICONONLY */, out hbmp) != 0 || hbmp == IntPtr.Zero)
                return null;
            try
            {
                using (var decoded = Image.FromHbitmap(hbmp))
                {
                    // The pixels are locked so that a second Bitmap can wrap them in 32bpp ARGB
                    // layout.
                    var bd = decoded.LockBits(new Rectangle(0, 0, decoded.Width, decoded.Height), ImageLockMode.ReadOnly, decoded.PixelFormat);
                    try
                    {
                        // The view wraps the locked memory without copying it. new Bitmap(view)
                        // copies the pixels into its own storage before UnlockBits and the dispose
                        // of decoded release that memory.
                        var view = new Bitmap(decoded.Width, decoded.Height, bd.Stride, System.Drawing.Imaging.PixelFormat.Format32bppArgb, bd.Scan0);
                        var clone = new Bitmap(view); view.Dispose();
                        return clone;
                    }
                    finally { decoded.UnlockBits(bd); }
                }
            }
            finally { DeleteObject(hbmp); }
        }

        /// <summary>
        /// Sequential layout of two ints matches the native SIZE that GetImage takes by value.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct NativeSize { public int Width, Height; }

        [ComImport]
        [Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellItemImageFactory
        {
            /// <summary>
            /// PreserveSig returns the HRESULT as an int instead of throwing, so ShellImage can
            /// test for 0.
            /// </summary>
            [PreserveSig]
            int GetImage(NativeSize size, int flags, out IntPtr phbm);
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
        private static extern void SHCreateItemFromParsingName(
            [MarshalAs(UnmanagedType.LPWStr)] string path, IntPtr pbc,
            [MarshalAs(UnmanagedType.LPStruct)] Guid riid,
            [MarshalAs(UnmanagedType.Interface)] out IShellItemImageFactory factory);

        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);
    }
}
