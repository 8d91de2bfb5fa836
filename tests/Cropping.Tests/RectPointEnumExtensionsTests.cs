/*
 * Tests the RectPointEnum extensions, which treat the enum as a set of corner flags that can be
 * combined. They cover three things: finding the diagonal corner of one flag, keeping only full
 * diagonal pairs from a set, and splitting a set into its single flags.
 */
using System.Collections.Generic;

using Cropping.Enums;
using Xunit;

namespace Cropping.Tests
{
    public class RectPointEnumExtensionsTests
    {
        /// <summary>
        /// Only a single corner has a diagonal partner. None and a two-corner combination such as
        /// TopLeft|TopRight both give None, so a combined value is never treated as one corner.
        /// </summary>
        [Theory]
        [InlineData(RectPointEnum.TopLeft, RectPointEnum.BottomRight)]
        [InlineData(RectPointEnum.TopRight, RectPointEnum.BottomLeft)]
        [InlineData(RectPointEnum.BottomLeft, RectPointEnum.TopRight)]
        [InlineData(RectPointEnum.BottomRight, RectPointEnum.TopLeft)]
        [InlineData(RectPointEnum.None, RectPointEnum.None)]
        [InlineData(RectPointEnum.TopLeft | RectPointEnum.TopRight, RectPointEnum.None)]
        public void GetOppositePoint_ReturnsDiagonalCornerOnlyForSingleCorner(RectPointEnum point, RectPointEnum expected)
        {
            Assert.Equal(expected, point.GetOppositePoint());
        }

        /// <summary>
        /// A corner survives only when its diagonal partner is also set. In
        /// TopLeft|TopRight|BottomRight, TopRight is dropped because BottomLeft is missing, which
        /// leaves TopLeft|BottomRight. A lone corner leaves nothing.
        /// </summary>
        [Theory]
        [InlineData(RectPointEnum.TopLeft | RectPointEnum.TopRight | RectPointEnum.BottomRight, RectPointEnum.TopLeft | RectPointEnum.BottomRight)]
        [InlineData(RectPointEnum.TopRight | RectPointEnum.BottomLeft, RectPointEnum.TopRight | RectPointEnum.BottomLeft)]
        [InlineData(RectPointEnum.TopLeft | RectPointEnum.TopRight | RectPointEnum.BottomLeft | RectPointEnum.BottomRight,
            RectPointEnum.TopLeft | RectPointEnum.TopRight | RectPointEnum.BottomLeft | RectPointEnum.BottomRight)]
        [InlineData(RectPointEnum.TopLeft | RectPointEnum.TopRight, RectPointEnum.None)]
        [InlineData(RectPointEnum.BottomLeft, RectPointEnum.None)]
        public void GetOppositePoints_KeepsOnlyCompleteDiagonalPairs(RectPointEnum points, RectPointEnum expected)
        {
            Assert.Equal(expected, points.GetOppositePoints());
        }

        [Fact]
        public void GetSingleValues_SplitsFlagsAndKeepsNoneAsOneEntry()
        {
            // Assert.Equal on lists compares element order. The input lists BottomRight first, yet
            // the expected list has TopRight first, because OR does not record the order in which
            // flags were combined.
            Assert.Equal(new List<RectPointEnum> { RectPointEnum.TopRight, RectPointEnum.BottomRight },
                (RectPointEnum.BottomRight | RectPointEnum.TopRight).GetSingleValues());
            // None gives a one-element list containing None rather than an empty list.
            Assert.Equal(new List<RectPointEnum> { RectPointEnum.None }, RectPointEnum.None.GetSingleValues());
        }
    }
}
