using System;
using System.IO;
using System.Security.Principal;
using ZstdSharp;

namespace PrilaVia
{
    internal static class MilelixDataFiles
    {
        /// <summary>The SID of the user this program runs as, or null when it cannot be read.</summary>
        internal static string CurrentSid()
        {
            try
            {
                using (WindowsIdentity me = WindowsIdentity.GetCurrent())
                    return me.User == null ? null : me.User.Value;
            }
            catch (Exception) { return null; }
        }

        /// <summary>True when path is root itself or lies below it; case and a trailing separator are ignored.</summary>
        internal static bool Inside(string path, string root)
        {
            if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(root)) return false;
            try
            {
                string p = Path.GetFullPath(path).TrimEnd('\\', '/');
                string r = Path.GetFullPath(root).TrimEnd('\\', '/');
                if (r.Length == 0) return false;
                return string.Equals(p, r, StringComparison.OrdinalIgnoreCase)
                    || (p.Length > r.Length && p.StartsWith(r, StringComparison.OrdinalIgnoreCase) && (p[r.Length] == '\\' || p[r.Length] == '/'));
            }
            catch (Exception) { return false; }
        }

        /// <summary>A junction or symbolic link; one that cannot be read counts as a link, so it is never followed.</summary>
        internal static bool IsLink(string directory)
        {
            try { return (File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0; }
            catch (Exception) { return true; }
        }
    }

    /// <summary>zstd frames for the encrypted config, through the served package ZstdSharp.Port.</summary>
    internal static class MilelixZstd
    {
        internal static byte[] Encode(byte[] data)
        {
            using (Compressor c = new Compressor(Compressor.DefaultCompressionLevel)) return c.Wrap(data).ToArray();
        }

        /// <summary>Throws InvalidDataException for anything that is not a whole zstd frame.</summary>
        internal static byte[] Decode(byte[] data)
        {
            try
            {
                using (MemoryStream input = new MemoryStream(data))
                using (DecompressionStream z = new DecompressionStream(input))
                using (MemoryStream output = new MemoryStream())
                {
                    z.CopyTo(output);
                    if (data.Length > 0 && output.Length == 0 && input.Position == 0) throw new InvalidDataException("zstd");
                    return output.ToArray();
                }
            }
            catch (InvalidDataException) { throw; }
            catch (Exception ex) { throw new InvalidDataException("داده zstd معتبر نیست.", ex); }
        }
    }
}
