/*
 * Window positions are packed as X in the low 16 bits and Y in the high 16 bits, with X in two's
 * complement, so (-10, 20) becomes 0x0014FFF6 and decodes back unchanged, and sizes round-trip the
 * same way.
 */
using System.Drawing;
using Xunit;

namespace LordeNo.Tests
{
    public class WindowPositionTests
    {
        [Fact]
        public void EditorPositionOnALeftMonitorSurvivesTheSetting()
        {
            uint packed = WindowPositionHelper.EncodePosition(new Point(-10, 20));
            Assert.Equal(0x0014FFF6u, packed);
            Assert.Equal(new Point(-10, 20), WindowPositionHelper.DecodePosition(packed));
            Assert.Equal(new Size(890, 300), WindowPositionHelper.DecodeSize(WindowPositionHelper.EncodeSize(new Size(890, 300))));
        }
    }
}
