/*
 * Creates two scanned pages as temporary bitmaps and passes them as PdfModel entries to
 * UploadViewModel.CreatePdfDocument. It then opens the resulting file with PdfSharp and checks the
 * page count, order, size in points and rotation, and that each page carries one image.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using xScan;
using Xunit;

namespace xScan.Tests
{
    public class PdfTests
    {
        // Written as MainWindow writes a scanned page: Image.Save into a .bmp name.
        private static string ScannedPage(int width, int height)
        {
            // A GUID name in the temp folder keeps pages from separate calls or runs from
            // overwriting each other.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".bmp");
            using (Bitmap page = new Bitmap(width, height))
            {
                using (Graphics graphics = Graphics.FromImage(page))
                {
                    graphics.Clear(Color.White);
                    graphics.FillRectangle(Brushes.Black, 10, 10, 50, 20);
                }
                page.Save(path);
            }
            return path;
        }

        [Fact]
        public void PagesBecomeOnePdfInOrderWithTheirSizesAndRotation()
        {
            var images = new List<UploadViewModel.PdfModel>
            {
                new UploadViewModel.PdfModel { Url = new Uri(ScannedPage(192, 288)), Angle = 0, Width = 192, Height = 288 },
                new UploadViewModel.PdfModel { Url = new Uri(ScannedPage(384, 96)), Angle = 90, Width = 384, Height = 96 },
            };

            string pdf = UploadViewModel.CreatePdfDocument(images);

            // The PDF is expected inside the temporary image directory, not next to the source
            // bitmaps.
            Assert.StartsWith(TemporaryImageFileDirectory.Path, pdf);
            using (PdfDocument document = PdfReader.Open(pdf, PdfDocumentOpenMode.Import))
            {
                Assert.Equal(2, document.PageCount);
                // 1/96 inch becomes 1/72 inch.
                Assert.Equal(144, document.Pages[0].MediaBox.Width, 1);
                // 192 by 288 pixels at 72/96 gives 144 by 216 points.
                Assert.Equal(216, document.Pages[0].MediaBox.Height, 1);
                Assert.Equal(0, document.Pages[0].Rotate);
                // The second page keeps its unrotated size, 384 by 96 becoming 288 by 72, while
                // the 90 degree turn is stored separately as the page's Rotate value.
                Assert.Equal(288, document.Pages[1].MediaBox.Width, 1);
                Assert.Equal(72, document.Pages[1].MediaBox.Height, 1);
                Assert.Equal(90, document.Pages[1].Rotate);
                // One XObject per page means each bitmap is placed as a single image on its own
                // page.
                Assert.Single(document.Pages[0].Resources.Elements.GetDictionary("/XObject").Elements);
                Assert.Single(document.Pages[1].Resources.Elements.GetDictionary("/XObject").Elements);
            }
        }
    }
}
