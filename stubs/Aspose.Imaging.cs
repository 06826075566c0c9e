// Stand-in for Aspose.Imaging (a paid library we must not use): loads a CorelDRAW .cdr file by converting it
// with Debian's cdr2xhtml (libcdr-tools), keeps the first page's SVG and rasterises it to PNG with the Svg package.
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using Aspose.Imaging.FileFormats.Cdr;
using Aspose.Imaging.ImageOptions;
using Svg;
using Stubs;

namespace Aspose.Imaging
{
    public abstract class Image : IDisposable
    {
        // Only CorelDRAW files: anything cdr2xhtml cannot read throws.
        public static Image Load(string filePath)
        {
            string xhtml = ExternalProgram.Run("cdr2xhtml", ExternalProgram.UnixPath(filePath));
            return new CdrImage(FirstSvg(xhtml));
        }

        public virtual void Dispose()
        {
        }

        // Takes the first <svg:svg> element out of the XHTML page and writes it as a standalone SVG document.
        private static string FirstSvg(string xhtml)
        {
            XNamespace svg = "http://www.w3.org/2000/svg";
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
            XDocument page;
            using (var reader = XmlReader.Create(new StringReader(xhtml), settings))
            {
                page = XDocument.Load(reader);
            }
            var root = new XElement(page.Descendants(svg + "svg").First());
            foreach (XElement element in root.DescendantsAndSelf())
            {
                element.Attributes().Where(a => a.IsNamespaceDeclaration).Remove();
            }
            root.SetAttributeValue("xmlns", svg.NamespaceName);
            root.SetAttributeValue(XNamespace.Xmlns + "xlink", "http://www.w3.org/1999/xlink");
            return root.ToString(SaveOptions.DisableFormatting);
        }
    }

    public struct Color
    {
        private Color(System.Drawing.Color value)
        {
            Value = value;
        }

        public static Color White { get; } = new Color(System.Drawing.Color.White);

        // The default Color is fully transparent, so it paints nothing.
        internal System.Drawing.Color Value { get; }
    }

    public enum TextRenderingHint
    {
        SingleBitPerPixel = 2,
    }

    public enum SmoothingMode
    {
        None = 3,
    }

    public class ImageOptionsBase
    {
        public VectorRasterizationOptions VectorRasterizationOptions { get; set; }
    }
}

namespace Aspose.Imaging.FileFormats.Png
{
    public enum PngColorType
    {
        TruecolorWithAlpha = 6,
    }
}

namespace Aspose.Imaging.ImageOptions
{
    public class PngOptions : ImageOptionsBase
    {
        // PNGs are always written as 32-bit RGBA.
        public FileFormats.Png.PngColorType ColorType { get; set; } = FileFormats.Png.PngColorType.TruecolorWithAlpha;
    }

    public class VectorRasterizationOptions
    {
        public Color BackgroundColor { get; set; }

        public float PageWidth { get; set; }

        public float PageHeight { get; set; }

        public TextRenderingHint TextRenderingHint { get; set; }

        public SmoothingMode SmoothingMode { get; set; }
    }
}

namespace Aspose.Imaging.FileFormats.Cdr
{
    public class CdrImage : Image
    {
        private readonly string svgText;

        internal CdrImage(string svgText)
        {
            this.svgText = svgText;
            SizeF size = SvgDocument.FromSvg<SvgDocument>(svgText).GetDimensions();
            Width = (int)Math.Round(size.Width);
            Height = (int)Math.Round(size.Height);
        }

        public int Width { get; }

        public int Height { get; }

        // args: background colour, page width, page height (any of them may be left out).
        public ImageOptionsBase GetDefaultOptions(object[] args)
        {
            var options = new VectorRasterizationOptions { PageWidth = Width, PageHeight = Height };
            if (args.Length > 0 && args[0] is Color color)
            {
                options.BackgroundColor = color;
            }
            if (args.Length > 2)
            {
                options.PageWidth = Convert.ToSingle(args[1]);
                options.PageHeight = Convert.ToSingle(args[2]);
            }
            return new PngOptions { VectorRasterizationOptions = options };
        }

        public void Save(string filePath, ImageOptionsBase options)
        {
            VectorRasterizationOptions raster = options.VectorRasterizationOptions;
            int width = (int)Math.Round(raster.PageWidth);
            int height = (int)Math.Round(raster.PageHeight);
            SvgDocument document = SvgDocument.FromSvg<SvgDocument>(svgText);
            if (raster.SmoothingMode == SmoothingMode.None)
            {
                // The Svg package turns anti-aliasing off for crisp-edged shapes.
                document.ShapeRendering = SvgShapeRendering.CrispEdges;
            }
            if (raster.TextRenderingHint == TextRenderingHint.SingleBitPerPixel)
            {
                // SVG text is drawn as outlines, so the same switch gives single-bit text.
                foreach (SvgTextBase text in document.Descendants().OfType<SvgTextBase>())
                {
                    text.ShapeRendering = SvgShapeRendering.CrispEdges;
                }
            }
            using (var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb))
            {
                if (raster.BackgroundColor.Value.A > 0)
                {
                    using (Graphics graphics = Graphics.FromImage(bitmap))
                    {
                        graphics.Clear(raster.BackgroundColor.Value);
                    }
                }
                // Scales the SVG to the bitmap's size.
                document.Draw(bitmap);
                using (var stream = new FileStream(ExternalProgram.UnixPath(filePath), FileMode.Create, FileAccess.Write))
                {
                    bitmap.Save(stream, ImageFormat.Png);
                }
            }
        }
    }
}
