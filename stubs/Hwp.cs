/*
 * Stand-in for the Hangul word processor's automation object (HWPFrame.HwpObject), not part of the
 * program: only the members that Converter calls. A .hwp file goes through LibreOffice's Hwp
 * import; a .hwpx file, a zip of XML, gives a PDF of the text in its section XML.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml;

namespace Hwp
{
    [ProgId("HWPFrame.HwpObject")]
    public class HwpObject
    {
        string dir, pdf;

        public Windows XHwpWindows { get; } = new Windows();
        public bool RegisterModule(string moduleType, string moduleData) { return true; }

        /// <summary>Reads the document into a PDF kept until Clear; false when it cannot be read.</summary>
        public bool Open(string fileName, string format, string arg)
        {
            Clear(1);
            dir = LibreOffice.TempDir();
            try
            {
                if (format == "HWP") pdf = LibreOffice.Convert(fileName, "writer_MIZI_Hwp_97", "pdf", dir);
                else
                {
                    var txt = Path.Combine(dir, Path.GetFileNameWithoutExtension(fileName) + ".txt");
                    File.WriteAllText(txt, SectionText(fileName), new UTF8Encoding(false));
                    pdf = LibreOffice.Convert(txt, "Text (encoded):UTF8,LF,,,", "pdf", dir);
                }
            }
            catch (Exception e) when (e is IOException || e is XmlException || e is InvalidDataException) { pdf = null; }
            return pdf != null;
        }

        /// <summary>The text of Contents/section*.xml in order, one line per paragraph.</summary>
        static string SectionText(string hwpx)
        {
            var sb = new StringBuilder();
            using (var zip = ZipFile.OpenRead(hwpx))
            {
                var sections = zip.Entries.Where(e => e.FullName.StartsWith("Contents/section") && e.FullName.EndsWith(".xml"))
                    .OrderBy(e => e.FullName.Length).ThenBy(e => e.FullName).ToList();
                if (sections.Count == 0) throw new InvalidDataException("no section");
                foreach (var e in sections)
                    using (var r = XmlReader.Create(e.Open()))
                    {
                        bool inText = false;
                        while (r.Read())
                            if (r.LocalName == "t") inText = r.NodeType == XmlNodeType.Element && !r.IsEmptyElement;
                            else if (inText && (r.NodeType == XmlNodeType.Text || r.NodeType == XmlNodeType.SignificantWhitespace || r.NodeType == XmlNodeType.Whitespace)) sb.Append(r.Value);
                            else if (r.NodeType == XmlNodeType.EndElement && r.LocalName == "p") sb.Append('\n');
                    }
            }
            return sb.ToString();
        }

        public bool SaveAs(string fileName, string format, string arg)
        {
            if (pdf == null || format != "PDF") return false;
            File.Copy(pdf, fileName, true);
            return true;
        }

        public void Clear(int option)
        {
            if (dir != null) Directory.Delete(dir, true);
            dir = pdf = null;
        }

        public void Quit() { Clear(1); }
    }

    public class Windows
    {
        readonly Window first = new Window();
        public Window Item(int index) { return first; }
    }

    public class Window { public bool Visible { get; set; } }
}
