/*
 * Shows a window listing the office documents of one folder, plus files added from other folders,
 * and converts the ticked ones to PDF with Converter on a background thread. The folder field
 * holds the folder being shown and extras holds outside files so that a rescan keeps them. Each
 * list item's Tag holds an Entry whose State decides whether the item is ticked, how it is
 * coloured and what its PDF column says. Start reads the options, sets running and hands the work
 * to Work on a worker thread; Work posts progress through Ui and ends with Done, which rereads
 * every state and clears running. While running is set, drops, the folder buttons and user closing
 * are blocked.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

/// <summary>폼 UI와 동작. 변환은 <see cref="Converter"/>가 맡는다.</summary>
class MainForm : Form
{
    /// <summary>
    /// Indexes into each item's SubItems; they must match the order in which BuildUi adds the
    /// columns and AddItem adds the sub-items.
    /// </summary>
    const int COL_NAME = 0, COL_KIND = 1, COL_DATE = 2, COL_PDF = 3;

    static readonly Color Accent = Color.FromArgb(26, 95, 180);
    static readonly Color Muted = Color.FromArgb(87, 96, 106);
    static readonly Color Bad = Color.FromArgb(162, 78, 0);
    static readonly Color CheckedBg = Color.FromArgb(242, 247, 253);
    static readonly Color Line = Color.FromArgb(225, 228, 232);

    /// <summary>
    /// Files outside the current folder. LoadFolder appends them after the folder's own files, so
    /// they survive a refresh until they are removed from the list or their folder is opened.
    /// </summary>
    readonly List<string> extras = new List<string>();

    ToolTip tips = new ToolTip();
    string folder;
    /// <summary>
    /// True from Start until Done runs on the UI thread; while it is set, buttons, drops and user
    /// closing are refused.
    /// </summary>
    bool running;
    float scale = 1;

    /// <summary>
    /// Converts a size designed at 96 DPI to the screen's DPI; at 144 DPI scale is 1.5, so S(820)
    /// gives 1230.
    /// </summary>
    int S(int px) { return (int)Math.Round(px * scale); }

    public MainForm(List<string> start)
    {
        Text = "PDF 만들기";
        Font = new Font("Malgun Gothic", 9.75f);
        // scale must be set before the first S call below, including the calls made inside
        // BuildUi.
        using (var g = CreateGraphics()) scale = g.DpiX / 96f;
        AutoScaleMode = AutoScaleMode.None; // 모양을 글꼴에 맡기면 배율별로 달라진다
        ClientSize = new Size(S(820), S(560));
        MinimumSize = new Size(S(640), S(420));
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.White;
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        AllowDrop = true;
        DragEnter += OnDragEnter;
        DragDrop += OnDragDrop;

        BuildUi();

        // 끌어다 놓인 파일이 있으면 첫 파일의 폴더를 열고 그 파일들만 고른다
        HashSet<string> only = null;
        // Each folder argument replaces the default folder, so the last one wins, and other
        // non-document paths are ignored; if any document was passed, its first file's folder wins
        // instead.
        var dir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', Path.DirectorySeparatorChar);
        var dropped = new List<string>();
        foreach (var p in start)
            if (Directory.Exists(p)) dir = p;
            else if (Kinds.Of(p) != DocKind.None) dropped.Add(p);
        if (dropped.Count > 0)
        {
            dir = Path.GetDirectoryName(dropped[0]);
            only = new HashSet<string>(dropped, StringComparer.OrdinalIgnoreCase);
            // Documents from other folders go into extras so that LoadFolder lists them; for
            // example, C:\a\x.xlsx and C:\b\y.docx open C:\a and put y.docx in extras.
            foreach (var f in dropped)
                if (!SameDir(Path.GetDirectoryName(f), dir)) extras.Add(f);
        }
        LoadFolder(dir, only);
    }

    /// <summary>
    /// Ignores case and trailing backslashes or platform separators, so "C:\a\" matches "c:\A".
    /// </summary>
    static bool SameDir(string a, string b)
    {
        return string.Equals(a.TrimEnd('\\', Path.DirectorySeparatorChar), b.TrimEnd('\\', Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
    }

    // ---------------- UI ----------------

    Button MakeButton(string text, bool primary)
    {
        var b = new Button();
        b.Text = text;
        b.AutoSize = true;
        b.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        b.Padding = new Padding(S(8), S(3), S(8), S(3));
        b.Margin = new Padding(S(6), 0, 0, 0);
        b.FlatStyle = FlatStyle.Flat;
        b.Cursor = Cursors.Hand;
        // The primary button gets the accent fill, white bold text and no border; the others are
        // white with a grey border.
        if (primary)
        {
            b.BackColor = Accent;
            b.ForeColor = Color.White;
            b.FlatAppearance.BorderSize = 0;
            b.Font = new Font(Font, FontStyle.Bold);
        }
        else
        {
            b.BackColor = Color.White;
            b.FlatAppearance.BorderColor = Color.FromArgb(201, 206, 212);
        }
        return b;
    }

    Button changeFolder, addFiles, refresh;
    TextBox folderBox;
    ListView list;
    Label hint, progressText;
    ProgressBar progress;
    RadioButton firstSheet, allSheets;
    CheckBox openFolder;
    Button convertAll, convertSel;

    void BuildUi()
    {
        // 창 맨 아래
        var status = new Panel { Dock = DockStyle.Bottom, Height = S(28), BackColor = Color.FromArgb(246, 247, 249) };
        // Draws a one-pixel line along the top edge of the status bar.
        status.Paint += (s, e) => { using (var pen = new Pen(Line)) e.Graphics.DrawLine(pen, 0, 0, status.Width, 0); };
        var about = new Label
        {
            Text = "PDF 만들기 v1.0 · 만든 사람 Example Author",
            ForeColor = Muted, AutoSize = true, Font = new Font("Malgun Gothic", 8.25f),
            Location = new Point(S(14), S(6))
        };
        var info = new LinkLabel
        {
            Text = "정보", AutoSize = true, Font = new Font("Malgun Gothic", 8.25f),
            LinkColor = Accent, Anchor = AnchorStyles.Top | AnchorStyles.Right
        };
        info.LinkClicked += delegate { ShowInfo(); };
        status.Controls.Add(about);
        status.Controls.Add(info);
        // The link is anchored on the right, and its position is recomputed on each resize to keep
        // it S(14) from the right edge.
        status.Resize += delegate { info.Location = new Point(status.Width - info.Width - S(14), S(6)); };

        var pad = new Panel { Dock = DockStyle.Fill, Padding = new Padding(S(16), S(14), S(16), S(10)) };

        // 폴더 줄
        var top = new Panel { Dock = DockStyle.Top, Height = S(44) };
        var fl = new Label { Text = "폴더", AutoSize = true, ForeColor = Muted };
        folderBox = new TextBox { ReadOnly = true, BackColor = Color.FromArgb(246, 247, 249) };
        changeFolder = MakeButton("폴더 바꾸기", false);
        addFiles = MakeButton("파일 불러오기", false);
        refresh = MakeButton("새로 고침", false);
        changeFolder.Click += delegate { PickFolder(); };
        addFiles.Click += delegate { PickFiles(); };
        refresh.Click += delegate { LoadFolder(folder, null); };
        top.Controls.AddRange(new Control[] { fl, folderBox, changeFolder, addFiles, refresh });
        top.Resize += delegate
        {
            // Lays the three buttons out from the right edge leftwards, with refresh rightmost; x
            // ends at the left edge of the change-folder button.
            int bh = changeFolder.Height, y = 0, x = top.Width;
            foreach (var b in new[] { refresh, addFiles, changeFolder })
            {
                x -= b.Width;
                b.Location = new Point(x, y);
                x -= S(6);
            }
            fl.Location = new Point(0, y + (bh - fl.Height) / 2);
            int left = fl.Right + S(8);
            folderBox.Location = new Point(left, y + (bh - folderBox.Height) / 2);
            // The folder box fills the space between the label and the buttons but never becomes
            // narrower than S(80).
            folderBox.Width = Math.Max(S(80), x - left - S(4));
        };

        // 목록
        list = new ListView
        {
            Dock = DockStyle.Fill, View = View.Details, CheckBoxes = true,
            FullRowSelect = true, HideSelection = true, ShowItemToolTips = true,
            AllowDrop = true, BorderStyle = BorderStyle.FixedSingle
        };
        list.Columns.Add("파일 이름", S(360));
        list.Columns.Add("종류", S(80));
        list.Columns.Add("고친 시각", S(110));
        list.Columns.Add("PDF", S(140));
        // Rechecking recolours the row and updates the count shown on the convert button.
        list.ItemChecked += delegate(object s, ItemCheckedEventArgs e) { PaintItem(e.Item); UpdateButtons(); };
        // Clicking the file-name header checks or unchecks every usable row; see ToggleAll.
        list.ColumnClick += delegate(object s, ColumnClickEventArgs e) { if (e.Column == COL_NAME) ToggleAll(); };
        list.DragEnter += OnDragEnter;
        list.DragDrop += OnDragDrop;
        list.SizeChanged += delegate { FitColumns(); };
        list.KeyDown += delegate(object s, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Delete) RemoveSelected();
            // Ctrl+A selects every row, which Delete can then remove.
            if (e.Control && e.KeyCode == Keys.A) foreach (ListViewItem it in list.Items) it.Selected = true;
        };
        var menu = new ContextMenuStrip();
        menu.Items.Add("목록에서 빼기", null, delegate { RemoveSelected(); });
        menu.Items.Add("PDF 열기", null, delegate { OpenPdf(); });
        menu.Items.Add("파일 위치 열기", null, delegate { OpenLocation(); });
        list.ContextMenuStrip = menu;
        list.DoubleClick += delegate { OpenPdf(); };

        hint = new Label
        {
            Text = "다른 파일은 이 창이나 프로그램 아이콘 위로 끌어다 놓으면 목록에 추가됩니다  ·  '파일 이름' 제목을 누르면 전체 체크/해제",
            Dock = DockStyle.Bottom, Height = S(28), ForeColor = Muted,
            Font = new Font("Malgun Gothic", 8.25f), TextAlign = ContentAlignment.MiddleLeft,
            AutoEllipsis = true
        };

        // 엑셀 옵션
        var opts = new Panel { Dock = DockStyle.Bottom, Height = S(34) };
        var xlLabel = new Label { Text = "엑셀", AutoSize = true, ForeColor = Muted };
        firstSheet = new RadioButton { Text = "첫 시트만", AutoSize = true, Checked = true };
        allSheets = new RadioButton { Text = "모든 시트", AutoSize = true };
        openFolder = new CheckBox { Text = "다 만들면 폴더 열기", AutoSize = true, Checked = true };
        opts.Controls.AddRange(new Control[] { xlLabel, firstSheet, allSheets, openFolder });
        opts.Resize += delegate
        {
            int y = S(6);
            xlLabel.Location = new Point(0, y + S(2));
            firstSheet.Location = new Point(xlLabel.Right + S(12), y);
            allSheets.Location = new Point(firstSheet.Right + S(14), y);
            openFolder.Location = new Point(allSheets.Right + S(30), y);
        };

        // 하단: 진행, 버튼
        var bottom = new Panel { Dock = DockStyle.Bottom, Height = S(52) };
        var sep = new Panel { Dock = DockStyle.Top, Height = 1, BackColor = Line };
        progressText = new Label
        {
            AutoSize = false, ForeColor = Muted, Font = new Font("Malgun Gothic", 8.25f),
            AutoEllipsis = true
        };
        progress = new ProgressBar { Height = S(8), Visible = false };

        convertAll = MakeButton("전부 PDF로", false);
        convertSel = MakeButton("선택한 00개 PDF로", true);
        convertSel.AutoSize = false;
        convertSel.Size = new Size(S(160), S(36));
        convertAll.AutoSize = false;
        convertAll.Size = new Size(S(110), S(36));
        convertAll.Click += delegate { Start(true); };
        convertSel.Click += delegate { Start(false); };

        bottom.Controls.AddRange(new Control[] { sep, progressText, progress, convertAll, convertSel });
        bottom.Resize += delegate
        {
            int y = S(12);
            // convertSel sits against the right edge, and convertAll sits S(8) to its left; the
            // progress text and bar take the remaining width, at least S(80).
            convertSel.Location = new Point(bottom.Width - convertSel.Width, y);
            convertAll.Location = new Point(convertSel.Left - S(8) - convertAll.Width, y);
            int w = Math.Max(S(80), convertAll.Left - S(16));
            progressText.SetBounds(0, y, w, S(20));
            progress.SetBounds(0, y + S(24), w, S(8));
        };

        // 순서 중요: Dock Fill 컨트롤은 맨 앞으로 가져와야 가운데 자리를 얻는다
        pad.Controls.Add(list);
        pad.Controls.Add(top);
        pad.Controls.Add(hint);
        pad.Controls.Add(opts);
        pad.Controls.Add(bottom);
        list.BringToFront();
        Controls.Add(pad);
        Controls.Add(status);
        // status is added after pad, and pad comes to the front, so the status bar takes the
        // bottom edge first and pad fills what is left.
        pad.BringToFront();
        // Enter presses the button that converts the checked files.
        AcceptButton = convertSel;
    }

    void FitColumns()
    {
        // Returns early if the four columns have not all been added yet.
        if (list.Columns.Count < 4) return;
        int rest = list.Columns[COL_KIND].Width + list.Columns[COL_DATE].Width + list.Columns[COL_PDF].Width;
        int w = list.ClientSize.Width - rest - 2;
        // The name column takes whatever the other three columns leave, less 2 pixels, but it
        // changes only when that is wider than S(160).
        if (w > S(160)) list.Columns[COL_NAME].Width = w;
    }

    // ---------------- 폴더와 문서 목록 ----------------

    /// <param name="only">주어지면 이 파일들만 고른다 (끌어다 놓은 파일)</param>
    void LoadFolder(string dir, HashSet<string> only)
    {
        // A missing or empty path falls back to the program's own folder.
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
            dir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', Path.DirectorySeparatorChar);

        // 같은 폴더를 다시 읽을 때는 체크 상태를 지키되, 새로 PDF가 필요해진 파일도 고른다
        HashSet<string> keep = null;
        var oldState = new Dictionary<string, PdfState>(StringComparer.OrdinalIgnoreCase);
        // Old states and checks are kept only on a plain rescan of the same folder; a new folder
        // or a dropped set starts fresh.
        if (only == null)
        {
            if (SameDir(dir, folder ?? ""))
            {
                keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (ListViewItem it in list.Items)
                {
                    var en = (Entry)it.Tag;
                    oldState[en.Path] = en.State;
                    if (it.Checked) keep.Add(en.Path);
                }
            }
        }
        // 다른 폴더로 옮기면, 그 폴더에 있는 추가 파일은 폴더 목록에 들어가므로 따로 두지 않는다
        if (!SameDir(dir, folder ?? "")) extras.RemoveAll(f => SameDir(Path.GetDirectoryName(f), dir));
        // The folder is assigned only after the comparisons above, which need the previous folder.
        folder = dir;
        folderBox.Text = dir;

        var files = new List<string>();
        try
        {
            // Read errors are shown in the status text, and the list is then built from extras
            // alone.
            foreach (var f in Directory.GetFiles(dir))
                if (Kinds.Of(f) != DocKind.None) files.Add(f);
        }
        catch (Exception ex) { progressText.Text = "폴더를 읽지 못했습니다: " + ex.Message; }
        // Only the folder's files are sorted; extras follow in the order they were added, and
        // files that no longer exist or that the scan already found are skipped.
        files.Sort(StringComparer.CurrentCultureIgnoreCase);
        foreach (var f in extras)
            if (File.Exists(f) && !files.Contains(f, StringComparer.OrdinalIgnoreCase)) files.Add(f);

        list.BeginUpdate();
        list.Items.Clear();
        foreach (var path in files)
        {
            var en = MakeEntry(path);
            bool check;
            // NotInstalled rows are never checked. On a rescan, a row stays checked if it was
            // checked, and a row is also checked if States.NeedsPdf accepts its state and it is
            // new or its state has changed. A dropped set checks only the dropped files. A new
            // folder checks whatever needs a PDF.
            if (en.State == PdfState.NotInstalled) check = false;
            else if (keep != null) check = keep.Contains(path) || (States.NeedsPdf(en.State) && (!oldState.TryGetValue(path, out var before) || before != en.State));
            else if (only != null) check = only.Contains(path) && en.State != PdfState.NotInstalled;
            else check = States.NeedsPdf(en.State);

            AddItem(en, check);
        }
        list.EndUpdate();
        FitColumns();
        UpdateButtons();
        // Leaves the status text alone while a conversion is reporting progress.
        if (!running)
            progressText.Text = files.Count == 0 ? "이 폴더에는 PDF로 만들 문서(엑셀·한글·워드·파워포인트)가 없습니다. 파일을 끌어다 놓아 주세요." : "";
    }

    Entry MakeEntry(string f)
    {
        var kind = Kinds.Of(f);
        return new Entry { Path = f, Kind = kind, State = States.Of(f, kind) };
    }

    void AddItem(Entry en, bool check)
    {
        var it = new ListViewItem(Path.GetFileName(en.Path));
        // Needed so that the per-sub-item colours set in PaintItem take effect.
        it.UseItemStyleForSubItems = false;
        it.Tag = en;
        it.ToolTipText = en.Path;
        it.SubItems.Add(Kinds.Label(en.Kind));
        it.SubItems.Add(File.GetLastWriteTime(en.Path).ToString("MM-dd HH:mm"));
        it.SubItems.Add("");
        list.Items.Add(it);
        // Checked is set after the item is in the list, and PaintItem runs directly as well, so
        // unchecked rows also get their PDF text and colours.
        it.Checked = check;
        PaintItem(it);
    }

    void PaintItem(ListViewItem it)
    {
        var en = (Entry)it.Tag;
        // Skips rows without an Entry or without all four sub-items.
        if (en == null || it.SubItems.Count < 4) return;
        var bg = it.Checked ? CheckedBg : Color.White;
        var fg = en.State == PdfState.NotInstalled ? Muted : SystemColors.WindowText;
        for (int i = 0; i < it.SubItems.Count; i++)
        {
            it.SubItems[i].BackColor = bg;
            // The kind and date columns are always muted; the other columns are muted only for
            // NotInstalled rows.
            it.SubItems[i].ForeColor = (i == COL_KIND || i == COL_DATE) ? Muted : fg;
        }
        var pdf = it.SubItems[COL_PDF];
        pdf.Text = States.Text(en.State, en.Kind);
        // The PDF column is green for Fresh, Bad-coloured and bold for Old, and muted otherwise.
        pdf.ForeColor = en.State == PdfState.Fresh ? Color.FromArgb(30, 123, 58)
            : en.State == PdfState.Old ? Bad : Muted;
        pdf.Font = new Font(Font, en.State == PdfState.Old ? FontStyle.Bold : FontStyle.Regular);
        string name = Path.GetFileName(en.Path);
        // The other-folder suffix is recomputed on every paint, so it follows changes of the
        // current folder.
        if (!SameDir(Path.GetDirectoryName(en.Path), folder ?? "")) name += "   (다른 폴더)";
        it.Text = name;
    }

    void AddPaths(IEnumerable<string> paths)
    {
        int skipped = 0, added = 0;
        string dirHint = null;
        foreach (var p in paths)
        {
            // Only the last folder in the batch is remembered, and it is opened only if no file
            // was added.
            if (Directory.Exists(p)) { dirHint = p; continue; } // 폴더를 놓으면 그 폴더를 연다
            var kind = Kinds.Of(p);
            if (kind == DocKind.None) { skipped++; continue; }

            // A file already listed is checked again, unless it is NotInstalled, and counts as
            // added, so it is never listed twice.
            var existing = Find(p);
            if (existing != null)
            {
                if (((Entry)existing.Tag).State != PdfState.NotInstalled) existing.Checked = true;
                added++;
                continue;
            }
            // New files from outside the current folder are recorded in extras so that a refresh
            // keeps them.
            if (!SameDir(Path.GetDirectoryName(p), folder) && !extras.Contains(p, StringComparer.OrdinalIgnoreCase))
                extras.Add(p);
            var en = MakeEntry(p);
            AddItem(en, en.State != PdfState.NotInstalled);
            added++;
        }
        // Dropping only folders opens the last one; the skipped-file message is then not shown.
        if (dirHint != null && added == 0) { LoadFolder(dirHint, null); return; }
        UpdateButtons();
        if (!running)
            progressText.Text = skipped > 0
                ? "PDF로 만들 수 없는 파일 " + skipped + "개는 목록에 넣지 않았습니다 (엑셀·한글·워드·파워포인트만)."
                : "";
    }

    ListViewItem Find(string p)
    {
        // Case-insensitive linear search by full path; returns null when no row matches.
        foreach (ListViewItem it in list.Items)
            if (it.Tag is Entry && string.Equals(((Entry)it.Tag).Path, p, StringComparison.OrdinalIgnoreCase)) return it;
        return null;
    }

    static bool Usable(ListViewItem i)
    {
        var en = i == null ? null : i.Tag as Entry;
        return en != null && en.State != PdfState.NotInstalled;
    }

    void ToggleAll()
    {
        // If any usable row is unchecked, every usable row is checked; otherwise all rows are
        // cleared. With 3 usable rows and 2 of them checked, one click checks all 3 and the next
        // click clears them.
        bool any = list.Items.Cast<ListViewItem>().Any(i => !i.Checked && Usable(i));
        foreach (ListViewItem it in list.Items) it.Checked = any && Usable(it);
    }

    void RemoveSelected()
    {
        foreach (ListViewItem it in list.SelectedItems)
        {
            // Removing a path from extras keeps it out after a refresh, but files of the current
            // folder return on the next rescan.
            extras.RemoveAll(f => string.Equals(f, ((Entry)it.Tag).Path, StringComparison.OrdinalIgnoreCase));
            list.Items.Remove(it);
        }
        UpdateButtons();
    }

    void OpenPdf()
    {
        if (list.SelectedItems.Count == 0) return;
        // Uses only the first selected row; Kinds.PdfPath gives the PDF path expected beside the
        // original. Where the shell cannot start a document (Mono), xdg-open opens it.
        var pdf = Kinds.PdfPath(((Entry)list.SelectedItems[0].Tag).Path);
        if (File.Exists(pdf)) { try { Process.Start(pdf); } catch { try { Process.Start("xdg-open", "\"" + pdf + "\""); } catch { } } }
        else progressText.Text = "아직 PDF가 없습니다.";
    }

    void OpenLocation()
    {
        if (list.SelectedItems.Count == 0) return;
        // Opens Explorer with the original file selected; failures are ignored.
        try { Process.Start("explorer.exe", "/select,\"" + ((Entry)list.SelectedItems[0].Tag).Path + "\""); } catch { }
    }

    List<Entry> Checked()
    {
        // Checked rows in list order, skipping NotInstalled rows even when they are checked.
        var r = new List<Entry>();
        foreach (ListViewItem it in list.Items)
            if (Usable(it) && it.Checked) r.Add((Entry)it.Tag);
        return r;
    }

    void UpdateButtons()
    {
        int n = Checked().Count;
        convertSel.Text = "선택한 " + n + "개 PDF로";
        // While a conversion runs, every action button is disabled; convert-all needs at least one
        // usable row.
        convertSel.Enabled = !running && n > 0;
        convertAll.Enabled = !running && list.Items.Cast<ListViewItem>().Any(i => Usable(i));
        changeFolder.Enabled = addFiles.Enabled = refresh.Enabled = !running;
        list.Enabled = true;
    }

    void PickFolder()
    {
        // Passing null as only makes choosing the same folder again behave like refresh.
        using (var d = new FolderBrowserDialog { SelectedPath = folder, Description = "PDF로 만들 문서가 있는 폴더" })
            if (d.ShowDialog(this) == DialogResult.OK) LoadFolder(d.SelectedPath, null);
    }

    void PickFiles()
    {
        using (var d = new OpenFileDialog
        {
            Multiselect = true,
            Filter = Kinds.Filter,
            InitialDirectory = folder,
            Title = "PDF로 만들 파일 고르기"
        })
            if (d.ShowDialog(this) == DialogResult.OK) AddPaths(d.FileNames);
    }

    // ---------------- 끌어다 놓기 ----------------

    void OnDragEnter(object s, DragEventArgs e)
    {
        // Accepts a drag only when it carries files and no conversion is running.
        e.Effect = !running && e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
    }

    void OnDragDrop(object s, DragEventArgs e)
    {
        // Checked again on drop because running can change during a drag.
        if (running) return;
        var files = e.Data.GetData(DataFormats.FileDrop) as string[];
        if (files != null) AddPaths(files);
    }

    // ---------------- 변환 ----------------

    void Start(bool all)
    {
        var todo = new List<Entry>();
        foreach (ListViewItem it in list.Items)
        {
            var en = (Entry)it.Tag;
            // NotInstalled rows are never converted, even by convert-all.
            if (en.State == PdfState.NotInstalled) continue;
            if (all || it.Checked) todo.Add(en);
        }
        if (todo.Count == 0) return;

        running = true;
        UpdateButtons();
        progress.Visible = true;
        progress.Maximum = todo.Count;
        progress.Value = 0;
        // The option controls are read here on the UI thread, because Work runs elsewhere and must
        // not touch controls.
        bool sheets = allSheets.Checked, open = openFolder.Checked;

        // 변환은 STA 백그라운드 스레드에서 한다
        var th = new Thread(delegate() { Work(todo, sheets, open); });
        th.SetApartmentState(ApartmentState.STA);
        // A background thread does not keep the process alive once the window has closed.
        th.IsBackground = true;
        th.Start();
    }

    /// <summary>
    /// Posts the action to the UI thread without waiting, so the worker never blocks on the window.
    /// </summary>
    void Ui(Action a)
    {
        try { BeginInvoke(a); } catch { } // 폼이 닫히면 조용히 무시한다
    }

    void Work(List<Entry> todo, bool sheets, bool open)
    {
        var ok = new List<string>();
        var fail = new Dictionary<string, string>();
        string fatal = null;
        try
        {
            // One Converter serves the whole batch, including the retry pass, and is disposed
            // after it.
            using (var conv = new Converter())
            {
                conv.AllSheets = sheets;
                int done = 0;
                // 실패한 문서는 모아 두었다가 한 번 더 시도한다
                var again = new List<Entry>();
                // n and en are declared inside the loop, so each posted delegate shows its own
                // file and count.
                for (int i = 0; i < todo.Count; i++)
                {
                    var en = todo[i];
                    int n = i + 1;
                    Ui(delegate { progressText.Text = Path.GetFileName(en.Path) + " 만드는 중… (" + n + "/" + todo.Count + ")"; });
                    try { conv.Convert(en.Path); ok.Add(en.Path); }
                    catch (Exception ex) { again.Add(en); fail[en.Path] = Reason(ex); }
                    // The bar advances only during the first pass; retries do not move it.
                    Ui(delegate { progress.Value = Math.Min(progress.Maximum, n); });
                }
                foreach (var en in again)
                {
                    Ui(delegate { progressText.Text = Path.GetFileName(en.Path) + " 다시 시도하는 중…"; });
                    // A success on retry removes the earlier error; a second failure replaces it
                    // with the newer reason.
                    try { conv.Convert(en.Path); ok.Add(en.Path); fail.Remove(en.Path); }
                    catch (Exception ex) { fail[en.Path] = Reason(ex); }
                }
            }
        }
        catch (Exception ex) { fatal = Reason(ex); }

        // Runs whether or not a fatal error occurred, so running is always cleared; ok and fail
        // hold whatever was collected before the error.
        Ui(delegate { Done(ok, fail, fatal, open); });
    }

    /// <summary>
    /// Unwraps nested TargetInvocationException layers and returns the first other message; a
    /// TargetInvocationException that wraps a COMException yields the COMException's text.
    /// </summary>
    static string Reason(Exception e)
    {
        while (e.InnerException != null && e is TargetInvocationException) e = e.InnerException;
        return e.Message;
    }

    void Done(List<string> ok, Dictionary<string, string> fail, string fatal, bool open)
    {
        // Cleared before UpdateButtons below so that the buttons come back enabled.
        running = false;
        progress.Visible = false;

        // 상태를 다시 읽고, 만든 파일은 체크를 푼다
        var okSet = new HashSet<string>(ok, StringComparer.OrdinalIgnoreCase);
        foreach (ListViewItem it in list.Items)
        {
            var en = (Entry)it.Tag;
            // Files that vanished keep their old state and date.
            if (!File.Exists(en.Path)) continue;
            en.State = States.Of(en.Path, en.Kind);
            it.SubItems[COL_DATE].Text = File.GetLastWriteTime(en.Path).ToString("MM-dd HH:mm");
            // Converted files are unchecked, which also raises ItemChecked; failed files stay
            // checked so that the next click retries them.
            if (okSet.Contains(en.Path)) it.Checked = false;
            PaintItem(it);
        }
        UpdateButtons();

        // For example, 3 made and 1 failed gives "PDF 3개를 만들었습니다 · 못 만든 파일 1개".
        progressText.Text = "PDF " + ok.Count + "개를 만들었습니다"
            + (fail.Count > 0 ? " · 못 만든 파일 " + fail.Count + "개" : "") + ".";

        // The warning lists the fatal error first, then each failed file name with its reason.
        if (fatal != null || fail.Count > 0)
        {
            string msg = (fatal != null ? "변환 도중 문제가 생겼습니다: " + fatal + "\n\n" : "");
            foreach (var kv in fail) msg += "• " + Path.GetFileName(kv.Key) + "\n   " + kv.Value + "\n";
            msg += "\n이 파일은 직접 열어 PDF로 저장해 주세요.";
            MessageBox.Show(this, msg, "못 만든 파일", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        // Opens Explorer on the PDF of the first converted file.
        if (open && ok.Count > 0)
            try { Process.Start("explorer.exe", "/select,\"" + Kinds.PdfPath(ok[0]) + "\""); } catch { }
    }

    /// <summary>
    /// Shows a fixed usage message with no other effect.
    /// </summary>
    void ShowInfo()
    {
        MessageBox.Show(this,
            "PDF 만들기 v1.0\n"
            + "만든 사람: Example Author\n"
            + "문의: 카카오톡 ID example_id\n\n"
            + "사용법\n"
            + "1. 이 프로그램이 있는 폴더의 문서가 목록에 나옵니다. PDF가 없거나 오래된 파일은 자동으로 체크됩니다.\n"
            + "2. 다른 파일은 창이나 프로그램 아이콘 위로 끌어다 놓으세요.\n"
            + "3. [선택한 N개 PDF로]를 누르면 원본과 같은 폴더에 같은 이름의 PDF가 생깁니다.\n\n"
            + "엑셀은 기본으로 첫 시트만 PDF로 만듭니다 (모든 시트를 고를 수 있음).\n"
            + "그 PC에 설치된 엑셀·한글·워드·파워포인트를 사용합니다.",
            "PDF 만들기 정보", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Only a close started by the user is refused during a conversion; any other close reason
        // proceeds, and the background thread ends with the process.
        if (running && e.CloseReason == CloseReason.UserClosing)
        {
            MessageBox.Show(this, "PDF를 만드는 중입니다. 끝난 뒤 닫아 주세요.", "PDF 만들기",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            e.Cancel = true;
        }
        base.OnFormClosing(e);
    }
}
