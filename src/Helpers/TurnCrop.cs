using System;
using System.Runtime.InteropServices;
using System.Windows;

using Cropping.Enums;

namespace Cropping.Helpers
{
    /// <summary>
    /// Class that will check turn crop or it is nesessary.
    /// </summary>
    public class TurnCrop
    {
        #region Fields
        /// <summary>
        /// Corner currently being dragged; only single-corner values give meaningful points, any
        /// other value falls through to the origin.
        /// </summary>
        public RectPointEnum ResizingPoint;
        private double _pixelToUnitRatio;
        /// <summary>
        /// True while the crop is in its turned orientation; the result of IsNeedTurn is expressed
        /// relative to this flag.
        /// </summary>
        public bool IsInvert;

        /// <summary>
        /// Move mouse cursor to some point on main thread.
        /// </summary>
        /// <param name="X"></param>
        /// <param name="Y"></param>
        /// <returns></returns>
        [DllImport("User32.dll")]
        private static extern bool SetCursorPos(int X, int Y);

        /// <summary>
        /// Fraction of the crop side the cursor must travel past the dragged corner before a turn
        /// is considered; 0.3 on a 200-unit wide crop means more than 60 units horizontally.
        /// </summary>
        private double _defaultStepInvert = 0.3;
        #endregion Fields

        #region Constructors
        /// <summary>
        /// Сonstructor initialize instance of <see cref="TurnCrop"/> with needed fields.
        /// </summary>
        /// <param name="isInvert"></param>
        /// <param name="resizingPoint"></param>
        /// <param name="pixelToUnitRatio"></param>
        public TurnCrop(bool isInvert, RectPointEnum resizingPoint, double pixelToUnitRatio)
        {
            IsInvert = isInvert;
            ResizingPoint = resizingPoint;
            _pixelToUnitRatio = pixelToUnitRatio;
        }
        #endregion Constructors

        #region Static Methods
        /// <summary>
        /// Static method that will caclculate what corner is being resized: the top right, the top left, 
        /// the bottom left or the bottom right.
        /// </summary>
        /// <param name="resizerHorizontalAlignment"></param>
        /// <param name="resizerVerticalAlignment"></param>
        /// <returns></returns>
        public static RectPointEnum ResizingCropCorner(HorizontalAlignment resizerHorizontalAlignment, VerticalAlignment resizerVerticalAlignment)
        {
            // Only the four corner handles map to a point; edge or centred handles (Stretch or
            // Center) return None.
            switch (resizerHorizontalAlignment)
            {
                case HorizontalAlignment.Left:
                    switch (resizerVerticalAlignment)
                    {
                        case VerticalAlignment.Top:
                            return RectPointEnum.TopLeft;
                        case VerticalAlignment.Bottom:
                            return RectPointEnum.BottomLeft;
                        default:
                            return RectPointEnum.None;
                    }
                case HorizontalAlignment.Right:
                    switch (resizerVerticalAlignment)
                    {
                        case VerticalAlignment.Top:
                            return RectPointEnum.TopRight;
                        case VerticalAlignment.Bottom:
                            return RectPointEnum.BottomRight;
                        default:
                            return RectPointEnum.None;
                    }
                default:
                    return RectPointEnum.None;
            }
        }
        /// <summary>
        /// Method checks whether it is necessary to verify that the crop is reversed.
        /// </summary>
        /// <param name="ratio"></param>
        /// <param name="cropWidthToHeightRatio"></param>
        /// <returns></returns>
        public static bool IsNeedCheckInvert(CropRatioEnum ratio, double cropWidthToHeightRatio)
        {
            // Square, free and 1:1 custom ratios look the same turned, so there is nothing to
            // flip; an exact comparison with 1 is used for the custom ratio.
            return !(ratio == CropRatioEnum.Ratio_1_1
                || ratio == CropRatioEnum.Ratio_Free
                || (ratio == CropRatioEnum.Ratio_Custom && cropWidthToHeightRatio == 1));
        }
        #endregion Static Methods

