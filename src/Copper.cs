namespace LordeNo
{
  using System;

  /// <summary>
  /// Copper: kratky instrukcni list (512 instrukci = 2 KB), ktery se spousti na kazdem VBlanku.
  /// Instrukce je 32bit slovo (little endian), typ je v bitech 28..31:
  ///   0 END                  zastavi Copper
  ///   1 WAITBEAM y,x         bity 16..26 = cilovy radek, 0..15 = cilove X
  ///   2 WAITLINES n          ceka n radku od ted; bity 0..15
  ///   3 MOVE.B/MOVE.W        bity 16..26 = cil, bit 27 = slovo, data v bitech 0..7 / 0..15
  ///   6 SPR.B/SPR.W          n = bity 19..26 (n >= 128 se ignoruje), bajt: registr v bitech 15..18,
  ///                          slovo: registr v bitech 16..18
  ///   7 PALSEL s,i           s = 0 HGFX, 1 sprity, jinak nikam; i = index
  ///   8 RGB r,g,b            zapise barvu a posune index
  ///   9 ADDRGB r,g,b         pricte znamenkove hodnoty se saturaci na 0..255
  ///   F rizeni: F0 LOOP n, F1 ENDL, F2 JUMP, F3 CALL, F4 RET,
  ///             F5 SKIP (0 = radek, 1 = licha, 2 = suda, 3 = bit FLAGS, 4 = kolize spritu),
  ///             F6 INT, F7 SIGNAL, F8 WAITCPU
  ///   ostatni                rezervovano: STAV bit 1 a stop
  /// </summary>
  public static class Copper
  {
    /// <summary>Pocet instrukci (2 KB = 512 slov).</summary>
    public const int ListInstr = 512;

    /// <summary>gZXI #78: bit 0 ENABLE, bit 6 = 1 skryje okno listu,
    /// bit 7 = 1 skryje okno registru a list je jen pro cteni.</summary>
    public static int Mode = 0;

    /// <summary>gZXI #79: horni bajt adresy 64 B okna registru</summary>
    public static int RegBase = 0x8D00;

    /// <summary>gZXI #7A: horni bajt adresy 8 KB okna listu</summary>
    public static int ListBase = 0x8E00;

    /// <summary>2 KB listu (512 instrukci).</summary>
    public static readonly byte[] List = new byte[ListInstr * 4];

    /// <summary>COPPER_START: adresa instrukce, ktera se na kazdem VBlanku dosadi do PC</summary>
    public static int Start = 0;

    /// <summary>COPPER_OPTIONS bit 0: 0 = HDMI radky, 1 = radky dle aktualniho rozliseni.</summary>
    public static int Options = 0;

    /// <summary>Bity nastavene instrukci SIGNAL; zapis 1 do registru je nuluje.</summary>
    public static int Signal = 0;

    /// <summary>COPPER_FLAGS: bity pro WAITCPU a SKIP; zapis 1 do registru je nastavuje.</summary>
    public static int Flags = 0;

    /// <summary>Kod posledni instrukce INT</summary>
    public static int IntCode = 0;

    /// <summary>Stav: bit 1 = rezervovana instrukce, bit 2 = preteceni LOOP/CALL</summary>
    public static int Status = 0;

    /// <summary>Citac instrukci</summary>
    public static int PC = 0;

    private const int S_STOP   = 0;
    private const int S_RUN    = 1;
    private const int S_WBEAM  = 2;
    private const int S_WLINES = 3;
    private const int S_WCPU   = 4;

    private static int State = S_STOP;

    // co ceka: WAITBEAM/WAITLINES cil, WAITCPU maska
    private static int WaitY, WaitX, WaitMask;

    // zasobnik LOOP (hloubka 2) a jedna uroven CALL
    private static readonly int[] LoopCount = new int[2];
    private static readonly int[] LoopStart = new int[2];
    private static int LoopDepth = 0;
    private static int CallDepth = 0;  // 0/1
    private static int RetAdr = 0;

    private static int PalSel = -1;
    private static int PalIdx = 0;

    /// <summary>Citac snimku pro SKIP licha/suda.</summary>
    private static int FrameCounter = 0;

    private const byte P_NONE = 0;
    private const byte P_REG  = 1;
    private const byte P_LIST = 2;

    /// <summary>Vlastnik 256B stran: P_NONE = normalni pamet, P_REG = registry Copperu, P_LIST = list Copperu.</summary>
    public static readonly byte[] PageOwner = new byte[256];

    public static bool Enabled { get { return (Mode & 0x01) != 0; } }

    public static bool Running { get { return State != S_STOP; } }

    public static void Reset()
    {
      Mode = 0;
      RegBase = 0x8D00;
      ListBase = 0x8E00;
      Start = 0;
      Options = 0;
      Signal = 0;
      Flags = 0;
      IntCode = 0;
      Status = 0;
      PC = 0;
      State = S_STOP;
      LoopDepth = CallDepth = 0;
      PalSel = -1;
      PalIdx = 0;
      // Zeroing bytes 2 and 3 clears bits 16..31 of instruction 0, so its type nibble is 0 and a
      // run from Start 0 meets END at once.
      List[2] = 0;  // prvni instrukce = END
      List[3] = 0;
      BorderOn = false;
      ULA.HGFX_BorderOverride = -1;
      RebuildPages();
    }

    /// <summary>Zapis na gZXI port: #78 rezim, #79 okno registru, #7A okno listu.</summary>
    public static void WritePort(int Port, int Value)
    {
      switch (Port)
      {
        case 0x78:
          bool On = (Value & 0x01) != 0;
          // Enabled still reads the old Mode here, so this branch fires only on the 0 to 1 edge of
          // bit 0; Mode must be stored after both checks.
          if (On && !Enabled) { Status = 0; State = S_STOP; }
          if (!On) { State = S_STOP; BorderOn = false; ULA.HGFX_BorderOverride = -1; }
          Mode = Value & 0xFF;
          break;
        case 0x79:
          RegBase = (Value & 0xFF) << 8;
          break;
        case 0x7A:
          ListBase = (Value & 0xFF) << 8;
          break;
        default:
          // Other ports leave the page map as it is.
          return;
      }
      RebuildPages();
    }

    private static void RebuildPages()
    {
      // The map is rebuilt from scratch, so disabling or moving a window releases the old pages.
      Array.Clear(PageOwner, 0, PageOwner.Length);
      if (!Enabled) return;
      if ((Mode & 0x40) == 0)
      {
        // An 8 KB window is 32 pages; the bound at 0x10000 keeps it inside memory, e.g. ListBase
        // 0xF000 claims only 16 pages.
        for (int a = ListBase; a < ListBase + 8192 && a < 0x10000; a += 256)
          PageOwner[a >> 8] = P_LIST;
      }
      // Set after the list pages, so when RegBase falls inside the list window that page belongs
      // to the registers.
      if ((Mode & 0x80) == 0) PageOwner[RegBase >> 8] = P_REG;  // 64 B okno registru
    }

    // true = stranka patri Copperu
    public static bool Read(int Adr, out byte Value)
    {
      Value = 0xFF;
      switch (PageOwner[Adr >> 8])
      {
        case P_REG:
          // Only the first 64 bytes of the register page are Copper's; the rest of that page goes
          // to normal memory.
          if ((Adr & 0xFF) >= 64) return false;
          Value = (byte)ReadReg(Adr & 0x3F);
          return true;
        case P_LIST:
          int Li = Adr - ListBase;
          // The window is 8 KB but the list only 2 KB, so offsets 2048..8191 read as 0.
          Value = Li < List.Length ? List[Li] : (byte)0;
          return true;
      }
      return false;
    }

    // true = Copper vlastni misto; pri #78.7 je list jen pro cteni
    public static bool Write(int Adr, byte Value)
    {
      switch (PageOwner[Adr >> 8])
      {
        case P_REG:
          if ((Adr & 0xFF) >= 64) return false;
          WriteReg(Adr & 0x3F, Value);
          return true;
        case P_LIST:
          int Li = Adr - ListBase;
          // Writes past the 2 KB list, or any write while #78 bit 7 is set, are dropped but still
          // reported as handled, so they never reach normal memory.
          if (Li < List.Length && (Mode & 0x80) == 0) List[Li] = Value;
          return true;
      }
      return false;
    }

    /// <summary>Cteni registru z 64B okna.</summary>
    public static int ReadReg(int Off)
    {
      switch (Off)
      {
        case 0x00: return Start & 0xFF;                // START LO
        case 0x01: return (Start >> 8) & 0x07;         // START HI
        case 0x02: return Options & 0x01;              // COPPER_OPTIONS bit LINE
        case 0x03: return 0;                           // rezervovano
        case 0x04: return Signal;                      // COPPER_SIGNAL
        case 0x05: return Flags;                       // COPPER_FLAGS
        case 0x06: return IntCode;                     // COPPER_INT_CODE
        case 0x07:  // STAV: bity 1..2 hlasi chybu, bit 0 = bezi
          // Bit 0 is set while running and in every wait state.
          return (Status & 0x06) | (State != S_STOP ? 1 : 0);
        case 0x08: return PC & 0xFF;                   // COPPER_PC LO
        case 0x09: return (PC >> 8) & 0x07;            // COPPER_PC HI
        case 0x0A: return CurLine() & 0xFF;            // COPPER_LINE LO
        case 0x0B: return (CurLine() >> 8) & 0xFF;     // COPPER_LINE HI
        default:   return 0;
      }
    }

    /// <summary>Zapis registru do 64B okna.</summary>
    public static void WriteReg(int Off, int Value)
    {
      Value &= 0xFF;
      switch (Off)
      {
        // START is 11 bits split over two registers; e.g. 0x05 to offset 1 and 0x20 to offset 0
        // give 0x520.
        case 0x00: Start = (Start & 0x700) | Value; break;
        case 0x01: Start = (Start & 0xFF) | ((Value & 0x07) << 8); break;
        case 0x02: Options = Value & 0x01; break;
        // Signal is write-1-to-clear and Flags write-1-to-set; offset 0x03 and offsets from 0x06
        // up ignore writes.
        case 0x04: Signal &= ~Value; break;   // zapis 1 bit nuluje
        case 0x05: Flags |= Value; break;     // zapis 1 bit nastavuje
      }
    }

    private static void CurPos(out int Line, out int X)
    {
      int YY, XX;
      ULA.HdmiBeam(out YY, out XX);
      if ((Options & 0x01) == 0) { Line = YY; X = XX; return; }  // HDMI radky
      // radek dle aktualniho rozliseni
      switch (Sprites.HgfxMode())
      {
        case 4: Line = (YY - 96) >> 1; X = XX - 104; break;
        case 5: Line = YY - 96;       X = XX - 104; break;
        case 6: Line = YY - 15;       X = XX;       break;
        case 7: Line = YY;            X = XX;       break;
        case 8: case 9: Line = YY >> 1; X = XX >> 1; break;
        default: Line = (YY - 96) >> 1; X = (XX - 104) >> 1; break;
      }
    }
    private static int CurLine() { int Ln, Xr; CurPos(out Ln, out Xr); return Ln; }

    /// <summary>Na kazdem VBlanku se PC nastavi na COPPER_START a list se spusti.</summary>
    public static void VBlank()
    {
      // Counted even while disabled, so the odd/even parity seen by SKIP follows real frames.
      FrameCounter++;
      if (!Enabled) return;
      // Start may be up to 0x7FF, but Fetch treats 512 and above as END, so such a start stops at
      // once.
      PC = Start & 0x7FF;
      // Loop and call state from the previous frame is discarded, and a pending wait is replaced
      // by S_RUN.
      LoopDepth = 0; CallDepth = 0;
      State = S_RUN;
      Execute();
    }

    /// <summary>Kontrola cekajici instrukce; po splneni podminky pokracuje dalsi instrukci.</summary>
    public static void Step()
    {
      switch (State)
      {
        case S_STOP:
        // S_RUN only remains here when Execute used up its budget; the list then idles until the
        // next VBlank restarts it from Start.
        case S_RUN:
          return;
        case S_WBEAM:
          int Line, Xr;
          CurPos(out Line, out Xr);
          // Same test as WAITBEAM: the beam is at or past (WaitY, WaitX).
          if (Line < WaitY || (Line == WaitY && Xr < WaitX)) return;
          break;
        case S_WLINES:
          if (CurLine() < WaitY) return;
          break;
        case S_WCPU:
          if ((Flags & WaitMask) == 0) return;
          // All mask bits are cleared, including those that were not set.
          Flags &= ~WaitMask;
          break;
      }
      // PC still points at the wait instruction; advancing here resumes after it.
      PC = (PC + 1) & 0x7FF;
      State = S_RUN;
      Execute();
    }

    // Instrukce je 32bit slovo v listu; mimo list je END
    private static uint Fetch(int Pc)
    {
      Pc &= 0x7FF;
      // PC is 11 bits but only 512 instructions exist, so 0x200..0x7FF read as 0, which is END.
      if (Pc >= ListInstr) return 0;
      int A = Pc * 4;
      return (uint)List[A] | ((uint)List[A + 1] << 8) |
             ((uint)List[A + 2] << 16) | ((uint)List[A + 3] << 24);
    }

    // Copper se zastavi a signalizuje do STAVU
    private static void Error(int Bit) { Status |= Bit; State = S_STOP; }

    private static void Next() { PC = (PC + 1) & 0x7FF; }

    private static void Execute()
    {
      // A run that exhausts the budget leaves State at S_RUN.
      int Budget = 4096;  // limit proti nekonecne smycce

      while (State == S_RUN && Budget-- > 0)
      {
        uint W = Fetch(PC);
        int Op = (int)(W >> 28);

        switch (Op)
        {
          case 0x0:  // END
            State = S_STOP;
            return;

          case 0x1:  // WAITBEAM y,x - ceka, az paprsek dosahne cile nebo je za nim
            WaitY = (int)(W >> 16) & 0x7FF;
            WaitX = (int)W & 0xFFFF;
            int Ln, XX;
            CurPos(out Ln, out XX);
            // A target already passed does not wait for the next frame; execution just continues.
            if (Ln > WaitY || (Ln == WaitY && XX >= WaitX)) Next();
            else { State = S_WBEAM; return; }
            break;

          case 0x2:  // WAITLINES N - ceka na radek >= aktualni + N
            int N = (int)W & 0xFFFF;
            // N = 0 continues without waiting; otherwise the target is relative to the current
            // line in the coordinates chosen by Options.
            if (N == 0) Next();
            else { WaitY = CurLine() + N; State = S_WLINES; return; }
            break;

          case 0x3:  // MOVE cil,#data; bit 27 = slovo
            int S2 = (int)W >>> 16 & 0x7FF;
            // The word form stores the low data byte at the target and the high byte at target +
            // 1.
            if ((W & 0x08000000) != 0)
            {
              MoveByte(S2, (int)W & 0xFF);
              MoveByte(S2 + 1, (int)(W >> 8) & 0xFF);
            }
            else MoveByte(S2, (int)W & 0xFF);
            Next();
            break;

          case 0x6:  // MOVE_SPRITE n, registr; n >= 128 se ignoruje
            int Nt = (int)W >>> 19 & 0xFF;
            if ((W & 0x08000000) != 0)  // W=1, 16bit
            {
              if (Nt < 128)
              {
                // Each sprite has 16 bytes and word register r covers bytes 2r and 2r+1, low byte
                // first; e.g. sprite 3, register 2 gives offset 52.
                int SKm = Nt * 16 + ((int)W >> 16 & 7) * 2, SNp = (int)W;
                Sprites.Table[SKm    ] = (byte)SNp;
                Sprites.Table[SKm + 1] = (byte)(SNp >> 8);
              }
            }
            else if (Nt < 128)
            {
              // In the byte form, bits 15..18 select one of the sprite's 16 bytes.
              Sprites.Table[Nt * 16 + ((int)W >>> 15 & 0xF)] = (byte)W;
            }
            Next();
            break;

          case 0x7:  // PALSEL s, index. s: 0 = HGFX, 1 = Sprity, jinak nikam
            int Se = (int)(W >>> 24) & 0xF;
            // Any other selector makes RGB and ADDRGB write nowhere, while PalIdx still advances.
            PalSel = (Se == 0 || Se == 1) ? Se : -1;
            PalIdx = (int)W & 0xFF;
            Next();
            break;

          case 0x8:  // RGB r,g,b
            SetColor((int)(W >>> 16) & 0xFF, (int)(W >>> 8) & 0xFF, (int)W & 0xFF);
            Next();
            break;

          case 0x9:  // znamenkove pricteni se saturaci
            GetColor(out int R0, out int G0, out int B0);
            // Each delta is the low byte taken as signed, e.g. 0xF0 = -16; R 10 plus -16 saturates
            // to 0.
            R0 = Sat(R0 + (int)(sbyte)(W >>> 16));
            G0 = Sat(G0 + (int)(sbyte)(W >>> 8));
            B0 = Sat(B0 + (int)(sbyte)W);
            SetColor(R0, G0, B0);
            Next();
            break;

          case 0xF:  // rizeni: F + typ
            // false means the Copper stopped or is waiting, so the loop must end.
            if (!ExecuteF(W)) return;
            break;

          default:  // rezervovano - STAV bit 1 a stop
            Error(2);
            return;
        }
      }
    }

    /// <summary>
    /// Runs a type F instruction. Returns false when the Copper stopped or started waiting; on
    /// true, PC has already been moved.
    /// </summary>
    private static bool ExecuteF(uint W)
    {
      int T = (int)(W >>> 24) & 0xF;
      int P = (int)W & 0xFFFFFF;
      switch (T)
      {
        case 0x0:  // LOOP n
          // At most two nested loops; a third LOOP sets Status bit 2 and stops.
          if (LoopDepth >= 2) { Error(4); return false; }
          // A count of 0 means 256. Example LOOP 3: ENDL sees 2, 1, 0, so the body runs three
          // times.
          LoopCount[LoopDepth] = (P & 0xFF) == 0 ? 256 : P & 0xFF;
          // The body starts after the LOOP instruction, so LOOP itself runs once.
          LoopStart[LoopDepth] = (PC + 1) & 0x7FF;
          LoopDepth++;
          Next();
          break;

        case 0x1:  // ENDL
          // ENDL without an open LOOP does nothing but advance.
          if (LoopDepth == 0) { Next(); break; }
          int C = --LoopCount[LoopDepth - 1];
          if (C > 0) PC = LoopStart[LoopDepth - 1];
          else { LoopDepth--; Next(); }
          break;

        case 0x2:  // JUMP
          PC = P & 0x7FF;
          break;

        case 0x3:  // CALL aa - jen jedna uroven
          // There is a single return slot; a nested CALL sets Status bit 2 instead of overwriting
          // it.
          if (CallDepth >= 1) { Error(4); return false; }
          RetAdr = (PC + 1) & 0x7FF;
          CallDepth++;
          PC = P & 0x7FF;
          break;

        case 0x4:  // RET
          // RET without a CALL does nothing but advance.
          if (CallDepth == 0) { Next(); break; }
          CallDepth--;
          PC = RetAdr;
          break;

        case 0x5:  // SKIP c,n - pri splneni PC+2
          // The condition is in bits 20..23 and the argument in bits 0..19.
          int Cond = (P >> 20) & 0xF, Nn = P & 0xFFFFF;
          bool Sk;
          switch (Cond)
          {
            case 0:  Sk = CurLine() >= Nn; break;   // radek
            case 1:  Sk = (FrameCounter & 1) == 1; break;  // licha
            case 2:  Sk = (FrameCounter & 1) != 1; break;  // suda
            case 3:  Sk = (Flags & (1 << (Nn & 7))) != 0; break;  // bit FLAGS
            case 4:  Sk = (Sprites.Regs[0x0F] & 1) != 0; break;   // kolize spritu
            default: Sk = false; break;
          }
          // A met condition skips exactly the next instruction; unknown conditions never skip.
          PC = (PC + (Sk ? 2 : 1)) & 0x7FF;
          break;

        case 0x6:  // INT n - vyvola preruseni Copperu
          // The code is stored before the interrupt is raised.
          IntCode = P & 0xFF;
          EINT.Raise(8);
          Next();
          break;

        case 0x7:  // SIGNAL bity
          Signal |= P & 0xFF;
          Next();
          break;

        case 0x8:  // WAITCPU maska - ceka na bit ve FLAGS a nuluje ho
          WaitMask = P & 0xFF;
          // If a masked bit is already set the wait ends at once and all masked bits are cleared;
          // a mask of 0 waits until the next VBlank.
          if ((Flags & WaitMask) != 0) { Flags &= ~WaitMask; Next(); break; }
          State = S_WCPU;
          return false;

        default:  // rezervovano
          Error(2);
          return false;
      }
      return true;
    }

    private static int Sat(int V) { return V < 0 ? 0 : (V > 255 ? 255 : V); }

    private static void MoveByte(int T, int V)
    {
      // Target space: 0x000..0x0FF HGFX, 0x100..0x13F sprite registers, 0x400..0x4FF Copper
      // registers, 0x700/0x701 border; other targets are dropped.
      if (T < 0x100)  // HGFX registr
      {
        Z80.pokeb(ULA.HGFX_RegAdr + T, V);
        return;
      }
      if (T < ListInstr)
      {
        int R = T - 0x100;
        if (R < 0x40) Sprites.Regs[R] = (byte)V;  // registr spritu
        return;
      }
      if (T >= 0x400 && T < 0x500)
      {
        // Goes through WriteReg, so SIGNAL and FLAGS keep their clear and set behaviour.
        WriteReg(T - 0x400, V);                   // registr Copperu
        return;
      }
      if (T == 0x700) { BorderIdx = V; UpdBorder(); return; }
      if (T == 0x701) { BorderOn = (V & 128) != 0; UpdBorder(); return; }
    }

    private static int BorderIdx = 0;
    private static bool BorderOn = false;

    // Border: index do palety, prebije border jen kdyz je zapnuty (BORDER_ON bit 7)
    private static void UpdBorder()
    {
      // -1 is the same value Reset and disabling store when there is no override.
      ULA.HGFX_BorderOverride = BorderOn ? BorderIdx : -1;
    }

    private static void SetColor(int R, int G, int B)
    {
      if (PalSel == 0)
      {
        // Packed with R in the low byte and B in bits 16..23.
        ULA.HGFX_IndexColors[PalIdx] = (uint)(R | (G << 8) | (B << 16));
      }
      else if (PalSel == 1) Sprites.SetColor(PalIdx, R, G, B);
      // The index wraps from 255 to 0, also when PalSel selects nothing.
      PalIdx = (PalIdx + 1) & 0xFF;
    }

    private static void GetColor(out int R, out int G, out int B)
    {
      if (PalSel == 0)
      {
        uint C = ULA.HGFX_IndexColors[PalIdx];
        R = (int)(C & 0xFF); G = (int)((C >> 8) & 0xFF); B = (int)((C >> 16) & 0xFF);
      }
      else if (PalSel == 1) Sprites.GetColor(PalIdx, out R, out G, out B);
      else R = G = B = 0;
    }

    // === Monitor ===
    private static string N(int V, int Digits, bool Hex)
    {
      // Hex numbers get an h suffix; Digits applies only to hex.
      return Hex ? V.ToString("X" + Digits) + "h" : V.ToString();
    }

    private static readonly string[] SprByteNames = { "FLAGS", "COLOFF", "X", "X+1", "Y", "Y+1", "SIZE_X", "SIZE_Y", "PAT", "PAT+1", "RSV", "GROUP", "MASK", "COLL", "RSV", "RSV" };
    private static readonly string[] SprWordNames = { "FLAGS/COLOFF", "X", "Y", "SIZE", "PAT", "RSV/GROUP", "MASK/COLL", "RSV" };

    // Jmeno cile instrukce MOVE
    public static string MoveName(int T, bool Hex)
    {
      if (T < 0x100)
      {
        switch (T)
        {
          case 0x00: return "HG.PARAM";
          case 0x01: return "HG.PLANAR_MODE";
          case 0x02: return "HG.COMMAND";
          case 0x03: return "HG.INK";
          case 0x04: return "HG.PLANAR_MASK";
          case 0x05: return "HG.OFFSET_X";
          case 0x07: return "HG.OFFSET_Y";
          case 0x09: return "HG.READ_OFF_X";
          case 0x0B: return "HG.READ_OFF_Y";
          case 0x0D: return "HG.HAM";
          case 0x0E: return "HG.PAPER";
          case 0x0F: return "HG.FILL_MASK";
          case 0x10: return "HG.WIN_X";
          case 0x12: return "HG.WIN_Y";
          case 0x14: return "HG.WIN_W";
          case 0x16: return "HG.WIN_H";
          case 0x18: return "SCROLL_X";
          case 0x19: return "SCROLL_X+1";
          case 0x1A: return "SCROLL_Y";
          case 0x1B: return "SCROLL_Y+1";
          case 0x1C: return "SCROLL_W";
          case 0x1D: return "SCROLL_W+1";
          case 0x1E: return "SCROLL_H";
          case 0x1F: return "SCROLL_H+1";
          case 0x20: return "DISPLAY_MODE";
          default:   return "HG+" + N(T, 2, Hex);
        }
      }
      // Same range split as MoveByte.
      if (T < ListInstr)
        switch (T - 0x100)
        {
          case 0x00: return "SPR.PARAM";
          case 0x01: return "SPR.WW_X";
          case 0x03: return "SPR.WW_Y";
          case 0x05: return "SPR.WW_W";
          case 0x07: return "SPR.WW_H";
          case 0x09: return "SPR.PAT_BANK";
          case 0x0F: return "SPR.STATUS";
          default:   return "SPR+" + N(T - 0x100, 2, Hex);
        }
      switch (T)
      {
        case 0x400: return "COP.START";
        case 0x401: return "COP.START+1";
        case 0x402: return "COP.OPTIONS";
        case 0x404: return "COP.SIGNAL";
        case 0x405: return "COP.FLAGS";
        case 0x700: return "BORDER_IDX";
        case 0x701: return "BORDER_ON";
        default:    return N(T, 3, Hex);
      }
    }

    /// <summary>Radek instrukce pro disassembler; Target = cil skoku nebo -1</summary>
    public static string Disasm(uint W, bool Hex, out int Target)
    {
      Target = -1;
      switch ((int)(W >>> 28))
      {
        case 0x0:
          // A type 0 word with other bits set still runs as END; the raw word is shown.
          return W == 0 ? "END" : "END  (" + W.ToString("X8") + "h)";
        case 0x1:
          return "WAITBEAM y=" + N((int)(W >>> 16) & 0x7FF, 3, Hex) + " x=" + N((int)W & 0xFFFF, 3, Hex);
        case 0x2:
          return "WAITLINES " + N((int)W & 0xFFFF, 2, Hex);
        case 0x3:
          bool L = (W & 0x08000000) != 0;
          return (L ? "MOVE.W " : "MOVE.B ") + MoveName((int)(W >>> 16) & 0x7FF, Hex) + ", "
               + (L ? N((int)W & 0xFFFF, 4, Hex) : N((int)W & 0xFF, 2, Hex));
        case 0x6:
          int Nt = (int)(W >>> 19) & 0xFF;
          // n from 128 is decoded but has no effect when run.
          string Nx = Nt >= 128 ? "  (n>=128: ignoruje se)" : "";
          if ((W & 0x08000000) != 0)
            return "SPR.W #" + N(Nt, 2, Hex) + "." + SprWordNames[(int)(W >>> 16) & 7] + ", "
                 + N((int)W & 0xFFFF, 4, Hex) + Nx;
          return "SPR.B #" + N(Nt, 2, Hex) + "." + SprByteNames[(int)(W >>> 15) & 0xF] + ", "
               + N((int)W & 0xFF, 2, Hex) + Nx;
        case 0x7:
          int S = (int)(W >>> 24) & 0xF;
          return "PALSEL " + (S == 0 ? "HGFX" : S == 1 ? "SPR" : "p" + N(S, 1, Hex) + " (nikam)")
               + ", " + N((int)W & 0xFF, 2, Hex);
        case 0x8:
          return "RGB " + N((int)(W >>> 16) & 0xFF, 2, Hex) + " " + N((int)(W >>> 8) & 0xFF, 2, Hex)
               + " " + N((int)W & 0xFF, 2, Hex);
        case 0x9:
          // Hex shows the raw bytes; decimal shows the signed deltas that ADDRGB adds.
          return "ADDRGB " + (Hex ? N((int)(W >>> 16) & 0xFF, 2, true) + ", " + N((int)(W >>> 8) & 0xFF, 2, true) + ", " + N((int)W & 0xFF, 2, true) : ((sbyte)(W >> 16)).ToString() + ", " + ((sbyte)(W >> 8)).ToString() + ", " + ((sbyte)W).ToString());
        case 0xF:
          int T = (int)(W >>> 24) & 0xF, P = (int)W & 0xFFFFFF;
          switch (T)
          {
            case 0:
              return "LOOP " + N((P & 0xFF) == 0 ? 256 : P & 0xFF, 2, Hex);
            case 1:
              return "ENDL";
            case 2:
              // Target lets the debugger follow JUMP and CALL.
              Target = P & 0x7FF;
              return "JUMP " + N(P & 0x7FF, 3, Hex);
            case 3:
              Target = P & 0x7FF;
              return "CALL " + N(P & 0x7FF, 3, Hex);
            case 4:
              return "RET";
            case 5:
              int C = (P >> 20) & 0xF, Nn = P & 0xFFFFF;
              switch (C)
              {
                case 0:  return "SKIP line >= " + N(Nn, 3, Hex);
                case 1:  return "SKIP odd frame";
                case 2:  return "SKIP even frame";
                case 3:  return "SKIP FLAGS bit " + (Nn & 7);
                case 4:  return "SKIP sprite collision";
                default: return "SKIP c=" + C + " (nikdy)";
              }
            case 6:
              return "INT " + N(P & 0xFF, 2, Hex);
            case 7:
              return "SIGNAL " + Convert.ToString(P & 0xFF, 2).PadLeft(8, '0') + "b";
            case 8:
              return "WAITCPU " + Convert.ToString(P & 0xFF, 2).PadLeft(8, '0') + "b";
            default:
              return "RESERVED F" + T.ToString("X") + "  (" + W.ToString("X8") + "h)";
          }
        default:
          return "RESERVED " + ((int)(W >>> 28)).ToString("X") + "  (" + W.ToString("X8") + "h)";
      }
    }

    /// <summary>Instrukce na adrese (pro tabulku disassembleru)</summary>
    public static uint MonWord(int Pc) { return Fetch(Pc); }
    public static int MonFrame { get { return FrameCounter; } }

    /// <summary>Stavovy text pro monitor Copperu</summary>
    public static string MonStateText(bool Hex)
    {
      System.Text.StringBuilder S = new System.Text.StringBuilder();
      S.Append("Copper: ").Append(Enabled ? "ON" : "OFF")
       .Append("   gZXI 78h=").Append(N(Mode, 2, Hex))
       .Append("   REG ").Append(N(RegBase, 4, Hex)).Append(Enabled && (Mode & 0x80) == 0 ? "" : " (closed)")
       .Append("   LIST ").Append(N(ListBase, 4, Hex)).Append("-").Append(N(Math.Min(ListBase + 8191, 0xFFFF), 4, Hex))
       .Append(Enabled && (Mode & 0x40) == 0 ? ((Mode & 0x80) != 0 ? " (read only)" : "") : " (closed)")
       .AppendLine();
      int Ln, Xr;
      CurPos(out Ln, out Xr);
      S.Append("START ").Append(N(Start, 3, Hex)).Append("   OPTIONS ").Append(Options & 1)
       .Append((Options & 1) != 0 ? " (mode lines)" : " (HDMI lines)")
       .Append("   PC ").Append(N(PC, 3, Hex)).Append("   LINE ").Append(N(Ln, 3, Hex))
       .Append("  X ").Append(N(Xr, 3, Hex))
       .Append("   INT_CODE ").Append(N(IntCode, 2, Hex)).Append("   frame ").Append(FrameCounter).AppendLine();
      // Same value the CPU reads from STAV.
      S.Append("STATUS ").Append(N(ReadReg(0x07), 2, Hex)).Append(": ");
      switch (State)
      {
        case S_STOP:   S.Append("stopped"); break;
        case S_RUN:    S.Append("running"); break;
        case S_WBEAM:  S.Append("WAITBEAM y=").Append(N(WaitY, 3, Hex)).Append(" x=").Append(N(WaitX, 3, Hex)); break;
        case S_WLINES: S.Append("WAITLINES until line ").Append(N(WaitY, 3, Hex)); break;
        case S_WCPU:   S.Append("WAITCPU mask ").Append(Convert.ToString(WaitMask, 2).PadLeft(8, '0')).Append('b'); break;
      }
      if ((Status & 2) != 0) S.Append("   ERR: reserved instruction");
      if ((Status & 4) != 0) S.Append("   ERR: LOOP/CALL overflow");
      S.AppendLine();
      S.Append("LOOP: ");
      if (LoopDepth == 0) S.Append('-');
      for (int I = 0; I < LoopDepth; I++)
        S.Append(I > 0 ? ", " : "").Append(N(LoopCount[I], 1, Hex)).Append(" left @").Append(N(LoopStart[I], 3, Hex));
      S.Append("   CALL: ").Append(CallDepth > 0 ? "return " + N(RetAdr, 3, Hex) : "-");
      S.Append("   PALSEL: ").Append(PalSel == 0 ? "HGFX" : PalSel == 1 ? "SPR" : "-").Append(" #").Append(N(PalIdx, 2, Hex));
      S.Append("   BORDER: ").Append(ULA.HGFX_BorderOverride >= 0 ? "index " + N(ULA.HGFX_BorderOverride, 2, Hex) : "off");
      return S.ToString();
    }
  }
}
