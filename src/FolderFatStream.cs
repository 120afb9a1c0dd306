/*
 * Presents a host folder as a sector-addressed SD card image. Build scans the folder and lays
 * every file and directory out in contiguous clusters. It keeps the MBR, boot sector, FSInfo, both
 * FAT copies and all directory sectors in Sectors, while file contents stay in Extents and are
 * read from disk only when the guest asks. Read and Write serve the guest one sector at a time
 * under Gate; writes go into Sectors and mark DirtyClusters. SyncToFolder parses the guest's
 * directory tree back out of the image, compares it with Known, and then writes, creates and
 * deletes host entries, recording OwnWrites so the watcher can tell them from real host changes.
 * RefreshUnsafeFromHost syncs first and then rebuilds; the card geometry stays as the first Build
 * fixed it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace LordeNo
{
    /// <summary>Slozka PC videna jako obraz SD karty: MBR + jeden oddil FAT32 s dlouhymi jmeny (LFN).
    /// Boot, FAT, adresare a zapisy guesta jsou v pameti, data souboru se ctou ze slozky az pri cteni.
    /// SyncToFolder zapise zmeny guesta zpet do slozky; vse pod zamkem (timer IDE vs. emulator).</summary>
    class FolderFatStream : Stream
    {
        /// <summary>
        /// The MBR is sector 0 and nothing between it and this sector is ever stored, so those
        /// sectors read as zeros.
        /// </summary>
        const long PartStart = 2048;
        /// <summary>
        /// The boot sector at PartStart, FSInfo at +1 and their backups at +6 and +7 all lie inside
        /// this reserved area, before the first FAT.
        /// </summary>
        const long Reserved = 32;
        const long MinClusters = 65536 + 16;            //FAT32 potrebuje aspon 65525 clusteru
        /// <summary>
        /// Without Force, a sync waits until the guest has been idle this long, so directories the
        /// guest is halfway through updating are not parsed.
        /// </summary>
        const long GuestBusyMs = 2000;
        const string Chars83 = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789!#$%&'()@^_`{}~-";
        /// <summary>
        /// Names that are already uppercase 8.3 get only a short entry: "README.TXT" matches, while
        /// "readme.txt" and "a.b.c" do not and also get LFN entries.
        /// </summary>
        static readonly Regex Fits83 = new Regex(@"^[A-Z0-9!#$%&'()@^_`{}~-]{1,8}(\.[A-Z0-9!#$%&'()@^_`{}~-]{1,3})?$");
        /// <summary>
        /// Host entries with these characters are skipped by Build, and guest entries with them are
        /// dropped by ParseDir.
        /// </summary>
        static readonly char[] BadChars = "\"*/:<>?\\|".ToCharArray();
        /// <summary>
        /// Byte offsets of the 13 UTF-16 characters inside a 32-byte LFN entry; Lfn writes them and
        /// ParseDir reads them back.
        /// </summary>
        static readonly int[] LfnOfs = { 1, 3, 5, 7, 9, 14, 16, 18, 20, 22, 24, 28, 30 };

        /// <summary>
        /// Host is set only by Build; Cluster and Count are the first cluster and the length of a
        /// contiguous run, and Cluster is 0 when Count is 0.
        /// </summary>
        class Node { public string Name, Host; public bool Dir; public long Size, Cluster, Count; public List<Node> Kids; }
        /// <summary>
        /// Extent: Count sectors from Start whose bytes come from host file Path at offset (sector
        /// - Start) * 512.
        /// </summary>
        class Extent { public long Start, Count; public string Path; }

        /// <summary>
        /// The guest I/O thread and the sync timer both take this lock; Build, sync, Read and Write
        /// all run under it.
        /// </summary>
        readonly object Gate = new object();
        readonly FileSystemWatcher Watcher;
        readonly Stopwatch Clock = Stopwatch.StartNew();
        long LastGuestMs, LastHostMs;
        /// <summary>
        /// Spc and Clusters are set by the first Build and kept afterwards; DataStart is the sector
        /// of cluster 2.
        /// </summary>
        long Pos, Spc, Clusters, FatSectors, DataStart;
        /// <summary>
        /// An entry here overrides Extents; a sector in neither place reads as zeros.
        /// </summary>
        Dictionary<long, byte[]> Sectors;               //boot, FAT, adresare, zapisy guesta
        List<Extent> Extents;                           //data souboru slozky, serazena podle sektoru
        Dictionary<string, Node> Known;                 //stav slozky po sestaveni / poslednim syncu
        /// <summary>
        /// Clusters the guest wrote into since the last build or sync; any file whose chain touches
        /// one is rewritten on sync.
        /// </summary>
        readonly HashSet<long> DirtyClusters = new HashSet<long>();
        readonly Dictionary<string, string> OwnWrites = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);    //cesta -> Stamp po zapisu zpet
        /// <summary>
        /// A single host file is held open so that consecutive sector reads of one file reuse the
        /// handle.
        /// </summary>
        FileStream OpenFile;
        string OpenPath;

        public string RootFolder;
        public bool AllowWrite;
        /// <summary>
        /// HostChanged stays set until a rebuild succeeds, HostChangePending is cleared once a
        /// refresh is attempted, and HasUnsyncedChanges is set by Write.
        /// </summary>
        public volatile bool HostChanged, HostChangePending, HasUnsyncedChanges;
        public int SkippedCount;
        public string LastSyncMessage = "";
        /// <summary>
        /// These are read without Gate, through Volatile, so a caller can poll whether the guest
        /// and the host have both been quiet.
        /// </summary>
        public long IdleMs => Clock.ElapsedMilliseconds - Volatile.Read(ref LastGuestMs);
        public long HostQuietMs => Clock.ElapsedMilliseconds - Volatile.Read(ref LastHostMs);

        public FolderFatStream(string FullFolderPath, bool AllowWrite)
        {
            // A full path makes watcher event paths and Path.Combine(RootFolder, ...) keys in
            // OwnWrites compare as equal strings.
            RootFolder = Path.GetFullPath(FullFolderPath);
            this.AllowWrite = AllowWrite;
            Build();
            Watcher = new FileSystemWatcher(RootFolder) { IncludeSubdirectories = true };
            Watcher.Changed += (s, e) => HostEvent(e.FullPath);
            Watcher.Created += (s, e) => HostEvent(e.FullPath);
            Watcher.Deleted += (s, e) => HostEvent(e.FullPath);
            // Passing null never matches OwnWrites, so every rename counts as a host change.
            Watcher.Renamed += (s, e) => HostEvent(null);      //zapis zpet nikdy neprejmenovava
            Watcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Runs on watcher threads outside Gate; OwnWrites is locked separately so these events do
        /// not wait for guest I/O.
        /// </summary>
        void HostEvent(string FullPath)
        {
            // Our own write-back is not a host change: its events find the path as the write-back left it (the
            // lock holds them until it is recorded). Any other event is one, however soon after a write-back.
            lock (OwnWrites)
                if (FullPath != null && OwnWrites.TryGetValue(FullPath, out string S) && S == Stamp(FullPath))
                    return;
            Volatile.Write(ref LastHostMs, Clock.ElapsedMilliseconds);
            HostChanged = HostChangePending = true;
        }

        /// <summary>
        /// Cluster 2 starts at DataStart; with Spc 8, cluster 5 starts at DataStart + 24.
        /// </summary>
        long ClusterSector(long C) => DataStart + (C - 2) * Spc;

        /// <summary>Cas posledniho zapisu a delka polozky slozky ("" = neexistuje).</summary>
        static string Stamp(string P)
        {
            // A directory's stamp carries length -1, so only its write time can change its stamp.
            FileSystemInfo I = Directory.Exists(P) ? (FileSystemInfo)new DirectoryInfo(P) : new FileInfo(P);
            return I.Exists ? I.LastWriteTimeUtc.Ticks + ":" + ((I as FileInfo)?.Length ?? -1) : "";
        }

        #region sestaveni obrazu ze slozky
        /// <summary>
        /// Builds the image in local variables and swaps them in only at the end, so an exception
        /// leaves the previous image, Known and the dirty state untouched.
        /// </summary>
        void Build()
        {
            int Skipped = 0;
            long Bytes = 0;
            List<Node> Scan(string Dir)
            {
                var L = new List<Node>();
                foreach (FileSystemInfo I in new DirectoryInfo(Dir).EnumerateFileSystemInfos())
                {
                    bool IsDir = (I.Attributes & FileAttributes.Directory) != 0;
                    long Size = IsDir ? 0 : ((FileInfo)I).Length;
                    // A size above uint.MaxValue does not fit the 32-bit size field; reparse
                    // points are skipped so links and loops are never followed.
                    if (I.Name.IndexOfAny(BadChars) >= 0 || I.Name.Length > 255 || Size > uint.MaxValue
                        || (I.Attributes & FileAttributes.ReparsePoint) != 0)
                    {
                        Skipped++;
                        continue;
                    }
                    // A subdirectory that cannot be enumerated throws out of the nested Scan and
                    // is counted as skipped rather than aborting the build.
                    try { L.Add(new Node { Name = I.Name, Host = I.FullName, Dir = IsDir, Size = Size, Kids = IsDir ? Scan(I.FullName) : null }); }
                    catch { Skipped++; }    //neciteny podadresar
                    Bytes += Size;
                }
                return L;
            }
            Node Root = new Node { Dir = true, Kids = Scan(RootFolder) };
            // Spc doubles while the content needs more than 4,000,000 clusters, up to 64. For 10
            // GB: 19.5M, 9.8M, 4.9M, then 2.4M clusters, which gives Spc 8.
            if (Spc == 0)
            {
                Spc = 1;
                while (Spc < 64 && Bytes / (Spc * 512) > 4000000)
                    Spc *= 2;
            }
            long ClBytes = Spc * 512, Next = 2;
            // Allocation is depth-first, and each node takes Count consecutive clusters from Next,
            // so every FAT chain is linear. A directory needs 32 bytes for each of the two dot
            // entries (not for the root) and for each child's short entry plus its LFN entries;
            // e.g. a subdirectory with 3 children, one needing 2 LFN entries, needs (2 + 2 + 2 +
            // 3) * 32 = 288 bytes, which is 1 cluster at Spc 1.
            void Alloc(Node N)
            {
                N.Count = N.Dir ? Math.Max(1, (((N == Root ? 0 : 2) + N.Kids.Sum(K => 1 + LfnCount(K.Name))) * 32 + ClBytes - 1) / ClBytes)
                                : (N.Size + ClBytes - 1) / ClBytes;
                N.Cluster = N.Count == 0 ? 0 : Next;
                Next += N.Count;
                if (N.Dir)
                    foreach (Node K in N.Kids)
                        Alloc(K);
            }
            Alloc(Root);
            // The card size is fixed by the first build (the guest has seen its CSD): content plus 128 MB free.
            if (Clusters == 0)
            {
                // With Spc 1, 128 MB adds 262144 free clusters; MinClusters keeps small folders
                // above the FAT32 cluster threshold. FAT size covers 4 bytes per entry, including
                // entries 0 and 1: 65552 clusters give (65554 * 4 + 511) / 512 = 513 sectors.
                Clusters = Math.Max(MinClusters, Next - 2 + (128L << 20) / ClBytes);
                FatSectors = ((Clusters + 2) * 4 + 511) / 512;
                DataStart = PartStart + Reserved + 2 * FatSectors;
            }
            // A rebuild has to fit the geometry that the guest already saw.
            if (Next - 2 > Clusters)
                throw new IOException("The folder no longer fits the card; insert it again");

            var Sec = new Dictionary<long, byte[]>();
            var Ext = new List<Extent>();
            var Kn = new Dictionary<string, Node>(StringComparer.OrdinalIgnoreCase);
            uint[] Fat = new uint[Clusters + 2];
            Fat[0] = 0x0FFFFFF8;
            Fat[1] = 0x0FFFFFFF;
            // Put builds the FAT chain, records the node in Known by relative path, adds an Extent
            // for file data, and builds directory sectors recursively.
            void Put(Node N, Node Parent, string Rel)
            {
                for (long i = 0; i < N.Count; i++)
                    Fat[N.Cluster + i] = i == N.Count - 1 ? 0x0FFFFFFFu : (uint)(N.Cluster + i + 1);
                if (N != Root)
                    Kn[Rel] = N;
                if (!N.Dir)
                {
                    if (N.Size > 0)
                        Ext.Add(new Extent { Start = ClusterSector(N.Cluster), Count = (N.Size + 511) / 512, Path = N.Host });
                    return;
                }
                var E = new List<byte>();
                if (N != Root)
                {
                    E.AddRange(Sfn(".          ", 0x10, N.Cluster, 0));
                    // A ".." entry that points to the root holds cluster 0, as FAT expects.
                    E.AddRange(Sfn("..         ", 0x10, Parent == Root ? 0 : Parent.Cluster, 0));
                }
                // Used starts with every name that already fits 8.3, so generated ~N names cannot
                // collide with them.
                var Used = new HashSet<string>(N.Kids.Where(K => Fits83.IsMatch(K.Name)).Select(K => Pad83(K.Name)));
                foreach (Node K in N.Kids)
                {
                    string S = Fits83.IsMatch(K.Name) ? Pad83(K.Name) : ShortName(K.Name, Used);
                    if (!Fits83.IsMatch(K.Name))
                        E.AddRange(Lfn(K.Name, S));
                    E.AddRange(Sfn(S, K.Dir ? 0x10 : 0x20, K.Cluster, K.Size));
                    Put(K, N, Rel == "" ? K.Name : Path.Combine(Rel, K.Name));
                }
                byte[] D = E.ToArray();
                // Only the sectors that hold entries are stored; the rest read as zeros, and a
                // leading zero byte ends a directory scan.
                for (int o = 0; o < D.Length; o += 512)
                {
                    byte[] T = new byte[512];
                    Buffer.BlockCopy(D, o, T, 0, Math.Min(512, D.Length - o));
                    Sec[ClusterSector(N.Cluster) + o / 512] = T;
                }
            }
            Put(Root, null, "");
            // There are 128 four-byte entries per sector. Only sectors with non-zero entries are
            // stored, and both FAT copies share the same array.
            for (long s = 0; s < FatSectors && s * 128 < Fat.Length; s++)
            {
                byte[] T = new byte[512];
                Buffer.BlockCopy(Fat, (int)(s * 512), T, 0, (int)Math.Min(512, Fat.Length * 4 - s * 512));
                if (T.Any(b => b != 0))
                    Sec[PartStart + Reserved + s] = Sec[PartStart + Reserved + FatSectors + s] = T;
            }
            // The partition runs from PartStart to the end of the last data cluster, Clusters + 1.
            long PartSectors = ClusterSector(Clusters + 2) - PartStart;
            byte[] M = new byte[512];                   //MBR, oddil typu 0x0C (FAT32 LBA)
            M[0x1BE + 4] = 0x0C;
            Le(M, 0x1BE + 8, PartStart, 4);
            Le(M, 0x1BE + 12, PartSectors, 4);
            M[510] = 0x55; M[511] = 0xAA;
            byte[] B = new byte[512];                   //boot sektor FAT32
            B[0] = 0xEB; B[1] = 0x58; B[2] = 0x90;
            Encoding.ASCII.GetBytes("LORDENO ", 0, 8, B, 3);
            // Boot sector fields: 512 bytes per sector, sectors per cluster, reserved sectors, 2
            // FATs and media 0xF8, then geometry, hidden sectors, total sectors, FAT size, root
            // cluster 2, FSInfo at sector 1 and backup boot at sector 6.
            Le(B, 11, 512, 2); B[13] = (byte)Spc; Le(B, 14, Reserved, 2); B[16] = 2; B[21] = 0xF8;
            Le(B, 24, 63, 2); Le(B, 26, 255, 2); Le(B, 28, PartStart, 4); Le(B, 32, PartSectors, 4);
            Le(B, 36, FatSectors, 4); Le(B, 44, 2, 4); Le(B, 48, 1, 2); Le(B, 50, 6, 2);
            B[64] = 0x80; B[66] = 0x29; Le(B, 67, 0x4C4E4F31, 4);
            Encoding.ASCII.GetBytes("NO NAME    FAT32   ", 0, 19, B, 71);
            B[510] = 0x55; B[511] = 0xAA;
            byte[] F = new byte[512];                   //FSInfo, pocet volnych clusteru neznamy
            Le(F, 0, 0x41615252, 4); Le(F, 484, 0x61417272, 4); Le(F, 488, 0xFFFFFFFF, 4); Le(F, 492, 0xFFFFFFFF, 4); Le(F, 508, 0xAA550000, 4);
            Sec[0] = M;
            // The backups share arrays with the primaries; Write always stores a fresh array, so a
            // guest write to one never changes the other.
            Sec[PartStart] = Sec[PartStart + 6] = B;
            Sec[PartStart + 1] = Sec[PartStart + 7] = F;

            // The old Extents are replaced, so the open handle may belong to a file that is no
            // longer mapped.
            CloseHostFile();
            Sectors = Sec;
            Extents = Ext;
            Known = Kn;
            DirtyClusters.Clear();
            HasUnsyncedChanges = false;
            SkippedCount = Skipped;
        }

        /// <summary>
        /// Writes the low Len bytes of V little-endian; for example Le(B, 11, 512, 2) stores 0x00
        /// then 0x02.
        /// </summary>
        static void Le(byte[] B, int Ofs, long V, int Len)
        {
            for (int i = 0; i < Len; i++)
                B[Ofs + i] = (byte)(V >> (8 * i));
        }

        /// <summary>
        /// Each LFN entry holds 13 characters, so a 20-character name needs (20 + 12) / 13 = 2
        /// entries.
        /// </summary>
        static int LfnCount(string Name) => Fits83.IsMatch(Name) ? 0 : (Name.Length + 12) / 13;

        static string Pad83(string Name)
        {
            int Dot = Name.IndexOf('.');
            // Only called on names that match Fits83: "A.TXT" becomes "A       TXT".
            return Dot < 0 ? Name.PadRight(11) : Name.Substring(0, Dot).PadRight(8) + Name.Substring(Dot + 1).PadRight(3);
        }

        /// <summary>Kratke jmeno BASE~N.EXT, jedinecne v adresari.</summary>
        static string ShortName(string Name, HashSet<string> Used)
        {
            // The extension is taken after the last dot; a dot at index 0 means no extension. For
            // "My Document.text", B is "MYDOCUMENT" and X is "TEX", so the first try is
            // "MYDOCU~1TEX".
            string Clean(string S) => new string(S.ToUpperInvariant().Where(c => c != ' ' && c != '.').Select(c => Chars83.IndexOf(c) >= 0 ? c : '_').ToArray());
            int Dot = Name.LastIndexOf('.');
            string B = Clean(Dot > 0 ? Name.Substring(0, Dot) : Name);
            string X = Dot > 0 ? Clean(Name.Substring(Dot + 1)) : "";
            X = X.Length > 3 ? X.Substring(0, 3) : X;
            for (int n = 1; ; n++)
            {
                string T = "~" + n;
                // The base is cut to leave room for ~n; the loop ends because n keeps growing
                // until Used.Add accepts a new name.
                string S = ((B.Length + T.Length > 8 ? B.Substring(0, 8 - T.Length) : B) + T).PadRight(8) + X.PadRight(3);
                if (Used.Add(S))
                    return S;
            }
        }

        static byte Checksum(byte[] E, int Ofs)
        {
            byte Chk = 0;
            // Each step rotates the sum right by one bit and adds the next short-name byte;
            // ParseDir uses the same sum to pair long names with short entries.
            for (int i = 0; i < 11; i++)
                Chk = (byte)(((Chk & 1) << 7) + (Chk >> 1) + E[Ofs + i]);
            return Chk;
        }

        static IEnumerable<byte> Lfn(string Name, string S)
        {
            byte Chk = Checksum(Encoding.ASCII.GetBytes(S), 0);
            int N = (Name.Length + 12) / 13;
            // Entries go from the highest sequence number down to 1, and the first one is flagged
            // 0x40. The name ends with one 0 and is padded with 0xFFFF; a 15-character name gives
            // entry 0x42 with characters 13 and 14, then entry 1 with characters 0 to 12.
            for (int i = N; i >= 1; i--)
            {
                byte[] E = new byte[32];
                E[0] = (byte)(i | (i == N ? 0x40 : 0));
                E[11] = 0x0F;
                E[13] = Chk;
                for (int j = 0; j < 13; j++)
                {
                    int k = (i - 1) * 13 + j;
                    int Ch = k < Name.Length ? Name[k] : k == Name.Length ? 0 : 0xFFFF;
                    Le(E, LfnOfs[j], Ch, 2);
                }
                foreach (byte b in E)
                    yield return b;
            }
        }

        static byte[] Sfn(string S, int Attr, long Cluster, long Size)
        {
            byte[] E = new byte[32];
            Encoding.ASCII.GetBytes(S, 0, 11, E, 0);
            E[11] = (byte)Attr;
            // The cluster number is split, with the high 16 bits at offset 20 and the low 16 bits
            // at offset 26.
            Le(E, 20, Cluster >> 16, 2);
            E[24] = 0x21;                               //datum 1.1.1980
            Le(E, 26, Cluster, 2);
            Le(E, 28, Size, 4);
            return E;
        }
        #endregion

        #region sektory
        void ReadSector(long S, byte[] B)
        {
            // Stored sectors come first, so guest writes hide the host file data beneath them.
            if (Sectors.TryGetValue(S, out byte[] D))
            {
                Buffer.BlockCopy(D, 0, B, 0, 512);
                return;
            }
            Array.Clear(B, 0, 512);
            int Lo = 0, Hi = Extents.Count - 1;
            while (Lo < Hi)                             //posledni extent se Start <= S
            {
                // Rounding up keeps the search moving when Hi = Lo + 1; the result is the last
                // extent with Start <= S.
                int Mid = (Lo + Hi + 1) / 2;
                if (Extents[Mid].Start <= S) Lo = Mid; else Hi = Mid - 1;
            }
            // With no extents, Lo stays 0, so the count is checked before the index is used.
            if (Extents.Count == 0 || S < Extents[Lo].Start || S >= Extents[Lo].Start + Extents[Lo].Count)
                return;
            try
            {
                // Sequential reads of the same file reuse the open handle and reopen only when the
                // path changes.
                if (OpenPath != Extents[Lo].Path)
                {
                    CloseHostFile();
                    OpenFile = new FileStream(Extents[Lo].Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    OpenPath = Extents[Lo].Path;
                }
                OpenFile.Position = (S - Extents[Lo].Start) * 512;
                int Got = 0, n;
                // Read may return fewer bytes than asked, so it loops; at end of file it stops and
                // leaves zeros.
                while (Got < 512 && (n = OpenFile.Read(B, Got, 512 - Got)) > 0)
                    Got += n;
            }
            catch { }                                   //soubor zmizel ze slozky – nuly
        }

        void CloseHostFile()
        {
            OpenFile?.Dispose();
            OpenFile = null;
            OpenPath = null;
        }

        uint FatEntry(long C, byte[] T)
        {
            // Only the first FAT copy is read, through ReadSector so guest edits count. Cluster
            // 300 is in sector 2 at byte 176.
            ReadSector(PartStart + Reserved + C / 128, T);
            return BitConverter.ToUInt32(T, (int)(C % 128) * 4) & 0x0FFFFFFF;
        }

        List<long> Chain(long C)
        {
            var L = new List<long>();
            byte[] T = new byte[512];
            // The chain stops at any value outside 2..Clusters+1 (end marker, free entry) and
            // after Clusters steps, so a cyclic chain still ends.
            for (; C >= 2 && C < Clusters + 2 && L.Count < Clusters; C = FatEntry(C, T))
                L.Add(C);
            return L;
        }
        #endregion

        #region zapis zmen guesta do slozky
        List<Node> ParseDir(long C)
        {
            var L = new List<Node>();
            byte[] T = new byte[512];
            string Long = "";
            int LongChk = -1;
            foreach (long Cl in Chain(C))
                for (long s = 0; s < Spc; s++)
                {
                    ReadSector(ClusterSector(Cl) + s, T);
                    for (int o = 0; o < 512; o += 32)
                    {
                        if (T[o] == 0)
                            return L;
                        // Skips deleted entries, dot entries, LFN entries and volume labels. A
                        // long piece flagged 0x40 starts a new name and later pieces are put in
                        // front of it, because they are stored last piece first; any other skipped
                        // entry drops the pending name.
                        if (T[o] == 0xE5 || T[o] == '.' || (T[o + 11] & 0x0F) == 0x0F || (T[o + 11] & 0x08) != 0)
                        {
                            if (T[o + 11] == 0x0F && T[o] != 0xE5)
                            {
                                string Part = new string(LfnOfs.Select(j => (char)(T[o + j] | T[o + j + 1] << 8)).TakeWhile(c => c != 0 && c != 0xFFFF).ToArray());
                                Long = (T[o] & 0x40) != 0 ? Part : Part + Long;
                                LongChk = T[o + 13];
                            }
                            else
                                Long = "";
                            continue;
                        }
                        string Base = Encoding.ASCII.GetString(T, o, 8).TrimEnd(), Ext = Encoding.ASCII.GetString(T, o + 8, 3).TrimEnd();
                        // Bits 3 and 4 of byte 12 mark a lowercase base and a lowercase extension.
                        if ((T[o + 12] & 0x08) != 0) Base = Base.ToLowerInvariant();
                        if ((T[o + 12] & 0x10) != 0) Ext = Ext.ToLowerInvariant();
                        // The long name is used only if its checksum matches this short entry;
                        // otherwise the short name is rebuilt from base and extension.
                        string Name = Long != "" && LongChk == Checksum(T, o) ? Long : Ext == "" ? Base : Base + "." + Ext;
                        Long = "";
                        // Entries made only of dots, or containing characters the host rejects,
                        // are dropped.
                        if (Name.IndexOfAny(BadChars) < 0 && Name.Trim('.') != "")
                            L.Add(new Node { Name = Name, Dir = (T[o + 11] & 0x10) != 0, Cluster = BitConverter.ToUInt16(T, o + 20) << 16 | BitConverter.ToUInt16(T, o + 26), Size = BitConverter.ToUInt32(T, o + 28) });
                    }
                }
            return L;
        }

        void Walk(long C, string Rel, Dictionary<string, Node> Out, HashSet<long> Seen)
        {
            // Seen stops a directory cluster from being parsed twice, so a looping tree
            // terminates.
            if (!Seen.Add(C))
                return;
            foreach (Node N in ParseDir(C))
            {
                string R = Rel == "" ? N.Name : Path.Combine(Rel, N.Name);
                Out[R] = N;
                // A cluster below 2 means no cluster is allocated, so there is nothing to walk.
                if (N.Dir && N.Cluster >= 2)
                    Walk(N.Cluster, R, Out, Seen);
            }
        }

        byte[] FileData(Node N)
        {
            // If the chain is shorter than Size, the rest of D stays zero.
            byte[] D = new byte[N.Size], T = new byte[512];
            long Done = 0;
            foreach (long C in Chain(N.Cluster))
                for (long s = 0; s < Spc && Done < N.Size; s++, Done += 512)
                {
                    ReadSector(ClusterSector(C) + s, T);
                    Buffer.BlockCopy(T, 0, D, (int)Done, (int)Math.Min(512, N.Size - Done));
                }
            return D;
        }

        /// <summary>Sektory jeste ctene z hostitelskeho souboru, ktery se ted zmeni, se prenesou do pameti.</summary>
        void Materialize(string HostPath)
        {
            // Before a host file is overwritten or deleted, its sectors that are not stored yet
            // are copied into Sectors and its extent is dropped, so those clusters keep their old
            // bytes. ToList is needed because Extents is changed inside the loop.
            foreach (Extent E in Extents.Where(E => string.Equals(E.Path, HostPath, StringComparison.OrdinalIgnoreCase)).ToList())
            {
                for (long s = E.Start; s < E.Start + E.Count; s++)
                    if (!Sectors.ContainsKey(s))
                    {
                        byte[] T = new byte[512];
                        ReadSector(s, T);
                        Sectors[s] = T;
                    }
                Extents.Remove(E);
            }
        }

        public void SyncToFolder(bool Force)
        {
            lock (Gate)
            {
                if (!AllowWrite || !HasUnsyncedChanges || (!Force && IdleMs < GuestBusyMs))
                    return;
                var Now = new Dictionary<string, Node>(StringComparer.OrdinalIgnoreCase);
                // Cluster 2 is the root cluster named in the boot sector.
                Walk(2, "", Now, new HashSet<long>());
                // A file is written when it is new, moved to other clusters, resized, or the guest wrote into its clusters.
                var Changed = Now.Where(P => !P.Value.Dir && (!Known.TryGetValue(P.Key, out Node K) || K.Dir || K.Cluster != P.Value.Cluster
                    || K.Size != P.Value.Size || Chain(P.Value.Cluster).Any(DirtyClusters.Contains))).Select(P => P.Key).ToList();
                // Gone holds known paths that are missing now or changed between file and
                // directory.
                var Gone = Known.Where(P => !Now.TryGetValue(P.Key, out Node N) || N.Dir != P.Value.Dir).ToList();
                // File contents are read before any host file changes, because the new bytes may
                // still come from extents of files that are about to be rewritten.
                var Data = Changed.ToDictionary(K => K, K => FileData(Now[K]));
                var Rewritten = Changed.Concat(Gone.Select(P => P.Key)).Select(K => Path.Combine(RootFolder, K)).ToList();
                foreach (string P in Rewritten)
                    Materialize(P);
                // The handle is released so it cannot block the deletes and overwrites below.
                CloseHostFile();
                int Errors = 0;
                var Touched = Rewritten.Concat(Now.Where(P => P.Value.Dir).Select(P => Path.Combine(RootFolder, P.Key))).ToList();
                lock (OwnWrites)
                {
                    // Longest paths go first, so children are removed before their parent;
                    // deleting a non-empty directory fails and counts as an error.
                    foreach (var P in Gone.OrderByDescending(P => P.Key.Length))
                        try
                        {
                            if (P.Value.Dir) Directory.Delete(Path.Combine(RootFolder, P.Key));
                            else File.Delete(Path.Combine(RootFolder, P.Key));
                        }
                        catch { Errors++; }
                    // All directories are created before any file is written, so parent folders
                    // exist; existing ones are left as they are.
                    foreach (var P in Now.Where(P => P.Value.Dir))
                        try { Directory.CreateDirectory(Path.Combine(RootFolder, P.Key)); }
                        catch { Errors++; }
                    foreach (string K in Changed)
                        try { File.WriteAllBytes(Path.Combine(RootFolder, K), Data[K]); }
                        catch { Errors++; }
                    // What the write-back left, the paths and their folders, for HostEvent to know its own events by.
                    foreach (string P in Touched.Concat(Touched.Select(Path.GetDirectoryName)))
                        OwnWrites[P] = Stamp(P);
                }
                // Known is replaced even if some operations failed, so those paths are tried again
                // only if the guest changes them again.
                Known = Now;
                DirtyClusters.Clear();
                HasUnsyncedChanges = false;
                if (Changed.Count + Gone.Count + Errors > 0)
                    LastSyncMessage = "SD folder: " + Changed.Count + " written, " + Gone.Count + " deleted" + (Errors > 0 ? ", " + Errors + " failed" : "");
            }
        }

        /// <summary>Prestavi kartu ze slozky po zmene na PC (nezapsane zmeny guesta se nejdriv zapisou). False = LastSyncMessage.</summary>
        public bool RefreshUnsafeFromHost()
        {
            lock (Gate)
            {
                // Monitor locks are reentrant, so the nested lock taken by SyncToFolder is
                // granted; the forced sync keeps guest changes from being lost in the rebuild.
                SyncToFolder(true);
                // Pending is cleared even if Build fails, while HostChanged stays set until a
                // rebuild succeeds.
                HostChangePending = false;
                try
                {
                    Build();
                    HostChanged = false;
                    return true;
                }
                catch (Exception ex)
                {
                    LastSyncMessage = "SD folder: " + ex.Message;
                    return false;
                }
            }
        }
        #endregion

        #region Stream
        public override bool CanRead => true;
        public override bool CanSeek => true;
        public override bool CanWrite => true;
        /// <summary>
        /// The card ends where the last data cluster ends, so it covers the MBR, the gap, the
        /// reserved area, both FATs and all clusters.
        /// </summary>
        public override long Length => ClusterSector(Clusters + 2) * 512;
        public override long Position { get => Pos; set => Pos = value; }
        public override void Flush() { }
        public override void SetLength(long value) => throw new NotSupportedException();

        public override long Seek(long Offset, SeekOrigin Origin)
        {
            // Any value is accepted; past Length, Read returns 0 and Write stores nothing.
            Pos = Origin == SeekOrigin.Begin ? Offset : Origin == SeekOrigin.Current ? Pos + Offset : Length + Offset;
            return Pos;
        }

        public override int Read(byte[] Buffer, int Offset, int Count)
        {
            lock (Gate)
            {
                Volatile.Write(ref LastGuestMs, Clock.ElapsedMilliseconds);
                byte[] T = new byte[512];
                int Done = 0;
                while (Done < Count && Pos < Length)
                {
                    // A request is split at sector boundaries: Pos 1000 with Count 100 takes 24
                    // bytes from sector 1 and then 76 from sector 2.
                    int O = (int)(Pos % 512), N = (int)Math.Min(Math.Min(512 - O, Count - Done), Length - Pos);
                    ReadSector(Pos / 512, T);
                    System.Buffer.BlockCopy(T, O, Buffer, Offset + Done, N);
                    Done += N;
                    Pos += N;
                }
                return Done;
            }
        }

        public override void Write(byte[] Buffer, int Offset, int Count)
        {
            lock (Gate)
            {
                Volatile.Write(ref LastGuestMs, Clock.ElapsedMilliseconds);
                for (int Done = 0; Done < Count && Pos < Length;)
                {
                    // Each sector gets a fresh array, so arrays shared by Build, such as the boot
                    // backups and the two FAT copies, never change together.
                    byte[] T = new byte[512];
                    int O = (int)(Pos % 512), N = (int)Math.Min(Math.Min(512 - O, Count - Done), Length - Pos);
                    long S = Pos / 512;
                    ReadSector(S, T);
                    System.Buffer.BlockCopy(Buffer, Offset + Done, T, O, N);
                    Sectors[S] = T;
                    // Only data-area writes mark clusters: sector DataStart + Spc is cluster 3.
                    // Writes to the MBR, boot sector or FAT do not mark any.
                    if (S >= DataStart)
                        DirtyClusters.Add((S - DataStart) / Spc + 2);
                    Done += N;
                    Pos += N;
                }
                HasUnsyncedChanges = true;
            }
        }

        protected override void Dispose(bool Disposing)
        {
            // Disposing under Gate means no Read in progress is still using the host file handle.
            if (Disposing)
                lock (Gate)
                {
                    Watcher?.Dispose();
                    CloseHostFile();
                }
            base.Dispose(Disposing);
        }
        #endregion
    }
}
