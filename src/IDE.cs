/*
 * Emulates the guest side of an IDE/CF interface with two drives and of an SD/MMC card interface
 * with two card slots, each card backed by an image stream or a host folder exposed through
 * FolderFatStream. Guest port accesses arrive through the RegW_/RegR_ methods. These share the
 * selected device index and each device's DRQbuff/DRQ_pos transfer buffer, so a command must be
 * written before its data bytes are moved through the data port. Folder cards are built on a
 * background task; BuildLock and a per-slot generation counter decide whether a finished build may
 * still publish its card. A removed folder card is kept in FolderCache so that reinserting the
 * same folder can reuse it. A 500 ms timer thread writes pending guest changes back to the host
 * folder once the guest has been idle, and refreshes a card after the host has changed its files.
 */
using System;
using System.Linq;
using System.IO;

namespace LordeNo
{
    partial class IDE
    {
        /// <summary>
        /// Bit 4 of the drive/head register written in RegW_187; when it is set, drive index 1 is
        /// selected, otherwise index 0.
        /// </summary>
        const int DEV = 16;
        /// <summary>
        /// Setting values that begin with either prefix name a host folder; SDSettingFolder strips
        /// the prefix and treats both prefixes the same way.
        /// </summary>
        public const string SD_FolderPrefix = "folder-unsafe:";
        public const string SD_FolderOldSafePrefix = "folder-safe:";
        /// <summary>
        /// The timer writes a folder card's unsynced changes only once the card reports IdleMs of
        /// at least this value, so a burst of guest writes is not flushed sector by sector.
        /// </summary>
        const long SyncIdleMs = 2000;
        /// <summary>
        /// A pending host change is applied only when both the host side (HostQuietMs) and the
        /// guest side (IdleMs) have been quiet for at least this long.
        /// </summary>
        const long RefreshQuietMs = 1000;
        /// <summary>
        /// Created lazily by EnsureSyncTimer on the first folder card; its callback runs on a
        /// thread-pool thread, not in the guest cycle.
        /// </summary>
        static System.Threading.Timer SyncTimer;

        #region HDD variables
        /// <summary>
        /// IDE drives indexed by DeviceSelect; a null slot makes every register handler do nothing
        /// and every read return 0.
        /// </summary>
        static HDD_def[] Disk = new HDD_def[2];
        static int DeviceSelect = 0x00;
        #endregion

        #region SD variables
        /// <summary>
        /// Card slots: index 0 is Master and index 1 is Slave when called from insert/remove, while
        /// guest accesses pick the slot through SD_DeviceSelect.
        /// </summary>
        static SD_def[] SD = new SD_def[2];
        static int SD_DeviceSelect = 0;
        /// <summary>
        /// Default 18-byte CSD response (16 register bytes plus two CRC bytes); MakeCSD clones and
        /// patches it for folder cards, and SEND_CSD falls back to it when a card has no CSD of its
        /// own.
        /// </summary>
        static byte[] CSD = new byte[]                  //Card-Specific Data (CSD)
        { 0x40, 0x0E, 0x00, 0x32, 0x5B, 0x59, 0x00, 0x00, 0x76, 0xB2, 0x7F, 0x80, 0x0A, 0x40, 0x40, 0x13, 0x09, 0x93 };
        /// <summary>
        /// Returned unchanged by SEND_CID for whichever card is selected.
        /// </summary>
        static byte[] CID = new byte[]                  //Device Identification (CID)
        { 0x03, 0x53, 0x44, 0x53, 0x43, 0x31, 0x36, 0x47, 0x80, 0x89, 0x37, 0x0D,0xBD, 0x01, 0x33, 0x7D, 0x4E, 0x2F };

        #endregion

        #region IDE/CF variables
        /// <summary>
        /// Set to 1 by a WRITE SECTOR command so that RegW_163 stores incoming data bytes; RegW_163
        /// sets it back to 0 after the last sector of the transfer.
        /// </summary>
        static int Funkce = 0;
        static bool lichyPristup = true;
        /// <summary>
        /// Position in the 6-byte SD command being received: bytes 0–4 are stored in SD_Command,
        /// and the sixth byte (the CRC) triggers execution and is discarded.
        /// </summary>
        static int MMC_Pos = 0;
        /// <summary>
        /// Last value written to port 231; its low two bits choose the card (1 selects slot 1, 2
        /// selects slot 0), and 0 or 3 makes the data port ignore writes and read 0xFF.
        /// </summary>
        static byte MMC_Port_231 = 0;
        #endregion

        /// <summary>
        /// Drops any half-received SD command and cancels the current command on both cards; IDE
        /// state, folder builds and the cache are left untouched.
        /// </summary>
        public static void Reset()
        {
            MMC_Pos = 0;
            if (SD[0] != null)
                SD[0].Command = -1;
            if (SD[1] != null)
                SD[1].Command = -1;
        }

        /// <summary>Odvodi cestu ke slozce z hodnoty Sxx_... v konfiguraci.
        /// Vraci null, pokud hodnota nenese prefix slozkove karty.</summary>
        public static string SDSettingFolder(string Setting)
        {
            // With no setting there is no folder, so InsertSDFromSetting passes the value on as an
            // image setting.
            if (Setting == null)
                return null;
            // Example: "folder-unsafe:Games" yields "Games"; the folder-safe prefix below yields
            // the same result.
            if (Setting.StartsWith(SD_FolderPrefix))
                return Setting.Substring(SD_FolderPrefix.Length);
            if (Setting.StartsWith(SD_FolderOldSafePrefix))
                return Setting.Substring(SD_FolderOldSafePrefix.Length);
            return null;
        }

        public static string ErrorMessage = "";
        /// <summary>
        /// Cleared at the start of each folder insert and set to "N files skipped" only when a
        /// cached folder card is restored.
        /// </summary>
        public static string InfoMessage = "";

        /// <summary>Posledni slozkova karta: druhy pristup do stejne slozky ji obnovi bez noveho sestaveni.</summary>
        static SD_def[] FolderCache = new SD_def[2];

        /// <summary>
        /// Reset for both slots whenever NewFolderSD creates a folder card.
        /// </summary>
        static bool[] UnsafeHostNoticeShown = new bool[2];

        /// <summary>Vlozi kartu podle hodnoty Sxx_ v konfiguraci – rozpozna slozkovou kartu podle prefixu.</summary>
        public static bool InsertSDFromSetting(string Setting, bool Master)
        {
            // A non-null result means a folder prefix was present; any other value, including
            // null, goes to InsertSD unchanged.
            string Folder = SDSettingFolder(Setting);
            if (Folder != null)
                return InsertSDFolder(Folder, Master, false);
            return InsertSD(Setting, Master);
        }

