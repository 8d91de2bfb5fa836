/*
 * Carries two settable values, a Vector and a Size, beside a constant coefficient of 3, and
 * computes nothing itself.
 */
using System.Windows;

namespace Cropping.Helpers
{
    public class RotationImageInfo
    {
        #region Constants
        public const double DeltaAngleCoefficient = 3;
        #endregion Constants

        #region Properties
        public Vector NextVector { get; set; }
        public Size InitialRotatingCropSize { get; set; }
        #endregion Properties
    }
}
