// Stand-in for the planning system's scripting API: a structure kept as contours on the planes of its image.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Media3D;
using VMS.TPS.Common.Model.Types;

namespace VMS.TPS.Common.Model.API
{
    public class Structure
    {
        private readonly Image image;
        // Contours per image plane index: the structure's one source. No field has a WPF type,
        // so the class loads under Mono.
        private readonly Dictionary<int, List<VVector[]>> contours = new Dictionary<int, List<VVector[]>>();

        public Structure(string id, string dicomType, Image image) { Id = id; DicomType = dicomType; this.image = image; }

        public string Id { get; private set; }
        public string DicomType { get; private set; }
        public bool IsEmpty { get { return contours.Count == 0; } }

        /// <summary>Middle of the contours' extent.</summary>
        public VVector CenterPoint
        {
            get
            {
                var points = contours.Values.SelectMany(plane => plane).SelectMany(contour => contour).ToList();
                if (points.Count == 0) return new VVector(double.NaN, double.NaN, double.NaN);
                return new VVector((points.Min(p => p.x) + points.Max(p => p.x)) / 2,
                    (points.Min(p => p.y) + points.Max(p => p.y)) / 2, (points.Min(p => p.z) + points.Max(p => p.z)) / 2);
            }
        }

        /// <summary>Closed surface built from the contours: each one a slab one slice thick, with walls and caps.</summary>
        public MeshGeometry3D MeshGeometry
        {
            get
            {
                var mesh = new MeshGeometry3D();
                double half = Math.Abs(Step) / 2;
                foreach (var plane in contours)
                    foreach (VVector[] contour in plane.Value)
                    {
                        int start = mesh.Positions.Count, n = contour.Length;
                        double z = PlaneZ(plane.Key);
                        foreach (var p in contour) mesh.Positions.Add(new Point3D(p.x, p.y, z - half));
                        foreach (var p in contour) mesh.Positions.Add(new Point3D(p.x, p.y, z + half));
                        for (int i = 0; i < n; i++)
                        {
                            int j = (i + 1) % n;
                            AddTriangle(mesh, start + i, start + j, start + n + j);
                            AddTriangle(mesh, start + i, start + n + j, start + n + i);
                            // Caps: a fan from the first point, bottom facing down and top facing up.
                            if (i > 0 && j > 0)
                            {
                                AddTriangle(mesh, start, start + j, start + i);
                                AddTriangle(mesh, start + n, start + n + i, start + n + j);
                            }
                        }
                    }
                return mesh;
            }
        }

        /// <summary>Even-odd test against the contours of the image plane nearest the point's z.</summary>
        public bool IsPointInsideSegment(VVector point)
        {
            List<VVector[]> plane;
            int k = (int)Math.Round((point.z - image.Origin.z) / Step);
            if (!contours.TryGetValue(k, out plane)) return false;
            bool inside = false;
            foreach (VVector[] c in plane)
                for (int i = 0, j = c.Length - 1; i < c.Length; j = i++)
                    if ((c[i].y > point.y) != (c[j].y > point.y)
                        && point.x < c[j].x + (point.y - c[j].y) * (c[i].x - c[j].x) / (c[i].y - c[j].y))
                        inside = !inside;
            return inside;
        }

        public void AddContourOnImagePlane(VVector[] contour, int planeIndex)
        {
            List<VVector[]> plane;
            if (!contours.TryGetValue(planeIndex, out plane)) contours.Add(planeIndex, plane = new List<VVector[]>());
            plane.Add(contour);
        }

        /// <summary>Signed distance between image planes, as the contour writer computes it.</summary>
        private double Step { get { return image.ZRes * image.ZDirection.z; } }

        private double PlaneZ(int k) { return image.Origin.z + k * Step; }

        private static void AddTriangle(MeshGeometry3D mesh, int a, int b, int c)
        {
            mesh.TriangleIndices.Add(a); mesh.TriangleIndices.Add(b); mesh.TriangleIndices.Add(c);
        }
    }
}
