/*
 * Tests how LatticeContourWriter.SphereContours turns a sphere into contours on the image planes
 * it crosses, with slices listed in either z order. Oblique, invalid or too coarse images must
 * throw and leave the structure empty; AxialCt also builds the image for the other test classes.
 */
using System;
using VMS.TPS.Common.Model.API;
using VMS.TPS.Common.Model.Types;
using Xunit;

namespace VMS.TPS
{
    public class LatticeContourWriterTests
    {
        /// <summary>Axial CT with 1 x 1 mm pixels; zDirection -1 lists the slices from head to feet.</summary>
        internal static Image AxialCt(double zRes = 2.5, int zSize = 60, double zDirection = 1, double zDirectionX = 0)
        {
            // Either way the planes span z = -75 to 72.5 mm: with direction -1 the step is -2.5,
            // so plane k lies at 72.5 - 2.5k and plane 59 at -75.
            return new Image
            {
                XRes = 1, YRes = 1, ZRes = zRes, ZSize = zSize,
                Origin = new VVector(-100, -100, zDirection > 0 ? -75 : 72.5),
                ZDirection = new VVector(zDirectionX, 0, zDirection)
            };
        }

        [Theory]
        [InlineData(1.0)]
        [InlineData(-1.0)]
        public void SphereContoursHoldTheSphereOnTheSlicesItCrosses(double zDirection)
        {
            Image image = AxialCt(zDirection: zDirection);
            var sphere = new Structure("VS01", "PTV", image);
            var center = new VVector(10, -5, 0);

            LatticeContourWriter.SphereContours(sphere, image, center, 10);

            // Planes at z = -7.5 .. 7.5 (2.5 mm apart) are crossed; z = +-10 only touches the poles.
            int centerPlane = zDirection > 0 ? 30 : 29;
            // z = 0 falls on plane 30 for step +2.5 (-75 + 75) and on plane 29 for step -2.5 (72.5
            // - 72.5).
            Assert.Equal(new[] { centerPlane - 3, centerPlane - 2, centerPlane - 1, centerPlane, centerPlane + 1, centerPlane + 2, centerPlane + 3 },
                LatticeContourWriter.SphereSliceIndices(image, center, 10));
            // x = 19 is 9 mm from the center, inside radius 10; x = 21 is 11 mm, outside.
            Assert.True(sphere.IsPointInsideSegment(new VVector(19, -5, 0)));
            Assert.False(sphere.IsPointInsideSegment(new VVector(21, -5, 0)));
            // At z = 7.5 the circle radius is sqrt(100 - 56.25) = 6.6 mm.
            Assert.True(sphere.IsPointInsideSegment(new VVector(10, 1, 7.5)));
            Assert.False(sphere.IsPointInsideSegment(new VVector(10, 2.5, 7.5)));
            Assert.True(sphere.IsPointInsideSegment(new VVector(10, -5, -7.5)));
            Assert.False(sphere.IsPointInsideSegment(new VVector(10, -5, 10)));
            Assert.False(sphere.IsPointInsideSegment(new VVector(10, -5, -10)));
        }

        [Theory]
        [InlineData(0.1, 2.5, 60, 7.5, typeof(NotSupportedException))]
        [InlineData(0.0, double.NaN, 60, 7.5, typeof(InvalidOperationException))]
        [InlineData(0.0, 2.5, 1, 7.5, typeof(InvalidOperationException))]
        [InlineData(0.0, 5.0, 60, 4.0, typeof(InvalidOperationException))]
        public void SphereSliceIndicesRefuseObliqueInvalidOrTooCoarseImages(double zDirectionX, double zRes, int zSize, double radius, Type expected)
        {
            // The z component sqrt(1 - x^2) keeps the direction unit length; x = 0.1 tilts it and
            // makes the image oblique.
            Image image = AxialCt(zRes, zSize, Math.Sqrt(1 - zDirectionX * zDirectionX), zDirectionX);
            var sphere = new Structure("VS01", "PTV", image);

            // In the last row, radius 4 mm with 5 mm slices reaches only the plane at z = 0.
            Assert.Throws(expected, () => LatticeContourWriter.SphereContours(sphere, image, new VVector(0, 0, 0), radius));
            // Nothing may be written before the check throws.
            Assert.True(sphere.IsEmpty);
        }
    }
}
