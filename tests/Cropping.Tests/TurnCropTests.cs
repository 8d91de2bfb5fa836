/*
 * Checks when TurnCrop.IsNeedCheckInvert asks for a turned crop to be checked: only when a set
 * ratio differs from its own inverse.
 */
using Cropping.Enums;
using Cropping.Helpers;
using Xunit;

namespace Cropping.Tests
{
    public class TurnCropTests
    {
        /// <summary>
        /// A square ratio, whether fixed 1:1 or Custom at 1.0, looks the same when turned. Free
        /// gives false even at 1.5, so no check is needed in either case.
        /// </summary>
        [Theory]
        [InlineData(CropRatioEnum.Ratio_16_9, 16d / 9d, true)]
        [InlineData(CropRatioEnum.Ratio_Custom, 1.5, true)]
        [InlineData(CropRatioEnum.Ratio_Custom, 1.0, false)]
        [InlineData(CropRatioEnum.Ratio_1_1, 1.0, false)]
        [InlineData(CropRatioEnum.Ratio_Free, 1.5, false)]
        public void IsNeedCheckInvert_SkipsRatiosThatLookTheSameTurned(CropRatioEnum ratio, double cropWidthToHeightRatio, bool expected)
        {
            Assert.Equal(expected, TurnCrop.IsNeedCheckInvert(ratio, cropWidthToHeightRatio));
        }
    }
}
