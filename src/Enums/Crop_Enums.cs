using Cropping.Enums;

namespace Cropping.Enums
{
    /// <summary>
    /// Member order defines the underlying integer values, so new ratios should be appended to keep
    /// stored or bound values stable.
    /// </summary>
    public enum CropRatioEnum
    {
        Ratio_Free,
        Ratio_Original,
        Ratio_Transposed,
        Ratio_FacebookCover,
        Ratio_FacebookCover_Revert,
        Ratio_FacebookFeed,
        Ratio_FacebookFeed_Revert,
        Ratio_Custom,
        /// <summary>
        /// Panoramic (21_9) prints
        /// </summary>
        Ratio_21_9,
        /// <summary>
        /// Panoramic (16_10) prints
        /// </summary>
        Ratio_16_10,
        /// <summary>
        /// Panoramic (16_9) prints
        /// </summary>
        Ratio_16_9,
        /// <summary>
        /// Panoramic (11.85_5) prints
        /// </summary>
        Ratio_11_85,
        /// <summary>
        /// Panoramic (7_5) prints
        /// </summary>
        Ratio_7_5,
        /// <summary>
        /// Landscape (5_4) prints
        /// </summary>
        Ratio_5_4,
        /// <summary>
        /// Landscape (4_3) prints
        /// </summary>
        Ratio_4_3,
        /// <summary>
        /// Landscape (3_2) prints
        /// </summary>
        Ratio_3_2,
        /// <summary>
        /// Square (1_1) prints
        /// </summary>
        Ratio_1_1,
        /// <summary>
        /// Portrait (2_3) prints
        /// </summary>
        Ratio_2_3,
        /// <summary>
        /// Portrait (3_4) prints
        /// </summary>
        Ratio_3_4,
        /// <summary>
        /// Portrait (4_5) prints
        /// </summary>
        Ratio_4_5,
        /// <summary>
        /// Portrait (5_7) prints
        /// </summary>
        Ratio_5_7,
        /// <summary>
        /// Panoramic Revert (11.85_5) prints
        /// </summary>
        Ratio_85_11,
        /// <summary>
        /// Panoramic Revert (16_9) prints
        /// </summary>
        Ratio_9_16,
        /// <summary>
        /// Panoramic Revert (16_10) prints
        /// </summary>
        Ratio_10_16,
        /// <summary>
        /// Panoramic Revert (21_9) prints
        /// </summary>
        Ratio_9_21
    }

    public enum AppIDEnum
    {
        Aurora,
        Luminar
    }
}
