/*
 * Chooses between a console batch and a window from the command line: a first argument of /auto
 * sends all arguments to Auto, which converts each listed file with one shared Converter, logs
 * tab-separated OK or FAIL lines and returns the failure count as the exit code. Otherwise
 * existing files and folders are collected as full paths for MainForm, and an optional /shot: path
 * renders the form once to a PNG and exits instead of running the message loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

internal static class Program
{
    public const string Version = "1.0";
    public const string Author = "Sample Developer";
    public const string Contact = "카카오톡 ID sample_contact";

    [DllImport("user32.dll")]
    private static extern bool SetProcessDPIAware();

    [STAThread]
    private static int Main(string[] args)
    {
        // 콘솔 자동 모드
        if (args.Length > 0 && args[0].Equals("/auto", StringComparison.OrdinalIgnoreCase))
            return Auto(args);
        // Any exception from the native DPI call is ignored so startup continues.
        try { SetProcessDPIAware(); } catch { }

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        List<string> files = new List<string>();
        string shot = null;
        foreach (string a in args)
        {
            // "/shot:" is six characters, so "/shot:a.png" yields "a.png"; other arguments naming
            // nothing that exists are silently dropped.
            if (a.StartsWith("/shot:", StringComparison.OrdinalIgnoreCase)) shot = a.Substring(6);
            else if (File.Exists(a) || Directory.Exists(a)) files.Add(Path.GetFullPath(a));
        }

        Application.ThreadException += (s, e) =>
        {
            // In shot mode an unhandled UI-thread exception goes to the shot path plus ".err" and
            // the process exits with code 8 instead of showing a dialog.
            if (shot != null) { File.WriteAllText(shot + ".err", e.Exception.ToString()); Environment.Exit(8); }
            MessageBox.Show("예상하지 못한 오류가 났습니다:\n" + e.Exception.Message + "\n\n문의: " + Contact,
                "PDF 만들기", MessageBoxButtons.OK, MessageBoxIcon.Error);
        };

        // /shot:결과.png 가 있으면 폼을 한 번 그려 보고(자동 테스트용) 즉시 종료
        MainForm f = new MainForm(files);
        {
            if (shot != null)
            {
                f.StartPosition = FormStartPosition.Manual;
                // The form is drawn off-screen, and the loop below pumps messages for about one
                // second (20 × 50 ms) so layout completes before capture.
                f.Location = new System.Drawing.Point(-5000, -5000);
                f.ShowInTaskbar = false;
                f.Show();
                for (int i = 0; i < 20; i++) { Application.DoEvents(); Thread.Sleep(50); }
                using (var bmp = new System.Drawing.Bitmap(f.Width, f.Height))
                {
                    f.DrawToBitmap(bmp, new System.Drawing.Rectangle(0, 0, f.Width, f.Height));
                    DrawChildren(f, f, bmp);
                    bmp.Save(shot, System.Drawing.Imaging.ImageFormat.Png);
                }
                return 0;
            }
            Application.Run(f);
            return 0;
        }
    }

    /// <summary>
    /// Under Mono, whose DrawToBitmap draws the control alone, draws each visible child over its
    /// parent, back to front, at its place in the window. Elsewhere DrawToBitmap drew them already.
    /// </summary>
    private static void DrawChildren(Control c, Form f, System.Drawing.Bitmap bmp)
    {
        // Mono's collection also holds the control's own parts, such as a list's header and items.
        System.Reflection.MethodInfo all = c.Controls.GetType().GetMethod("GetAllControls", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        Control[] kids = all != null ? (Control[])all.Invoke(c.Controls, null) : new Control[0];
        for (int i = kids.Length - 1; i >= 0; i--)
        {
            Control k = kids[i];
            if (!k.Visible) continue;
            System.Drawing.Point p = k.PointToScreen(System.Drawing.Point.Empty);
            k.DrawToBitmap(bmp, new System.Drawing.Rectangle(p.X - f.Left, p.Y - f.Top, k.Width, k.Height));
            DrawChildren(k, f, bmp);
        }
    }

    /// <summary>자동 변환. /auto [/all] [/log:경로] 파일들…  종료코드 = 실패 수.</summary>
    private static int Auto(string[] args)
    {
        bool all = false;
        string log = null;
        List<string> files = new List<string>();
        // Index 1 skips "/auto"; unlike window mode, every other argument is taken as a file
        // without an existence check.
        for (int i = 1; i < args.Length; i++)
        {
            string a = args[i];
            if (a.Equals("/all", StringComparison.OrdinalIgnoreCase)) all = true;
            else if (a.StartsWith("/log:", StringComparison.OrdinalIgnoreCase)) log = a.Substring(5);
            else files.Add(Path.GetFullPath(a));
        }

        StringBuilder sb = new StringBuilder();
        int fail = 0;
        try
        {
            // An exception from creating or disposing the converter is logged as ERROR and counts
            // as one failure.
            using (Converter cv = new Converter())
            {
                cv.AllSheets = all;
                foreach (string f in files)
                {
                    // A failing file adds to the count and the loop continues with the next one.
                    try { cv.Convert(f); sb.AppendLine("OK\t" + f); }
                    catch (Exception ex) { fail++; sb.AppendLine("FAIL\t" + f + "\t" + ex.Message); }
                }
            }
        }
        catch (Exception e)
        {
            fail++;
            sb.AppendLine("ERROR\t\t" + e);
        }

        // The log is written only when /log: is given (five characters stripped), as UTF-8 without
        // a byte-order mark.
        if (log != null) File.WriteAllText(log, sb.ToString(), new UTF8Encoding(false));
        return fail;
    }
}

internal enum DocKind { None, Excel, Hwp, Word, Ppt }
internal enum PdfState { Fresh, Old, None, NotInstalled }
