/*
 * Maps each of the eight corner and side positions of a PointPositionEnum to the one directly
 * across the rectangle, so a corner gives its diagonal corner and a side gives the facing side.
 */
namespace Cropping.Enums
{
    /// <summary>
    /// Extension class for PointPositionEnum - allows you to get generalized position
    /// </summary>
    public static class PointPositionEnumExtensions
    {
        /// <summary>
        /// Extension method allows you to get opposite position.
        /// </summary>
        /// <param name="position"></param>
        /// <returns></returns>
        public static PointPositionEnum GetInverse(this PointPositionEnum position)
        {
            // The cases pair up both ways, so applying GetInverse twice returns the starting value
            // for every listed position.
            switch (position)
            {
                case PointPositionEnum.TopLeft:
                    return PointPositionEnum.BottomRight;
                case PointPositionEnum.Top:
                    return PointPositionEnum.Bottom;
                case PointPositionEnum.TopRight:
                    return PointPositionEnum.BottomLeft;
                case PointPositionEnum.Right:
                    return PointPositionEnum.Left;
                case PointPositionEnum.BottomRight:
                    return PointPositionEnum.TopLeft;
                case PointPositionEnum.Bottom:
                    return PointPositionEnum.Top;
                case PointPositionEnum.BottomLeft:
                    return PointPositionEnum.TopRight;
                case PointPositionEnum.Left:
                    return PointPositionEnum.Right;
                // Any other value, None included, gives None instead of throwing.
                default:
                    return PointPositionEnum.None;
            }
        }
    }
}
