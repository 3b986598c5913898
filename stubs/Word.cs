/*
 * Stand-in for Microsoft Word's automation object, not part of the program: only the members that
 * Converter calls. Documents are turned into PDF by LibreOffice headless.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace Word
{
    [ProgId("Word.Application")]
    public class Application
    {
        public int DisplayAlerts { get; set; }
        public int AutomationSecurity { get; set; }
        public bool Visible { get; set; }
        public Documents Documents { get; } = new Documents();
        public void Quit(int saveChanges) { }
    }

    public class Documents
    {
        internal readonly List<Document> open = new List<Document>();
        public int Count { get { return open.Count; } }

        public Document Open(string FileName, bool ConfirmConversions, bool ReadOnly, bool AddToRecentFiles, bool Visible)
        {
            var d = new Document(this, FileName);
            open.Add(d);
            return d;
        }
    }

    public class Document
    {
        readonly Documents owner;
        readonly string path;
        internal Document(Documents owner, string path) { this.owner = owner; this.path = path; }

        /// <summary>Format 17 is PDF, the only one Converter asks for.</summary>
        public void ExportAsFixedFormat(string outputFileName, int exportFormat)
        {
            LibreOffice.ToPdf(path, Path.GetExtension(path).ToLowerInvariant() == ".doc" ? "MS Word 97" : "MS Word 2007 XML", outputFileName);
        }

        public void Close(int saveChanges) { owner.open.Remove(this); }
    }
}
