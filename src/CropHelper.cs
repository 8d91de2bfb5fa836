/*
 * Computes the geometry of a crop box that stays centered in a control while the image under it is
 * dragged, resized around and rotated, and renders the final crop to a bitmap. Validity is checked
 * by mapping the crop's four corners into image pixel space with GetIntersectedPoints, which sets
 * a RectPointEnum flag for each corner that lands outside the image. The move, resize and rotate
 * methods step toward the requested change in small tuning steps and keep the last state with no
 * outside corner. They then build the rotated crop's pixel bounding box, scale the crop down until
 * that box fits the image, and shift the image location by the overflow. Aspect ratios are
 * width-to-height coefficients from GetRatioCoefficient. The only instance state is a read-only
 * preset table used to recognize a ratio from a size.
 */
using Common.Infrastructure.Helpers;
using Cropping.Converters;
using Cropping.Enums;
using Cropping.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DPoint = System.Drawing.Point;
using DSize = System.Drawing.Size;

namespace Cropping
{
    /// <summary>
    /// Geometry engine for the crop editor. Callers pass in the current transform matrix, the sizes
    /// in screen units and the pixel-to-unit ratio on every call. Apart from the preset ratio
    /// table, no results are kept between calls.
    /// </summary>
    public class CropHelper
    {
        #region Private Constants

        /// <summary>
        /// Lower bounds, in screen units, for crop height and width. Resize code caps shrinking
        /// deltas so the size stays at or above these values. Several methods fall back to a 100 by
        /// 100 crop when a step would go below them.
        /// </summary>
        public const double _minCropScreenUnitsHeight = 100;
        public const double _minCropScreenUnitsWidth = 100;

        /// <summary>
        /// Counts read by the loop conditions of GetInitResizedCropSize: one for the outer passes
        /// and one for the steps inside each inner pass.
        /// </summary>
        private const double _maxTuningSteps = 200;
        private const double _maxTuningIterationSteps = 5;
        /// <summary>
        /// Step size, in screen units, for the incremental searches. On X it is multiplied by the
        /// ratio coefficient when a fixed ratio is active. MoveImageFindFirstNotIntersection uses a
        /// tenth of it.
        /// </summary>
        private const double _defaultTuningStep = 0.5;
        private const double _defaultTuningStepIntersection = 0.5;

        #endregion

        #region Private Members

        /// <summary>
        /// Width and height terms for each fixed preset. GetRatioBySize scans them to recognize a
        /// ratio from a crop size. Original, Transposed, Custom and Free have no entry because they
        /// depend on other inputs.
        /// </summary>
        private readonly Dictionary<CropRatioEnum, Size> _cropRatioCollection;

        #endregion

        #region Constructors

        public CropHelper()
        {
            // Each pair's width divided by its height equals the coefficient that
            // GetRatioCoefficient returns for the same preset. A non-integer height such as 8.5
            // makes IsCropRatioEqual compare with one decimal instead of none.
            _cropRatioCollection = new Dictionary<CropRatioEnum, Size>
            {
                {CropRatioEnum.Ratio_FacebookCover, new Size(
                    205,
                    78)},
                {CropRatioEnum.Ratio_FacebookCover_Revert, new Size(
                    78,
                    205)},
                {CropRatioEnum.Ratio_FacebookFeed, new Size(
                    236,
                    197)},
                {CropRatioEnum.Ratio_FacebookFeed_Revert, new Size(
                    197,
                    236)},
                {CropRatioEnum.Ratio_21_9, new Size(
                    21,
                    9)},
                {CropRatioEnum.Ratio_16_10, new Size(
                    16,
                    10)},
                {CropRatioEnum.Ratio_16_9, new Size(
                    16,
                    9)},
                {CropRatioEnum.Ratio_11_85, new Size(
                    11,
                    8.5)},
                {CropRatioEnum.Ratio_7_5, new Size(
                    7,
                    5)},
                {CropRatioEnum.Ratio_5_4, new Size(
                    5,
                    4)},
                {CropRatioEnum.Ratio_4_3, new Size(
                    4,
                    3)},
                {CropRatioEnum.Ratio_3_2, new Size(
                    3,
                    2)},
                {CropRatioEnum.Ratio_1_1, new Size(
                    1,
                    1)},
                {CropRatioEnum.Ratio_2_3, new Size(
                    2,
                    3)},
                {CropRatioEnum.Ratio_3_4, new Size(
                    3,
                    4)},
                {CropRatioEnum.Ratio_4_5, new Size(
                    4,
                    5)},
                {CropRatioEnum.Ratio_5_7, new Size(
                    5,
                    7)},
                {CropRatioEnum.Ratio_85_11, new Size(
                    8.5,
                    11)},
                {CropRatioEnum.Ratio_9_16, new Size(
                    9,
                    16)},
                {CropRatioEnum.Ratio_10_16, new Size(
                    10,
                    16)},
                {CropRatioEnum.Ratio_9_21, new Size(
                    9,
                    21)}
            };
        }

        #endregion

        #region Public Members

        /// <summary>
        /// Renders the rotated crop region of sourceImage into a new bitmap of cropWidth by
        /// cropHeight pixels. The center is given in source pixels and the angle in degrees. WPF
        /// layout works in device-independent units of 1/96 inch, so every pixel value is converted
        /// by the image DPI before it is used in a transform.
        /// </summary>
        public static BitmapSource GetCroppedImage(
            BitmapSource sourceImage,
            DPoint cropCenterPoint,
            int cropWidth,
            int cropHeight,
            double cropAngle)
        {
            // Pixels become device-independent units through the factor 96/DPI. For example, at
            // 192 DPI the factor is 0.5, so a center at pixel (400, 300) becomes (200, 150).
            var imageDpiConvertFactor = new Point(96d / sourceImage.DpiX, 96d / sourceImage.DpiY);
            var cropCenteredPoint = new Point(
                cropCenterPoint.X * imageDpiConvertFactor.X,
                cropCenterPoint.Y * imageDpiConvertFactor.Y);

            // Rotating by the negative crop angle about the crop center turns the image back, so
            // the crop region becomes axis-aligned around that point.
            var transformRotationZ = new RotateTransform
            {
                CenterX = cropCenteredPoint.X,
                CenterY = cropCenteredPoint.Y,
                Angle = -cropAngle
            };

            var cropWidthConverted = cropWidth * imageDpiConvertFactor.X;
            var cropHeightConverted = cropHeight * imageDpiConvertFactor.Y;

            // After the rotation, this moves the crop center to the middle of the output. Example
            // at 192 DPI: a 200 by 100 pixel crop is 100 by 50 units, so a center at (200, 150) is
            // translated by (50 - 200, 25 - 150) = (-150, -125).
            var transformLocation = new TranslateTransform
            {
                X = cropWidthConverted / 2 - cropCenteredPoint.X,
                Y = cropHeightConverted / 2 - cropCenteredPoint.Y,
            };

            // A TransformGroup applies its children in order, so the rotation happens about the
            // untranslated center before the shift. Swapping the two would rotate about the wrong
            // point.
            var transformGroup = new TransformGroup();
            transformGroup.Children.Add(transformRotationZ);
            transformGroup.Children.Add(transformLocation);

            // Stretch.None keeps the image at its natural size in device-independent units, which
            // is the space the transforms above were computed in.
            var image = new Image
            {
                Stretch = Stretch.None,
                Source = sourceImage,
                RenderTransform = transformGroup
            };

            var canvas = new Canvas();
            canvas.Children.Add(image);

            // The canvas is laid out off-screen so the image has an arranged size before it is
            // rendered into the bitmap.
            canvas.Arrange(new Rect(0, 0, sourceImage.PixelWidth, sourceImage.PixelHeight));

            // The bitmap takes the crop size in pixels at the source DPI. Its logical area is
            // therefore the converted crop size, and the translated center falls exactly in the
            // middle of it.
            RenderTargetBitmap resultImage = new RenderTargetBitmap(
                    cropWidth, cropHeight,
                    sourceImage.DpiX,
                    sourceImage.DpiY,
                    PixelFormats.Default);

            resultImage.Render(canvas);

            return resultImage;
        }

        /// <summary>
        /// Identifies which ratio a crop size matches. A crop whose height/width equals the image's
        /// width-to-height ratio, rounded to two decimals, reports Ratio_Transposed. This test runs
        /// first, so a 400x600 crop on a 3:2 image (ratio 1.5) returns Ratio_Transposed, not
        /// Ratio_2_3.
        /// </summary>
        public CropRatioEnum GetRatioBySize(double cropWidth, double cropHeight, double originalRatio)
        {
            if (Math.Round(cropHeight / cropWidth, 2) == Math.Round(originalRatio, 2))
            {
                return CropRatioEnum.Ratio_Transposed;
            }

            // Returns the key of the first table entry that IsCropRatioEqual accepts. When no
            // entry matches, FirstOrDefault yields a default pair, and its Key is the enum's zero
            // value.
            return _cropRatioCollection.FirstOrDefault(x => IsCropRatioEqual(cropWidth, cropHeight, x.Value.Width, x.Value.Height)).Key;
        }

        /// <summary>
        /// Tests whether a size fits an aspect pair. It scales the crop height to the aspect width
        /// and rounds it. Example with 16:9: a 1600x900 crop gives 900 / (1600 / 16) = 9, which
        /// matches. Against 4:3 the same crop gives 900 / 400 = 2.25, which rounds to 2 and does
        /// not match 3.
        /// </summary>
        private static bool IsCropRatioEqual(
            double cropWidth,
            double cropHeight,
            double aspectWidth,
            double aspectHeight)
        {
            // Whole aspect heights compare after rounding to an integer; fractional ones, such as
            // 8.5, compare after rounding to one decimal. Example: an 1100x850 crop against 11:8.5
            // gives 850 / 100 = 8.5, which matches.
            var precision = aspectHeight % 1 == 0 ? 0 : 1;

            // Both arguments are doubles, so this is an exact comparison of the rounded value with
            // the aspect height.
            return Equals(
                Math.Round(cropHeight / (cropWidth / aspectWidth), precision),
                aspectHeight);
        }

