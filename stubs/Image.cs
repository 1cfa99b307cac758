// Stand-in for the planning system's scripting API: the geometry of a CT image, set by whoever builds it.
using VMS.TPS.Common.Model.Types;

namespace VMS.TPS.Common.Model.API
{
    public class Image
    {
        public double XRes { get; set; }
        public double YRes { get; set; }
        public double ZRes { get; set; }
        public int ZSize { get; set; }
        public VVector Origin { get; set; }
        public VVector ZDirection { get; set; }
    }
}
