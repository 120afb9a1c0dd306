/*
 * Builds the emulator window and ties it to the shared static machine state. OnLoad sets up ULA,
 * XNA and the Z80, starts a model and then launches the CPU on a background thread. From then on,
 * frames arrive through XNA.Present and are posted to the window thread. Key events keep a set of
 * held PC keys that is rebuilt into the eight ULA half-row bytes (and optionally PS/2 codes) on
 * every change, and mouse events feed the Kempston registers. Hardware changes run through
 * WithCpuPaused, which parks the CPU thread and raises a flag so the 40 ms UI timer later
 * refreshes check marks, LEDs, tape status and messages.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using LordeNo.Properties;

namespace LordeNo
{
    /// <summary>
    /// The emulator's main window: starts the machine, shows the frames XNA hands over, feeds the
    /// keyboard and mouse into ULA and holds the menu of models, boards, storage, tape and tools.
    /// </summary>
    public partial class ZXspectrumForm : Form
    {
        /// <summary>
        /// Always ends in exactly one backslash, whatever BaseDirectory ends in, so callers can
        /// append file names directly.
        /// </summary>
        public static string AppPath = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/') + "\\";
        public static string AppDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LordeNo") + "\\";
        /// <summary>
        /// Started when the class is first touched, so elapsed time counts from then.
        /// </summary>
        public static Stopwatch RealTimeTimer = Stopwatch.StartNew();
        public static bool ExtKeyUsed = false;
        public static bool PS2_Keyboard_Enable = false;
        public static bool Refreshni_ZaskrtnutiVsehoMoznyho = false;    // menu checks must be refreshed
        /// <summary>
        /// Read and cleared by the UI timer, which then drops its editor reference so the next
        /// Tools click creates a fresh editor.
        /// </summary>
        public static bool KillAssemblerEditor = false;
        /// <summary>
        /// The Tools menu reuses these single instances until they are disposed.
        /// </summary>
        public static AssemblerEditor AsmEditor_Window = null;
        public static DebugWindow Debug_Window = null;

        /// <summary>48K BASIC keywords in token order, the first one being token 165.</summary>
        public static string[] Basic48Code165 =
        {
            "RND", "INKEY$", "PI", "FN", "POINT", "SCREEN$", "ATTR", "AT", "TAB", "VAL$", "CODE", "VAL", "LEN",
            "SIN", "COS", "TAN", "ASN", "ACS", "ATN", "LN", "EXP", "INT", "SQR", "SGN", "ABS", "PEEK", "IN", "USR",
            "STR$", "CHR$", "NOT", "BIN", "OR", "AND", "<=", ">=", "<>", "LINE", "THEN", "TO", "STEP", "DEF FN",
            "CAT", "FORMAT", "MOVE", "ERASE", "OPEN #", "CLOSE #", "MERGE", "VERIFY", "BEEP", "CIRCLE", "INK",
            "PAPER", "FLASH", "BRIGHT", "INVERSE", "OVER", "OUT", "LPRINT", "LLIST", "STOP", "READ", "DATA",
            "RESTORE", "NEW", "BORDER", "CONTINUE", "DIM", "REM", "FOR", "GO TO", "GO SUB", "INPUT", "LOAD",
            "LIST", "LET", "PAUSE", "NEXT", "POKE", "PRINT", "PLOT", "RUN", "SAVE", "RANDOMIZE", "IF", "CLS",
            "DRAW", "CLEAR", "RETURN", "COPY"
        };

        // The emulator's debug log is switched off in this build; callers keep their calls.
        public static void EmuDebugClear() { }
        public static void EmuDebugWriteLnOff(string Text, int level = 0) { }

        /// <summary>
        /// Parallel arrays: index i in Models, ModelNames and ModelItems is the same machine, so a
        /// new model must be added at the same position in all of them.
        /// </summary>
        static readonly int[] Models = { ULA.ModelSpectrum48, ULA.ModelSpectrum128, ULA.ModelDidaktikGama, ULA.ModelDidaktikGama192,
            ULA.ModelSpectrumLamac528, ULA.ModelSpectrumTroller80, ULA.ModelSpectrumSparrow48, ULA.ModelElement };
        static readonly string[] ModelNames = { "ZX Spectrum 48K", "ZX Spectrum 128K", "Didaktik Gama", "Didaktik Gama 192",
            "Lamač 528", "Troller 80", "Sparrow 48", "Element" };

        // ZX keyboard half-rows FE, FD, FB, F7, EF, DF, BF, 7F from bit 0 up; \u0001 = CAPS SHIFT / SYMBOL SHIFT.
        const string PS2Letters = "\x1C\x32\x21\x23\x24\x2B\x34\x33\x43\x3B\x42\x4B\x3A\x31\x44\x4D\x15\x2D\x1B\x2C\x3C\x2A\x1D\x22\x35\x1A";
        /// <summary>
        /// Indexed by Key - Keys.D0, so entry 0 belongs to the 0 key; PS2Letters is indexed the
        /// same way from Keys.A.
        /// </summary>
        const string PS2Digits = "\x45\x16\x1E\x26\x25\x2E\x36\x3D\x3E\x46";

        /// <summary>
        /// A set, so auto-repeated KeyDown events do not count a key twice; ApplyKeys rebuilds the
        /// matrix from it on every change.
        /// </summary>
        readonly HashSet<Keys> HeldKeys = new HashSet<Keys>();
        readonly ScreenPanel ScreenView = new ScreenPanel();
        readonly MenuStrip TopMenu = new MenuStrip();
        readonly StatusStrip Status = new StatusStrip();
        readonly ToolStripStatusLabel lblMessage = new ToolStripStatusLabel { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
        readonly ToolStripStatusLabel lblTape = new ToolStripStatusLabel();
        readonly ToolStripStatusLabel ledCF = new ToolStripStatusLabel(" CF ");
        readonly ToolStripStatusLabel ledSD = new ToolStripStatusLabel(" SD ");
        readonly ToolStripStatusLabel ledFDMA = new ToolStripStatusLabel(" FDMA ");
        /// <summary>
        /// Eight dots at a 3-pixel pitch span 1 + 7 * 3 + 2 = 24 pixels, which fits the fixed width
        /// of 26.
        /// </summary>
        readonly ToolStripStatusLabel ledMatrix = new ToolStripStatusLabel { AutoSize = false, Width = 26, ToolTipText = "MB03 LED matrix" };
        /// <summary>
        /// 40 ms gives 25 ticks a second, and each activity LED timer counts down once per tick.
        /// </summary>
        readonly System.Windows.Forms.Timer UiTimer = new System.Windows.Forms.Timer { Interval = 40 };
        readonly ToolStripMenuItem[] ModelItems = new ToolStripMenuItem[Models.Length];
        ToolStripMenuItem miReset, miNoInterface, miDivIDE, miD80, miSAA, miDMA, miAutoRewind, miMB03, miPS2, miSerial, miEsp, miRecord, miCF, miSDMaster, miSDSlave;
        Bitmap Frame;
        int[] FramePixels;
        /// <summary>
        /// Set on the CPU thread and cleared on the window thread, so at most one frame is ever
        /// queued; frames arriving in between are dropped.
        /// </summary>
        volatile bool FramePending = false;

        public ZXspectrumForm()
        {
            Text = "LordeNo";
            KeyPreview = true;
            // The extra 48 pixels leave room for the menu and status strips around a 640x480
            // screen.
            ClientSize = new Size(640, 480 + 48);
            ScreenView.Dock = DockStyle.Fill;
            ScreenView.MouseMove += Screen_Mouse;
            ScreenView.MouseDown += Screen_Mouse;
            ScreenView.MouseUp += Screen_Mouse;
            Status.Items.AddRange(new ToolStripItem[] { lblMessage, lblTape, ledCF, ledSD, ledFDMA, ledMatrix });
            ledMatrix.Paint += LedMatrix_Paint;
            BuildMenu();
            // The Fill panel is added before the strips so WinForms docks the strips first and the
            // panel gets only the space left between them.
            Controls.Add(ScreenView);
            Controls.Add(Status);
            Controls.Add(TopMenu);
            MainMenuStrip = TopMenu;
            KeyDown += ZXspectrumForm_KeyDown;
            KeyUp += ZXspectrumForm_KeyUp;
            // Keys released while another window has focus never raise KeyUp here, so everything
            // is released on deactivation.
            Deactivate += (s, e) => { HeldKeys.Clear(); ApplyKeys(); };
            UiTimer.Tick += UiTimer_Tick;
        }

        void BuildMenu()
        {
            var model = new ToolStripMenuItem("&Model");
            for (int i = 0; i < Models.Length; i++)
            {
                // A copy made per iteration, so each lambda captures its own model rather than the
                // loop index.
                int m = Models[i];
                ModelItems[i] = new ToolStripMenuItem(ModelNames[i], null, (s, e) => StartMachine(m));
                model.DropDownItems.Add(ModelItems[i]);
            }
            model.DropDownItems.Add(new ToolStripSeparator());
            miReset = new ToolStripMenuItem("&Reset", null, (s, e) => ResetMachine()) { ShortcutKeys = Keys.F5 };
            model.DropDownItems.Add(miReset);
            model.DropDownItems.Add(new ToolStripSeparator());
            // "No interface" is selecting HW_ExtSRAM through the same path as the real interfaces.
            miNoInterface = Interface("No interface", ULA.HW_ExtSRAM);
            miDivIDE = Interface("&DivIDE interface", ULA.HW_Divide);
            miD80 = Interface("D80 floppy interface", ULA.HW_D80);
            // The SAA goes with the interfaces above (under MB03 behind its port 1 bit 2); HW_Enable refuses it where its ports collide.
            miSAA = new ToolStripMenuItem("SAA sound", null, (s, e) =>
            {
                // Switching off only clears the flag; switching on may be refused, and the check
                // mark then shows the real outcome because UpdateChecks reads Audio.SAA_Enable.
                if (Audio.SAA_Enable) Audio.SAA_Enable = false;
                else ULA.HW_Enable(ULA.HW_SAA);
                UpdateChecks();
            });
            miDMA = new ToolStripMenuItem("Z80-DMA (port 0x0B)", null, (s, e) =>
            {
                Settings.Default.DMA = !Settings.Default.DMA;
                // Restarting the current model applies the setting, which also resets the machine.
                StartMachine(ULA.SelectedModel);      // ChangeHW takes the setting
            });
            model.DropDownItems.AddRange(new ToolStripItem[] { miNoInterface, miDivIDE, miD80, miSAA, miDMA });

            var mb03 = new ToolStripMenuItem("MB0&3");
            miMB03 = new ToolStripMenuItem("MB03 board", null, (s, e) =>
            {
                Settings.Default.MB03 = !Settings.Default.MB03;
                // The board is loaded and the machine reset while the CPU thread is held.
                WithCpuPaused(() => { MB03.LoadSettings(); ULA.Reset(); });
            });
            var extra = new ToolStripMenuItem("Extra button", null, (s, e) => MB03.ButtonExtra());
            miPS2 = new ToolStripMenuItem("PS/2 keyboard", null, (s, e) => { PS2_Keyboard_Enable = !PS2_Keyboard_Enable; UpdateChecks(); });
            // UART_mode 1 is the serial port and 2 the ESP8266; UpdateChecks marks whichever value
            // is set.
            miSerial = new ToolStripMenuItem("Serial port", null, (s, e) => { MB03.UART_mode = 1; UpdateChecks(); });
            miEsp = new ToolStripMenuItem("ESP8266 WiFi", null, (s, e) => { MB03.UART_mode = 2; UpdateChecks(); });
            miCF = new ToolStripMenuItem("CF card");
            miCF.DropDownItems.Add("Insert image...", null, (s, e) =>
            {
                string f = PickFile("HDF disk images (*.hdf)|*.hdf|All files (*.*)|*.*");
                if (f == null) return;
                // Stored only when the image went in: a rejected one is not retried at every start and reset.
                Settings.Default.MB03_CF = IDE.InsertHDD(f, true) ? f : "";
                UpdateChecks();
            });
            miCF.DropDownItems.Add("Remove", null, (s, e) => { IDE.Remove_HDD(true); Settings.Default.MB03_CF = ""; UpdateChecks(); });
            miSDMaster = SDMenu("SD card master", true);
            miSDSlave = SDMenu("SD card slave", false);
            mb03.DropDownItems.AddRange(new ToolStripItem[] { miMB03, miPS2, new ToolStripMenuItem("UART device", null, miSerial, miEsp),
                extra, new ToolStripSeparator(), miCF, miSDMaster, miSDSlave });

            var tape = new ToolStripMenuItem("&Tape");
            tape.DropDownItems.Add("Open .tap/.tzx...", null, (s, e) =>
            {
                string f = PickFile("Tape files (*.tap;*.tzx)|*.tap;*.tzx|All files (*.*)|*.*");
                if (f == null) return;
                try
                {
                    // The file is parsed before the current tape is stopped, so a read that throws
                    // leaves the loaded tape untouched and only shows the message.
                    TzxDef[] blocks = TapeFile.Read(f);
                    ULA.TapeControl_Stop();
                    ULA.TapeBlockNo = 0;
                    // A file with no blocks leaves no tape loaded, and the status label then stays
                    // empty.
                    ULA.TapeBlocks = blocks.Length > 0 ? blocks : null;
                    lblMessage.Text = Path.GetFileName(f) + ": " + blocks.Length + " blocks";
                }
                catch (Exception ex) { MessageBox.Show(this, ex.Message, "Tape"); }
            });
            tape.DropDownItems.Add("Play", null, (s, e) => ULA.TapeControl_Play());
            tape.DropDownItems.Add("Stop", null, (s, e) => ULA.TapeControl_Stop());
            miRecord = new ToolStripMenuItem("Record SAVE to .tzx", null, Record_Click);
            tape.DropDownItems.Add(miRecord);
            miAutoRewind = new ToolStripMenuItem("Auto rewind", null, (s, e) =>
            {
                // Flips the live flag and the saved setting together.
                Settings.Default.TapeAutoRewind = ULA.TapeAutoRewind = !ULA.TapeAutoRewind;
                UpdateChecks();
            });
            tape.DropDownItems.Add(miAutoRewind);

            var tools = new ToolStripMenuItem("T&ools");
            tools.DropDownItems.Add("Assembler editor", null, (s, e) =>
            {
                if (AsmEditor_Window == null || AsmEditor_Window.IsDisposed) AsmEditor_Window = new AssemblerEditor();
                AsmEditor_Window.Show();
                AsmEditor_Window.Activate();
            });
            tools.DropDownItems.Add("Debug window", null, (s, e) =>
            {
                if (Debug_Window == null || Debug_Window.IsDisposed) Debug_Window = new DebugWindow();
                Debug_Window.Show();
                Debug_Window.Activate();
            });
            TopMenu.Items.AddRange(new ToolStripItem[] { model, mb03, tape, tools });
        }

        /// <summary>An interface choice: HW_Enable switches the others off; the MB03 setting goes off too, or the next model change would bring the board back.</summary>
        ToolStripMenuItem Interface(string Name, int HW_ID)
        {
            return new ToolStripMenuItem(Name, null, (s, e) =>
            {
                Settings.Default.MB03 = false;
                WithCpuPaused(() => { ULA.HW_Enable(HW_ID); ULA.Reset(); });
            });
        }

        ToolStripMenuItem SDMenu(string Name, bool Master)
        {
            var mi = new ToolStripMenuItem(Name);
            mi.DropDownItems.Add("Insert image...", null, (s, e) =>
            {
                string f = PickFile("SD images (*.img;*.mmc;*.hdf)|*.img;*.mmc;*.hdf|All files (*.*)|*.*");
                // A cancelled dialog gives null and nothing changes.
                if (f != null) InsertSD(f, Master);
            });
            mi.DropDownItems.Add("Insert folder...", null, (s, e) =>
            {
                using (var d = new FolderBrowserDialog())
                    if (d.ShowDialog(this) == DialogResult.OK) InsertSD(IDE.SD_FolderPrefix + d.SelectedPath, Master);
            });
            mi.DropDownItems.Add("Remove", null, (s, e) =>
            {
                IDE.Remove_SD(Master);
                if (Master) Settings.Default.MB03_SD_Master = ""; else Settings.Default.MB03_SD_Slave = "";
                UpdateChecks();
            });
            return mi;
        }

        void InsertSD(string Setting, bool Master)
        {
            // As the CF card: stored only when the card went in (a folder card once its build has started).
            if (!IDE.InsertSDFromSetting(Setting, Master)) Setting = "";
            if (Master) Settings.Default.MB03_SD_Master = Setting; else Settings.Default.MB03_SD_Slave = Setting;
            // Shows any error or information the insert left in IDE.
            ShowIdeMessages();
            UpdateChecks();
        }

        string PickFile(string Filter)
        {
            using (var d = new OpenFileDialog { Filter = Filter })
            {
                bool ok = d.ShowDialog(this) == DialogResult.OK;
                // Focus goes back to the screen panel whether or not a file was chosen.
                ScreenView.Focus();
                return ok ? d.FileName : null;
            }
        }

        void Record_Click(object sender, EventArgs e)
        {
            // Starting clears the previous recording, so a null SaveRecord after stopping means
            // this session saved nothing and no file dialog is offered.
            if (!ULA.AudioRecord)
            {
                ULA.SaveRecord = null;
                ULA.RecordSave_Start();
            }
            else
            {
                ULA.RecordSave_Stop();
                if (ULA.SaveRecord == null)
                    lblMessage.Text = "Nothing was recorded";
                else
                    using (var d = new SaveFileDialog { Filter = "TZX tape (*.tzx)|*.tzx", DefaultExt = "tzx" })
                        if (d.ShowDialog(this) == DialogResult.OK) TapeFile.WriteTzx(d.FileName, ULA.SaveRecord);
            }
            UpdateChecks();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // The editor reopens the project last created or opened.
            if (Directory.Exists(Settings.Default.AsmProjectPath)) LnxCompiler.ProjectPath = Settings.Default.AsmProjectPath;
            // The tables and ULA must be ready before StartMachine, and Present is hooked before
            // the CPU thread exists so its first frames reach the window.
            InstructionTable.LoadInstruction();
            ULA.Init();
            XNA.InitTables();
            XNA.Present = PresentFrame;
            Z80.CPU_is_paused = true;      // no CPU thread yet, so ChangeHW need not wait for one
            StartMachine(ULA.ModelSpectrum48);
            // A background thread, so it does not keep the process alive once the window is gone.
            ULA.CPUrun = new Thread(Z80.Run) { IsBackground = true, Name = "Z80" };
            ULA.CPUrun.Start();
            UiTimer.Start();
        }

        /// <summary>Switches to a model: ChangeHW, Reset, then the MB03 board from the settings (not on the Element, which drops the board).</summary>
        void StartMachine(int Model)
        {
            Cursor = Cursors.WaitCursor;
            // Runs on the window thread; the wait cursor covers the hardware switch and reset.
            ULA.ChangeHW(Model, false);
            ULA.VideoRefresh();            // the new model's RAM into the screen copies
            ULA.Reset();
            if (ULA.SelectedModel != ULA.ModelElement)
                WithCpuPaused(MB03.LoadSettings);
            Cursor = Cursors.Default;
            UpdateChecks();
        }

        /// <summary>
        /// Reset runs with the CPU thread held.
        /// </summary>
        static void ResetMachine() => WithCpuPaused(ULA.Reset);

        /// <summary>Runs a change of machine state with the CPU thread held at its pause point, then restores the pause state.</summary>
        static void WithCpuPaused(Action Work)
        {
            // The earlier pause state is restored afterwards, so a machine the user paused stays
            // paused and a running one resumes.
            bool Was = Z80.CPU_pause;
            HoldCpu();
            Work();
            Z80.CPU_pause = Was;
            // A flag rather than a direct UpdateChecks call, because this method is static; the UI
            // timer refreshes the menu on its next tick.
            Refreshni_ZaskrtnutiVsehoMoznyho = true;
        }

        /// <summary>Asks the CPU thread to pause and waits (up to a second) until it has.</summary>
        static void HoldCpu()
        {
            Z80.CPU_pause = true;
            // At most 50 × 20 ms = 1 s; when no CPU thread exists or it does not reach its pause
            // point in time, the caller proceeds anyway.
            for (int t = 0; t < 50 && !Z80.CPU_is_paused && ULA.CPUrun != null; t++)
                Thread.Sleep(20);
        }

        void UpdateChecks()
        {
            for (int i = 0; i < Models.Length; i++)
                ModelItems[i].Checked = ULA.SelectedModel == Models[i];
            miMB03.Checked = MB03.Enable;
            miDivIDE.Checked = DivIDE.Enable;
            miD80.Checked = D80.Enable;
            // Checked only when none of the three interfaces is on.
            miNoInterface.Checked = !MB03.Enable && !DivIDE.Enable && !D80.Enable;
            miSAA.Checked = Audio.SAA_Enable;
            miDMA.Checked = Settings.Default.DMA;
            miAutoRewind.Checked = ULA.TapeAutoRewind;
            ledMatrix.Visible = MB03.Enable;
            miPS2.Checked = PS2_Keyboard_Enable;
            miSerial.Checked = MB03.UART_mode == 1;
            miEsp.Checked = MB03.UART_mode == 2;
            miRecord.Checked = ULA.AudioRecord;
            // An empty setting means no card: no tooltip and no check mark.
            miCF.ToolTipText = Settings.Default.MB03_CF;
            miSDMaster.ToolTipText = Settings.Default.MB03_SD_Master;
            miSDSlave.ToolTipText = Settings.Default.MB03_SD_Slave;
            miCF.Checked = Settings.Default.MB03_CF != "";
            miSDMaster.Checked = Settings.Default.MB03_SD_Master != "";
            miSDSlave.Checked = Settings.Default.MB03_SD_Slave != "";
        }

        void ShowIdeMessages()
        {
            // An error wins over information and only one message is shown per call; information
            // left unshown waits for a later call.
            if (IDE.ErrorMessage != "") { lblMessage.Text = "Storage: " + IDE.ErrorMessage; IDE.ErrorMessage = ""; }
            else if (IDE.InfoMessage != "") { lblMessage.Text = "Storage: " + IDE.InfoMessage; IDE.InfoMessage = ""; }
        }

        void UiTimer_Tick(object sender, EventArgs e)
        {
            if (Refreshni_ZaskrtnutiVsehoMoznyho)
            {
                Refreshni_ZaskrtnutiVsehoMoznyho = false;
                UpdateChecks();
            }
            if (KillAssemblerEditor)
            {
                KillAssemblerEditor = false;
                AsmEditor_Window = null;
            }
            string m = XNA.Message;
            // Each XNA message is shown once and then cleared.
            if (!string.IsNullOrEmpty(m)) { lblMessage.Text = m; XNA.Message = ""; }
            ShowIdeMessages();
            ledCF.BackColor = Led(ref XNA.indicatorTimer_IDEr, ref XNA.indicatorTimer_IDEw);
            ledSD.BackColor = Led(ref XNA.indicatorTimer_SDr, ref XNA.indicatorTimer_SDw);
            int none = 0;
            // The FDMA LED has only one timer, so a local zero stands in for the write timer and
            // the LED can only show green.
            ledFDMA.BackColor = Led(ref XNA.FDMA_indicatorTimer, ref none);
            if (MB03.Enable) ledMatrix.Invalidate();
            // The shown block number is clamped to the count: with 10 blocks and TapeBlockNo at 10
            // past the end, Math.Min(11, 10) shows 10/10.
            lblTape.Text = ULA.TapeBlocks == null ? "" : "Tape " + (ULA.TapeState == ULA.TapePlay ? "▶ " : "■ ")
                + Math.Min(ULA.TapeBlockNo + 1, ULA.TapeBlocks.Length) + "/" + ULA.TapeBlocks.Length + " " + (int)ULA.TapeBlockProcent + "%";
        }

        /// <summary>The MB03 board's 8x8 LED matrix: row 0 at the top, bit 7 at the left.</summary>
        void LedMatrix_Paint(object sender, PaintEventArgs e)
        {
            // Eight rows at a 3-pixel pitch take 24 pixels, centred vertically in the label.
            int top = (ledMatrix.Height - 24) / 2;
            for (int row = 0; row < 8; row++)
            {
                byte dots = MB03.LCU_XNA_Read(row);
                for (int bit = 0; bit < 8; bit++)
                    e.Graphics.FillRectangle((dots & (0x80 >> bit)) != 0 ? Brushes.Red : Brushes.DimGray, 1 + bit * 3, top + row * 3, 2, 2);
            }
        }

        /// <summary>An activity LED: red while a write timer runs, green for a read, each timer counting down per tick.</summary>
        static Color Led(ref int Read, ref int Write)
        {
            // A write wins when both timers run; for example Read = 3, Write = 0 gives green for
            // three ticks (120 ms) and then the normal control colour.
            Color c = Write > 0 ? Color.Red : Read > 0 ? Color.LimeGreen : SystemColors.Control;
            if (Read > 0) Read--;
            if (Write > 0) Write--;
            return c;
        }

        /// <summary>Called by XNA.VideoSync on the CPU thread with a copy of the frame; drawn later on the window thread.</summary>
        void PresentFrame(uint[] Pixels, int Width, int Height)
        {
            // BeginInvoke needs a window handle; until one exists, and while a frame is still
            // waiting to be drawn, new frames are skipped.
            if (FramePending || !IsHandleCreated) return;
            FramePending = true;
            BeginInvoke((Action)(() => { ShowFrame(Pixels, Width, Height); FramePending = false; }));
        }

        void ShowFrame(uint[] Pixels, int Width, int Height)
        {
            if (Frame == null || Frame.Width != Width || Frame.Height != Height)
            {
                Frame?.Dispose();
                // The bitmap and conversion buffer are reallocated only when the frame size
                // changes.
                Frame = new Bitmap(Width, Height, PixelFormat.Format32bppRgb);
                FramePixels = new int[Width * Height];
            }
            // Frame pixels are 0xAABBGGRR; the bitmap wants 0x..RRGGBB, alpha ignored.
            for (int i = 0; i < FramePixels.Length; i++)
            {
                uint v = Pixels[i];
                // Example: 0xFF112233 (R 0x33, G 0x22, B 0x11) becomes 0x00332211.
                FramePixels[i] = (int)(((v & 0xFF) << 16) | (v & 0xFF00) | ((v >> 16) & 0xFF));
            }
            BitmapData bd = Frame.LockBits(new Rectangle(0, 0, Width, Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb);
            for (int y = 0; y < Height; y++)
                Marshal.Copy(FramePixels, y * Width, bd.Scan0 + y * bd.Stride, Width);
            Frame.UnlockBits(bd);
            ScreenView.Image = Frame;
            // The same Bitmap object is reused, so the panel is invalidated to draw the new
            // contents.
            ScreenView.Invalidate();
        }

        void Screen_Mouse(object sender, MouseEventArgs e)
        {
            // Window coordinates become frame pixels, clamped to the frame's edges.
            Point p = ScreenView.ToFrame(e.Location);
            ULA.KempstonMouseX = p.X;
            ULA.KempstonMouseY = p.Y;
            // The live button state is read instead of e.Button, so a move event still reports
            // every held button; left alone gives ~2 & 0xFF = 0xFD.
            MouseButtons b = Control.MouseButtons;
            // Kempston buttons are active low: bit 0 right, bit 1 left, bit 2 middle.
            ULA.KempstonMouseButtons = (byte)(0xFF & ~(((b & MouseButtons.Right) != 0 ? 1 : 0)
                | ((b & MouseButtons.Left) != 0 ? 2 : 0) | ((b & MouseButtons.Middle) != 0 ? 4 : 0)));
        }

        internal void ZXspectrumForm_KeyDown(object sender, KeyEventArgs e)
        {
            HeldKeys.Add(e.KeyCode);
            ApplyKeys();
            PS2Key(e.KeyCode, true);
            // Only keys that map onto the ZX matrix are swallowed; others keep normal WinForms
            // processing.
            e.Handled = e.SuppressKeyPress = ZxKeyBits(e.KeyCode) != null;
        }

        internal void ZXspectrumForm_KeyUp(object sender, KeyEventArgs e)
        {
            HeldKeys.Remove(e.KeyCode);
            ApplyKeys();
            PS2Key(e.KeyCode, false);
        }

        /// <summary>Under Mono a drop-down item's shortcut works only once its menu has been opened: Reset's F5 is taken here.</summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Matched by key value, so F5 resets whether or not the Model menu has ever been
            // opened.
            if (keyData == miReset.ShortcutKeys) { ResetMachine(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>Menu mnemonics only with Alt: plain letters are the emulated keyboard's.</summary>
        protected override bool ProcessMnemonic(char charCode)
        {
            // Without Alt the mnemonic is declined, so typing a letter never opens a menu.
            return (ModifierKeys & Keys.Alt) != 0 && base.ProcessMnemonic(charCode);
        }

        /// <summary>Matrix bits of a PC key (row * 8 + bit); Backspace is CAPS SHIFT + 0.</summary>
        static int[] ZxKeyBits(Keys Key)
        {
            switch (Key)
            {
                // Shift is bit 0 (half-row FE, bit 0); Control is 7 * 8 + 1 = 57 (half-row 7F, bit
                // 1); Backspace sets bits 0 and 32 (FE bit 0 and EF bit 0).
                case Keys.ShiftKey: case Keys.LShiftKey: case Keys.RShiftKey: return new[] { 0 };
                case Keys.ControlKey: case Keys.LControlKey: case Keys.RControlKey: return new[] { 7 * 8 + 1 };
                case Keys.Back: return new[] { 0, 4 * 8 };
            }
            // Numpad digits become '0'..'9'; other keys are cast straight to char, which matches
            // the uppercase letter and digit codes, and Enter survives as '\r' while other control
            // codes are rejected.
            char c = Key >= Keys.NumPad0 && Key <= Keys.NumPad9 ? (char)('0' + (Key - Keys.NumPad0)) : (char)Key;
            if (c < ' ' && c != '\r') return null;
            int bit = XNA.KeyOf(c);
            // XNA.KeyOf gives a matrix bit index, negative when the character has no ZX key.
            return bit >= 0 ? new[] { bit } : null;
        }

        /// <summary>Rebuilds the eight half-row bytes from the keys now held (a pressed key clears its bit).</summary>
        void ApplyKeys()
        {
            // All bits set means no key down; a pressed key clears its bit with AND, so two keys
            // sharing a bit (Shift and Backspace both use bit 0) do no harm.
            byte[] r = { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };
            foreach (Keys k in HeldKeys)
            {
                int[] bits = ZxKeyBits(k);
                if (bits != null)
                    foreach (int b in bits) r[b >> 3] &= (byte)~(1 << (b & 7));
            }
            // All eight half-rows are written on every call, so a released key clears itself.
            ULA.Keyb_FE = r[0]; ULA.Keyb_FD = r[1]; ULA.Keyb_FB = r[2]; ULA.Keyb_F7 = r[3];
            ULA.Keyb_EF = r[4]; ULA.Keyb_DF = r[5]; ULA.Keyb_BF = r[6]; ULA.Keyb_7F = r[7];
        }

        /// <summary>PS/2 set-2 scan code of a PC key, 0 when it has none here.</summary>
        static byte PS2Code(Keys Key)
        {
            if (Key >= Keys.A && Key <= Keys.Z) return (byte)PS2Letters[Key - Keys.A];
            if (Key >= Keys.D0 && Key <= Keys.D9) return (byte)PS2Digits[Key - Keys.D0];
            switch (Key)
            {
                case Keys.Enter: return 0x5A;
                case Keys.Space: return 0x29;
                case Keys.ShiftKey: case Keys.LShiftKey: return 0x12;
                case Keys.RShiftKey: return 0x59;
                case Keys.ControlKey: case Keys.LControlKey: case Keys.RControlKey: return 0x14;
                case Keys.Back: return 0x66;
                case Keys.Escape: return 0x76;
            }
            // Zero means no code here, and PS2Key ignores it.
            return 0;
        }

        /// <summary>MB03 reads the last code from uScanCode, uKeyStat 1 = pressed, 2 = released; the Element gets the set-2 bytes in PS2Fifo.</summary>
        static void PS2Key(Keys Key, bool Down)
        {
            byte code = PS2Code(Key);
            if (!PS2_Keyboard_Enable || code == 0) return;
            ULA.uScanCode = code;
            ULA.uKeyStat = (byte)(Down ? 1 : 2);
            // A release sends the set-2 break prefix 0xF0 before the code; a press sends the code
            // alone.
            if (!Down) PS2Fifo.Push(0xF0);
            PS2Fifo.Push(code);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // The editor closes first: its source preview thread keeps the process alive while it is open.
            if (AsmEditor_Window != null && !AsmEditor_Window.IsDisposed)
            {
                // If the editor refuses to close and is still not disposed, closing the main
                // window is cancelled.
                AsmEditor_Window.Close();
                if (!AsmEditor_Window.IsDisposed) e.Cancel = true;
            }
            base.OnFormClosing(e);
            if (e.Cancel) return;
            UiTimer.Stop();
            // The frame hook is dropped first so the CPU thread stops posting to a closing window,
            // and the CPU is held before folder cards are synced and memory is released.
            XNA.Present = null;
            HoldCpu();
            IDE.SyncAllFolderCards();
            MB03.Memory_dispose();
            Element.Memory_dispose();
            DivIDE.Memory_dispose();
            D80.Memory_dispose();
            // Settings are saved last, after every change made during shutdown.
            Settings.Default.Save();
        }

        /// <summary>Draws the last frame scaled to the panel, keeping its shape (frames under 300 lines are shown doubled in height).</summary>
        class ScreenPanel : Panel
        {
            public Bitmap Image;

            public ScreenPanel()
            {
                // Double buffering keeps frame redraws from flickering.
                DoubleBuffered = true;
                BackColor = Color.Black;
            }

            Rectangle Shown()
            {
                if (Image == null) return ClientRectangle;
                // Example: a 320×256 frame in a 640×480 panel is treated as 320×512; s = min(2,
                // 0.9375) gives 300×480 at x = 170, y = 0.
                float w = Image.Width, h = Image.Height < 300 ? Image.Height * 2 : Image.Height;
                float s = Math.Min(ClientSize.Width / w, ClientSize.Height / h);
                int sw = (int)(w * s), sh = (int)(h * s);
                return new Rectangle((ClientSize.Width - sw) / 2, (ClientSize.Height - sh) / 2, sw, sh);
            }

            public Point ToFrame(Point p)
            {
                Rectangle r = Shown();
                // Returns the point unchanged when there is no image or the area has zero size,
                // which also avoids dividing by zero.
                if (Image == null || r.Width == 0 || r.Height == 0) return p;
                // Continuing the example, p.X = 470 gives (470 - 170) * 320 / 300 = 320, which is
                // clamped to 319.
                return new Point(Math.Max(0, Math.Min(Image.Width - 1, (p.X - r.X) * Image.Width / r.Width)),
                                 Math.Max(0, Math.Min(Image.Height - 1, (p.Y - r.Y) * Image.Height / r.Height)));
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                if (Image == null) return;
                // Nearest-neighbour scaling keeps the pixels square, and the half-pixel offset
                // stops the edge rows and columns from being cut by half a pixel.
                e.Graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
                e.Graphics.PixelOffsetMode = PixelOffsetMode.Half;
                e.Graphics.DrawImage(Image, Shown());
            }

            protected override void OnResize(EventArgs e)
            {
                base.OnResize(e);
                // The centred image moves with the panel size, so the whole panel is redrawn.
                Invalidate();
            }
        }
    }
}
