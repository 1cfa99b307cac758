using System;
using System.Linq;
using System.Windows;
using VMS.TPS.Common.Model.API;
using VMS.TPS.Common.Model.Types;

namespace VMS.TPS
{
    /// <summary>
    /// Does the planning system's part: builds a stand-in patient (axial CT, GTV, one organ beside
    /// it and the body, drawn as circle and ellipse contours) and starts the plug-in on it.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            var image = new Image
            {
                XRes = 1, YRes = 1, ZRes = 2.5, ZSize = 81,
                Origin = new VVector(-150, -150, -100), ZDirection = new VVector(0, 0, 1)
            };
            var gtv = new Structure("GTV", "GTV", image);
            var organ = new Structure("Medula", "ORGAN", image);
            var body = new Structure("BODY", "EXTERNAL", image);
            for (int k = 0; k < image.ZSize; k++)
            {
                double z = image.Origin.z + k * image.ZRes;
                // GTV: an ellipsoid with semi-axes 60 x 50 x 45 mm around the origin.
                double scale = Math.Sqrt(Math.Max(0, 1 - z * z / (45 * 45)));
                if (scale > 0.1) gtv.AddContourOnImagePlane(Ellipse(0, 0, 60 * scale, 50 * scale, z), k);
                organ.AddContourOnImagePlane(Ellipse(45, 38, 12, 12, z), k);
                body.AddContourOnImagePlane(Ellipse(0, 10, 140, 100, z), k);
            }
            var patient = new Patient();
            var context = new ScriptContext(patient, new StructureSet(patient, image, new[] { body, gtv, organ }));

            var application = new Application();
            var window = new Window();
            new Script().Execute(context, window);
            application.Run(window);
        }

        private static VVector[] Ellipse(double x, double y, double a, double b, double z)
        {
            return Enumerable.Range(0, 72).Select(i => 2 * Math.PI * i / 72)
                .Select(t => new VVector(x + a * Math.Cos(t), y + b * Math.Sin(t), z)).ToArray();
        }
    }
}
