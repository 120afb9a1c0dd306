using System;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace LordeNo
{
    /// <summary>
    /// Shows the Z80 registers and the disassembly around PC (EmuLib.Decode), with the PC breakpoints marked.
    /// It redraws while the CPU runs, once more when it stops, after a step (PC or the T count moved), and when AllRefresh or RefreshSCR asks (both may come from other threads).
    /// </summary>
    public class DebugWindow : Form
    {
        public bool AllRefresh = true;
        readonly TextBox Regs = new TextBox();
        readonly TextBox Code = new TextBox();
        readonly Timer RefreshTimer = new Timer { Interval = 200 };
        int LastPC = -1;
        long LastT = -1;
        bool ShownRunning = false;

        public DebugWindow()
        {
            Text = "Debug";
            ClientSize = new Size(560, 420);
            foreach (TextBox t in new[] { Regs, Code })
            {
                t.Multiline = true;
                t.ReadOnly = true;
                t.WordWrap = false;
                t.Font = new Font(FontFamily.GenericMonospace, 9f);
            }
            Regs.Dock = DockStyle.Left;
            Regs.Width = 200;
            Code.Dock = DockStyle.Fill;
            Code.ScrollBars = ScrollBars.Vertical;
            Controls.Add(Code);
            Controls.Add(Regs);
            RefreshTimer.Tick += (s, e) =>
            {
                if (AllRefresh || !Z80.CPU_is_paused || Z80.PC != LastPC || Z80.CycleAll != LastT || ShownRunning) ShowState();
            };
            RefreshTimer.Start();
            FormClosed += (s, e) =>
            {
                RefreshTimer.Stop();
                if (ZXspectrumForm.Debug_Window == this) ZXspectrumForm.Debug_Window = null;
            };
        }

        /// <summary>Asks for a redraw (the compiler calls it after a build changed the code).</summary>
        public void RefreshSCR()
        {
            AllRefresh = true;
        }

        void ShowState()
        {
            AllRefresh = false;
            int pc = Z80.PC;
            LastPC = pc;
            LastT = Z80.CycleAll;
            ShownRunning = !Z80.CPU_is_paused;
            string F = Flags(Z80.ReadF());
            Regs.Text = string.Join(Environment.NewLine, new[]
            {
                $"PC  {pc:X4}     SP  {Z80.SP:X4}",
                $"AF  {Z80.AF():X4}     AF' {Z80.A1:X2}{Z80.F1:X2}",
                $"BC  {Z80.BC():X4}     BC' {Z80.B1:X2}{Z80.C1:X2}",
                $"DE  {Z80.DE():X4}     DE' {Z80.D1:X2}{Z80.E1:X2}",
                $"HL  {Z80.HL():X4}     HL' {Z80.H1:X2}{Z80.L1:X2}",
                $"IX  {Z80._IX:X4}     IY  {Z80._IY:X4}",
                $"I   {Z80.I:X2}       R   {Z80._R:X2}",
                $"IM  {Z80.IM}        IFF {(Z80.IFF1_ei ? 1 : 0)}",
                $"F   {F}",
                "",
                Z80.CPU_is_paused ? "CPU paused" : "CPU running",
                $"T   {Z80.CycleAll}"
            });

            int[] bp;
            lock (Z80.BreakPoints)
                bp = Array.ConvertAll(Z80.BreakPoints, b => b.RegisterId == Z80.RegisterType.PC ? b.ValueRangeFrom : -1);
            var sb = new StringBuilder();
            int adr = StartBefore(pc);
            for (int line = 0; line < 24; line++)
            {
                Disassembly d = EmuLib.Decode(adr, true);
                sb.Append(adr == pc ? "> " : "  ").Append(Array.IndexOf(bp, adr) >= 0 ? "● " : "  ")
                  .Append(adr.ToString("X4")).Append("  ");
                if (!string.IsNullOrEmpty(d.Navesti)) sb.Append(d.Navesti).Append(": ");
                sb.Append(d.InstrukceDisassebled).Append(Environment.NewLine);
                adr = d.AdresaNasledujiciInstrukce & 0xFFFF;
            }
            Code.Text = sb.ToString();
        }

        /// <summary>Where to start so that a few instructions before PC are shown: the furthest start (up to 16 bytes back) whose decoding lands on PC.</summary>
        static int StartBefore(int pc)
        {
            for (int back = 16; back > 0; back--)
            {
                int a = (pc - back) & 0xFFFF, n = 0;
                while (a != pc && n++ < 8 && ((pc - a) & 0xFFFF) <= back)
                    a = EmuLib.Decode(a, true).AdresaNasledujiciInstrukce & 0xFFFF;
                if (a == pc && n >= 3) return (pc - back) & 0xFFFF;
            }
            return pc;
        }

        static string Flags(byte f)
        {
            const string names = "SZ5H3PNC";
            var s = new StringBuilder();
            for (int i = 0; i < 8; i++)
                s.Append((f & (0x80 >> i)) != 0 ? names[i] : '-');
            return s.ToString();
        }
    }
}
