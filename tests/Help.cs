/*
 * Shared test plumbing: reflection helpers reach the program's fields and methods by name, Fixture
 * makes throwaway folders, PdfText reads PDFs through the pdftotext tool, and FakeProgram puts a
 * recording shell script first on PATH. Window, Answer and WaitDone drive a MainForm on the test
 * thread by pumping messages, closing dialogs from a timer and polling the form's running field.
 * The assembly attribute turns off parallel tests, since PATH changes and open forms belong to the
 * whole process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

static class Help
{
    /// <summary>
    /// Covers public and non-public, static and instance members, so Call, Get and Set work
    /// whatever the member's visibility.
    /// </summary>
    public const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;

    public static object Call(object o, string name, params object[] args) { return o.GetType().GetMethod(name, All).Invoke(o, args); }
    public static T Get<T>(object o, string name) { return (T)o.GetType().GetField(name, All).GetValue(o); }
    public static void Set(object o, string name, object v) { o.GetType().GetField(name, All).SetValue(o, v); }

    /// <summary>A new folder holding copies of the named files of tests/data.</summary>
    public static string Fixture(params string[] names)
    {
        var d = Path.Combine(Path.GetTempPath(), "pdfmaker-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        // Copies keep their names, so the program sees the same extensions as the files in the
        // data folder beside the test assembly.
        foreach (var n in names) File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", n), Path.Combine(d, n));
        return d;
    }

    public static string PdfText(string pdf)
    {
        // The "-" output argument makes pdftotext write the text to standard output.
        var p = Process.Start(new ProcessStartInfo("pdftotext", "\"" + pdf + "\" -") { UseShellExecute = false, RedirectStandardOutput = true });
        var text = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return text;
    }

    /// <summary>Puts a recording program of this name first on PATH; returns the file it writes its arguments to.</summary>
    public static string FakeProgram(string name)
    {
        var d = Fixture();
        var exe = Path.Combine(d, name);
        var log = exe + ".log";
        // The script appends all its arguments as one line, so repeated launches accumulate in the
        // log.
        File.WriteAllText(exe, "#!/bin/sh\necho \"$*\" >> \"" + log + "\"\n");
        Process.Start("chmod", "+x \"" + exe + "\"").WaitForExit();
        // The ":" separator and the /bin/sh script tie this to a Unix-like system; the changed
        // PATH stays for the rest of the process.
        Environment.SetEnvironmentVariable("PATH", d + ":" + Environment.GetEnvironmentVariable("PATH"));
        return log;
    }

    public static MainForm Window(params string[] start)
    {
        var f = new MainForm(new List<string>(start));
        f.Show();
        // One round of DoEvents lets the form handle pending load and layout messages before the
        // test reads it.
        Application.DoEvents();
        return f;
    }

    /// <summary>Runs act and closes each dialog it opens; returns the dialogs' captions.</summary>
    public static List<string> Answer(Action act)
    {
        var seen = new List<string>();
        // A WinForms timer ticks on the UI thread even while act sits in a modal dialog's message
        // loop, which is how it can close dialogs that act opens.
        var t = new System.Windows.Forms.Timer { Interval = 200 };
        t.Tick += delegate
        {
            // OpenForms is copied first because closing a form changes the collection during the
            // loop.
            foreach (Form f in new List<Form>(EnumerateForms()))
                if (!(f is MainForm) && f.Visible) { seen.Add(f.Text); f.Close(); }
        };
        t.Start();
        try { act(); } finally { t.Stop(); }
        return seen;
    }

    static IEnumerable<Form> EnumerateForms() { foreach (Form f in Application.OpenForms) yield return f; }

    /// <summary>Pumps messages until the window's conversion has finished.</summary>
    public static void WaitDone(MainForm f)
    {
        // At most 1200 rounds of 50 ms, about a minute, then it gives up even if running is still
        // true; the final DoEvents handles messages posted as the run ended.
        for (int i = 0; i < 1200 && Get<bool>(f, "running"); i++) { Application.DoEvents(); Thread.Sleep(50); }
        Application.DoEvents();
    }
}