        /// <summary>
        /// Returns the width-to-height coefficient for a ratio choice. Original uses the image
        /// ratio, Transposed uses its reciprocal, Custom uses customRatio, and each preset uses its
        /// fixed quotient. The result is inverted when isRatioInvert is set.
        /// </summary>
        public double GetRatioCoefficient(
            CropRatioEnum ratio,
            double originalRatio,
            double customRatio,
            bool isRatioInvert)
        {
            // Free and any value not listed fall through with this default, so they behave like
            // the original image ratio.
            var result = originalRatio;
            switch (ratio)
            {
                case CropRatioEnum.Ratio_Original: result = originalRatio; break;
                case CropRatioEnum.Ratio_Transposed: result = 1 / originalRatio; break;
                case CropRatioEnum.Ratio_FacebookCover: result = 205d / 78d; break;
                case CropRatioEnum.Ratio_FacebookCover_Revert: result = 78d / 205d; break;
                case CropRatioEnum.Ratio_FacebookFeed: result = 236d / 197d; break;
                case CropRatioEnum.Ratio_FacebookFeed_Revert: result = 197d / 236d; break;
                case CropRatioEnum.Ratio_Custom: result = customRatio; break;
                case CropRatioEnum.Ratio_21_9: result = 21d / 9d; break;
                case CropRatioEnum.Ratio_16_10: result = 16d / 10d; break;
                case CropRatioEnum.Ratio_16_9: result = 16d / 9d; break;
                case CropRatioEnum.Ratio_11_85: result = 11d / 8.5; break;
                case CropRatioEnum.Ratio_7_5: result = 7d / 5d; break;
                case CropRatioEnum.Ratio_5_4: result = 5d / 4d; break;
                case CropRatioEnum.Ratio_4_3: result = 4d / 3d; break;
                case CropRatioEnum.Ratio_3_2: result = 3d / 2d; break;
                case CropRatioEnum.Ratio_1_1: result = 1d; break;
                case CropRatioEnum.Ratio_2_3: result = 2d / 3d; break;
                case CropRatioEnum.Ratio_3_4: result = 3d / 4d; break;
                case CropRatioEnum.Ratio_4_5: result = 4d / 5d; break;
                case CropRatioEnum.Ratio_5_7: result = 5d / 7d; break;
                case CropRatioEnum.Ratio_85_11: result = 8.5 / 11d; break;
                case CropRatioEnum.Ratio_9_16: result = 9d / 16d; break;
                case CropRatioEnum.Ratio_10_16: result = 10d / 16d; break;
                case CropRatioEnum.Ratio_9_21: result = 9d / 21d; break;
                case CropRatioEnum.Ratio_Free:
                default: break;
            }

            // Inversion takes the reciprocal. Example: 16:9 gives 1.778, which becomes 0.5625. A
            // coefficient of zero would become infinity here.
            result = isRatioInvert ? 1 / result : result;

            return result;
        }

        /// <summary>
        /// Gives the top-left corner that centers a size inside the control. Coordinates come out
        /// negative when the size is larger than the control. Every crop rectangle in this class is
        /// placed this way.
        /// </summary>
        public Point GetCenteredLocation(
            Size size,
            Size controlSize)
        {
            return new Point(
                (controlSize.Width - size.Width) / 2,
                (controlSize.Height - size.Height) / 2);
        }

        /// <summary>
        /// Fits the largest rectangle of the given width-to-height ratio inside outerSize with
        /// paddingWidth on each side, centered on the free axis. A non-positive ratio returns an
        /// empty default Rect.
        /// </summary>
        public Rect GetInscribedRect(
            Size outerSize,
            double paddingWidth,
            double widthToHeightRatio)
        {
            if (widthToHeightRatio <= 0)
            {
                return default;
            }

            // The rectangle is first fitted to the padded width. Example: an 800x600 outer size,
            // padding 20 and ratio 16:9 give 760 x 427.5, placed at (20, 86.25).
            var innerWidth = outerSize.Width - 2 * paddingWidth;
            var innerHeight = innerWidth / widthToHeightRatio;
            var innerLocation = new Point(paddingWidth, (outerSize.Height - innerHeight) / 2);

            // When the width-based height does not fit, the rectangle is fitted to the height
            // instead. Example: ratio 1 on 800x600 with padding 20 gives a height of 760, above
            // the 560 available, so the result is 560x560 at (120, 20).
            if (innerHeight > outerSize.Height - 2 * paddingWidth)
            {
                innerHeight = outerSize.Height - 2 * paddingWidth;
                innerWidth = innerHeight * widthToHeightRatio;
                innerLocation = new Point((outerSize.Width - innerWidth) / 2, paddingWidth);
            }

            // If the padding is wider than the outer size the lengths would be negative, so they
            // are clamped to zero.
            innerWidth = innerWidth < 0 ? 0 : innerWidth;
            innerHeight = innerHeight < 0 ? 0 : innerHeight;

            return new Rect(innerLocation, new Size(innerWidth, innerHeight));
        }

        /// <summary>
        /// Converts a screen-unit length to whole pixels. Multiplying and then dividing by the
        /// ratio cancels out, so the value is the length rounded with Math.Round (ties to even) and
        /// then scaled, and the cast truncates toward zero. Example: 10.4 units at ratio 2.5 give
        /// 10 * 2.5 = 25. Negative results and a non-positive ratio give 0.
        /// </summary>
        public int ConvertScreenUnitsToPixels(double sizeInScreenUnits, double pixelToUnitRatio)
        {
            if (pixelToUnitRatio <= 0)
            {
                return 0;
            }

            int result = (int)(Math.Round(sizeInScreenUnits * pixelToUnitRatio / pixelToUnitRatio) * pixelToUnitRatio);
            if (result < 0)
            {
                return 0;
            }

            return result;
        }

        /// <summary>
        /// Same conversion as ConvertScreenUnitsToPixels, but negative values are kept.
        /// GetIntersectedPoints relies on this: a corner left of or above the image must stay
        /// negative to fail the containment test.
        /// </summary>
        public int ConvertScreenUnitsToPixelsForIntersected(double sizeInScreenUnits,
            double pixelToUnitRatio)
        {
            if (pixelToUnitRatio <= 0)
            {
                return 0;
            }

            return (int)(Math.Round(sizeInScreenUnits * pixelToUnitRatio / pixelToUnitRatio) * pixelToUnitRatio);
        }

        /// <summary>
        /// Plain division, so a pixel-to-unit ratio of 4 turns 400 pixels into 100 units. A zero
        /// ratio follows IEEE rules and yields infinity or NaN.
        /// </summary>
        public double ConvertPixelsToScreenUnits(int sizeInPixels, double pixelToUnitRatio)
        {
            return sizeInPixels / pixelToUnitRatio;
        }

        /// <summary>
        /// Clamps a requested crop size in pixels to the image along the axis that drives the
        /// ratio. It is height when inverted and width otherwise; the other side is recomputed from
        /// the coefficient and truncated. If the driving side fits, the request is returned
        /// unchanged.
        /// </summary>
        public void GetInvertNewCropSize(
            DSize imagePxSize,
            int newCropPxWidth,
            int newCropPxHeight,
            CropRatioEnum cropRatio,
            bool isRatioInvert,
            double imageWidthToHeightRatio,
            double cropWidthToHeightRatio,
            out int width,
            out int height)
        {
            width = newCropPxWidth;
            height = newCropPxHeight;

            var cropRatioCoefficient = GetRatioCoefficient(
                cropRatio,
                imageWidthToHeightRatio,
                cropWidthToHeightRatio,
                isRatioInvert);

            // Inverted example: a 1000x800 image with a requested height of 900 gives height 800
            // and width (int)(800 * coefficient).
            if (isRatioInvert)
            {
                if (newCropPxHeight > imagePxSize.Height)
                {
                    height = imagePxSize.Height;
                    width = (int)(height * cropRatioCoefficient);

                    return;
                }
            }
            else
            {
                // Non-inverted example: a 1000x800 image, ratio 16:9 and a requested width of 1200
                // give width 1000 and height (int)(1000 / 1.778) = 562.
                if (newCropPxWidth > imagePxSize.Width)
                {
                    width = imagePxSize.Width;
                    height = (int)(width / cropRatioCoefficient);
                }
            }
        }

