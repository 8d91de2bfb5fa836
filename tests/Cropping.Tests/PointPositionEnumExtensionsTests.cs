/*
 * Checks that GetInverse maps every position to the one facing it across the frame: corners go to
 * the diagonal corner and edge midpoints to the opposite edge.
 */
using Cropping.Enums;
using Xunit;

namespace Cropping.Tests
{
    public class PointPositionEnumExtensionsTests
    {
        /// <summary>
        /// Each pair appears in both directions, so applying GetInverse twice returns the starting
        /// position. None has no opposite and stays None.
        /// </summary>
        [Theory]
        [InlineData(PointPositionEnum.TopLeft, PointPositionEnum.BottomRight)]
        [InlineData(PointPositionEnum.Top, PointPositionEnum.Bottom)]
        [InlineData(PointPositionEnum.TopRight, PointPositionEnum.BottomLeft)]
        [InlineData(PointPositionEnum.Right, PointPositionEnum.Left)]
        [InlineData(PointPositionEnum.BottomRight, PointPositionEnum.TopLeft)]
        [InlineData(PointPositionEnum.Bottom, PointPositionEnum.Top)]
        [InlineData(PointPositionEnum.BottomLeft, PointPositionEnum.TopRight)]
        [InlineData(PointPositionEnum.Left, PointPositionEnum.Right)]
        [InlineData(PointPositionEnum.None, PointPositionEnum.None)]
        public void GetInverse_ReturnsPositionAcrossTheFrame(PointPositionEnum position, PointPositionEnum expected)
        {
            Assert.Equal(expected, position.GetInverse());
        }
    }
}
