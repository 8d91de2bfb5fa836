/*
 * A WPF control that shows a bitmap inside a padded area, keeps a crop frame centred in the
 * control, and lets the user move the image (MoveThumb), resize the frame (ResizeThumb) and rotate
 * the image (RotateThumb). Geometry is tracked twice: in screen units (ImageSize, ImageLocation,
 * CropSize, CropLocation) and in source pixels (ImageSizePx, CropPixelWidth/Height,
 * CropCenterPointRelatedToImagePx, CropLocationInPixel). PixelToUnitRatio and the CropHelper
 * conversions link the two. Rotation builds up in _currentMatrix, which is pushed into MoveThumb's
 * render transform. Callers load an image through SetImage or SetImageData, which set the pixel
 * size, aspect ratio and PixelToUnitRatio before any crop work reads them; drags and the public
 * setters raise ManipulationsCompleted when they finish.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Common.Infrastructure.Helpers;
using Cropping.Enums;
using Cropping.Helpers;
using Cropping.Interfaces;
using Cropping.Models;

namespace Cropping
{
	public partial class CropControl : UserControl, ICrop
	{
		/// <summary>
		/// Lower bounds used by the coerce callbacks below; a smaller value is raised to 5.
		/// </summary>
		private const int _minRotateGridColumnWidth = 5;
		private const int _minRotateGridRowHeight = 5;
		private const int _minRotateAreaWidth = 5;
		/// <summary>
		/// Lower bound for ControlPaddingWidth; its coerce callback keeps the larger of the
		/// requested value and this one.
		/// </summary>
		private const double _minControlPaddingWidth = 5;

		/// <summary>
		/// Does every unit conversion and geometry test; InitFields creates it in the constructor,
		/// so every handler and public method finds it set.
		/// </summary>
		private CropHelper helper;

		/// <summary>
		/// The grid drawn over the crop while rotating; it lives inside ResizeThumb's template and
		/// stays null until GridLinesRotating_Loaded finds it, so UpdateRotatingGridLines does
		/// nothing before then.
		/// </summary>
		private Grid _gridRotating;

		/// <summary>
		/// Source width divided by height in pixels; a NaN result from the helper leaves the old
		/// value in place. It starts at 0, which makes UpdateImageSize skip layout until an image
		/// has been set.
		/// </summary>
		private double _imageWidthToHeightRatio;
		/// <summary>
		/// Crop width divided by height, refreshed from CropSize; like the image ratio, it keeps
		/// its previous value when the helper returns NaN.
		/// </summary>
		private double _cropWidthToHeightRatio;

		/// <summary>
		/// Accumulated rotation of the image in control coordinates. InitImageTransform resets it
		/// to identity, and it is rotated step by step in RotateImage and RotateImageResizeCrop.
		/// The helper's fit checks receive it so they test the crop against the rotated image.
		/// </summary>
		private Matrix _currentMatrix;

		/// <summary>
		/// Created when each resize drag starts and read by IsNeedInvert, InvertCrop and
		/// SetNewCursorPosition during that drag; the delta handler relies on DragStarted having
		/// run first.
		/// </summary>
		private TurnCrop _turnCrop; 

		/// <summary>
		/// Holds the crop size recorded when a rotation began and the last mouse vector of a rotate
		/// drag. It is null when no rotation info has been captured, and RotateImage reads it only
		/// while IsRotating is true.
		/// </summary>
		private RotationImageInfo _rotationImageInfo;


		/// <summary>
		/// Whether a fixed ratio is applied with width and height swapped. InitRatioInvert clears
		/// it when new image data, a new ratio or the golden-ratio flag is set, and InvertCrop
		/// flips it during a resize drag.
		/// </summary>
		public bool IsRatioInvert { get; set; }

		/// <summary>
		/// Width-to-height value used for the custom ratio; UpdateCropRatioRelated computes it when
		/// CropRatio is Ratio_Custom.
		/// </summary>
		public double CustomCropWidthToHeightRatio { get; set; }

		/// <summary>
		/// Exposes the ICrop implementation to bindings. OnLoaded sets it to the control itself.
		/// </summary>
		public static readonly DependencyProperty CropInterfaceProperty = DependencyProperty.Register(
			"CropInterface", typeof(ICrop), typeof(CropControl));

		public ICrop CropInterface
		{
			get
			{
				return (ICrop) GetValue(CropInterfaceProperty);
			}
			set
			{
				SetValue(CropInterfaceProperty, value);
			}
		}

		public static readonly DependencyProperty SourceProperty = DependencyProperty.Register(
			"Source", typeof(BitmapSource), typeof(CropControl), new FrameworkPropertyMetadata());

		public BitmapSource Source
		{
			get
			{
				return (BitmapSource)GetValue(SourceProperty);
			}
			set
			{
				SetValue(SourceProperty, value);
			}
		}

		/// <summary>
		/// Actual rendered size of the control; only UpdateControlSize writes it.
		/// </summary>
		public static readonly DependencyProperty ControlSizeProperty = DependencyProperty.Register(
			"ControlSize", typeof(Size), typeof(CropControl), new FrameworkPropertyMetadata());

		public Size ControlSize
		{
			get
			{
				return (Size)GetValue(ControlSizeProperty);
			}
			private set
			{
				SetValue(ControlSizeProperty, value);
			}
		}

		/// <summary>
		/// On-screen size of the image, inscribed in the control minus padding with the source
		/// aspect ratio kept.
		/// </summary>
		public static readonly DependencyProperty ImageSizeProperty = DependencyProperty.Register(
			"ImageSize", typeof(Size), typeof(CropControl), new FrameworkPropertyMetadata());

		public Size ImageSize
		{
			get
			{
				return (Size)GetValue(ImageSizeProperty);
			}
			set
			{
				SetValue(ImageSizeProperty, value);
			}
		}

		/// <summary>
		/// Source size in pixels; UpdateImageSizePx sets it to 0×0 whenever Source is null.
		/// </summary>
		public static readonly DependencyProperty ImageSizePxProperty = DependencyProperty.Register(
			"ImageSizePx", typeof(System.Drawing.Size), typeof(CropControl), new FrameworkPropertyMetadata());

		public System.Drawing.Size ImageSizePx
		{
			get
			{
				return (System.Drawing.Size)GetValue(ImageSizePxProperty);
			}
			set
			{
				SetValue(ImageSizePxProperty, value);
			}
		}

		/// <summary>
		/// Crop frame size in screen units. The pixel crop size is derived from it in
		/// UpdateCropPixelSizeFromScreen.
		/// </summary>
		public static readonly DependencyProperty CropSizeProperty = DependencyProperty.Register(
			"CropSize", typeof(Size), typeof(CropControl), new FrameworkPropertyMetadata());
	   
		public Size CropSize
		{
			get
			{
				return (Size)GetValue(CropSizeProperty);
			}
			set
			{
				SetValue(CropSizeProperty, value);
			}
		}


		/// <summary>
		/// Crop height in source pixels; UpdateCropPixelSizeFromScreen may snap it to the full
		/// image height.
		/// </summary>
		public static readonly DependencyProperty CropPixelHeightProperty = DependencyProperty.Register(
			"CropPixelHeight", typeof(int), typeof(CropControl), new FrameworkPropertyMetadata(0));

		public int CropPixelHeight
		{
			get
			{
				return (int)GetValue(CropPixelHeightProperty);
			}
			set
			{
				SetValue(CropPixelHeightProperty, value);
			}
		}

		/// <summary>
		/// Crop width in source pixels; snapped to the full image width in the same way as the
		/// height.
		/// </summary>
		public static readonly DependencyProperty CropPixelWidthProperty = DependencyProperty.Register(
			"CropPixelWidth", typeof(int), typeof(CropControl), new FrameworkPropertyMetadata(0));

		public int CropPixelWidth
		{
			get
			{
				return (int)GetValue(CropPixelWidthProperty);
			}
			set
			{
				SetValue(CropPixelWidthProperty, value);
			}
		}

		public static readonly DependencyProperty CropRatioProperty = DependencyProperty.Register(
			"CropRatio", typeof(CropRatioEnum), typeof(CropControl), new FrameworkPropertyMetadata(CropRatioEnum.Ratio_Free));

		public CropRatioEnum CropRatio
		{
			get
			{
				return (CropRatioEnum)GetValue(CropRatioProperty);
			}
			set
			{
				SetValue(CropRatioProperty, value);
			}
		}

		/// <summary>
		/// Relation between source pixels and screen units, computed from ImageSizePx and
		/// ImageSize; a NaN result keeps the previous value.
		/// </summary>
		public static readonly DependencyProperty PixelToUnitRatioProperty= DependencyProperty.Register(
			"PixelToUnitRatio", typeof(double), typeof(CropControl));

		public double PixelToUnitRatio
		{
			get
			{
				return (double)GetValue(PixelToUnitRatioProperty);
			}
			private set
			{
				SetValue(PixelToUnitRatioProperty, value);
			}
		}

		/// <summary>
		/// Blank border around the image. Any change re-runs UpdateControlSizeRelated, which
		/// rebuilds the layout from the stored pixel crop, angle and centre. Values below 5 are
		/// coerced up to 5.
		/// </summary>
		public static readonly DependencyProperty ControlPaddingWidthProperty= DependencyProperty.Register(
			"ControlPaddingWidth", typeof(double), typeof(CropControl), new FrameworkPropertyMetadata(25.0)
			{
				PropertyChangedCallback = (o, args) =>
				{
					((CropControl)o).UpdateControlSizeRelated();
				},
			   
				CoerceValueCallback = (o, value) =>
				{
					return Math.Max((double)value, _minControlPaddingWidth);
				}
			});

		public double ControlPaddingWidth
		{
			get
			{
				return (double)GetValue(ControlPaddingWidthProperty);
			}
			set
			{
				SetValue(ControlPaddingWidthProperty, value);
			}
		}

		/// <summary>
		/// Crop centre in source-pixel coordinates; GetCroppedImage uses it as the cut-out centre.
		/// </summary>
		public static readonly DependencyProperty CropCenterPointRelatedToImagePxProperty= DependencyProperty.Register(
			"CropCenterPointRelatedToImagePx", typeof(System.Drawing.Point), typeof(CropControl), new FrameworkPropertyMetadata());

		public System.Drawing.Point CropCenterPointRelatedToImagePx
		{
			get
			{
				return (System.Drawing.Point)GetValue(CropCenterPointRelatedToImagePxProperty);
			}
			set
			{
				SetValue(CropCenterPointRelatedToImagePxProperty, value);
			}
		}

		/// <summary>
		/// Top-left corner of the crop frame in control coordinates; UpdateCropLocation always
		/// places it so the frame is centred in the control.
		/// </summary>
		public static readonly DependencyProperty CropLocationProperty= DependencyProperty.Register(
			"CropLocation", typeof(Point), typeof(CropControl));

		public Point CropLocation
		{
			get
			{
				return (Point)GetValue(CropLocationProperty);
			}
			private set
			{
				SetValue(CropLocationProperty, value);
			}
		}

		/// <summary>
		/// Crop top-left in source pixels, passed to the helper's resize and move checks.
		/// </summary>
		public static readonly DependencyProperty CropLocationInPixelProperty = DependencyProperty.Register(
			"CropLocationInPixel", typeof(System.Drawing.Point), typeof(CropControl), new FrameworkPropertyMetadata());

		public System.Drawing.Point CropLocationInPixel
		{
			get
			{
				return (System.Drawing.Point)GetValue(CropLocationInPixelProperty);
			}
			set
			{
				SetValue(CropLocationInPixelProperty, value);
			}
		}

		/// <summary>
		/// Top-left corner of the unrotated image rectangle in control coordinates; moving the
		/// image changes only this value.
		/// </summary>
		public static readonly DependencyProperty ImageLocationProperty= DependencyProperty.Register(
			"ImageLocation", typeof(Point), typeof(CropControl), new FrameworkPropertyMetadata());

		public Point ImageLocation
		{
			get
			{
				return (Point)GetValue(ImageLocationProperty);
			}
			set
			{
				SetValue(ImageLocationProperty, value);
			}
		}

		public static readonly DependencyProperty IsGoldenRatioProperty= DependencyProperty.Register(
			"IsGoldenRatio", typeof(bool), typeof(CropControl));

		public bool IsGoldenRatio
		{
			get
			{
				return (bool)GetValue(IsGoldenRatioProperty);
			}
			set
			{
				SetValue(IsGoldenRatioProperty, value);
			}
		}

		/// <summary>
		/// True while a rotate drag or an external rotation session is active. It chooses the
		/// reference crop size in RotateImage and inverts the reported thumb position.
		/// </summary>
		public static readonly DependencyProperty IsRotatingProperty= DependencyProperty.Register(
			"IsRotating", typeof(bool), typeof(CropControl));   
	   
		public bool IsRotating
		{
			get
			{
				return (bool)GetValue(IsRotatingProperty);
			}
			set
			{
				SetValue(IsRotatingProperty, value);
			}
		}

		/// <summary>
		/// Lower rotation limit, coerced to at most MaxAngle: with MaxAngle 45, setting 60 gives
		/// 45.
		/// </summary>
		public static readonly DependencyProperty MinAngleProperty= DependencyProperty.Register(
			"MinAngle", typeof(double), typeof(CropControl), new FrameworkPropertyMetadata(-45.0)
			{
				CoerceValueCallback = (o, value) =>
				{
					CropControl control = (CropControl)o;
					return Math.Min((double)value, control.MaxAngle);
				}
			});

		public double MinAngle
		{
			get
			{
				return (double)GetValue(MinAngleProperty);
			}
			set
			{
				SetValue(MinAngleProperty, value);
			}
		}

		/// <summary>
		/// Upper rotation limit, coerced to at least MinAngle: with MinAngle -45, setting -60 gives
		/// -45.
		/// </summary>
		public static readonly DependencyProperty MaxAngleProperty= DependencyProperty.Register(
			"MaxAngle", typeof(double), typeof(CropControl), new FrameworkPropertyMetadata(45.0)
			{
				CoerceValueCallback = (o, value) =>
				{
					CropControl control = (CropControl)o;
					return Math.Max((double)value, control.MinAngle);
				}
			});

		public double MaxAngle
		{
			get
			{
				return (double)GetValue(MaxAngleProperty);
			}
			set
			{
				SetValue(MaxAngleProperty, value);
			}
		}

		/// <summary>
		/// Current image rotation in degrees; GetRotatedAngle clamps it to MinAngle..MaxAngle.
		/// </summary>
		public static readonly DependencyProperty AngleProperty= DependencyProperty.Register(
			"Angle", typeof(double), typeof(CropControl), new FrameworkPropertyMetadata(0.0));

		public double Angle
		{
			get
			{
				return (double)GetValue(AngleProperty);
			}
			set
			{
				SetValue(AngleProperty, value);
			}
		}

		/// <summary>
		/// Always written as -Angle in UpdateImageAngleRelated; it is the angle passed in and out
		/// in pixel terms.
		/// </summary>
		public static readonly DependencyProperty CropAngleProperty = DependencyProperty.Register(
			"CropAngle", typeof(double), typeof(CropControl));

		public double CropAngle
		{
			get
			{
				return (double)GetValue(CropAngleProperty);
			}
			set
			{
				SetValue(CropAngleProperty, value);
			}
		}

		/// <summary>
		/// Spacing between vertical grid lines during rotation. It is coerced to at least 5, and
		/// each change redraws the grid.
		/// </summary>
		public static readonly DependencyProperty RotateGridColumnWidthProperty= DependencyProperty.Register(
			"RotateGridColumnWidth", typeof(double), typeof(CropControl), new FrameworkPropertyMetadata(50.0)
			{
				PropertyChangedCallback = (o, args) =>
				{
					((CropControl)o).UpdateRotatingGridLines();
				},

				CoerceValueCallback = (o, value) =>
				{
					return ((double)value) < _minRotateGridColumnWidth ? (double)_minRotateGridColumnWidth : value;
				}
			});
	   
		public double RotateGridColumnWidth
		{
			get
			{
				return (double)GetValue(RotateGridColumnWidthProperty);
			}
			set
			{
				SetValue(RotateGridColumnWidthProperty, value);
			}
		}

		/// <summary>
		/// Spacing between horizontal grid lines during rotation, with the same coercion and redraw
		/// as the column width.
		/// </summary>
		public static readonly DependencyProperty RotateGridRowHeightProperty= DependencyProperty.Register(
			"RotateGridRowHeight", typeof(double), typeof(CropControl), new FrameworkPropertyMetadata(50.0)
			{
				PropertyChangedCallback = (o, args) =>
				{
					((CropControl)o).UpdateRotatingGridLines();
				},

				CoerceValueCallback = (o, value) =>
				{
					return ((double)value) < _minRotateGridRowHeight ? (double)_minRotateGridRowHeight : value;
				}
			});

		public double RotateGridRowHeight
		{
			get
			{
				return (double)GetValue(RotateGridRowHeightProperty);
			}
			set
			{
				SetValue(RotateGridRowHeightProperty, value);
			}
		}

		/// <summary>
		/// Coerced to at least 5; nothing else in this class reads it.
		/// </summary>
		public static readonly DependencyProperty RotateAreaWidthProperty= DependencyProperty.Register(
			"RotateAreaWidth", typeof(double), typeof(CropControl), new FrameworkPropertyMetadata(100.0)
			{
				CoerceValueCallback = (o, value) =>
				{
					return ((double)value) < _minRotateAreaWidth ? (double)_minRotateAreaWidth : value;
				}
			});

		public double RotateAreaWidth
		{
			get
			{
				return (double)GetValue(RotateAreaWidthProperty);
			}
			set
			{
				SetValue(RotateAreaWidthProperty, value);
			}
		}

		/// <summary>
		/// Custom ratio numerator; NaN, the default, means no custom ratio is stored.
		/// </summary>
		public static readonly DependencyProperty CustomCropRatioWidthProperty = DependencyProperty.Register(
			"CustomCropRatioWidth", typeof(double), typeof(CropControl), new FrameworkPropertyMetadata(Double.NaN));

		public double CustomCropRatioWidth
		{
			get
			{
				return (double)GetValue(CustomCropRatioWidthProperty);
			}
			set
			{
				SetValue(CustomCropRatioWidthProperty, value);
			}
		}

		/// <summary>
		/// Custom ratio denominator; NaN or 0 makes UpdateCustomCropRatioWidthHeight clear both
		/// parts.
		/// </summary>
		public static readonly DependencyProperty CustomCropRatioHeightProperty = DependencyProperty.Register(
			"CustomCropRatioHeight", typeof(double), typeof(CropControl), new FrameworkPropertyMetadata(Double.NaN));

		public double CustomCropRatioHeight
		{
			get
			{
				return (double)GetValue(CustomCropRatioHeightProperty);
			}
			set
			{
				SetValue(CustomCropRatioHeightProperty, value);
			}
		}

		/// <summary>
		/// Which thumb position is being dragged, for bindings; while rotating, it is the inverse
		/// of the thumb's own position.
		/// </summary>
		public static readonly DependencyProperty CurrentResizeRotatePositionProperty = DependencyProperty.Register(
			"CurrentResizeRotatePosition", typeof(PointPositionEnum), typeof(CropControl), new FrameworkPropertyMetadata(PointPositionEnum.None));

		public PointPositionEnum CurrentResizeRotatePosition
		{
			get
			{
				return (PointPositionEnum)GetValue(CurrentResizeRotatePositionProperty);
			}
			set
			{
				SetValue(CurrentResizeRotatePositionProperty, value);
			}
		}

		/// <summary>
		/// Mouse position relative to the control, refreshed when a resize or rotate drag starts
		/// and on each resize or rotate delta.
		/// </summary>
		public static readonly DependencyProperty CurrentResizeRotateMousePositionProperty = DependencyProperty.Register(
			"CurrentResizeRotateMousePosition", typeof(Point), typeof(CropControl));

		public Point CurrentResizeRotateMousePosition
		{
			get
			{
				return (Point)GetValue(CurrentResizeRotateMousePositionProperty);
			}
			set
			{
				SetValue(CurrentResizeRotateMousePositionProperty, value);
			}
		}

		/// <summary>
		/// In this class it only changes grid-line thickness.
		/// </summary>
		public static readonly DependencyProperty ApplicationIDProperty = DependencyProperty.Register("ApplicationID", typeof(AppIDEnum),
			typeof(CropControl), new FrameworkPropertyMetadata(AppIDEnum.Aurora));

		public AppIDEnum ApplicationID
		{
			get
			{
				return (AppIDEnum)GetValue(ApplicationIDProperty);
			}
			set
			{
				SetValue(ApplicationIDProperty, value);
			}
		}

		/// <summary>
		/// Raised after each drag completes and after the public setters that change angle, ratio
		/// or image.
		/// </summary>
		public Action ManipulationsCompleted { get; set; }

		public CropControl()
		{
			InitializeComponent();
			InitFields();
		}


		/// <summary>
		/// SetCurrentValue publishes this control as the ICrop while leaving any binding on
		/// CropInterface in place.
		/// </summary>
		private void CropControl_OnLoaded(object sender, RoutedEventArgs e)
		{
			SetCurrentValue(CropInterfaceProperty, this);
		}

		/// <summary>
		/// A new size rebuilds image size, pixel ratio and transform from the stored pixel crop,
		/// angle and centre, so the crop keeps its pixel geometry.
		/// </summary>
		private void CropControl_OnSizeChanged(object sender, SizeChangedEventArgs e)
		{
			UpdateControlSizeRelated();
		}

		
		private void GridLinesRotating_Loaded(object sender, RoutedEventArgs e)
		{
			// The grid only exists after ResizeThumb's template has been applied, so it is looked
			// up here and drawn for the current crop size straight away.
			_gridRotating = ResizeThumb.Template.FindName("GridLinesRotating", ResizeThumb) as Grid;
		 
			UpdateRotatingGridLines();
		}

		
		private void MoveThumb_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			UpdateCropCenterPointRelatedToImage();
		}

		/// <summary>
		/// The thumb's drag change is passed as a proposed image offset; MoveImage lets the helper
		/// limit it so the crop stays covered.
		/// </summary>
		private void MoveThumb_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
		{
			Point imageDragDelta = new Point(e.HorizontalChange, e.VerticalChange);
			MoveImage(imageDragDelta);
		}

		private void MoveThumb_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
		{
			ManipulationsCompleted?.Invoke();
		}

		
		/// <summary>
		/// Records the crop size at the start as the ceiling the crop may grow back to while
		/// rotating, and stores the vector from the control centre to the mouse as the baseline for
		/// measuring angles.
		/// </summary>
		private void RotateThumb_DragStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e)
		{
			FrameworkElement resizer = (FrameworkElement) sender;
			Point controlCenter = new Point(ControlSize.Width / 2, ControlSize.Height / 2);
			Point imageCenterRelatedToControl = GetCropCenterPointRelatedToImage(new Matrix(), ControlSize, ImageLocation);

			_rotationImageInfo = InitRotationImageInfo(imageCenterRelatedToControl);

			Point mousePosition = Mouse.GetPosition(RootCanvas);
			_rotationImageInfo.NextVector = Point.Subtract(mousePosition, controlCenter);

			// Set before UpdateCurrentResizerPosition, because that method inverts the position
			// only when IsRotating is true.
			IsRotating = true;

			UpdateCurrentResizerPosition(resizer);

			UpdateCurrentResizeRotateMousePosition();
		}

		private void RotateThumb_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
		{
			Point controlCenter = new Point(ControlSize.Width / 2, ControlSize.Height / 2); // Center point

			// The angle is measured around the control centre, where the crop is centred, not
			// around the thumb.
			Vector nextVector = Point.Subtract(Mouse.GetPosition(RootCanvas), controlCenter);
			// Vector.AngleBetween gives the signed angle from the previous mouse vector to the
			// current one, e.g. from (100,0) to (0,100) it is 90°, which the coefficient then
			// scales.
			double deltaAngle = RotationImageInfo.DeltaAngleCoefficient * Vector.AngleBetween(_rotationImageInfo.NextVector, nextVector); 
		
			_rotationImageInfo.NextVector = nextVector; // Not to update the changed angle

			RotateImage(deltaAngle);

			UpdateCurrentResizeRotateMousePosition();
		}

		/// <summary>
		/// Rotation state is cleared before the resizer position is updated, so that update takes
		/// the non-inverted path.
		/// </summary>
		private void RotateThumb_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
		{
			IsRotating = false;
			_rotationImageInfo = null;

			UpdateCurrentResizerPosition(null);
			
			ManipulationsCompleted?.Invoke();
		}

		
		/// <summary>
		/// Either flips the crop's orientation when the drag calls for it, or resizes it. The
		/// thumb's horizontal and vertical alignment tell ResizeCrop which edge or corner is being
		/// dragged.
		/// </summary>
		private void ResizeThumb_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
		{
			FrameworkElement resizer = (FrameworkElement)sender;

			Point cropDragDelta = new Point(e.HorizontalChange, e.VerticalChange);

			if (IsNeedInvert(Mouse.GetPosition(this)))
			{
				InvertCrop();
				SetNewCursorPosition(resizer.HorizontalAlignment, resizer.VerticalAlignment); 
			}
			else
			{
				ResizeCrop(cropDragDelta, resizer.HorizontalAlignment, resizer.VerticalAlignment);
			}
		   
			// Marks the routed drag event handled so elements further along the route do not
			// process the same drag.
			e.Handled = true;

			UpdateCurrentResizeRotateMousePosition();
		}

		private void ResizeThumb_DragStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e)
		{
			FrameworkElement resizer = (FrameworkElement)sender;
			// Maps the thumb alignment to a corner; when it maps to None, IsNeedInvert never asks
			// for a flip during this drag.
			RectPointEnum resizingPoint = TurnCrop.ResizingCropCorner(resizer.HorizontalAlignment, resizer.VerticalAlignment);
			_turnCrop = new TurnCrop(IsRatioInvert, resizingPoint, PixelToUnitRatio); 

			UpdateCurrentResizerPosition(resizer);

			UpdateCurrentResizeRotateMousePosition();
		}

		private void ResizeThumb_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
		{
			// The crop size may have changed, so the grid is redrawn to the final size.
			UpdateRotatingGridLines();

			UpdateCurrentResizerPosition(null);

			ManipulationsCompleted?.Invoke();
		}

		
		private void InitFields()
		{
			helper = new CropHelper();
		}

		/// <summary>
		/// Records only the current CropSize as the reference size for the rotation that follows.
		/// </summary>
		private RotationImageInfo InitRotationImageInfo(Point center)
		{
			return new RotationImageInfo()
			{
				InitialRotatingCropSize = CropSize
			};
		}

		/// <summary>
		/// Puts an identity matrix into MoveThumb's render transform, clearing any on-screen
		/// rotation.
		/// </summary>
		private void InitImageTransform()
		{
			UpdateImageTransform(new Matrix());
		}

		/// <summary>
		/// Builds one grid line: vertical at x = offset spanning the crop height, or horizontal at
		/// y = offset spanning the crop width. It is not hit-testable so mouse input passes through
		/// to the thumb below, and it is 2 thick for one application ID and 1 for the rest.
		/// </summary>
		private static UIElement GetRotatingGridLine(double offset, bool isVertical, Size cropSize, AppIDEnum app)
		{
			Line simpleLine = new Line();
			simpleLine.Stroke = new SolidColorBrush(Colors.White);
			simpleLine.IsHitTestVisible = false;
			simpleLine.StrokeThickness = app == AppIDEnum.Luminar ? 2 : 1;
			simpleLine.Opacity = 0.5;
			simpleLine.X1 = isVertical ? offset : 0;
			simpleLine.X2 = isVertical ? offset : cropSize.Width;
			simpleLine.Y1 = isVertical ? 0 : offset;
			simpleLine.Y2 = isVertical ? cropSize.Height : offset;

			return simpleLine;
		}


		private void UpdateImageTransform(Matrix matrix)
		{
			// The update only happens when MoveThumb's render transform is a MatrixTransform;
			// otherwise the call does nothing.
			MatrixTransform renderTransform = MoveThumb.RenderTransform as MatrixTransform;
			if (renderTransform != null)
			{
				renderTransform.Matrix = matrix;
			}
		}

		/// <summary>
		/// Draws a grid whose leftover space is split evenly at both ends. For width 230 and
		/// spacing 50: remainder 30, count (230-30)/50+2 = 6, end gap 15, so lines fall at 15, 65,
		/// 115, 165, 215 and 230. With no remainder the first line sits on 0 and the last two both
		/// sit on the far edge.
		/// </summary>
		private void UpdateRotatingGridLines()
		{
			if (_gridRotating == null)
			{
				return;
			}

			_gridRotating.Children.Clear();

			int columnLinesCount = (int) ((CropSize.Width - CropSize.Width % RotateGridColumnWidth) / RotateGridColumnWidth)+2;
			int rowLinesCount = (int) ((CropSize.Height - CropSize.Height % RotateGridRowHeight) / RotateGridRowHeight)+2;

			double columnFirstWidth = CropSize.Width % RotateGridColumnWidth / 2;
			double rowFirstHeight = CropSize.Height % RotateGridRowHeight / 2;

			double rowOffset = 0;
			double columnOffset = 0;

			for (int i = 0; i < rowLinesCount; i++)
			{
				double currentHeight = i == 0 || i== rowLinesCount-1 ? rowFirstHeight : RotateGridRowHeight;

				rowOffset += currentHeight;

				_gridRotating.Children.Add(GetRotatingGridLine(rowOffset, false, CropSize, ApplicationID));
			}

			for (int i = 0; i < columnLinesCount; i++)
			{
				double currentWidth = i == 0 || i==columnLinesCount-1 ? columnFirstWidth : RotateGridColumnWidth;

				columnOffset += currentWidth;

				_gridRotating.Children.Add(GetRotatingGridLine(columnOffset, true, CropSize, ApplicationID));
			}

		}

		private void UpdateCropCenterPointRelatedToImage()
		{
			// Converts the accumulated rotation into the form that maps control points back into
			// image coordinates.
			Matrix imageTransformMatrix = MatrixHelper.GetImageTransformMatrix(_currentMatrix);

			Point controlCenter = new Point(ControlSize.Width / 2, ControlSize.Height / 2); // Center point
			// The control centre is the crop centre; mapped through the image transform and
			// ImageLocation, it becomes the crop centre measured from the image origin.
			Point imageCenterRelatedToControl = MatrixHelper.GetTransformedPointWithOffset(imageTransformMatrix, controlCenter, ImageLocation);
			CropCenterPointRelatedToImagePx = new System.Drawing.Point(helper.ConvertScreenUnitsToPixels(imageCenterRelatedToControl.X, PixelToUnitRatio),helper.ConvertScreenUnitsToPixels(imageCenterRelatedToControl.Y, PixelToUnitRatio));

			// Crop top-left in pixels is the centre minus half the crop size, taken in screen
			// units and then converted.
			CropLocationInPixel = new System.Drawing.Point(helper.ConvertScreenUnitsToPixels(imageCenterRelatedToControl.X - CropSize.Width / 2, PixelToUnitRatio), helper.ConvertScreenUnitsToPixels(imageCenterRelatedToControl.Y - CropSize.Height / 2, PixelToUnitRatio));
		}

		private void UpdateCropSizeFromPixels()
		{
			CropSize = new Size(helper.ConvertPixelsToScreenUnits(CropPixelWidth, PixelToUnitRatio),helper.ConvertPixelsToScreenUnits(CropPixelHeight, PixelToUnitRatio));
		}

		/// <summary>
		/// Converts the crop size to pixels, then snaps each side to the full image side when it
		/// comes within round(PixelToUnitRatio) pixels of it. E.g. image width 4000 and ratio 6.4
		/// give a threshold of 3994, so 3995 becomes 4000.
		/// </summary>
		private void UpdateCropPixelSizeFromScreen()
		{
			int width = helper.ConvertScreenUnitsToPixels(CropSize.Width, PixelToUnitRatio);
			int height = helper.ConvertScreenUnitsToPixels(CropSize.Height, PixelToUnitRatio);

			CropPixelWidth = (width >= ImageSizePx.Width - Math.Round(PixelToUnitRatio)) ? ImageSizePx.Width : width;
			CropPixelHeight = (height >= ImageSizePx.Height - Math.Round(PixelToUnitRatio)) ? ImageSizePx.Height : height;
		}

		private void UpdateImageSize()
		{
			// Before any image is set the ratio is 0, so layout waits; otherwise the
			// inscribed-rect call would have no valid aspect ratio.
			if (_imageWidthToHeightRatio <= 0)
			{
				return;
			}

			Rect imageRect = helper.GetInscribedRect(ControlSize, ControlPaddingWidth, _imageWidthToHeightRatio);

			ImageSize = new Size(imageRect.Width, imageRect.Height);

			// PixelToUnitRatio depends on ImageSize, so it is recomputed right after.
			UpdatePixelToUnitRatio();
		}

		private void UpdatePixelToUnitRatio()
		{
			double pixelToUnitRatio = helper.GetPixelToUnitRatio(ImageSizePx, ImageSize);
			PixelToUnitRatio = (double.IsNaN(pixelToUnitRatio)) ? PixelToUnitRatio : pixelToUnitRatio;
		}
		
		private void UpdateImageSizePx(System.Drawing.Size sourcePixelSize)
		{
			// With no Source the pixel size is zero whatever size was passed, so Source must be
			// assigned before SetImageData.
			ImageSizePx = (Source == null) ? new System.Drawing.Size(0, 0) : new System.Drawing.Size(sourcePixelSize.Width, sourcePixelSize.Height);
		}

		private void UpdateImageWidthToHeightRatio()
		{
			double imageWidthToHeightRatio = helper.GetWidthToHeightRatio(ImageSizePx);
			_imageWidthToHeightRatio = double.IsNaN(imageWidthToHeightRatio) ? _imageWidthToHeightRatio : imageWidthToHeightRatio;
		}

		private void UpdateCropWidthToHeightRatio()
		{
			double cropWidthToHeightRatio = helper.GetWidthToHeightRatio(CropSize);
			_cropWidthToHeightRatio = double.IsNaN(cropWidthToHeightRatio) ? _cropWidthToHeightRatio : cropWidthToHeightRatio;
		}

		private void UpdateControlSize()
		{
			ControlSize = new Size(ActualWidth, ActualHeight);
		}

		private void UpdateCropLocation()
		{
			// The crop frame is always centred in the control; the pixel centre is refreshed
			// afterwards because it depends on CropSize.
			CropLocation = helper.GetCenteredLocation(CropSize, ControlSize);
			UpdateCropCenterPointRelatedToImage();
		}

		private void UpdateCurrentResizerPosition(FrameworkElement thumb)
		{
			// The helper's position for the thumb, or its inverse while rotating.
			CurrentResizeRotatePosition = IsRotating ? helper.GetElementPosition(thumb).GetInverse() : helper.GetElementPosition(thumb);
		}

		private void UpdateCurrentResizeRotateMousePosition()
		{
			CurrentResizeRotateMousePosition = Mouse.GetPosition(this);
		}

		/// <summary>
		/// Stores the custom ratio parts. NaN or a zero height clears both to NaN. Otherwise the
		/// ratio is clamped to the helper's min/max for the current crop; if clamping changes
		/// nothing the parts are kept as given, else they are stored normalised to the clamped
		/// value.
		/// </summary>
		private void UpdateCustomCropRatioWidthHeight(double customRatioWidth, double customRatioHeight)
		{
			if (double.IsNaN(customRatioWidth) || double.IsNaN(customRatioHeight)
				|| customRatioHeight == 0)
			{
				CustomCropRatioWidth = double.NaN;
				CustomCropRatioHeight = double.NaN;

				return;
			}

			double customCropRatio = customRatioWidth / customRatioHeight;

			double minAverageRatio = helper.GetMinCropRatio(CropSize);
			double maxAverageRatio = helper.GetMaxCropRatio(CropSize);

			double fixedCustomRatio = Math.Max(customCropRatio, minAverageRatio);
			fixedCustomRatio = Math.Min(fixedCustomRatio, maxAverageRatio);

			if (fixedCustomRatio == customCropRatio)
			{
				CustomCropRatioWidth = customRatioWidth;
				CustomCropRatioHeight = customRatioHeight;

				return;
			}

			// Normalises according to the image orientation: a landscape image stores height 1 and
			// width rounded to 3 decimals (a clamped 4.0 becomes 4 : 1); otherwise it stores width
			// 1 and height 1/ratio.
			if (_imageWidthToHeightRatio > 1)
			{
				CustomCropRatioHeight = 1;
				CustomCropRatioWidth = Math.Round(fixedCustomRatio, 3);
			}
			else
			{
				CustomCropRatioWidth = 1;
				CustomCropRatioHeight = CustomCropRatioWidth / fixedCustomRatio;
			}
		}

		/// <summary>
		/// Keeps the image in the same place relative to its inscribed rect after a resize, scaling
		/// the offset by the change in image height. Any old size that is non-positive or NaN (the
		/// !(x &gt; 0) tests) just centres the image; the only call here passes empty sizes, so it
		/// centres.
		/// </summary>
		private void UpdateImageLocation(Size oldControlSize, Size oldImageSize)
		{
			if (!(oldControlSize.Width > 0) || !(oldControlSize.Height > 0)
				|| !(oldImageSize.Width > 0) || !(oldImageSize.Height > 0))
			{
				ImageLocation = helper.GetCenteredLocation(ImageSize, ControlSize);

				return;
			}

			double ratio = ImageSize.Height / oldImageSize.Height;

			Rect oldImageRect = helper.GetInscribedRect(oldControlSize, ControlPaddingWidth, _imageWidthToHeightRatio);
			Rect newImageRect = helper.GetInscribedRect(ControlSize, ControlPaddingWidth, _imageWidthToHeightRatio);

			Point offset = new Point(oldImageRect.X - ImageLocation.X, oldImageRect.Y - ImageLocation.Y);
			Point scaledOffset = new Point(offset.X * ratio, offset.Y * ratio);
			ImageLocation = new Point(newImageRect.X - scaledOffset.X, newImageRect.Y - scaledOffset.Y);
		}

		/// <summary>
		/// Places the image so that the given pixel centre lands on the control centre. The pixel
		/// centre is converted to screen units, rotated by _currentMatrix and subtracted from the
		/// inscribed image centre. E.g. rect at (25,25) size 400×300, identity matrix, centre
		/// converted to (100,150) gives ImageLocation (125,25).
		/// </summary>
		private void UpdateCropCenter(System.Drawing.Point cropCenter)
		{
			// With no laid-out image there is no position to compute.
			if (ImageSize.Height <= 0)
			{
				return;
			}

			Rect imageRect = helper.GetInscribedRect(ControlSize, ControlPaddingWidth, _imageWidthToHeightRatio);

			Point cropCenterPointOffset = new Point(helper.ConvertPixelsToScreenUnits(cropCenter.X, PixelToUnitRatio), helper.ConvertPixelsToScreenUnits(cropCenter.Y, PixelToUnitRatio));

			cropCenterPointOffset = MatrixHelper.GetTransformedPoint(_currentMatrix, cropCenterPointOffset);

			ImageLocation = new Point(imageRect.X + ImageSize.Width / 2 - cropCenterPointOffset.X, imageRect.Y + ImageSize.Height / 2 - cropCenterPointOffset.Y);

			CropLocation = helper.GetCenteredLocation(CropSize, ControlSize);

			CropCenterPointRelatedToImagePx = cropCenter;
			CropLocationInPixel = new System.Drawing.Point(helper.ConvertScreenUnitsToPixels(CropLocation.X - ImageLocation.X , PixelToUnitRatio), helper.ConvertScreenUnitsToPixels(CropLocation.Y - ImageLocation.Y, PixelToUnitRatio));
		}

		/// <summary>
		/// Resizes toward a target pixel size after the helper adjusts it for ratio and inversion.
		/// It drags the top-right corner first: a positive width delta grows rightwards, and the
		/// height delta is old minus new because moving the top edge down shrinks the frame. Any
		/// shortfall left by clamping is then tried through the left and bottom edges.
		/// </summary>
		private void UpdateCropPixelWidthHeight(int width, int height)
		{
			int newCropWidth = width;
			int newCropHeight = height;

			helper.GetInvertNewCropSize(ImageSizePx, width, height, CropRatio, IsRatioInvert,_imageWidthToHeightRatio, CustomCropWidthToHeightRatio,
				out newCropWidth, out newCropHeight);

			double widthScreenSize = helper.ConvertPixelsToScreenUnits(newCropWidth, PixelToUnitRatio);
			double heightScreenSize = helper.ConvertPixelsToScreenUnits(newCropHeight, PixelToUnitRatio);

			double cropDeltaWidth = widthScreenSize - CropSize.Width; 
			double cropDeltaHeight = CropSize.Height - heightScreenSize;

			ResizeCrop(new Point(cropDeltaWidth, cropDeltaHeight), HorizontalAlignment.Right, VerticalAlignment.Top);

			double cropDeltaX = CropSize.Width - widthScreenSize;

			if (Math.Abs(cropDeltaX) > 0)
			{
				ResizeCrop(new Point(cropDeltaX, 0), HorizontalAlignment.Left, VerticalAlignment.Stretch);
			}

			double cropDeltaY = heightScreenSize - CropSize.Height;

			if (Math.Abs(cropDeltaY) > 0)
			{
				ResizeCrop(new Point(0, cropDeltaY), HorizontalAlignment.Stretch, VerticalAlignment.Bottom);
			}
		}

		/// <summary>
		/// Drags the right edge by the width difference; if clamping leaves a gap, the left edge
		/// takes the rest, since a negative left drag grows the frame.
		/// </summary>
		private void UpdateCropPixelWidth(int width)
		{
			double widthScreenSize = helper.ConvertPixelsToScreenUnits(width, PixelToUnitRatio);

			double cropDeltaWidth = widthScreenSize - CropSize.Width;

			ResizeCrop(new Point(cropDeltaWidth, 0), HorizontalAlignment.Right, VerticalAlignment.Stretch);

			double cropDeltaX = CropSize.Width - widthScreenSize;

			if (Math.Abs(cropDeltaX) > 0)
			{
				ResizeCrop(new Point(cropDeltaX, 0), HorizontalAlignment.Left, VerticalAlignment.Stretch);
			}
		}

		/// <summary>
		/// Drags the top edge first (old minus new, so a positive value shrinks); any remaining gap
		/// goes to the bottom edge.
		/// </summary>
		private void UpdateCropPixelHeight(int height)
		{
			double heightScreenSize = helper.ConvertPixelsToScreenUnits(height, PixelToUnitRatio);

			double cropDeltaHeight = CropSize.Height - heightScreenSize;

			ResizeCrop(new Point(0, cropDeltaHeight), HorizontalAlignment.Stretch, VerticalAlignment.Top);

			double cropDeltaY = heightScreenSize - CropSize.Height;

			if (Math.Abs(cropDeltaY) > 0)
			{
				ResizeCrop(new Point(0, cropDeltaY), HorizontalAlignment.Stretch, VerticalAlignment.Bottom);
			}
		}

		/// <summary>
		/// Rebuilds the whole layout from the stored pixel values, so a control or padding change
		/// keeps the pixel crop, CropAngle and centre.
		/// </summary>
		private void UpdateControlSizeRelated()
		{
			UpdateControlSize();
			UpdateImageSize();

			InitImageTransform(new System.Drawing.Size(CropPixelWidth, CropPixelHeight), CropAngle, CropCenterPointRelatedToImagePx);
		}

		/// <summary>
		/// The pixel size must be refreshed before UpdateCropLocation, which converts the crop
		/// centre and top-left into pixels, and the grid redraw uses the final CropSize.
		/// </summary>
		private void UpdateCropSizeRelated()
		{
			UpdateCropWidthToHeightRatio();
			UpdateCropPixelSizeFromScreen();

			UpdateCropLocation();
			UpdateRotatingGridLines();
		}

		/// <summary>
		/// Applies a new ratio. Custom takes its value from the stored parts, or from the current
		/// crop when they are invalid; any other ratio clears the custom parts. Original stops here
		/// with the crop unchanged. Otherwise a small seed crop with the new ratio is centred on
		/// the image centre at the current angle, then the helper enlarges it as far as the rotated
		/// image allows.
		/// </summary>
		private void UpdateCropRatioRelated()
		{
			if (CropRatio == CropRatioEnum.Ratio_Custom)
			{
				CustomCropWidthToHeightRatio = (double.IsNaN(CustomCropRatioWidth) || double.IsNaN(CustomCropRatioHeight)
					|| CustomCropRatioHeight <= 0) ? helper.GetWidthToHeightRatio(CropSize) : CustomCropRatioWidth / CustomCropRatioHeight;

				UpdateCropWidthToHeightRatio();
			}
			else
			{
				UpdateCustomCropRatioWidthHeight(Double.NaN, Double.NaN);
			}

			if (CropRatio == CropRatioEnum.Ratio_Original)
			{
				return;
			}

			double ratioCoefficient = helper.GetRatioCoefficient(CropRatio, _imageWidthToHeightRatio, CustomCropWidthToHeightRatio, IsRatioInvert);

			// The seed is 100 screen units tall, with width scaled by the ratio coefficient: if
			// 100 units convert to 640 px and the coefficient is 1.5, the seed is 960×640 px.
			System.Drawing.Size cropSizeInPixel = new System.Drawing.Size((int) (helper.ConvertScreenUnitsToPixels(100, PixelToUnitRatio) * ratioCoefficient), helper.ConvertScreenUnitsToPixels(100, PixelToUnitRatio));

			System.Drawing.Point rotatingPoint = new System.Drawing.Point(ImageSizePx.Width/2, ImageSizePx.Height /2);

			Size maxCropSize = helper.GetInscribedRect(ImageSize, 0, ratioCoefficient).Size;

			// Passing -Angle keeps the current rotation, because InitImageTransform sets Angle
			// back to the negation of that argument.
			InitImageTransform(cropSizeInPixel, -Angle, rotatingPoint);
			

			Point imageLocationCenter = helper.GetCenteredLocation(ImageSize, ControlSize);

			// imageLocationCenter is overwritten through the out parameter, so its centred start
			// value is not what gets applied.
			Size cropNewSize = helper.TryIncreaseCropSize(_currentMatrix, maxCropSize, CropRatio, IsRatioInvert,
				CustomCropWidthToHeightRatio, ControlSize, Angle, CropSize, new Rect(ImageLocation, ImageSize), ImageSizePx,
				out imageLocationCenter, PixelToUnitRatio, CropLocationInPixel, CropPixelWidth, CropPixelHeight);


			if (!CropSize.Equals(cropNewSize))
			{
				ImageLocation = imageLocationCenter;
				CropSize = cropNewSize;

				UpdateCropSizeRelated();
			}
		}

		private void UpdateImageAngleRelated(Matrix matrix) // Matrix must be updated before
		{
			UpdateImageTransform(matrix);

			// CropAngle mirrors the image angle with the opposite sign.
			CropAngle = -Angle;

			UpdateCropCenterPointRelatedToImage();
		}


		/// <summary>
		/// Maps the control centre through a transform built from the matrix and the image
		/// location; callers pass an identity matrix to get the pivot for the next rotation step.
		/// </summary>
		public Point GetCropCenterPointRelatedToImage(Matrix matrix, Size controlSize, Point imageLocation)
		{
			Point controlCenter = new Point(controlSize.Width / 2, controlSize.Height / 2); // Center point

			return MatrixHelper.GetTransformedPoint(MatrixHelper.GetTransformMatrix(matrix, imageLocation), controlCenter);
		}

		private void RotateImage(double deltaAngle)
		{
			// During an active rotation the crop may grow back only up to its size when rotation
			// began; otherwise the current size is the ceiling.
			Size maxCropSize = IsRotating ? _rotationImageInfo.InitialRotatingCropSize : CropSize;
			Point imageLocation = ImageLocation;
			Size cropSize = CropSize;

			double angle = Angle;
			
			double newAngle= GetRotatedAngle(_currentMatrix, deltaAngle, MinAngle, MaxAngle, maxCropSize, CropRatio,
				IsRatioInvert, ControlSize, Angle, new Rect(CropLocation, CropSize), new Rect(ImageLocation, ImageSize), ImageSizePx, out cropSize, out imageLocation, PixelToUnitRatio);
			
			// When the stepping path in RotateImageResizeCrop has already applied the angle and
			// matrix, Angle already equals newAngle, this block is skipped and the rotation is not
			// applied twice.
			if (newAngle != Angle)
			{
				Angle = newAngle;

				Point imageCenter = GetCropCenterPointRelatedToImage(new Matrix(), ControlSize, ImageLocation);
				// The rotation is applied as the difference from the old angle, around the crop
				// centre expressed relative to the image.
				_currentMatrix = MatrixHelper.RotateMatrixTransform(_currentMatrix, newAngle - angle, imageCenter);

				UpdateImageAngleRelated(_currentMatrix);
			}

			if (!ImageLocation.Equals(imageLocation))
			{
				ImageLocation = imageLocation;
				UpdateCropCenterPointRelatedToImage();
			}

			if (!CropSize.Equals(cropSize))
			{
				CropSize = cropSize;
				UpdateCropSizeRelated();
			}
		}

		/// <summary>
		/// Clamps the requested angle (40 + 10 with max 45 gives 45) and tries the rotation on a
		/// copy of the matrix. If the crop would then stick out of the image, it falls back to
		/// stepping the rotation in small increments. Otherwise the helper may enlarge the crop
		/// toward maxCropSize, reporting the size and image location through the out parameters.
		/// </summary>
		public double GetRotatedAngle(Matrix currentMatrix, double deltaAngle, double minAngle, double maxAngle, Size maxCropSize, CropRatioEnum cropRatio, bool isRatioInvert,
			Size controlSize, double angle, Rect cropRect, Rect imageRect, System.Drawing.Size imagePixelSize, out Size newCropSize, out Point newImageLocation, double pixelToUnitRatio)
		{
			double oldAngle = angle;

			newCropSize = cropRect.Size;
			newImageLocation = imageRect.Location;

			double newAngle = angle + deltaAngle;

			if (newAngle > maxAngle)
			{
				newAngle = maxAngle;
			}

			if (newAngle < minAngle)
			{
				newAngle = minAngle;
			}

			// Returning early keeps the out values equal to the unchanged crop size and image
			// location.
			if (newAngle == oldAngle)
			{
				return oldAngle;
			}

			Matrix matrix = MatrixHelper.CopyMatrixTransform(currentMatrix);
			Point imageCenter = GetCropCenterPointRelatedToImage(new Matrix(), controlSize, imageRect.Location);
			matrix = MatrixHelper.RotateMatrixTransform(matrix, newAngle - oldAngle, imageCenter);

			RectPointEnum intersectedPoints = helper.GetIntersectedPoints(matrix, cropRect, imagePixelSize, newImageLocation, pixelToUnitRatio);

			if (intersectedPoints != RectPointEnum.None) 
			{
				return RotateImageResizeCrop(newAngle, oldAngle, maxCropSize, cropRect, imageRect, out newCropSize, out newImageLocation);
			}
		   
			newCropSize = helper.TryIncreaseCropSize(matrix, maxCropSize, cropRatio, isRatioInvert,
				CustomCropWidthToHeightRatio, controlSize, newAngle, newCropSize, imageRect, imagePixelSize,
				out newImageLocation, pixelToUnitRatio, CropLocationInPixel, CropPixelWidth, CropPixelHeight);

			return newAngle;
		}

		/// <summary>
		/// Rotates for real in steps of one fifth of the helper's default step, asking the helper
		/// to move the image or shrink the crop after each one. A step that cannot fit is undone
		/// and the loop stops. The loop also stops before a step would reach or pass newAngle, so
		/// the result can fall short of newAngle by less than one step.
		/// </summary>
		private double RotateImageResizeCrop(double newAngle, double oldAngle, Size maxCropSize, Rect cropRect, Rect imageRect, out Size newCropSize, out Point newImageLocation)
		{
			newCropSize = cropRect.Size;
			newImageLocation = imageRect.Location;

			double angle = oldAngle;
			double tuningStep = helper.GetTuningStepDefault(newAngle - oldAngle) * 0.2;
		   
			// cropData shares this control and the live matrix with the helper; its CropSize and
			// ImageLocation are read back after each fit attempt.
			CropData cropData = new CropData(_currentMatrix, this);

			while ((tuningStep > 0 && angle + tuningStep < newAngle) || (tuningStep < 0 && angle + tuningStep > newAngle))
			{
				// The pivot is recomputed from the latest image location, because the helper may
				// have moved the image on the previous step.
				Point imageCenter = GetCropCenterPointRelatedToImage(new Matrix(), ControlSize, newImageLocation);

				angle += tuningStep;
				
				Angle = angle;
				_currentMatrix = MatrixHelper.RotateMatrixTransform(_currentMatrix, tuningStep, imageCenter);
				UpdateImageAngleRelated(_currentMatrix);

				cropData.CurrentMatrix = _currentMatrix;

				bool isCropFitted = helper.MoveImageResizeCropOnRotate(cropData, oldAngle, newAngle, maxCropSize, ImageSizePx,
					CropLocationInPixel, CropPixelWidth, CropPixelHeight);

				newCropSize = cropData.CropSize; 
				newImageLocation = cropData.ImageLocation;

				if (!isCropFitted)
				{
					Angle = angle - tuningStep;
					_currentMatrix = MatrixHelper.RotateMatrixTransform(_currentMatrix, -tuningStep, imageCenter);
					UpdateImageAngleRelated(_currentMatrix);

					return Angle;
				}
			}

			return Angle;
		}

		/// <summary>
		/// The helper returns an image position that keeps the crop covered; the pixel centre is
		/// refreshed only when the position really changed.
		/// </summary>
		private void MoveImage(Point imageDragDelta)
		{
			Point newImageLocation = helper.GetMovedImageLocation(_currentMatrix, imageDragDelta, CropRatio, IsRatioInvert,
				CustomCropWidthToHeightRatio, Angle, new Rect(CropLocation, CropSize), new Rect(ImageLocation, ImageSize), ImageSizePx, PixelToUnitRatio, CropLocationInPixel, CropPixelWidth, CropPixelHeight);

			if (!ImageLocation.Equals(newImageLocation))
			{
				ImageLocation = newImageLocation;

				UpdateCropCenterPointRelatedToImage();
			}
		}

		/// <summary>
		/// The helper computes the new crop size and may move the image to keep the crop inside it;
		/// both are applied together, followed by the dependent updates.
		/// </summary>
		private void ResizeCrop(Point cropDragDelta, HorizontalAlignment resizerHorizontalAlignment,
			VerticalAlignment resizerVerticalAlignment)
		{
			Point newImageLocation = ImageLocation;

			Size newCropSize = helper.GetResizedCropSize(_currentMatrix, cropDragDelta, resizerHorizontalAlignment, resizerVerticalAlignment,
				 ControlSize, CropRatio, IsRatioInvert, CustomCropWidthToHeightRatio, Angle, CropSize, new Rect(ImageLocation, ImageSize),
				ImageSizePx, out newImageLocation, PixelToUnitRatio, CropLocationInPixel, CropPixelWidth, CropPixelHeight);

			if (!CropSize.Equals(newCropSize))
			{
				ImageLocation = newImageLocation;

				CropSize = newCropSize;
				UpdateCropSizeRelated();
			}
		}

		/// <summary>
		/// After initialisation, shrinks the crop if any of its corners fall outside the rotated
		/// image.
		/// </summary>
		private void CheckCrop()
		{
			RectPointEnum intersectedPoints = helper.GetIntersectedPoints(_currentMatrix, new Rect(CropLocation, CropSize), ImageSizePx, ImageLocation, PixelToUnitRatio);
			
			if (intersectedPoints != RectPointEnum.None)
			{
				Point newImageLocation = ImageLocation;

				Size newCropSize = helper.GetInitResizedCropSize(_currentMatrix, intersectedPoints, ControlSize, CropRatio,
					IsRatioInvert, CustomCropWidthToHeightRatio, Angle, CropSize, new Rect(ImageLocation, ImageSize),
					ImageSizePx, out newImageLocation, PixelToUnitRatio);

				if (!CropSize.Equals(newCropSize))
				{
					ImageLocation = newImageLocation;

					CropSize = newCropSize;
					UpdateCropSizeRelated();
				}
			}
		}
		

		/// <summary>
		/// Resets to the unswapped orientation.
		/// </summary>
		private void InitRatioInvert()
		{
			IsRatioInvert = false;
		}

		/// <summary>
		/// Rebuilds the layout in dependency order: reset the matrix, set the pixel then screen
		/// crop size, centre the image, rotate about the crop centre, set Angle, centre the frame,
		/// apply the transform, move the image so cropCenter lands under the frame, then shrink the
		/// crop if it does not fit.
		/// </summary>
		private void InitImageTransform(System.Drawing.Size cropPixelSize, double cropAngle, System.Drawing.Point cropCenter)
		{
			_currentMatrix = new Matrix();
			_rotationImageInfo = null;

			InitImageTransform();

			CropPixelWidth = cropPixelSize.Width;
			CropPixelHeight = cropPixelSize.Height;
			UpdateCropSizeFromPixels();

			UpdateCropWidthToHeightRatio();

			UpdateImageLocation(new Size(), new Size());


			if (cropAngle != 0)
			{
				// The rotation pivot is the crop centre converted to screen units, measured from
				// the image origin.
				Point cropCenterPoint = new Point(helper.ConvertPixelsToScreenUnits(cropCenter.X, PixelToUnitRatio), helper.ConvertPixelsToScreenUnits(cropCenter.Y, PixelToUnitRatio));

				_currentMatrix = MatrixHelper.RotateMatrixTransform(_currentMatrix, -cropAngle, cropCenterPoint);

				_rotationImageInfo = InitRotationImageInfo(cropCenterPoint);
			}

			Angle = -cropAngle;

			UpdateCropLocation();
			UpdateRotatingGridLines();

			// Without a rotation the identity matrix is shown; with one, the matrix just built.
			UpdateImageAngleRelated(_rotationImageInfo == null ? new Matrix() : _currentMatrix);

			UpdateCropCenter(cropCenter);
			CheckCrop();
		}

		/// <summary>
		/// Takes the current crop size as the ceiling before a programmatic rotation.
		/// </summary>
		private void SetActualRotationInfo()
		{
			Point imageCenter = GetCropCenterPointRelatedToImage(new Matrix(), ControlSize, ImageLocation);
			_rotationImageInfo = InitRotationImageInfo(imageCenter);
		}

		private void SetNewCursorPosition(HorizontalAlignment resizerHorizontalAlignment, VerticalAlignment resizerVerticalAlignment)
		{
			_turnCrop.SetNewCursorPosition(CropLocation, CropSize, this);
		}

		/// <summary>
		/// A flip is checked only when a corner is being dragged and TurnCrop says the ratio and
		/// current shape allow one; TurnCrop then decides from the drag point.
		/// </summary>
		private bool IsNeedInvert(Point dragPoint)  
		{
			if (_turnCrop.ResizingPoint == RectPointEnum.None)
			{
				return false;
			}
			
			double cropWidthToHeightRatio = helper.GetWidthToHeightRatio(CropSize);

			bool isNeedReverse = TurnCrop.IsNeedCheckInvert(CropRatio, cropWidthToHeightRatio);

			if (!isNeedReverse)
			{
				return false;
			}

			return _turnCrop.IsNeedTurn(CropLocation, CropSize, dragPoint);
		}

		/// <summary>
		/// Swaps the orientation: the pixel width and height are passed the other way round, so the
		/// frame is resized to height×width under the new IsRatioInvert.
		/// </summary>
		private void InvertCrop()
		{
			IsRatioInvert = !IsRatioInvert;

			_turnCrop.IsInvert = IsRatioInvert;

			UpdateCropPixelWidthHeight(CropPixelHeight, CropPixelWidth);
			UpdateCropSizeFromPixels(); 

			UpdateCropSizeRelated();
		}

		/// <summary>
		/// Picks the ratio that matches the stored crop. A crop within 50 px of the source in both
		/// directions counts as Original, e.g. 3960×2980 on 4000×3000; otherwise the helper derives
		/// a ratio from the size.
		/// </summary>
		private void CheckCropRatio(System.Drawing.Size sourcePixelSize, System.Drawing.Size cropPixelSize)
		{
			bool isFromOriginal =  Math.Abs(sourcePixelSize.Width - cropPixelSize.Width) < 50 && Math.Abs(sourcePixelSize.Height - cropPixelSize.Height) < 50;

			CropRatio = isFromOriginal ? CropRatioEnum.Ratio_Original: helper.GetRatioBySize(cropPixelSize.Width, cropPixelSize.Height, _imageWidthToHeightRatio);
		}


		/// <summary>
		/// Pixel size, aspect ratio, screen size and PixelToUnitRatio must exist before the ratio
		/// check and the transform rebuild, which both read them.
		/// </summary>
		public void SetImageData(System.Drawing.Size sourcePixelSize, System.Drawing.Size cropPixelSize, double cropAngle, System.Drawing.Point cropCenter)
		{ 
			UpdateImageSizePx(sourcePixelSize);
			UpdateImageWidthToHeightRatio();
			UpdateImageSize();

			CheckCropRatio(sourcePixelSize, cropPixelSize);
			InitRatioInvert();

			InitImageTransform(cropPixelSize, cropAngle, cropCenter);
		}

		public void SetImage(BitmapSource source, System.Drawing.Size sourcePixelSize, System.Drawing.Size cropPixelSize, double cropAngle, System.Drawing.Point cropCenter)
		{ 
			Source = source;

			SetImageData(sourcePixelSize, cropPixelSize, cropAngle, cropCenter);
		}

		/// <summary>
		/// Loads the image with a full-size crop centred on it and no rotation.
		/// </summary>
		public void SetImage(BitmapSource source, System.Drawing.Size sourcePixelSize)
		{
			SetImage(source, sourcePixelSize, sourcePixelSize, 0, new System.Drawing.Point(sourcePixelSize.Width / 2, sourcePixelSize.Height / 2));
		}

		/// <summary>
		/// Loads the image with a full crop first, then applies the given crop, then raises
		/// ManipulationsCompleted once.
		/// </summary>
		public void SetImageAndImageData(BitmapSource source, System.Drawing.Size sourcePixelSize, System.Drawing.Size cropPixelSize, double cropAngle, System.Drawing.Point cropCenter)
		{
			SetImage(source, sourcePixelSize);

			SetImageData(sourcePixelSize, cropPixelSize, cropAngle, cropCenter);

			ManipulationsCompleted?.Invoke();
		}

		/// <summary>
		/// Replaces only the bitmap; sizes and crop state stay as they are.
		/// </summary>
		public void UpdateImage(BitmapSource source)
		{
			Source = source;
		}

		/// <summary>
		/// Restores a full, unrotated, centred crop on the current image.
		/// </summary>
		public void ResetImageData()
		{
			SetImageData(ImageSizePx, ImageSizePx, 0, new System.Drawing.Point(ImageSizePx.Width / 2, ImageSizePx.Height / 2));
		}


		/// <summary>
		/// Returns the width actually reached after clamping and snapping, which may differ from
		/// the request.
		/// </summary>
		public int SetCropPixelWidth(int width)
		{
			UpdateCropPixelWidth(width);
			UpdateCropSizeFromPixels();
			UpdateCropSizeRelated();

			return CropPixelWidth;
		}

		/// <summary>
		/// Returns the height actually reached after clamping and snapping, which may differ from
		/// the request.
		/// </summary>
		public int SetCropPixelHeight(int height)
		{
			UpdateCropPixelHeight(height);
			UpdateCropSizeFromPixels();
			UpdateCropSizeRelated();

			return  CropPixelHeight;
		}


		/// <summary>
		/// Captures the current crop as the growth ceiling before rotating, then returns the angle
		/// actually reached after clamping and fitting.
		/// </summary>
		public double SetImageAngle(double angle)
		{
			SetActualRotationInfo();
			
			double deltaAngle = angle - Angle;
			RotateImage(deltaAngle);
			
			ManipulationsCompleted?.Invoke();

			return Angle;
		}

		/// <summary>
		/// Unlike SetImageAngle, does not capture new rotation info, so an ongoing rotation keeps
		/// its recorded ceiling.
		/// </summary>
		public double SetImageAngleProcessing(double angle)
		{
			double deltaAngle = angle - Angle;
			RotateImage(deltaAngle);
			
			ManipulationsCompleted?.Invoke();

			return Angle;
		}


		/// <summary>
		/// The custom parts are validated before CropRatio changes, because UpdateCropRatioRelated
		/// reads them.
		/// </summary>
		public void SetCropRatio(CropRatioEnum ratio, double customRatioWidth = Double.NaN, double customRatioHeight = Double.NaN)
		{
			InitRatioInvert();
			UpdateCustomCropRatioWidthHeight(customRatioWidth, customRatioHeight);

			CropRatio = ratio;
			UpdateCropRatioRelated();
			
			ManipulationsCompleted?.Invoke();
		}

		public void SetGoldenRatio(bool isGoldenRatio)
		{
			InitRatioInvert();

			IsGoldenRatio = isGoldenRatio;
		}


		/// <summary>
		/// Starting a rotation session records the current crop size as the ceiling the crop may
		/// grow back to.
		/// </summary>
		public void SetIsRotating(bool isRotating)
		{
			if (isRotating)
			{
				SetActualRotationInfo();
			}

			IsRotating = isRotating;
		}


		/// <summary>
		/// Cuts the source around the pixel centre with the pixel size and CropAngle.
		/// </summary>
		public BitmapSource GetCroppedImage()
		{
			return CropHelper.GetCroppedImage(Source, CropCenterPointRelatedToImagePx, CropPixelWidth, CropPixelHeight, CropAngle);
		}

		public BitmapSource GetSourceImage()
		{
			return Source;
		}
	}
}
