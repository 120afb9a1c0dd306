/*
 * Charges T-states to routines and to a call tree. During each assembly pass, GetId names routines
 * and NoteAddr marks which routine owns each address per location. FinishRoutines then swaps the
 * finished maps in for the run time. The CPU calls Exec once per instruction to add time, follow
 * calls and returns, and move through the tree; DMA engines add time through AddSpecial. One lock
 * guards all of this state, so the assembler, the CPU and the window reading Snapshot can run on
 * different threads. Reset clears the counters but keeps routine names and maps.
 */
using System;
using System.Collections.Generic;

namespace LordeNo
{
    /// <summary>
    /// Z80 profiler. The assembler registers which routine (master label) owns each written address
    /// and memory location; the CPU reports every instruction, call and return, and the counters
    /// (per routine, per call-tree node, DMA buckets, unmapped 16-byte buckets) are read by
    /// Profiler_window through Snapshot().
    /// </summary>
    public static class Profiler
    {
        /// <summary>
        /// Copied counters: Tacts, TactsHalt, Entries, Names and Locs are indexed by routine id;
        /// the Node arrays are indexed by call-tree node, where NodeParent gives the caller node
        /// and node 0 is the root.
        /// </summary>
        public class Snap
        {
            public long[] Tacts, TactsHalt, Entries, Special, Unres, UnresHalt, NodeSelf, NodeSelfHalt, NodeCalls;
            public int[] NodeParent, NodeRoutine;
            public string[] Names, Locs;
        }

        public static bool Enabled { get; set; }

        private static readonly object Lck = new object();

        // Compiler side: routine ids (0 = outside routines) and address maps per location code.
        private static readonly List<string> Names = new List<string> { "" };
        /// <summary>
        /// RoutineLoc[id] is the location code of the first address noted for that routine in the
        /// current pass, or -1 until then.
        /// </summary>
        private static readonly List<int> RoutineLoc = new List<int> { 0 };
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        /// <summary>
        /// NoteAddr fills Building during a pass while Exec reads Maps, so the run time keeps the
        /// previous maps until FinishRoutines swaps them.
        /// </summary>
        private static Dictionary<int, int[]> Building = new Dictionary<int, int[]>();
        private static Dictionary<int, int[]> Maps = new Dictionary<int, int[]>();
        /// <summary>
        /// AnyMap merges all locations for a pc whose location has no map; where several locations
        /// own an address, the one enumerated last wins.
        /// </summary>
        private static int[] AnyMap = new int[65536];
        private static int LastId = -1, LastAdr, LastLoc;

        // Run-time counters.
        private static long[] Tacts = new long[1], TactsHalt = new long[1], Entries = new long[1];
        private static readonly long[] Special = new long[4];
        private static readonly long[] Unres = new long[4096], UnresHalt = new long[4096];
        private static readonly List<int> NodeParent = new List<int>(), NodeRoutine = new List<int>();
        private static readonly List<long> NodeSelf = new List<long>(), NodeSelfHalt = new List<long>(), NodeCalls = new List<long>();
        /// <summary>
        /// Key is the parent node in the high 32 bits and the routine id in the low 32; the value
        /// is the child node.
        /// </summary>
        private static readonly Dictionary<long, int> Children = new Dictionary<long, int>();
        private const int MaxDepth = 256, MaxNodes = 100000;
        /// <summary>
        /// Shadow call stack: for each open call it keeps the caller's parent and node and the SP
        /// after the push.
        /// </summary>
        private static readonly int[] StackParent = new int[MaxDepth], StackNode = new int[MaxDepth], StackSP = new int[MaxDepth];
        /// <summary>
        /// A PendingSP of 0 or more means the previous instruction was a call, so the next one is
        /// the callee's first instruction.
        /// </summary>
        private static int Depth, CurParent, CurNode, PendingSP = -1;

        static Profiler() { Reset(); }

        /// <summary>
        /// Kind 4 and page 3 give 40003h, which LocName shows as "MB03 3".
        /// </summary>
        public static int LocCode(int kind, int page) => (kind << 16) | (page & 0xFFFF);

