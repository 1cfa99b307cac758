// Stand-in for the planning system's scripting API: a point or direction in patient coordinates (mm).
namespace VMS.TPS.Common.Model.Types
{
    public struct VVector
    {
        public double x, y, z;

        public VVector(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
    }
}
