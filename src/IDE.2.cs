/*
 * Emulates two ATA hard disks and two SD cards in SPI mode on top of image streams, driven one
 * register access at a time by the emulated CPU's port reads and writes. For the disks,
 * WriteDriveHead picks the drive and addressing mode, the register writers fill Sector, Cylinder,
 * Head and Count, and WriteCommand gets a byte offset from getLBA and primes the 512-byte DRQbuff.
 * ReadData drains that buffer or WriteData fills it, moving to the next sector until Count runs
 * out. For the cards, RegW_231_MMC selects a card and restarts command framing, RegW_235_MMC
 * collects six-byte commands and prepares a response buffer, and RegR_235_MMC hands that buffer
 * out byte by byte. All state is static, so both controllers are shared by every caller.
 */
using System;
using LordeNo;
using System.Linq;

namespace LordeNo {
    class IDE {

        /// <summary>
        /// Disk slots 0 and 1; a null slot turns every disk register access into a no-op, and reads
        /// then return 0.
        /// </summary>
        static HDD_def[] Disk = new HDD_def[2];
        /// <summary>
        /// Index into Disk, chosen by bit 4 of the drive/head register; every disk method works on
        /// this drive.
        /// </summary>
        static int DeviceSelect = 0;

        /// <summary>
        /// Card slots; SD_DeviceSelect chooses which card port 235 talks to.
        /// </summary>
        static SD_def[] SD = new SD_def[2];
        static int SD_DeviceSelect = 0;

        /// <summary>
        /// Mask for the device-select bit in the drive/head register.
        /// </summary>
        const byte DEV = 0x10;

        /// <summary>
        /// Returned for command 9 after the two lead-in bytes 0 and 0xFE; CID below is returned the
        /// same way for command 10.
        /// </summary>
        static byte[] CSD = new byte[] { 0x40, 0x0e, 0x00, 0x32, 0x5b, 0x59, 0x00, 0x00, 0x76, 0xb2, 0x7f, 0x80, 0x0a, 0x40, 0x40, 0x13, 0x09, 0x93 };
        static byte[] CID = new byte[] { 0x03, 0x53, 0x44, 0x53, 0x43, 0x31, 0x36, 0x47, 0x80, 0x89, 0x37, 0x0d, 0xbd, 0x01, 0x33, 0x7d, 0x4e, 0x2f };

        /// <summary>
        /// Drops any half-received card command and marks both cards idle; disk state is left as it
        /// is.
        /// </summary>
        public static void Reset() {
            MMC_Pos = 0;            
            if(SD[0] != null) SD[0].Command = -1;
            if (SD[1] != null) SD[1].Command = -1;
        }

        /// <summary>
        /// Set to 1 while a disk write command takes data through WriteData, and to 0 when it ends;
        /// WriteData ignores bytes while it is not 1.
        /// </summary>
        static Int32 Funkce = 0;
        static bool lichyPristup = true;

        public static string ErrorMessage = "";

        /// <summary>
        /// Sector index of the first slot used by the MBD transfer methods; -1 disables them.
        /// </summary>
        public static Int64 firstMBD = -1;

        /// <summary>
        /// Copies a host file into drive 0 at slot MBD. Slots 3 to 255 are 4096 sectors (2 MiB)
        /// apart, so MBD 5 starts at sector firstMBD + 8192, i.e. at byte StartData + (firstMBD +
        /// 8192) * 512. Out-of-range numbers and an unset firstMBD return without writing.
        /// </summary>
        public static void WriteMBD2HDF(string Path, int MBD) { 
            if (MBD < 3 || MBD > 255 || firstMBD == -1) return;
            byte[] bufer = System.IO.File.ReadAllBytes(Path);
            Int64 MBD_pos = firstMBD + (MBD - 3) * 4096;
            Disk[0].HDF.Position = Disk[0].StartData + MBD_pos * 512;
            Disk[0].HDF.Write(bufer, 0, bufer.Length);
        }
        
