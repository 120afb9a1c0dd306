using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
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
		public void ModuleEditedSavedClosedAndOpenedAgain()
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
				Assert.False(Find<TreeView>(ed, "treeView1").Enabled);
				// What File > Open and the recent list run once the project folder is chosen.
				Call(ed, "OpenProjectFromPath", prj);
				Assert.Equal("; main\n\torg 32768\n\tret", Text(ed));

				// With the project folder gone the module cannot be saved, and closing keeps it open.
				Directory.Delete(prj, true);
				Item(ed, "closeProjectToolStripMenuItem").PerformClick();
				Assert.Equal("; main\n\torg 32768\n\tret", Text(ed));
				Directory.CreateDirectory(prj);
			}
			finally { ed.Close(); }
		}
		// Typing groups into undo steps at punctuation; undo and redo walk them, and a module's
		// history survives editing another module in between.
		[Fact]
		public void UndoRedoStepsAndModuleHistoryKeptAcrossModuleSwitch()
		{
			var ed = Open(NewProject(("main.asm", "nop"), ("other.asm", "; o\n")));
			try
			{
				object ert = Get(ed, "ERT");
				ert.GetType().GetField("CursorPosition").SetValue(ert, 3);
				Call(ert, "ClearSelection");
				Type(ed, "\tld,1");
				Item(ed, "undoToolStripMenuItem1").PerformClick();
				Assert.Equal("nop\tld", Text(ed));
				Item(ed, "undoToolStripMenuItem1").PerformClick();
				Item(ed, "undoToolStripMenuItem1").PerformClick();
				Assert.Equal("nop", Text(ed));
				Item(ed, "redoToolStripMenuItem").PerformClick();
				Item(ed, "redoToolStripMenuItem").PerformClick();
				Item(ed, "redoToolStripMenuItem").PerformClick();
				Assert.Equal("nop\tld,1", Text(ed));

				Call(ed, "EditModule", "other.asm");
				Call(ed, "EditModule", "main.asm");
				Assert.Equal("nop\tld,1", Text(ed));
				Item(ed, "undoToolStripMenuItem1").PerformClick();
				Assert.Equal("nop\tld", Text(ed));

				// A triple click on the last line selects one past the text (the line's "\n").
				ert.GetType().GetField("SelectionStart").SetValue(ert, 0);
				ert.GetType().GetField("SelectionEnd").SetValue(ert, Text(ed).Length + 1);
				Type(ed, "\b");
				Assert.Equal("", Text(ed));
			}
			finally { ed.Close(); }
		}

		// After File > Open, typing and undoing it brings back the text as it was opened.
		[Fact]
		public void UndoReturnsToTheTextOfAnOpenedProject()
		{
			var ed = Open(NewProject(("main.asm", "; first\n")));
			try
			{
				string prj = NewProject(("main.asm", "nop"));
				Call(ed, "OpenProjectFromPath", prj);
				object ert = Get(ed, "ERT");
				ert.GetType().GetField("CursorPosition").SetValue(ert, 3);
				Call(ert, "ClearSelection");
				Type(ed, "\tld");
				Assert.Equal("nop\tld", Text(ed));
				for (int i = 0; i < 3; i++) Item(ed, "undoToolStripMenuItem1").PerformClick();
				Assert.Equal("nop", Text(ed));
			}
			finally { ed.Close(); }
		}

		// Search selects the next hit, Replace changes only that one, Replace All the rest, leaving
		// hits after a ';' unless comments are included.
		[Fact]
		public void SearchReplaceAndReplaceAll()
		{
			var ed = Open(NewProject(("main.asm", "; s\n\tld a,b\n\tLD A,c ; ld a\n\tld a,d\n")));
			try
			{
				Item(ed, "findReplaceToolStripMenuItem").PerformClick();
				Find<TextBox>(ed, "textBox_Search").Text = "ld a";
				Find<TextBox>(ed, "textBoxReplace").Text = "ld b";
				Find<Button>(ed, "SearchButton").PerformClick();
				Find<Button>(ed, "Replacebutton1").PerformClick();
				Assert.Equal("; s\n\tld b,b\n\tLD A,c ; ld a\n\tld a,d\n", Text(ed));

				Find<TextBox>(ed, "textBoxReplace").Text = "ld\\te";
				Find<Button>(ed, "button_ReplaceAll").PerformClick();
				Assert.Equal("; s\n\tld b,b\n\tld\te,c ; ld a\n\tld\te,d\n", Text(ed));
				Assert.Equal("2 replaced", Find<Label>(ed, "SearchStatuslabel").Text);

				Find<CheckBox>(ed, "checkBox_InclComments").Checked = true;
				Find<Button>(ed, "button_ReplaceAll").PerformClick();
				Assert.Equal("; s\n\tld b,b\n\tld\te,c ; ld\te\n\tld\te,d\n", Text(ed));
				Item(ed, "undoToolStripMenuItem1").PerformClick();
				Assert.Equal("; s\n\tld b,b\n\tld\te,c ; ld a\n\tld\te,d\n", Text(ed));

				// Replace & Find goes on after the replaced text, also when it is longer.
				object ert = Get(ed, "ERT");
				ert.GetType().GetField("SelectionStart").SetValue(ert, 0);
				Find<TextBox>(ed, "textBox_Search").Text = "b";
				Find<TextBox>(ed, "textBoxReplace").Text = "bbb";
				Find<Button>(ed, "SearchButton").PerformClick();
				Find<Button>(ed, "Replacebutton2").PerformClick();
				Find<Button>(ed, "Replacebutton2").PerformClick();
				Assert.Equal("; s\n\tld bbb,bbb\n\tld\te,c ; ld a\n\tld\te,d\n", Text(ed));
			}
			finally { ed.Close(); }
		}
		// Build from the Debug menu assembles the project (the editor's timer starts the compiler);
		// F9 on a line then puts a PC breakpoint at that line's address and marks the line, and a
		// second F9 takes both away.
		[Fact]
		public void BreakpointToggledOnLineLandsAtItsAddress()
		{
			InstructionTable.LoadInstruction();
			AssemblerTests.Start48K();
			Z80.BreakPoints = Array.Empty<BreakPointDef>();
			LnxCompiler.AutoOutput2file = false;
			Z80.StartWithReset = true;
			var ed = Open(NewProject(("main.asm", "\torg 32768\nstart:\tld a,1\n\tcall sub\n\tret\nsub:\tinc a\n\tret\n")));
			try
			{
				LnxCompiler.Labels = new NavestiDef[0];
				Item(ed, "buildToolStripMenuItem").PerformClick();
				var sw = System.Diagnostics.Stopwatch.StartNew();
				while ((LnxCompiler.Labels.Length == 0 || LnxCompiler.Progress) && sw.ElapsedMilliseconds < 20000)
				{
					Application.DoEvents();
					Thread.Sleep(10);
				}
				Assert.Equal(0x8006, LnxCompiler.NavestiHodnotuVvyhledat("sub"));

				object ert = Get(ed, "ERT");
				ert.GetType().GetField("CursorPosition").SetValue(ert, (int)Call(ert, "GetFirstCharIndexFromLine", 4));
				Item(ed, "addRemoveBreakpointToolStripMenuItem").PerformClick();
				var bp = Assert.Single(Z80.BreakPoints);
				Assert.Equal(new[] { 0x8006, 0x8006, 0 }, new[] { bp.ValueRangeFrom, bp.ValueRangeTo, bp.Device });
				Assert.Equal(Z80.RegisterType.PC, bp.RegisterId);
				Assert.StartsWith("\torg 32768\nstart:\tld a,1\n\tcall sub\n\tret\n●sub:", Text(ed));

				Item(ed, "addRemoveBreakpointToolStripMenuItem").PerformClick();
				Assert.Empty(Z80.BreakPoints);
				Assert.DoesNotContain("●", Text(ed));

				// A marker on the org line, before any address, is built past.
				ert.GetType().GetField("CursorPosition").SetValue(ert, 0);
				Item(ed, "addRemoveBreakpointToolStripMenuItem").PerformClick();
				Assert.StartsWith("●\torg 32768\n", Text(ed));
				LnxCompiler.Labels = new NavestiDef[0];
				Item(ed, "buildToolStripMenuItem").PerformClick();
				sw.Restart();
				while ((LnxCompiler.Labels.Length == 0 || LnxCompiler.Progress) && sw.ElapsedMilliseconds < 20000)
				{
					Application.DoEvents();
					Thread.Sleep(10);
				}
				Assert.True(LnxCompiler.ProgramCompiledOK);
				Assert.Empty(Z80.BreakPoints);
			}
			finally { ed.Close(); }
		}
	}
}