        public static int GetId(string masterLabel)
        {
            // A null or empty label is id 0 and is never stored.
            if (string.IsNullOrEmpty(masterLabel)) return 0;
            lock (Lck)
            {
                if (!Ids.TryGetValue(masterLabel, out int id))
                {
                    id = Names.Count;
                    Names.Add(masterLabel);
                    // Counter arrays are not grown here; Exec resizes them when it first meets a
                    // larger id.
                    RoutineLoc.Add(-1);
                    Ids[masterLabel] = id;
                }
                return id;
            }
        }

        public static void BeginPass()
        {
            lock (Lck)
            {
                Building = new Dictionary<int, int[]>();
                LastId = -1;
                // Each pass places the routines again: their location follows the last build.
                for (int i = 1; i < RoutineLoc.Count; i++) RoutineLoc[i] = -1;
            }
        }

        /// <summary>Notes that routine id owns cpuAdr at location loc; a later address of the same routine fills the gap up to 8 KB.</summary>
        public static void NoteAddr(int id, int cpuAdr, int loc)
        {
            cpuAdr &= 0xFFFF;
            lock (Lck)
            {
                if (!Building.TryGetValue(loc, out int[] map)) Building[loc] = map = new int[65536];
                // Gap fill example: routine 5 noted at 8000h and then at 8010h in the same
                // location gives 8001h to 800Fh to 5, except addresses another routine already
                // owns. A backward step or a jump over 8 KB fills nothing.
                if (id == LastId && loc == LastLoc && cpuAdr > LastAdr && cpuAdr - LastAdr <= 8192)
                    for (int a = LastAdr + 1; a < cpuAdr; a++)
                        if (map[a] == 0) map[a] = id;
                map[cpuAdr] = id;
                LastId = id; LastAdr = cpuAdr; LastLoc = loc;
                if (id > 0 && id < RoutineLoc.Count && RoutineLoc[id] < 0) RoutineLoc[id] = loc;
            }
        }

        /// <summary>Publishes the maps of the last pass for the run time.</summary>
        public static void FinishRoutines()
        {
            lock (Lck)
            {
                Maps = Building;
                // AnyMap is rebuilt from scratch, so addresses no longer in any map drop out.
                AnyMap = new int[65536];
                foreach (int[] m in Maps.Values)
                    for (int a = 0; a < 65536; a++)
                        if (m[a] != 0) AnyMap[a] = m[a];
            }
        }

        public static void Reset()
        {
            lock (Lck)
            {
                Tacts = new long[Names.Count]; TactsHalt = new long[Names.Count]; Entries = new long[Names.Count];
                Array.Clear(Special, 0, Special.Length);
                Array.Clear(Unres, 0, Unres.Length);
                Array.Clear(UnresHalt, 0, UnresHalt.Length);
                NodeParent.Clear(); NodeRoutine.Clear(); NodeSelf.Clear(); NodeSelfHalt.Clear(); NodeCalls.Clear();
                Children.Clear();
                // The root node holds routine 0 and is its own parent.
                AddNode(0, 0);
                Depth = CurParent = CurNode = 0;
                PendingSP = -1;
            }
        }

        private static int AddNode(int parent, int routine)
        {
            NodeParent.Add(parent); NodeRoutine.Add(routine);
            NodeSelf.Add(0); NodeSelfHalt.Add(0); NodeCalls.Add(0);
            return NodeParent.Count - 1;
        }

        private static int Child(int parent, int routine)
        {
            long key = ((long)parent << 32) | (uint)routine;
            if (Children.TryGetValue(key, out int n)) return n;
            // Once MaxNodes is reached, new paths are charged to the parent node instead.
            if (NodeParent.Count >= MaxNodes) return parent;
            n = AddNode(parent, routine);
            Children[key] = n;
            return n;
        }

        private static int Lookup(int pc, int loc)
        {
            if (Maps.TryGetValue(loc, out int[] m)) return m[pc & 0xFFFF];
            return AnyMap[pc & 0xFFFF];
        }

