using System.Drawing;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Imaging;
using Cropping.Enums;

namespace Cropping.Interfaces
{
    /// <summary>
    /// Interface that will declare the image crop class. 
    /// </summary>
    public interface ICrop
    {
        #region Methods
        /// <summary>
        /// Main method that will display the image in the cropping window.
        /// </summary>
        /// <param name="source"></param>
        /// <param name="sourcePixelSize"></param>
        void SetImage(BitmapSource source, System.Drawing.Size sourcePixelSize);

        /// <summary>
        /// Main method to set image with crop pixel size, angle and center crop location.
        /// </summary>
        /// <param name="source"></param>
        /// <param name="sourcePixelSize"></param>
        /// <param name="cropPixelSize"></param>
        /// <param name="cropAngle"></param>
        /// <param name="cropCenter"></param>
        void SetImage(BitmapSource source, System.Drawing.Size sourcePixelSize, System.Drawing.Size cropPixelSize, double cropAngle, System.Drawing.Point cropCenter);

        /// <summary>
        /// Method used to initialize image data.
        /// </summary>
        /// <param name="sourcePixelSize"></param>
        /// <param name="cropPixelSize"></param>
        /// <param name="cropAngle"></param>
        /// <param name="cropCenter"></param>
        void SetImageData(System.Drawing.Size sourcePixelSize, System.Drawing.Size cropPixelSize, double cropAngle, System.Drawing.Point cropCenter);

        /// <summary>
        /// Method for setting image and image data at the same time.
        /// </summary>
        /// <param name="source"></param>
        /// <param name="sourcePixelSize"></param>
        /// <param name="cropPixelSize"></param>
        /// <param name="cropAngle"></param>
        /// <param name="cropCenter"></param>
        void SetImageAndImageData(BitmapSource source, System.Drawing.Size sourcePixelSize, System.Drawing.Size cropPixelSize, double cropAngle, System.Drawing.Point cropCenter);

        /// <summary>
        /// Safety change image in runtime mode method
        /// </summary>
        void UpdateImage(BitmapSource source);

        /// <summary>
        /// Reset some data that about last image
        /// </summary>
        void ResetImageData();
        #endregion Methods

        #region Properties
        /// <summary>
        /// Action invoked when manipulations are completed.
        /// </summary>
        System.Action ManipulationsCompleted { get; set; }
        #endregion Properties

        #region Methods
        /// <summary>
        /// Method that sets the crop width in pixels.
        /// </summary>
        /// <param name="width"></param>
        /// <returns></returns>
        int SetCropPixelWidth(int width);

        /// <summary>
        /// Method that sets the crop height in pixels.
        /// </summary>
        /// <param name="height"></param>
        /// <returns></returns>
        int SetCropPixelHeight(int height);

        /// <summary>
        /// Method that sets the crop angle.
        /// </summary>
        /// <param name="angle"></param>
        /// <returns></returns>
        double SetImageAngle(double angle);

        /// <summary>
        /// Method that sets the crop angle. It will set angle for processing image.
        /// </summary>
        /// <param name="angle"></param>
        /// <returns></returns>
        double SetImageAngleProcessing(double angle);

        /// <summary>
        /// Method that give a cropping tool the ability to change control buttons to maintain ratio.
        /// </summary>
        /// <param name="ratio"></param>
        void SetCropRatio(CropRatioEnum ratio, double customRatioWidth = double.NaN, double customRatioHeight = double.NaN);

        /// <summary>
        /// Method that will either show or hide golden ratio perspective panel.
        /// </summary>
        /// <param name="isGoldenRatio"></param>
        void SetGoldenRatio(bool isGoldenRatio);

        /// <summary>
        /// Method that will either show or hide rotating grid lines.
        /// </summary>
        /// <param name="isRotating"></param>
        void SetIsRotating(bool isRotating);

        /// <summary>
        /// Read crop image location and crop size and return crop image
        /// </summary>
        /// <returns></returns>
        BitmapSource GetCroppedImage();

        /// <summary>
        /// Read all source image and return it.
        /// </summary>
        /// <returns></returns>
        BitmapSource GetSourceImage();
        #endregion Methods
    }
}
