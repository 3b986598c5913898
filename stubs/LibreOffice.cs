/*
 * Stand-in support, not part of the program: the office stand-ins in this folder hand each
 * document to LibreOffice headless (soffice --headless --convert-to), which does the conversion.
 */
using System;
using System.Diagnostics;
using System.IO;

static class LibreOffice
{
    static readonly string Profile = Path.Combine(Path.GetTempPath(), "office-stand-in-profile");

    /// <summary>A new empty folder for one document's intermediate files.</summary>
    public static string TempDir()
    {
        var d = Path.Combine(Path.GetTempPath(), "office-stand-in-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    /// <summary>
    /// Loads src with the import filter infilter only, and writes it as type "to" (pdf, xlsx…)
    /// into dir. Returns the written file, or null when LibreOffice could not load or write it.
    /// </summary>
    public static string Convert(string src, string infilter, string to, string dir)
    {
        var psi = new ProcessStartInfo("soffice",
            "--headless --norestore \"-env:UserInstallation=" + new Uri(Profile).AbsoluteUri + "\""
            + " \"--infilter=" + infilter + "\" --convert-to " + to + " --outdir \"" + dir + "\" \"" + src + "\"")
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        using (var p = Process.Start(psi))
        {
            p.StandardError.ReadToEndAsync();
            p.StandardOutput.ReadToEnd();
            p.WaitForExit();
        }
        var made = Path.Combine(dir, Path.GetFileNameWithoutExtension(src) + "." + to);
        return File.Exists(made) ? made : null;
    }

    /// <summary>Converts src to PDF and puts it at pdf; throws when no PDF comes out.</summary>
    public static void ToPdf(string src, string infilter, string pdf)
    {
        var dir = TempDir();
        try
        {
            var made = Convert(src, infilter, "pdf", dir);
            if (made == null) throw new IOException("The file could not be opened: " + src);
            File.Copy(made, pdf, true);
        }
        finally { Directory.Delete(dir, true); }
    }
}