        /// <summary>
        /// Uses the same slot layout as WriteMBD2HDF. The image size comes from the bytes at
        /// offsets 4, 6 and 8 of the slot, multiplied together and by 1024; for example 2, 80 and 9
        /// give 1,474,560 bytes, which are then copied from the slot start to the host file.
        /// </summary>
        public static void ReadMBD4HDF(string Path, int MBD) {
            if (MBD < 3 || MBD > 255 || firstMBD == -1) return;
            Int64 MBD_pos = firstMBD + (MBD - 3) * 4096;
            MBD_pos *= 512;
            Disk[0].HDF.Position = Disk[0].StartData + MBD_pos + 4;
            byte[] bufer = new byte[512];
            Disk[0].HDF.Read(bufer, 0, 6);
            // Only the bytes at indexes 0, 2 and 4 of the six read are used; a zero in any of them
            // gives an empty file.
            bufer = new byte[bufer[0] * bufer[2] * bufer[4] * 1024];
            Disk[0].HDF.Position = Disk[0].StartData + MBD_pos;
            Disk[0].HDF.Read(bufer, 0, bufer.Length);
            System.IO.File.WriteAllBytes(Path, bufer);
        }


        /// <summary>
        /// Takes a sector index, not a byte offset, and always reads from drive 0.
        /// </summary>
        static byte[] ReadDiskSector(Int64 LBA) {
            Disk[0].HDF.Position = Disk[0].StartData + LBA * 512;
            byte[] ret = new byte[512];
            Disk[0].HDF.Read(ret, 0, 512);
            return ret;
        }

        /// <summary>
        /// The returned array is the file's whole content, so its length is the file's length and
        /// not necessarily 512.
        /// </summary>
        public static byte[] CreateDiskIdentity() {
            byte[] ret = new byte[512];
            ret = System.IO.File.ReadAllBytes(ZXspectrumForm.AppPath + "Content\\hd.lnx");
            return ret;
        }

        /// <summary>
        /// Accepts one data byte while a write command is active. After each 512th byte the sector
        /// is stored at the offset getLBA computes from the current registers, then Count drops and
        /// the sector address advances. Example: with Count 2 and Sector 5, bytes 1 to 512 go to
        /// sector 5, Sector becomes 6, bytes 513 to 1024 go to sector 6, and the command ends.
        /// </summary>
        public static void WriteData(byte value) {
            if (Disk[DeviceSelect] == null) return;
            XNA.indicatorTimer_IDEr = 2;

            if (Funkce == 1 && Disk[DeviceSelect].DRQ_pos >= 0 && Disk[DeviceSelect].DRQ_pos < 512) {
                Disk[DeviceSelect].DRQbuff[Disk[DeviceSelect].DRQ_pos++] = value;
                if (Disk[DeviceSelect].DRQ_pos == 512) {
                    Int64 LBA = getLBA();
                    // getLBA returns a byte offset, so dividing it by 512 logs the sector index.
                    ZXspectrumForm.EmuDebugWriteLnOff((LBA / 512).ToString(),5);
                    Disk[DeviceSelect].HDF.Position = Disk[DeviceSelect].StartData + LBA;

                    // A write-protected image still takes the data and advances the registers, so
                    // the transfer completes as usual without storing anything.
                    if (Disk[DeviceSelect].WriteProtected == false) {
                        Disk[DeviceSelect].HDF.Write(Disk[DeviceSelect].DRQbuff, 0, 512);
                        XNA.indicatorTimer_IDEw = 2;
                    }
                    // Count starts at the sector-count register value (1 to 256), so the transfer
                    // ends when it reaches zero.
                    Disk[DeviceSelect].Count--;
                    if (Disk[DeviceSelect].Count <= 0) {
                        Disk[DeviceSelect].DRQ_pos = -1;
                        Funkce = 0;
                        Disk[DeviceSelect].Status = 0x40 | 0x08;
                        Disk[DeviceSelect].DRQbuff = new byte[0];
                    }
                    else {
                        Disk[DeviceSelect].DRQ_pos = 0;
                        Disk[DeviceSelect].Sector++;
                        // The carry into Cylinder happens only when Sector comes back to 0, and a
                        // Cylinder that reaches 65536 wraps to 0 and carries into Head.
                        if (Disk[DeviceSelect].Sector == 0) {
                            Disk[DeviceSelect].Cylinder++;
                            if (Disk[DeviceSelect].Cylinder == 65536) {
                                Disk[DeviceSelect].Cylinder = 0;
                                Disk[DeviceSelect].Head++;
                            }
                        }
                    }
                }
            }
        }