        /// <summary>Bezpecne uvolneni slozkove karty: nejdriv dopsat nezapsana data do slozky a az potom zahodit.</summary>
        public static void DropFolderCache(bool Master)
        {
            int i = Master ? 0 : 1;
            if (FolderCache[i] != null)
            {
                // Forced sync must come before Close so that writes still held in the stream reach
                // the host folder before it is released.
                SyncFolderCard(FolderCache[i], true);
                FolderCache[i].HDF.Close();
                // Clearing the slot keeps a later insert or removal from reusing a closed stream.
                FolderCache[i] = null;
            }
        }

        /// <summary>
        /// Guards BuildGen, BuildFolder and BuildCount updates, and also the build task's
        /// assignment of SD[i], so that cancellation and publishing cannot interleave.
        /// </summary>
        static readonly object BuildLock = new object();
        /// <summary>
        /// Per-slot generation, incremented when a build starts and when one is cancelled; a build
        /// task publishes its card only if the value it captured is still current.
        /// </summary>
        static readonly int[] BuildGen = new int[2];
        /// <summary>
        /// Full path of the folder currently being built for each slot, or null when no build is
        /// pending; used to ignore a repeated insert of the same folder.
        /// </summary>
        static readonly string[] BuildFolder = new string[2];
        /// <summary>Pocet prave sestavovanych slozkovych karet – neni-li 0, guest ceka na dokonceni.</summary>
        static volatile int BuildCount = 0;

