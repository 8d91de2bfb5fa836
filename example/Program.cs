using System;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;

using Cropping.Interfaces;

namespace Cropping.Example
{
    /// <summary>
    /// Example host: crops the image given as the first argument and, when the window closes,
    /// writes the result as PNG to the path given as the second argument.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            CropControl control = new CropControl();
            Window window = new Window { Title = "Cropping", Width = 1000, Height = 700, Content = control };

            // The control hands on its ICrop once it is loaded.
            control.Loaded += (sender, e) =>
            {
                ICrop crop = control.CropInterface;
                BitmapImage image = new BitmapImage(new Uri(Path.GetFullPath(args[0])));
                crop.SetImage(image, new System.Drawing.Size(image.PixelWidth, image.PixelHeight));
            };

            window.Closed += (sender, e) =>
            {
                PngBitmapEncoder encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(control.CropInterface.GetCroppedImage()));

                using (FileStream stream = File.Create(args[1]))
                {
                    encoder.Save(stream);
                }
            };

            new Application().Run(window);
        }
    }
}
