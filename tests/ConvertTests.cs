/*
 * Drives the command-line conversion path and its helper classes: Auto is found on Program through
 * reflection with every binding flag, so its visibility does not matter, and its return value is
 * checked as the number of failures while the PDFs it writes beside each source are read back as
 * text. The other tests call Kinds, States and Converter.Retry directly to pin down extension
 * matching, freshness rules and which COM errors are retried. Each test works in its own fixture
 * folder from Help, so files it creates never collide with another test's.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Xunit;

public class ConvertTests
{
    /// <summary>
    /// Auto takes the whole argument array as one string[] parameter, so args is wrapped in a
    /// one-element object[]; passing args alone would spread its strings as separate parameters.
    /// </summary>
    static int Auto(params string[] args) { return (int)typeof(Program).GetMethod("Auto", Help.All).Invoke(null, new object[] { args }); }

    [Fact]
    public void Auto_makes_a_pdf_beside_each_kind_with_its_text()
    {
        var d = Help.Fixture("a.docx", "b.xlsx", "c.pptx", "d.hwpx");
        // A PDF already exists beside a.docx; the text check below shows that Auto replaced its
        // content instead of keeping it.
        File.WriteAllText(Path.Combine(d, "a.pdf"), "old");
        Assert.Equal(0, Auto("/auto", d + "/a.docx", d + "/b.xlsx", d + "/c.pptx", d + "/d.hwpx"));
        Assert.Contains("워드 문서 본문", Help.PdfText(d + "/a.pdf"));
        var sheet = Help.PdfText(d + "/b.pdf");
        Assert.Contains("alpha", sheet);
        // Without /all only one sheet goes into the PDF, so the word on the other sheet must be
        // absent; the next test checks the reverse.
        Assert.DoesNotContain("beta", sheet);
        Assert.Contains("SlideText", Help.PdfText(d + "/c.pdf"));
        Assert.Contains("둘째 줄", Help.PdfText(d + "/d.pdf"));
    }

    [Fact]
    public void Auto_all_exports_every_sheet()
    {
        var d = Help.Fixture("b.xlsx");
        Assert.Equal(0, Auto("/auto", "/all", d + "/b.xlsx"));
        var text = Help.PdfText(d + "/b.pdf");
        Assert.Contains("alpha", text);
        Assert.Contains("beta", text);
    }

    [Fact]
    public void Auto_logs_each_failure_and_counts_it_in_the_exit_code()
    {
        var d = Help.Fixture("d.hwpx");
        File.WriteAllText(d + "/bad.hwp", "not a document");
        File.WriteAllText(d + "/note.txt", "text");
        // Three of the four inputs fail (a missing file, an unsupported extension, an unreadable
        // .hwp), so the exit code is the failure count; the log keeps argument order, one
        // tab-separated line each with status, path and, for failures only, a reason.
        Assert.Equal(3, Auto("/auto", "/log:" + d + "/log.txt", d + "/gone.docx", d + "/note.txt", d + "/bad.hwp", d + "/d.hwpx"));
        var log = File.ReadAllLines(d + "/log.txt");
        Assert.Equal("FAIL\t" + d + "/gone.docx\t파일이 없음", log[0]);
        Assert.Equal("FAIL\t" + d + "/note.txt\tPDF로 만들 수 없는 종류", log[1]);
        Assert.Equal("FAIL\t" + d + "/bad.hwp\t한글에서 파일을 열지 못함", log[2]);
        Assert.Equal("OK\t" + d + "/d.hwpx", log[3]);
    }

    [Fact]
    public void Kinds_go_by_last_extension_and_skip_lock_files()
    {
        // Extensions match without regard to case, a name starting with ~$ is refused as a lock
        // file, and a name with no extension has no kind.
        Assert.Equal(DocKind.Excel, Kinds.Of("/x/R.XLSX"));
        Assert.Equal(DocKind.None, Kinds.Of("/x/~$R.xlsx"));
        Assert.Equal(DocKind.None, Kinds.Of("/x/R"));
        // Only the last extension is replaced: a.b.hwpx gives a.b.pdf.
        Assert.Equal("/x/a.b.pdf", Kinds.PdfPath("/x/a.b.hwpx"));
        Assert.Null(Kinds.ProgType("No.Such.Application"));
        Assert.False(Kinds.Installed(DocKind.None));
        Assert.True(Kinds.Installed(DocKind.Hwp));
    }

    [Fact]
    public void States_compare_the_pdf_with_its_source()
    {
        var d = Help.Fixture("a.docx");
        string src = d + "/a.docx", pdf = d + "/a.pdf";
        Assert.Equal(PdfState.None, States.Of(src, DocKind.Word));
        File.WriteAllText(pdf, "");
        // Equal write times on source and PDF must count as Fresh; moving the PDF one minute
        // earlier makes it Old.
        var t = new DateTime(2026, 1, 2, 3, 4, 5);
        File.SetLastWriteTime(src, t);
        File.SetLastWriteTime(pdf, t);
        Assert.Equal(PdfState.Fresh, States.Of(src, DocKind.Word));
        File.SetLastWriteTime(pdf, t.AddMinutes(-1));
        Assert.Equal(PdfState.Old, States.Of(src, DocKind.Word));
        Assert.True(States.NeedsPdf(PdfState.Old) && States.NeedsPdf(PdfState.None) && !States.NeedsPdf(PdfState.Fresh));
        Assert.Equal("한글 설치 안 됨", States.Text(PdfState.NotInstalled, DocKind.Hwp));
    }

    [Fact]
    public void Retry_repeats_only_busy_com_errors()
    {
        int n = 0;
        // The first call throws the busy COM code wrapped as an inner exception, so Retry has to
        // look inside the wrapper; n ends at 2, one failure then one success.
        Assert.Equal(5, Converter.Retry(() => { if (n++ == 0) throw new Exception("wrapped", new COMException("busy", unchecked((int)0x8001010A))); return 5; }));
        Assert.Equal(2, n);
        n = 0;
        // A different COM code is rethrown after a single attempt, so n stays at 1.
        Assert.Throws<COMException>(() => Converter.Retry(() => { n++; throw new COMException("other", unchecked((int)0x80004005)); }));
        Assert.Equal(1, n);
    }
}
