namespace Cropping.Enums
{
    /// <summary>
    /// Enumeration of the positions of the crop frame's handles.
    /// </summary>
    public enum PointPositionEnum
    {
        None,
        TopLeft,
        Top,
        TopRight,
        Right,
        BottomRight,
        Bottom,
        BottomLeft,
        Left
    }
}
