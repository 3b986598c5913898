/*
 * Stand-in for Microsoft PowerPoint's automation object, not part of the program: only the
 * members that Converter calls. Presentations are turned into PDF by LibreOffice headless.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace PowerPoint
{
    [ProgId("PowerPoint.Application")]
    public class Application
    {
        public int AutomationSecurity { get; set; }
        public Presentations Presentations { get; } = new Presentations();
        public void Quit() { }
    }

    public class Presentations
    {
        internal readonly List<Presentation> open = new List<Presentation>();
        public int Count { get { return open.Count; } }

        public Presentation Open(string fileName, int readOnly, int untitled, int withWindow)
        {
            var p = new Presentation(this, fileName);
            open.Add(p);
            return p;
        }
    }

    public class Presentation
    {
        readonly Presentations owner;
        readonly string path;
        internal Presentation(Presentations owner, string path) { this.owner = owner; this.path = path; }

        /// <summary>Format 32 is PDF, the only one Converter asks for.</summary>
        public void SaveAs(string fileName, int format)
        {
            LibreOffice.ToPdf(path, Path.GetExtension(path).ToLowerInvariant() == ".ppt" ? "MS PowerPoint 97" : "Impress MS PowerPoint 2007 XML", fileName);
        }

        public void Close() { owner.open.Remove(this); }
    }
}
