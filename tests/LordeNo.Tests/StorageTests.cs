/*
 * Drives the MB03 storage and modem through MB03's I/O ports: a CF image over the IDE registers,
 * SD images and host-folder cards over the SD SPI ports, and the ESP8266 modem over the UART. The
 * SD helpers build SPI command frames and check their response tokens. FolderCard walks the FAT32
 * structures of a folder card block by block through SdRead. Inserted images and folder caches are
 * static emulator state, so every test removes what it inserted.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace LordeNo.Tests
{
    // The MB03 board's storage and modem, driven through MB03's ports as a guest's IN/OUT would.
    public class StorageTests
    {
        /// <summary>
        /// The arguments are reordered, so a mask of 0 is passed first, then port and value.
        /// </summary>
        static void Out(int Port, int Value, int Mask = 0) => MB03.WritePort(Mask, Port, Value);
        static int In(int Port, int Mask = 0) => MB03.ReadPort(Mask, Port);
        /// <summary>
        /// A register select is written with mask 0x70, and then its value with mask 0x71.
        /// </summary>
        static void MPort(int Select, int Value) { Out(0x3B, Select, 0x70); Out(0x3B, Value, 0x71); }

        static string TempDir()
        {
            string d = Path.Combine(Path.GetTempPath(), "lnx-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>
        /// SPI command frame: 0x40 | Cmd, four argument bytes with the high byte first, then 0xFF
        /// in the CRC slot; for example, SdCommand(17, 3) sends 51 00 00 00 03 FF.
        /// </summary>
        static void SdCommand(int Cmd, long Arg)
        {
            Out(0xEB, 0x40 | Cmd);
            for (int s = 24; s >= 0; s -= 8)
                Out(0xEB, (int)(Arg >> s) & 0xFF);
            Out(0xEB, 0xFF);
        }

        /// <summary>
        /// CMD17 reads one 512-byte block: R1 response 0x00, data token 0xFE, then the data; Block
        /// is a block number, not a byte offset.
        /// </summary>
        static byte[] SdRead(long Block)
        {
            SdCommand(17, Block);
            Assert.Equal(0x00, In(0xEB));
            Assert.Equal(0xFE, In(0xEB));
            return Enumerable.Range(0, 512).Select(i => (byte)In(0xEB)).ToArray();
        }

        /// <summary>
        /// CMD24 writes one block: start token 0xFE, 512 bytes, two CRC filler bytes, and then the
        /// card must answer 0x05, meaning the data was accepted.
        /// </summary>
        static void SdWrite(long Block, byte[] Data)
        {
            SdCommand(24, Block);
            Out(0xEB, 0xFE);
            foreach (byte b in Data)
                Out(0xEB, b);
            Out(0xEB, 0xFF);
            Out(0xEB, 0xFF);
            Assert.Equal(0x05, In(0xEB));
        }

        [Fact]
        public void CfSectorWrittenThroughIdePortsIsReadBackAndLandsAtItsLba()
        {
            // HDF 1.1: header, 512-byte IDENTIFY at 0x16, data from 0x216.
            byte[] hdf = new byte[0x216 + 64 * 512];
            Encoding.ASCII.GetBytes("RS-IDE\x1a\x11").CopyTo(hdf, 0);
            // Bytes 9 and 10 give the data offset 0x0216, low byte first; IDENTIFY word 3 (4
            // heads) and word 6 (16 sectors per track) are set.
            hdf[9] = 0x16; hdf[10] = 0x02;
            hdf[0x16 + 6] = 4; hdf[0x16 + 12] = 16;
            string path = Path.Combine(TempDir(), "cf.hdf");
            File.WriteAllBytes(path, hdf);
            Assert.True(IDE.InsertHDD(path, true));
            MPort(2, 2);                                // IDE on ports 0xA3-0xBF
            byte[] data = Enumerable.Range(0, 512).Select(i => (byte)(i * 7 + 1)).ToArray();

            // LBA 0x1000002: head 1, cylinder 0, sector 2 (the head nibble is LBA bits 24-27).
            void Address() { Out(0xBB, 0xE1); Out(0xB7, 0); Out(0xB3, 0); Out(0xAF, 2); Out(0xAB, 1); }
            Address();
            // 0x30 is the ATA WRITE SECTORS command and 0x20 is READ SECTORS.
            Out(0xBF, 0x30);
            Assert.Equal(0x58, In(0xBF));               // ready, seek complete, DRQ
            foreach (byte b in data)
                Out(0xA3, b);
            Assert.Equal(0x50, In(0xBF));               // the one sector asked for ends the transfer
            Address();
            Out(0xBF, 0x20);
            byte[] back = Enumerable.Range(0, 512).Select(i => (byte)In(0xA3)).ToArray();
            Assert.Equal(0x50, In(0xBF));
            IDE.Remove_HDD(true);

            Assert.Equal(data, back);
            using (var f = File.OpenRead(path))
            {
                // The expected position lies far beyond the 64 data sectors the image was created
                // with, so this checks the LBA offset rather than a CHS translation.
                f.Position = 0x216 + (0x1000002L * 512);
                byte[] onDisk = new byte[512];
                f.Read(onDisk, 0, 512);
                Assert.Equal(data, onDisk);
            }
            File.Delete(path);
        }

        [Fact]
        public void EachMissingCardImageAtStartIsReportedAndDroppedFromTheSettings()
        {
            // The settings are process-wide, so the finally block restores MB03 and clears both
            // paths whatever the outcome.
            MachineTests.Choose(ULA.ModelSpectrum48);
            var set = Properties.Settings.Default;
            bool was = set.MB03;
            string dir = TempDir();
            set.MB03 = true;
            set.MB03_CF = Path.Combine(dir, "gone.hdf");
            set.MB03_SD_Master = Path.Combine(dir, "gone.img");
            IDE.ErrorMessage = "";                      // the status line showed the last one
            try
            {
                MB03.LoadSettings();                    // start-up: the CF, then the SD master
                Assert.Contains("gone.hdf", IDE.ErrorMessage);
                Assert.Contains("gone.img", IDE.ErrorMessage);
                Assert.Equal("", set.MB03_CF);          // not retried at the next start or reset
                Assert.Equal("", set.MB03_SD_Master);
            }
            finally
            {
                set.MB03 = was;
                set.MB03_CF = set.MB03_SD_Master = "";
                MB03.Enable = false;
                MB03.Memory_dispose();
                IDE.ErrorMessage = "";
            }
        }

        [Fact]
        public void SdBlockIsReadThroughPortsE7AndEB()
        {
            byte[] img = new byte[16 * 512];
            // Block 3 holds 255 - i, truncated to a byte, so its contents differ from the
            // zero-filled blocks around it.
            for (int i = 0; i < 512; i++)
                img[3 * 512 + i] = (byte)(255 - i);
            string path = Path.Combine(TempDir(), "sd.img");
            File.WriteAllBytes(path, img);
            Assert.True(IDE.InsertSD(path, true));
            MPort(6, 1);                                // SD ports on
            // Writing 0xFE to 0xE7 selects card 0, and 0xFF deselects every card.
            Out(0xE7, 0xFE);                            // card 0 (master) selected

            Assert.Equal(img.Skip(3 * 512).Take(512).ToArray(), SdRead(3));
            IDE.Remove_SD(true);
            Out(0xE7, 0xFF);
            Assert.Equal(0xFF, In(0xEB));               // no card selected: idle bus
        }

        static FolderCard InsertFolder(string dir)
        {
            // The folder setting as MB03 passes it at start-up; the card is built in the background.
            Assert.True(IDE.InsertSD(IDE.SD_FolderPrefix + dir, true));
            // Waits up to 200 × 50 ms (10 s) for the background build; if it is still building
            // after that, the card is read anyway.
            for (int i = 0; i < 200 && IDE.FolderBuilding; i++)
                Thread.Sleep(50);
            MPort(6, 1);
            Out(0xE7, 0xFE);
            return new FolderCard();
        }

        /// <summary>Reads the card's FAT32 volume the way a guest's file system does.</summary>
        class FolderCard
        {
            /// <summary>
            /// Fat is the first FAT sector, Data is the first data sector, and Spc is the number of
            /// sectors per cluster.
            /// </summary>
            public long Fat, Data; public int Spc;
            public FolderCard()
            {
                // The first MBR partition entry's start LBA is at 0x1C6; from the FAT32 boot
                // sector come sectors per cluster (13), reserved sectors (14), FAT count (16) and
                // sectors per FAT (36).
                long part = BitConverter.ToUInt32(SdRead(0), 0x1C6);
                byte[] boot = SdRead(part);
                Spc = boot[13];
                Fat = part + BitConverter.ToUInt16(boot, 14);
                Data = Fat + boot[16] * BitConverter.ToUInt32(boot, 36);
            }
            /// <summary>
            /// Cluster 2 is the first data cluster, so it maps to Data; the root directory is read
            /// as cluster 2.
            /// </summary>
            public long Sector(long cluster) => Data + (cluster - 2) * Spc;
            /// <summary>Short name entry following a long name, from the first root directory sector.</summary>
            public (string LongName, string ShortName, long Cluster, long Size) Entry(int i)
            {
                byte[] root = SdRead(Sector(2));
                // Among the 16 32-byte entries of the first root sector, long-name entries
                // (attribute 0x0F) and entries starting with 0 are skipped, and the i-th remaining
                // entry is taken.
                int o = Enumerable.Range(0, 16).Select(k => k * 32).Where(k => root[k + 11] != 0x0F && root[k] != 0).ElementAt(i);
                // Only the single long-name entry just before the short entry is read: 5 UTF-16
                // characters at +1 and 6 at +14. The last two characters of that entry are not
                // read, so longer names come back cut off, and the name ends at the first NUL.
                string lfn = o < 32 ? "" : Encoding.Unicode.GetString(root, o - 31, 10) + Encoding.Unicode.GetString(root, o - 18, 12);
                return (lfn.Split('\0')[0], Encoding.ASCII.GetString(root, o, 11),
                    BitConverter.ToUInt16(root, o + 26), BitConverter.ToUInt32(root, o + 28));
            }
        }

        [Fact]
        public void FolderCardListsAHostFileWithItsLongNameAndContent()
        {
            string dir = TempDir();
            File.WriteAllText(Path.Combine(dir, "hello.txt"), "Hi from the host");
            var card = InsertFolder(dir);

            var e = card.Entry(0);
            Assert.Equal("hello.txt", e.LongName);
            Assert.Equal("HELLO~1 TXT", e.ShortName);
            Assert.Equal(16, e.Size);
            Assert.Equal("Hi from the host", Encoding.ASCII.GetString(SdRead(card.Sector(e.Cluster)), 0, 16));
            IDE.Remove_SD(true);
            IDE.DropFolderCache(true);
        }

        [Fact]
        public void GuestWriteReachesTheHostFileAndAHostFileAddedRightAfterReachesTheCard()
        {
            string dir = TempDir();
            File.WriteAllText(Path.Combine(dir, "DATA.BIN"), "old content");
            var card = InsertFolder(dir);
            var e = card.Entry(0);
            Assert.Equal("DATA    BIN", e.ShortName);
            byte[] sector = SdRead(card.Sector(e.Cluster));
            Encoding.ASCII.GetBytes("new").CopyTo(sector, 0);
            // The cluster's first sector is written back with "old" replaced by "new", which
            // leaves "new content" in the file.
            SdWrite(card.Sector(e.Cluster), sector);

            IDE.SyncAllFolderCards();                   // as at emulator exit
            Assert.Equal("new content", File.ReadAllText(Path.Combine(dir, "DATA.BIN")));
            File.WriteAllText(Path.Combine(dir, "added.txt"), "from the host");

            // The host change is pending, and the card is rebuilt once host and guest have been quiet for a second.
            for (int i = 0; i < 100 && !IDE.FolderBusy; i++)
                Thread.Sleep(50);
            for (int i = 0; i < 100 && IDE.FolderBusy; i++)
                Thread.Sleep(100);
            // The order of the two files in the directory is not fixed, so either of the first two
            // entries may hold added.txt.
            Assert.Contains("added.txt", new[] { card.Entry(0).LongName, card.Entry(1).LongName });
            IDE.Remove_SD(true);
            IDE.DropFolderCache(true);
        }

        [Fact]
        public void ModemJoinsItsAccessPointAndSendsDataOverTcp()
        {
            // Port 0 lets the system choose a free loopback port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            MB03.UART_mode = 2;                         // UART device: the ESP8266
            MPort(5, 1);                                // modem on (and reset)
            var rx = new StringBuilder();
            // Talk sends each character of line to the UART, then drains received bytes while
            // status bit 0 is set. It polls in 20 ms steps for up to 8 s until until appears, and
            // returns and clears everything it has collected.
            string Talk(string line, string until)
            {
                foreach (char c in line)
                    Out(0x3B, c, 0x13);
                for (int i = 0; i < 400 && !rx.ToString().Contains(until); i++)
                {
                    while ((In(0x3B, 0x13) & 1) != 0)
                        rx.Append((char)In(0x3B, 0x14));
                    Thread.Sleep(20);
                }
                string got = rx.ToString();
                rx.Clear();
                return got;
            }

            Assert.Contains("OK", Talk("AT\r\n", "OK"));
            Assert.Contains("FAIL", Talk("AT+CWJAP_CUR=\"Other\",\"pw\"\r\n", "FAIL"));
            // Joining fails for any SSID other than the default access point's.
            Assert.Contains("WIFI GOT IP", Talk("AT+CWJAP_CUR=\"" + new AP_def().SSID + "\",\"pw\"\r\n", "OK"));
            Assert.Contains("0,CONNECT", Talk("AT+CIPSTART=0,\"TCP\",\"127.0.0.1\"," + port + "\r\n", "CONNECT"));
            using (TcpClient peer = listener.AcceptTcpClient())
            {
                // CIPSEND announces 5 bytes and then waits at the "> " prompt; the next 5
                // characters sent go to the TCP peer.
                Assert.EndsWith("> ", Talk("AT+CIPSEND=0,5\r\n", "> "));
                Assert.Contains("SEND OK", Talk("hello", "SEND OK"));
                byte[] got = new byte[5];
                peer.GetStream().Read(got, 0, 5);
                Assert.Equal("hello", Encoding.ASCII.GetString(got));
            }
            listener.Stop();
        }
    }
}