        public static void WriteFeature(byte value) {
            if (Disk[DeviceSelect] == null) return;
            lichyPristup = true;
        }

        public static void WriteSectorCount(byte value) {
            if (Disk[DeviceSelect] == null) return;
            lichyPristup = true;
            // A count of 0 stands for 256 sectors, as in ATA.
            if (value == 0) Disk[DeviceSelect].Count = 256;
            else Disk[DeviceSelect].Count = value;
        }

        public static void WriteSectorNumber(byte value) {
            if (Disk[DeviceSelect] == null) return;
            lichyPristup = true;
            Disk[DeviceSelect].Sector = value;
        }

        public static void WriteCylinderLow(byte value) {
            if (Disk[DeviceSelect] == null) return;
            lichyPristup = true;
            // Replaces only the low byte and keeps the high byte set by WriteCylinderHigh, so the
            // two writes may come in either order.
            Disk[DeviceSelect].Cylinder = value | (Disk[DeviceSelect].Cylinder & 0xff00);
        }

        public static void WriteCylinderHigh(byte value) {
            if (Disk[DeviceSelect] == null) return;
            lichyPristup = true;
            Disk[DeviceSelect].Cylinder = (value << 8) | (Disk[DeviceSelect].Cylinder & 0xff);
        }

        public static void WriteDriveHead(byte value) {
            // The drive is chosen before the null check, so selecting an absent drive mutes all
            // disk registers until a later write selects a present one. For example, 0xE0 selects
            // drive 0 in LBA mode with head 0, and 0xF3 selects drive 1 in LBA mode with head 3.
            DeviceSelect = ((value & DEV) != 0) ? 1 : 0;
            if (Disk[DeviceSelect] == null) return;
            Disk[DeviceSelect].LBA_enable = (value & 0x40) != 0;
            Disk[DeviceSelect].Head = value & 0x0f;
            // The raw byte is kept so that ReadDriveHead returns exactly what was written.
            Disk[DeviceSelect].PortDriveHeads = value;
            lichyPristup = true;
        }

        /// <summary>
        /// The offset is computed once, from the registers as they stand when the command arrives.
        /// Commands other than the cases below only clear Status.
        /// </summary>
        public static void WriteCommand(byte value) {
            if (Disk[DeviceSelect] == null) return;
            Disk[DeviceSelect].Status = 0;
            lichyPristup = true;
            Int64 LBA = getLBA();
            switch (value) {
                case 0x20:  // Read sector(s) with retry
                case 0x21:  // Read sector(s) WITHOUT retry				
                    // Only the first sector is loaded here; ReadData fetches each further sector
                    // once the buffer has been read out.
                    Disk[DeviceSelect].DRQ_pos = 0;
                    Disk[DeviceSelect].DRQbuff = new byte[0];
                    if (Disk[DeviceSelect] != null) {
                        Disk[DeviceSelect].DRQ_pos = 0;
                        Disk[DeviceSelect].DRQbuff = new byte[512];
                        Disk[DeviceSelect].HDF.Position = Disk[DeviceSelect].StartData + LBA;
                        Disk[DeviceSelect].HDF.Read(Disk[DeviceSelect].DRQbuff, 0, 512);
                    }
                    Disk[DeviceSelect].Status = 0x40 | 0x08;
                    break;
                case 0x30:  // Write sector(s) with retry
                case 0x31:  // Write sector(s) WITHOUT retry
                    // Setting Funkce to 1 routes incoming data bytes through WriteData, which sets
                    // the stream position again before it stores each sector.
                    Funkce = 1;
                    Disk[DeviceSelect].DRQ_pos = 0;
                    Disk[DeviceSelect].DRQbuff = new byte[0];
                    if (Disk[DeviceSelect] != null) {
                        Disk[DeviceSelect].DRQ_pos = 0;
                        Disk[DeviceSelect].DRQbuff = new byte[512];
                        Disk[DeviceSelect].HDF.Position = Disk[DeviceSelect].StartData + LBA;
                    }
                    Disk[DeviceSelect].Status = 0x40 | 0x08;
                    break;
                case 0xec:  // Identify device
                    Disk[DeviceSelect].DRQ_pos = 0;
                    Disk[DeviceSelect].DRQbuff = new byte[0];
                    if (Disk[DeviceSelect] != null) {
                        Disk[DeviceSelect].DRQbuff = new byte[512];
                        // The identify block is read from the absolute position DeviceIdent, not
                        // relative to StartData.
                        Disk[DeviceSelect].HDF.Position = (long)Disk[DeviceSelect].DeviceIdent;
                        Disk[DeviceSelect].HDF.Read(Disk[DeviceSelect].DRQbuff, 0, 512);
                    }
                    Disk[DeviceSelect].Status = 0x40 | 0x08;
                    break;
            }            
        }

