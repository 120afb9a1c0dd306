// Stand-in for the outside library LnxArchive, which is not available. The archive (.lnx) is kept
// as a plain zip file, and LnxZxCompressV3 is a small LZ packer of our own (the original format is
// unknown): 0 ends the data, 1..127 = that many literal bytes follow, 128..255 = copy
// (c & 127) + 3 bytes from (next byte + 1) bytes back.
using System;
using System.IO;
using System.IO.Compression;

namespace LnxArchive
{
    public class LnxCompressor
    {
        public byte[] ArchiveData { private get; set; }

        /// <summary>Returns the bytes of the named file, or null when the archive has no such file.</summary>
        public byte[] ExtractFile(string name)
        {
            using (ZipArchive zip = new ZipArchive(new MemoryStream(ArchiveData), ZipArchiveMode.Read))
                foreach (ZipArchiveEntry e in zip.Entries)
                    if (string.Equals(e.FullName, name, StringComparison.OrdinalIgnoreCase))
                        using (Stream s = e.Open())
                        {
                            MemoryStream ms = new MemoryStream();
                            s.CopyTo(ms);
                            return ms.ToArray();
                        }
            return null;
        }

        public static byte[] LnxZxCompressV3(byte[] data)
        {
            MemoryStream o = new MemoryStream();
            int lit = 0, i = 0;
            while (i < data.Length)
            {
                int bestLen = 0, bestOff = 0;
                for (int off = 1; off <= 256 && off <= i; off++)
                {
                    int len = 0;
                    while (len < 130 && i + len < data.Length && data[i + len] == data[i + len - off]) len++;
                    if (len > bestLen) { bestLen = len; bestOff = off; }
                }
                if (bestLen >= 3)
                {
                    Flush(o, data, i - lit, lit);
                    lit = 0;
                    o.WriteByte((byte)(128 + bestLen - 3));
                    o.WriteByte((byte)(bestOff - 1));
                    i += bestLen;
                }
                else
                {
                    i++;
                    if (++lit == 127) { Flush(o, data, i - lit, lit); lit = 0; }
                }
            }
            Flush(o, data, i - lit, lit);
            o.WriteByte(0);
            return o.ToArray();
        }

        static void Flush(MemoryStream o, byte[] data, int from, int count)
        {
            if (count == 0) return;
            o.WriteByte((byte)count);
            o.Write(data, from, count);
        }
    }
}
