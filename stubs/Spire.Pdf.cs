// Stand-in for Spire.Pdf (a commercial library, not used here): counts a PDF's pages with Debian's poppler-utils (pdfinfo).
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Stubs;

namespace Spire.Pdf
{
    public class PdfDocument : IDisposable
    {
        public PdfDocument(string path)
        {
            string info = ExternalProgram.Run("pdfinfo", ExternalProgram.UnixPath(path));
            Match match = Regex.Match(info, @"^Pages:\s*(\d+)", RegexOptions.Multiline);
            if (!match.Success)
            {
                throw new InvalidDataException("pdfinfo gave no page count for " + path);
            }
            Pages = new PdfPageCollection(int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture));
        }

        public PdfPageCollection Pages { get; }

        // The page count is all this keeps, so there is nothing to release.
        public void Dispose()
        {
        }
    }

    public class PdfPageCollection
    {
        internal PdfPageCollection(int count)
        {
            Count = count;
        }

        public int Count { get; }
    }
}
