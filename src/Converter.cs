/*
 * Converts office documents one at a time into a PDF beside each source by automating the matching
 * office program over COM. Convert checks the file's kind, installation and existence, deletes any
 * existing PDF, then calls a per-kind method. Each per-kind method creates its automation object
 * on first use and reuses it for later files on the same Converter. Automation calls go through
 * Retry, which sleeps and repeats while Busy recognises a busy COM error. Dispose should run after
 * the conversions: it quits Excel when no workbooks are open, always quits Hwp, and quits Word or
 * PowerPoint only if this converter started them and nothing is left open.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;

class Converter : IDisposable
{
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool DeleteFile(string path);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern SafeFileHandle CreateFile(string path, uint access, FileShare share, IntPtr security, FileMode mode, uint flags, IntPtr template);

    /// <summary>
    /// When true, Excel exports the whole workbook; when false, only the first worksheet.
    /// </summary>
    public bool AllSheets;

    /// <summary>
    /// Created on first use of each kind and kept until Dispose, so several files share one program
    /// instance.
    /// </summary>
    object xl, hwp, word, ppt;
    /// <summary>
    /// Set just before the Word or PowerPoint object is created; when true, Dispose leaves that
    /// program running.
    /// </summary>
    bool wordWasRunning, pptWasRunning;

    /// <summary>
    /// Walks the InnerException chain, so a busy COMException wrapped by the dynamic call layer
    /// still counts. The HRESULT is compared as unsigned so that the hex literals match.
    /// </summary>
    static bool Busy(Exception e)
    {
        for (Exception x = e; x != null; x = x.InnerException)
        {
            var c = x as COMException;
            if (c == null) continue;
            uint h = (uint)c.ErrorCode;
            if (h == 0x80010001u || h == 0x8001010Au) return true;
        }
        return false;
    }

    /// <summary>
    /// Non-busy errors are rethrown at once. Busy errors are retried while i &lt; 120, which allows
    /// up to 121 attempts with 500 ms sleeps between them, about one minute, before the last busy
    /// error propagates.
    /// </summary>
    public static T Retry<T>(Func<T> f)
    {
        for (int i = 0; ; i++)
        {
            try { return f(); }
            catch (Exception e) { if (Busy(e) && i < 120) { Thread.Sleep(500); continue; } throw; }
        }
    }

    /// <summary>
    /// Wraps the action as a function that returns null, so it shares the same retry loop.
    /// </summary>
    public static void Retry(Action a) { Retry<object>(() => { a(); return null; }); }

    static object Create(DocKind k) { return Activator.CreateInstance(Kinds.ProgType(Kinds.ProgId(k))); }
    static bool Running(string processName) { return Process.GetProcessesByName(processName).Length > 0; }

    static void Release(object o)
    {
        // Release errors are swallowed so that cleanup in finally blocks and in Dispose cannot
        // throw from here.
        if (o != null && Marshal.IsComObject(o)) { try { Marshal.ReleaseComObject(o); } catch { } }
    }

    public void Convert(string src)
    {
        DocKind k = Kinds.Of(src);
        // The checks run in this order, so an unsupported or uninstalled kind fails before the
        // file's existence is checked.
        if (k == DocKind.None) throw new Exception("PDF로 만들 수 없는 종류");
        if (!Kinds.Installed(k)) throw new Exception(Kinds.Label(k) + "이(가) 설치되어 있지 않음");
        if (!File.Exists(src)) throw new Exception("파일이 없음");

        string pdf = Kinds.PdfPath(src);

        // The old PDF is deleted first so that the final existence check proves this run produced
        // the file. A lock or permission error becomes a readable message.
        if (File.Exists(pdf))
        {
            try { File.Delete(pdf); }
            catch (IOException) { throw new Exception("같은 이름의 PDF가 열려 있어 바꿀 수 없음 (PDF 창을 닫고 다시)"); }
            catch (UnauthorizedAccessException) { throw new Exception("같은 이름의 PDF를 바꿀 권한이 없음"); }
        }

        // Removes the Zone.Identifier alternate data stream of the source for the conversion and
        // writes it back afterwards. Errors are ignored, so a file without that stream still
        // proceeds, and so does a platform without the calls.
        string zone = src + ":Zone.Identifier";
        byte[] mark = null;
        try { using (var fs = new FileStream(CreateFile(zone, 0x80000000, FileShare.Read, IntPtr.Zero, FileMode.Open, 0, IntPtr.Zero), FileAccess.Read)) { mark = new byte[fs.Length]; fs.Read(mark, 0, mark.Length); } } catch { }
        try { DeleteFile(zone); } catch { }

        try
        {
            switch (k)
            {
                case DocKind.Excel: Excel(src, pdf); break;
                case DocKind.Hwp: Hwp(src, pdf); break;
                case DocKind.Word: Word(src, pdf); break;
                case DocKind.Ppt: Ppt(src, pdf); break;
            }
        }
        finally
        {
            if (mark != null) try { using (var fs = new FileStream(CreateFile(zone, 0x40000000, FileShare.None, IntPtr.Zero, FileMode.Create, 0, IntPtr.Zero), FileAccess.Write)) fs.Write(mark, 0, mark.Length); } catch { }
        }

        if (!File.Exists(pdf)) throw new Exception("PDF가 만들어지지 않음");
    }

    void Excel(string src, string pdf)
    {
        if (xl == null)
        {
            xl = Create(DocKind.Excel);
            Retry(delegate { dynamic x = xl; x.Visible = false; x.DisplayAlerts = false; x.AskToUpdateLinks = false; });
            // Unlike the Retry-wrapped properties above, this setting is attempted once and its
            // failure is ignored.
            try { dynamic xlSec = xl; xlSec.AutomationSecurity = 3; } catch { }
        }

        object wb = null;
        try
        {
            dynamic xlf = xl;
            // Passes true as the third argument, which Workbooks.Open takes as read-only.
            wb = Retry<object>(() => xlf.Workbooks.Open(src, 0, true));
            WaitExcel();
            // Refresh, then wait for asynchronous queries, then run a full recalculation, with a
            // Ready wait after each step, so the exported values are current.
            Retry(delegate { dynamic w = wb; w.RefreshAll(); });
            Retry(delegate { xlf.CalculateUntilAsyncQueriesDone(); });
            WaitExcel();
            Retry(delegate { xlf.CalculateFull(); });
            WaitExcel();

            // Worksheets[1] is the first sheet because the collection is one-based.
            if (AllSheets)
                Retry(delegate { dynamic w = wb; w.ExportAsFixedFormat(0, pdf); });
            else
                Retry(delegate { dynamic w = wb; w.Worksheets[1].ExportAsFixedFormat(0, pdf); });
        }
        finally
        {
            if (wb != null)
            {
                // Closes without saving. A failing Close is swallowed so that Release still runs
                // and the original error is not replaced.
                try { dynamic w = wb; Retry(delegate { w.Close(false); }); } catch { }
                Release(wb);
            }
        }
    }

    void WaitExcel()
    {
        // Polls Ready up to 120 times at 500 ms. Read errors count as not ready, and after about a
        // minute it returns without signalling a timeout.
        for (int i = 0; i < 120; i++)
        {
            bool ready = false;
            try { ready = (bool)Retry<object>(() => { dynamic xlf = xl; return xlf.Ready; }); } catch { }
            if (ready) return;
            Thread.Sleep(500);
        }
    }

    void Hwp(string src, string pdf)
    {
        if (hwp == null)
        {
            hwp = Create(DocKind.Hwp);
            // Both setup calls are best effort; if either fails, the instance is still used.
            try { dynamic h = hwp; h.RegisterModule("FilePathCheckDLL", "FilePathCheckerModule"); } catch { }
            try { dynamic h = hwp; h.XHwpWindows.Item(0).Visible = false; } catch { }
        }

        // For example, report.HWP lowercases to .hwp and gives HWP; any other extension, such as
        // .hwpx, gives HWPX.
        string fmt = Path.GetExtension(src).ToLowerInvariant() == ".hwp" ? "HWP" : "HWPX";
        // Open and SaveAs report failure by returning false rather than throwing, so each result
        // is checked.
        bool ok = Retry<bool>(() => { dynamic h = hwp; return h.Open(src, fmt, "forceopen:true"); });
        if (!ok) throw new Exception("한글에서 파일을 열지 못함");

        try
        {
            ok = Retry<bool>(() => { dynamic h = hwp; return h.SaveAs(pdf, "PDF", ""); });
            if (!ok) throw new Exception("한글에서 PDF로 저장하지 못함");
        }
        finally
        {
            // Clear runs even when saving fails, which empties the instance for the next file.
            try { dynamic h = hwp; Retry(delegate { h.Clear(1); }); } catch { }
        }
    }

    void Word(string src, string pdf)
    {
        if (word == null)
        {
            // Checked before Create, so a Word process started by Create itself does not count as
            // already running.
            wordWasRunning = Running("WINWORD");
            word = Create(DocKind.Word);
            try { dynamic w = word; w.DisplayAlerts = 0; } catch { }
            try { dynamic wSec = word; wSec.AutomationSecurity = 3; } catch { }
            if (!wordWasRunning) { try { dynamic w = word; w.Visible = false; } catch { } }
        }

        object doc = null;
        try
        {
            dynamic w = word;
            // Opened read-only and hidden, without conversion prompts or a recent-files entry.
            doc = Retry<object>(() => w.Documents.Open(FileName: src, ConfirmConversions: false, ReadOnly: true, AddToRecentFiles: false, Visible: false));
            Retry(delegate { dynamic d = doc; d.ExportAsFixedFormat(pdf, 17); });
        }
        finally
        {
            if (doc != null)
            {
                try { dynamic d = doc; Retry(delegate { d.Close(0); }); } catch { }
                Release(doc);
            }
        }
    }

    void Ppt(string src, string pdf)
    {
        if (ppt == null)
        {
            pptWasRunning = Running("POWERPNT");
            ppt = Create(DocKind.Ppt);
            try { dynamic pSec = ppt; pSec.AutomationSecurity = 3; } catch { }
        }

        object pres = null;
        try
        {
            dynamic p = ppt;
            pres = Retry<object>(() => p.Presentations.Open(src, -1, 0, 0));
            Retry(delegate { dynamic pr = pres; pr.SaveAs(pdf, 32); });
        }
        finally
        {
            if (pres != null)
            {
                try { dynamic pr = pres; Retry(delegate { pr.Close(); }); } catch { }
                Release(pres);
            }
        }
    }

    public void Dispose()
    {
        // Excel quits only when it holds no open workbooks; no earlier-running flag is kept for
        // it.
        if (xl != null)
        {
            try
            {
                dynamic xlf = xl;
                if ((int)xlf.Workbooks.Count == 0)
                    Retry(delegate { xlf.Quit(); });
            }
            catch { }
            // Each object is released and nulled even if quitting failed, so a later Convert would
            // create a fresh one.
            Release(xl); xl = null;
        }
        if (hwp != null)
        {
            // The Hwp object is always told to quit.
            try { dynamic h = hwp; h.Quit(); } catch { }
            Release(hwp); hwp = null;
        }
        if (word != null)
        {
            try
            {
                // Quits only if this converter started Word and no documents are still open.
                if (!wordWasRunning)
                {
                    dynamic w = word;
                    if ((int)w.Documents.Count == 0) w.Quit(0);
                }
            }
            catch { }
            Release(word); word = null;
        }
        if (ppt != null)
        {
            try
            {
                if (!pptWasRunning)
                {
                    dynamic p = ppt;
                    if ((int)p.Presentations.Count == 0) p.Quit();
                }
            }
            catch { }
            Release(ppt); ppt = null;
        }
        // The two collections around the finalizer wait let any remaining COM wrappers be
        // finalized and released.
        try { GC.Collect(); GC.WaitForPendingFinalizers(); GC.Collect(); } catch { }
    }
}