        /// <summary>
        /// Returns the next buffered byte. When the buffer is used up, Count drops and either the
        /// transfer ends (DRQ_pos -1) or Sector advances and the next sector is read into the same
        /// buffer. A read with no data pending sets Status to 0x01 and returns 0.
        /// </summary>
        public static byte ReadData() {
            if (Disk[DeviceSelect] == null) {
                return 0x00;
            }
            XNA.indicatorTimer_IDEr = 2;
            if(Disk[DeviceSelect].DRQbuff.Length == 0) {
                Disk[DeviceSelect].DRQ_pos = -1;
            }
            if (Disk[DeviceSelect].DRQ_pos == -1) {
                Disk[DeviceSelect].Status = 0x01; // chyba
                return 0;
            }
            else {
                byte b = Disk[DeviceSelect].DRQbuff[Disk[DeviceSelect].DRQ_pos++];              
                if (Disk[DeviceSelect].DRQ_pos == Disk[DeviceSelect].DRQbuff.Length) {
                    Disk[DeviceSelect].Count--;
                    if (Disk[DeviceSelect].Count <= 0) {
                        Disk[DeviceSelect].DRQ_pos = -1;
                        Disk[DeviceSelect].Status = 0x40 | 0x08;
                    } else {
                        Disk[DeviceSelect].DRQ_pos = 0;
                        Disk[DeviceSelect].Sector++;
                        if (Disk[DeviceSelect].Sector == 0) {
                            Disk[DeviceSelect].Cylinder++;
                            if (Disk[DeviceSelect].Cylinder == 65536) {
                                Disk[DeviceSelect].Cylinder = 0;
                                Disk[DeviceSelect].Head++;
                            }
                        }
                        // The new offset comes from the registers just advanced, so with Sector 5
                        // and Count 2 this reads sector 6.
                        Int64 LBA = getLBA();
                        Disk[DeviceSelect].HDF.Position = Disk[DeviceSelect].StartData + LBA;
                        Disk[DeviceSelect].HDF.Read(Disk[DeviceSelect].DRQbuff, 0, 512);
                    }
                }
                return b;
            }
        }

        public static byte ReadError() {
            if (Disk[DeviceSelect] == null) return 0;
            lichyPristup = true;
            return 0;
        }

        /// <summary>
        /// Reports the low byte of MaxSectors, not the Count set by WriteSectorCount.
        /// </summary>
        public static byte ReadSectorCount() {
            if (Disk[DeviceSelect] == null) return 0;
            lichyPristup = true;
            return (byte)Disk[DeviceSelect].MaxSectors;
        }

        public static byte ReadSectorNumber() {
            if (Disk[DeviceSelect] == null) return 0;
            lichyPristup = true;
            return (byte)Disk[DeviceSelect].Sector;
        }

