/*
 * Places sphere centers inside a GTV mesh. It first finds the mesh's volume centroid, which is
 * kept in a static cache. The centroid is tried as the seed; failing that, concentric Fibonacci
 * shells around it are searched for one. Growth then adds centers on widening shells and on
 * tangential rosettes around accepted centers. Each candidate must pass a spacing check against a
 * hashed grid and then TryCandidate, which checks that the sphere plus margin fits in the GTV and
 * clears every organ exclusion. Farthest-point selection trims the feasible set to the budget, and
 * PlacementResult collects the counters and diagnostic text. ResetCentroidCache must be called
 * after mesh edits that keep the triangle and vertex counts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Media.Media3D;
using VMS.TPS.Common.Model.API;
using VMS.TPS.Common.Model.Types;

namespace VMS.TPS
{
    internal static class LatticeGeometryEngine
    {
        /// <summary>
        /// Counters accumulate over the seed search and the growth phases. Tested counts each
        /// TryCandidate call, while spacing rejections skip TryCandidate and never raise Tested.
        /// </summary>
        internal sealed class PlacementResult
        {
            public int Tested, RejectedByGtv, RejectedBySpacing, RejectedByOrgan;
            public List<VVector> Centers = new List<VVector>();
            public string Diagnostic = "";
        }

        /// <summary>
        /// Integer grid cell used as a Dictionary key; value equality lets separately built cells
        /// find the same bucket.
        /// </summary>
        private struct PositionCell : IEquatable<PositionCell>
        {
            public readonly int X, Y, Z;
            public PositionCell(int x, int y, int z) { X = x; Y = y; Z = z; }
            public bool Equals(PositionCell other) => X == other.X && Y == other.Y && Z == other.Z;
            public override bool Equals(object other) => other is PositionCell && Equals((PositionCell)other);
            public override int GetHashCode() => unchecked(X * 73856093 ^ Y * 19349663 ^ Z * 83492791);
        }

        /// <summary>
        /// Example: a 1 x 1 x 3 voxel gives 0.5 * sqrt(11) + 0.5 ≈ 2.16. A null image or a
        /// non-positive or NaN resolution falls back to 1.0.
        /// </summary>
        internal static double CtGeometrySafetyReserveMm(Image image)
        {
            if (image == null) return 1.0;
            double dx = Math.Abs(image.XRes), dy = Math.Abs(image.YRes), dz = Math.Abs(image.ZRes);
            if (!(dx > 0 && dy > 0) || !(dz > 0)) return 1.0;
            // Para una esfera muestreada en malla, hasta medio voxel de
            // desplazamiento más medio de rugosidad aceptada.
            return 0.5 * Math.Sqrt(dx * dx + dy * dy + dz * dz) + 0.5;
        }

        internal static List<VVector> FindCenters(Structure gtv, double radius, double spacing, double innerMargin, int budget)
        {
            // Convenience form with no safety reserve and no organ exclusions.
            return FindCentersDetailed(gtv, radius, spacing, innerMargin, budget, 0, null).Centers;
        }

        internal static PlacementResult FindCentersDetailed(Structure gtv, double radius, double spacing,
            double innerMargin, int budget, double safetyReserveMm = 0,
            IList<OrganExclusion> exclusions = null)
        {
            var result = new PlacementResult();
            // A null exclusion list becomes empty, so later loops need no null checks.
            if (exclusions == null) exclusions = new List<OrganExclusion>();
            // A budget of zero or less returns an empty Centers list with only a diagnostic.
            if (budget <= 0) { result.Diagnostic = "Solicite al menos una esfera. No se crean esferas arbitrarias."; return result; }
            var mesh = gtv.MeshGeometry;
            if (mesh == null || mesh.Bounds.IsEmpty) { result.Diagnostic = "No esta disponible la malla anatomica real (GTV.MeshGeometry)."; return result; }
            // The mesh bounds act as a hard box in SampleAllowedDetailed: a sphere plus margin
            // that pokes out of the box is rejected before any inside test.
            Rect3D b = mesh.Bounds;

            // Centroide volumétrico del interior del GTV, calculado con la suma de
            // tetraedros firmados (punto de referencia y los tres vértices de cada
            // triángulo de la malla).
            VVector centroid = VolumeCentroid(gtv);

            // Alcance máximo: la mayor distancia entre el centroide y los 8
            // vértices de la caja envolvente (el máximo de la distancia a un punto
            // siempre se alcanza en un vértice).
            double maxReach = 0;
            foreach (double x in new[] { b.X, b.X + b.SizeX })
                foreach (double y in new[] { b.Y, b.Y + b.SizeY })
                    foreach (double z in new[] { b.Z, b.Z + b.SizeZ })
                        maxReach = Math.Max(maxReach, Math.Sqrt(DistSq(centroid, new VVector(x, y, z))));

            // No se degrada nada: se evalúa el centroide bajo el estándar nominal
            // (GTV + margen, márgenes y órganos reales). Si aun así no cabe nada,
            // se reporta un fallo con el análisis de rechazos en vez de bajar el
            // estándar o colocar esferas arbitrarias.
            VVector? seed = null;
            string reason;
            // The reserve is added to the inner margin, and SampleAllowedDetailed then adds the
            // radius, so the whole sphere plus both margins must lie inside the GTV. Organ checks
            // use the bare radius plus each organ's own margin.
            if (TryCandidate(gtv, centroid, radius, innerMargin + safetyReserveMm, b, result, exclusions, out reason))
                seed = centroid;
            if (!seed.HasValue)
            {
                // Anillos: capas concéntricas radiales a paso fijo, con 96
                // direcciones ordenadas por un espiral de Fibonacci (cubre toda la
                // esfera con espaciado uniforme, sin azar).
                // El paso se acota entre 2 y 6 mm.
                double step = Math.Max(2.0, Math.Min(6.0, Math.Max(spacing / 4.0, maxReach / 24.0)));
                const int DirectionsPerRing = 96;
                // The search stops at the first shell that yields a seed, and shells run one step
                // past maxReach so the box corners are covered.
                for (double ringR = step; ringR <= maxReach + step && !seed.HasValue; ringR += step)
                {
                    for (int i = 0; i < DirectionsPerRing; i++)
                    {
                        // phi runs evenly from near 1 to near -1 as the z component of the
                        // direction, and ringRho is the matching horizontal radius, giving unit
                        // directions.
                        double phi = 1.0 - 2.0 * (i + 0.5) / DirectionsPerRing;
                        double ringRho = Math.Sqrt(Math.Max(0.0, 1.0 - phi * phi));
                        double theta = i * 2.39996322972865332; // 180 * (3 - sqrt(5)) grados, independiente de solicitud/seed.
                        VVector q = new VVector(
                            centroid.x + ringR * ringRho * Math.Cos(theta),
                            centroid.y + ringR * ringRho * Math.Sin(theta),
                            centroid.z + ringR * phi);
                        // Directions are tried in a fixed order and the first that passes becomes
                        // the seed, so results repeat for the same inputs.
                        if (TryCandidate(gtv, q, radius, innerMargin + safetyReserveMm, b, result, exclusions, out reason)) { seed = q; break; }
                    }
                }
            }
            if (!seed.HasValue)
            {
                result.Diagnostic = $"Sin centro valido: GTV, margen interno y/o organos protegidos. Rechazos por OAR: {result.RejectedByOrgan}. No se reduce ningun margen solicitado.";
                return result;
            }
            // The seed is always Centers[0], and SelectSpatialCoverage always keeps index 0.
            result.Centers.Add(seed.Value);

            // Puntos en espiral de Fibonacci sobre superficies esféricas concéntricas.
            // La profundidad de búsqueda es proporcional a la solicitud del
            // usuario, pero se acota para mantener el tiempo de Eclipse acotado.
            int plannableCapacity = Math.Max(16, Math.Min(350, budget * 3));
            // The seed search's evaluations do not count against the growth budget.
            int exploreBudget = result.Tested + Math.Max(160, Math.Min(1500, budget * 16));
            // Cells have edge length spacing, so any center closer than spacing to a point lies in
            // that point's cell or one of its 26 neighbours.
            var positionGrid = new Dictionary<PositionCell, List<VVector>>();
            AddSpatial(positionGrid, seed.Value, spacing);
            // Example: spacing 15 gives shells 6.3 apart; a spacing under about 4.8 falls back to
            // 2.
            double depthStep = Math.Max(2.0, spacing * 0.42);
            int ring = 0;
            // Shells are centred on the centroid, not on the seed, and start one spacing out.
            for (double rr = spacing; rr <= maxReach + spacing && result.Centers.Count < plannableCapacity && result.Tested < exploreBudget; rr += depthStep, ring++)
            {
                // Points grow with the shell area: at rr = spacing this gives 9, raised to 108; at
                // rr = 5 * spacing it gives 225; it is capped at 240.
                int ringPoints = Math.Min(240, Math.Max(108, (int)Math.Ceiling(9.0 * rr * rr / (spacing * spacing))));
                int ringAccepted = 0;
                // At most 10 acceptances per shell keeps inner shells from using up the capacity
                // before outer shells are reached.
                for (int i = 0; i < ringPoints && ringAccepted < 10 && result.Centers.Count < plannableCapacity && result.Tested < exploreBudget; i++)
                {
                    double phi = 1.0 - 2.0 * (i + 0.5) / ringPoints;
                    double rho = Math.Sqrt(Math.Max(0.0, 1.0 - phi * phi));
                    // The per-ring rotation offset keeps successive shells from repeating the same
                    // directions.
                    double theta = i * 2.39996322972865332 + ring * 1.137;
                    VVector q = new VVector(centroid.x + rr * rho * Math.Cos(theta), centroid.y + rr * rho * Math.Sin(theta), centroid.z + rr * phi);
                    // Spacing conflicts are rejected before TryCandidate, so they cost no GTV or
                    // organ queries and do not consume exploreBudget.
                    if (ConflictsSpatial(positionGrid, q, spacing)) { result.RejectedBySpacing++; continue; }
                    if (TryCandidate(gtv, q, radius, innerMargin + safetyReserveMm, b, result, exclusions, out reason))
                    {
                        result.Centers.Add(q);
                        AddSpatial(positionGrid, q, spacing);
                        ringAccepted++;
                    }
                }
            }
            // Rosetas tangenciales: buscan vecinos a la distancia de separación
            // alrededor de centros ya validados, más allá del límite por anillo,
            // sin pasar el presupuesto de evaluaciones.
            for (int seedIndex = 0; seedIndex < result.Centers.Count && result.Centers.Count < plannableCapacity && result.Tested < exploreBudget && seedIndex < 30; seedIndex++)
            {
                VVector cs = result.Centers[seedIndex];
                for (int i = 0; i < 160 && result.Centers.Count < plannableCapacity && result.Tested < exploreBudget; i++)
                {
                    double phi = 1.0 - 2.0 * (i + 0.5) / 160.0;
                    double rho = Math.Sqrt(Math.Max(0.0, 1.0 - phi * phi));
                    double theta = i * 2.39996322972865332 + seedIndex * 0.871;
                    // Candidates lie exactly spacing away from cs; the 1e-5 tolerance in
                    // ConflictsSpatial keeps cs itself from rejecting them.
                    VVector q = new VVector(cs.x + spacing * rho * Math.Cos(theta), cs.y + spacing * rho * Math.Sin(theta), cs.z + spacing * phi);
                    if (ConflictsSpatial(positionGrid, q, spacing)) { result.RejectedBySpacing++; continue; }
                    if (TryCandidate(gtv, q, radius, innerMargin + safetyReserveMm, b, result, exclusions, out reason))
                    {
                        result.Centers.Add(q);
                        AddSpatial(positionGrid, q, spacing);
                    }
                }
            }
            // The feasible count is taken before trimming so the diagnostic can report both
            // totals.
            int feasible = result.Centers.Count;
            double seedOffset = result.Centers.Max(v => Math.Sqrt(DistSq(v, centroid)));
            result.Centers = SelectSpatialCoverage(result.Centers, budget, centroid);
            // The free gap is spacing minus two radii, for example spacing 30 and radius 7.5 leave
            // 15. The discarded count shown is RejectedByGtv only, and the limited-exploration
            // note appears when the evaluation budget was reached.
            result.Diagnostic = string.Format(CultureInfo.InvariantCulture,
                "Expansion radial: {0} candidatos, {1}/{2} esferas. " +
                "Distancia entre centros >= {3:F1} mm, libre >= {4:F1} mm. " +
                "Margen nominal + reserva = {5:F2} mm. Evaluaciones {6}, descartadas {7}. {8}QA booleano obligatorio.",
                feasible, result.Centers.Count, budget, spacing, spacing - 2 * radius, innerMargin + safetyReserveMm,
                result.Tested, result.RejectedByGtv, result.Tested >= exploreBudget ? "Exploracion limitada. " : "") +
                $" Rechazadas por organos: {result.RejectedByOrgan}.";
            return result;
        }

        private static PositionCell Cell(VVector p, double spacing)
        {
            // Floor rather than truncation keeps cells contiguous across zero: x = -0.1 with
            // spacing 10 lands in cell -1, not 0.
            return new PositionCell((int)Math.Floor(p.x / spacing), (int)Math.Floor(p.y / spacing), (int)Math.Floor(p.z / spacing));
        }

        private static void AddSpatial(Dictionary<PositionCell, List<VVector>> grid, VVector p, double spacing)
        {
            PositionCell c = Cell(p, spacing);
            List<VVector> bucket;
            if (!grid.TryGetValue(c, out bucket)) { bucket = new List<VVector>(); grid.Add(c, bucket); }
            bucket.Add(p);
        }

        private static bool ConflictsSpatial(Dictionary<PositionCell, List<VVector>> grid, VVector p, double spacing)
        {
            PositionCell c = Cell(p, spacing);
            // A conflict needs a squared distance strictly below spacing squared minus a small
            // tolerance, so centers exactly spacing apart are allowed.
            double limit = spacing * spacing - 1e-5;
            for (int dx = -1; dx <= 1; dx++)
                for (int dy = -1; dy <= 1; dy++)
                    for (int dz = -1; dz <= 1; dz++)
                    {
                        List<VVector> bucket;
                        if (!grid.TryGetValue(new PositionCell(c.X + dx, c.Y + dy, c.Z + dz), out bucket)) continue;
                        foreach (var v in bucket) if (DistSq(v, p) < limit) return true;
                    }
            return false;
        }

        /// <summary>
        /// Selección determinista. Parte del primer centro (la semilla) y luego
        /// agrega el centro factible más alejado de todos los ya elegidos, con un
        /// pequeño peso adicional por la distancia al baricentro.
        /// </summary>
        private static List<VVector> SelectSpatialCoverage(List<VVector> feasible, int budget, VVector centroid)
        {
            if (feasible.Count <= budget) return feasible;
            int n = feasible.Count;
            bool[] selected = new bool[n];
            double[] nearest = new double[n];
            var selection = new List<VVector>(budget) { feasible[0] };
            selected[0] = true;
            for (int i = 1; i < n; i++) nearest[i] = DistSq(feasible[i], feasible[0]);
            for (int step = 1; step < budget; step++)
            {
                int best = -1;
                double bestScore = double.NegativeInfinity;
                for (int i = 1; i < n; i++)
                {
                    if (selected[i]) continue;
                    double score = nearest[i] + 0.02 * DistSq(feasible[i], centroid);
                    if (score > bestScore) { bestScore = score; best = i; }
                }
                if (best < 0) break;
                selected[best] = true;
                selection.Add(feasible[best]);
                // Only the newly chosen center can shrink a candidate's nearest distance, so one
                // pass updates the whole array.
                for (int i = 1; i < n; i++) if (!selected[i]) nearest[i] = Math.Min(nearest[i], DistSq(feasible[i], feasible[best]));
            }
            return selection;
        }

        private static bool TryCandidate(Structure gtv, VVector q, double radius, double innerMargin,
            Rect3D bounds, PlacementResult result, IList<OrganExclusion> exclusions, out string reason)
        {
            // Tested is raised before any check, so it counts every evaluation, passing or
            // failing.
            result.Tested++;
            // The GTV test runs first, and the first organ hit ends the loop; reason holds the
            // last failing stage.
            if (!SampleAllowedDetailed(gtv, bounds, q, radius + innerMargin, out reason))
            { result.RejectedByGtv++; return false; }
            if (exclusions != null)
                foreach (var ex in exclusions)
                    if (CandidateHitsOrgan(ex, q, radius, out reason))
                    { result.RejectedByOrgan++; return false; }
            return true;
        }

        /// <summary>
        /// An organ with empty bounds never blocks. A quick box test widened by radius plus the
        /// organ margin skips distant organs. After that, a hit is found only at the center or at
        /// 32 directions on three shells: half the radius, the radius, and the radius plus margin.
        /// </summary>
        private static bool CandidateHitsOrgan(OrganExclusion rule, VVector center, double radius, out string reason)
        {
            reason = "";
            double total = radius + rule.MarginMm;
            Rect3D b = rule.Bounds;
            if (b.IsEmpty) return false;
            if (center.x + total < b.X || center.x - total > b.X + b.SizeX ||
                center.y + total < b.Y || center.y - total > b.Y + b.SizeY ||
                center.z + total < b.Z || center.z - total > b.Z + b.SizeZ) return false;
            if (rule.Organ.IsPointInsideSegment(center)) { reason = $"Centro dentro de {rule.Organ.Id}"; return true; }
            double[] scales = new[] { radius * 0.5, radius, total };
            foreach (double s in scales)
                foreach (var u in CoarseSamples)
                {
                    var p = new VVector(center.x + s * u.x, center.y + s * u.y, center.z + s * u.z);
                    if (rule.Organ.IsPointInsideSegment(p))
                    { reason = $"Esfera/margen intersecta {rule.Organ.Id}"; return true; }
                }
            return false;
        }

        /// <summary>
        /// Cache del último centroide calculado, identificada por la estructura
        /// y la cantidad de triángulos y vértices de su malla. Se recalcula
        /// (ComputeVolumeCentroid) cuando alguno de ellos cambia.
        /// </summary>
        private static Structure cachedCentroidStructure;
        /// <summary>
        /// These counts form the cache key together with the Structure reference.
        /// </summary>
        private static int cachedCentroidTriangles;
        private static int cachedCentroidPositions;
        private static VVector cachedCentroid;

        /// <summary>
        /// Llamar tras cualquier modificación de la malla del GTV (p. ej. un
        /// autosegmentado re-llenado) para forzar el recálculo del centroide,
        /// aun si la cantidad de triángulos y vértices casualmente no cambiara.
        /// </summary>
        internal static void ResetCentroidCache()
        {
            // Clearing the reference makes the ReferenceEquals test in VolumeCentroid fail,
            // forcing a recompute.
            cachedCentroidStructure = null;
        }

        /// <summary>
        /// A hit requires the same Structure object and unchanged triangle and vertex counts.
        /// Results for a null mesh are never cached.
        /// </summary>
        private static VVector VolumeCentroid(Structure gtv)
        {
            MeshGeometry3D mesh = gtv.MeshGeometry;
            if (mesh != null && ReferenceEquals(gtv, cachedCentroidStructure) &&
                mesh.TriangleIndices.Count == cachedCentroidTriangles &&
                mesh.Positions.Count == cachedCentroidPositions)
            {
                return cachedCentroid;
            }

            VVector computed = ComputeVolumeCentroid(gtv);
            if (mesh != null)
            {
                cachedCentroidStructure = gtv;
                cachedCentroidTriangles = mesh.TriangleIndices.Count;
                cachedCentroidPositions = mesh.Positions.Count;
                cachedCentroid = computed;
            }
            return computed;
        }

        /// <summary>
        /// Each triangle forms a tetrahedron with the reference point; w is six times its signed
        /// volume and its centroid offset is (a + b + c) / 4, hence the division by 4 * sumW. Mesh
        /// orientation flips the sign of numerator and denominator alike, so it cancels.
        /// </summary>
        private static VVector ComputeVolumeCentroid(Structure gtv)
        {
            MeshGeometry3D mesh = gtv.MeshGeometry;
            // A missing, empty or triangle-less mesh falls back to the structure's CenterPoint.
            if (mesh == null || mesh.Bounds.IsEmpty || mesh.TriangleIndices.Count < 3)
                return gtv.CenterPoint;
            // Referencia interna para evitar cancelación numérica catastrófica en
            // la integral de tetraedros firmados (p. ej. coordenadas grandes con
            // un GTV pequeño en un extremo). El centroide sigue siendo invariante
            // a cualquier traslación común de la malla.
            Point3D reference = new Point3D(
                mesh.Bounds.X + mesh.Bounds.SizeX / 2.0,
                mesh.Bounds.Y + mesh.Bounds.SizeY / 2.0,
                mesh.Bounds.Z + mesh.Bounds.SizeZ / 2.0);

            double sumW = 0, sumWx = 0, sumWy = 0, sumWz = 0;
            for (int i = 0; i + 2 < mesh.TriangleIndices.Count; i += 3)
            {
                Point3D a = mesh.Positions[mesh.TriangleIndices[i]];
                Point3D b = mesh.Positions[mesh.TriangleIndices[i + 1]];
                Point3D c = mesh.Positions[mesh.TriangleIndices[i + 2]];
                double ax = a.X - reference.X, ay = a.Y - reference.Y, az = a.Z - reference.Z;
                double bx = b.X - reference.X, by = b.Y - reference.Y, bz = b.Z - reference.Z;
                double cx = c.X - reference.X, cy = c.Y - reference.Y, cz = c.Z - reference.Z;
                // 6 * volumen dirigido del tetraedro (referencia, a, b, c)
                double w = ax * (by * cz - bz * cy) + ay * (bz * cx - bx * cz) + az * (bx * cy - by * cx);
                sumW += w;
                sumWx += (ax + bx + cx) * w;
                sumWy += (ay + by + cy) * w;
                sumWz += (az + bz + cz) * w;
            }

            // A near-zero or NaN volume, or a centroid outside the bounding box, drops through to
            // the sampling fallback instead of being returned.
            if (Math.Abs(sumW) > 1e-6 && !double.IsNaN(sumW))
            {
                var c = new VVector(reference.X + sumWx / (4.0 * sumW), reference.Y + sumWy / (4.0 * sumW), reference.Z + sumWz / (4.0 * sumW));
                if (c.x >= mesh.Bounds.X && c.x <= mesh.Bounds.X + mesh.Bounds.SizeX && c.y >= mesh.Bounds.Y && c.y <= mesh.Bounds.Y + mesh.Bounds.SizeY && c.z >= mesh.Bounds.Z && c.z <= mesh.Bounds.Z + mesh.Bounds.SizeZ)
                    return c;
            }

            // Respaldo numérico para mallas malas: muestreo interno volumétrico.
            Rect3D bounds = mesh.Bounds;
            // The grid aims at roughly 50000 cells: a 100 x 100 x 100 box gives 20 to the power
            // 1/3 ≈ 2.71; small boxes use the 2 minimum.
            double step = Math.Max(2.0, Math.Pow(Math.Max(1.0, bounds.SizeX * bounds.SizeY * bounds.SizeZ) / 50000.0, 1.0 / 3.0));
            double sx = 0, sy = 0, sz = 0; int n = 0;
            for (double z = bounds.Z + step / 2; z < bounds.Z + bounds.SizeZ; z += step)
                for (double y = bounds.Y + step / 2; y < bounds.Y + bounds.SizeY; y += step)
                    for (double x = bounds.X + step / 2; x < bounds.X + bounds.SizeX; x += step)
                    {
                        var p = new VVector(x, y, z);
                        if (gtv.IsPointInsideSegment(p)) { sx += x; sy += y; sz += z; n++; }
                    }
            // If no grid point falls inside the segment, CenterPoint is returned.
            return n > 0 ? new VVector(sx / n, sy / n, sz / n) : gtv.CenterPoint;
        }

        /// <summary>
        /// Three Fibonacci-spiral direction sets of 32, 96 and 384 unit vectors, spread evenly over
        /// the sphere and shared by all checks.
        /// </summary>
        private static readonly VVector[] CoarseSamples = MakeSurfaceSamples(32);
        private static readonly VVector[] SurfaceSamples = MakeSurfaceSamples(96);
        private static readonly VVector[] ExtraSurfaceSamples = MakeSurfaceSamples(384);
        private static VVector[] MakeSurfaceSamples(int n)
        {
            var v = new VVector[n];
            for (int i = 0; i < n; i++)
            {
                double z = 1.0 - 2.0 * (i + 0.5) / n, ga = i * Math.PI * (3.0 - Math.Sqrt(5.0));
                double rho = Math.Sqrt(Math.Max(0, 1.0 - z * z));
                v[i] = new VVector(rho * Math.Cos(ga), rho * Math.Sin(ga), z);
            }
            return v;
        }

        /// <summary>
        /// The radius here already includes the inner margin and reserve. Checks run from cheap to
        /// costly: box, center, then 32, 96 and 384 surface points, up to 513 inside queries, and
        /// they stop at the first failure. The reason string names the failing stage.
        /// </summary>
        private static bool SampleAllowedDetailed(Structure gtv, Rect3D b, VVector center, double radius, out string reason)
        {
            if (center.x - radius < b.X || center.x + radius > b.X + b.SizeX ||
                center.y - radius < b.Y || center.y + radius > b.Y + b.SizeY ||
                center.z - radius < b.Z || center.z + radius > b.Z + b.SizeZ)
            { reason = "GTV/limites"; return false; }
            if (!gtv.IsPointInsideSegment(center)) { reason = "GTV"; return false; }
            foreach (var u in CoarseSamples)
            {
                VVector p = new VVector(center.x + radius * u.x, center.y + radius * u.y, center.z + radius * u.z);
                if (!gtv.IsPointInsideSegment(p)) { reason = "GTV/margen preliminar"; return false; }
            }
            foreach (var u in SurfaceSamples)
            {
                VVector p = new VVector(center.x + radius * u.x, center.y + radius * u.y, center.z + radius * u.z);
                if (!gtv.IsPointInsideSegment(p)) { reason = "GTV/margen"; return false; }
            }
            foreach (var u in ExtraSurfaceSamples)
            {
                VVector p = new VVector(center.x + radius * u.x, center.y + radius * u.y, center.z + radius * u.z);
                if (!gtv.IsPointInsideSegment(p)) { reason = "GTV/margen denso"; return false; }
            }
            reason = "";
            return true;
        }

        /// <summary>
        /// Squared distance lets comparisons against spacing skip the square root.
        /// </summary>
        private static double DistSq(VVector a, VVector b)
        {
            double dx = a.x - b.x, dy = a.y - b.y, dz = a.z - b.z;
            return dx * dx + dy * dy + dz * dz;
        }
    }
}