        /// <summary>Vlozi slozkovou kartu – nove sestaveni seznamu souboru bezi na pozadi, aby vkladani nezaseklo emulator.</summary>
        public static bool InsertSDFolder(string Folder, bool Master, bool ForceRebuild = false)
        {
            // Cleared first so that a message from an earlier insert is not shown for this one.
            InfoMessage = "";
            int i = Master ? 0 : 1;
            // A missing folder leaves the slot empty and discards any cached card for it, after
            // syncing that card.
            if (!Directory.Exists(Folder))
            {
                InsertFailed(Folder, "Folder not exists");
                Remove_SD(Master);
                DropFolderCache(Master);
                return false;
            }
            // Comparisons below use the full path, ignoring case, so a relative and an absolute
            // spelling of the same folder match.
            string Full = Path.GetFullPath(Folder);
            lock (BuildLock)    //sestaveni stejne slozky uz probiha – nezahajovat druhe
            {
                // The same folder is already being built for this slot; the running build will
                // fill the slot, so the current card is not removed.
                if (BuildFolder[i] != null && string.Equals(BuildFolder[i], Full, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            // Remove_SD also cancels any other build for this slot, and if the slot held a folder
            // card it syncs that card and moves it into FolderCache, so the cache check below can
            // find the card that was just removed.
            Remove_SD(Master);

            // Obnova z cache slozkove karty: stejna slozka, HOST nezmenil data na disku
            SD_def CachedCard = FolderCache[i];
            // The cached card is taken out of the cache here and is either reused or closed below;
            // it is never left behind in the cache.
            FolderCache[i] = null;
            FolderFatStream CachedFFS = CachedCard?.HDF as FolderFatStream;
            // Reuse needs a writable cached stream for the same root folder, and either no host
            // change or guest changes not yet synced; in the latter case the cached data is kept
            // rather than rebuilt from the folder. ForceRebuild skips reuse entirely.
            if (!ForceRebuild && CachedFFS != null && !CachedCard.WriteProtected
                && (!CachedFFS.HostChanged || CachedFFS.HasUnsyncedChanges)
                && string.Equals(CachedFFS.RootFolder, Full, StringComparison.OrdinalIgnoreCase))
            {
                // Rewinds the shared stream so the new card starts from offset 0, like a freshly
                // built one.
                CachedFFS.Position = 0;
                SD[i] = NewFolderSD(CachedFFS);
                if (CachedFFS.SkippedCount > 0)
                    InfoMessage = CachedFFS.SkippedCount + " files skipped";
                return true;
            }
            // Every card that Remove_SD puts into the cache was force-synced just before, so it is
            // closed here without another sync.
            if (CachedCard != null)
                CachedCard.HDF.Close();

            int gen;
            lock (BuildLock)
            {
                // Starting a build: a new generation for this slot, its folder recorded, and the
                // global count raised so that FolderBuilding reports true until the task ends.
                gen = ++BuildGen[i];
                BuildFolder[i] = Full;
                BuildCount++;
            }
            // The folder scan runs off the emulator thread, so the method returns true at once
            // while the slot stays empty; success or an error message is published later by the
            // task.
            System.Threading.Tasks.Task.Run(() =>
            {
                FolderFatStream FFS = null;
                string Err = null;
                // Any exception from building the stream is turned into a message instead of
                // escaping the task.
                try { FFS = new FolderFatStream(Full, true); }
                catch (Exception ex) { Err = ex.Message; }
                lock (BuildLock)
                {
                    // A changed generation means Remove_SD or a newer insert cancelled this build;
                    // the result is then discarded and left for closing below.
                    if (BuildGen[i] == gen)     //po zruseni (novy reset/insert) se sestaveni zahodi
                    {
                        if (FFS != null)
                            SD[i] = NewFolderSD(FFS);
                        else
                            XNA.Message = "SD " + (Master ? "Master" : "Slave") + ": " + Err;
                        BuildFolder[i] = null;
                        // Nulling the local stops the Close below from closing a stream that has
                        // just been published into the slot.
                        FFS = null;
                    }
                    // Decremented on every path (success, failure or cancellation), balancing the
                    // increment made when the build started.
                    BuildCount--;
                }
                // A discarded build result is closed outside the lock.
                if (FFS != null)
                    FFS.Close();    //opozdene sestaveni po zruseni – uklid
            });
            return true;
        }

        /// <summary>
        /// True while any build task for either slot is still running, including cancelled ones
        /// that have not yet finished.
        /// </summary>
        public static bool FolderBuilding
        {
            get { return BuildCount > 0; }
        }

        /// <summary>
        /// Bumping the generation orphans the running task without waiting for it; BuildCount is
        /// left alone because the task itself decrements it when it ends.
        /// </summary>
        static void CancelFolderBuild(int i)
        {
            lock (BuildLock)
            {
                if (BuildFolder[i] != null)
                {
                    BuildGen[i]++;
                    BuildFolder[i] = null;
                }
            }
        }

        /// <summary>
        /// First tick after 500 ms, then every 500 ms; the timer is created only once.
        /// </summary>
        static void EnsureSyncTimer()
        {
            if (SyncTimer == null)
                SyncTimer = new System.Threading.Timer(SyncTimerTick, null, 500, 500);
        }

        /// <summary>
        /// 0 or 1, swapped with Interlocked.Exchange; a tick that starts while the previous one is
        /// still running returns immediately.
        /// </summary>
        static int SyncRunning = 0;     //ochrana proti prekryvu sync ticku (bezi v threadu, ne v guest cyklu)
        /// <summary>
        /// True while any slotted writable folder card has unsynced guest changes or a pending host
        /// change; recomputed at the start and end of every tick.
        /// </summary>
        public static volatile bool FolderBusy = false;

        /// <summary>
        /// Checks only the cards in the slots, not cards held in FolderCache.
        /// </summary>
        static bool AnyFolderPending()
        {
            for (int i = 0; i < 2; i++)
            {
                FolderFatStream F = SD[i]?.HDF as FolderFatStream;
                if (F != null && F.AllowWrite && (F.HasUnsyncedChanges || F.HostChangePending))
                    return true;
            }
            return false;
        }

        static void SyncTimerTick(object State)
        {
            // The exchange returns the previous value, so a result of 1 means another tick owns
            // the work.
            if (System.Threading.Interlocked.Exchange(ref SyncRunning, 1) == 1)
                return;
            try
            {
                FolderBusy = AnyFolderPending();
                for (int i = 0; i < 2; i++)
                {
                    // A local copy is taken because the emulator thread and build tasks may
                    // replace SD[i] during the tick; the iteration keeps working with the card it
                    // read.
                    SD_def S = SD[i];
                    FolderFatStream F = S?.HDF as FolderFatStream;
                    // Image cards and read-only folder cards are never synced or refreshed by the
                    // timer.
                    if (F == null || !F.AllowWrite)
                        continue;
                    // Zapis dopsat az guest dlouho nesahne na kartu
                    if (F.HasUnsyncedChanges && F.IdleMs >= SyncIdleMs)
                        SyncFolderCard(S, false);
                    // HOST PC zmenil soubory uvnitr slozky – kartu prestavet az po ustaleni
                    if (F.HostChangePending && F.HostQuietMs >= RefreshQuietMs && F.IdleMs >= RefreshQuietMs
                        && !F.RefreshUnsafeFromHost() && F.LastSyncMessage != "")
                    {
                        // Reached only when the two quiet periods allowed RefreshUnsafeFromHost to
                        // run, it returned false, and it left a message; the message is shown once
                        // and then cleared.
                        XNA.Message = F.LastSyncMessage;
                        F.LastSyncMessage = "";
                    }
                }
            }
            catch { }
            finally
            {
                // Runs even after a swallowed exception; if the check itself throws, FolderBusy
                // falls back to false, and the guard is released last so the next tick can run.
                try { FolderBusy = AnyFolderPending(); } catch { FolderBusy = false; }
                System.Threading.Interlocked.Exchange(ref SyncRunning, 0);
            }
        }

        /// <summary>
        /// Accepts null, image cards and read-only folder cards and does nothing for them, so
        /// callers may pass any slot or cache entry.
        /// </summary>
        static void SyncFolderCard(SD_def S, bool Force)
        {
            FolderFatStream F = S?.HDF as FolderFatStream;
            if (F == null || !F.AllowWrite)
                return;
            try
            {
                // Force is passed straight to the stream; callers that remove, drop or shut down a
                // card pass true, and the timer passes false.
                F.SyncToFolder(Force);
                if (F.LastSyncMessage != "")
                {
                    XNA.Message = F.LastSyncMessage;
                    F.LastSyncMessage = "";
                }
            }
            catch (Exception ex)
            {
                // Errors become a user message instead of propagating, so removal and shutdown go
                // on even when a sync fails.
                XNA.Message = "SD sync error: " + ex.Message;
            }
        }

        /// <summary>Okamzity zapis vsech nezapsanych zapisu slozkovych karet do Windows slozek (pri ukonceni emulatoru).</summary>
        public static void SyncAllFolderCards()
        {
            // Both the active card and the cached card of each index are flushed, because a cached
            // card may still belong to a folder the user expects to be up to date.
            for (int i = 0; i < 2; i++)
            {
                SyncFolderCard(SD[i], true);
                SyncFolderCard(FolderCache[i], true);   // i karta drzena v cache pro rychly reload slozky
            }
        }

        /// <summary>
        /// Builds the card state around a folder stream; StartData is 0 because the folder image
        /// begins at the start of the stream.
        /// </summary>
        static SD_def NewFolderSD(FolderFatStream FFS)
        {
            SD_def S = new SD_def();
            S.HDF = FFS;
            S.StartData = 0;
            S.WriteProtected = false;       // povolit zapisy do slozky
            S.IsFolder = true;
            // The CSD capacity field follows the size of the folder stream instead of the fixed
            // default.
            S.CSD = MakeCSD(FFS.Length);    // CSD podle velikosti slozkove karty (C_SIZE)
            UnsafeHostNoticeShown[0] = UnsafeHostNoticeShown[1] = false;
            // The timer runs continuously once started, also serving folder cards that sit in the
            // cache.
            EnsureSyncTimer();              // timer bezi nepretrzite (i s nacachovanou kartou slozky)
            return S;
        }

        /// <summary>
        /// Writes the capacity into the 22-bit C_SIZE field of a CSD version 2 register as
        /// (capacity in 512 KiB units, rounded up) minus 1. Example: 1 GiB = 1073741824 bytes gives
        /// 2048 units, so C_SIZE = 2047 = 0x7FF: byte 7 keeps its top two bits with low six bits 0,
        /// byte 8 = 0x07, byte 9 = 0xFF.
        /// </summary>
        static byte[] MakeCSD(long Bytes)
        {
            byte[] Out = (byte[])CSD.Clone();
            long Blocks = (Bytes + 512 * 1024 - 1) / (512 * 1024) - 1;
            // A zero-length stream gives -1 and is clamped to 0; sizes above 0x3FFFFF units are
            // clamped to the field maximum.
            if (Blocks < 0)
                Blocks = 0;
            if (Blocks > 0x3FFFFF)
                Blocks = 0x3FFFFF;
            // Only the low six bits of byte 7 belong to C_SIZE; the top two bits of the template
            // are preserved.
            Out[7] = (byte)((Out[7] & 0xC0) | ((Blocks >> 16) & 0x3F));
            Out[8] = (byte)((Blocks >> 8) & 0xFF);
            Out[9] = (byte)(Blocks & 0xFF);
            // CRC7 (SD spec 4.0 - CSD versions 1 and 2.00)
            int CRC = 0;
            // CRC7 with polynomial x^7+x^3+1 (0x09), initial value 0, over the first 15 register
            // bytes, most significant bit first.
            for (int i = 0; i < 15; i++)
            {
                for (int bit = 7; bit >= 0; bit--)
                {
                    int B = (Out[i] >> bit) & 1;
                    // The feedback term is applied when the incoming bit differs from the CRC's
                    // top bit, which is the bitwise form of the polynomial division.
                    int Msb = (CRC >> 6) & 1;
                    CRC = ((CRC << 1) & 0x7F) ^ (B != Msb ? 0x09 : 0);
                }
            }
            // The CRC7 sits in bits 7–1 of the last register byte, with bit 0 set as the end bit.
            Out[15] = (byte)((CRC << 1) | 1);
            // CRC16-CCITT nad CSD bajty 0-15
            int CRC16 = 0;
            // CRC16-CCITT (polynomial 0x1021, initial value 0) over all 16 register bytes; the
            // result forms the two CRC bytes that SEND_CSD sends after the register.
            for (int i = 0; i < 16; i++)
            {
                CRC16 ^= Out[i] << 8;
                for (int j = 0; j < 8; j++)
                    CRC16 = ((CRC16 & 0x8000) != 0) ? (((CRC16 << 1) ^ 0x1021) & 0xFFFF) : (CRC16 << 1) & 0xFFFF;
            }
            Out[16] = (byte)(CRC16 >> 8);
            Out[17] = (byte)CRC16;
            return Out;
        }

        #region restore/backup/mount SD from/to Memory, IDE
        /// <summary>
        /// Sector number (LBA) of the area for MBD number 3 on drive 0; while it is -1, both MBD
        /// methods return without doing anything.
        /// </summary>
        public static long firstMBD = -1;
        /// <summary>Nahraje byty do HDF na LBA pozici MBD, 4096 LBA sektoru na jeden MBD</summary>
        public static void WriteMBD2HDF(string Path, int MBD)
        {
            // Only MBD numbers 3–255 are accepted; each number spans 4096 sectors (2 MiB).
            // Example: firstMBD = 1000 and MBD = 5 give sector 1000 + 2×4096 = 9192, byte offset
            // 9192×512 past StartData.
            if (MBD < 3 || MBD > 255 || firstMBD == -1)
                return;
            byte[] Array = File.ReadAllBytes(Path);
            long MBD_ToWrite = firstMBD + (MBD - 3) * 4096;
            Disk[0].HDF.Position = Disk[0].StartData + (MBD_ToWrite * 512);
            // The whole file is written from that offset on drive 0, whatever its length.
            Disk[0].HDF.Write(Array, 0, Array.Length);
        }
        public static void ReadMBD4HDF(string Path, int MBD)
        {
            if (MBD < 3 || MBD > 255 || firstMBD == -1)
                return;
            // Same area arithmetic as WriteMBD2HDF, converted to a byte offset on the next line.
            long Start = firstMBD + (MBD - 3) * 4096;
            Start = Start * 512;
            // Reads a 6-byte header starting 4 bytes into the area; bytes 0, 2 and 4 of it give
            // the size to copy.
            Disk[0].HDF.Position = Disk[0].StartData + Start + 4;
            byte[] MBD_area = new byte[6];
            Disk[0].HDF.Read(MBD_area, 0, 6); //kopiruje se od MBD po MBD
            // Size is the product of those three bytes times 1024; for example header bytes 2, 4
            // and 8 give 64 KiB. A zero in any of them yields an empty file.
            byte[] C = new byte[MBD_area[0] * MBD_area[2] * MBD_area[4] * 1024];
            // The copy starts at the beginning of the area, not at the header offset used above.
            Disk[0].HDF.Position = Disk[0].StartData + Start;
            Disk[0].HDF.Read(C, 0, C.Length);
            File.WriteAllBytes(Path, C);
        }
        #endregion

        /// <summary>
        /// Bytes 0–4 of the SD command being received: the low six bits of byte 0 give the command
        /// index, and bytes 1–4 form a big-endian 32-bit argument.
        /// </summary>
        static byte[] SD_Command = new byte[5];

        /// <summary>
        /// Reads one 512-byte sector at LBA from drive 0, relative to its StartData.
        /// </summary>
        static byte[] ReadDiskSector(long LBA)
        {
            Disk[0].HDF.Position = Disk[0].StartData + LBA * 512;
            byte[] B = new byte[512];
            Disk[0].HDF.Read(B, 0, 512);
            return B;
        }

        /// <summary>
        /// 512 B sektor
        /// </summary>
        public static byte[] CreateDiskIdentity()
        {
            return File.ReadAllBytes(ZXspectrumForm.AppPath + "Content\\hd.lnx");
        }
        #region vymena karet - remove/insert SD Card
        /// <summary>
        /// Cancelling first keeps a build still in progress from filling the slot after the card
        /// has been removed.
        /// </summary>
        public static void Remove_SD(bool Master)
        {
            int i = Master ? 0 : 1;
            CancelFolderBuild(i);
            if (SD[i] != null)
            {
                // A folder card is synced and parked in the cache, replacing the previous cache
                // entry, which DropFolderCache syncs and closes; an image card is simply closed.
                if (SD[i].IsFolder)
                {
                    // slozkova karta: dopsat zapisy a drzet kartu v cache (rychly reload stejne slozky)
                    SyncFolderCard(SD[i], true);
                    DropFolderCache(Master);
                    FolderCache[i] = SD[i];
                }
                else
                    SD[i].HDF.Close();
            }
            SD[i] = null;
        }
        #endregion vymena karet - remove/insert SD Card
        #region Read and Write Registers
        /// <summary>
        /// Data port write. Bytes are taken only during WRITE SECTOR (Funkce == 1) and while the
        /// buffer position is within 0–511; otherwise they are dropped.
        /// </summary>
        public static void RegW_163(byte value)
        {
            if (Disk[DeviceSelect] != null)
            {
                XNA.indicatorTimer_IDEr = 2;    //11
                if (Funkce == 1)
                {
                    if (Disk[DeviceSelect].DRQ_pos >= 0 && Disk[DeviceSelect].DRQ_pos < 512)
                    {
                        Disk[DeviceSelect].DRQbuff[Disk[DeviceSelect].DRQ_pos++] = value;
                        // A full 512-byte sector is written at the byte offset recomputed from the
                        // current address registers, so the next sector lands where the advanced
                        // registers point.
                        if (Disk[DeviceSelect].DRQ_pos == 512)
                        {
                            long LBA = getLBA();
                            // Sector number shown in the debug log only; the stream position uses
                            // the byte offset.
                            long LBA_val = LBA / 512;
                            ZXspectrumForm.EmuDebugWriteLnOff(LBA_val.ToString(), 5);
                            Disk[DeviceSelect].HDF.Position = Disk[DeviceSelect].StartData + LBA;
                            // On a write-protected drive the data is discarded, but the sector is
                            // still counted and the address still advances, so the guest sees a
                            // normal transfer.
                            if (!Disk[DeviceSelect].WriteProtected)
                            {
                                Disk[DeviceSelect].HDF.Write(Disk[DeviceSelect].DRQbuff, 0, 512);
                                XNA.indicatorTimer_IDEw = 2;    //11
                            }
                            Disk[DeviceSelect].Count--;
                            // After the last sector the transfer ends: no pending data, write mode
                            // off, status 0x48 (drive ready and data request bits), and an empty
                            // buffer.
                            if (Disk[DeviceSelect].Count <= 0)
                            {
                                Disk[DeviceSelect].DRQ_pos = -1;
                                Funkce = 0;
                                Disk[DeviceSelect].Status = 0x48;
                                Disk[DeviceSelect].DRQbuff = new byte[0];
                                return;
                            }
                            Disk[DeviceSelect].DRQ_pos = 0;

                            // Sector is a byte, so 255 wraps to 0 and carries into Cylinder, and
                            // Cylinder into Head; in LBA mode this is the 28-bit address plus one.
                            // Example: Cylinder 0x0012, Sector 0xFF becomes Cylinder 0x0013,
                            // Sector 0x00.
                            Disk[DeviceSelect].Sector++;
                            if (Disk[DeviceSelect].Sector == 0)
                            {
                                Disk[DeviceSelect].Cylinder++;
                                if (Disk[DeviceSelect].Cylinder == 65536)
                                {
                                    Disk[DeviceSelect].Cylinder = 0;
                                    Disk[DeviceSelect].Head++;
                                }
                            }
                        }
                    }
                }
            }
        }

        public static void RegW_167(byte value)
        {
            if (Disk[DeviceSelect] != null)
            {
                lichyPristup = true;
            }
        }

        public static void RegW_171(byte value)
        {
            if (Disk[DeviceSelect] != null)
            {
                lichyPristup = true;
                // An ATA sector count of 0 means 256 sectors.
                if (value == 0x00)
                    Disk[DeviceSelect].Count = 256;
                else
                    Disk[DeviceSelect].Count = value;
            }
        }

        public static void RegW_175(byte value)
        {
            if (Disk[DeviceSelect] != null)
            {
                lichyPristup = true;
                // In LBA mode this is address bits 0–7 (see getLBA); in CHS mode it is the 1-based
                // sector.
                Disk[DeviceSelect].Sector = value;
            }
        }

        public static void RegW_179(byte value)
        {
            if (Disk[DeviceSelect] != null)
            {
                lichyPristup = true;
                // Replaces only the low byte of Cylinder (LBA bits 8–15), keeping the high byte
                // written through port 183.
                Disk[DeviceSelect].Cylinder = (ushort)(value | (Disk[DeviceSelect].Cylinder & 0xFF00));
            }
        }

        public static void RegW_183(byte value)
        {
            if (Disk[DeviceSelect] != null)
            {
                lichyPristup = true;
                // Replaces only the high byte of Cylinder (LBA bits 16–23).
                Disk[DeviceSelect].Cylinder = (ushort)((value << 8) | (Disk[DeviceSelect].Cylinder & 0x00FF));
            }
        }

        public static void RegW_187(byte value)
        {
            // Selection changes even when no drive is attached at the new index; all later
            // register accesses then act on that index.
            DeviceSelect = (value & DEV) == DEV ? 1 : 0;
            if (Disk[DeviceSelect] != null)
            {
                //1 = LBA
                Disk[DeviceSelect].LBA_enable = (value & 0x40) == 0x40;
                Disk[DeviceSelect].Head = (byte)(value & 0x0F);
                Disk[DeviceSelect].PortDriveHeads = value;
                lichyPristup = true;
            }
        }

        public static void RegW_191(byte value)
        {
            if (Disk[DeviceSelect] != null)
            {
                Disk[DeviceSelect].Status = 0;
                lichyPristup = true;
                // The address is taken from the registers as they stand when the command byte
                // arrives, so they must be written first.
                long LBA = getLBA();
                switch (value)
                {
                    // Loads the first sector into the buffer; further sectors are fetched by
                    // RegR_163 as each buffer is drained, until Count runs out.
                    case 0x20: //READ SECTOR
                    case 0x21: //READ SECTOR NORETRY
                        Disk[DeviceSelect].DRQ_pos = 0;
                        Disk[DeviceSelect].DRQbuff = new byte[0];
                        if (Disk[DeviceSelect] != null)
                        {
                            Disk[DeviceSelect].DRQbuff = new byte[512];
                            Disk[DeviceSelect].HDF.Position = Disk[DeviceSelect].StartData + LBA;
                            Disk[DeviceSelect].HDF.Read(Disk[DeviceSelect].DRQbuff, 0, 512);
                        }

                        Disk[DeviceSelect].Status = 0x48;
                        break;
                    case 0xEC:  //IDENTIFY DEVICE
                        Disk[DeviceSelect].DRQ_pos = 0;
                        Disk[DeviceSelect].DRQbuff = new byte[0];
                        if (Disk[DeviceSelect] != null)
                        {
                            Disk[DeviceSelect].DRQbuff = new byte[512];
                            // Identify data is read from the drive's DeviceIdent offset in the
                            // stream, not from the StartData-relative data area.
                            Disk[DeviceSelect].HDF.Position = Disk[DeviceSelect].DeviceIdent; //HD0 nebo HD1
                            Disk[DeviceSelect].HDF.Read(Disk[DeviceSelect].DRQbuff, 0, 512);
                        }

                        Disk[DeviceSelect].Status = 0x48;
                        break;
                    case 0x30: //WRITE SECTOR
                    case 0x31: //WRITE SECTOR NORETRY
                        // No data moves yet; the stream position is set here and RegW_163 writes
                        // each sector once 512 bytes have arrived.
                        Funkce = 1;
                        Disk[DeviceSelect].DRQ_pos = 0;
                        Disk[DeviceSelect].DRQbuff = new byte[0];
                        if (Disk[DeviceSelect] != null)
                        {
                            Disk[DeviceSelect].DRQ_pos = 0;
                            Disk[DeviceSelect].DRQbuff = new byte[512];
                            Disk[DeviceSelect].HDF.Position = Disk[DeviceSelect].StartData + LBA;
                        }
                        Disk[DeviceSelect].Status = 0x48;
                        break;

                    // Any other command leaves Status at 0 and starts no transfer.
                    default:    //jine zatim nejsou implementovany

                        break;
                }
            }
        }
        #endregion Write Registers

        #region Read Registers
        /// <summary>
        /// Data port read. An empty buffer means no transfer is active, which is reported as status
        /// 0x01 (error bit) and a 0 byte.
        /// </summary>
        public static byte RegR_163()
        {
            if (Disk[DeviceSelect] != null)
            {
                XNA.indicatorTimer_IDEr = 2;
                if (Disk[DeviceSelect].DRQbuff.Length == 0)
                {
                    Disk[DeviceSelect].DRQ_pos = -1;
                }

                if (Disk[DeviceSelect].DRQ_pos == -1)
                {
                    Disk[DeviceSelect].Status = 0x01;
                    return 0x00;
                }
                byte Out = Disk[DeviceSelect].DRQbuff[Disk[DeviceSelect].DRQ_pos++];
                // At the end of a buffer one sector is counted off; when sectors remain, the
                // address advances just as in RegW_163 and the next sector is read into the same
                // buffer.
                if (Disk[DeviceSelect].DRQ_pos == Disk[DeviceSelect].DRQbuff.Length)
                {
                    Disk[DeviceSelect].Count--;
                    if (Disk[DeviceSelect].Count <= 0)
                    {
                        Disk[DeviceSelect].DRQ_pos = -1;
                        Disk[DeviceSelect].Status = 0x48;
                        return Out;
                    }
                    Disk[DeviceSelect].DRQ_pos = 0;

                    Disk[DeviceSelect].Sector++;
                    if (Disk[DeviceSelect].Sector == 0)
                    {
                        Disk[DeviceSelect].Cylinder++;
                        if (Disk[DeviceSelect].Cylinder == 65536)
                        {
                            Disk[DeviceSelect].Cylinder = 0;
                            Disk[DeviceSelect].Head++;
                        }
                    }
                    long LBA = getLBA();

                    Disk[DeviceSelect].HDF.Position = Disk[DeviceSelect].StartData + LBA;
                    Disk[DeviceSelect].HDF.Read(Disk[DeviceSelect].DRQbuff, 0, 512);
                }
                return Out;
            }
            else
            {
                return 0x00;
            }
        }

        public static byte RegR_167()
        {
            if (Disk[DeviceSelect] != null)
            {
                lichyPristup = true;
            }
            return 0x00;
        }

        public static byte RegR_171()
        {
            if (Disk[DeviceSelect] != null)
            {
                lichyPristup = true;
                // Returns the drive's MaxSectors truncated to a byte.
                return (byte)Disk[DeviceSelect].MaxSectors;
            }
            else
            {
                return 0x00;
            }
        }

        public static byte RegR_175()
        {
            if (Disk[DeviceSelect] != null)
            {
                lichyPristup = true;
                return Disk[DeviceSelect].Sector;
            }
            else
            {
                return 0x00;
            }
        }

        public static byte RegR_179()
        {
            if (Disk[DeviceSelect] != null)
            {
                lichyPristup = true;
                return (byte)(Disk[DeviceSelect].Cylinder & 0x00FF);
            }
            else
            {
                return 0x00;
            }
        }

        public static byte RegR_183()
        {
            if (Disk[DeviceSelect] != null)
            {
                lichyPristup = true;
                return (byte)((Disk[DeviceSelect].Cylinder & 0xFF00) >> 8);
            }
            else
            {
                return 0x00;
            }
        }

        public static byte RegR_187()
        {
            if (Disk[DeviceSelect] != null)
            {
                lichyPristup = true;
                return Disk[DeviceSelect].PortDriveHeads;
            }
            else
            {
                return 0x00;
            }
        }

        /// <summary>
        /// Status is rebuilt on every read as 0x50 plus the 0x08 data request bit while a transfer
        /// is pending, so values stored in Status by other handlers are not what the guest reads
        /// here.
        /// </summary>
        public static byte RegR_191()
        {
            if (Disk[DeviceSelect] != null)
            {
                lichyPristup = true;
                Disk[DeviceSelect].Status = 0b0101_0000;
                if (Disk[DeviceSelect].DRQ_pos != -1)
                    Disk[DeviceSelect].Status |= 0b1000;
                return Disk[DeviceSelect].Status;
            }
            else
            {
                return 0x00;
            }
        }
        #endregion Read Registers      

        #region MMC READ and WRITE

        /// <summary>
        /// Port 231
        /// </summary>
        public static byte RegR_231()
        {
            return MMC_Port_231;
        }

        /// <summary>
        /// Selecting a card also clears any half-received command; values whose low bits are 0 or 3
        /// keep the previous selection but make the data port inactive.
        /// </summary>
        public static void RegW_231_MMC(byte Value)
        {
            MMC_Port_231 = Value;
            switch (Value & 3)
            {
                case 1: //karta 2
                    MMC_Pos = 0;
                    SD_DeviceSelect = 1;
                    break;
                case 2: //karta 1
                    MMC_Pos = 0;
                    SD_DeviceSelect = 0;
                    break;
            }
        }

        public static void RegW_235_MMC(byte Value)
        {
            if (SD[SD_DeviceSelect] == null)
                return;
            // With both select bits set, or both clear, the data port ignores the byte.
            if ((MMC_Port_231 & 3) == 3)   //Master/Slave nebo 2x Slave nebo 2x Master v Control registru
                return;
            if ((MMC_Port_231 & 3) == 0)   //Master/Slave nebo 2x Slave nebo 2x Master v Control registru
                return;
            XNA.indicatorTimer_SDr = 2;    //11
            // Data phase of WRITE_BLOCK (CMD24). The first byte after the command is taken as the
            // start token whatever its value; bytes 2–513 fill buffer positions 0–511, byte 514 is
            // skipped as the first CRC byte, and the 515th byte triggers the write at the position
            // set by the command.
            if (SD[SD_DeviceSelect].Command == 24)
            {
                if (SD[SD_DeviceSelect].DRQ_pos < 513)
                {
                    if (SD[SD_DeviceSelect].DRQ_pos >= 1)
                        SD[SD_DeviceSelect].DRQbuff[SD[SD_DeviceSelect].DRQ_pos - 1] = Value;
                    SD[SD_DeviceSelect].DRQ_pos += 1;
                    return;
                }
                if (SD[SD_DeviceSelect].DRQ_pos == 513)
                {
                    SD[SD_DeviceSelect].DRQ_pos += 1;
                    return;
                }
                SD[SD_DeviceSelect].DRQ_pos = -1;
                SD[SD_DeviceSelect].Command = -1;
                if (!SD[SD_DeviceSelect].WriteProtected)
                {
                    // After a write, the guest reads the data response 0x05 (accepted) followed by
                    // 0xFE; a protected card answers 0x0D (write error) and 0xFF instead, and
                    // nothing is written.
                    SD[SD_DeviceSelect].HDF.Write(SD[SD_DeviceSelect].DRQbuff, 0, 512);
                    XNA.indicatorTimer_SDw = 2;    //11
                    SD[SD_DeviceSelect].DRQ_pos = 0;
                    SD[SD_DeviceSelect].DRQbuff = new byte[2];
                    SD[SD_DeviceSelect].DRQbuff[0] = 0x05;
                    SD[SD_DeviceSelect].DRQbuff[1] = 0xFE;
                }
                else
                {
                    SD[SD_DeviceSelect].DRQ_pos = 0;
                    SD[SD_DeviceSelect].DRQbuff = new byte[2];
                    SD[SD_DeviceSelect].DRQbuff[0] = 0x0D;
                    SD[SD_DeviceSelect].DRQbuff[1] = 0xFF;
                }
                return;
            }
            else
            {
                switch (MMC_Pos)
                {
                    default:    //neznamy
                        break;

                    case 0:
                        // In the idle state, 0xFF bytes are clock filler and do not start a
                        // command.
                        if (Value == 0xFF)  //Dummy
                        {
                        }
                        else
                        {
                            SD_Command[MMC_Pos] = Value; MMC_Pos++;
                        }
                        break;
                    case 1:
                        SD_Command[MMC_Pos] = Value; MMC_Pos++;
                        break;
                    case 2:
                        SD_Command[MMC_Pos] = Value; MMC_Pos++;
                        break;
                    case 3:
                        SD_Command[MMC_Pos] = Value; MMC_Pos++;
                        break;
                    case 4:
                        SD_Command[MMC_Pos] = Value; MMC_Pos++;
                        break;
                    // The sixth byte (the command CRC) is not stored; it triggers execution of the
                    // collected command.
                    case 5:
                        {
                            MMC_Pos = 0;
                            // Masking to six bits removes the two start bits that every SPI
                            // command byte carries.
                            int Command = SD_Command[0] & 0b111111;
                            switch (Command)
                            {
                                case 0x00: //Reset nebo cokoliv co vrací jedničku
                                    {
                                        // The reply is a single R1 byte 0x01 (idle state).
                                        SD[SD_DeviceSelect].DRQ_pos = 0;
                                        SD[SD_DeviceSelect].DRQbuff = new byte[1];
                                        SD[SD_DeviceSelect].DRQbuff[0] = 1;
                                        SD[SD_DeviceSelect].Command = 0;
                                    }
                                    break;
                                case 0x08: //8 SEND_IF_COND
                                    {
                                        SD[SD_DeviceSelect].DRQ_pos = 0;
                                        // R7 reply: R1 0x01, then a fixed voltage field of 1 and
                                        // check pattern 0xAA, whatever argument was sent.
                                        SD[SD_DeviceSelect].DRQbuff = new byte[5];
                                        SD[SD_DeviceSelect].DRQbuff[0] = 0x01;
                                        SD[SD_DeviceSelect].DRQbuff[1] = 0;
                                        SD[SD_DeviceSelect].DRQbuff[2] = 0;
                                        SD[SD_DeviceSelect].DRQbuff[3] = 1;
                                        SD[SD_DeviceSelect].DRQbuff[4] = 0xAA;
                                        SD[SD_DeviceSelect].Command = 0;
                                    }
                                    break;
                                case 0x09: //9 SEND_CSD
                                    {
                                        //0xFE            SINGLE BLOCK TOKEN
                                        //18 bytu         CSD Register
                                        SD[SD_DeviceSelect].DRQ_pos = 0;
                                        // R1 0x00, data token 0xFE, then the 18 CSD bytes
                                        // (register plus CRC16), taken from the card's own CSD or
                                        // the default template.
                                        SD[SD_DeviceSelect].DRQbuff = new byte[20];
                                        SD[SD_DeviceSelect].DRQbuff[0] = 0x00;
                                        SD[SD_DeviceSelect].DRQbuff[1] = 0xFE;
                                        int i = 2;
                                        foreach (byte item in SD[SD_DeviceSelect].CSD ?? CSD)
                                        {
                                            SD[SD_DeviceSelect].DRQbuff[i++] = item;
                                        }
                                        SD[SD_DeviceSelect].Command = 9;
                                    }
                                    break;
                                case 0x0C: //12 STOP_TRANSMISSION
                                    // Ends multi-block streaming and answers 0x01; the stream is
                                    // set back to the start of the last block that RegR_235_MMC
                                    // fetched, when one was recorded.
                                    SD[SD_DeviceSelect].Command = -1;
                                    SD[SD_DeviceSelect].DRQ_pos = 0;
                                    SD[SD_DeviceSelect].DRQbuff = new byte[1];
                                    SD[SD_DeviceSelect].DRQbuff[0] = 1;

                                    if (SD[SD_DeviceSelect].LastReadedBlockAdress >= 0)
                                        SD[SD_DeviceSelect].HDF.Position = SD[SD_DeviceSelect].LastReadedBlockAdress;
                                    break;
                                case 0x0A: //10 SEND_CID  singleblock
                                    {
                                        //0xFE            CID TOKEN
                                        //18 bytu         CID Register
                                        SD[SD_DeviceSelect].DRQ_pos = 0;
                                        // Same layout as SEND_CSD, with the fixed CID bytes.
                                        SD[SD_DeviceSelect].DRQbuff = new byte[20];
                                        SD[SD_DeviceSelect].DRQbuff[0] = 0x00;
                                        SD[SD_DeviceSelect].DRQbuff[1] = 0xFE;
                                        int i = 2;
                                        foreach (byte item in CID)
                                        {
                                            SD[SD_DeviceSelect].DRQbuff[i++] = item;
                                        }
                                        SD[SD_DeviceSelect].Command = 10;
                                        break;
                                    }
                                case 0x3A: //58 READ_OCR
                                    {
                                        SD[SD_DeviceSelect].DRQ_pos = 0;
                                        // Six fixed reply bytes; Command 58 keeps no special state
                                        // after these have been read.
                                        SD[SD_DeviceSelect].DRQbuff = new byte[6];
                                        SD[SD_DeviceSelect].DRQbuff[0] = 0x00;
                                        SD[SD_DeviceSelect].DRQbuff[1] = 0xFE;
                                        SD[SD_DeviceSelect].DRQbuff[2] = 0;
                                        SD[SD_DeviceSelect].DRQbuff[3] = 0x80;
                                        SD[SD_DeviceSelect].DRQbuff[4] = 0xFF;
                                        SD[SD_DeviceSelect].DRQbuff[5] = 0;
                                        SD[SD_DeviceSelect].Command = 58;
                                    }
                                    break;
                                case 0x11: //17
                                    {
                                        // A negative StartData means there is no data, so no reply
                                        // buffer is prepared and any earlier buffer stays in
                                        // place.
                                        if (SD[SD_DeviceSelect].StartData < 0) //pokud karta neni vlozena, nejsou data
                                            return;
                                        SD[SD_DeviceSelect].DRQ_pos = 0;
                                        SD[SD_DeviceSelect].DRQbuff = new byte[514];
                                        // The argument is a block number, not a byte address.
                                        // Example: argument bytes 00 00 01 02 give block 258, byte
                                        // offset StartData + 132096.
                                        ulong Adresa = SD_Command[1];
                                        Adresa <<= 8;
                                        Adresa |= SD_Command[2];
                                        Adresa <<= 8;
                                        Adresa |= SD_Command[3];
                                        Adresa <<= 8;
                                        Adresa |= SD_Command[4];
                                        ZXspectrumForm.EmuDebugWriteLnOff(Z80.PC.ToString() + " MMC" + SD_DeviceSelect.ToString() + " " + ((MMC_Port_231 & 1) != 0 ? 1 : 0) + " Command 17 Read Single Block " + Adresa.ToString());
                                        SD[SD_DeviceSelect].HDF.Position = SD[SD_DeviceSelect].StartData + (long)Adresa * 512;
                                        SD[SD_DeviceSelect].DRQbuff[0] = 0x00;
                                        SD[SD_DeviceSelect].DRQbuff[1] = 0xFE;
                                        // Reply is R1 0x00, token 0xFE and 512 data bytes with no
                                        // CRC; once they have been read, further reads return
                                        // 0xFF.
                                        SD[SD_DeviceSelect].HDF.Read(SD[SD_DeviceSelect].DRQbuff, 2, 512);
                                        SD[SD_DeviceSelect].Command = 17;
                                        break;
                                    }

                                case 0x12: //18 READ_MULTIPLE_BLOCKS
                                    {
                                        SD[SD_DeviceSelect].DRQ_pos = 0;
                                        // The first block reply is 0x00, 0xFE, 512 data bytes and
                                        // two zero bytes in the CRC positions; each later block is
                                        // fetched by RegR_235_MMC when the buffer is empty, until
                                        // STOP_TRANSMISSION.
                                        SD[SD_DeviceSelect].DRQbuff = new byte[516];
                                        ulong Adresa = SD_Command[1];
                                        Adresa <<= 8;
                                        Adresa |= SD_Command[2];
                                        Adresa <<= 8;
                                        Adresa |= SD_Command[3];
                                        Adresa <<= 8;
                                        Adresa |= SD_Command[4];
                                        ZXspectrumForm.EmuDebugWriteLnOff(Z80.PC.ToString() + " MMC " + ((MMC_Port_231 & 1) != 0 ? 1 : 0) + " Command 18 Read Multiple Block " + Adresa.ToString());

                                        SD[SD_DeviceSelect].HDF.Position = SD[SD_DeviceSelect].StartData + (long)Adresa * 512;
                                        SD[SD_DeviceSelect].DRQbuff[0] = 0x00;
                                        SD[SD_DeviceSelect].DRQbuff[1] = 0xFE;
                                        SD[SD_DeviceSelect].HDF.Read(SD[SD_DeviceSelect].DRQbuff, 2, 512);
                                        SD[SD_DeviceSelect].Command = 18;
                                        break;
                                    }
                                case 0x18:  //24
                                    {
                                        SD[SD_DeviceSelect].DRQ_pos = 0;
                                        SD[SD_DeviceSelect].DRQbuff = new byte[512];
                                        ulong Adresa = SD_Command[1];
                                        Adresa <<= 8;
                                        Adresa |= SD_Command[2];
                                        Adresa <<= 8;
                                        Adresa |= SD_Command[3];
                                        Adresa <<= 8;
                                        Adresa |= SD_Command[4];
                                        ZXspectrumForm.EmuDebugWriteLnOff(Z80.PC.ToString() + " MMC " + ((MMC_Port_231 & 1) != 0 ? 1 : 0) + " Command 24 Write Single Block " + Adresa.ToString());
                                        // Only positions the stream; Command = 24 switches later
                                        // data-port writes into the data phase above.
                                        SD[SD_DeviceSelect].HDF.Position = SD[SD_DeviceSelect].StartData + (long)Adresa * 512;
                                        SD[SD_DeviceSelect].Command = 24;
                                        break;
                                    }
                                case 0x29: //41
                                    {
                                        // Replies 0x00 (card ready, out of idle) at once; Command
                                        // is not changed.
                                        SD[SD_DeviceSelect].DRQ_pos = 0;
                                        SD[SD_DeviceSelect].DRQbuff = new byte[1];
                                        SD[SD_DeviceSelect].DRQbuff[0] = 0;
                                        break;
                                    }
                                case 0x37: //55
                                    {
                                        // Replies 0x01; Command is not changed, so the following
                                        // command byte is received normally.
                                        SD[SD_DeviceSelect].DRQ_pos = 0;
                                        SD[SD_DeviceSelect].DRQbuff = new byte[1];
                                        SD[SD_DeviceSelect].DRQbuff[0] = 1;
                                        break;
                                    }
                                default:
                                    // Unknown commands are only logged; the previous reply buffer
                                    // and stream position stay as they were.
                                    ZXspectrumForm.EmuDebugWriteLnOff(Z80.PC.ToString() + " MMC unknown Command " + Command.ToString());
                                    break;
                            }
                            break;
                        }
                }
                return;
            }
        }

        public static byte RegR_235_MMC()
        {
            if (SD[SD_DeviceSelect] == null)
                return 0xFF;
            if ((MMC_Port_231 & 3) == 3)   //Master/Slave nebo 2x Slave nebo 2x Master v Control registru
                return 0xFF;
            if ((MMC_Port_231 & 3) == 0)   //Master/Slave nebo 2x Slave nebo 2x Master v Control registru
                return 0xFF;
            XNA.indicatorTimer_SDr = 2;    //11
            // During the CMD24 data phase every read returns 0, with no response buffer involved.
            if (SD[SD_DeviceSelect].Command == 24)
                return 0;
            if (SD[SD_DeviceSelect].DRQ_pos != -1)
            {
                if (SD[SD_DeviceSelect].DRQ_pos >= SD[SD_DeviceSelect].DRQbuff.Length)
                {
                    // In multi-block mode an empty buffer is refilled with the next 512 bytes plus
                    // two zero CRC bytes, and this read returns the 0xFE token that precedes them.
                    if (SD[SD_DeviceSelect].Command == 18)  //READ_MULTIPLE_BLOCKS
                    {
                        SD[SD_DeviceSelect].DRQbuff = new byte[514];
                        SD[SD_DeviceSelect].DRQ_pos = 0;
                        // Saved before the read advances the stream, so STOP_TRANSMISSION can put
                        // the position back at this block's start.
                        SD[SD_DeviceSelect].LastReadedBlockAdress = SD[SD_DeviceSelect].HDF.Position;    //ukladani aktualni pozice v HDF
                        SD[SD_DeviceSelect].HDF.Read(SD[SD_DeviceSelect].DRQbuff, 0, 512);
                        return 0xFE;
                    }
                    // Any other reply is finished: the command ends and the bus idles at 0xFF.
                    SD[SD_DeviceSelect].DRQ_pos = -1;
                    SD[SD_DeviceSelect].Command = -1;
                    return 0xFF;
                }
                byte B = SD[SD_DeviceSelect].DRQbuff[SD[SD_DeviceSelect].DRQ_pos];
                SD[SD_DeviceSelect].DRQ_pos++;
                return B;
            }
            else
            {
                SD[SD_DeviceSelect].Command = -1;
                return 0xFF;
            }
        }
        #endregion MMC READ and WRITE

        /// <summary>
        /// Returns a byte offset, not a sector number. In LBA mode Head:Cylinder:Sector form a
        /// 28-bit sector number; example: Head 1, Cylinder 0x0203, Sector 0x04 give sector
        /// 0x1020304, offset 0x1020304 × 512.
        /// </summary>
        static long getLBA()
        {
            if (Disk[DeviceSelect].LBA_enable)
            {
                long Out = ((long)Disk[DeviceSelect].Head << 16) | (ushort)Disk[DeviceSelect].Cylinder;
                Out = Out * 256 + Disk[DeviceSelect].Sector;

                return Out * 512;
            }

            // CHS with a 1-based sector. Example: Cylinder 2, SpT_Heads 16, Head 3, MaxSectors 63,
            // Sector 1 give (32 + 3) × 63 + 0 = 2205, offset 1128960.
            long P = (Disk[DeviceSelect].Cylinder * Disk[DeviceSelect].SpT_Heads + Disk[DeviceSelect].Head) * Disk[DeviceSelect].MaxSectors + Disk[DeviceSelect].Sector - 1;    //CHS
            // Sector 0 at cylinder 0, head 0 would give -1; it is clamped to the first sector.
            if (P < 0)
                P = 0;

            return P * 512;
        }
    }
}
