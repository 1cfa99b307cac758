/*
 * Builds axial contours for a sphere on a CT image. SphereSliceIndices checks that the image is
 * axial, then returns the slice indices whose plane cuts the sphere with a cross-section radius of
 * at least 0.5. SphereContourOnPlane writes one 72-point circle on a given slice. SphereContours
 * chains the two, so a sphere is contoured only on the slices the first method accepts. The Cosine
 * and Sine tables are shared by every contour.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VMS.TPS.Common.Model.API;
using VMS.TPS.Common.Model.Types;

namespace VMS.TPS
{
    internal static class LatticeContourWriter
    {
        /// <summary>
        /// Precomputed unit-circle tables at 360/72 = 5 degree steps, so each contour point costs
        /// only a multiply and an add.
        /// </summary>
        private const int ContourPoints = 72;
        private static readonly double[] Cosine =
            Enumerable.Range(0, ContourPoints).Select(i => Math.Cos(2 * Math.PI * i / ContourPoints)).ToArray();
        private static readonly double[] Sine =
            Enumerable.Range(0, ContourPoints).Select(i => Math.Sin(2 * Math.PI * i / ContourPoints)).ToArray();

        /// <summary>Slices that the discretized sphere intersects; throws for invalid or non-axial images or too few slices.</summary>
        internal static List<int> SphereSliceIndices(Image image, VVector center, double r)
        {
            // The negated comparison also rejects a NaN ZRes, which a plain ZRes <= 0 test would
            // let through.
            if (!(image.ZRes > 0) || image.ZSize < 2) throw new InvalidOperationException("Imagen ZRes/ZSize invalida.");
            VVector d = image.ZDirection;
            // Only a slice direction along +z or -z, within 1e-3 per component, is accepted,
            // because slice positions below are computed from z alone.
            if (double.IsNaN(d.z) || Math.Abs(d.x) > 1e-3 || Math.Abs(d.y) > 1e-3 || Math.Abs(Math.Abs(d.z) - 1.0) > 1e-3)
                throw new NotSupportedException("Imagen oblicua/no axial. Requiere adaptador de coordenadas DICOM validado.");
            // The step is signed, so z = Origin.z + k * step stays correct when slices run toward
            // -z.
            double step = image.ZRes * d.z;
            // Example: Origin.z 0, step 2.5, center z 10, r 6 gives a = 1.6 and b = 6.4, so first
            // = 2 and last = 6 after clamping to the image.
            double a = (center.z - r - image.Origin.z) / step, b = (center.z + r - image.Origin.z) / step;
            int first = Math.Max(0, (int)Math.Ceiling(Math.Min(a, b))), last = Math.Min(image.ZSize - 1, (int)Math.Floor(Math.Max(a, b)));
            // Fewer than three slices inside the sphere's z range is treated as too coarse and
            // throws instead of returning a thin contour set.
            if (last - first < 2) throw new InvalidOperationException("Resolucion de CT insuficiente para muestrear la esfera.");
            var result = new List<int>();
            for (int k = first; k <= last; k++)
            {
                double z = image.Origin.z + k * step;
                double rho = Math.Sqrt(Math.Max(0, r * r - (z - center.z) * (z - center.z)));
                // Slices near the poles where the circle would be under 0.5 across the radius are
                // skipped.
                if (rho >= 0.5) result.Add(k);
            }
            return result;
        }

        internal static void SphereContourOnPlane(Structure structure, Image image, VVector center, double r, int k)
        {
            // The image is not validated here; callers rely on SphereSliceIndices to reject
            // non-axial images.
            double step = image.ZRes * image.ZDirection.z;
            double z = image.Origin.z + k * step;
            double rho = Math.Sqrt(Math.Max(0, r * r - (z - center.z) * (z - center.z)));
            // A slice outside the sphere or at a pole adds nothing, which keeps this consistent
            // with the slice filter.
            if (rho < 0.5) return;
            var points = new VVector[ContourPoints];
            for (int i = 0; i < ContourPoints; i++) points[i] = new VVector(center.x + rho * Cosine[i], center.y + rho * Sine[i], z);
            structure.AddContourOnImagePlane(points, k);
        }

        internal static void SphereContours(Structure structure, Image image, VVector center, double r)
        {
            foreach (int k in SphereSliceIndices(image, center, r)) SphereContourOnPlane(structure, image, center, r, k);
        }
    }
}
