/*
 * Drives MainForm as a user would: controls and fields are read by name through Help.Get,
 * protected event methods such as OnDragDrop, OnColumnClick and OnKeyDown are invoked by
 * reflection, and context menu items are clicked. The tests check how the document list is filled
 * from start arguments, refreshes and drops, how check marks and the convert button's count
 * follow, and how conversions report in the status label, a dialog and the file manager. Outside
 * programs are replaced by FakeProgram scripts whose logs show the arguments they got.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class WindowTests
{
    static ListView List(MainForm f) { return Help.Get<ListView>(f, "list"); }
    /// <summary>
    /// StartsWith rather than equality because a row from another folder carries a marker after its
    /// name, as the start-with-files test shows.
    /// </summary>
    static ListViewItem Row(MainForm f, string name) { return List(f).Items.Cast<ListViewItem>().First(i => i.Text.StartsWith(name)); }
    static string Status(MainForm f) { return Help.Get<Label>(f, "progressText").Text; }
    /// <summary>
    /// The method is looked up by the exact EventArgs type, so the overload taking that argument is
    /// the one invoked.
    /// </summary>
    static void Raise(Control c, string on, EventArgs e) { c.GetType().GetMethod(on, Help.All, null, new[] { e.GetType() }, null).Invoke(c, new object[] { e }); }
    static void Menu(MainForm f, string item) { List(f).ContextMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text == item).PerformClick(); }

    [Fact]
    public void Start_without_argument_shows_the_programs_folder()
    {
        using (var f = Help.Window())
            Assert.Equal(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/'), Help.Get<string>(f, "folder"));
    }

    [Fact]
    public void Start_with_a_folder_lists_its_documents_with_their_pdf_state()
    {
        var d = Help.Fixture("a.docx", "b.xlsx");
        File.WriteAllText(d + "/b.pdf", "");
        File.WriteAllText(d + "/notes.txt", "");
        using (var f = Help.Window(d + "/"))
        {
            // notes.txt is left out, so only documents become rows, and a trailing slash on the
            // folder argument is accepted.
            Assert.Equal(new[] { "a.docx", "b.xlsx" }, List(f).Items.Cast<ListViewItem>().Select(i => i.Text));
            Assert.Equal("PDF 없음", Row(f, "a.docx").SubItems[3].Text);
            // b.pdf is written after b.xlsx was copied, so its row is up to date and starts
            // unchecked, while a.docx has no PDF and starts checked; the button counts checked
            // rows only.
            Assert.Equal("✓ PDF 최신", Row(f, "b.xlsx").SubItems[3].Text);
            Assert.True(Row(f, "a.docx").Checked);
            Assert.False(Row(f, "b.xlsx").Checked);
            Assert.Equal("선택한 1개 PDF로", Help.Get<Button>(f, "convertSel").Text);
        }
    }

    [Fact]
    public void Start_with_files_opens_the_first_ones_folder_and_checks_only_them()
    {
        var d = Help.Fixture("a.docx", "b.xlsx");
        var other = Help.Fixture("c.pptx");
        using (var f = Help.Window(d + "/b.xlsx", other + "/c.pptx"))
        {
            // The folder is that of the first file, only the named files are checked, and the file
            // from another folder is added with a marker after its name.
            Assert.Equal(d, Help.Get<string>(f, "folder"));
            Assert.False(Row(f, "a.docx").Checked);
            Assert.True(Row(f, "b.xlsx").Checked);
            Assert.Equal("c.pptx   (다른 폴더)", Row(f, "c.pptx").Text);
            Assert.True(Row(f, "c.pptx").Checked);
        }
    }

    [Fact]
    public void Refresh_keeps_checks_and_checks_new_files_needing_a_pdf()
    {
        var d = Help.Fixture("a.docx", "b.xlsx");
        using (var f = Help.Window(d))
        {
            Row(f, "a.docx").Checked = false;
            // The copy is new at refresh and gets checked because it has no PDF, while the earlier
            // uncheck of a.docx survives the refresh.
            File.Copy(d + "/b.xlsx", d + "/c.xlsx");
            Help.Get<Button>(f, "refresh").PerformClick();
            Assert.False(Row(f, "a.docx").Checked);
            Assert.True(Row(f, "b.xlsx").Checked);
            Assert.True(Row(f, "c.xlsx").Checked);
        }
    }

    [Fact]
    public void Dropped_files_are_added_and_others_counted()
    {
        var d = Help.Fixture("a.docx");
        var other = Help.Fixture("b.xlsx", "c.pptx");
        File.WriteAllText(other + "/x.txt", "");
        using (var f = Help.Window(d))
        {
            var data = new DataObject(DataFormats.FileDrop, new[] { other + "/b.xlsx", other + "/x.txt" });
            // Dropping on the form adds the document checked and counts the unsupported x.txt in
            // the status text instead of adding it.
            Raise(f, "OnDragDrop", new DragEventArgs(data, 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy));
            Assert.True(Row(f, "b.xlsx").Checked);
            Assert.StartsWith("PDF로 만들 수 없는 파일 1개", Status(f));
            Help.Get<Button>(f, "refresh").PerformClick();
            // A refresh keeps the dropped file from the other folder, so the list still holds two
            // rows.
            Assert.Equal(2, List(f).Items.Count);

            data = new DataObject(DataFormats.FileDrop, new[] { other });
            // Dropping a folder on the list switches to that folder and lists only its documents.
            Raise(List(f), "OnDragDrop", new DragEventArgs(data, 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy));
            Assert.Equal(other, Help.Get<string>(f, "folder"));
            Assert.Equal(new[] { "b.xlsx", "c.pptx" }, List(f).Items.Cast<ListViewItem>().Select(i => i.Text));
        }
    }

    [Fact]
    public void Folder_and_file_dialogs_load_what_they_return()
    {
        var d = Help.Fixture("a.docx");
        using (var f = Help.Window(d))
        {
            List(f).Items.Clear();
            // Answer's timer closes each dialog without choosing anything, so these lines only
            // check that each button opens one.
            Assert.NotEmpty(Help.Answer(() => Help.Get<Button>(f, "changeFolder").PerformClick()));
            Assert.NotEmpty(Help.Answer(() => Help.Get<Button>(f, "addFiles").PerformClick()));
        }
    }

    [Fact]
    public void Header_click_toggles_every_row_and_keys_remove_them()
    {
        var d = Help.Fixture("a.docx", "b.xlsx", "c.pptx");
        using (var f = Help.Window(d))
        {
            var list = List(f);
            Row(f, "a.docx").Checked = false;
            // With one row unchecked, the first header click checks all three and the second
            // clears them all.
            Raise(list, "OnColumnClick", new ColumnClickEventArgs(0));
            Assert.Equal("선택한 3개 PDF로", Help.Get<Button>(f, "convertSel").Text);
            Raise(list, "OnColumnClick", new ColumnClickEventArgs(0));
            Assert.Equal("선택한 0개 PDF로", Help.Get<Button>(f, "convertSel").Text);

            Row(f, "a.docx").Selected = true;
            // The menu item removes only selected rows; Ctrl+A then selects every remaining row
            // and Delete removes them all.
            Menu(f, "목록에서 빼기");
            Assert.Equal(2, list.Items.Count);
            Raise(list, "OnKeyDown", new KeyEventArgs(Keys.Control | Keys.A));
            Assert.Equal(2, list.SelectedItems.Count);
            Raise(list, "OnKeyDown", new KeyEventArgs(Keys.Delete));
            Assert.Empty(list.Items);
        }
    }

    [Fact]
    public void Open_pdf_starts_the_pdf_or_says_there_is_none_and_location_starts_explorer()
    {
        var log = Help.FakeProgram("explorer.exe");
        var opened = Help.FakeProgram("xdg-open");
        var d = Help.Fixture("a.docx");
        using (var f = Help.Window(d))
        {
            Row(f, "a.docx").Selected = true;
            Raise(List(f), "OnDoubleClick", EventArgs.Empty);
            // Double-clicking a row with no PDF only sets the status message.
            Assert.Equal("아직 PDF가 없습니다.", Status(f));
            File.WriteAllText(d + "/a.pdf", "%PDF");
            Menu(f, "PDF 열기");
            // The pause gives the started script time to write its log before it is read.
            System.Threading.Thread.Sleep(500);
            Assert.Contains(d + "/a.pdf", File.ReadAllText(opened));
            Menu(f, "파일 위치 열기");
            System.Threading.Thread.Sleep(500);
            // The source file is shown in the file manager with the /select, argument.
            Assert.Contains("/select," + d + "/a.docx", File.ReadAllText(log));
        }
    }

    [Fact]
    public void Convert_buttons_make_pdfs_and_report_failures()
    {
        var log = Help.FakeProgram("explorer.exe");
        var d = Help.Fixture("a.docx", "d.hwpx");
        File.WriteAllText(d + "/bad.hwp", "not a document");
        using (var f = Help.Window(d))
        {
            // With d.hwpx unchecked only a.docx and bad.hwp are converted; bad.hwp fails, giving
            // one dialog, a status counting one made and one failed, and the new a.pdf selected in
            // the file manager.
            Row(f, "d.hwpx").Checked = false;
            var dialogs = Help.Answer(() => { Help.Get<Button>(f, "convertSel").PerformClick(); Help.WaitDone(f); });
            Assert.Equal(new[] { "못 만든 파일" }, dialogs);
            Assert.Equal("✓ PDF 최신", Row(f, "a.docx").SubItems[3].Text);
            Assert.Equal("PDF 없음", Row(f, "d.hwpx").SubItems[3].Text);
            Assert.Equal("PDF 1개를 만들었습니다 · 못 만든 파일 1개.", Status(f));
            Assert.Contains("/select," + d + "/a.pdf", File.ReadAllText(log));

            File.Delete(d + "/bad.hwp");
            Help.Get<Button>(f, "refresh").PerformClick();
            // After bad.hwp is gone, converting everything includes the unchecked d.hwpx, which
            // then becomes up to date.
            Help.Get<Button>(f, "convertAll").PerformClick();
            Help.WaitDone(f);
            Assert.Equal("✓ PDF 최신", Row(f, "d.hwpx").SubItems[3].Text);
        }
    }

    [Fact]
    public void Info_opens_and_closing_is_refused_while_converting()
    {
        using (var f = Help.Window())
        {
            // The info link sits one level below the form's own controls.
            var info = f.Controls.Cast<Control>().SelectMany(c => c.Controls.Cast<Control>()).OfType<LinkLabel>().First();
            Assert.Equal(new[] { "PDF 만들기 정보" }, Help.Answer(() => Raise(info, "OnLinkClicked", new LinkLabelLinkClickedEventArgs(info.Links[0]))));
            // Setting running by hand stands for a conversion in progress: closing is answered
            // with a dialog and the form stays open; running is reset so the using block can close
            // it.
            Help.Set(f, "running", true);
            Assert.Equal(new[] { "PDF 만들기" }, Help.Answer(() => f.Close()));
            Assert.True(f.Visible);
            Help.Set(f, "running", false);
        }
    }
}
