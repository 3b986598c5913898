/*
 * Stand-in for Microsoft Excel's automation object, not part of the program: only the members that
 * Converter calls. Workbooks are read and turned into PDF by LibreOffice headless.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Excel
{
    [ProgId("Excel.Application")]
    public class Application
    {
        public bool Visible { get; set; }
        public bool DisplayAlerts { get; set; }
        public bool AskToUpdateLinks { get; set; }
        public int AutomationSecurity { get; set; }
        public Workbooks Workbooks { get; } = new Workbooks();
        /// <summary>LibreOffice recalculates while it loads, so nothing is pending here.</summary>
        public bool Ready { get { return true; } }
        public void CalculateUntilAsyncQueriesDone() { }
        public void CalculateFull() { }
        public void Quit() { }
    }

    public class Workbooks
    {
        internal readonly List<Workbook> open = new List<Workbook>();
        public int Count { get { return open.Count; } }

        /// <summary>Reads the workbook into an .xlsx copy; throws when it is not a workbook.</summary>
        public Workbook Open(string fileName, int updateLinks, bool readOnly)
        {
            var dir = LibreOffice.TempDir();
            var copy = LibreOffice.Convert(fileName, Path.GetExtension(fileName).ToLowerInvariant() == ".xls" ? "MS Excel 97" : "Calc MS Excel 2007 XML", "xlsx", dir);
            if (copy == null) { Directory.Delete(dir, true); throw new IOException("Excel cannot open the file: " + fileName); }
            var wb = new Workbook(this, dir, copy);
            open.Add(wb);
            return wb;
        }
    }

    public class Workbook
    {
        readonly Workbooks owner;
        internal readonly string dir, copy;
        internal Workbook(Workbooks owner, string dir, string copy) { this.owner = owner; this.dir = dir; this.copy = copy; Worksheets = new Worksheets(this); }

        public Worksheets Worksheets { get; }
        public void RefreshAll() { }

        /// <summary>Type 0 is PDF; the whole workbook, every sheet.</summary>
        public void ExportAsFixedFormat(int type, string fileName) { LibreOffice.ToPdf(copy, "Calc MS Excel 2007 XML", fileName); }

        public void Close(bool saveChanges) { owner.open.Remove(this); Directory.Delete(dir, true); }
    }

    public class Worksheets
    {
        readonly Workbook wb;
        internal Worksheets(Workbook wb) { this.wb = wb; }
        /// <summary>One-based, as in Excel.</summary>
        public Worksheet this[int index] { get { return new Worksheet(wb, index); } }
    }

    public class Worksheet
    {
        readonly Workbook wb;
        readonly int index;
        internal Worksheet(Workbook wb, int index) { this.wb = wb; this.index = index; }

        /// <summary>Type 0 is PDF; this sheet alone, the others hidden in a copy of the workbook.</summary>
        public void ExportAsFixedFormat(int type, string fileName)
        {
            var one = Path.Combine(wb.dir, "sheet" + index, Path.GetFileName(wb.copy));
            Directory.CreateDirectory(Path.GetDirectoryName(one));
            File.Copy(wb.copy, one);
            using (var zip = ZipFile.Open(one, ZipArchiveMode.Update))
            {
                var entry = zip.GetEntry("xl/workbook.xml");
                string xml;
                using (var r = new StreamReader(entry.Open())) xml = r.ReadToEnd();
                int n = 0;
                xml = Regex.Replace(xml, @"<sheet\s[^>]*>", m => ++n == index ? m.Value
                    : Regex.Replace(m.Value, @"\sstate=""\w+""", "").Replace("<sheet ", "<sheet state=\"hidden\" "));
                xml = Regex.Replace(xml, @"activeTab=""\d+""", "activeTab=\"" + (index - 1) + "\"");
                entry.Delete();
                using (var w = new StreamWriter(zip.CreateEntry("xl/workbook.xml").Open())) w.Write(xml);
            }
            LibreOffice.ToPdf(one, "Calc MS Excel 2007 XML", fileName);
        }
    }
}