        /// <summary>
        /// One executed instruction at pc (location loc) that took t T-states. evt 1 = it called
        /// (CALL, RST, interrupt; sp = SP after the push), 2 = it returned (sp = SP after the pop).
        /// </summary>
        public static void Exec(int pc, int loc, int t, bool halt, int evt, int sp)
        {
            lock (Lck)
            {
                int id = Lookup(pc, loc);
                // The id was registered after the last Reset, so all three routine arrays grow to
                // the current name count.
                if (id >= Tacts.Length)
                {
                    Array.Resize(ref Tacts, Names.Count); Array.Resize(ref TactsHalt, Names.Count); Array.Resize(ref Entries, Names.Count);
                }
                // First instruction after a call: the caller's frame is saved, and the child node
                // for the callee becomes current.
                if (PendingSP >= 0)
                {
                    // Beyond MaxDepth the call is not nested into the tree, but Entries still
                    // counts it and the pending SP is dropped.
                    if (Depth < MaxDepth)
                    {
                        StackParent[Depth] = CurParent; StackNode[Depth] = CurNode; StackSP[Depth] = PendingSP;
                        Depth++;
                        CurParent = CurNode;
                        CurNode = Child(CurParent, id);
                        NodeCalls[CurNode]++;
                    }
                    Entries[id]++;
                    PendingSP = -1;
                }
                else if (CurNode == 0 || NodeRoutine[CurNode] != id)
                    CurNode = Child(CurParent, id);

                if (halt) { TactsHalt[id] += t; NodeSelfHalt[CurNode] += t; }
                else { Tacts[id] += t; NodeSelf[CurNode] += t; }
                if (id == 0)
                {
                    // Unmapped time goes to 16-byte buckets: pc 8123h adds to bucket 812h.
                    if (halt) UnresHalt[(pc & 0xFFFF) >> 4] += t; else Unres[(pc & 0xFFFF) >> 4] += t;
                }

                // On a call only the SP is kept; the frame is pushed by the next Exec, once the
                // callee's routine is known.
                if (evt == 1) PendingSP = sp;
                else if (evt == 2)
                    while (Depth > 0 && StackSP[Depth - 1] < sp)
                    {
                        // Every frame whose pushed SP is below the SP after the pop is closed, so
                        // one return can unwind several frames: CALL leaving FFFCh is closed by
                        // RET leaving FFFEh.
                        Depth--;
                        CurParent = StackParent[Depth];
                        CurNode = StackNode[Depth];
                    }
            }
        }

        /// <summary>T-states taken by a DMA engine: 1 DMA, 2 FDMA, 3 sDMA.</summary>
        public static void AddSpecial(int kind, int t)
        {
            // Only kinds 1 to 3 are written here.
            lock (Lck) Special[kind] += t;
        }

        public static Snap Snapshot()
        {
            lock (Lck)
            {
                // Routine arrays are sized to all names registered so far; Sized zero-pads
                // counters for ids added since the last resize.
                int n = Names.Count;
                Snap s = new Snap
                {
                    Tacts = Sized(Tacts, n), TactsHalt = Sized(TactsHalt, n), Entries = Sized(Entries, n),
                    Special = (long[])Special.Clone(), Unres = (long[])Unres.Clone(), UnresHalt = (long[])UnresHalt.Clone(),
                    NodeSelf = NodeSelf.ToArray(), NodeSelfHalt = NodeSelfHalt.ToArray(), NodeCalls = NodeCalls.ToArray(),
                    NodeParent = NodeParent.ToArray(), NodeRoutine = NodeRoutine.ToArray(),
                    Names = Names.ToArray(), Locs = new string[n]
                };
                // Locs[0] stays null because id 0 is not a routine.
                for (int i = 1; i < n; i++) s.Locs[i] = LocName(RoutineLoc[i]);
                return s;
            }
        }

        private static long[] Sized(long[] a, int n)
        {
            long[] r = new long[n];
            Array.Copy(a, r, Math.Min(n, a.Length));
            return r;
        }

        private static string LocName(int loc)
        {
            // -1 means the routine was not placed in the current pass and shows as an empty
            // string.
            if (loc < 0) return "";
            int page = loc & 0xFFFF;
            switch (loc >> 16)
            {
                case 1: return "48K";
                case 2: return "ROM";
                case 4: return "MB03 " + page;
                case 5: return "ELEM " + page;
                case 6: return "EROM " + page;
                case 7: return "DivIDE " + page;
                // Kinds 0 and 3, and any kind above 7, are shown as a plain page number.
                default: return "PG " + page;
            }
        }
    }
}
