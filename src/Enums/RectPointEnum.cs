using System;
using System.Collections.Generic;
using System.Linq;

namespace Cropping.Enums
{
    /// <summary>
    /// Enumeration of rectangle points
    /// </summary>
    [Flags]
    public enum RectPointEnum
    {
        /// <summary>
        /// Values are powers of two so several corners can be combined as flags.
        /// </summary>
        None = 0,
        TopLeft = 1,
        TopRight = 2,
        BottomLeft = 4,
        BottomRight = 8
    }

    /// <summary>
    /// Extensions of RectPointEnum
    /// </summary>
    public static class RectPointEnumExtensions
    {
        /// <summary>
        /// Extension method for get opposite point for RectPoint
        /// </summary>
        /// <param name="point"></param>
        /// <returns></returns>
        public static RectPointEnum GetOppositePoint(this RectPointEnum point)
        {
            // Handles only single corners; combined flags fall to the default and return None.
            switch (point)
            {
                case RectPointEnum.TopLeft: return RectPointEnum.BottomRight;
                case RectPointEnum.TopRight: return RectPointEnum.BottomLeft;
                case RectPointEnum.BottomLeft: return RectPointEnum.TopRight;
                case RectPointEnum.BottomRight: return RectPointEnum.TopLeft;
                default: return RectPointEnum.None;
            }
        }

        /// <summary>
        /// Extension method for get opposite points for RectPoint
        /// </summary>
        /// <param name="points"></param>
        /// <returns></returns>
        public static RectPointEnum GetOppositePoints(this RectPointEnum points)
        {
            // Keeps only complete diagonal pairs; for example TopLeft|TopRight|BottomRight yields
            // TopLeft|BottomRight and a lone corner yields None.
            RectPointEnum result = RectPointEnum.None;

            if (points.HasFlag(RectPointEnum.TopLeft) && points.HasFlag(RectPointEnum.BottomRight))
            {
                result |= RectPointEnum.TopLeft;
                result |= RectPointEnum.BottomRight;
            }

            if (points.HasFlag(RectPointEnum.TopRight) && points.HasFlag(RectPointEnum.BottomLeft))
            {
                result |= RectPointEnum.TopRight;
                result |= RectPointEnum.BottomLeft;
            }

            return result;
        }

        /// <summary>
        /// Extensions method for get list of RectPont from RectPoints
        /// </summary>
        /// <param name="points"></param>
        /// <returns></returns>
        public static List<RectPointEnum> GetSingleValues(this RectPointEnum points)
        {
            List<RectPointEnum> result = new List<RectPointEnum>();

            // None is returned as a one-item list rather than an empty list, so callers always get
            // at least one entry.
            if (points == RectPointEnum.None)
                result.Add(RectPointEnum.None);
            else
                result.AddRange(Enum.GetValues(typeof(RectPointEnum)).Cast<RectPointEnum>().Where(value => value != RectPointEnum.None && points.HasFlag(value)));

            return result;
        }
    }
}
