/*
 * Entry pairs a document's path with its kind and the state of its PDF.
 */
using System.Drawing;
using System.IO;
using System.Windows.Forms;

class Entry
{
    public string Path;
    public DocKind Kind;
    /// <summary>
    /// Starts as Fresh, the enum's zero value, until assigned.
    /// </summary>
    public PdfState State;
}
