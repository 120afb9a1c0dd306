/*
 * A Windows Forms window that shows Z80 profiler results, either as a flat list of routines or as
 * a call tree. Once a second a timer calls RefreshData. It takes a Profiler snapshot and, for the
 * windowed modes, subtracts an earlier snapshot kept in history. It then rescales the counts and
 * builds rows, which SetShown feeds to a virtual ListView. Sorting, tree expansion, selection and
 * scroll position live in sortCol/sortDesc, expanded and shown, and are kept across refreshes. The
 * window turns the profiler on when it loads and off when it closes.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace LordeNo
{
	public class Profiler_window : Form
	{
		/// <summary>
		/// The single open window; ShowWindow reuses it until it is disposed, and FormClosed clears
		/// it.
		/// </summary>
		private static Profiler_window Instance;

		// авторазворот дерева выполняется однажды, при первом непустом замере, и больше не перезаписывает выбор пользователя
		private bool autoExpanded;

		private TreeData tree;

		private System.ComponentModel.IContainer components;
		private Panel panelTop;
		private Button btnStartStop;
		private Button btnReset;
		private ComboBox cmbMode;
		private CheckBox chkFreeze;
		private CheckBox chkIgnoreHalt;
		private ComboBox cmbView;
		private Button btnExpand;
		private Button btnCollapse;
		private ListView lv;
		private ColumnHeader colRoutine;
		private ColumnHeader colRam;
		private ColumnHeader colTstates;
		private ColumnHeader colPercent;
		private ColumnHeader colEntries;
		private ColumnHeader colPerEntry;
		private ColumnHeader colOrder;
		private Timer tmr;

		// снимок дерева последнего замера (индексируется по node_id)
		private class TreeData
		{
			public int[] Parent;
			public int[] Routine;
			/// <summary>
			/// Subtree totals: each node's own time plus all its descendants', built bottom-up in
			/// RefreshData.
			/// </summary>
			public long[] Total;
			/// <summary>
			/// The node's own T-states, after delta, scaling and the optional HALT merge.
			/// </summary>
			public long[] Self;
			public long[] Calls;
			public string[] Names;
			public string[] Locs;
			/// <summary>
			/// Child node ids for each node, rebuilt from Parent; node 0 is the invisible root
			/// whose children form the top level.
			/// </summary>
			public System.Collections.Generic.List<int>[] Kids;
			public long Sum;
			/// <summary>
			/// DMA-type rows with NodeId −1; AddKids adds them only beside the root's children.
			/// </summary>
			public System.Collections.Generic.List<Row> Extra = new System.Collections.Generic.List<Row>();
		}

		public static void ShowWindow()
		{
			if (Instance == null || Instance.IsDisposed)
			{
				Instance = new Profiler_window();
				Instance.Show();
			}
			else
			{
				if (Instance.WindowState == FormWindowState.Minimized)
					Instance.WindowState = FormWindowState.Normal;
				Instance.Activate();
			}
		}

		private bool TreeMode
		{
			get { return cmbView.SelectedIndex == 1; }
		}

		public Profiler_window()
		{
			InitializeComponent();
			cmbMode.SelectedIndex = 0;
			colOrder.Width = 0;          // колонка Order видна только в дереве
			UpdateHeaders();
			// DoubleBuffered is protected on ListView, so it is set through reflection; any
			// failure is ignored and the list simply draws unbuffered.
			try { typeof(ListView).GetProperty("DoubleBuffered", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(lv, true, null); } catch { }
		}

		private void Profiler_window_Load(object sender, EventArgs e)
		{
			// Changing the index from −1 to 0 raises cmbView_SelectedIndexChanged, which sets up
			// the column layout and runs the first refresh.
			cmbView.SelectedIndex = 0;
			tmr.Start();
			// The profiler runs only while this window is open; FormClosed switches it off again.
			Profiler.Enabled = true;
		}

		private void tmr_Tick(object sender, EventArgs e)
		{
			RefreshData();
		}

		private void cmbMode_SelectedIndexChanged(object sender, EventArgs e)
		{
			history.Clear();
			RefreshData();
		}

		private void chkFreeze_CheckedChanged(object sender, EventArgs e)
		{
			// While frozen, RefreshData returns early. On unfreeze the old history is dropped, so
			// the first window is not measured against a snapshot taken before the freeze.
			if (chkFreeze.Checked) return;
			history.Clear();
			RefreshData();
		}

		private void Profiler_window_FormClosed(object sender, FormClosedEventArgs e)
		{
			tmr.Stop();
			Profiler.Enabled = false;
			if (Instance == this) Instance = null;
		}

		private void btnStartStop_Click(object sender, EventArgs e)
		{
			Profiler.Enabled = !Profiler.Enabled;
			btnStartStop.Text = Profiler.Enabled ? "Stop" : "Start";
			// Clearing history means the next delta starts from the first snapshot after the
			// toggle, not from one taken before the pause.
			history.Clear();
		}

		private void btnReset_Click(object sender, EventArgs e)
		{
			// A full reset also forgets tree expansion and re-arms the one-time auto-expand for
			// the next non-empty sample.
			Profiler.Reset();
			history.Clear();
			expanded.Clear();
			autoExpanded = false;
			tree = null;
			shown = new System.Collections.Generic.List<Row>();
			lv.VirtualListSize = 0;
			RefreshData();
		}

		private void UpdateHeaders()
		{
			string[] names = TreeMode ? ColNamesTree : ColNames;
			for (int i = 0; i < lv.Columns.Count && i < names.Length; i++)
				lv.Columns[i].Text = names[i] + (i == sortCol ? (sortDesc ? " ▼" : " ▲") : "");
		}

		private void lv_ColumnClick(object sender, ColumnClickEventArgs e)
		{
			if (e.Column == sortCol) sortDesc = !sortDesc;
			else
			{
				sortCol = e.Column;
				// Numeric columns start descending and text columns ascending. Order (6) starts
				// ascending, so nodes appear in id order. Clicking the current column only flips
				// the direction.
				sortDesc = e.Column >= 2 && e.Column != 6;   // цифровые колонки по убыванию с первого клика
			}
			UpdateHeaders();
			// Tree rows must be rebuilt so that each sibling group is sorted on its own. The flat
			// list can just be re-sorted from the rows already shown.
			if (TreeMode) { SetShown(BuildTreeRows()); return; }
			SetShown(Arrange(new List<Row>(shown)));
		}

		private void cmbView_SelectedIndexChanged(object sender, EventArgs e)
		{
			btnExpand.Visible = btnCollapse.Visible = TreeMode;
			colOrder.Width = TreeMode ? 60 : 0;
			// Order is hidden (width 0) in list view, so a sort on it falls back to T-states
			// descending.
			if (!TreeMode && sortCol == 6) { sortCol = 2; sortDesc = true; }
			UpdateHeaders();
			history.Clear();
			tree = null;
			shown = new System.Collections.Generic.List<Row>();
			lv.VirtualListSize = 0;
			RefreshData();
		}

		private void btnExpand_Click(object sender, EventArgs e)
		{
			if (tree == null) return;
			// Node 0 is the root and is never drawn, so expansion starts at 1; only nodes with
			// children are added.
			for (int i = 1; i < tree.Kids.Length; i++)
				if (tree.Kids[i].Count > 0) expanded.Add(i);
			SetShown(BuildTreeRows());
		}

		private void btnCollapse_Click(object sender, EventArgs e)
		{
			expanded.Clear();
			SetShown(BuildTreeRows());
		}

		// null — переключить; иначе — привести к заданному состоянию
		private void ToggleRow(int idx, bool? open)
		{
			// With open = null the row toggles; with a value it acts only when the current state
			// differs. That makes Right on an open node and Left on a closed node do nothing.
			if (idx < 0 || idx >= shown.Count) return;
			Row r = shown[idx];
			if (r.NodeId < 0 || !r.HasKids) return;
			bool cur = expanded.Contains(r.NodeId);
			if (open.HasValue && open.Value == cur) return;
			if (cur) expanded.Remove(r.NodeId); else expanded.Add(r.NodeId);
			SetShown(BuildTreeRows());
		}

		// клик по треугольнику разворота (стрелки доступны и с клавиатуры)
		private void lv_MouseDown(object sender, MouseEventArgs e)
		{
			if (!TreeMode) return;
			ListViewHitTestInfo h = lv.HitTest(e.Location);
			if (h.Item == null) return;
			int idx = h.Item.Index;
			if (idx < 0 || idx >= shown.Count) return;
			Row r = shown[idx];
			if (r.NodeId < 0 || !r.HasKids) return;
			int colLeft = h.Item.GetBounds(ItemBoundsPortion.Label).Left;
			// колонка 0 (Routine): сначала отступ, затем треугольник, дальше — имя
			string pre = new string(' ', r.Depth * 3) + "▼";
			int wPre = TextRenderer.MeasureText(pre, lv.Font, new System.Drawing.Size(1000, 100), TextFormatFlags.NoPadding).Width;
			if (e.X <= colLeft + wPre + 2) ToggleRow(idx, null);   // до конца символа-треугольника + небольшой люфт
		}

		// стрелки разворачивания: вправо — открыть, влево — закрыть
		private void lv_KeyDown(object sender, KeyEventArgs e)
		{
			if (!TreeMode || lv.SelectedIndices.Count == 0) return;
			int idx = lv.SelectedIndices[0];
			if (e.KeyCode == Keys.Right) { ToggleRow(idx, true); e.Handled = true; }
			else if (e.KeyCode == Keys.Left) { ToggleRow(idx, false); e.Handled = true; }
		}

		// ---------- вкладка «Дерево»: рекурсивное построение (Row/CompareRows/Arrange/SetShown — ниже) ----------
		private Row MakeNodeRow(int n, int depth)
		{
			TreeData td = tree;
			int r = td.Routine[n];
			bool hasK = false;
			List<int> kids = td.Kids[n];
			// HasKids counts only children with positive totals. This matches the filter in
			// AddKids, so a glyph appears only when opening the node would add rows.
			foreach (int ci in kids) if (td.Total[ci] > 0) { hasK = true; break; }
			Row row = new Row();
			// A routine index of 0 or less marks time outside known routines. An index past the
			// names table shows "?" instead of throwing.
			row.Name = r <= 0 ? "[Z80 outside routines]" : (r < td.Names.Length ? td.Names[r] : "?");
			row.Loc = (r <= 0 || r >= td.Locs.Length) ? "" : (td.Locs[r] ?? "");
			row.Tacts = td.Total[n];
			row.Self = td.Self[n];
			row.Entries = td.Calls[n];
			// The percentage is of the whole sample sum, not of the parent; for example, 350,000
			// of 3,500,000 gives 10.0.
			row.Pct = td.Sum > 0 ? 100.0 * td.Total[n] / td.Sum : 0;
			row.NodeId = n;
			row.Depth = depth;
			row.HasKids = hasK;
			row.Special = (r <= 0);
			return row;
		}

		private void AddKids(int parent, int depth, List<Row> res)
		{
			TreeData td = tree;
			List<Row> lv2 = new List<Row>();
			// Zero-time children are hidden, so the tree shows only what ran in the current
			// window.
			foreach (int ci in td.Kids[parent]) if (td.Total[ci] > 0) lv2.Add(MakeNodeRow(ci, depth));
			if (parent == 0) lv2.AddRange(td.Extra);   // DMA/FDMA/sDMA — только на верхнем уровне
			// Each sibling group is sorted on its own before its expanded children are inserted
			// under it. This keeps the depth-first order intact while sorting within levels.
			lv2.Sort(CompareRows);
			foreach (Row x in lv2)
			{
				res.Add(x);
				// Depth is capped at 400 to bound the recursion.
				if (x.NodeId >= 0 && x.HasKids && expanded.Contains(x.NodeId) && depth < 400)
					AddKids(x.NodeId, depth + 1, res);
			}
		}

		private List<Row> BuildTreeRows()
		{
			List<Row> res = new List<Row>();
			// Before the first tree refresh, and after a reset or view change, the tree is empty.
			if (tree == null) return res;
			AddKids(0, 0, res);
			return res;
		}

		private int CompareRows(Row a, Row b)
		{
			int c = 0;
			switch (sortCol)
			{
				case 0: c = string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase); break;
				case 1: c = string.Compare(a.Loc, b.Loc, StringComparison.OrdinalIgnoreCase); break;
				case 2:
				// Pct is Tacts divided by a common sum, so sorting by either gives the same order.
				case 3: c = a.Tacts.CompareTo(b.Tacts); break;       // «%» — по T-States, порядок строк тот же
				case 4: c = a.Entries.CompareTo(b.Entries); break;
				case 6: c = a.NodeId.CompareTo(b.NodeId); break;       // «Order» — по номеру узла
				// Column 5 means Self T-states in the tree and T-states per entry in the list. The
				// comparison follows whichever the column shows.
				case 5: c = TreeMode ? a.Self.CompareTo(b.Self) : a.PerEntry.CompareTo(b.PerEntry); break; // «Self T-states» / «T-states / entry»
			}
			if (sortDesc) c = -c;
			// Ties fall back to T-states descending, then name ascending. These come after the
			// sortDesc flip, so they keep the same direction whichever way the column is sorted.
			if (c == 0) c = b.Tacts.CompareTo(a.Tacts);
			if (c == 0) c = string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
			return c;
		}

		// Row — данные строки. Key — для сохранения выбора между замерами.
		// Pinned — строка без учёта сортировки уходит в конец ([unmapped]).
		private class Row
		{
			/// <summary>
			/// The text shown in column 0 and the double-click target. Special rows start with '['
			/// so that double-click can skip them.
			/// </summary>
			public string Name;
			public double Pct;
			public long Tacts;
			public long Entries;
			public bool Special;
			public bool Pinned;
			// Дерево: Depth — уровень отступа, HasKids — у строки есть потомки.
			// NodeId = индекс узла в tree.Total; −1 — строка без узла дерева.
			public string Key { get { return NodeId >= 0 ? "#" + NodeId : Name; } }
			/// <summary>
			/// Integer division, with 0 entries giving 0; for example, 1,000 T-states over 3
			/// entries shows 333.
			/// </summary>
			public long PerEntry { get { return Entries > 0 ? Tacts / Entries : 0; } }
			public string Loc = "";
			public int NodeId = -1;
			public int Depth;
			public bool HasKids;
			public long Self;       // собственные T-states узла
		}

		/// <summary>
		/// Pinned unmapped rows keep the order they were added in (busiest first) and always follow
		/// the sorted rows.
		/// </summary>
		private List<Row> Arrange(List<Row> rows)
		{
			List<Row> res = new List<Row>();
			List<Row> pinned = new List<Row>();
			foreach (Row r in rows)
			{
				if (r.Pinned) pinned.Add(r);
				else res.Add(r);
			}
			res.Sort(CompareRows);
			res.AddRange(pinned);
			return res;
		}

		private void SetShown(List<Row> rows)
		{
			string selName = null;
			// The selection is remembered by Key, "#id" for tree nodes and the name otherwise, so
			// it follows the same routine after the rows are rebuilt and re-sorted.
			if (lv.SelectedIndices.Count > 0 && lv.SelectedIndices[0] < shown.Count)
				selName = shown[lv.SelectedIndices[0]].Key;
			int topIdx = 0;                    // верхняя видимая строка — сохранить позицию между замерами
			// The index of the top row is kept and restored so the periodic refresh doesn't scroll
			// the view back to the top.
			try { if (lv.TopItem != null) topIdx = lv.TopItem.Index; } catch { }

			shown = rows;
			// VirtualListSize is set only when the count changes, because every assignment makes
			// the ListView reset its items.
			if (lv.VirtualListSize != rows.Count) lv.VirtualListSize = rows.Count;
			if (selName != null)
			{
				int idx = rows.FindIndex(x => x.Key == selName);
				lv.SelectedIndices.Clear();
				if (idx >= 0) lv.SelectedIndices.Add(idx);
			}
			if (topIdx > 0 && topIdx < rows.Count)
			{
				try { lv.TopItem = lv.Items[topIdx]; } catch { }
			}
			lv.Invalidate();                  // перерисовать строки из shown
		}

		private void lv_RetrieveVirtualItem(object sender, RetrieveVirtualItemEventArgs e)
		{
			List<Row> rows = shown;
			// The ListView may ask for an index outside the new list while its size is changing,
			// so a blank item is returned instead of throwing.
			if (e.ItemIndex < 0 || e.ItemIndex >= rows.Count)
			{
				e.Item = new ListViewItem("");
				return;
			}
			Row r = rows[e.ItemIndex];
			// Tree leaves get three spaces in place of a glyph so their names line up with the
			// names of siblings that have one.
			string glyph = r.NodeId >= 0 ? (r.HasKids ? (expanded.Contains(r.NodeId) ? "▼ " : "▶ ") : "   ") : "";
			string disp = r.NodeId >= 0 ? (new string(' ', r.Depth * 3) + glyph + r.Name) : r.Name;
			ListViewItem item = new ListViewItem(disp);
			// The percentage is stored as a double in Tag, so lv_DrawSubItem can size the bar
			// without parsing the text.
			item.Tag = r.Pct;   // для прогресс-бара в DrawSubItem
			item.SubItems.Add(r.Loc);
			item.SubItems.Add(r.Tacts.ToString("N0"));
			item.SubItems.Add(r.Pct.ToString("0.0") + " %");
			item.SubItems.Add(r.Entries > 0 ? r.Entries.ToString("N0") : "");
			// Column 5 matches CompareRows: Self for tree nodes, otherwise Tacts divided by
			// Entries, and blank when there are no entries.
			item.SubItems.Add(r.NodeId >= 0 ? r.Self.ToString("N0") : (r.Entries > 0 ? (r.Tacts / r.Entries).ToString("N0") : ""));
			item.SubItems.Add(r.NodeId >= 0 ? r.NodeId.ToString() : "");   // номер узла дерева
			if (r.Special) item.ForeColor = System.Drawing.Color.DimGray;
			e.Item = item;
		}

		private void lv_DrawColumnHeader(object sender, DrawListViewColumnHeaderEventArgs e)
		{
			e.DrawDefault = true;
		}

		/// <summary>
		/// The fill colour of the percentage bar in the "%" column.
		/// </summary>
		private readonly System.Drawing.SolidBrush barBrush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(255, 195, 130));

		private void lv_DrawSubItem(object sender, DrawListViewSubItemEventArgs e)
		{
			// все колонки, кроме «%», рисуются стандартно
			if (e.ColumnIndex != 3)
			{
				e.DrawDefault = true;
				return;
			}
			// колонка «%» (индекс 3): фон — прогресс-бар, поверх — подпись
			e.DrawBackground();
			double pct = (e.Item.Tag is double) ? (double)e.Item.Tag : 0.0;
			var r = e.Bounds;
			r.Inflate(-2, -2);
			// Bar width is proportional to the percentage, capped at 100. For example, a 130-pixel
			// column shrinks to 126 after Inflate(-2, -2), so 25 % gives 31 pixels.
			int w = (int)(r.Width * Math.Min(100.0, pct) / 100.0);
			if (w > 0)
				e.Graphics.FillRectangle(barBrush, r.X, r.Y, w, r.Height);
			TextRenderer.DrawText(e.Graphics, e.SubItem.Text, lv.Font, r, System.Drawing.Color.Black, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
		}

		// Double-click → go to the routine's label in the ASM editor
		private void lv_DoubleClick(object sender, EventArgs e)
		{
			if (lv.SelectedIndices.Count == 0) return;
			int idx = lv.SelectedIndices[0];
			if (idx < 0 || idx >= shown.Count) return;
			// Trim removes the indent and glyph in case a displayed name is passed. Names starting
			// with '[' are special rows with no label.
			string name = shown[idx].Name.Trim();
			if (string.IsNullOrEmpty(name) || name[0] == '[') return;     // special rows aren't routines
			if (ZXspectrumForm.AsmEditor_Window != null)
				ZXspectrumForm.AsmEditor_Window.GoToLabel(name);
		}

		// ---------- data ----------

		private static long[] Delta(long[] cur, long[] prev)
		{
			long[] r = new long[cur.Length];
			for (int i = 0; i < cur.Length; i++)
			{
				// A missing previous snapshot, or an array grown since then, counts from zero, so
				// the raw cumulative value is used.
				long p = (prev != null && i < prev.Length) ? prev[i] : 0;
				long d = cur[i] - p;
				r[i] = d < 0 ? 0 : d;    // если delta отрицательна, показываем 0
			}
			return r;
		}

		private static void Scale(long[] a, double k)
		{
			// Used in place to rescale every counter of a window by the same factor, rounding to
			// the nearest whole value.
			for (int i = 0; i < a.Length; i++)
				a[i] = (long)Math.Round(a[i] * k);
		}

		/// <summary>
		/// Header texts for list view. The seventh, blank entry matches the Order column, which is
		/// hidden in list view.
		/// </summary>
		private static readonly string[] ColNames = new string[] { "Routine", "RAM", "T-states", "%", "Entries", "T-states / entry", "" };
		private static readonly string[] ColNamesTree = new string[] { "Routine", "RAM", "Total T-states", "Total %", "Calls", "Self T-states", "Order" };

		/// <summary>
		/// Up to ten recent snapshots, one per timer tick, used as baselines for the "Last second"
		/// and "Last 10 seconds" deltas.
		/// </summary>
		private readonly List<Profiler.Snap> history = new List<Profiler.Snap>();
		private List<Row> shown = new List<Row>();       // полный список для виртуального ListView и сортировки

		private readonly HashSet<int> expanded = new HashSet<int>();   // развёрнутые узлы дерева — node_id, переживает переключение вида
		/// <summary>
		/// Column 2 (T-states) descending is the default sort; it is also the fallback when leaving
		/// tree view while sorted by Order.
		/// </summary>
		private int sortCol = 2; // totalT desc initially
		private bool sortDesc = true;

		private void RefreshData()
		{
			try
			{
				if (chkFreeze.Checked) return;
				if (!Profiler.Enabled) return;
				Profiler.Snap snap = Profiler.Snapshot();

				// Combo index 0 becomes a look-back of 1 snapshot and index 1 becomes 10. Index 2
				// gives 0, which means the cumulative totals are used without subtraction.
				int mode = cmbMode.SelectedIndex == 0 ? 1 : (cmbMode.SelectedIndex == 1 ? 10 : 0);
				long[] nowT = snap.Tacts, nowTHalt = snap.TactsHalt, nowE = snap.Entries, nowS = snap.Special;
				long[] nowU = snap.Unres, nowUHalt = snap.UnresHalt;
				long[] nowNT = snap.NodeSelf, nowNTHalt = snap.NodeSelfHalt, nowNC = snap.NodeCalls;

				if (mode > 0)
				{
					// The baseline is the snapshot mode ticks back, clamped to the oldest one. For
					// example, with 4 stored snapshots and mode 10 it is history[0].
					Profiler.Snap prevS = history.Count > 0
						? history[Math.Max(0, history.Count - mode)]
						: null;

					nowT = Delta(snap.Tacts, prevS?.Tacts);
					nowTHalt = Delta(snap.TactsHalt, prevS?.TactsHalt);
					nowE = Delta(snap.Entries, prevS?.Entries);
					nowS = Delta(snap.Special, prevS?.Special);
					nowU = Delta(snap.Unres, prevS?.Unres);
					nowUHalt = Delta(snap.UnresHalt, prevS?.UnresHalt);
					nowNT = Delta(snap.NodeSelf, prevS?.NodeSelf);
					nowNTHalt = Delta(snap.NodeSelfHalt, prevS?.NodeSelfHalt);
					nowNC = Delta(snap.NodeCalls, prevS?.NodeCalls);

					history.Add(snap);
					if (history.Count > 10) history.RemoveAt(0);

					long spans = 0;
					for (int i = 0; i < nowT.Length; i++) spans += nowT[i] + nowTHalt[i];
					// Index 0 of Special is left out of the span total; indices 1–3 are the DMA,
					// FDMA and sDMA counters used below.
					for (int i = 1; i < nowS.Length; i++) spans += nowS[i];
					double hz = ULA.Get_Hz();
					if (spans > 0 && hz > 0)
					{
						// All counters are rescaled so the window's span sums to the ULA.Get_Hz()
						// value. For example, 7,000,000 counted over two snapshots with hz
						// 3,500,000 gives k = 0.5.
						double k = hz / spans;
						Scale(nowT, k); Scale(nowTHalt, k); Scale(nowE, k); Scale(nowS, k);
						Scale(nowU, k); Scale(nowUHalt, k);
						Scale(nowNT, k); Scale(nowNTHalt, k); Scale(nowNC, k);   // дерево — та же сетка, что и список
					}
				}

				long total = 0;
				for (int i = 0; i < nowT.Length; i++) total += nowT[i] + nowTHalt[i];
				for (int i = 1; i < nowS.Length; i++) total += nowS[i];
				// An empty window keeps the previous rows on screen instead of clearing them, once
				// something has been shown.
				if (total == 0 && shown.Count > 0) return; // нет новых данных — оставить прежний список

				if (!chkIgnoreHalt.Checked)
				{
					// HALT time is merged after the emptiness check, so that check always counts
					// HALT time. Ticking Ignore HALT then only removes it from the displayed
					// figures and from sum.
					for (int i = 0; i < nowT.Length; i++) nowT[i] += nowTHalt[i];
					for (int i = 0; i < nowU.Length; i++) nowU[i] += nowUHalt[i];
				}
				if (!chkIgnoreHalt.Checked) for (int i = 0; i < nowNT.Length; i++) nowNT[i] += nowNTHalt[i];

				long sum = 0;
				for (int i = 0; i < nowT.Length; i++) sum += nowT[i];
				for (int i = 1; i < nowS.Length; i++) sum += nowS[i];

				// Режим Tree: дерево вызовов по текущей сетке
				if (TreeMode)
				{
					int nn = nowNT.Length;
					TreeData td = new TreeData();
					td.Parent = snap.NodeParent;
					td.Routine = snap.NodeRoutine;
					td.Self = nowNT;
					td.Calls = nowNC;
					td.Total = (long[])nowNT.Clone();     // итоги собираются снизу вверх по детям
					td.Names = snap.Names;
					td.Locs = snap.Locs;
					td.Sum = sum;
					td.Kids = new List<int>[nn];
					for (int i = 0; i < nn; i++) td.Kids[i] = new List<int>();
					// Walking from the highest id down works because every parent id is lower than
					// its child's. Each node's total is therefore complete before it is added to
					// its parent.
					for (int i = nn - 1; i >= 1; i--) td.Total[td.Parent[i]] += td.Total[i];   // i > Parent[i]
					for (int i = 1; i < nn; i++) td.Kids[td.Parent[i]].Add(i);
					// Indices 1–3 of Special are read directly, so the snapshot's Special array is
					// expected to hold at least four entries.
					if (nowS[1] > 0) td.Extra.Add(new Row { Name = "[DMA]", Tacts = nowS[1], Special = true });
					if (nowS[2] > 0) td.Extra.Add(new Row { Name = "[FDMA]", Tacts = nowS[2], Special = true });
					if (nowS[3] > 0) td.Extra.Add(new Row { Name = "[sDMA]", Tacts = nowS[3], Special = true });
					foreach (Row x in td.Extra) x.Pct = sum > 0 ? 100.0 * x.Tacts / sum : 0;
					tree = td;
					if (!autoExpanded && sum > 0)
					{
						// узлы с поддеревом не меньше 5 % открываются автоматически
						autoExpanded = true;
						// This runs once per reset or window lifetime. Subtrees worth at least
						// 1/20 of the sum are opened; for example, with a sum of 3,500,000 the
						// cutoff is 175,000.
						for (int i = 1; i < nn; i++) if (td.Kids[i].Count > 0 && td.Total[i] * 20 >= sum) expanded.Add(i);
					}
					SetShown(BuildTreeRows());
					return;
				}

				// Режим List: плоский список по рутинам
				string[] names = snap.Names;
				string[] locs = snap.Locs;
				var list = new List<Row>();
				for (int i = 1; i < names.Length; i++)
				{
					if (nowT[i] <= 0) continue;
					list.Add(new Row { Name = names[i], Loc = locs[i], Tacts = nowT[i], Entries = nowE[i] });
				}
				list.Sort((a, b) => b.Tacts.CompareTo(a.Tacts));
				// Only the 500 busiest routines are kept. Special rows are added after the cut, so
				// they are never dropped.
				if (list.Count > 500) list.RemoveRange(500, list.Count - 500);
				if (nowT.Length > 0 && nowT[0] > 0)
				{
					list.Add(new Row { Name = "[Z80 outside routines]", Tacts = nowT[0], Special = true });
					var idx = new List<int>();
					for (int i = 0; i < nowU.Length; i++) if (nowU[i] > 0) idx.Add(i);
					// Unmapped time is counted in 16-byte buckets, and the five busiest are shown.
					// Bucket 0x400, for example, is labelled 4000h-400Fh.
					idx.Sort((x, y) => nowU[y].CompareTo(nowU[x]));
					for (int k = 0; k < idx.Count && k < 5; k++)
					{
						int bk = idx[k];
						// Pinned keeps these rows after the sorted rows; the indent makes them
						// read as a breakdown of the outside-routines row above them.
						list.Add(new Row { Name = "   [unmapped] " + (bk * 16).ToString("X4") + "h-" + (bk * 16 + 15).ToString("X4") + "h", Tacts = nowU[bk], Special = true, Pinned = true });
					}
				}
				if (nowS[1] > 0) list.Add(new Row { Name = "[DMA]", Tacts = nowS[1], Special = true });
				if (nowS[2] > 0) list.Add(new Row { Name = "[FDMA]", Tacts = nowS[2], Special = true });
				if (nowS[3] > 0) list.Add(new Row { Name = "[sDMA]", Tacts = nowS[3], Special = true });
				foreach (Row r in list) r.Pct = sum > 0 ? 100.0 * r.Tacts / sum : 0;

				SetShown(Arrange(list));
			}
			catch
			{
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
				components.Dispose();
			base.Dispose(disposing);
		}

		/// <summary>
		/// Builds the controls. The ListView is virtual and owner-drawn, so its rows come from
		/// lv_RetrieveVirtualItem and the "%" cells are drawn by lv_DrawSubItem. The timer's 1000
		/// ms interval is the one-second step that the history look-back counts in.
		/// </summary>
		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Profiler_window));
			panelTop = new Panel();
			btnStartStop = new Button();
			btnReset = new Button();
			cmbMode = new ComboBox();
			chkFreeze = new CheckBox();
			chkIgnoreHalt = new CheckBox();
			cmbView = new ComboBox();
			btnExpand = new Button();
			btnCollapse = new Button();
			lv = new ListView();
			colRoutine = new ColumnHeader();
			colRam = new ColumnHeader();
			colTstates = new ColumnHeader();
			colPercent = new ColumnHeader();
			colEntries = new ColumnHeader();
			colPerEntry = new ColumnHeader();
			colOrder = new ColumnHeader();
			tmr = new Timer(components);
			panelTop.SuspendLayout();
			SuspendLayout();
			//
			// panelTop
			//
			panelTop.Controls.Add(btnStartStop);
			panelTop.Controls.Add(btnReset);
			panelTop.Controls.Add(cmbMode);
			panelTop.Controls.Add(chkFreeze);
			panelTop.Controls.Add(chkIgnoreHalt);
			panelTop.Controls.Add(cmbView);
			panelTop.Controls.Add(btnExpand);
			panelTop.Controls.Add(btnCollapse);
			panelTop.Dock = DockStyle.Top;
			panelTop.Location = new System.Drawing.Point(0, 0);
			panelTop.Name = "panelTop";
			panelTop.Size = new System.Drawing.Size(860, 36);
			panelTop.TabIndex = 1;
			//
			// btnStartStop
			//
			btnStartStop.Location = new System.Drawing.Point(6, 6);
			btnStartStop.Name = "btnStartStop";
			btnStartStop.Size = new System.Drawing.Size(70, 24);
			btnStartStop.TabIndex = 0;
			btnStartStop.Text = "Stop";
			btnStartStop.UseVisualStyleBackColor = true;
			btnStartStop.Click += new EventHandler(btnStartStop_Click);
			//
			// btnReset
			//
			btnReset.Location = new System.Drawing.Point(82, 6);
			btnReset.Name = "btnReset";
			btnReset.Size = new System.Drawing.Size(70, 24);
			btnReset.TabIndex = 1;
			btnReset.Text = "Reset";
			btnReset.UseVisualStyleBackColor = true;
			btnReset.Click += new EventHandler(btnReset_Click);
			//
			// cmbMode
			//
			cmbMode.DropDownStyle = ComboBoxStyle.DropDownList;
			cmbMode.FormattingEnabled = true;
			cmbMode.Items.AddRange(new object[] { "Last second", "Last 10 seconds", "Since reset" });
			cmbMode.Location = new System.Drawing.Point(160, 7);
			cmbMode.Name = "cmbMode";
			cmbMode.Size = new System.Drawing.Size(130, 23);
			cmbMode.TabIndex = 2;
			cmbMode.SelectedIndexChanged += new EventHandler(cmbMode_SelectedIndexChanged);
			//
			// chkFreeze
			//
			chkFreeze.AutoSize = true;
			chkFreeze.Location = new System.Drawing.Point(300, 9);
			chkFreeze.Name = "chkFreeze";
			chkFreeze.Size = new System.Drawing.Size(59, 19);
			chkFreeze.TabIndex = 3;
			chkFreeze.Text = "Freeze";
			chkFreeze.UseVisualStyleBackColor = true;
			chkFreeze.CheckedChanged += new EventHandler(chkFreeze_CheckedChanged);
			//
			// chkIgnoreHalt
			//
			chkIgnoreHalt.AutoSize = true;
			chkIgnoreHalt.Location = new System.Drawing.Point(375, 9);
			chkIgnoreHalt.Name = "chkIgnoreHalt";
			chkIgnoreHalt.Size = new System.Drawing.Size(92, 19);
			chkIgnoreHalt.TabIndex = 4;
			chkIgnoreHalt.Text = "Ignore HALT";
			chkIgnoreHalt.UseVisualStyleBackColor = true;
			//
			// cmbView
			//
			cmbView.DropDownStyle = ComboBoxStyle.DropDownList;
			cmbView.FormattingEnabled = true;
			cmbView.Items.AddRange(new object[] { "Routines", "Call graph" });
			cmbView.Location = new System.Drawing.Point(480, 7);
			cmbView.Name = "cmbView";
			cmbView.Size = new System.Drawing.Size(100, 23);
			cmbView.TabIndex = 5;
			cmbView.SelectedIndexChanged += new EventHandler(cmbView_SelectedIndexChanged);
			//
			// btnExpand
			//
			btnExpand.Location = new System.Drawing.Point(590, 6);
			btnExpand.Name = "btnExpand";
			btnExpand.Size = new System.Drawing.Size(80, 24);
			btnExpand.TabIndex = 6;
			btnExpand.Text = "Expand all";
			btnExpand.UseVisualStyleBackColor = true;
			btnExpand.Visible = false;
			btnExpand.Click += new EventHandler(btnExpand_Click);
			//
			// btnCollapse
			//
			btnCollapse.Location = new System.Drawing.Point(676, 6);
			btnCollapse.Name = "btnCollapse";
			btnCollapse.Size = new System.Drawing.Size(80, 24);
			btnCollapse.TabIndex = 7;
			btnCollapse.Text = "Collapse all";
			btnCollapse.UseVisualStyleBackColor = true;
			btnCollapse.Visible = false;
			btnCollapse.Click += new EventHandler(btnCollapse_Click);
			//
			// lv
			//
			lv.Columns.AddRange(new ColumnHeader[] { colRoutine, colRam, colTstates, colPercent, colEntries, colPerEntry, colOrder });
			lv.Dock = DockStyle.Fill;
			lv.FullRowSelect = true;
			lv.GridLines = true;
			lv.Location = new System.Drawing.Point(0, 36);
			lv.MultiSelect = false;
			lv.Name = "lv";
			lv.OwnerDraw = true;
			lv.Size = new System.Drawing.Size(860, 424);
			lv.TabIndex = 0;
			lv.UseCompatibleStateImageBehavior = false;
			lv.View = View.Details;
			lv.VirtualMode = true;
			lv.ColumnClick += new ColumnClickEventHandler(lv_ColumnClick);
			lv.DrawColumnHeader += new DrawListViewColumnHeaderEventHandler(lv_DrawColumnHeader);
			lv.DrawSubItem += new DrawListViewSubItemEventHandler(lv_DrawSubItem);
			lv.RetrieveVirtualItem += new RetrieveVirtualItemEventHandler(lv_RetrieveVirtualItem);
			lv.DoubleClick += new EventHandler(lv_DoubleClick);
			lv.KeyDown += new KeyEventHandler(lv_KeyDown);
			lv.MouseDown += new MouseEventHandler(lv_MouseDown);
			//
			// columns
			//
			colRoutine.Text = "Routine";
			colRoutine.Width = 220;
			colRam.Text = "RAM";
			colRam.Width = 100;
			colTstates.Text = "T-states";
			colTstates.TextAlign = HorizontalAlignment.Right;
			colTstates.Width = 100;
			colPercent.Text = "%";
			colPercent.Width = 130;
			colEntries.Text = "Entries";
			colEntries.TextAlign = HorizontalAlignment.Right;
			colEntries.Width = 80;
			colPerEntry.Text = "T-states / entry";
			colPerEntry.TextAlign = HorizontalAlignment.Right;
			colPerEntry.Width = 110;
			colOrder.Text = "Order";
			colOrder.TextAlign = HorizontalAlignment.Right;
			//
			// tmr
			//
			tmr.Interval = 1000;
			tmr.Tick += new EventHandler(tmr_Tick);
			//
			// Profiler_window
			//
			AutoScaleDimensions = new System.Drawing.SizeF(7f, 15f);
			AutoScaleMode = AutoScaleMode.Font;
			ClientSize = new System.Drawing.Size(860, 460);
			Controls.Add(lv);
			Controls.Add(panelTop);
			Name = "Profiler_window";
			StartPosition = FormStartPosition.CenterParent;
			Text = "Z80 Profiler";
			FormClosed += new FormClosedEventHandler(Profiler_window_FormClosed);
			Load += new EventHandler(Profiler_window_Load);
			panelTop.ResumeLayout(false);
			panelTop.PerformLayout();
			ResumeLayout(false);
		}
	}
}
