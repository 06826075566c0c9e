/*
 * Indexes one file of a folder: it removes leftover or duplicate generated files, refreshes
 * derived files next to the source, and appends one HTML list item to the folder listing. Derived
 * files include PNG renderings of AI, CDR and SVG, HTML from Markdown, a PDF from office
 * documents, 800x200 JPEG previews, and per-page HTML from PDFs. Each step first asks
 * entry.IsStale with false, then calls it again with true and the same key, number and target
 * after the step succeeds, so fresh outputs are skipped on later runs. Results also go into the
 * form's sitemap lists. The folderScope.reindex flag is raised when new files appear in the
 * folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Aspose.Imaging.FileFormats.Cdr;
using Aspose.Imaging.ImageOptions;
using Privoza.Helpers;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Drawing.Processing;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace Foldersweb
{
	public partial class form1
	{
		private sealed partial class FileIndexer
		{
			/// <summary>
			/// Returns the same builder it was given. The list item is appended only when indexing
			/// reaches the end. Generated or deleted files return early and add nothing, and so
			/// does any caught exception.
			/// </summary>
			internal StringBuilder IndexFile(StringBuilder total, string cur)
			{
				// folderScope supplies the folder being indexed. Its parent path is joined with a
				// backslash to form every sibling path used below.
				var folder = folderScope.folder;
				form1 form = folder.form;
				var taskStatus = folder.taskStatus;
				string parent = folder.parent;

				IndexedFile entry = new IndexedFile();
				entry.indexer = this;
				// CheckStop is called between the steps and inside every polling loop, so a long
				// conversion checks it at least every half second.
				form.CheckStop(taskStatus, true);
				entry.path = parent + "\\" + cur;
				string extension = form.GetExtension(cur);
				// Stores the file name in taskStatus.currentIndexingFile so a status display can
				// show which file is being worked on.
				taskStatus.currentIndexingFile = cur;
				try
				{
					// The PDF helper is created for every file, because the final list item always
					// calls pdf.GenerateLinks(0), even for files that are not PDFs.
					IndexedPdf pdf = new IndexedPdf();
					pdf.file = entry;

					#region Orphaned and duplicate generated files
					// Matches page files produced from a PDF, such as "report.pdf-3.html",
					// "report.pdf-3.html.cache" or "report.pdf-3.html - foldersweb.jpg". Stripping
					// the suffix gives back the source name, "report.pdf" in each case.
					if (Regex.IsMatch(cur, "\\.pdf-(\\d+.html(\\.cache| - foldersweb\\.(jpg|png))?)$", RegexOptions.IgnoreCase))
					{
						string sourceFileName = Regex.Replace(cur, "-(\\d+.html(\\.cache| - foldersweb\\.(jpg|png))?)$", string.Empty);
						bool sourceExists = Directory.GetFiles(parent).Any(filename => sourceFileName.Equals(Path.GetFileName(filename)));
						// When the source PDF is gone, every page file sharing its name is
						// deleted, not just the current one. The escaped source name anchors the
						// pattern so similar names stay untouched.
						if (!sourceExists)
						{
							foreach (string file in Directory.GetFiles(parent))
							{
								form.CheckStop(taskStatus, true);
								if (Regex.IsMatch(Path.GetFileName(file), "^" + Regex.Escape(sourceFileName) + "-(\\d+\\.html(\\.cache| - foldersweb\\.(jpg|png))?)$"))
								{
									DebugLog.Invoke($"Delete \"{file}\"");
									form.TryDelete(file, taskStatus);
								}
							}
						}
						// When the source is present, the page file goes into the document sitemap
						// once. It is still not listed as its own entry because the branch
						// returns.
						if (sourceExists && !form._sitemapDocs.Contains(entry.path))
						{
							SafeMethods.SafeAdd(form._sitemapDocs, entry.path);
						}
						DebugLog.Invoke($"Ignore \"{cur}\"");
						return total;
					}

					// Handles a preview image that sits beside its source. The captured "jpg" or
					// "png" extension is stripped back off to find the source file's name.
					Match previewMatch = Regex.Match(cur, " - foldersweb\\.(jpg|png)$");
					if (previewMatch.Groups.Count >= 2)
					{
						string previewExtension = previewMatch.Groups[1].Value;
						string sourceFileName = Regex.Replace(cur, " - foldersweb\\." + previewExtension + "$", string.Empty);
						bool sourceExists = Directory.GetFiles(parent).Any(filename => sourceFileName.Equals(Path.GetFileName(filename)));
						if (!sourceExists)
						{
							DebugLog.Invoke($"Delete \"{entry.path}\"");
							form.TryDelete(entry.path, taskStatus);
						}
						// A preview whose source still exists is registered once as a sitemap
						// picture. It is never listed itself.
						if (sourceExists && !form._sitemapPics.Contains(entry.path))
						{
							SafeMethods.SafeAdd(form._sitemapPics, entry.path);
						}
						DebugLog.Invoke($"Ignore \"{cur}\"");
						return total;
					}

					// A derived file whose source is missing is deleted. For example,
					// "logo.ai.png" is removed when "logo.ai" no longer exists in the same folder.
					if (cur.EndsWith(".ai.png") && !File.Exists(Regex.Replace(entry.path, "\\.ai\\.png$", ".ai"))
						|| cur.EndsWith(".cdr.png") && !File.Exists(Regex.Replace(entry.path, "\\.cdr\\.png$", ".cdr"))
						|| cur.EndsWith(".md.html") && !File.Exists(Regex.Replace(entry.path, "\\.md\\.html", ".md"))
						|| cur.EndsWith(".svg.png") && !File.Exists(Regex.Replace(entry.path, "\\.svg\\.png$", ".svg")))
					{
						DebugLog.Invoke($"Delete \"{cur}\"");
						form.TryDelete(entry.path, taskStatus);
						return total;
					}

					// Deletes numbered duplicate copies of generated files, such as "a.jpg -
					// foldersweb (2).jpg" or "x.pdf-4 (1).html".
					if (Regex.IsMatch(cur, " - foldersweb \\(\\d+\\)\\.\\w+") || Regex.IsMatch(cur, "\\.pdf-\\d+ \\(\\d+\\)\\.html$"))
					{
						DebugLog.Invoke($"Delete \"{cur}\"");
						form.TryDelete(entry.path, taskStatus);
						return total;
					}
					#endregion

					// Every preview, whether for an image, PDF, office document or video, is
					// written to this one sibling path, "<name> - foldersweb.jpg".
					string previewFileName = cur + " - foldersweb.jpg";
					string previewPath = parent + "\\" + previewFileName;
					// Set when a PNG rendering of a vector format is in use. The image preview
					// step then loads "<name>.png" instead of the source and fills transparency
					// with white.
					bool convertedToPng = false;
					form.CheckStop(taskStatus, true);

					#region AI to PNG
					if (cur.EndsWith(".ai"))
					{
						// Regenerates when the stored state is stale or the PNG is missing. Fast
						// index mode skips conversion, and then the else branch treats the file as
						// converted, just as it does when the PNG is fresh.
						if (!form.IsFastIndexMode && (entry.IsStale("ai", 1L, entry.path + ".png", false) || !File.Exists(entry.path + ".png")))
						{
							// Without a valid converter setting, only an error is logged and
							// convertedToPng stays false.
							if (!form._settingValid.AiToPng)
							{
								DebugLog.Invoke("");
								DebugLog.Invoke($"Error - cannot convert AI to PNG for \"{cur}\" - configure \"aitopng_path\" (v1.0.7.0 or later) setting in Foldersweb.json");
								DebugLog.Invoke("");
							}
							else
							{
								try
								{
									DebugLog.Invoke($"Running AiToPng and waiting for it to convert AI to PNG for \"{entry.path}\"");
									string commandLine = $"\"{Path.Combine(form._aiToPngPath, "AiToPng.exe")}\" \"{entry.path}\"";
									DebugLog.Invoke($"Command line: {commandLine}");
									using (Process process = form.StartProcess(taskStatus, Path.Combine(form._aiToPngPath, "AiToPng.exe"), $"\"{entry.path}\""))
									{
										// Waits in 500 ms slices so CheckStop runs between them.
										// Exceptions from WaitForExit are ignored and the loop
										// simply checks HasExited again.
										while (!process.HasExited)
										{
											form.CheckStop(taskStatus, true);
											try
											{
												process.WaitForExit(500);
											}
											catch (Exception)
											{
											}
										}
										// The exited process is taken out of
										// taskStatus.childProcesses, which StartProcess is given
										// through taskStatus.
										taskStatus.childProcesses.Remove(process);
										// Success needs both a zero exit code and the PNG on disk.
										// Only then is the state marked fresh and the PNG used for
										// the preview.
										if (process.ExitCode != 0 || !File.Exists(entry.path + ".png"))
										{
											DebugLog.Invoke($"Failed to convert AI to PNG for \"{cur}\"");
										}
										else
										{
											form.LogFile(entry.path + ".png", taskStatus);
											entry.IsStale("ai", 1L, entry.path + ".png", true);
											convertedToPng = true;
										}
									}
								}
								catch (Exception aiException)
								{
									DebugLog.Invoke($"{aiException.GetType().Name} - Failed to convert AI to PNG for \"{cur}\": {aiException.StackTrace} - {ExpandInnerException(aiException)}");
								}
							}
						}
						else
						{
							convertedToPng = true;
						}
					}
					#endregion

					#region CDR to PNG
					if (cur.EndsWith(".cdr"))
					{
						if (!form.IsFastIndexMode && (entry.IsStale("cdr", 1L, entry.path + ".png", false) || !File.Exists(entry.path + ".png")))
						{
							try
							{
								// The load is cast to CdrImage, so a file that loads as another
								// image type throws here. That exception is caught and logged
								// below.
								using (CdrImage cdrImage = (CdrImage)Aspose.Imaging.Image.Load(entry.path))
								{
									PngOptions pngOptions = new PngOptions();
									pngOptions.ColorType = Aspose.Imaging.FileFormats.Png.PngColorType.TruecolorWithAlpha;
									// Rasterization options come from the image's defaults, called
									// with a white background and the image's own width and
									// height. Text anti-aliasing and smoothing are then switched
									// off before saving as truecolor PNG with alpha.
									pngOptions.VectorRasterizationOptions = cdrImage.GetDefaultOptions(new object[] { Aspose.Imaging.Color.White, cdrImage.Width, cdrImage.Height }).VectorRasterizationOptions;
									pngOptions.VectorRasterizationOptions.TextRenderingHint = Aspose.Imaging.TextRenderingHint.SingleBitPerPixel;
									pngOptions.VectorRasterizationOptions.SmoothingMode = Aspose.Imaging.SmoothingMode.None;
									cdrImage.Save(entry.path + ".png", pngOptions);
									form.LogFile(entry.path + ".png", taskStatus);
								}
								entry.IsStale("cdr", 1L, entry.path + ".png", true);
								convertedToPng = true;
							}
							catch (Exception cdrException)
							{
								DebugLog.Invoke($"{cdrException.GetType().Name} - Failed to convert CDR to PNG for \"{cur}\": {cdrException.StackTrace} - {ExpandInnerException(cdrException)}");
							}
						}
						else
						{
							convertedToPng = true;
						}
					}
					#endregion

					#region MD to HTML
					// Markdown conversion has no fast-mode fallback. In fast mode the whole block
					// is skipped.
					if (cur.EndsWith(".md") && !form.IsFastIndexMode)
					{
						if (entry.IsStale("md", 1L, entry.path + ".html", false) || !File.Exists(entry.path + ".html"))
						{
							try
							{
								// Markdig renders the whole file to an HTML fragment, written to
								// "<name>.md.html" beside the source.
								string markdownHtml = Markdig.Markdown.ToHtml(File.ReadAllText(entry.path));
								File.WriteAllText(entry.path + ".html", markdownHtml);
								form.LogFile(entry.path + ".html", taskStatus);
								entry.IsStale("md", 1L, entry.path + ".html", true);
							}
							catch (Exception mdException)
							{
								DebugLog.Invoke($"{mdException.GetType().Name} - Failed to convert MD to HTML for \"{cur}\": {mdException.StackTrace} - {ExpandInnerException(mdException)}");
							}
						}
					}
					#endregion

					#region SVG to PNG
					if (cur.EndsWith(".svg"))
					{
						if (!form.IsFastIndexMode && (entry.IsStale("svg", 1L, entry.path + ".png", false) || !File.Exists(entry.path + ".png")))
						{
							try
							{
								// Draw can return null. In that case nothing is saved, the state
								// is not marked fresh and convertedToPng stays false.
								System.Drawing.Bitmap bitmap = Svg.SvgDocument.Open(entry.path).Draw();
								if (bitmap != null)
								{
									// The save path has its backslashes swapped for the platform
									// directory separator. All other paths keep the backslash
									// joins.
									bitmap.Save((entry.path + ".png").Replace('\\', Path.DirectorySeparatorChar), System.Drawing.Imaging.ImageFormat.Png);
									form.LogFile(entry.path + ".png", taskStatus);
									entry.IsStale("svg", 1L, entry.path + ".png", true);
									convertedToPng = true;
								}
							}
							catch (Exception svgException)
							{
								DebugLog.Invoke($"{svgException.GetType().Name} - Failed to convert SVG to PNG for \"{cur}\": {svgException.StackTrace} - {ExpandInnerException(svgException)}");
							}
						}
						else
						{
							convertedToPng = true;
						}
					}
					#endregion

					#region Image preview
					// Format detection runs only for these image extensions. For any other file
					// detectedImageFormat is null, so isImage depends only on convertedToPng.
					string detectedImageFormat = new[] { "avif", "bmp", "gif", "jpeg", "jpg", "png", "svg", "webp" }.Contains(extension) ? TryCodeBlock<string>(entry.DetectImageFormat) : null;
					bool isImage = convertedToPng || !string.IsNullOrWhiteSpace(detectedImageFormat);
					if (isImage)
					{
						DebugLog.Invoke($"Detected image format \"{detectedImageFormat}\" in \"{entry.path}\"");
						// The "image" key uses its own number, separate from the per-format
						// conversion keys, against the preview path.
						if (!entry.IsStale("image", 2L, previewPath, false))
						{
							DebugLog.Invoke($"Preview image for \"{cur}\" still fresh");
						}
						else
						{
							try
							{
								DebugLog.Invoke($"Attempt to generate preview image for \"{entry.path}\"");
								// Any old preview is deleted first. A failed regeneration then
								// leaves no preview, and the list item shows no image for this
								// file.
								if (File.Exists(previewPath))
								{
									DebugLog.Invoke($"Delete \"{previewPath}\"");
									form.TryDelete(previewPath, taskStatus);
								}
								Image image = null;
								string imageSourcePath = convertedToPng ? entry.path + ".png" : entry.path;
								try
								{
									image = Image.Load(imageSourcePath);
								}
								catch (Exception loadException)
								{
									DebugLog.Invoke($"{loadException.GetType().Name} - Failed to load image at \"{imageSourcePath}\": {ExpandInnerException(loadException)}");
								}
								if (image != null)
								{
									double width = image.Width;
									double height = image.Height;
									// Sources narrower than 200 px or shorter than 100 px get no
									// preview, and the staleness state is not marked fresh for
									// them.
									if (!(width >= 200d && height >= 100d))
									{
										DebugLog.Invoke($"\"{cur}\" too small ({width}x{height}), not generating preview image");
									}
									else
									{
										DebugLog.Invoke($"Generating preview image for \"{cur}\"");
										// Transparent areas are filled with white before the JPEG
										// save, which would otherwise drop the alpha channel.
										if (convertedToPng || image.PixelType.AlphaRepresentation.HasValue)
										{
											DebugLog.Invoke("Trace 1");
											image.Mutate(o => o.BackgroundColor(Color.White));
										}
										// Wide images are scaled to 800 px wide, keeping the
										// aspect ratio. For example, 1600x600 becomes 800x300, and
										// the crop below then keeps rows 50 to 249.
										if (width > 800d)
										{
											DebugLog.Invoke("Trace 2");
											height = 800d / width * height;
											width = 800d;
											image.Mutate(o => o.Resize((int)width, (int)height));
										}
										else if (width < 800d)
										{
											DebugLog.Invoke("Trace 3");
											width = 800d;
											float newHeight = Math.Max(200f, (float)(int)height);
											image.Mutate(o => o.Pad(800, (int)newHeight));
										}
										// height here is the scaled or original height, before
										// padding. The crop keeps a vertically centered 200 px
										// band at the full 800 px width.
										if (height > 200d)
										{
											DebugLog.Invoke("Trace 4");
											double y = (height - 200d) / 2d;
											image.Mutate(o => o.Crop(new Rectangle(0, (int)y, (int)width, 200)));
										}
										image.SaveAsJpeg(previewPath);
										form.LogFile(previewPath, taskStatus);
										// The sitemap entry and the fresh mark are written only
										// when the JPEG actually exists after saving.
										if (File.Exists(previewPath))
										{
											if (!form._sitemapPics.Contains(previewPath))
											{
												SafeMethods.SafeAdd(form._sitemapPics, previewPath);
											}
											entry.IsStale("image", 2L, previewPath, true);
										}
									}
								}
							}
							catch (Exception imageException)
							{
								DebugLog.Invoke($"{imageException.GetType().Name} - Failed to generate image-file-source preview image for \"{cur}\": {imageException.StackTrace} - {ExpandInnerException(imageException)}");
							}
						}
					}
					#endregion

					#region Office document to PDF
					form.CheckStop(taskStatus, true);
					bool isOfficeDocument = new[] { "doc", "docx", "xls", "xlsx", "ppt", "pptx" }.Contains(extension);
					// The expected PDF name swaps the last extension, so "report.docx" becomes
					// "report.pdf". A PDF keeps its own name. The value is set for every file but
					// only used for PDFs and office documents.
					pdf.pdfFileNameOnly = extension == "pdf" ? cur : Path.GetFileNameWithoutExtension(cur) + ".pdf";
					bool convertedToPdf = false;
					if (isOfficeDocument)
					{
						// The "doc" state is checked against the target PDF name, so a fresh
						// conversion is not repeated.
						if (!entry.IsStale("doc", 2L, pdf.pdfFileNameOnly, false))
						{
							DebugLog.Invoke($"Preview image for \"{cur}\" still fresh");
						}
						else if (!form._settingValid.LibreOfficePortable)
						{
							DebugLog.Invoke("");
							DebugLog.Invoke($"Error - cannot convert \"{cur}\" to PDF - configure \"libreoffice_portable_path\" setting in Foldersweb.json");
							DebugLog.Invoke("");
						}
						else if (File.Exists(parent + "\\" + pdf.pdfFileNameOnly))
						{
							DebugLog.Invoke("");
							DebugLog.Invoke($"Not converting \"{cur}\" to PDF because \"{pdf.pdfFileNameOnly}\" already exists");
							DebugLog.Invoke("");
						}
						else
						{
							try
							{
								DebugLog.Invoke("");
								DebugLog.Invoke($"Converting \"{cur}\" to PDF");
								if (form._libreOfficeSingleInstance)
								{
									// In single-instance mode the code repeats until no "soffice"
									// process is found: it logs, waits five seconds, kills the
									// processes it saw, and queries again. It only moves on once
									// none remain.
									for (Process[] running = Process.GetProcessesByName("soffice"); running.Length != 0; running = Process.GetProcessesByName("soffice"))
									{
										form.CheckStop(taskStatus, true);
										DebugLog.Invoke("Waiting for other LibreOfficeWriter processes to finish. To close them manually in Task Manager, close any existing \"LibreOfficeWriter.exe\" or \"soffice.exe\" process. To disable waiting, set {\"libreOfficeSingleInstance\": false} in Foldersweb.json");
										Thread.Sleep(5000);
										foreach (Process other in running)
										{
											form.CheckStop(taskStatus, true);
											try
											{
												other.Kill();
											}
											catch (Exception)
											{
											}
										}
									}
								}
								DebugLog.Invoke("Running LibreOfficeWriter and waiting for it to convert to PDF and finish");
								string commandLine = $"{Path.Combine(form._libreOfficePortablePath, "LibreOfficeWriterPortable.exe")}\"\" --convert-to pdf:writer_pdf_Export \"\"{entry.path}\"\" --norestore --headless --outdir \"\"{parent}";
								DebugLog.Invoke($"Command line: {commandLine}");
								// The converter writes into the same folder as the source, so the
								// result lands at parent plus pdfFileNameOnly.
								using (Process process = form.StartProcess(taskStatus, Path.Combine(form._libreOfficePortablePath, "LibreOfficeWriterPortable.exe"), $"--convert-to pdf:writer_pdf_Export \"{entry.path}\" --norestore --headless --invisible --outdir \"{parent}\""))
								{
									while (!process.HasExited)
									{
										form.CheckStop(taskStatus, true);
										try
										{
											process.WaitForExit(500);
										}
										catch (Exception)
										{
										}
									}
									taskStatus.childProcesses.Remove(process);
									if (process.ExitCode != 0)
									{
										DebugLog.Invoke($"Failed to convert to PDF - \"{cur}\" to \"{pdf.pdfFileNameOnly}\"");
									}
									else
									{
										string convertedPdfPath = parent + "\\" + pdf.pdfFileNameOnly;
										int attempts = 0;
										DebugLog.Invoke($"Waiting 1 minute for \"{pdf.pdfFileNameOnly}\" to become available");
										// The PDF can appear after the process exits. The code
										// polls up to 120 times at 500 ms, which is one minute,
										// before giving up.
										for (; attempts < 120 && !File.Exists(convertedPdfPath); attempts++)
										{
											form.CheckStop(taskStatus, true);
											Thread.Sleep(500);
										}
										if (File.Exists(convertedPdfPath))
										{
											convertedToPdf = true;
											DebugLog.Invoke($"Convert \"{cur}\" to \"{pdf.pdfFileNameOnly}\" successful");
											entry.IsStale("doc", 2L, pdf.pdfFileNameOnly, true);
											// A new PDF now exists in the folder, so the folder
											// scope is flagged for reindexing.
											folderScope.reindex = true;
										}
										else
										{
											DebugLog.Invoke($"Convert \"{cur}\" to \"{pdf.pdfFileNameOnly}\" failed");
										}
										DebugLog.Invoke("");
									}
								}
							}
							catch (Exception pdfConversionException)
							{
								DebugLog.Invoke($"{pdfConversionException.GetType().Name} - Failed to convert to PDF - \"{cur}\" to \"{pdf.pdfFileNameOnly}\": {pdfConversionException.StackTrace} - {ExpandInnerException(pdfConversionException)}");
							}
						}
					}
					#endregion

					// Only a real PDF or an office document converted during this call is treated
					// as a PDF here. An office document whose PDF was already fresh gets no PDF
					// processing in this call.
					pdf.isPdf = extension.Equals("pdf") || isOfficeDocument & convertedToPdf;
					pdf.pdfPath = isOfficeDocument ? parent + "\\" + pdf.pdfFileNameOnly : entry.path;
					pdf.previousTitlePrefixes = new List<string>();
					pdf.titles = new Dictionary<int, string>();

					#region PDF preview and PDF to HTML
					// The rest of the PDF handling runs only when the PDF file is on disk.
					if (pdf.isPdf && File.Exists(pdf.pdfPath))
					{
						// The folder's "_template.html" is tracked as a dependency of this file
						// under its own key. A changed template forces the template, compress and
						// per-page steps below even when the PDF itself is unchanged.
						bool templateStale = folder.IsDependencyStale(entry.path, form._root + "\\_template.html", "pdftohtml-template", 11L, false);
						DebugLog.Invoke($"{cur} - PDF generated files stale due to template? {(templateStale ? "Yes" : "No")}");

						if (!entry.IsStale("pdf", 1L, previewPath, false))
						{
							DebugLog.Invoke($"Preview image for \"{pdf.pdfFileNameOnly}\" still fresh");
						}
						else
						{
							try
							{
								DebugLog.Invoke("");
								DebugLog.Invoke($"Generating preview image for \"{pdf.pdfFileNameOnly}\"");
								if (File.Exists(previewPath))
								{
									DebugLog.Invoke($"Delete \"{previewPath}\"");
									form.TryDelete(previewPath, taskStatus);
								}
								// Builds an 800x200 white strip of page thumbnails, each 200 px
								// tall, laid out left to right.
								using (Image<Rgba32> preview = new Image<Rgba32>(800, 200))
								{
									preview.Mutate(o => o.Fill(Color.White));
									int widthUsed = 0;
									foreach (var (thumbnailImage, _, newWidth, _) in form.PdfThumbnails(pdf.pdfPath, 200f, taskStatus))
									{
										form.CheckStop(taskStatus, true);
										if (thumbnailImage != null)
										{
											preview.Mutate(o => o
												.DrawImage(thumbnailImage, new Point(widthUsed, 0), new Rectangle(0, 0, (int)newWidth, 199), 1f)
												.DrawPolygon(Color.Black, 1f,
													new PointF(Math.Min(widthUsed, 799f), 0f),
													new PointF(Math.Min(widthUsed + newWidth, 799f), 0f),
													new PointF(Math.Min(widthUsed + newWidth, 799f), 199f),
													new PointF(Math.Min(widthUsed, 799f), 199f)));
											// Each thumbnail takes its width plus a 10 px gap.
											// Once the running width passes 800 the loop stops,
											// and later pages are clipped away or not drawn.
											widthUsed += (int)newWidth + 10;
											if (widthUsed > 800f)
											{
												break;
											}
										}
									}
									// A preview is saved only if at least one thumbnail was drawn.
									// A PDF that yields no thumbnails gets no preview.
									if (widthUsed > 0)
									{
										DebugLog.Invoke($"Preview image generated for \"{pdf.pdfFileNameOnly}\"");
										DebugLog.Invoke("");
										preview.SaveAsJpeg(previewPath);
										form.LogFile(previewPath, taskStatus);
										if (File.Exists(previewPath))
										{
											if (!form._sitemapPics.Contains(previewPath))
											{
												SafeMethods.SafeAdd(form._sitemapPics, previewPath);
											}
											entry.IsStale("pdf", 1L, previewPath, true);
										}
									}
									else
									{
										DebugLog.Invoke($"No preview image generated for \"{pdf.pdfFileNameOnly}\"");
										DebugLog.Invoke("");
									}
								}
							}
							catch (Exception pdfPreviewException)
							{
								DebugLog.Invoke($"{pdfPreviewException.GetType().Name} - Failed to generate pdf-file-source preview image for \"{pdf.pdfFileNameOnly}\": {pdfPreviewException.StackTrace} - {ExpandInnerException(pdfPreviewException)}");
							}
						}

						form.CheckStop(taskStatus, true);
						// Stale when the whole-conversion state is stale. Outside fast mode it is
						// also stale when the first page's cache file "<pdf>-1.html.cache" is
						// missing.
						bool pdfStale = entry.IsStale("pdftohtml-all", 11L, pdf.pdfPath, false) || !form.IsFastIndexMode && !File.Exists(pdf.pdfPath + "-1.html.cache");
						// Fast mode only logs here. The staleness checks below still decide
						// whether conversion runs.
						if (form.IsFastIndexMode)
						{
							DebugLog.Invoke($"PDF to HTML conversion, FastIndexMode = true, not processing \"{cur}\"");
						}
						// Nothing is converted when both the PDF state and the template dependency
						// are fresh.
						if (!pdfStale && !templateStale)
						{
							DebugLog.Invoke($"PDF to HTML conversion for \"{cur}\" still fresh");
						}
						else if (!form._settingValid.PdfToHtml)
						{
							DebugLog.Invoke("");
							DebugLog.Invoke($"Error - cannot convert PDF to HTML for \"{cur}\" - configure \"pdftohtml_path\" setting (v1.0.9.0 or later) in Foldersweb.json");
							DebugLog.Invoke("");
						}
						else
						{
							form.CheckStop(taskStatus, true);
							// When the PDF is stale, the stored metadata rows for this PDF whose
							// ProcessingMethod starts with "pdftohtml-" are deleted. That prefix
							// covers every per-stage and per-page key used below. The lock on the
							// shared database context keeps other indexers from using it during
							// the removal and save.
							if (!form.IsFastIndexMode & pdfStale)
							{
								lock (form._db)
								{
									form._db.MetadataHeaders.RemoveRange(form._db.MetadataHeaders.Where(metadataHeader => metadataHeader.ProcessingMethod.StartsWith("pdftohtml-") && metadataHeader.FilePath.Equals(form.ToRelativeWebPath(pdf.pdfPath))));
									form._db.SaveChanges();
								}
							}

							// The external conversion reruns when its own state is stale, or when
							// the first page cache is missing.
							bool regenerateHtml = entry.IsStale("pdftohtml-generate-html", 9L, pdf.pdfPath, false);
							if (regenerateHtml || !File.Exists(pdf.pdfPath + "-1.html.cache"))
							{
								if (regenerateHtml)
								{
									// Before reconverting, page files numbered beyond the PDF's
									// current page count are removed. If a PDF shrank from 12 to
									// 10 pages, "-11.html" and "-12.html" are deleted, and the
									// converter rewrites the rest.
									string pdfDirectory = Path.GetDirectoryName(pdf.pdfPath) ?? string.Empty;
									if (!string.IsNullOrWhiteSpace(pdfDirectory))
									{
										DebugLog.Invoke("Deleting previous HTML files");
										int pdfPageCount;
										using (Spire.Pdf.PdfDocument pdfDocument = new Spire.Pdf.PdfDocument(pdf.pdfPath))
											pdfPageCount = pdfDocument.Pages.Count;
										foreach (string file in Directory.EnumerateFiles(pdfDirectory))
										{
											Match pageMatch = Regex.Match(Path.GetFileName(file), "^" + Parse.EscapeRegex(Path.GetFileName(pdf.pdfPath)) + "-(\\d+).html$");
											if (pageMatch.Success && int.TryParse(pageMatch.Groups[1].Value, out int filePage) && filePage > pdfPageCount)
											{
												form.TryDelete(file, taskStatus);
											}
										}
									}
								}
								DebugLog.Invoke("");
								DebugLog.Invoke($"Running PdfToHtml and waiting for it to convert PDF to HTML for \"{pdf.pdfFileNameOnly}\"");
								string commandLine = $"\"{Path.Combine(form._pdftohtmlPath, "PdfToHtml.exe")}\" \"{pdf.pdfPath}\"";
								DebugLog.Invoke($"Command line: {commandLine}");
								using (Process process = form.StartProcess(taskStatus, Path.Combine(form._pdftohtmlPath, "PdfToHtml.exe"), $"\"{pdf.pdfPath}\""))
								{
									StringBuilder output = new StringBuilder();
									while (!process.HasExited)
									{
										form.CheckStop(taskStatus, true);
										try
										{
											process.WaitForExit(500);
										}
										catch (Exception)
										{
										}
										// Output is read while the process runs, one line per poll
										// when a character is waiting. The last non-empty line
										// becomes taskStatus.lastMessage for progress display.
										if (process.StandardOutput.Peek() > 0)
										{
											output.AppendLine(process.StandardOutput.ReadLine());
											taskStatus.lastMessage = output.ToString().Trim().Split("\n", StringSplitOptions.None).Last().Trim();
										}
									}
									taskStatus.childProcesses.Remove(process);
									// Success needs a zero exit code and "<pdf>-1.html" on disk.
									// After success the old ".html.cache" files are deleted, so
									// every page cache is rebuilt from the new output.
									if (process.ExitCode != 0 || !File.Exists(pdf.pdfPath + "-1.html"))
									{
										DebugLog.Invoke($"Failed to convert PDF to HTML for \"{pdf.pdfFileNameOnly}\"");
									}
									else
									{
										DebugLog.Invoke($"PDF to HTML converted \"{pdf.pdfFileNameOnly}\"");
										foreach (string cacheFile in Directory.GetFiles(parent, pdf.pdfFileNameOnly + "-*.html.cache"))
										{
											form.TryDelete(cacheFile, taskStatus);
										}
									}
									entry.IsStale("pdftohtml-generate-html", 9L, pdf.pdfPath, true);
								}
							}

							bool deleteOldHtmlFiles = entry.IsStale("pdftohtml-delete-old-html-files", 11L, pdf.pdfPath, false);
							int pageCount = 0;
							int page = 0;
							string pagePath;
							// Page files written before page 1 are left from an earlier
							// conversion. When no page 1 exists, the minimum date is used, so no
							// page counts as old.
							DateTime firstPageTime = File.Exists(pdf.pdfPath + "-1.html") ? File.GetLastWriteTime(pdf.pdfPath + "-1.html") : new DateTime(0L);
							// Walks "-1.html", "-2.html" and so on until one is missing. Old pages
							// are deleted along with their JPG and PNG previews. Kept pages are
							// counted in pageCount, which limits the per-page loop below.
							while (File.Exists(pagePath = $"{pdf.pdfPath}-{page + 1}.html"))
							{
								form.CheckStop(taskStatus, true);
								if (deleteOldHtmlFiles && File.GetLastWriteTime(pagePath) < firstPageTime)
								{
									DebugLog.Invoke($"Delete \"{pagePath}\"");
									form.TryDelete(pagePath, taskStatus);
									Privoza.Helpers.Linq.ForEach(new[] { $"{pdf.pdfPath}-{page + 1}.html - foldersweb.jpg", $"{pdf.pdfPath}-{page + 1}.html - foldersweb.png" }, DeletePreviewImage);
								}
								else
								{
									pageCount++;
								}
								page++;
							}
							if (deleteOldHtmlFiles)
							{
								entry.IsStale("pdftohtml-delete-old-html-files", 11L, pdf.pdfPath, true);
							}

							// Per-page thumbnails are written as "<pdf>-N.html - foldersweb.jpg".
							// They are regenerated when their state is stale or the first one is
							// missing.
							if (entry.IsStale("pdftohtml-preview-images", 1L, pdf.pdfPath, false) || !File.Exists(pdf.pdfPath + "-1.html - foldersweb.jpg"))
							{
								foreach (var (thumbnail, thumbnailPage, _, _) in form.PdfThumbnails(pdf.pdfPath, 200f, taskStatus))
								{
									form.CheckStop(taskStatus, true);
									if (thumbnail != null)
									{
										string pagePreviewPath = $"{pdf.pdfPath}-{thumbnailPage}.html - foldersweb.jpg";
										thumbnail.SaveAsJpeg(pagePreviewPath);
										form.LogFile(pagePreviewPath, taskStatus);
										if (File.Exists(pagePreviewPath) && !form._sitemapPics.Contains(pagePreviewPath))
										{
											SafeMethods.SafeAdd(form._sitemapPics, pagePreviewPath);
										}
									}
								}
								entry.IsStale("pdftohtml-preview-images", 1L, pdf.pdfPath, true);
							}

							// Each page passes through these stages in order: raw cache, inner PNG
							// extraction, embedded-resource extraction, template, then
							// compression. Each stage has its own per-page key, and
							// "pdftohtml-page-all-N" is marked last.
							for (page = 0; page < pageCount; page++)
							{
								form.CheckStop(taskStatus, true);
								int pageNumber = page + 1;
								pagePath = $"{pdf.pdfPath}-{pageNumber}.html";
								if (entry.IsStale($"pdftohtml-page-all-{pageNumber}", 11L, pdf.pdfPath, false) | templateStale)
								{
									DebugLog.Invoke($"PDF to HTML - processing \"{pdf.pdfPath}-{pageNumber}.html\"");
									string html = null;
									string innerImagePath = $"{pdf.pdfPath}-{pageNumber}.html - foldersweb.png";

									// The ".cache" file keeps the converter's raw page HTML. The
									// page's ".html" is later overwritten with the templated
									// version, so the cache is the source for every rerun.
									if (entry.IsStale($"pdftohtml-cache-{pageNumber}", 9L, pdf.pdfPath, false) || !File.Exists(pagePath + ".cache"))
									{
										// A page listed in the count but no longer on disk is
										// skipped entirely, including its later stages.
										if (!File.Exists(pagePath))
										{
											continue;
										}
										if (!File.Exists(pagePath + ".cache"))
										{
											html = File.ReadAllText(pagePath);
											form.TrySaveTextFile(pagePath + ".cache", html, taskStatus);
											taskStatus.lastUpdateTime = Date.UnixTimestamp;
											taskStatus.lastFileWrite = pagePath + ".cache";
											entry.IsStale($"pdftohtml-cache-{pageNumber}", 9L, pdf.pdfPath, true);
										}
									}

									if (entry.IsStale($"pdftohtml-cache-inner-image-{pageNumber}", 1009L, pdf.pdfPath, false))
									{
										// Extraction runs only when there is no cache, or when the
										// cache is newer than the page HTML. It reads the cache if
										// present, otherwise the page itself.
										if (!File.Exists(pagePath + ".cache") || File.GetLastWriteTime(pagePath + ".cache") > File.GetLastWriteTime(pagePath))
										{
											html = File.ReadAllText(File.Exists(pagePath + ".cache") ? pagePath + ".cache" : pagePath);
											// Only the first img tag with an inline base64 PNG is
											// handled. Group 2 is the whole data URI and group 3
											// its base64 payload.
											Match imageMatch = Regex.Match(html, "<img([\\s\\S]+?\\s*)src=\"(data:image/png;base64,([\\s\\S]+?))\"");
											string imageBase64 = imageMatch.Groups[3]?.Value;
											if (!string.IsNullOrWhiteSpace(imageBase64))
											{
												DebugLog.Invoke($"PDF to HTML - generating inner PNG image for \"{pdf.pdfPath}-{pageNumber}.html\"");
												Image.Load(Convert.FromBase64String(imageBase64)).SaveAsPng(innerImagePath);
												form.LogFile(innerImagePath, taskStatus);
												// The data URI is cut out by index and replaced with
												// the URI-encoded relative name of the saved PNG.
												// The edited HTML is saved back to the cache.
												html = html.Remove(imageMatch.Groups[2].Index, imageMatch.Groups[2].Length).Insert(imageMatch.Groups[2].Index, form.UriEncode(form.ToRelativeWebPath(Path.GetFileName(innerImagePath))));
												form.TrySaveTextFile(pagePath + ".cache", html, taskStatus);
												taskStatus.lastUpdateTime = Date.UnixTimestamp;
												taskStatus.lastFileWrite = pagePath + ".cache";
												// The inner-image state is marked fresh only when
												// the PNG exists and passes IsValidImageFile.
												// Otherwise the step reruns next time.
												if (File.Exists(innerImagePath) && IsValidImageFile(innerImagePath))
												{
													entry.IsStale($"pdftohtml-cache-inner-image-{pageNumber}", 1009L, pdf.pdfPath, true);
													if (!form._sitemapPics.Contains(innerImagePath))
													{
														SafeMethods.SafeAdd(form._sitemapPics, innerImagePath);
													}
													DebugLog.Invoke($"PDF to HTML - generated inner PNG image for \"{pdf.pdfPath}-{pageNumber}.html\"");
												}
												else
												{
													DebugLog.Invoke($"PDF to HTML - could not generate inner PNG image for \"{pdf.pdfPath}-{pageNumber}.html\"");
												}
											}
										}
									}

									if (entry.IsStale($"pdftohtml-cache-embedded-{pageNumber}", 1011L, pdf.pdfPath, false))
									{
										if (!File.Exists(pagePath + ".cache") || File.GetLastWriteTime(pagePath + ".cache") > File.GetLastWriteTime(pagePath))
										{
											html = File.ReadAllText(File.Exists(pagePath + ".cache") ? pagePath + ".cache" : pagePath);
											// Finds inline fonts and images in CSS "src:url(...)"
											// and SVG "xlink:href=" attributes. Matches are
											// handled from last to first, so replacing one data
											// URI with a shorter URL does not shift the indexes of
											// earlier matches.
											foreach (Match embeddedMatch in Enumerable.Reverse(Regex.Matches(html, "(src:url\\(|xlink:href=)\"(data:([^;]+);base64,([\\s\\S]+?))\"(\\)?)").Cast<Match>()))
											{
												// The file extension is the last part of the MIME
												// type split on "-" or "/". "font/woff2" gives
												// "woff2" and "application/x-font-ttf" gives "ttf".
												string embeddedExtension = Regex.Split(embeddedMatch.Groups[3]?.Value ?? string.Empty, "[\\-/]").Last();
												string embeddedBase64 = embeddedMatch.Groups[4]?.Value;
												if (!string.IsNullOrWhiteSpace(embeddedExtension) && !string.IsNullOrWhiteSpace(embeddedBase64))
												{
													try
													{
														byte[] embeddedBytes = Convert.FromBase64String(embeddedBase64);
														bool isWoff = "woff".Equals(embeddedExtension) || "woff2".Equals(embeddedExtension);
														// WOFF and WOFF2 data goes through a local HTTP
														// service that writes a modified copy into a
														// temporary folder. Without a success status and the
														// modified file, an exception is thrown. The empty
														// catch then leaves that data URI unchanged.
														if (isWoff && form._settingValid.PythonDependencies)
														{
															string woffFolder = Path.Combine(Path.GetTempPath(), "foldersweb_woff_" + Guid.NewGuid().ToString("N"));
															string originalWoffPath = Path.Combine(woffFolder, "original." + embeddedExtension);
															string modifiedWoffPath = Path.Combine(woffFolder, "modified." + embeddedExtension);
															Directory.CreateDirectory(woffFolder);
															File.WriteAllBytes(originalWoffPath, embeddedBytes);
															using (HttpClient client = new HttpClient())
															{
																HttpResponseMessage response = client.PostAsJsonAsync("http://127.0.0.1:53254/reset", new { original = originalWoffPath, modified = modifiedWoffPath }).Result;
																if (!response.IsSuccessStatusCode || !File.Exists(modifiedWoffPath))
																{
																	throw new InvalidOperationException("Reset WOFF Metadata Timestamps - failed - " + response.Content.ReadAsStringAsync().Result);
																}
																embeddedBytes = File.ReadAllBytes(modifiedWoffPath);
																Directory.Delete(woffFolder, true);
															}
														}
														string md5 = form.Md5Bytes(embeddedBytes).ToLower();
														string sha1 = form.Sha1Bytes(Enumerable.Reverse(embeddedBytes).ToArray()).ToLower();
														int embeddedLength = embeddedBytes.Length;
														// The URL is derived from content: the byte length,
														// the first 8 hex digits of the MD5, then the last 8
														// MD5 digits followed by the first 8 SHA-1 digits of
														// the reversed bytes. The result looks like
														// "/f/1234/xxxxxxxx/yyyyyyyyzzzzzzzz.woff2".
														// Identical data from any page maps to the same
														// file.
														string embeddedUrl = $"/f/{embeddedLength}/{md5.Substring(0, 8)}/{md5.Substring(md5.Length - 8, 8)}{sha1.Substring(0, 8)}.{embeddedExtension}";
														string embeddedPath = (form._root + embeddedUrl).Replace("/", "\\");
														if (!File.Exists(embeddedPath))
														{
															Directory.CreateDirectory(Path.GetDirectoryName(embeddedPath));
															File.WriteAllBytes(embeddedPath, embeddedBytes);
															form.LogFile(embeddedPath, taskStatus);
															DebugLog.Invoke($"Created new \"{embeddedPath}\" for \"{pagePath}.cache\"");
														}
														else
														{
															// An existing file with the same content is reused.
															// Only its write time is updated.
															File.SetLastWriteTime(embeddedPath, DateTime.Now);
															DebugLog.Invoke($"Re-use existing \"{embeddedPath}\" for \"{pagePath}.cache\"");
														}
														html = html.Remove(embeddedMatch.Groups[2].Index, embeddedMatch.Groups[2].Length).Insert(embeddedMatch.Groups[2].Index, embeddedUrl);
														// The cache is rewritten after each replacement, so
														// resources already extracted stay replaced even if
														// a later match throws.
														File.WriteAllText(pagePath + ".cache", html);
													}
													catch
													{
													}
												}
											}
											entry.IsStale($"pdftohtml-cache-embedded-{pageNumber}", 1011L, pdf.pdfPath, true);
										}
									}

									if (File.Exists(pagePath + ".cache"))
									{
										html = File.ReadAllText(pagePath + ".cache");
										form.CheckStop(taskStatus, true);
										DebugLog.Invoke($"PDF to HTML - generate page title for \"{pdf.pdfPath}-{pageNumber}.html\"");
										// In fast mode the title is null. GeneratePageTitle
										// receives the page number and total count and may use the
										// titles gathered in the pdf helper.
										string title = form.IsFastIndexMode ? null : pdf.GeneratePageTitle(html, pageNumber, pageCount);
										if (entry.IsStale($"pdftohtml-apply-template-{pageNumber}", 11L, pdf.pdfPath, false) | templateStale)
										{
											DebugLog.Invoke($"PDF to HTML - apply template to \"{pdf.pdfPath}-{pageNumber}.html\"");
											string titleTag = "<title>" + form.HtmlEncode(title) + "</title>";
											// With a "_header.html" in the folder, the header's
											// existing title is replaced, or the title is inserted
											// before "</head>", or it is placed right after the
											// header-begin marker. Without that file, a bare
											// marker pair holding only the title is used.
											string headerHtml = File.Exists(parent + "\\_header.html")
												? header.IndexOf("<title>") >= 0
													? Regex.Replace(header, "<title>[\\s\\S]*?</title>", titleTag)
													: header.IndexOf("</head>") >= 0
														? Regex.Replace(header, "</head>", titleTag + "</head>")
														: header.Replace("<!-- Header: begin -->", "<!-- Header: begin -->" + titleTag)
												: "<!-- Header: begin -->" + titleTag + "<!-- Header: end -->";
											// The raw page's doctype-through-charset preamble and
											// its head, body and html tags are stripped so it fits
											// the [CONTENT] slot. The header, footer, links and a
											// "Page N of M" navigation entry fill the other
											// placeholders.
											html = form._template
												.Replace("[CONTENT]", "<!-- Content: begin -->" + Regex.Replace(html, "(<!DOCTYPE[\\s\\S]+<meta charset=\"utf-8\">|</head>|<body>|</body>|</html>)\\s*", string.Empty) + "<!-- Content: end -->")
												.Replace("[FOOTER]", footer)
												.Replace("[HEADER]", headerHtml)
												.Replace("[LINKS]", "<!-- Links: begin -->" + pdf.GenerateLinks(page + 1) + "<!-- Links: end-->")
												.Replace("[NAVIGATION]", $"<!-- Navigation: begin -->{navigation}<li><a href=\"{form.UriEncode(pdf.pdfFileNameOnly)}\">{form.HtmlEncode(pdf.pdfFileNameOnly)}</a></li><li>Page {page + 1} of {pageCount}</li><!-- Navigation: end -->");
											DebugLog.Invoke($"PDF to HTML - apply template to \"{pdf.pdfPath}-{pageNumber}.html\"");
											// The templated result overwrites the page's ".html".
											// The untemplated source stays in ".cache".
											form.TrySaveTextFile(pagePath, html, taskStatus);
											form.LogFile(pagePath, taskStatus);
											entry.IsStale($"pdftohtml-apply-template-{pageNumber}", 11L, pdf.pdfPath, true);
										}

										form.CheckStop(taskStatus, true);
										// Compression runs in place, using the page file as both
										// input and output, and is marked fresh only on a zero
										// exit code.
										if (form._settingValid.CanCompressHtml)
										{
											if (entry.IsStale($"pdftohtml-compress-{pageNumber}", 11L, pdf.pdfPath, false) | templateStale)
											{
												DebugLog.Invoke("Running HtmlCompressor and waiting for it to compress HTML");
												string commandLine = $"\"{form._javaPath}\" -jar {form._htmlCompressorCommandLine} --type html -o \"{pagePath}\" \"{pagePath}\"";
												DebugLog.Invoke($"Command line: {commandLine}");
												using (Process process = form.StartProcess(taskStatus, form._javaPath, $"-jar {form._htmlCompressorCommandLine} --type html -o \"{pagePath}\" \"{pagePath}\""))
												{
													while (!process.HasExited)
													{
														form.CheckStop(taskStatus, true);
														try
														{
															process.WaitForExit(500);
														}
														catch (Exception)
														{
														}
													}
													taskStatus.childProcesses.Remove(process);
													if (process.ExitCode != 0)
													{
														DebugLog.Invoke($"Failed to compress HTML for \"{pdf.pdfFileNameOnly}-{pageNumber}.html\"");
													}
													else
													{
														entry.IsStale($"pdftohtml-compress-{pageNumber}", 11L, pdf.pdfPath, true);
													}
												}
											}
										}
										// The page is marked done only when a cache existed. A
										// page without a cache is retried on the next run.
										entry.IsStale($"pdftohtml-page-all-{pageNumber}", 11L, pdf.pdfPath, true);
									}
								}
							}

							DebugLog.Invoke($"PDF to HTML - conversion done for \"{pdf.pdfFileNameOnly}\"");
							entry.IsStale("pdftohtml-all", 11L, pdf.pdfPath, true);
							// The template dependency is marked fresh only after every page has
							// been processed.
							folder.IsDependencyStale(entry.path, form._root + "\\_template.html", "pdftohtml-template", 11L, true);
							// Pages now exist beside the PDF, so the folder is flagged for
							// reindexing.
							if (File.Exists(pdf.pdfPath + "-1.html"))
							{
								folderScope.reindex = true;
							}
						}

						DebugLog.Invoke("");
						// Every page file of this PDF found in the folder is registered once in
						// the PDF-page sitemap, whether or not conversion ran.
						foreach (string pdfPageFile in form.GetPdfPageFiles(folder.parentInfo, true, pdf.pdfFileNameOnly))
						{
							if (!form._sitemapPdfPages.Contains(pdfPageFile))
							{
								SafeMethods.SafeAdd(form._sitemapPdfPages, pdfPageFile);
							}
						}
					}
					#endregion

					#region Video preview
					form.CheckStop(taskStatus, true);
					bool isVideo = false;
					// Files already handled as an image, office document or PDF never get a video
					// preview. Of the other files, only these extensions are probed.
					if (!isImage && !isOfficeDocument && !pdf.isPdf && new[] { "3gp", "3gpp", "3g2", "3gpp2", "avi", "mp4", "mpg4", "mpeg", "mpv", "ogv", "ts", "webm" }.Contains(extension))
					{
						if (form._settingValid.Ffmpeg)
						{
							if (!entry.IsStale("video", 1L, previewPath, false))
							{
								DebugLog.Invoke($"Preview image for \"{cur}\" still fresh");
							}
							else
							{
								try
								{
									string commandLine = $"\"{Path.Combine(form._ffmpegPath, "ffprobe.exe")}\" -loglevel error -show_entries stream=codec_type -of default=nw=1 \"{entry.path}\"";
									DebugLog.Invoke($"ffprobe detect video, command line: {commandLine}");
									using (Process probeProcess = form.StartProcess(taskStatus, Path.Combine(form._ffmpegPath, "ffprobe.exe"), $"-loglevel error -show_entries stream=codec_type -of default=nw=1 \"{entry.path}\""))
									{
										try
										{
											// The probe waits at most ten seconds without polling
											// CheckStop. Its output must then contain
											// "codec_type=video" with a zero exit code to count as
											// a video.
											probeProcess.WaitForExit(10000);
										}
										catch (Exception)
										{
										}
										taskStatus.childProcesses.Remove(probeProcess);
										isVideo = (probeProcess.StandardOutput.ReadToEnd() + "\n" + probeProcess.StandardError.ReadToEnd()).Contains("codec_type=video") && probeProcess.ExitCode == 0;
										if (isVideo)
										{
											// Extracted frames go into a fresh temporary folder,
											// deleted in the finally block whatever happens below.
											DirectoryInfo framesFolder = Directory.CreateTempSubdirectory("foldersweb-");
											try
											{
												commandLine = $"\"{Path.Combine(form._ffmpegPath, "ffprobe.exe")}\" -v error -select_streams v:0 -show_entries stream=width,height -of csv=s=x:p=0 \"{entry.path}\"";
												DebugLog.Invoke("");
												DebugLog.Invoke($"ffmpeg get video resolution, command line: {commandLine}");
												using (Process resolutionProcess = form.StartProcess(taskStatus, Path.Combine(form._ffmpegPath, "ffprobe.exe"), $" -v error -select_streams v:0 -show_entries stream=width,height -of csv=s=x:p=0 \"{entry.path}\""))
												{
													while (!resolutionProcess.HasExited)
													{
														form.CheckStop(taskStatus, true);
														try
														{
															resolutionProcess.WaitForExit(500);
														}
														catch (Exception)
														{
														}
													}
													taskStatus.childProcesses.Remove(resolutionProcess);
													// Reads "WIDTHxHEIGHT" from the probe output. If no
													// match is found, float.Parse throws, and the outer
													// catch logs the failure.
													Match resolution = Regex.Match(resolutionProcess.StandardOutput.ReadToEnd() + "\n" + resolutionProcess.StandardError.ReadToEnd(), "(\\d+)x(\\d+)");
													float videoWidth = float.Parse(resolution.Groups[1].Value);
													float videoHeight = float.Parse(resolution.Groups[2].Value);
													int newHeight = 99;
													// Thumbnails are 99 px tall, so two rows with a 2 px
													// gap fill 200. A 1920x1080 video gives newWidth =
													// 1920*99/1080 = 176, and thumbnailCount =
													// (int)(800/176*2) = 9.
													float newWidth = videoWidth * newHeight / videoHeight;
													int thumbnailCount = (int)(800f / newWidth * 2f);
													form.CheckStop(taskStatus, true);

													commandLine = $"\"{Path.Combine(form._ffmpegPath, "ffprobe.exe")}\" -v error -show_entries format=duration -of default=noprint_wrappers=1:nokey=1 \"{entry.path}\"";
													DebugLog.Invoke("");
													DebugLog.Invoke($"ffmpeg get video duration, command line: {commandLine}");
													using (Process durationProcess = form.StartProcess(taskStatus, Path.Combine(form._ffmpegPath, "ffprobe.exe"), $"-v error -show_entries format=duration -of default=noprint_wrappers=1:nokey=1 \"{entry.path}\""))
													{
														while (!durationProcess.HasExited)
														{
															form.CheckStop(taskStatus, true);
															try
															{
																durationProcess.WaitForExit(500);
															}
															catch (Exception)
															{
															}
														}
														taskStatus.childProcesses.Remove(durationProcess);
														// The first number in the output is parsed with the
														// invariant culture and truncated to whole seconds.
														// For example, "90.48" gives 90.
														int duration = (int)double.Parse(Regex.Match(durationProcess.StandardOutput.ReadToEnd() + "\n" + durationProcess.StandardError.ReadToEnd(), "([\\d.]+)").Groups[1].Value, CultureInfo.InvariantCulture);
														form.CheckStop(taskStatus, true);

														// One frame per second is written as 0001.jpg,
														// 0002.jpg and so on. Frame indexes therefore
														// roughly match seconds, which the spacing below
														// relies on.
														commandLine = $"\"{Path.Combine(form._ffmpegPath, "ffmpeg.exe")}\" -hwaccel cuda -i \"{entry.path}\" -r 1/1 -qscale:v 4 \"{Path.Combine(framesFolder.FullName, "%04d.jpg")}\"";
														DebugLog.Invoke("");
														DebugLog.Invoke($"ffmpeg extract video frames, command line: {commandLine}");
														using (Process extractProcess = form.StartProcess(taskStatus, Path.Combine(form._ffmpegPath, "ffmpeg.exe"), $"-i \"{entry.path}\" -r 1/1 -qscale:v 4 \"{Path.Combine(framesFolder.FullName, "%04d.jpg")}\""))
														{
															// The output is drained as it comes, or ffmpeg's progress
															// fills the pipe and ffmpeg waits on it.
															extractProcess.BeginOutputReadLine();
															extractProcess.BeginErrorReadLine();
															while (!extractProcess.HasExited)
															{
																form.CheckStop(taskStatus, true);
																try
																{
																	extractProcess.WaitForExit(500);
																}
																catch (Exception)
																{
																}
															}
															taskStatus.childProcesses.Remove(extractProcess);
															form.CheckStop(taskStatus, true);

															FileInfo[] frames = framesFolder.GetFiles();
															int lastPickedFrame = 0;
															List<int> pickedFrames = new List<int>();
															// Picks frames spaced about duration/thumbnailCount
															// apart, starting at array index 1. A 90-second
															// video with 9 thumbnails takes a frame at least
															// every 10 indexes. Frames that IsImageEmpty rejects
															// are skipped without moving the spacing point.
															for (int frame = 1; frame < frames.Length && pickedFrames.Count < thumbnailCount; frame++)
															{
																form.CheckStop(taskStatus, true);
																if (lastPickedFrame <= 0 || frame >= lastPickedFrame + duration / thumbnailCount)
																{
																	string framePath = frames[frame].FullName;
																	DebugLog.Invoke($"Processing video thumbnail {pickedFrames.Count + 1} - \"{Path.GetFileName(framePath)}\"");
																	using Image frameImage = Image.Load(framePath);
																	frameImage.Mutate(o => o.Resize(new Size((int)newWidth, newHeight)));
																	if (!form.IsImageEmpty(frameImage))
																	{
																		pickedFrames.Add(frame);
																		lastPickedFrame = frame;
																	}
																}
															}

															// If spacing yielded too few frames, random indexes
															// fill the gap. The attempts counter is shared
															// across all draws and capped at the frame count, so
															// the loop ends even when most frames are empty.
															if (pickedFrames.Count < thumbnailCount)
															{
																Random random = new Random();
																int attempts = 0;
																List<int> triedFrames = new List<int>();
																while (attempts < frames.Length && pickedFrames.Count < thumbnailCount)
																{
																	form.CheckStop(taskStatus, true);
																	int candidate;
																	do
																	{
																		form.CheckStop(taskStatus, true);
																		DebugLog.Invoke("Picking a random video frame");
																		attempts++;
																		candidate = random.Next(frames.Length);
																	}
																	while (attempts < frames.Length && (pickedFrames.Contains(candidate) || triedFrames.Contains(candidate)));
																	if (!pickedFrames.Contains(candidate) && !triedFrames.Contains(candidate))
																	{
																		string framePath = frames[candidate].FullName;
																		DebugLog.Invoke($"Processing video thumbnail {pickedFrames.Count + 1} - \"{Path.GetFileName(framePath)}\"");
																		using Image frameImage = Image.Load(framePath);
																		triedFrames.Add(candidate);
																		frameImage.Mutate(o => o.Resize(new Size((int)newWidth, newHeight)));
																		if (!form.IsImageEmpty(frameImage))
																		{
																			pickedFrames.Add(candidate);
																		}
																	}
																}
															}

															form.CheckStop(taskStatus, true);
															using Image<Rgba32> preview = new Image<Rgba32>(800, 200);
															preview.Mutate(o => o.Fill(Color.White));
															int widthUsed = 0;
															int heightUsed = 0;
															// Fills two 99 px rows with a 2 px gap between
															// thumbnails. With newWidth 176 and 9 thumbnails:
															// four fit in row one (widthUsed 712), and the fifth
															// overflows. It is drawn clipped at 712, and its
															// right cutoffWidth = 800 - 178*4 = 88 px starts row
															// two, setting widthUsed to 90. Four more then
															// follow in row two.
															for (int index = 0; index < pickedFrames.Count; index++)
															{
																form.CheckStop(taskStatus, true);
																using Image thumbnailImage = Image.Load(frames[pickedFrames[index]].FullName);
																thumbnailImage.Mutate(o => o.Resize(new Size((int)newWidth, newHeight)));
																if (widthUsed + newWidth > 800f && heightUsed + newHeight < 200f)
																{
																	preview.Mutate(o => o
																		.DrawImage(thumbnailImage, new Point(widthUsed, heightUsed), new Rectangle(0, 0, (int)newWidth - 1, newHeight - 1), 1f)
																		.DrawPolygon(Color.Black, 1f,
																			new PointF(Math.Min(widthUsed + newWidth - 1f, 799f) * 2f, heightUsed),
																			new PointF(Math.Min(widthUsed, 799f), heightUsed),
																			new PointF(Math.Min(widthUsed, 799f), heightUsed + newHeight - 1),
																			new PointF(Math.Min(widthUsed + newWidth - 1f, 799f) * 2f, heightUsed + newHeight - 1)));
																	heightUsed += newHeight + 2;
																	if (heightUsed < 200f)
																	{
																		int cutoffWidth = (int)(800f - (newWidth + 2f) * (thumbnailCount / 2));
																		preview.Mutate(o => o
																			.DrawImage(thumbnailImage, new Point(0, heightUsed), new Rectangle(thumbnailImage.Width - cutoffWidth - 2, 0, cutoffWidth, newHeight), 1f)
																			.DrawPolygon(Color.Black, 1f,
																				new PointF(-1f, heightUsed),
																				new PointF(Math.Min(cutoffWidth - 1, 799f), heightUsed),
																				new PointF(Math.Min(cutoffWidth - 1, 799f), heightUsed + newHeight - 1),
																				new PointF(-1f, heightUsed + newHeight - 1)));
																		widthUsed = cutoffWidth + 2;
																	}
																}
																else
																{
																	preview.Mutate(o => o
																		.DrawImage(thumbnailImage, new Point(widthUsed, heightUsed), new Rectangle(0, 0, (int)newWidth - 1, newHeight - 1), 1f)
																		.DrawPolygon(Color.Black, 1f,
																			new PointF(Math.Min(widthUsed, 799f), heightUsed),
																			new PointF(Math.Min(widthUsed + newWidth - 1f, 799f), heightUsed),
																			new PointF(Math.Min(widthUsed + newWidth - 1f, 799f), heightUsed + newHeight - 1),
																			new PointF(Math.Min(widthUsed, 799f), heightUsed + newHeight - 1)));
																	widthUsed += (int)newWidth + 2;
																}
																// After a second wrap heightUsed passes 200, and the
																// remaining frames are not drawn.
																if (heightUsed > 200f)
																{
																	break;
																}
															}

															// A preview is saved only when something was drawn.
															// The "video" state is marked fresh only when the
															// JPEG exists.
															if (widthUsed > 0 || heightUsed > 0)
															{
																DebugLog.Invoke($"Preview image generated for \"{cur}\"");
																DebugLog.Invoke("");
																preview.SaveAsJpeg(previewPath);
																form.LogFile(previewPath, taskStatus);
																if (File.Exists(previewPath))
																{
																	if (!form._sitemapPics.Contains(previewPath))
																	{
																		SafeMethods.SafeAdd(form._sitemapPics, previewPath);
																	}
																	entry.IsStale("video", 1L, previewPath, true);
																}
															}
															else
															{
																DebugLog.Invoke($"No preview image generated for \"{cur}\"");
																DebugLog.Invoke("");
															}
														}
													}
												}
											}
											finally
											{
												framesFolder.Delete(true);
											}
										}
									}
								}
								catch (Exception videoException)
								{
									DebugLog.Invoke($"{videoException.GetType().Name} - Failed to generate video-file-source preview image for \"{cur}\": {videoException.StackTrace} - {ExpandInnerException(videoException)}");
								}
							}
						}
						else
						{
							DebugLog.Invoke($"Error - cannot process \"{cur}\" - configure \"ffmpeg_path\" setting in Foldersweb.json");
						}
					}
					#endregion

					#region Sitemap
					form.CheckStop(taskStatus, true);
					// Sorts the file itself into the document, picture or video sitemap by
					// extension. Unlisted extensions go in none.
					switch (extension)
					{
						case "bas":
						case "c":
						case "cc":
						case "cpp":
						case "cs":
						case "csv":
						case "cxx":
						case "doc":
						case "docx":
						case "epub":
						case "gpx":
						case "h":
						case "hpp":
						case "htm":
						case "html":
						case "hwp":
						case "java":
						case "kml":
						case "kmz":
						case "odp":
						case "ods":
						case "odt":
						case "pdf":
						case "pl":
						case "ppt":
						case "pptx":
						case "ps":
						case "py":
						case "rtf":
						case "tex":
						case "txt":
						case "wap":
						case "wml":
						case "xls":
						case "xlsx":
						case "xml":
							SafeMethods.SafeAdd(form._sitemapDocs, entry.path);
							break;
						case "avif":
						case "bmp":
						case "gif":
						case "jpeg":
						case "jpg":
						case "png":
						case "svg":
						case "webp":
							SafeMethods.SafeAdd(form._sitemapPics, entry.path);
							break;
						case "3gp":
						case "3g2":
						case "asf":
						case "avi":
						case "divx":
						case "m2v":
						case "m3u":
						case "m3u8":
						case "m4v":
						case "mkv":
						case "mov":
						case "mp4":
						case "mpeg":
						case "ogv":
						case "qvt":
						case "ram":
						case "rm":
						case "vob":
						case "webm":
						case "wmv":
						case "xap":
							SafeMethods.SafeAdd(form._sitemapVids, entry.path);
							break;
					}
					#endregion

					form.CheckStop(taskStatus, true);
					// The lower-cased name is split on dots and compared with every file indexed
					// so far in this folder before being added, so a file is never compared with
					// itself.
					pdf.newFilenameComponents = cur.ToLower().Split('.', StringSplitOptions.None);
					bool isSame = fileComponentsIndexedSoFar.Any(pdf.IsSameAsIndexed);
					fileComponentsIndexedSoFar.Add(pdf.newFilenameComponents);
					folderScope.filesIndexed.Add(cur);

					string classes = string.IsNullOrWhiteSpace(extension) ? string.Empty : " is-" + extension + " is-file-" + extension;
					// The preview tag is included only for files that went through a preview step
					// and whose JPEG exists and passes IsValidImageFile.
					string previewImage = (isVideo | isImage | isOfficeDocument | pdf.isPdf) && File.Exists(previewPath) && IsValidImageFile(previewPath)
						? $"<br><img src=\"{form.UriEncode(cur + " - foldersweb.jpg")}\" alt=\"{form.HtmlEncode(Path.GetFileName(cur))}\">"
						: "";
					// The list item carries "is-<ext>" classes and, when a similar earlier file
					// matched, the "is-same" classes. Links from the pdf helper follow it.
					total.Append($"<li class=\"file is-file{classes}{(isSame ? " is-same is-file-same" : "")}\"><a href=\"{form.UriEncode(cur)}\">{form.HtmlEncode(cur)}{previewImage}</a></li>" + pdf.GenerateLinks(0));
					DebugLog.Invoke($"Index success - {cur}");
					return total;
				}
				catch (Exception ex)
				{
					// Any exception that escapes the steps above is logged with its inner
					// exceptions. The builder is returned without an item for this file.
					DebugLog.Invoke($"{ex.GetType().Name} - Error indexing file \"{entry.path}\": {ex.StackTrace} - {ExpandInnerException(ex)}");
					return total;
				}
			}
		}
	}
}