        public static byte ReadCylinderLow() {
            if (Disk[DeviceSelect] == null) return 0;
            lichyPristup = true;
            return (byte)(Disk[DeviceSelect].Cylinder & 0xff);
        }

        public static byte ReadCylinderHigh() {
            if (Disk[DeviceSelect] == null) return 0;
            lichyPristup = true;
            return (byte)((Disk[DeviceSelect].Cylinder >> 8) & 0xff);
        }

        public static byte ReadDriveHead() {
            if (Disk[DeviceSelect] == null) return 0;
            lichyPristup = true;
            return (byte)Disk[DeviceSelect].PortDriveHeads;
        }

        /// <summary>
        /// Status is rebuilt on every read: 0x50 while idle and 0x58 while DRQ_pos shows a transfer
        /// in progress, so any value stored by the other methods is replaced here.
        /// </summary>
        public static byte ReadStatus() {
            if (Disk[DeviceSelect] == null) return 0;
            lichyPristup = true;
            Disk[DeviceSelect].Status = 0x40 | 0x10; // ready
            if(Disk[DeviceSelect].DRQ_pos != -1) Disk[DeviceSelect].Status |= 0x08; // zadosti o data
            return Disk[DeviceSelect].Status;
        }

        /// <summary>
        /// Last value written to port 231; its low two bits gate card traffic on port 235.
        /// </summary>
        static byte MMC_Port_231 = 0;

        public static byte ReadMmcPort() {
            return MMC_Port_231;
        }

        /// <summary>
        /// A low-bit value of 1 selects card 1 and 2 selects card 0, and each restarts command
        /// framing. Values 0 and 3 keep the previous selection but make port 235 reads and writes
        /// return early.
        /// </summary>
        public static void RegW_231_MMC(byte Value) {
            MMC_Port_231 = Value;

            int Select = Value & 3;

            switch (Select) {
                case 1:
                    MMC_Pos = 0;
                    SD_DeviceSelect = 1;
                    break;
                case 2:
                    MMC_Pos = 0;
                    SD_DeviceSelect = 0;
                    break;
            }
        }

