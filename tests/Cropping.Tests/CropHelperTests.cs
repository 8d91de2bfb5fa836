using System.Runtime.CompilerServices;
using Cropping.Enums;
using Xunit;
using DSize = System.Drawing.Size;

namespace Cropping.Tests
{
    public class CropHelperTests
    {
        // CropHelper's constructor fills a table of WPF Sizes, which do not load here; the
        // method under test touches no WPF type, so the constructor is skipped.
        private static readonly CropHelper Helper = (CropHelper)RuntimeHelpers.GetUninitializedObject(typeof(CropHelper));

        [Theory]
        [InlineData(false, 3200, 1800, 1600, 900)]
        [InlineData(true, 1000, 1800, 675, 1200)]
        public void GetInvertNewCropSize_ClampsTheDrivingAxisAndKeepsTheRatio(bool isRatioInvert, int newWidth, int newHeight, int expectedWidth, int expectedHeight)
        {
            Helper.GetInvertNewCropSize(new DSize(1600, 1200), newWidth, newHeight, CropRatioEnum.Ratio_16_9, isRatioInvert,
                4d / 3d, 1d, out var width, out var height);

            Assert.Equal(expectedWidth, width);
            Assert.Equal(expectedHeight, height);
        }
    }
}
