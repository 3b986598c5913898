/*
 * Sorts a document path into a kind by its extension, then reports the state of the PDF with the
 * same name beside it. States.Of first asks Kinds.Installed, which looks up the kind's ProgID through ProgType
 * once per kind and caches the answer. When the application is missing, the PDF is not checked at
 * all. Otherwise the PDF's last-write time is compared with the source's, and NeedsPdf marks Old
 * and None for conversion.
 */
using System;

internal static class Kinds
{
    // 소스 DocKind 식별 — ProgId로 설치 여부, PdfPath로 짝(확장자만 .pdf로)
    public const string Filter = "문서 (엑셀·한글·워드·파워포인트)|*.xlsx;*.xlsm;*.xls;*.hwpx;*.hwp;*.docx;*.doc;*.pptx;*.ppt|모든 파일|*.*";

    public static DocKind Of(string path)
    {
        var name = System.IO.Path.GetFileName(path);
        // This test runs before the extension switch, so "~$a.xlsx" yields None even though its
        // extension matches.
        if (name.StartsWith("~$")) return DocKind.None;            // 엑셀 잠금파일
        // Lowercasing lets ".XLSX" match, and a path with no extension gives "", which falls to
        // None.
        switch (System.IO.Path.GetExtension(path).ToLowerInvariant())
        {
            case ".xlsx": case ".xlsm": case ".xls": return DocKind.Excel;
            case ".hwpx": case ".hwp": return DocKind.Hwp;
            case ".docx": case ".doc": return DocKind.Word;
            case ".pptx": case ".ppt": return DocKind.Ppt;
            default: return DocKind.None;
        }
    }
    public static string Label(DocKind k)
    {
        switch (k){ case DocKind.Excel: return "엑셀"; case DocKind.Hwp: return "한글";
                    case DocKind.Word: return "워드"; case DocKind.Ppt: return "파워포인트"; default: return ""; }
    }
    public static string ProgId(DocKind k)
    {
        switch (k){ case DocKind.Excel: return "Excel.Application"; case DocKind.Hwp: return "HWPFrame.HwpObject";
                    case DocKind.Word: return "Word.Application"; case DocKind.Ppt: return "PowerPoint.Application"; default: return null; }
    }
    // 설치 여부 — 세션 중 바뀔 일이 없어 캐시
    static readonly System.Collections.Generic.Dictionary<DocKind, bool> installed
        = new System.Collections.Generic.Dictionary<DocKind, bool>();
    public static bool Installed(DocKind k)
    {
        bool v;
        if (!installed.TryGetValue(k, out v))
        {
            var pid = ProgId(k);
            // DocKind.None has a null ProgID, so it is cached as not installed without a registry
            // lookup.
            v = (pid != null && ProgType(pid) != null);
            installed[k] = v;
        }
        return v;
    }

    /// <summary>
    /// The class registered under the ProgID. Where COM activation is not supported (Mono), the
    /// class carrying that [ProgId] among the assemblies beside the program; null when none.
    /// </summary>
    public static Type ProgType(string pid)
    {
        try { return Type.GetTypeFromProgID(pid); }
        catch (NotImplementedException) { }
        foreach (var f in System.IO.Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll"))
        {
            Type[] types;
            try { types = System.Reflection.Assembly.LoadFrom(f).GetTypes(); }
            catch (Exception) { continue; } // 읽을 수 없는 어셈블리는 건너뛴다
            foreach (var t in types)
            {
                var a = (System.Runtime.InteropServices.ProgIdAttribute)Attribute.GetCustomAttribute(t, typeof(System.Runtime.InteropServices.ProgIdAttribute));
                if (a != null && a.Value == pid) return t;
            }
        }
        return null;
    }

    /// <summary>
    /// Only the last extension is replaced, so "a.b.xlsx" gives "a.b.pdf", and "r.xlsx" and
    /// "r.docx" share "r.pdf".
    /// </summary>
    public static string PdfPath(string src) { return System.IO.Path.ChangeExtension(src, ".pdf"); }
}


internal static class States
{
    public static PdfState Of(string src, DocKind kind)
    {
        if (!Kinds.Installed(kind)) return PdfState.NotInstalled;
        var pdf = Kinds.PdfPath(src);
        if (!System.IO.File.Exists(pdf)) return PdfState.None;
        // Equal timestamps count as Fresh, so only a source written strictly later than its PDF is
        // Old.
        return (System.IO.File.GetLastWriteTime(pdf) >= System.IO.File.GetLastWriteTime(src))
               ? PdfState.Fresh : PdfState.Old;
    }
    public static string Text(PdfState s, DocKind kind)
    {
        switch (s)
        {
            case PdfState.Fresh: return "✓ PDF 최신";
            case PdfState.Old:   return "⚠ PDF 오래됨";
            case PdfState.None:  return "PDF 없음";
            // The default branch covers NotInstalled and names the missing application by its
            // label.
            default:             return Kinds.Label(kind) + " 설치 안 됨";
        }
    }
    public static bool NeedsPdf(PdfState s) { return s == PdfState.Old || s == PdfState.None; }
}