        /// <summary>
        /// Turns a handle drag into the amount to subtract from the crop size, so positive values
        /// shrink the crop. The handle's alignments pick the sign, and shrinking is capped at the
        /// minimum size. With a fixed ratio, the axis the handle does not control is derived from
        /// the other axis.
        /// </summary>
        private Point GetAdjustedDeltaCropOnResize(
            Point cropDelta,
            Size cropSize,
            CropRatioEnum cropRatio,
            bool isRatioInvert,
            double imageWidthToHeightRatio,
            double cropWidthToHeightRatio,
            HorizontalAlignment resizerHorizontalAlignment,
            VerticalAlignment resizerVerticalAlignment)
        {
            var result = new Point();

            // A Left handle dragged right (positive X) shrinks the crop. A Right handle is
            // negated, so dragging it right grows the crop. Example: width 300, Left handle, drag
            // +250 gives min(250, 200) = 200, leaving exactly 100. Center alignment leaves X at
            // zero.
            switch (resizerHorizontalAlignment)
            {
                case HorizontalAlignment.Left:
                    result.X = Math.Min(cropDelta.X, cropSize.Width - _minCropScreenUnitsWidth);
                    break;
                case HorizontalAlignment.Right:
                    result.X = Math.Min(-cropDelta.X, cropSize.Width - _minCropScreenUnitsWidth);
                    break;
                default:
                    break;
            }

            // A side handle (left or right with centered vertical alignment) under a fixed ratio
            // sets Y so that the new height is the new width divided by the coefficient. Example:
            // 400x300, coefficient 4/3, X = 40 gives Y = 300 - 360 / 1.333 = 30, so the crop
            // becomes 360x270.
            if (cropRatio != CropRatioEnum.Ratio_Free &&
                (resizerHorizontalAlignment == HorizontalAlignment.Left || resizerHorizontalAlignment == HorizontalAlignment.Right))
            {
                switch (resizerVerticalAlignment)
                {
                    case VerticalAlignment.Top:
                    case VerticalAlignment.Bottom:
                        break;
                    default:
                        result.Y = cropSize.Height - (cropSize.Width - result.X) /
                            GetRatioCoefficient(cropRatio, imageWidthToHeightRatio, cropWidthToHeightRatio, isRatioInvert);
                        return result;
                }
            }

            // Vertical equivalent of the horizontal step: a Top handle dragged down shrinks the
            // crop, a Bottom handle is negated, and both are capped at the minimum height.
            switch (resizerVerticalAlignment)
            {
                case VerticalAlignment.Top:
                    result.Y = Math.Min(cropDelta.Y, cropSize.Height - _minCropScreenUnitsHeight);
                    break;
                case VerticalAlignment.Bottom:
                    result.Y = Math.Min(-cropDelta.Y, cropSize.Height - _minCropScreenUnitsHeight);
                    break;
                default:
                    break;
            }

            // A top or bottom handle with centered horizontal alignment under a fixed ratio
            // derives X from the new height times the coefficient. Example: 400x300, coefficient
            // 4/3, Y = 30 gives X = 400 - 270 * 1.333 = 40.
            if (cropRatio != CropRatioEnum.Ratio_Free &&
                (resizerVerticalAlignment == VerticalAlignment.Top || resizerVerticalAlignment == VerticalAlignment.Bottom))
            {
                switch (resizerHorizontalAlignment)
                {
                    case HorizontalAlignment.Left:
                    case HorizontalAlignment.Right:
                        break;
                    default:
                        result.X = cropSize.Width - (cropSize.Height - result.Y) * 
                            GetRatioCoefficient(cropRatio, imageWidthToHeightRatio, cropWidthToHeightRatio, isRatioInvert);
                        return result;
                }
            }

            // For a corner handle with a fixed ratio, width is the leading axis: the vertical
            // delta computed above is replaced by one derived from X.
            if (cropRatio != CropRatioEnum.Ratio_Free)
            {
                result.Y = cropSize.Height - (cropSize.Width - result.X) / 
                    GetRatioCoefficient(cropRatio, imageWidthToHeightRatio, cropWidthToHeightRatio, isRatioInvert);
            }

            return result;
        }

        /// <summary>
        /// Finds where the control's center lands in image coordinates. The point goes through the
        /// matrix that MatrixHelper builds from the current matrix and the image location.
        /// </summary>
        public Point GetCropCenterPointRelatedToImage(Matrix matrix, Size controlSize, Point imageLocation)
        {
            var controlCenter = new Point(controlSize.Width / 2, controlSize.Height / 2);
            return MatrixHelper.GetTransformedPoint(
                MatrixHelper.GetTransformMatrix(
                    matrix,
                    imageLocation),
                controlCenter);
        }

        /// <summary>
        /// Gives the image shift that keeps the edge opposite the handle fixed while the crop stays
        /// centered. Example: a Left handle shrinking the width by 40 moves both crop edges 20
        /// inward. Subtracting 20 from the image X keeps the same image column under the right
        /// edge.
        /// </summary>
        public Point GetDeltaImage(Point deltaCrop, HorizontalAlignment resizerHorizontalAlignment, VerticalAlignment resizerVerticalAlignment)
        {
            return new Point(
                GetDeltaImageHorizontal(resizerHorizontalAlignment, deltaCrop.X),
                GetDeltaImageVertical(resizerVerticalAlignment, deltaCrop.Y));
        }

        /// <summary>
        /// One tuning step on each axis the handle controls, and zero on a centered axis. Callers
        /// subtract it, so each call shrinks the crop by 0.5 units per controlled axis.
        /// </summary>
        public Point GetDeltaCrop(HorizontalAlignment resizerHorizontalAlignment, VerticalAlignment resizerVerticalAlignment)
        {
            return new Point(
                GetDeltaCropHorizontal(resizerHorizontalAlignment),
                GetDeltaCropVertical(resizerVerticalAlignment));
        }

        /// <summary>
        /// Returns the image location after a drag. If the dragged position would put any crop
        /// corner outside the image, it steps toward the drag and keeps the last position with all
        /// corners inside. The result is then shifted by the overflow of the rotated crop's pixel
        /// bounding box.
        /// </summary>
        public Point GetMovedImageLocation(
            Matrix currentMatrix,
            Point imageDragDelta,
            CropRatioEnum cropRatio,
            bool isRatioInvert,
            double customCropWidthToHeightRatio,
            double angle,
            Rect cropRect,
            Rect imageRect,
            DSize imagePixelSize,
            double pixelToUnitRatio,
            DPoint cropLocationPx,
            int cropWidthPx,
            int cropHeightPx)
        {
            var matrix = MatrixHelper.CopyMatrixTransform(currentMatrix);

            var imageLocation = imageRect.Location;
            // The drag is tried in full first; the step search runs only when this position puts a
            // corner outside the image.
            imageLocation.Offset(imageDragDelta.X, imageDragDelta.Y);
            RectPointEnum intersectedPoint = GetIntersectedPoints(matrix, cropRect, imagePixelSize, imageLocation, pixelToUnitRatio);

            if (intersectedPoint != RectPointEnum.None)
            {
                imageLocation = MoveImageFindLastNotIntersection(
                            currentMatrix,
                            imageDragDelta,
                            cropRatio,
                            isRatioInvert,
                            customCropWidthToHeightRatio,
                            cropRect,
                            imageRect,
                            imagePixelSize,
                            pixelToUnitRatio);
            }

            // The bounding box is built from the crop pixel location, size and angle passed in by
            // the caller, not from the new image location.
            var boundingBox = GetBoundingBox(cropLocationPx, cropWidthPx, cropHeightPx, angle);
            var shift = GetShiftToFit(imagePixelSize, boundingBox, pixelToUnitRatio);
            imageLocation.X += shift.X;
            imageLocation.Y += shift.Y;
            return imageLocation;
        }
        
        /// <summary>
        /// Resizes the crop from a handle drag and reports, through newImageLocation, where the
        /// image must move so the edge opposite the handle stays put. On overlap it falls back to a
        /// step search. It then scales the crop until its rotated pixel box fits the image and
        /// shifts the image by any remaining overflow.
        /// </summary>
        public Size GetResizedCropSize(
            Matrix currentMatrix,
            Point cropDragDelta,
            HorizontalAlignment resizerHorizontalAlignment,
            VerticalAlignment resizerVerticalAlignment,
            Size controlSize,
            CropRatioEnum cropRatio,
            bool isRatioInvert,
            double customWidthToHeightRatio,
            double angle,
            Size cropSize,
            Rect imageRect,
            DSize imagePixelSize,
            out Point newImageLocation,
            double pixelToUnitRatio,
            DPoint cropLocationPx,
            int cropWidthPx,
            int cropHeightPx)
        {
            var matrix = MatrixHelper.CopyMatrixTransform(currentMatrix);
            // The drag is first normalized: sign set by the handle, capped at the minimum size,
            // and matched to the ratio on the other axis.
            var adjustedCropDragDelta = GetAdjustedDeltaCropOnResize(
                cropDragDelta,
                cropSize,
                cropRatio,
                isRatioInvert,
                GetWidthToHeightRatio(imagePixelSize),
                customWidthToHeightRatio,
                resizerHorizontalAlignment,
                resizerVerticalAlignment);

            // Subtracting the adjusted delta resizes the crop; a negative delta grows it.
            newImageLocation = imageRect.Location;
            var newCropSize = cropSize;
            newCropSize.Width -= adjustedCropDragDelta.X;
            newCropSize.Height -= adjustedCropDragDelta.Y;

            // The crop re-centers in the control, and the image moves by half the delta so the
            // anchored edge covers the same image content.
            var newCropLocation = GetCenteredLocation(newCropSize, controlSize);
            var deltaImage = GetDeltaImage(adjustedCropDragDelta, resizerHorizontalAlignment, resizerVerticalAlignment);
            newImageLocation.X -= deltaImage.X;
            newImageLocation.Y -= deltaImage.Y;

            // If any corner leaves the image, both out values are replaced by the step search,
            // which approaches the same delta from the original size.
            RectPointEnum intersectedPoint = GetIntersectedPoints(matrix, new Rect(newCropLocation, newCropSize), imagePixelSize, newImageLocation, pixelToUnitRatio);
            
            if (intersectedPoint != RectPointEnum.None)
            {
                ResizeCropFindLastNotIntersection(
                    currentMatrix,
                    adjustedCropDragDelta,
                    resizerHorizontalAlignment,
                    resizerVerticalAlignment,
                    out newCropSize,
                    out newImageLocation,
                    cropRatio,
                    isRatioInvert,
                    customWidthToHeightRatio,
                    controlSize,
                    cropSize,
                    imageRect,
                    imagePixelSize,
                    pixelToUnitRatio);
            }

            // Each pass scales the crop by the tighter fit ratio and rebuilds the rotated box from
            // the new size in pixels, until that box is no larger than the image on both axes.
            var boundingBox = GetBoundingBox(cropLocationPx, cropWidthPx, cropHeightPx, angle);

            while (NeedScaleToFit(imagePixelSize, boundingBox))
            {
                newCropSize = ScaleSizeToFit(imagePixelSize, boundingBox, newCropSize);
                boundingBox = GetBoundingBox(cropLocationPx,
                    ConvertScreenUnitsToPixelsForIntersected(newCropSize.Width, pixelToUnitRatio),
                    ConvertScreenUnitsToPixelsForIntersected(newCropSize.Height, pixelToUnitRatio),
                    angle);
            }

            // Once the box fits in size, any part still outside the image is converted back to
            // screen units and applied to the image location.
            var shift = GetShiftToFit(imagePixelSize, boundingBox, pixelToUnitRatio);
            newImageLocation.X += shift.X;
            newImageLocation.Y += shift.Y;

            return newCropSize;
        }