        #region Methods
        /// <summary>
        /// Main method to set new cursor position. it call when flag IsInvert is change.
        /// </summary>
        /// <param name="cropLocation"></param>
        /// <param name="cropSize"></param>
        /// <param name="uielement"></param>
        public void SetNewCursorPosition(Point cropLocation, Size cropSize, FrameworkElement uielement)
        {
            // The target point is in the element's coordinates and must be converted to screen
            // pixels before the Win32 call.
            var newPoint = GetNewMousePosition(cropLocation, cropSize);
            var result = uielement.PointToScreen(newPoint);
            
            // Casting truncates toward zero, so the cursor can land up to one pixel left of or
            // above the computed point.
            SetCursorPos((int)result.X, (int)result.Y);
        }
        /// <summary>
        /// Main method that will caclculate is it necessary to turn crop.
        /// </summary>
        /// <param name="cropLocation"></param>
        /// <param name="cropSize"></param>
        /// <param name="dragPoint"></param>
        /// <returns></returns>
        public bool IsNeedTurn(Point cropLocation, Size cropSize, Point dragPoint)
        {
            // The step compares the corner's own position to the drag point; both are scaled by
            // the same ratio, so the ratio cancels out of the threshold test and only the sign and
            // relative size matter.
            var resizingPoint = GetResizingPoint(cropLocation, cropSize);
            var horStep = (resizingPoint.X - dragPoint.X) * _pixelToUnitRatio;
            var verStep = (resizingPoint.Y - dragPoint.Y) * _pixelToUnitRatio;
            // Thresholds scale with the current crop size, so a small crop turns after a shorter
            // drag than a large one.
            var needHorStep = cropSize.Width * _defaultStepInvert * _pixelToUnitRatio;
            var needVerStep =  cropSize.Height * _defaultStepInvert * _pixelToUnitRatio;

            // Horizontal movement is tested first; when both axes exceed their thresholds only the
            // horizontal direction decides.
            if (Math.Abs(horStep) > needHorStep)
            {
                // For right-side corners a positive step means the cursor moved left of the
                // corner, into the crop; the same sign means the opposite for left-side corners.
                if (ResizingPoint == RectPointEnum.BottomRight || ResizingPoint == RectPointEnum.TopRight)
                {
                    if (horStep > 0)
                    {
                        return !IsInvert;
                    }
                    else
                    {
                        return IsInvert;
                    }
                }
                else
                {
                    if (horStep < 0)
                    {
                        return IsInvert;
                    }
                    else
                    {
                        return !IsInvert;
                    }
                }
            }
            else if (Math.Abs(verStep) > needVerStep)
            {
                // For bottom corners a positive step means the cursor moved above the corner, into
                // the crop.
                if (ResizingPoint == RectPointEnum.BottomRight || ResizingPoint == RectPointEnum.BottomLeft)
                {
                    if (verStep > 0)
                    {
                        return IsInvert;
                    }
                    else
                    {
                        return !IsInvert;
                    }
                }
                else
                {
                    if (verStep > 0)
                    {
                        return !IsInvert;
                    }
                    else
                    {
                        return IsInvert;
                    }
                }
            }
            else
            {
                // Movement within 30% of the crop size on both axes never triggers a turn.
                return false;
            }
        }

        /// <summary>
        /// Get point that located on the opposite corner of the resizing point.
        /// </summary>
        /// <param name="cropLocation"></param>
        /// <param name="cropSize"></param>
        /// <returns></returns>
        private Point GetOppositeResizingPoint(Point cropLocation, Size cropSize)
        {
            switch (ResizingPoint)
            {
                case RectPointEnum.TopLeft:
                    return new Point(cropLocation.X + cropSize.Width, cropLocation.Y + cropSize.Height);
                case RectPointEnum.TopRight:
                    return new Point(cropLocation.X, cropLocation.Y + cropSize.Height);
                case RectPointEnum.BottomLeft:
                    return new Point(cropLocation.X + cropSize.Width, cropLocation.Y);
                case RectPointEnum.BottomRight:
                    return new Point(cropLocation.X, cropLocation.Y);
                default:
                    return new Point();
            }
        }
        /// <summary>
        /// Get point that resize all frame. Just need know point.
        /// </summary>
        /// <param name="cropLocation"></param>
        /// <param name="cropSize"></param>
        /// <returns></returns>
        private Point GetResizingPoint(Point cropLocation, Size cropSize)
        {
            switch (ResizingPoint)
            {
                case RectPointEnum.TopLeft:
                    return new Point(cropLocation.X, cropLocation.Y);
                case RectPointEnum.TopRight:
                    return new Point(cropLocation.X + cropSize.Width, cropLocation.Y);
                case RectPointEnum.BottomLeft:
                    return new Point(cropLocation.X, cropLocation.Y + cropSize.Height);
                case RectPointEnum.BottomRight:
                    return new Point(cropLocation.X + cropSize.Width, cropLocation.Y + cropSize.Height);
                default:
                    return new Point();
            }
        }

        /// <summary>
        /// Get new mouse position.
        /// </summary>
        /// <param name="cropLocation"></param>
        /// <param name="cropSize"></param>
        /// <returns></returns>
        private Point GetNewMousePosition(Point cropLocation, Size cropSize)
        {
            // Fixed 15-unit offset placed diagonally from the corner so the cursor sits just
            // beside the handle; the sign flips with IsInvert so the offset mirrors after a turn.
            int step = 15;

            if (IsInvert)
                step = -step;

            switch (ResizingPoint)
            {
                case RectPointEnum.TopLeft:
                    // Example: crop at (100, 50), not inverted, dragging TopLeft places the cursor
                    // at (85, 65).
                    return new Point(cropLocation.X - step, cropLocation.Y + step);
                case RectPointEnum.TopRight:
                    return new Point(cropLocation.X + cropSize.Width + step, cropLocation.Y + step);
                case RectPointEnum.BottomLeft:
                    return new Point(cropLocation.X - step, cropLocation.Y + cropSize.Height - step);
                case RectPointEnum.BottomRight:
                    return new Point(cropLocation.X + cropSize.Width + step, cropLocation.Y + cropSize.Height - step);

                default:
                    return new Point();
            }
        }
        /// <summary>
        /// Get point position in coordinates..
        /// </summary>
        /// <param name="pointCropA"></param>
        /// <param name="pointCropB"></param>
        /// <param name="point"></param>
        /// <returns></returns>
        private double GetPointPosition(Point pointCropA, Point pointCropB, Point point)
        {
            // Two-dimensional cross product of AB and AP: positive and negative values put the
            // point on opposite sides of the line through A and B, zero puts it on the line.
            return (pointCropB.X - pointCropA.X) * (point.Y - pointCropA.Y) - (pointCropB.Y - pointCropA.Y) * (point.X - pointCropA.X);
        }
        #endregion Methods
    }
}
