/*
 * Builds one site that holds a file of each convertible kind, runs Generate once through the form
 * with every tool configured, and lets each test check the outputs. The fixture makes the inputs:
 * PDFs are written by hand and Word files as bare zip packages. It then presses Go and keeps the
 * on-screen log and the site log. xUnit shares the fixture across the class, so the slow run
 * happens only once. One test builds its own site to check that stale PDF pages are removed by
 * exact name.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using SixLabors.ImageSharp;
using Xunit;

namespace Tests;

// One Generate run, with every tool set, on a folder holding one file of each kind.
public sealed class ConversionSite : IDisposable
{
	/// <summary>
	/// A fresh two-level site from FolderswebTests.MakeSite; the conversion inputs go into its
	/// media folder.
	/// </summary>
	public readonly string Root = FolderswebTests.MakeSite();
	public readonly string Log;
	public readonly string SiteLog;
	/// <summary>
	/// Office conversion is checked only where soffice exists, and the letter and memo are created
	/// only in that case.
	/// </summary>
	public static readonly bool HasLibreOffice = File.Exists("/usr/bin/soffice");

	public ConversionSite()
	{
		string media = Path.Combine(Root, "media");
		Directory.CreateDirectory(media);
		File.WriteAllText(Path.Combine(media, "shape.svg"), "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"400\" height=\"200\"><rect width=\"400\" height=\"200\" fill=\"#3060c0\"/><circle cx=\"200\" cy=\"100\" r=\"80\" fill=\"#f0c000\"/></svg>");
		File.WriteAllText(Path.Combine(media, "notes.md"), "# Notes\n\nSome *notes*.\n");
		MakePdf(Path.Combine(media, "drawing.ai"), "Drawing");
		// A CorelDRAW file with a blue rectangle and a red circle, written by hand.
		File.Copy(Path.Combine(FolderswebTests.Repo, "tests", "data", "shapes.cdr"), Path.Combine(media, "shapes.cdr"));
		MakePdf(Path.Combine(media, "book.pdf"), "Chapter one", "Chapter two");
		MakePdf(Path.Combine(media, "Scan.PDF"), "Scanned");
		// A four-second 320x240 test pattern at ten frames a second, written before the run
		// starts.
		Run("/usr/bin/ffmpeg", $"-v error -f lavfi -i testsrc=duration=4:size=320x240:rate=10 -pix_fmt yuv420p \"{media}/clip.mp4\"");
		if (HasLibreOffice)
		{
			MakeDocx(Path.Combine(media, "letter.docx"), "Dear reader, this letter became a PDF.");
			// A document whose PDF is already there keeps that PDF.
			MakeDocx(Path.Combine(media, "memo.docx"), "A memo");
			MakePdf(Path.Combine(media, "memo.pdf"), "Memo as sent");
		}
		// Points the HTML compressor at the htmlcompressor jar in the repository, which
		// PagesAreCompressed relies on.
		string work = FolderswebTests.WorkingFolder(Root, settings => settings["html_compressor"] = Path.Combine(FolderswebTests.Repo, "stubs", "tools", "htmlcompressor", "htmlcompressor.jar"));
		using FormDriver driver = new FormDriver(work);
		driver.Click("btnGo");
		// Allows the run a longer limit than the other tests, because every converter is invoked.
		driver.WaitForRun(600);
		// Read on the form's thread, as WinForms controls require.
		Log = driver.UI(() => FormDriver.Get<System.Windows.Forms.TextBox>(driver.Form, "txtLog").Text);
		// The site log numbered 1; PdfGetsAPreviewAndPagesInTheTemplate checks that each file is
		// named in it only once.
		SiteLog = File.ReadAllText(Path.Combine(work, "Foldersweb-1.log"));
	}

	public string Media(string name) => Path.Combine(Root, "media", name);

	/// <summary>
	/// Blocks until the program exits; the exit code is ignored.
	/// </summary>
	private static void Run(string program, string arguments)
	{
		using Process process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false });
		process.WaitForExit();
	}

	// A PDF with one page of Helvetica text for each text.
	internal static void MakePdf(string path, params string[] pages)
	{
		// Objects 1, 2 and 3 are the catalog, the page tree and the font. Page i then takes number
		// 4 + 2i and its content takes 5 + 2i, so two pages give Kids [4 0 R 6 0 R] and Count 2.
		List<string> objects = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", $"<< /Type /Pages /Kids [{string.Join(" ", pages.Select((_, i) => $"{4 + 2 * i} 0 R"))}] /Count {pages.Length} >>", "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>" };
		foreach (string text in pages)
		{
			string stream = $"BT /F1 36 Tf 72 700 Td ({text}) Tj ET 72 100 468 500 re S";
			// Before this add the list holds 3 + 2i objects, so the page becomes number Count + 1,
			// and its content, added next, becomes Count + 2.
			objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 3 0 R >> >> /Contents {objects.Count + 2} 0 R >>");
			objects.Add($"<< /Length {stream.Length} >>\nstream\n{stream}\nendstream");
		}
		StringBuilder pdf = new StringBuilder("%PDF-1.4\n");
		List<int> offsets = new List<int>();
		for (int i = 0; i < objects.Count; i++)
		{
			// The offset of object i + 1 from the start of the file, taken before its header is
			// appended.
			offsets.Add(pdf.Length);
			pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
		}
		int xref = pdf.Length;
		// Entry 0 is the required free head of the free list, so the table has one more row than
		// there are objects.
		pdf.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
		// Each offset is padded to ten digits (9 becomes 0000000009), giving the fixed-width rows
		// the cross-reference table requires.
		offsets.ForEach(offset => pdf.Append($"{offset:D10} 00000 n \n"));
		pdf.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
		// ASCII keeps one byte per character, so the StringBuilder positions recorded above are
		// the byte offsets the xref table needs.
		File.WriteAllText(path, pdf.ToString(), Encoding.ASCII);
	}

	/// <summary>
	/// A minimal Word package: content types, the root relationship to word/document.xml, and one
	/// paragraph of text inserted as is, so the text must hold no XML markup characters.
	/// </summary>
	private static void MakeDocx(string path, string text)
	{
		using ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create);
		Action<string, string> add = (name, content) => { using StreamWriter writer = new StreamWriter(zip.CreateEntry(name).Open()); writer.Write(content); };
		add("[Content_Types].xml", "<?xml version=\"1.0\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/></Types>");
		add("_rels/.rels", "<?xml version=\"1.0\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"r1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"word/document.xml\"/></Relationships>");
		add("word/document.xml", $"<?xml version=\"1.0\"?><w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body><w:p><w:r><w:t>{text}</w:t></w:r></w:p></w:body></w:document>");
	}

	public void Dispose()
	{
	}
}

/// <summary>
/// xUnit builds one ConversionSite for all tests in this class, so they all read the results of a
/// single run.
/// </summary>
public class ConversionTests : IClassFixture<ConversionSite>
{
	private readonly ConversionSite site;

	public ConversionTests(ConversionSite site) => this.site = site;

	/// <summary>
	/// Width and height in pixels, as loaded by ImageSharp.
	/// </summary>
	private static (int, int) Size(string path)
	{
		using Image image = Image.Load(path);
		return (image.Width, image.Height);
	}

	[Fact]
	public void SvgBecomesPngWithAPreview()
	{
		Assert.Equal((400, 200), Size(site.Media("shape.svg.png")));
		// Previews are 800 by 200 for every kind checked here.
		Assert.Equal((800, 200), Size(site.Media("shape.svg - foldersweb.jpg")));
	}

	[Fact]
	public void CdrBecomesPngWithAPreview()
	{
		Assert.True(File.Exists(site.Media("shapes.cdr.png")));
		Assert.Equal((800, 200), Size(site.Media("shapes.cdr - foldersweb.jpg")));
	}

	[Fact]
	public void MarkdownBecomesHtml() => Assert.Contains("<h1>Notes</h1>", File.ReadAllText(site.Media("notes.md.html")));

	[Fact]
	public void AiBecomesPngWithAPreview()
	{
		Assert.True(File.Exists(site.Media("drawing.ai.png")));
		Assert.Equal((800, 200), Size(site.Media("drawing.ai - foldersweb.jpg")));
	}

	[Fact]
	public void PdfGetsAPreviewAndPagesInTheTemplate()
	{
		Assert.Equal((800, 200), Size(site.Media("book.pdf - foldersweb.jpg")));
		string page = File.ReadAllText(site.Media("book.pdf-2.html"));
		Assert.Contains("Chapter two", page);
		Assert.Contains("<title>Chapter two - book.pdf page 2 of 2</title>", page);
		Assert.Contains("Page 2 of 2", page);
		Assert.Contains("book.pdf-1.html", page);
		Assert.Contains("src=\"book.pdf-2.html%20-%20foldersweb.png\"", page);
		Assert.DoesNotContain("data:image/png", page);
		Assert.True(File.Exists(site.Media("book.pdf-2.html - foldersweb.png")));
		// The page thumbnail stands upright: its heading is across the top left.
		using (Image<SixLabors.ImageSharp.PixelFormats.L8> thumbnail = Image.Load<SixLabors.ImageSharp.PixelFormats.L8>(site.Media("book.pdf-1.html - foldersweb.jpg")))
		{
			// Counts the pixels with luminance under 100 in the rectangle from left to right and
			// top to bottom, each range excluding its end.
			Func<int, int, int, int, int> dark = (left, top, right, bottom) => Enumerable.Range(top, bottom - top).Sum(y => Enumerable.Range(left, right - left).Count(x => thumbnail[x, y].PackedValue < 100));
			// There must be some dark text in the top-left 100 by 40 and none right of x = 110,
			// which a rotated page would break.
			Assert.True(dark(0, 0, 100, 40) > 0);
			Assert.Equal(0, dark(110, 0, thumbnail.Width, thumbnail.Height));
		}
		Assert.Contains("book.pdf-2.html", File.ReadAllText(site.Media("index.html")));
		Assert.Contains("media/book.pdf-2.html", File.ReadAllText(Path.Combine(site.Root, "sitemap-page.xml")));
		// A PDF named in capitals gets its pages too, listed under it and not as files of their own.
		Assert.DoesNotContain(">Scan.PDF-1.html<", File.ReadAllText(site.Media("index.html")));
		Assert.Contains("media/Scan.PDF-1.html", File.ReadAllText(Path.Combine(site.Root, "sitemap-page.xml")));
		// The folder is listed again once its PDFs have pages; the site log names each file once.
		Assert.Single(site.SiteLog.Split('\n'), line => line.StartsWith("book.pdf="));
	}

	/// <summary>
	/// floorplan.pdf-1.html ends with the name plan.pdf-1.html, so removing the orphan page must
	/// match whole names and spare the other PDF's pages.
	/// </summary>
	[Fact]
	public void ALeftoverPageGoesAndThePagesOfAPdfNamedLikeItStay()
	{
		string root = FolderswebTests.MakeSite();
		ConversionSite.MakePdf(Path.Combine(root, "floorplan.pdf"), "Ground floor", "First floor");
		ConversionSite.MakePdf(Path.Combine(root, "plan.pdf"), "Plan");
		using FormDriver driver = new FormDriver(FolderswebTests.WorkingFolder(root));
		driver.Click("btnGo");
		driver.WaitForRun();
		Assert.True(File.Exists(Path.Combine(root, "floorplan.pdf-2.html")));
		// plan.pdf was removed and left a page behind.
		File.Delete(Path.Combine(root, "plan.pdf"));
		driver.Click("btnGo");
		driver.WaitForRun();
		Assert.False(File.Exists(Path.Combine(root, "plan.pdf-1.html")));
		Assert.True(File.Exists(Path.Combine(root, "floorplan.pdf-1.html")));
	}

	[Fact]
	public void VideoGetsAPreview() => Assert.Equal((800, 200), Size(site.Media("clip.mp4 - foldersweb.jpg")));

	[Fact]
	public void PagesAreCompressed()
	{
		string index = File.ReadAllText(site.Media("index.html"));
		// The compressor strips comments and the CRLF breaks between tags that the template and
		// the lists otherwise contain.
		Assert.DoesNotContain("<!--", index);
		Assert.DoesNotContain(">\r\n<", index);
	}

	[Fact]
	public void OfficeDocumentBecomesPdfWithPagesAndFontsMovedOut()
	{
		// Passes without checking anything where LibreOffice is absent, matching the fixture,
		// which only makes the documents when it is present.
		if (!ConversionSite.HasLibreOffice)
			return;
		Assert.True(File.Exists(site.Media("letter.pdf")));
		Assert.Contains("Dear reader", File.ReadAllText(site.Media("letter.pdf-1.html")));
		Assert.Contains("Memo as sent", File.ReadAllText(site.Media("memo.pdf")));
		// Fonts pulled out of converted pages are saved as WOFF files under the site's f folder.
		Assert.NotEmpty(Directory.GetFiles(Path.Combine(site.Root, "f"), "*.woff", SearchOption.AllDirectories));
	}
}