        /// <summary>
        /// MMC_Pos counts the command bytes received so far (0 to 5); SD_Command keeps the command
        /// byte and its four argument bytes.
        /// </summary>
        static int MMC_Pos = 0;
        static byte[] SD_Command = new byte[5];
        /// <summary>
        /// During a write-block command the incoming bytes feed the data buffer; otherwise they
        /// build a six-byte command frame. Writes are ignored when no card is present or when the
        /// port 231 bits are 0 or 3.
        /// </summary>
        public static void RegW_235_MMC(byte Value) {
            if (SD[SD_DeviceSelect] == null) return;
            if(((MMC_Port_231 & 3) == 3) || ((MMC_Port_231 & 3) == 0)) return;

            XNA.indicatorTimer_SDr = 2;

            // Data phase trace: the first byte (DRQ_pos 0) is skipped, the next 512 fill DRQbuff,
            // the byte at 513 is skipped, and the byte after that stores the sector at the
            // position command 24 set, so 515 bytes complete one write.
            if (SD[SD_DeviceSelect].Command == 24) {
                if(SD[SD_DeviceSelect].DRQ_pos < 513) {
                    if (SD[SD_DeviceSelect].DRQ_pos >= 1) SD[SD_DeviceSelect].DRQbuff[SD[SD_DeviceSelect].DRQ_pos - 1] = Value;
                    SD[SD_DeviceSelect].DRQ_pos++;
                    return;
                }
                if(SD[SD_DeviceSelect].DRQ_pos == 513) {
                    SD[SD_DeviceSelect].DRQ_pos++;
                    return;
                }
                SD[SD_DeviceSelect].DRQ_pos = -1;
                SD[SD_DeviceSelect].Command = -1;

                if (SD[SD_DeviceSelect].WriteProtected == false) {
                    SD[SD_DeviceSelect].HDF.Write(SD[SD_DeviceSelect].DRQbuff, 0, 512);
                    XNA.indicatorTimer_SDw = 2;

                    SD[SD_DeviceSelect].DRQ_pos = 0;
                    SD[SD_DeviceSelect].DRQbuff = new byte[2];
                    SD[SD_DeviceSelect].DRQbuff[0] = 5;
                    SD[SD_DeviceSelect].DRQbuff[1] = 254;
                } 

                return;
            }

            switch(MMC_Pos) {
                case 0:
                    // Filler bytes 0xFF are skipped only before the command byte; inside a frame
                    // they are stored.
                    if (Value == 255) return;
                    SD_Command[MMC_Pos] = Value;
                    MMC_Pos++;
                    break;
                case 1:
                case 2:
                case 3:
                case 4:
                    SD_Command[MMC_Pos] = Value;
                    MMC_Pos++;
                    break;
                // The sixth byte is not stored; its arrival dispatches the command. The index is
                // the low six bits of the first byte, so 0x51 gives 17.
                case 5:
                    MMC_Pos = 0;
                    int Command = (SD_Command[0] & 0x3f);
                    switch(Command) {
                        case 0:
                            // Each response is primed by resetting DRQ_pos to 0 and replacing
                            // DRQbuff, which RegR_235_MMC then reads out.
                            SD[SD_DeviceSelect].DRQ_pos = 0;
                            SD[SD_DeviceSelect].DRQbuff = new byte[1];
                            SD[SD_DeviceSelect].DRQbuff[0] = 1; // R1 response
                            SD[SD_DeviceSelect].Command = 0;
                            break;
                        case 8:
                            SD[SD_DeviceSelect].DRQ_pos = 0;
                            SD[SD_DeviceSelect].DRQbuff = new byte[5];
                            SD[SD_DeviceSelect].DRQbuff[0] = 1;
                            SD[SD_DeviceSelect].DRQbuff[1] = 0;
                            SD[SD_DeviceSelect].DRQbuff[2] = 0;
                            SD[SD_DeviceSelect].DRQbuff[3] = 1;
                SD[SD_DeviceSelect].DRQbuff[4] = 0xAA;
                            SD[SD_DeviceSelect].Command = 0;
                            break;
                        case 9:
                            SD[SD_DeviceSelect].DRQ_pos = 0;
                            SD[SD_DeviceSelect].DRQbuff = new byte[20];
                            SD[SD_DeviceSelect].DRQbuff[0] = 0;
                            SD[SD_DeviceSelect].DRQbuff[1] = 0xfe;
                            int h = 2;
                            foreach(byte b in CSD) SD[SD_DeviceSelect].DRQbuff[h++] = b;
                            SD[SD_DeviceSelect].Command = 9;
                            break;
                        case 12:
                            SD[SD_DeviceSelect].Command = -1;
                            SD[SD_DeviceSelect].DRQ_pos = 0;
                            SD[SD_DeviceSelect].DRQbuff = new byte[1];
                            SD[SD_DeviceSelect].DRQbuff[0] = 1;
                            // RegR_235_MMC records LastReadedBlockAdress before each follow-on
                            // block of a multi-block read, so stopping rewinds the stream to the
                            // start of the block being sent.
                            if (SD[SD_DeviceSelect].LastReadedBlockAdress >= 0)
                                SD[SD_DeviceSelect].HDF.Position = SD[SD_DeviceSelect].LastReadedBlockAdress;
                            break;
                        case 10:
                            SD[SD_DeviceSelect].DRQ_pos = 0;
                            SD[SD_DeviceSelect].DRQbuff = new byte[20];
                            SD[SD_DeviceSelect].DRQbuff[0] = 0;
                            SD[SD_DeviceSelect].DRQbuff[1] = 0xfe;
                            int l = 2;
                            foreach (byte b in CID) SD[SD_DeviceSelect].DRQbuff[l++] = b;
                            SD[SD_DeviceSelect].Command = 10;
                            break;
                        case 58:
                            SD[SD_DeviceSelect].DRQ_pos = 0;
                            SD[SD_DeviceSelect].DRQbuff = new byte[6];
                            SD[SD_DeviceSelect].DRQbuff[0] = 0;
                            SD[SD_DeviceSelect].DRQbuff[1] = 0xfe;
                            SD[SD_DeviceSelect].DRQbuff[2] = 0x00;
                            SD[SD_DeviceSelect].DRQbuff[3] = 0x80;
                            SD[SD_DeviceSelect].DRQbuff[4] = 0xff;
                            SD[SD_DeviceSelect].DRQbuff[5] = 0x00;
                            SD[SD_DeviceSelect].Command = 58;
                            break;
                        case 17:
                            // A negative StartData leaves the command unanswered, with the buffer
                            // and Command as they were.
                            if (SD[SD_DeviceSelect].StartData < 0) return;
                            SD[SD_DeviceSelect].DRQ_pos = 0;
                            SD[SD_DeviceSelect].DRQbuff = new byte[514];
                            // The four argument bytes form a big-endian block number; 00 00 01 00
                            // gives 256, i.e. byte StartData + 131072.
                            Int64 LBA = SD_Command[1];
                            LBA <<= 8; LBA |= SD_Command[2];
                            LBA <<= 8; LBA |= SD_Command[3];
                            LBA <<= 8; LBA |= SD_Command[4];

                            ZXspectrumForm.EmuDebugWriteLnOff(Z80.PC.ToString() + " MMC" + SD_DeviceSelect.ToString() + " " + (((MMC_Port_231 & 1) != 0) ? 1 : 0).ToString() + " Command 17 Read Single Block " + LBA.ToString(),0);

                            SD[SD_DeviceSelect].HDF.Position =
                                SD[SD_DeviceSelect].StartData + LBA * 512;

                            // The response is 0 and the token 0xFE followed by the 512 data bytes,
                            // 514 bytes in total.
                            SD[SD_DeviceSelect].DRQbuff[0] = 0;
                            SD[SD_DeviceSelect].DRQbuff[1] = 0xfe;
                            SD[SD_DeviceSelect].HDF.Read(SD[SD_DeviceSelect].DRQbuff, 2, 512);
                            SD[SD_DeviceSelect].Command = 17;
                            break;
                        case 18:
                            SD[SD_DeviceSelect].DRQ_pos = 0;
                            // Two bytes longer than the single-block response, so the first block
                            // ends with two zero bytes before RegR_235_MMC loads the next one.
                            SD[SD_DeviceSelect].DRQbuff = new byte[516];
                            LBA = SD_Command[1];
                            LBA <<= 8; LBA |= SD_Command[2];
                            LBA <<= 8; LBA |= SD_Command[3];
                            LBA <<= 8; LBA |= SD_Command[4];

                            ZXspectrumForm.EmuDebugWriteLnOff(Z80.PC.ToString() + " MMC " + (((MMC_Port_231 & 1) != 0) ? 1 : 0).ToString() + " Command 18 Read Multiple Block " + LBA.ToString(),0);

                            SD[SD_DeviceSelect].HDF.Position =
                                SD[SD_DeviceSelect].StartData + LBA * 512;

                            SD[SD_DeviceSelect].DRQbuff[0] = 0;
                            SD[SD_DeviceSelect].DRQbuff[1] = 0xfe;
                            SD[SD_DeviceSelect].HDF.Read(SD[SD_DeviceSelect].DRQbuff, 2, 512);
                            SD[SD_DeviceSelect].Command = 18;
                            break;
                        case 24:
                            SD[SD_DeviceSelect].DRQ_pos = 0;
                            // Only the position is set here; the data arrives later through the
                            // Command == 24 branch above.
                            SD[SD_DeviceSelect].DRQbuff = new byte[512];
                            LBA = SD_Command[1];
                            LBA <<= 8; LBA |= SD_Command[2];
                            LBA <<= 8; LBA |= SD_Command[3];
                            LBA <<= 8; LBA |= SD_Command[4];

                            ZXspectrumForm.EmuDebugWriteLnOff(Z80.PC.ToString() + " MMC " + (((MMC_Port_231 & 1) != 0) ? 1 : 0).ToString() + " Command 24 Write Single Block " + LBA.ToString(),0);

                            SD[SD_DeviceSelect].HDF.Position =
                                SD[SD_DeviceSelect].StartData + LBA * 512;

                            SD[SD_DeviceSelect].Command = 24;
                            break;
                        case 41:
                            // Commands 41 and 55 answer without changing Command.
                            SD[SD_DeviceSelect].DRQ_pos = 0;
                            SD[SD_DeviceSelect].DRQbuff = new byte[1];
                            SD[SD_DeviceSelect].DRQbuff[0] = 0; // R1 response
                            break;
                        case 55:
                            SD[SD_DeviceSelect].DRQ_pos = 0;
                            SD[SD_DeviceSelect].DRQbuff = new byte[1];
                            SD[SD_DeviceSelect].DRQbuff[0] = 1; // R1 response
                            break;
                        default:
                            ZXspectrumForm.EmuDebugWriteLnOff(Z80.PC.ToString() + " MMC unknown Command " + Command.ToString(),0);
                            break;
                    }
                    break;
            }
        }

