using System.Windows;
using System.Windows.Media;

namespace Common.Infrastructure.Helpers
{
    /// <summary>
    /// Matrix operations for the image transform. The image is drawn at ImageLocation with the
    /// matrix as its render transform, so an image-local point q is shown at ImageLocation + q * M.
    /// </summary>
    public static class MatrixHelper
    {
        #region Static Methods
        /// <summary>
        /// Returns a copy of the matrix; Matrix is a value type, so the argument already is one.
        /// </summary>
        /// <param name="matrix"></param>
        /// <returns></returns>
        public static Matrix CopyMatrixTransform(Matrix matrix)
        {
            return matrix;
        }

        /// <summary>
        /// Returns the matrix followed by a rotation of angle degrees about center.
        /// </summary>
        /// <param name="matrix"></param>
        /// <param name="angle"></param>
        /// <param name="center"></param>
        /// <returns></returns>
        public static Matrix RotateMatrixTransform(Matrix matrix, double angle, Point center)
        {
            matrix.RotateAt(angle, center.X, center.Y);
            return matrix;
        }

        /// <summary>
        /// Returns the inverse of the matrix, which maps the rendered image back to image-local units.
        /// </summary>
        /// <param name="matrix"></param>
        /// <returns></returns>
        public static Matrix GetImageTransformMatrix(Matrix matrix)
        {
            matrix.Invert();
            return matrix;
        }

        /// <summary>
        /// Returns the point transformed by the matrix.
        /// </summary>
        /// <param name="matrix"></param>
        /// <param name="point"></param>
        /// <returns></returns>
        public static Point GetTransformedPoint(Matrix matrix, Point point)
        {
            return matrix.Transform(point);
        }

        /// <summary>
        /// Returns (point - offset) transformed by the matrix.
        /// </summary>
        /// <param name="matrix"></param>
        /// <param name="point"></param>
        /// <param name="offset"></param>
        /// <returns></returns>
        public static Point GetTransformedPointWithOffset(Matrix matrix, Point point, Point offset)
        {
            return matrix.Transform(new Point(point.X - offset.X, point.Y - offset.Y));
        }

        /// <summary>
        /// Returns the matrix that first subtracts offset and then applies the inverse of the matrix.
        /// </summary>
        /// <param name="matrix"></param>
        /// <param name="offset"></param>
        /// <returns></returns>
        public static Matrix GetTransformMatrix(Matrix matrix, Point offset)
        {
            Matrix result = new Matrix();
            result.Translate(-offset.X, -offset.Y);
            return Matrix.Multiply(result, GetImageTransformMatrix(matrix));
        }
        #endregion Static Methods
    }
}
