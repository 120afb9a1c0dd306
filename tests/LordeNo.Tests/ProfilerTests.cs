using System;
using Xunit;

namespace LordeNo.Tests
{
    public class ProfilerTests
    {
        // The assembler tells the profiler which routine owns each byte; the CPU thread then counts main's two calls of sub.
        [Fact]
        public void CallIntoRoutineIsCountedPerRoutineAndInCallTree()
        {
            AssemblerTests.Assemble(AssemblerTests.Project("main.asm",
                "\torg 32768\nmain:\tld sp,49152\n\tcall sub\n\tcall sub\nstop:\tjr stop\nsub:\tnop\n\tnop\n\tret\n"));
            Assert.True(LnxCompiler.ProgramCompiledOK);
            Z80.PC = (ushort)LnxCompiler.NavestiHodnotuVvyhledat("main");
            Profiler.Reset();
            Profiler.Enabled = true;
            Machine.RunToBreakpoint(LnxCompiler.NavestiHodnotuVvyhledat("stop"));
            Profiler.Enabled = false;

            Profiler.Snap s = Profiler.Snapshot();
            int main = Array.IndexOf(s.Names, "main"), sub = Array.IndexOf(s.Names, "sub");
            Assert.Equal(2, s.Entries[sub]);
            Assert.Equal(2 * (4 + 4 + 10), s.Tacts[sub]);
            Assert.Equal(10 + 17 + 17, s.Tacts[main]);
            int node = Array.IndexOf(s.NodeRoutine, sub);
            Assert.Equal(main, s.NodeRoutine[s.NodeParent[node]]);
            Assert.Equal(2, s.NodeCalls[node]);
            Assert.Equal("48K", s.Locs[sub]);
        }

        // A rebuild moves sub from RAM page 1 to page 3 of the 128K: its RAM column follows.
        [Fact]
        public void RoutineLocationFollowsTheLastBuild()
        {
            foreach (int page in new[] { 1, 3 })
            {
                AssemblerTests.Assemble(AssemblerTests.Project("main.asm",
                    "#rampage " + page + "\n\torg 0xC000\nsub:\tnop\n\tret\n"), ULA.ModelSpectrum128);
                Assert.True(LnxCompiler.ProgramCompiledOK);
                Profiler.Snap s = Profiler.Snapshot();
                Assert.Equal("PG " + page, s.Locs[Array.IndexOf(s.Names, "sub")]);
            }
        }
    }
}