        /// <summary>
        /// Searches from an initial crop size, shrinking it one tuning step at a time on the sides
        /// named by the last set of outside corners, until no corner is outside. It then returns
        /// that size. If a pass ends below the minimum on either axis, the minimum 100 by 100 size
        /// is returned.
        /// </summary>
        public Size GetInitResizedCropSize(
        Matrix currentMatrix,
        RectPointEnum lastIntersection,
        Size controlSize,
        CropRatioEnum cropRatio,
        bool isRatioInvert,
        double customWidthToHeightRatio,
        double angle,
        Size cropSize,
        Rect imageRect,
        DSize imagePixelSize,
        out Point newImageLocation,
        double pixelToUnitRatio)
        {
            var matrix = MatrixHelper.CopyMatrixTransform(currentMatrix);
            var result = false;
            newImageLocation = imageRect.Location;
            // The first handle direction comes from the corners that were outside: top corners
            // give Top, left corners give Left, and so on.
            var resizerHorizontalAlignment = GetNextHorizontalAlignment(lastIntersection);
            var resizerVerticalAlignment = GetNextVerticalAlignment(lastIntersection);
            var newCropSize = cropSize;

            var iterationCount = 0;
            while (result == false || (iterationCount <= _maxTuningSteps))
            {
                var iterationWidthCount = 0;
                while (result == false || (iterationWidthCount <= _maxTuningIterationSteps))
                {
                    // With isRaiseCropSize true, each call changes only the crop size and checks
                    // the corners again. The image location is passed by ref but is not changed on
                    // this path.
                    var intersectedPoints = GetIntersectedIterationResizedCropSize(
                        matrix,
                        controlSize,
                        true,
                        imagePixelSize,
                        pixelToUnitRatio,
                        resizerHorizontalAlignment,
                        resizerVerticalAlignment,
                        ref newCropSize,
                        ref newImageLocation);
                    if (intersectedPoints == RectPointEnum.None)
                        return newCropSize;
                    // The next step shrinks toward whichever corners are now outside, so the
                    // direction can change between steps.
                    resizerHorizontalAlignment = GetNextHorizontalAlignment(intersectedPoints);
                    resizerVerticalAlignment = GetNextVerticalAlignment(intersectedPoints);
                    ++iterationWidthCount;
                }

                var iterationHeightCount = 0;
                while (result == false || (iterationHeightCount <= _maxTuningIterationSteps))
                {
                    var intersectedPoints = GetIntersectedIterationResizedCropSize(
                        matrix,
                        controlSize,
                        true,
                        imagePixelSize,
                        pixelToUnitRatio,
                        resizerHorizontalAlignment,
                        resizerVerticalAlignment,
                        ref newCropSize,
                        ref newImageLocation);

                    if (intersectedPoints == RectPointEnum.None)
                        return newCropSize;
                    resizerHorizontalAlignment = GetNextHorizontalAlignment(intersectedPoints);
                    resizerVerticalAlignment = GetNextVerticalAlignment(intersectedPoints);
                    ++iterationHeightCount;
                }

                // A size below the minimum on either axis ends the search at the 100 by 100
                // minimum.
                if ((newCropSize.Width - _minCropScreenUnitsWidth) < 0
                    || (newCropSize.Height - _minCropScreenUnitsHeight) < 0)
                {
                    return new Size(_minCropScreenUnitsWidth, _minCropScreenUnitsHeight);
                }

                ++iterationCount;
            }

            return newCropSize;
        }

        /// <summary>
        /// Performs one tuning step for GetInitResizedCropSize. It either shrinks the crop by one
        /// step on the handle's axes or, when isRaiseCropSize is false, moves the image by half a
        /// step. It returns the corners that are then outside the image.
        /// </summary>
        private RectPointEnum GetIntersectedIterationResizedCropSize(
            Matrix checkMatrix,
            Size controlSize,
            bool isRaiseCropSize, /* true - тюнинг размера кропа ; false - тюнинг сдвига картинки.*/
            DSize imagePixelSize,
            double pixelToUnitRatio,
            HorizontalAlignment resizerHorizontalAlignment,
            VerticalAlignment resizerVerticalAlignment,
            ref Size newCropSize,
            ref Point newImageLocation)
        {
            // The step is 0.5 units on each axis the alignment names and 0 on a centered axis.
            var deltaCropMore = GetDeltaCrop(resizerHorizontalAlignment, resizerVerticalAlignment);

            // Если ширина или высота кропа уходит ниже минимальной, возвращаем минимальный размер кропа.
            if (((newCropSize.Width - deltaCropMore.X) < _minCropScreenUnitsWidth) 
                || ((newCropSize.Height - deltaCropMore.Y) < _minCropScreenUnitsHeight))
            {
                // Hitting the minimum reports None, so the caller stops and returns this minimal
                // size.
                newCropSize = new Size(_minCropScreenUnitsWidth, _minCropScreenUnitsHeight);
                return RectPointEnum.None;
            }

            var deltaImage = GetDeltaImage(deltaCropMore, resizerHorizontalAlignment, resizerVerticalAlignment);

            // Only one of the two quantities changes per call, which is what the flag comment
            // above describes.
            if (isRaiseCropSize)
            {
                newCropSize.Width -= deltaCropMore.X;
                newCropSize.Height -= deltaCropMore.Y;
            }
            else
            {
                newImageLocation.X -= deltaImage.X;
                newImageLocation.Y -= deltaImage.Y;
            }

            // The crop is re-centered before the check, since every crop rectangle in this class
            // is centered in the control.
            var newCropLocation = GetCenteredLocation(newCropSize, controlSize);
            return GetIntersectedPoints(checkMatrix, new Rect(newCropLocation, newCropSize), imagePixelSize, newImageLocation, pixelToUnitRatio);
        }

        /// <summary>
        /// Maps outside corners to the vertical handle side to shrink from. Top corners win when
        /// both top and bottom flags are set, and no corner flag gives Center, which makes the
        /// vertical step zero.
        /// </summary>
        private VerticalAlignment GetNextVerticalAlignment(RectPointEnum resizingPoint)
        {
            if(resizingPoint.HasFlag(RectPointEnum.TopLeft) || resizingPoint.HasFlag(RectPointEnum.TopRight))
            {
                return VerticalAlignment.Top;
            }
            else if (resizingPoint.HasFlag(RectPointEnum.BottomRight) || resizingPoint.HasFlag(RectPointEnum.BottomLeft))
            {
                return VerticalAlignment.Bottom;
            }
            return VerticalAlignment.Center;
        }

        /// <summary>
        /// Maps outside corners to the horizontal handle side. Left corners win when both sides are
        /// flagged, and no corner flag gives Center.
        /// </summary>
        private HorizontalAlignment GetNextHorizontalAlignment(RectPointEnum resizingPoint)
        {
            if (resizingPoint.HasFlag(RectPointEnum.TopLeft) || resizingPoint.HasFlag(RectPointEnum.BottomLeft))
            {
                return HorizontalAlignment.Left;
            }
            else if (resizingPoint.HasFlag(RectPointEnum.TopRight) || resizingPoint.HasFlag(RectPointEnum.BottomRight))
            {
                return HorizontalAlignment.Right;
            }

            return HorizontalAlignment.Center;
        }

