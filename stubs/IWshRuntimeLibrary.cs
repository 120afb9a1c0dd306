// Stand-in for the Windows Script Host object library (COM interop IWshRuntimeLibrary), which cannot be
// referenced here. Only what the editor uses: WshShell.CreateShortcut(path).TargetPath, read straight
// from the .lnk file (shell link format: header, optional ID list, LinkInfo with the local base path or
// network share plus suffix, else the relative path string beside the .lnk).
using System;
using System.IO;
using System.Text;

namespace IWshRuntimeLibrary
{
    public interface IWshShortcut
    {
        string TargetPath { get; }
    }

    public class WshShell
    {
        public object CreateShortcut(string PathLink)
        {
            return new WshShortcut(PathLink);
        }
    }

    class WshShortcut : IWshShortcut
    {
        public string TargetPath { get; }

        public WshShortcut(string pathLink)
        {
            TargetPath = File.Exists(pathLink) ? ReadTarget(File.ReadAllBytes(pathLink), pathLink) : "";
        }

        static string ReadTarget(byte[] d, string pathLink)
        {
            if (d.Length < 0x4C || BitConverter.ToInt32(d, 0) != 0x4C) return "";
            int flags = BitConverter.ToInt32(d, 0x14);
            bool unicode = (flags & 0x80) != 0;
            int p = 0x4C;
            if ((flags & 0x01) != 0) p += 2 + BitConverter.ToUInt16(d, p);   // LinkTargetIDList

            if ((flags & 0x02) != 0)                                        // LinkInfo
            {
                int li = p, headerSize = BitConverter.ToInt32(d, li + 4), liFlags = BitConverter.ToInt32(d, li + 8);
                p += BitConverter.ToInt32(d, li);
                string suffix = headerSize >= 0x24 ? Utf16(d, li + BitConverter.ToInt32(d, li + 0x20)) : Ansi(d, li + BitConverter.ToInt32(d, li + 0x18));
                if ((liFlags & 0x01) != 0)
                {
                    string basePath = headerSize >= 0x24 ? Utf16(d, li + BitConverter.ToInt32(d, li + 0x1C)) : Ansi(d, li + BitConverter.ToInt32(d, li + 0x10));
                    if (basePath != "") return basePath + suffix;
                }
                if ((liFlags & 0x02) != 0)
                {
                    int net = li + BitConverter.ToInt32(d, li + 0x14);
                    string share = Ansi(d, net + BitConverter.ToInt32(d, net + 8));
                    if (share != "") return share.TrimEnd('\\') + "\\" + suffix;
                }
            }

            // StringData: NAME, RELATIVE_PATH, ... each a character count and the characters.
            for (int bit = 0x04; bit <= 0x08; bit <<= 1)
            {
                if ((flags & bit) == 0) continue;
                int n = BitConverter.ToUInt16(d, p);
                string s = unicode ? Encoding.Unicode.GetString(d, p + 2, n * 2) : Encoding.Default.GetString(d, p + 2, n);
                p += 2 + n * (unicode ? 2 : 1);
                if (bit == 0x08) return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(pathLink), s));
            }
            return "";
        }

        static string Ansi(byte[] d, int p)
        {
            int e = Array.IndexOf(d, (byte)0, p);
            return Encoding.Default.GetString(d, p, (e < 0 ? d.Length : e) - p);
        }

        static string Utf16(byte[] d, int p)
        {
            int e = p;
            while (e + 1 < d.Length && (d[e] != 0 || d[e + 1] != 0)) e += 2;
            return Encoding.Unicode.GetString(d, p, e - p);
        }
    }
}
