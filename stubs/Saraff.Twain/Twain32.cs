// Stand-in for the Saraff.Twain library (a TWAIN scanner driver binding, not served by NuGet).
// There is no scanner here: Acquire hands over each image file of the folder named by the
// environment variable TWAIN_STANDIN_PAGES, in name order, else one blank white A4 page.
using System;
using System.Drawing;
using System.IO;
using System.Linq;

namespace Saraff.Twain
{
    public enum TwCountry
    {
        GERMANY = 49
    }

    public enum TwLanguage
    {
        GERMAN = 4
    }

    public class Twain32 : IDisposable
    {
        public TwCountry Country { get; set; }
        public TwLanguage Language { get; set; }
        public bool ShowUI { get; set; }

        public event EventHandler<EndXferEventArgs> EndXfer;

        public void OpenDSM()
        {
        }

        public bool SelectSource()
        {
            return true;
        }

        public void CloseDataSource()
        {
        }

        public void Acquire()
        {
            string folder = Environment.GetEnvironmentVariable("TWAIN_STANDIN_PAGES");
            if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder))
            {
                foreach (string file in Directory.GetFiles(folder).OrderBy(f => f, StringComparer.Ordinal))
                {
                    using (Image image = Image.FromFile(file))
                    {
                        EndXfer?.Invoke(this, new EndXferEventArgs(image));
                    }
                }
                return;
            }
            // A4 at 150 dpi.
            using (Bitmap page = new Bitmap(1240, 1754))
            {
                page.SetResolution(150, 150);
                using (Graphics graphics = Graphics.FromImage(page))
                {
                    graphics.Clear(Color.White);
                }
                EndXfer?.Invoke(this, new EndXferEventArgs(page));
            }
        }

        public void Dispose()
        {
        }

        public class EndXferEventArgs : EventArgs
        {
            public EndXferEventArgs(Image image)
            {
                Image = image;
            }

            public Image Image { get; private set; }
            public bool Cancel { get; set; }
        }
    }
}
