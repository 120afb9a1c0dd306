using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace LordeNo.Tests
{
	public class ToolWindowTests
	{
		// A build's Output folder goes through the package creator's Save Package button; the save
		// dialog is accepted with its proposed <project>.app and the written file is read back.
		[Fact]
		public void PackageCreator_WritesHeaderModulesAndRunRecord()
		{
			string root = Path.Combine(Path.GetTempPath(), "lnxpkg" + Guid.NewGuid().ToString("N"));
			string output = Path.Combine(root, "Output");
			Directory.CreateDirectory(output);
			var rnd = new Random(1);
			byte[] noise = new byte[300];
			rnd.NextBytes(noise);
			byte[] screen = new byte[0x4000];
			rnd.NextBytes(screen);
			File.WriteAllBytes(Path.Combine(output, "ELEM PG3 (0, 8192).bin"), new byte[8192]);
			File.WriteAllBytes(Path.Combine(output, "ZX128 PG1 (49152, 300).bin"), noise);
			File.WriteAllBytes(Path.Combine(output, "ZX48 (24576, 16384).bin"), screen);
			File.WriteAllText(Path.Combine(output, "Config.txt"), "PC=100\nSETSP=1\nSP=65000\nIM2=1\nIREG=254\nEI=1\n");
			File.WriteAllText(Path.Combine(output, "ENT.txt"), "32768");
			Element.buildDateTime = new DateTime(2024, 3, 9);

			string app = Path.Combine(root, "Game.app");
			using (var form = new PackageCreatorForm(output, "Game"))
			{
				form.Show();
				var status = ((StatusStrip)form.Controls.Find("statusStrip1", true)[0]).Items["toolStripStatusLabel_Status"];
				var accept = new Timer { Interval = 200 };
				accept.Tick += (s, e) =>
				{
					foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.AcceptButton != null).ToList())
						f.AcceptButton.PerformClick();
				};
				accept.Start();
				((Button)form.Controls.Find("button_SavePackage", true)[0]).PerformClick();
				var sw = Stopwatch.StartNew();
				while (!status.Text.StartsWith("Package saved") && !status.Text.StartsWith("Error") && sw.ElapsedMilliseconds < 20000)
					Application.DoEvents();
				accept.Stop();
				Assert.StartsWith("Package saved", status.Text);
			}

			var r = new BinaryReader(new MemoryStream(File.ReadAllBytes(app)));
			Assert.Matches(@"^LnxPckg v1\.1 \d{4}-\d{2}-\d{2}$", Encoding.UTF8.GetString(r.ReadBytes(23)));
			Assert.Equal(0, r.ReadByte());
			Assert.Equal(5, r.ReadUInt16());                         // 4 modules + run record
			Assert.Equal((24 << 9) + (3 << 5) + 9, r.ReadUInt16());  // build date stamp
			Assert.Equal(4, r.ReadUInt16());                         // URAM: ELEM page 3 + 1

			// ELEM first, then ZX128 pages by number; the ZX48 image is split to banks 5 and 2.
			// Only the zeros pack smaller, so only they are stored compressed (type + 1).
			var expect = new[] {
				new { Type = 5, Page = 3, Start = 0, Data = new byte[8192] },
				new { Type = 2, Page = 1, Start = 49152, Data = noise },
				new { Type = 2, Page = 2, Start = 0, Data = screen.Skip(0x2000).ToArray() },
				new { Type = 2, Page = 5, Start = 0x2000, Data = screen.Take(0x2000).ToArray() } };
			foreach (var m in expect)
			{
				Assert.Equal(m.Type, r.ReadByte());
				Assert.Equal(m.Page, r.ReadUInt16());
				Assert.Equal(m.Start, r.ReadUInt16());
				int stored = r.ReadUInt16();
				Assert.Equal(m.Data.Length, r.ReadUInt16());
				byte[] data = r.ReadBytes(stored);
				if (m.Type == 5)
					Assert.True(stored < m.Data.Length);
				else
					Assert.Equal(m.Data, data);
			}

			// Run record: 0x01, PC from ENT.txt over Config's PC, 0, flags SP|IM2|EI, I, 0, SP.
			Assert.Equal(new byte[] { 0x01, 0x00, 0x80, 0x00, 0x07, 254, 0x00, 0xE8, 0xFD }, r.ReadBytes(9));
			Assert.Equal(r.BaseStream.Length, r.BaseStream.Position);
			Directory.Delete(root, true);
		}
	}
}
