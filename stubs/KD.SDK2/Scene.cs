// Stand-in for the host's SDK (KD.SDK2): the CAD host program cannot be had here. Its renderer
// is not rebuilt: ExportImage writes a real image of the background colour.
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace KD.SDK2
{
    public class Scene
    {
        public Scene(int viewWidthInPixels, int viewHeightInPixels)
        {
            View = new View_ { WidthInPixels = viewWidthInPixels, HeightInPixels = viewHeightInPixels };
        }

        public View_ View { get; private set; }

        /// <summary>Renders the view to a PNG file, or to a JPEG at the given quality, by the file name's extension.</summary>
        public void ExportImage(string filename, int width, int height, bool transparent, string backgroundColor, int jpegQuality, int antialiasing)
        {
            using (Bitmap image = new Bitmap(width, height))
            {
                using (Graphics graphics = Graphics.FromImage(image))
                {
                    graphics.Clear(ColorTranslator.FromHtml(backgroundColor));
                }

                if (string.Equals(Path.GetExtension(filename), ".png", System.StringComparison.OrdinalIgnoreCase))
                {
                    image.Save(filename, ImageFormat.Png);
                    return;
                }

                ImageCodecInfo jpeg = ImageCodecInfo.GetImageEncoders().First(codec => codec.FormatID == ImageFormat.Jpeg.Guid);
                using (EncoderParameters parameters = new EncoderParameters(1))
                {
                    parameters.Param[0] = new EncoderParameter(Encoder.Quality, (long)jpegQuality);
                    image.Save(filename, jpeg, parameters);
                }
            }
        }

        public class View_
        {
            public int WidthInPixels { get; set; }
            public int HeightInPixels { get; set; }
        }
    }
}