        /// <summary>
        /// Returns 0 during a write-block data phase, 1 when nothing is queued, and otherwise the
        /// next byte of DRQbuff. At the end of a buffer, a multi-block read returns 0xFE and loads
        /// the next 512 bytes at index 0 of a new 514-byte buffer (the data, then two zeros). Any
        /// other command ends with 255 and goes idle.
        /// </summary>
        public static byte RegR_235_MMC() {
            if (SD[SD_DeviceSelect] == null) return 0;
            if (((MMC_Port_231 & 3) == 3) || ((MMC_Port_231 & 3) == 0)) return 0;
            XNA.indicatorTimer_SDr = 2;

            if(SD[SD_DeviceSelect].Command == 24) return 0;

            if (SD[SD_DeviceSelect].DRQ_pos != -1) {
                if (SD[SD_DeviceSelect].DRQ_pos >= SD[SD_DeviceSelect].DRQbuff.Length) {
                    if (SD[SD_DeviceSelect].Command == 18) {
                        
                        SD[SD_DeviceSelect].DRQbuff = new byte[514];
                        SD[SD_DeviceSelect].DRQ_pos = 0;
                        // Recording the block start lets command 12 rewind to it.
                        SD[SD_DeviceSelect].LastReadedBlockAdress = SD[SD_DeviceSelect].HDF.Position;
                        SD[SD_DeviceSelect].HDF.Read(SD[SD_DeviceSelect].DRQbuff, 0, 512);                        
                        return 0xfe;                        
                    } else {
                        SD[SD_DeviceSelect].DRQ_pos = -1;
                        SD[SD_DeviceSelect].Command = -1;
                        return 255;
                    }                    
                }
                byte ret = SD[SD_DeviceSelect].DRQbuff[SD[SD_DeviceSelect].DRQ_pos];
                SD[SD_DeviceSelect].DRQ_pos++;
                return ret;
            }
            SD[SD_DeviceSelect].Command = -1;
            return 1;       
        }

        /// <summary>
        /// Returns a byte offset from the start of the data area. In LBA mode Head sits above
        /// Cylinder, which sits above Sector; Head 0, Cylinder 1 and Sector 2 give sector 258, i.e.
        /// byte 132096.
        /// </summary>
        static Int64 getLBA() {            
            if (Disk[DeviceSelect].LBA_enable) {
                return (((Int64)Disk[DeviceSelect].Head << 16 | Disk[DeviceSelect].Cylinder) * 256 + Disk[DeviceSelect].Sector) * 512;
            }

            // In CHS mode the 1-based sector becomes 0-based and is clamped at 0. With SpT_Heads
            // 16 and MaxSectors 63, cylinder 0, head 1, sector 1 give sector 63, i.e. byte 32256.
            Int64 LBA = ((Disk[DeviceSelect].Cylinder * Disk[DeviceSelect].SpT_Heads + Disk[DeviceSelect].Head)
               * Disk[DeviceSelect].MaxSectors + Disk[DeviceSelect].Sector) - 1;
            if (LBA < 0) LBA = 0;
            return LBA * 512;
        }

    }

}
