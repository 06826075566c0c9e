/*
 * Helper members of the form. Files and subfolders are counted recursively, with a stop check
 * before each subfolder and a logged result of zero when something fails. Numbered sitemap files
 * at or above a start number are deleted from the root. Other helpers check whether a filename is
 * ignored, render PDF pages into resized thumbnails and test whether an image is entirely white.
 * The methods share the form's _root, _effectiveIgnoreFiles and pass-count fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using PDFiumSharp;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Processing;
using Image = SixLabors.ImageSharp.Image;

namespace Foldersweb
{
    public partial class form1 : Form
    {
        /// <summary>
        /// Returns the number of files in this folder plus all its subfolders. Any exception inside
        /// this call is logged and makes this folder's total 0, while the caller still adds up its
        /// other subfolders.
        /// </summary>
        int CountFiles(string folder, FolderswebTaskStatus? taskStatus)
        {
            try
            {
                var info = new DirectoryInfo(folder);

                var folders = GetFolders(info);
                var cnt = GetFiles(info).Length;
                foreach (var subfolder in folders)
                {
                    CheckStop(taskStatus,true);
                    cnt += CountFiles(folder + "\\" + subfolder,taskStatus);
                }

                return cnt;
            }
            catch (Exception exception)
            {
                Log($"{exception.GetType().Name} - CountFiles failed -  \"{folder}\": {exception.StackTrace} - {ExpandInnerException(exception)}",taskStatus);
                return 0;
            }
        }


        int CountSubFolders(string folder,FolderswebTaskStatus taskStatus)
        {
            try
            {
                // The "f" folder directly under _root reports 0 subfolders of its own, but its
                // parent still counts it once through folders.Length.
                if (folder.Equals(_root + "\\" + "f"))
                    return 0;

                var folders=GetFolders(new DirectoryInfo(folder));
                int cnt = folders.Length;
                foreach (var subfolder in folders)
                {
                    CheckStop(taskStatus, true);
                    cnt += CountSubFolders(folder + "\\" + subfolder, taskStatus);
                }

                return cnt;
            }
            catch (Exception exception)
            {
                Log($"{exception.GetType().Name} - CountSubFolders failed -  \"{folder}\": {exception.StackTrace} - {ExpandInnerException(exception)}", taskStatus);
                return 0;
            }
        }

        /// <summary>
        /// Group 1 of globMatch is read as the file's number. Files whose number is at least
        /// startNumber are deleted, and files without a number are deleted only when startNumber is
        /// 0. For example, with startNumber 2, a file whose number is "3" is deleted and one whose
        /// number is "1" is kept.
        /// </summary>
        void DeleteOldSitemapFiles(string glob, string globMatch, int startNumber)
        {
            var files = Directory.GetFiles(_root, glob);
            foreach (var file in files)
            {
                var m = Regex.Match(file, globMatch);
                var n = m?.Groups?[1]?.Value;
                if ((string.IsNullOrWhiteSpace(n) && startNumber == 0) || (!string.IsNullOrWhiteSpace(n) && int.Parse(n) >= startNumber))
                    TryDelete(file, null);
            }
        }

        bool IsIgnored(string filename)
        {
            // A file is ignored on an exact name match or on a case-sensitive .cache or .tmp
            // suffix.
            return _effectiveIgnoreFiles.Contains(filename) || filename.EndsWith(".cache") || filename.EndsWith(".tmp");
        }

        IEnumerable<(Image img, int page, float maxWidth, float maxHeight)> PdfThumbnails(string pdfPath, float newHeight,FolderswebTaskStatus? taskStatus)
        {
            using var pdf = new PdfDocument(pdfPath);
            int i = 0;
            foreach (PdfPage pdfPage in pdf.Pages)
            {

                CheckStop(taskStatus, true);
                // Pages are rendered at 300 DPI from 1/72-inch PDF units, so a 612-unit-wide page
                // becomes 2550 pixels wide. The resize then sets the height to newHeight, and
                // width 0 keeps the aspect ratio.
                using var bitmap = pdfPage.Render(
                    (int)(pdfPage.Width * 300 / 72),
                    (int)(pdfPage.Height * 300 / 72),
                    PDFiumSharp.Enums.PDFRotation.Normal,
                    PDFiumSharp.Enums.RenderingFlags.LimitImageCache);
                var img = bitmap.AsImageSharpImage();
                img.Mutate(o => o.Resize(0, (int)newHeight));
                // Pages are yielded lazily with 1-based numbers, and the PdfDocument stays open
                // until the enumeration ends or is disposed.
                yield return (img, i + 1, img.Width, img.Height);
                i++;
            }
            yield break;
        }
        /// <summary>
        /// Fast index mode applies only while _passCount is 0 or 1.
        /// </summary>
        bool IsFastIndexMode => _fastIndexMode && _passCount <= 1;

        /// <summary>
        /// Returns true only if every pixel is pure white after the image is drawn onto an Rgb24
        /// copy of the same size.
        /// </summary>
        private bool IsImageEmpty(Image testImage)
        {

            using (var image = new Image<SixLabors.ImageSharp.PixelFormats.Rgb24>(testImage.Width, testImage.Height))
            {
                image.Mutate(o =>
                {
                    o.DrawImage(testImage, 1f);
                });
                // The first non-white pixel returns false at once, so a full scan happens only for
                // all-white images.
                for (int y = 0; y < image.Height; y++)
                {
                    for (int x = 0; x < image.Width; x++)
                    {
                        var pixel = image[x, y];
                        if (pixel.R != 255 || pixel.G != 255 || pixel.B != 255)
                            return false;
                    }
                }
                return true;
            }
        }

    }
}
