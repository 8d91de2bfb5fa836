using System.Windows;
using System.Windows.Media;

using Cropping.Enums;

namespace Cropping.Models
{
    /// <summary>
    /// Represents a structured set of data that describes the current state of the cropping of the image.
    /// </summary>
    public class CropData
    {
        /// <summary>
        /// Current matrix included image's scale data and image's delta location data.
        /// </summary>
        public Matrix CurrentMatrix { get; set; }
        /// <summary>
        /// The min angle in degrees.
        /// </summary>
        public double MinAngle { get; set; }
        /// <summary>
        /// The max angle in degrees.
        /// </summary>
        public double MaxAngle { get; set; }
        /// <summary>
        /// Rate for maintain ration in transform.
        /// </summary>
        public CropRatioEnum CropRatio { get; set; }
        /// <summary>
        /// Invert image ratio.
        /// </summary>
        public bool IsRatioInvert { get; set; }
        /// <summary>
        /// Size of the cropping infrastructure.
        /// </summary>
        public Size ControlSize { get; set; }
        /// <summary>
        /// Return a crop size in control unit in the current cropping state.
        /// </summary>
        public Size CropSize { get; set; }
        /// <summary>
        /// Rerurn a image's crop location.
        /// </summary>
        public Point CropLocation { get; set; }
        /// <summary>
        /// Return a image's size in control unit in the current cropping state. 
        /// </summary>
        public Size ImageSize { get; set; }
        /// <summary>
        /// Return a image's location in control unit in the current cropping state.
        /// </summary>
        public Point ImageLocation { get; set; }
        /// <summary>
        /// Size of the cropping image.
        /// </summary>
        public System.Drawing.Size ImagePixelSize { get; set; }
        /// <summary>
        /// Return ratio used to transform pixel to control unit.
        /// </summary>
        public double PixelToUnitRatio { get; set; }
        /// <summary>
        /// Return ratio width to height image pixels.
        /// </summary>
        public double ImageWidthToHeightRatio { get; set; }
        /// <summary>
        /// Return width to height custom crop ratio.
        /// </summary>
        public double CustomCropWidthToHeightRatio { get; set; }
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="currentMatrix"></param>
        /// <param name="control"></param>
        public CropData(Matrix currentMatrix, CropControl control)
        {
            // Snapshot taken when the object is built; later changes on the control are not
            // reflected here, so build a new CropData after the control state changes.
            CurrentMatrix = currentMatrix;

            MinAngle = control.MinAngle;
            MaxAngle = control.MaxAngle;
            CropRatio = control.CropRatio;
            IsRatioInvert = control.IsRatioInvert;
            ControlSize = control.ControlSize;
            CropSize = control.CropSize;
            CropLocation = control.CropLocation;
            ImageSize = control.ImageSize;
            ImageLocation = control.ImageLocation;
            ImagePixelSize = control.ImageSizePx;
            PixelToUnitRatio = control.PixelToUnitRatio;
            CustomCropWidthToHeightRatio = control.CustomCropWidthToHeightRatio;

            // The image ratio is derived from the pixel size, not from ImageSize in control units,
            // so it does not depend on the current zoom in CurrentMatrix.
            ImageWidthToHeightRatio = new CropHelper().GetWidthToHeightRatio(ImagePixelSize);
        }
    }
}
