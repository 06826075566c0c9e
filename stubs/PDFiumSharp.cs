// Stand-in for PDFiumSharp (not served on NuGet here): reads page sizes with Debian's poppler-utils
// (pdfinfo) and renders pages with pdftoppm into ImageSharp images.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using Stubs;

namespace PDFiumSharp
{
    public sealed class PdfDocument : IDisposable
    {
        private static readonly Regex PagesLine = new Regex(@"^Pages:\s*(\d+)", RegexOptions.Multiline);
        // With -f/-l, pdfinfo starts each page's lines with "Page N".
        private static readonly Regex CropBoxLine = new Regex(
            @"^Page\s+(\d+)\s+CropBox:\s*(\S+)\s+(\S+)\s+(\S+)\s+(\S+)", RegexOptions.Multiline);
        private static readonly Regex RotLine = new Regex(@"^Page\s+(\d+)\s+rot:\s*(-?\d+)", RegexOptions.Multiline);

        public PdfDocument(string path)
        {
            FilePath = ExternalProgram.UnixPath(path);
            // Without -f/-l pdfinfo describes only the first page; it stops at the last page by itself.
            string info = ExternalProgram.Run(
                "pdfinfo", "-f", "1", "-l", int.MaxValue.ToString(CultureInfo.InvariantCulture), "-box", FilePath);
            Match pagesMatch = PagesLine.Match(info);
            if (!pagesMatch.Success)
            {
                throw new InvalidDataException("pdfinfo gave no page count for " + path);
            }
            int count = int.Parse(pagesMatch.Groups[1].Value, CultureInfo.InvariantCulture);
            var width = new double[count];
            var height = new double[count];
            var rotation = new int[count];
            foreach (Match m in CropBoxLine.Matches(info))
            {
                int index = PageIndex(m.Groups[1].Value);
                if (index < count)
                {
                    width[index] = Number(m.Groups[4].Value) - Number(m.Groups[2].Value);
                    height[index] = Number(m.Groups[5].Value) - Number(m.Groups[3].Value);
                }
            }
            foreach (Match m in RotLine.Matches(info))
            {
                int index = PageIndex(m.Groups[1].Value);
                if (index < count)
                {
                    rotation[index] = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
                }
            }
            var pages = new List<PdfPage>();
            for (int i = 0; i < count; i++)
            {
                // Like PDFium, report the size as displayed, so a page with /Rotate 90 or 270 swaps sides.
                bool turned = ((rotation[i] / 90) & 1) == 1;
                pages.Add(new PdfPage(this, i + 1, turned ? height[i] : width[i], turned ? width[i] : height[i], turned));
            }
            Pages = pages;
        }

        public IReadOnlyList<PdfPage> Pages { get; }

        internal string FilePath { get; }

        public void Dispose()
        {
        }

        private static int PageIndex(string number)
        {
            return int.Parse(number, CultureInfo.InvariantCulture) - 1;
        }

        private static double Number(string text)
        {
            return double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
        }
    }

    public sealed class PdfPage
    {
        private readonly PdfDocument document;
        private readonly int number;
        private readonly bool turnedPage;

        internal PdfPage(PdfDocument document, int number, double width, double height, bool turnedPage)
        {
            this.document = document;
            this.number = number;
            this.turnedPage = turnedPage;
            Width = width;
            Height = height;
        }

        // Size in PDF points (1/72 inch).
        public double Width { get; }

        public double Height { get; }

        // Like PDFium: the page, turned by rotation, is stretched to fill a width x height bitmap.
        public PDFiumBitmap Render(int width, int height, Enums.PDFRotation rotation, Enums.RenderingFlags flags)
        {
            int quarterTurns = (int)rotation & 3;
            // For a quarter turn, render height x width and turn the result, which gives width x height.
            bool swap = (quarterTurns & 1) == 1;
            int renderWidth = swap ? height : width;
            int renderHeight = swap ? width : height;
            string prefix = Path.Combine(Path.GetTempPath(), "pdfpage-" + Guid.NewGuid().ToString("N"));
            string pngPath = prefix + ".png";
            try
            {
                string page = number.ToString(CultureInfo.InvariantCulture);
                // pdftoppm mixes up -scale-to-x/-y on a page with its own /Rotate 90 or 270, so such a page
                // is rendered at one resolution high enough for both sides and stretched below.
                double dpi = 72.0 * Math.Max(renderWidth / Width, renderHeight / Height);
                string[] size = turnedPage
                    ? new[] { "-r", dpi.ToString("R", CultureInfo.InvariantCulture) }
                    : new[] { "-scale-to-x", renderWidth.ToString(CultureInfo.InvariantCulture),
                        "-scale-to-y", renderHeight.ToString(CultureInfo.InvariantCulture) };
                ExternalProgram.Run("pdftoppm", new[] { "-f", page, "-l", page, "-singlefile", "-png" }
                    .Concat(size).Concat(new[] { document.FilePath, prefix }).ToArray());
                Image<Rgba32> image;
                using (var stream = File.OpenRead(pngPath))
                {
                    image = Image.Load<Rgba32>(stream);
                }
                if (image.Width != renderWidth || image.Height != renderHeight)
                {
                    image.Mutate(o => o.Resize(renderWidth, renderHeight));
                }
                if (quarterTurns != 0)
                {
                    image.Mutate(o => o.Rotate((RotateMode)(quarterTurns * 90)));
                }
                return new PDFiumBitmap(image);
            }
            finally
            {
                File.Delete(pngPath);
            }
        }
    }

    public sealed class PDFiumBitmap : IDisposable
    {
        private Image<Rgba32> image;

        internal PDFiumBitmap(Image<Rgba32> image)
        {
            this.image = image;
        }

        // Returns a copy, so it stays valid after this bitmap is disposed.
        public Image AsImageSharpImage()
        {
            return image.Clone();
        }

        public void Dispose()
        {
            image?.Dispose();
            image = null;
        }
    }
}

namespace PDFiumSharp.Enums
{
    public enum PDFRotation
    {
        Normal = 0,
    }

    [Flags]
    public enum RenderingFlags
    {
        LimitImageCache = 0x200,
    }
}