        /// <summary>
        /// Step search for a resize that overlapped the image edge. It moves from the original crop
        /// size toward the requested delta one tuning step at a time. The out values hold the last
        /// size and image location at which all four corners were inside the image.
        /// </summary>
        private void ResizeCropFindLastNotIntersection(
            Matrix currentMatrix,
            Point cropDragDelta,
            HorizontalAlignment resizerHorizontalAlignment,
            VerticalAlignment resizerVerticalAlignment,
            out Size cropSizeLastNotIntersection,
            out Point imageLocationLastNotIntersection,
            CropRatioEnum cropRatio,
            bool isRatioInvert,
            double customCropWidthToHeightRatio,
            Size controlSize,
            Size cropSize,
            Rect imageRect,
            DSize imagePixelSize,
            double pixelToUnitRatio)
        {
            // The out values start at the original size and location, so the early returns below
            // report no change.
            var matrix = MatrixHelper.CopyMatrixTransform(currentMatrix);
            imageLocationLastNotIntersection = imageRect.Location;
            cropSizeLastNotIntersection = cropSize;

            var imageWidthToHeightRatio = GetWidthToHeightRatio(imagePixelSize);
            if (double.IsNaN(imageWidthToHeightRatio))
            {
                return;
            }
            var cropWidthToHeightRatio = GetWidthToHeightRatio(cropSize);
            if (double.IsNaN(cropWidthToHeightRatio))
            {
                return;
            }

            // Step signs follow the drag delta. The X step is scaled by the ratio coefficient so
            // that, with a fixed ratio, stepping both axes together keeps the ratio. Example for
            // 16:9: X moves 0.889 for every 0.5 on Y.
            var deltaMaxX = GetTuningStepX(cropDragDelta.X, cropRatio, isRatioInvert, imageWidthToHeightRatio, customCropWidthToHeightRatio);
            var deltaMaxY = GetTuningStepY(cropDragDelta.Y);

            var delta = new Point(deltaMaxX, deltaMaxY);

            var adjustedCropSize = cropSize;
            var adjustedCropLocation = new Point();
            var adjustedImageLocation = imageRect.Location;
            var adjustedDeltaX = false;
            var adjustedDeltaY = false;

            // The loop runs while either axis has covered less than its requested delta and has
            // not yet hit the image edge.
            while ((!adjustedDeltaX && Math.Abs(adjustedCropSize.Width - cropSize.Width) < Math.Abs(cropDragDelta.X)) ||
                (!adjustedDeltaY && Math.Abs(adjustedCropSize.Height - cropSize.Height) < Math.Abs(cropDragDelta.Y)))
            {
                // With a fixed ratio and both axes still short of the target, both sides change
                // together. The first step that puts a corner outside ends the search with the
                // previous state.
                if ((cropRatio != CropRatioEnum.Ratio_Free) &&
                    (Math.Abs(adjustedCropSize.Width - cropSize.Width) < Math.Abs(cropDragDelta.X)) &&
                    (Math.Abs(adjustedCropSize.Height - cropSize.Height) < Math.Abs(cropDragDelta.Y)))
                {
                    adjustedCropSize.Width -= deltaMaxX;
                    adjustedCropSize.Height -= deltaMaxY;

                    adjustedCropLocation = GetCenteredLocation(adjustedCropSize, controlSize);
                    var adjustedDeltaImage = GetDeltaImage(delta, resizerHorizontalAlignment, resizerVerticalAlignment);
                    adjustedImageLocation.X -= adjustedDeltaImage.X;
                    adjustedImageLocation.Y -= adjustedDeltaImage.Y;

                    RectPointEnum intersectedPoint = GetIntersectedPoints(matrix, new Rect(adjustedCropLocation, adjustedCropSize), imagePixelSize, adjustedImageLocation, pixelToUnitRatio);

                    if (intersectedPoint != RectPointEnum.None)
                    {
                        adjustedImageLocation.X = imageLocationLastNotIntersection.X;
                        adjustedImageLocation.Y = imageLocationLastNotIntersection.Y;

                        adjustedCropSize.Width = cropSizeLastNotIntersection.Width;
                        adjustedCropSize.Height = cropSizeLastNotIntersection.Height;

                        return;
                    }
                    else
                    {
                        imageLocationLastNotIntersection.X = adjustedImageLocation.X;
                        imageLocationLastNotIntersection.Y = adjustedImageLocation.Y;

                        cropSizeLastNotIntersection.Width = adjustedCropSize.Width;
                        cropSizeLastNotIntersection.Height = adjustedCropSize.Height;
                    }
                }
                else
                {
                    // Free ratio, or one axis already done: each axis advances on its own. An axis
                    // is frozen at its last good value once its step overlaps, while the other
                    // axis may keep going.
                    if (!adjustedDeltaX && (Math.Abs(adjustedCropSize.Width - cropSize.Width) < Math.Abs(cropDragDelta.X)))
                    {
                        adjustedCropSize.Width -= deltaMaxX;
                        adjustedCropLocation = GetCenteredLocation(adjustedCropSize, controlSize);
                        adjustedImageLocation.X -= GetDeltaImageHorizontal(
                            resizerHorizontalAlignment,
                            deltaMaxX);

                        RectPointEnum intersectedPoint = GetIntersectedPoints(matrix, new Rect(adjustedCropLocation, adjustedCropSize), imagePixelSize, adjustedImageLocation, pixelToUnitRatio);

                        if (intersectedPoint != RectPointEnum.None)
                        {
                            adjustedDeltaX = true;
                            adjustedImageLocation.X = imageLocationLastNotIntersection.X;
                            adjustedCropSize.Width = cropSizeLastNotIntersection.Width;
                        }
                        else
                        {
                            imageLocationLastNotIntersection.X = adjustedImageLocation.X;
                            cropSizeLastNotIntersection.Width = adjustedCropSize.Width;
                        }
                    }

                    if (!adjustedDeltaY && (Math.Abs(adjustedCropSize.Height - cropSize.Height) < Math.Abs(cropDragDelta.Y)))
                    {
                        adjustedCropSize.Height -= deltaMaxY;
                        adjustedCropLocation = GetCenteredLocation(adjustedCropSize, controlSize);
                        adjustedImageLocation.Y -= GetDeltaImageVertical(
                            resizerVerticalAlignment,
                            deltaMaxY);

                        RectPointEnum intersectedPoint = GetIntersectedPoints(matrix, new Rect(adjustedCropLocation, adjustedCropSize), imagePixelSize, adjustedImageLocation, pixelToUnitRatio);
                        if (intersectedPoint != RectPointEnum.None)
                        {
                            adjustedDeltaY = true;
                            adjustedImageLocation.Y = imageLocationLastNotIntersection.Y;
                            adjustedCropSize.Height = cropSizeLastNotIntersection.Height;
                        }
                        else
                        {
                            imageLocationLastNotIntersection.Y = adjustedImageLocation.Y;
                            cropSizeLastNotIntersection.Height = adjustedCropSize.Height;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Tries to grow the crop toward desiredCropSize without any corner leaving the image,
        /// keeping the image in place. The result then passes through the same rotated-box fit as
        /// resizing, and newImageLocation receives the fit shift.
        /// </summary>
        public Size TryIncreaseCropSize(
            Matrix currentMatrix,
            Size desiredCropSize,
            CropRatioEnum cropRatio,
            bool isRatioInvert,
            double customWidthToHeightRatio,
            Size controlSize,
            double angle,
            Size cropSize,
            Rect imageRect,
            DSize imagePixelSize,
            out Point newImageLocation,
            double pixelToUnitRatio,
            DPoint cropLocationPx,
            int cropWidthPx,
            int cropHeightPx)
        {
            var matrix = MatrixHelper.CopyMatrixTransform(currentMatrix);
            newImageLocation = imageRect.Location;

            // Only a size larger than the current one on both axes is pursued; a smaller or equal
            // request returns the current size.
            if (desiredCropSize.Height < cropSize.Height ||
                desiredCropSize.Width < cropSize.Width ||
                (desiredCropSize.Height == cropSize.Height && desiredCropSize.Width == cropSize.Width))
            {
                return cropSize;
            }

            var desiredCropLocation = GetCenteredLocation(desiredCropSize, controlSize);
            // If the whole desired size fits, it is returned at once, skipping the stepping and
            // the bounding-box fit.
            RectPointEnum intersectedPoint = GetIntersectedPoints(matrix, new Rect(desiredCropLocation, desiredCropSize), imagePixelSize, newImageLocation, pixelToUnitRatio);
            if (intersectedPoint == RectPointEnum.None)
            {
                return desiredCropSize;
            }

            // A zero or negative height makes the ratio NaN; the current size is then returned
            // unchanged.
            var imageWidthToHeightRatio = GetWidthToHeightRatio(imagePixelSize);
            if (double.IsNaN(imageWidthToHeightRatio))
            {
                return cropSize;
            }
            var cropWidthToHeightRatio = GetWidthToHeightRatio(cropSize);
            if (double.IsNaN(cropWidthToHeightRatio))
            {
                return cropSize;
            }

            var increasedCropSize = cropSize;
            var previousCropSize = cropSize;
            // The differences are negative while growing, so each step is -0.5 and Math.Abs turns
            // it into a positive increment. X is again scaled by the ratio coefficient.
            var tuningStepX = Math.Abs(GetTuningStepX(
                previousCropSize.Width - desiredCropSize.Width,
                cropRatio,
                isRatioInvert,
                imageWidthToHeightRatio,
                customWidthToHeightRatio));
            var tuningStepY = Math.Abs(GetTuningStepY(previousCropSize.Height - desiredCropSize.Height));

            // Growth continues while both axes are more than one step short of the target. It
            // stops as soon as either axis is within a step.
            while (Math.Abs((desiredCropSize.Width - increasedCropSize.Width)) > Math.Abs(tuningStepX) &&
                    Math.Abs((desiredCropSize.Height - increasedCropSize.Height)) > Math.Abs(tuningStepY))
            {
                increasedCropSize.Width = increasedCropSize.Width + tuningStepX;
                increasedCropSize.Height = increasedCropSize.Height + tuningStepY;

                var increasedCropLocation = GetCenteredLocation(increasedCropSize, controlSize);
                intersectedPoint = GetIntersectedPoints(matrix, new Rect(increasedCropLocation, increasedCropSize), imagePixelSize, newImageLocation, pixelToUnitRatio);

                // The first overlapping step is undone, leaving the largest tested size whose
                // corners were all inside.
                if (intersectedPoint != RectPointEnum.None)
                {
                    increasedCropSize.Width = increasedCropSize.Width - tuningStepX;
                    increasedCropSize.Height = increasedCropSize.Height - tuningStepY;
                    break;
                }
            }

            // Same scale-then-shift fit as in GetResizedCropSize, starting from the crop pixel
            // values the caller passed.
            var boundingBox = GetBoundingBox(cropLocationPx, cropWidthPx, cropHeightPx, angle);

            while (NeedScaleToFit(imagePixelSize, boundingBox))
            {
                increasedCropSize = ScaleSizeToFit(imagePixelSize, boundingBox, increasedCropSize);
                boundingBox = GetBoundingBox(
                    cropLocationPx,
                    ConvertScreenUnitsToPixelsForIntersected(increasedCropSize.Width, pixelToUnitRatio),
                    ConvertScreenUnitsToPixelsForIntersected(increasedCropSize.Height, pixelToUnitRatio),
                    angle);
            }

            var shift = GetShiftToFit(imagePixelSize, boundingBox, pixelToUnitRatio);
            newImageLocation.X += shift.X;
            newImageLocation.Y += shift.Y;

            return increasedCropSize;
        }

        /// <summary>
        /// Shrinks the crop by at most one tuning step per axis, then runs the bounding-box fit.
        /// MoveImageResizeCropOnRotate treats an unchanged result as a sign that no further
        /// shrinking is possible.
        /// </summary>
        private Size ResizeCropFindFirstNotIntersection(
            CropData cropData,
            DSize imagePixelSize,
            DPoint cropLocationPx,
            int cropWidthPx,
            int cropHeightPx,
            double angle)
        {
            var cropWidthToHeightRatio = GetWidthToHeightRatio(cropData.CropSize);

            if (double.IsNaN(cropWidthToHeightRatio))
            {
                return cropData.CropSize;
            }

            // The X step is 0.5 times the ratio coefficient and the Y step is 0.5.
            var deltaX = GetTuningStepX(_defaultTuningStep, cropData.CropRatio, cropData.IsRatioInvert, cropData.ImageWidthToHeightRatio, cropData.CustomCropWidthToHeightRatio);
            var deltaY = GetTuningStepY(_defaultTuningStep);
            var adjustedCropSize = cropData.CropSize;
            var cropLocation = GetCenteredLocation(adjustedCropSize, cropData.ControlSize);

            RectPointEnum intersectedPoint = GetIntersectedPoints(cropData.CurrentMatrix, new Rect(cropLocation, adjustedCropSize), cropData.ImagePixelSize, cropData.ImageLocation, cropData.PixelToUnitRatio);

            var ratioCoefficient = GetRatioCoefficient(cropData.CropRatio, cropData.ImageWidthToHeightRatio, cropData.CustomCropWidthToHeightRatio, cropData.IsRatioInvert);
            // The minimum width scales with the coefficient so the shrunk crop keeps its ratio
            // above the floor. Example: 16:9 gives a floor of 177.8 x 100.
            var minimalSize = new Size(_minCropScreenUnitsWidth * ratioCoefficient, _minCropScreenUnitsHeight);

            // An axis whose next step would cross its floor keeps its current length instead.
            var newWidth = (adjustedCropSize.Width - deltaX >= minimalSize.Width ? adjustedCropSize.Width - deltaX : adjustedCropSize.Width);
            var newHeight = (adjustedCropSize.Height - deltaY >= minimalSize.Height ? adjustedCropSize.Height - deltaY : adjustedCropSize.Height);
            adjustedCropSize = new Size(newWidth, newHeight);

            cropLocation = GetCenteredLocation(adjustedCropSize, cropData.ControlSize);
            intersectedPoint = GetIntersectedPoints(cropData.CurrentMatrix, new Rect(cropLocation, adjustedCropSize), cropData.ImagePixelSize, cropData.ImageLocation, cropData.PixelToUnitRatio);
            var boundingBox = GetBoundingBox(cropLocationPx, cropWidthPx, cropHeightPx, angle);

            while (NeedScaleToFit(imagePixelSize, boundingBox))
            {
                adjustedCropSize = ScaleSizeToFit(imagePixelSize, boundingBox, adjustedCropSize);
                boundingBox = GetBoundingBox(
                    cropLocationPx,
                    ConvertScreenUnitsToPixelsForIntersected(adjustedCropSize.Width, cropData.PixelToUnitRatio),
                    ConvertScreenUnitsToPixelsForIntersected(adjustedCropSize.Height, cropData.PixelToUnitRatio),
                    angle);
            }

            return adjustedCropSize;
        }

        /// <summary>
        /// Convenience overload that centers cropData's crop in its control before testing the
        /// corners.
        /// </summary>
        public RectPointEnum GetIntersectedPoints(CropData cropData)
        {
            return GetIntersectedPoints(
                cropData.CurrentMatrix,
                new Rect(GetCenteredLocation(cropData.CropSize, cropData.ControlSize), cropData.CropSize),
                cropData.ImagePixelSize,
                cropData.ImageLocation,
                cropData.PixelToUnitRatio);
        }

        /// <summary>
        /// Returns a flag for each crop corner that falls outside the image. Each corner goes
        /// through the image transform from MatrixHelper with the image location applied, is
        /// converted to pixels while keeping its sign, and is tested against the rectangle from (0,
        /// 0) to the image's pixel size.
        /// </summary>
        public RectPointEnum GetIntersectedPoints(Matrix checkMatrix, Rect newCropRect, DSize imagePixelSize, Point imageLocation, double pixelToUnitRatio)
        {
            RectPointEnum intersectedPoint = RectPointEnum.None;

            var imageTransformMatrix = MatrixHelper.GetImageTransformMatrix(checkMatrix);

            var imageVertex = new Point(0, 0);
            var imageBoundingBox = new Rect(imageVertex, new Size(imagePixelSize.Width, imagePixelSize.Height));

            // An inset of zero tests the exact crop corners; a positive value would test points
            // moved inward by that amount.
            var offset = 0;

            var transformedCropVertex = MatrixHelper.GetTransformedPointWithOffset(imageTransformMatrix, GetRectPointWithDelta(newCropRect, offset, RectPointEnum.TopLeft), imageLocation);
            var checkCropVertex = new Point(
                ConvertScreenUnitsToPixelsForIntersected(transformedCropVertex.X, pixelToUnitRatio),
                ConvertScreenUnitsToPixelsForIntersected(transformedCropVertex.Y, pixelToUnitRatio));
            // Rect.Contains includes the edges, so a corner lying exactly on the image border
            // still counts as inside.
            if (!imageBoundingBox.Contains(checkCropVertex))
            {
                intersectedPoint |= RectPointEnum.TopLeft;
            }

            transformedCropVertex = MatrixHelper.GetTransformedPointWithOffset(imageTransformMatrix, GetRectPointWithDelta(newCropRect, offset, RectPointEnum.TopRight), imageLocation);
            checkCropVertex = new Point(
                ConvertScreenUnitsToPixelsForIntersected(transformedCropVertex.X, pixelToUnitRatio),
                ConvertScreenUnitsToPixelsForIntersected(transformedCropVertex.Y, pixelToUnitRatio));
            if (!imageBoundingBox.Contains(checkCropVertex))
            {
                intersectedPoint |= RectPointEnum.TopRight;
            }

            transformedCropVertex = MatrixHelper.GetTransformedPointWithOffset(imageTransformMatrix, GetRectPointWithDelta(newCropRect, offset, RectPointEnum.BottomLeft), imageLocation);
            checkCropVertex = new Point(
                ConvertScreenUnitsToPixelsForIntersected(transformedCropVertex.X, pixelToUnitRatio),
                ConvertScreenUnitsToPixelsForIntersected(transformedCropVertex.Y, pixelToUnitRatio));
            if (!imageBoundingBox.Contains(checkCropVertex))
            {
                intersectedPoint |= RectPointEnum.BottomLeft;
            }

            transformedCropVertex = MatrixHelper.GetTransformedPointWithOffset(imageTransformMatrix, GetRectPointWithDelta(newCropRect, offset, RectPointEnum.BottomRight), imageLocation);
            checkCropVertex = new Point(
                ConvertScreenUnitsToPixelsForIntersected(transformedCropVertex.X, pixelToUnitRatio),
                ConvertScreenUnitsToPixelsForIntersected(transformedCropVertex.Y, pixelToUnitRatio));
            if (!imageBoundingBox.Contains(checkCropVertex))
            {
                intersectedPoint |= RectPointEnum.BottomRight;
            }

            return intersectedPoint;
        }

        /// <summary>
        /// Width over height for a pixel size. A zero or negative height gives NaN, which callers
        /// check with double.IsNaN to skip their search.
        /// </summary>
        public double GetWidthToHeightRatio(DSize imagePixelSize)
        {
            if (imagePixelSize.Height <= 0)
            {
                return double.NaN;
            }
            return (double)imagePixelSize.Width / imagePixelSize.Height;
        }

        /// <summary>
        /// Same calculation for a WPF size, also returning NaN when the height is not positive.
        /// </summary>
        public double GetWidthToHeightRatio(System.Windows.Size imageSize)
        {
            if (imageSize.Height <= 0)
            {
                return double.NaN;
            }
            return imageSize.Width / imageSize.Height;
        }

        /// <summary>
        /// Pixels per screen unit, measured on height. Example: a 2000-pixel-high image shown 500
        /// units high gives 4. A non-positive displayed height gives NaN.
        /// </summary>
        public double GetPixelToUnitRatio(DSize imagePixelSize, System.Windows.Size imageSize)
        {
            if (imageSize.Height <= 0)
            {
                return double.NaN;
            }
            return imagePixelSize.Height / imageSize.Height;
        }

        #endregion

        #region Private Members

        /// <summary>
        /// Returns a corner of rect moved inward by delta on both axes. Any value other than a
        /// single corner, including combined flags, gives the point (0, 0).
        /// </summary>
        private Point GetRectPointWithDelta(
            Rect rect,
            double delta,
            RectPointEnum point)
        {
            switch (point)
            {
                case RectPointEnum.TopLeft:
                    return new Point(
                        rect.Location.X + delta,
                        rect.Location.Y + delta);
                case RectPointEnum.TopRight:
                    return new Point(
                        rect.Location.X + rect.Width - delta,
                        rect.Location.Y + delta);
                case RectPointEnum.BottomLeft:
                    return new Point(
                        rect.Location.X + delta,
                        rect.Location.Y + rect.Height - delta);
                case RectPointEnum.BottomRight:
                    return new Point(
                        rect.Location.X + rect.Width - delta,
                        rect.Location.Y + rect.Height - delta);
                default:
                    break;
            }

            return default;
        }
 
        /// <summary>
        /// Picks the direction in which to nudge the image for one outside corner during rotation;
        /// the sign of the angle chooses between the two edges meeting at that corner. Example:
        /// TopLeft moves up with a negative angle and left otherwise.
        /// </summary>
        private Point GetAdjustDeltaMoveOnRotate(
            RectPointEnum point,
            double angle,
            double delta)
        {
            var result = new Point();

            // A nudge is produced only when GetOppositePoints reports None for the point;
            // otherwise the zero vector is returned.
            if(RectPointEnumExtensions.GetOppositePoints(point) == RectPointEnum.None)
            {            
                switch (point)
                {
                    case RectPointEnum.TopLeft:
                        result = angle < 0 ? new Point(0, -delta) : new Point(-delta, 0);
                        break;
                    case RectPointEnum.TopRight:
                        result = angle < 0 ? new Point(delta, 0) : new Point(0, -delta);
                        break;
                    case RectPointEnum.BottomLeft:
                        result = angle < 0 ? new Point(-delta, 0) : new Point(0, delta);
                        break;
                    case RectPointEnum.BottomRight:
                        result = angle < 0 ? new Point(0, delta) : new Point(delta, 0);
                        break;
                    default:
                        break;
                }
            }

            return result;
        }

        /// <summary>
        /// Keeps the crop inside the image after a rotation. A crop that already fits first tries
        /// to grow toward maxCropSize. Otherwise it nudges the image away from each outside corner
        /// and, if corners stay outside, shrinks the crop one step and repeats. It returns false
        /// when shrinking no longer changes the size, and true once no corner is outside.
        /// </summary>
        public bool MoveImageResizeCropOnRotate(
            CropData cropData,
            double oldAngle,
            double newAngle,
            Size maxCropSize,
            DSize imagePixelSize,
            DPoint cropLocationPx,
            int cropWidthPx,
            int cropHeightPx)
        {
            RectPointEnum intersectedPoints = GetIntersectedPoints(cropData);
            var relatedIntersectedPoints = intersectedPoints;
            // With nothing outside, the crop and image location are updated from
            // TryIncreaseCropSize. The angle passed there is the old one, matching the crop pixel
            // values the caller supplies.
            if (intersectedPoints == RectPointEnum.None)
            {
                var newImageLocation = cropData.ImageLocation;

                cropData.CropSize = TryIncreaseCropSize(
                    cropData.CurrentMatrix,
                    maxCropSize,
                    cropData.CropRatio,
                    cropData.IsRatioInvert,
                    cropData.CustomCropWidthToHeightRatio,
                    cropData.ControlSize,
                    oldAngle,
                    cropData.CropSize,
                    new Rect(cropData.ImageLocation, cropData.ImageSize),
                    cropData.ImagePixelSize,
                    out newImageLocation,
                    cropData.PixelToUnitRatio,
                    cropLocationPx,
                    cropWidthPx,
                    cropHeightPx);


                cropData.ImageLocation = newImageLocation;
            }

            while (intersectedPoints != RectPointEnum.None)
            {
                var adjustedImageLocation = cropData.ImageLocation;
                // Corners are handled one at a time. relatedIntersectedPoints keeps the set from
                // the first test, so later checks can tell whether a corner's opposite was outside
                // from the start.
                foreach(RectPointEnum point in intersectedPoints.GetSingleValues())
                {
                    var adjustDeltaMove = GetAdjustDeltaMoveOnRotate(point, newAngle, _defaultTuningStep);
                    adjustedImageLocation = MoveImageFindFirstNotIntersection(
                        cropData,
                        adjustDeltaMove,
                        point,
                        relatedIntersectedPoints);
                    // The test uses the location from this nudge search, while
                    // cropData.ImageLocation is only updated after the loop.
                    intersectedPoints = GetIntersectedPoints(cropData.CurrentMatrix, new Rect(GetCenteredLocation(cropData.CropSize, cropData.ControlSize), cropData.CropSize), cropData.ImagePixelSize, adjustedImageLocation, cropData.PixelToUnitRatio);

                    if (intersectedPoints == RectPointEnum.None)
                    {
                        break;
                    }
                    else if (intersectedPoints.GetOppositePoints() != RectPointEnum.None)
                    {
                        break;
                    }
                    else
                    {
                        if (relatedIntersectedPoints.GetSingleValues().Contains(point.GetOppositePoint()))
                        {
                            break;
                        }
                    }
                }

                cropData.ImageLocation = adjustedImageLocation;

                if (intersectedPoints != RectPointEnum.None)
                {
                    // The crop is shrunk by one step and fitted to the rotated bounds at the new
                    // angle.
                    var adjustedCropSize = ResizeCropFindFirstNotIntersection(cropData, imagePixelSize, cropLocationPx, cropWidthPx, cropHeightPx, newAngle);

                    // No change in size means the crop is at its floor, so the method gives up and
                    // reports false.
                    if (adjustedCropSize.Height == cropData.CropSize.Height &&
                        adjustedCropSize.Width == cropData.CropSize.Width)
                    {
                        return false;
                    }

                    cropData.CropSize = adjustedCropSize;

                    intersectedPoints = GetIntersectedPoints(cropData);
                }
            }
            return true;
        }

        /// <summary>
        /// Step search for an image drag that overlapped the edge. It starts from the original
        /// location and returns the last location reached, in tuning steps, with all corners
        /// inside.
        /// </summary>
        private Point MoveImageFindLastNotIntersection(
            Matrix currentMatrix,
            Point imageDragDelta,
            CropRatioEnum cropRatio,
            bool isRatioInvert,
            double customCropWidthToHeightRatio,
            Rect cropRect,
            Rect imageRect,
            DSize imagePixelSize,
            double pixelToUnitRatio)
        {
            var matrix = MatrixHelper.CopyMatrixTransform(currentMatrix);
            var imageWidthToHeightRatio = GetWidthToHeightRatio(imagePixelSize);
            if (double.IsNaN(imageWidthToHeightRatio))
            {
                return imageRect.Location;
            }
            var cropWidthToHeightRatio = GetWidthToHeightRatio(cropRect.Size);
            if (double.IsNaN(cropWidthToHeightRatio))
            {
                return imageRect.Location;
            }

            // Step signs follow the drag direction. X is scaled by the ratio coefficient under a
            // fixed ratio and Y is always 0.5, so a small horizontal drag can move further per
            // step than a vertical one.
            var deltaMaxX = GetTuningStepX(imageDragDelta.X, cropRatio, isRatioInvert, imageWidthToHeightRatio, customCropWidthToHeightRatio);
            var deltaMaxY = GetTuningStepY(imageDragDelta.Y);

            var adjustedImageLocation = imageRect.Location;
            var lastNotIntersectedImageLocation = imageRect.Location;
            var adjustedDeltaX = false;
            var adjustedDeltaY = false;
            while ((!adjustedDeltaX && (Math.Abs(adjustedImageLocation.X - imageRect.X) < Math.Abs(imageDragDelta.X))) ||
                (!adjustedDeltaY && (Math.Abs(adjustedImageLocation.Y - imageRect.Y) < Math.Abs(imageDragDelta.Y))))
            {
                // While both axes still have distance left, the search tries a diagonal step first
                // and continues with the next diagonal step when it fits.
                if ((!adjustedDeltaX && (Math.Abs(adjustedImageLocation.X - imageRect.X) < Math.Abs(imageDragDelta.X))) &&
                    (!adjustedDeltaY && (Math.Abs(adjustedImageLocation.Y - imageRect.Y) < Math.Abs(imageDragDelta.Y))))
                {
                    adjustedImageLocation.X += deltaMaxX;
                    adjustedImageLocation.Y += deltaMaxY;

                    RectPointEnum intersectedPoint = GetIntersectedPoints(matrix, cropRect, imagePixelSize, adjustedImageLocation, pixelToUnitRatio);

                    // A diagonal step that overlaps is undone and the same iteration falls through
                    // to separate X and Y steps.
                    if (intersectedPoint != RectPointEnum.None)
                    {
                        adjustedImageLocation.X = lastNotIntersectedImageLocation.X;
                        adjustedImageLocation.Y = lastNotIntersectedImageLocation.Y;
                    }
                    else
                    {
                        lastNotIntersectedImageLocation.X = adjustedImageLocation.X;
                        lastNotIntersectedImageLocation.Y = adjustedImageLocation.Y;
                        continue;
                    }
                }
                
                // Separate X step: the first overlap freezes the X axis at its last good value.
                if ((!adjustedDeltaX && (Math.Abs(adjustedImageLocation.X - imageRect.X) < Math.Abs(imageDragDelta.X))))
                {
                    adjustedImageLocation.X += deltaMaxX;
                    RectPointEnum intersectedPoint = GetIntersectedPoints(matrix, cropRect, imagePixelSize, adjustedImageLocation, pixelToUnitRatio);

                    if (intersectedPoint != RectPointEnum.None)
                    {
                        adjustedDeltaX = true;
                        adjustedImageLocation.X = lastNotIntersectedImageLocation.X;
                    }
                    else
                    {
                        lastNotIntersectedImageLocation.X = adjustedImageLocation.X;
                    }
                }

                if ((!adjustedDeltaY && (Math.Abs(adjustedImageLocation.Y - imageRect.Y) < Math.Abs(imageDragDelta.Y))))
                {
                    adjustedImageLocation.Y += deltaMaxY;
                    RectPointEnum intersectedPoint = GetIntersectedPoints(matrix, cropRect, imagePixelSize, adjustedImageLocation, pixelToUnitRatio);

                    if (intersectedPoint != RectPointEnum.None)
                    {
                        adjustedDeltaY = true;
                        adjustedImageLocation.Y = lastNotIntersectedImageLocation.Y;
                    }
                    else
                    {
                        lastNotIntersectedImageLocation.Y = adjustedImageLocation.Y;
                    }
                }
            }

            // The last good location is returned, so an overlapping trial step is never reported.
            return lastNotIntersectedImageLocation;
        }

        /// <summary>
        /// Nudges the image in steps a tenth of the usual size (0.05 units, times the ratio
        /// coefficient on X) while the given corner is outside. It stops as soon as that corner is
        /// inside, when opposite corners are outside together, or when the opposite corner was
        /// outside at the start.
        /// </summary>
        private Point MoveImageFindFirstNotIntersection(
            CropData cropData,
            Point imageDragDelta,
            RectPointEnum point,
            RectPointEnum relatedPoints)
        {
            var cropWidthToHeightRatio = GetWidthToHeightRatio(cropData.CropSize);
            if (double.IsNaN(cropWidthToHeightRatio))
            {
                return cropData.ImageLocation;
            }

            var deltaMaxX = GetTuningStepX(imageDragDelta.X, cropData.CropRatio, cropData.IsRatioInvert, cropData.ImageWidthToHeightRatio, cropData.CustomCropWidthToHeightRatio) 
                * 0.1;
            var deltaMaxY = GetTuningStepY(imageDragDelta.Y) 
                * 0.1;

            var adjustedImageLocation = cropData.ImageLocation;

            // The test uses cropData.CropLocation as stored, not a freshly centered position.
            RectPointEnum intersectedPoint = GetIntersectedPoints(cropData.CurrentMatrix, new Rect(cropData.CropLocation, cropData.CropSize), cropData.ImagePixelSize, adjustedImageLocation, cropData.PixelToUnitRatio);

            while (intersectedPoint != RectPointEnum.None &&
                (intersectedPoint.HasFlag(point)
                    && intersectedPoint.GetOppositePoints() == RectPointEnum.None
                    && !relatedPoints.GetSingleValues().Contains(point.GetOppositePoint())))
            {
                adjustedImageLocation.Offset(deltaMaxX, deltaMaxY);
                intersectedPoint = GetIntersectedPoints(cropData.CurrentMatrix, new Rect(cropData.CropLocation, cropData.CropSize), cropData.ImagePixelSize, adjustedImageLocation, cropData.PixelToUnitRatio);
            }

            return adjustedImageLocation;
        }

        /// <summary>
        /// Free ratio steps X by the plain tuning step; any fixed ratio multiplies it by the
        /// width-to-height coefficient so size steps on both axes keep the shape.
        /// </summary>
        private double GetTuningStepXCoefficient(CropRatioEnum cropRatio, bool isRatioInvert, double imageWidthToHeightRatio, double cropWidthToHeightRatio)
        {
            if (cropRatio != CropRatioEnum.Ratio_Free)
            {
                return GetRatioCoefficient(
                    cropRatio,
                    imageWidthToHeightRatio,
                    cropWidthToHeightRatio,
                    isRatioInvert);
            }

            return 1;
        }

        private double GetTuningStepX(
            double deltaMaxX,
            CropRatioEnum cropRatio,
            bool isRatioInvert,
            double imageWidthToHeightRatio,
            double cropWidthToHeightRatio)
        {
            var defaultTuningStep = GetTuningStepDefault(deltaMaxX);
            var ratioCoefficientTuningStep = GetTuningStepXCoefficient(cropRatio, isRatioInvert, imageWidthToHeightRatio, cropWidthToHeightRatio);
            return defaultTuningStep * ratioCoefficientTuningStep;
        }

        private double GetTuningStepY(double deltaMaxY)
        {
            return GetTuningStepDefault(deltaMaxY);
        }

        /// <summary>
        /// Sign of maxDelta times 0.5, and zero for zero. A zero delta makes the matching axis
        /// stand still in the step searches.
        /// </summary>
        public double GetTuningStepDefault(double maxDelta)
        {
            if (maxDelta == 0)
            {
                return 0;
            }
            else if (maxDelta < 0)
            {
                return -_defaultTuningStep;
            }
            else
            {
                return _defaultTuningStep;
            }
        }

        /// <summary>
        /// Half of the width change, positive for Left and negative for Right, so subtracting it
        /// keeps the opposite edge fixed. Centered alignments give zero.
        /// </summary>
        private double GetDeltaImageHorizontal(HorizontalAlignment resizerHorizontalAlignment, double deltaX)
        {
            switch (resizerHorizontalAlignment)
            {
                case HorizontalAlignment.Left:
                    return deltaX / 2;
                case HorizontalAlignment.Right:
                    return -deltaX / 2;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Vertical counterpart: half of the height change, positive for Top, negative for Bottom,
        /// zero otherwise.
        /// </summary>
        private double GetDeltaImageVertical(VerticalAlignment resizerVerticalAlignment, double deltaY)
        {
            switch (resizerVerticalAlignment)
            {
                case VerticalAlignment.Top:
                    return deltaY / 2;
                case VerticalAlignment.Bottom:
                    return -deltaY / 2;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// 0.5 when the handle moves a horizontal side, otherwise 0.
        /// </summary>
        private double GetDeltaCropHorizontal(HorizontalAlignment resizerHorizontalAlignment)
        {
            if (resizerHorizontalAlignment == HorizontalAlignment.Left || resizerHorizontalAlignment == HorizontalAlignment.Right)
            {
                return _defaultTuningStep;
            }
            return 0;
        }

        /// <summary>
        /// 0.5 when the handle moves a vertical side, otherwise 0.
        /// </summary>
        private double GetDeltaCropVertical(VerticalAlignment resizerVerticalAlignment)
        {
            if (resizerVerticalAlignment == VerticalAlignment.Top || resizerVerticalAlignment == VerticalAlignment.Bottom)
            {
                return _defaultTuningStep;
            }
            return 0;
        }

        /// <summary>
        /// Classifies a handle by its alignments: Top and Bottom pick the row, and any other
        /// vertical value means the middle row. A middle-row element with centered or stretched
        /// horizontal alignment gives None, as does a null element.
        /// </summary>
        public PointPositionEnum GetElementPosition(FrameworkElement element)
        {
            if (element == null)
                return PointPositionEnum.None;

            switch (element.VerticalAlignment)
            {
                case VerticalAlignment.Top:
                    switch (element.HorizontalAlignment)
                    {
                        case HorizontalAlignment.Left:
                            return PointPositionEnum.TopLeft;
                        case HorizontalAlignment.Right:
                            return PointPositionEnum.TopRight;
                        default:
                            return PointPositionEnum.Top;
                    }

                case VerticalAlignment.Bottom:
                    switch (element.HorizontalAlignment)
                    {
                        case HorizontalAlignment.Left:
                            return PointPositionEnum.BottomLeft;
                        case HorizontalAlignment.Right:
                            return PointPositionEnum.BottomRight;
                        default:
                            return PointPositionEnum.Bottom;
                    }

                default:
                    switch (element.HorizontalAlignment)
                    {
                        case HorizontalAlignment.Left:
                            return PointPositionEnum.Left;
                        case HorizontalAlignment.Right:
                            return PointPositionEnum.Right;
                        default:
                            return PointPositionEnum.None;
                    }
            }
        }

        /// <summary>
        /// Minimum height over current height. Example: a 400-unit-high crop gives 0.25.
        /// </summary>
        public double GetMinCropRatio(Size cropSize)
        {
            return _minCropScreenUnitsHeight / cropSize.Height;
        }

        /// <summary>
        /// Current width over minimum width. Example: a 400-unit-wide crop gives 4.
        /// </summary>
        public double GetMaxCropRatio(Size cropSize)
        {
            return cropSize.Width / _minCropScreenUnitsWidth;
        }

        /// <summary>
        /// Axis-aligned pixel bounds of the crop rotated by cropAngle about its own center.
        /// Example: 100x50 at (10, 20) rotated 90 degrees spans x from 35 to 85 and y from -5 to
        /// 95.
        /// </summary>
        private Rect GetBoundingBox(DPoint cropLocationPx, int cropWidthPx, int cropHeightPx, double cropAngle)
        {
            var corners = new Point[]{
                new Point(0,  0),
                new Point(cropWidthPx,  0),
                new Point(cropWidthPx, cropHeightPx),
                new Point(0, cropHeightPx)
            };
            var transformMatrix = Matrix.Identity;
            transformMatrix.Translate(cropLocationPx.X, cropLocationPx.Y);
            // RotateAtPrepend puts the rotation before the translation, so the corners turn about
            // the crop's local center and only then move to the crop location.
            transformMatrix.RotateAtPrepend(cropAngle, cropWidthPx / 2d, cropHeightPx / 2d);
            transformMatrix.Transform(corners);

            // Starting from two corners and adding the other two gives the smallest rectangle that
            // contains all four rotated corners.
            var boundingBox = new Rect(corners[0], corners[1]);
            boundingBox.Union(corners[2]);
            boundingBox.Union(corners[3]);
            return boundingBox;
        }

        /// <summary>
        /// Scales the crop by the tighter of the two fit ratios, rounds down and keeps at least the
        /// minimum crop size per side. Example: a 1000x800 image with a 1250x800 box gives a scale
        /// of 0.8, so 500x300 becomes 400x240.
        /// </summary>
        private Size ScaleSizeToFit(DSize imageSizePx, Rect boundingBox, Size cropUISize)
        {
            // A box smaller than the image would give a scale above 1 and enlarge the crop; every
            // caller invokes this only while NeedScaleToFit reports an overflow.
            double scaleX = imageSizePx.Width / boundingBox.Width;
            double scaleY = imageSizePx.Height / boundingBox.Height;
            double scale = scaleX > scaleY ? scaleY : scaleX;

            double numWidth = Math.Floor(cropUISize.Width * scale);
            double numHeight = Math.Floor(cropUISize.Height * scale);

            cropUISize.Width = numWidth < _minCropScreenUnitsWidth ? _minCropScreenUnitsWidth : numWidth;
            cropUISize.Height = numHeight < _minCropScreenUnitsHeight ? _minCropScreenUnitsHeight : numHeight;

            return cropUISize;
        }

        /// <summary>
        /// Measures how far the bounding box sticks out of the image and converts it back to screen
        /// units by dividing by uiScale. Example at scale 2: a box starting at x = -20 gives -10,
        /// and a right edge at 1030 on a 1000-pixel image gives +15. Both amounts add up when the
        /// box overflows on both sides.
        /// </summary>
        private Point GetShiftToFit(DSize imageSizePx, Rect boundingBox, double uiScale = 1)
        {
            var shift = new Point();
            if (boundingBox.Location.X < 0)
            {
                shift.X = boundingBox.Location.X / uiScale;
            }
            if (boundingBox.Location.Y < 0)
            {
                shift.Y = boundingBox.Location.Y / uiScale;
            }
            if ((boundingBox.Location.X + boundingBox.Size.Width) > imageSizePx.Width)
            {
                shift.X += (boundingBox.Location.X + boundingBox.Size.Width - imageSizePx.Width) / uiScale;
            }
            if ((boundingBox.Location.Y + boundingBox.Size.Height) > imageSizePx.Height)
            {
                shift.Y += (boundingBox.Location.Y + boundingBox.Size.Height - imageSizePx.Height) / uiScale;
            }

            return shift;
        }

        /// <summary>
        /// True when the rotated box is wider or taller than the image. Callers scale the crop
        /// until this turns false.
        /// </summary>
        private bool NeedScaleToFit(DSize imageSizePx, Rect boundingBox)
        {
            return (boundingBox.Width > imageSizePx.Width || boundingBox.Height > imageSizePx.Height);
        }
        #endregion
    }
}
