using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace LordeNo.Tests
{
	// The editor window is driven through its menus, buttons and text boxes; the text surface (AsmE,
	// internal) and the few private steps with no control of their own are reached by reflection.
	public class EditorTests
	{
		const BindingFlags BF = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

		static object Get(object o, string name) => o.GetType().GetField(name, BF).GetValue(o);
		static object Call(object o, string name, params object[] a) =>
			o.GetType().GetMethods(BF).First(m => m.Name == name && m.GetParameters().Length == a.Length).Invoke(o, a);
		static string Text(AssemblerEditor ed) => (string)Get(Get(ed, "ERT"), "TextTemp");
		static T Find<T>(Form f, string name) where T : Control => (T)f.Controls.Find(name, true)[0];
		static ToolStripMenuItem Item(AssemblerEditor ed, string name) =>
			Find<MenuStrip>(ed, "menu_AsmEditor").Items.Cast<ToolStripItem>().OfType<ToolStripMenuItem>()
				.SelectMany(i => i.DropDownItems.OfType<ToolStripMenuItem>()).First(i => i.Name == name);

		static string NewProject(params (string name, string text)[] files)
		{
			string dir = Path.Combine(Path.GetTempPath(), "asmprj" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			foreach (var f in files) File.WriteAllText(Path.Combine(dir, f.name), f.text);
			return dir + Path.DirectorySeparatorChar;
		}

		// The editor opens on LnxCompiler.ProjectPath (main.asm), as the main window starts it.
		static AssemblerEditor Open(string projectPath)
		{
			LnxCompiler.ProjectPath = projectPath;
			LnxCompiler.EditedModule = "";
			var ed = new AssemblerEditor();
			ZXspectrumForm.AsmEditor_Window = ed;
			ed.Show();
			Application.DoEvents();
			return ed;
		}

		static void Type(AssemblerEditor ed, string keys)
		{
			object ert = Get(ed, "ERT");
			foreach (char c in keys) Call(ert, "InsertKey", c);
		}

		[Fact]
		public void ModuleEditedSavedAndReadBackAfterReopeningFromRecentList()
		{
			string prj = NewProject(("main.asm", "; main\n\torg 32768\n"), ("gfx.asm", "; gfx\n"));
			var ed = Open(prj);
			try
			{
				Assert.Equal("; main\n\torg 32768\n", Text(ed));
				object ert = Get(ed, "ERT");
				ert.GetType().GetField("CursorPosition").SetValue(ert, Text(ed).Length);
				Call(ert, "ClearSelection");
				Type(ed, "\tret");
				Item(ed, "saveProjectToolStripMenuItem").PerformClick();
				Assert.Equal("; main\n\torg 32768\n\tret", File.ReadAllText(prj + "main.asm"));

				// Opening another module saves this one first; a double click in the tree opens it.
				var tree = Find<TreeView>(ed, "treeView1");
				Assert.Equal(new[] { "main.asm", "gfx.asm" }, tree.Nodes["ASM"].Nodes.Cast<TreeNode>().Select(n => n.Text));
				Call(ed, "EditModule", "gfx.asm");
				Assert.Equal("; gfx\n", Text(ed));

				Item(ed, "closeProjectToolStripMenuItem").PerformClick();
				Assert.Equal("", Text(ed));
				Call(ed, "AddRecentProject", prj);
				var recent = Find<MenuStrip>(ed, "menu_AsmEditor").Items.OfType<ToolStripMenuItem>().First(i => i.Text == "File")
					.DropDownItems.OfType<ToolStripMenuItem>().First(i => i.Name == "recentProjectsToolStripMenuItem");
				recent.DropDownItems[0].PerformClick();
				Assert.Equal("; main\n\torg 32768\n\tret", Text(ed));
			}
			finally { ed.Close(); }
		}
	}
}
