/*
 * Groups a Structure, a margin value and a Rect3D into one plain record.
 */
namespace VMS.TPS
{
    using System.Windows.Media.Media3D;
    using VMS.TPS.Common.Model.API;

    internal sealed class OrganExclusion
    {
        public Structure Organ;
        public double MarginMm;
        public Rect3D Bounds;
    }
}
