using Xunit;

namespace LordeNo.Tests
{
    [Collection("Z80")]
    public class ProfilerTests
    {
        [Fact]
        public void CallIntoRoutineIsCountedPerRoutineAndInCallTree()
        {
            Machine.Start48K();
            Machine.Load(0x8100, 0x00, 0x00, 0xC9);                               // sub: NOP : NOP : RET
            Machine.Load(0x8000, 0x31, 0x00, 0xC0, 0xCD, 0x00, 0x81, 0xCD, 0x00, 0x81, 0x18, 0xFE);   // main
            int loc = Profiler.LocCode(1, 0);
            Profiler.BeginPass();                                                 // as the assembler notes written bytes
            int main = Profiler.GetId("main"), sub = Profiler.GetId("sub");
            for (int a = 0x8000; a < 0x800B; a++) Profiler.NoteAddr(main, a, loc);
            for (int a = 0x8100; a < 0x8103; a++) Profiler.NoteAddr(sub, a, loc);
            Profiler.FinishRoutines();
            Profiler.Reset();
            Profiler.Enabled = true;
            Machine.RunToBreakpoint(0x8009);
            Profiler.Enabled = false;

            Profiler.Snap s = Profiler.Snapshot();
            Assert.Equal(2, s.Entries[sub]);
            Assert.Equal(2 * (4 + 4 + 10), s.Tacts[sub]);
            Assert.Equal(10 + 17 + 17, s.Tacts[main]);
            int node = System.Array.IndexOf(s.NodeRoutine, sub);
            Assert.Equal(main, s.NodeRoutine[s.NodeParent[node]]);
            Assert.Equal(2, s.NodeCalls[node]);
            Assert.Equal("sub", s.Names[sub]);
            Assert.Equal("48K", s.Locs[sub]);
        }
    }
}
