/*
 * Checks the CT safety reserve: half the voxel diagonal plus 0.5 mm, or 1 mm without a usable
 * image.
 */
using VMS.TPS.Common.Model.API;
using Xunit;

namespace VMS.TPS
{
    public class LatticeGeometryEngineTests
    {
        [Fact]
        public void CtSafetyReserveIsHalfTheVoxelDiagonalPlusHalfAMillimetreElseOne()
        {
            Image grid = LatticeContourWriterTests.AxialCt(zRes: 3);
            Image noResolution = LatticeContourWriterTests.AxialCt(zRes: double.NaN);

            // For 1 x 1 x 3 mm voxels the diagonal is sqrt(11) = 3.317; half is 1.658, plus 0.5
            // gives 2.158.
            Assert.Equal(2.158, LatticeGeometryEngine.CtGeometrySafetyReserveMm(grid), 3);
            Assert.Equal(1.0, LatticeGeometryEngine.CtGeometrySafetyReserveMm(noResolution));
            Assert.Equal(1.0, LatticeGeometryEngine.CtGeometrySafetyReserveMm(null));
        }
    }
}
