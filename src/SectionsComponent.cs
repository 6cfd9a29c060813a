/*
 * Cuts faceted wall meshes with vertical planes and, when the original surface is supplied, turns
 * each cut into a closed infill panel between the wall and that surface. SolveInstance first
 * builds one frame for each non-horizontal face of the base surface. It then takes each mesh of
 * each input branch and sweeps evenly spaced planes across the triangles lying in each face's
 * plane; when no frame matches the mesh, it uses planes perpendicular to the mesh's bottom edge
 * instead. Pair matches each cut piece with the base-surface section on the same face, and Emit
 * writes the section, plane, tag, statistics and infill geometry into a per-wall Sink. The Sinks
 * become one output branch per wall, and the per-mesh text lines are joined into the Info report.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace ClimbingWallGenerator
{
    /// <summary>Section drawings plus structural infill profiles. Each face of the original surface drives its own family of vertical cutting planes; each profile piece is paired with the original surface chord at the same cut to build a closed infill panel between the original plane and the generated faceted wall.</summary>
    public class SectionsComponent : GH_Component
    {
        /// <summary>
        /// Invariant culture makes the tags and the Info report always use '.' as the decimal
        /// separator, whatever the user's locale.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public SectionsComponent()
            : base(TrialBuild.Name("04 Sections"), "Sections",
                   "Section drawings plus structural infill profiles. Each face of the original surface drives its own family of vertical cutting planes; each profile piece is paired with the original surface chord at the same cut to build a closed infill panel between the original plane and the generated faceted wall.",
                   "Climbing Wall", "Fabrication") { }

        /// <summary>
        /// Grasshopper identifies the component in saved definitions by this fixed GUID, so
        /// changing it would break existing files that use the component.
        /// </summary>
        public override Guid ComponentGuid { get { return new Guid("3f6a2c41-8d5e-4b7a-9c01-2e4f6a8b0d71"); } }

        protected override System.Drawing.Bitmap Icon { get { return Icons.Get("04"); } }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Tree access: each branch of the input is treated as one wall, and every mesh in a
            // branch is sectioned on its own.
            pManager.AddMeshParameter("FacetedMesh", "FacetedMesh", "Skin meshes from 01.", GH_ParamAccess.tree);
            pManager[pManager.AddNumberParameter("Spacing", "Spacing", "Distance between section planes. Default 4 (ft) / 1.2 (m).", GH_ParamAccess.item)].Optional = true;
            pManager[pManager.AddBrepParameter("BaseSrf", "BaseSrf", "The original input surface or polysurface (same as 01's Srf). Only used for the infill profiles; sections work without it.", GH_ParamAccess.item)].Optional = true;
            pManager[pManager.AddNumberParameter("Thickness", "Thickness", "Wall thickness (same value as 01's Thickness). Infill profiles stop this far behind the wall skin. Default 0 = profile runs to the skin.", GH_ParamAccess.item)].Optional = true;
            pManager[pManager.AddNumberParameter("InfillThick", "InfillThick", "Thickness of the infill panels themselves (InfillSolids), centred on the section plane. Default 0.06. 0 = no solids, flat panels only.", GH_ParamAccess.item)].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // Outputs 0 to 5 are trees with one branch per wall index, filled from that wall's
            // Sink; output 6 is a single report string.
            pManager.AddCurveParameter("SectionCrves", "SectionCrves", "Profile polyline per section (tree per branch).", GH_ParamAccess.tree);
            pManager.AddPlaneParameter("SectionPlanes", "SectionPlanes", "The cutting plane per section (tree per branch).", GH_ParamAccess.tree);
            pManager.AddTextParameter("SectionTags", "SectionTags", "Text label per section: \"W0 M2 S3\".", GH_ParamAccess.tree);
            pManager.AddCurveParameter("InfillCrves", "InfillCrves", "Closed planar profile per section: wall section + original section (tree per branch).", GH_ParamAccess.tree);
            pManager.AddBrepParameter("InfillSurfaces", "InfillSurfaces", "Planar face per infill profile (tree).", GH_ParamAccess.tree);
            pManager.AddBrepParameter("InfillSolids", "InfillSolids", "InfillThick-thick solid plate per infill profile, centred on the section plane (tree).", GH_ParamAccess.tree);
            pManager.AddTextParameter("Info", "Info", "Per-section height / climbing length / angle, plus the bottom edge direction per wall.", GH_ParamAccess.item);
        }

        /// <summary>One cutting-plane family per face of the original surface: its XY projection fixes the cutting direction, its outward 3D normal fixes which plane orientation is "in plane" with that face.</summary>
        sealed class FaceFrame
        {
            /// <summary>
            /// C is the face's point at the middle of its underlying surface's parameter domain,
            /// and N is the unit normal there, flipped when the face is reversed. Nh is N flattened
            /// to XY and unitized, and R is Z × Nh, the horizontal direction along which the
            /// cutting planes are spaced.
            /// </summary>
            public Point3d C;
            public Vector3d N;
            public Vector3d Nh;
            public Vector3d R;
        }

        sealed class TriInfo
        {
            /// <summary>
            /// Cen and Tn are the centroid and unit normal of a mesh face, taken from vertices A, B
            /// and C only, so a quad's fourth vertex is not part of them.
            /// </summary>
            public Point3d Cen;
            public Vector3d Tn;
            public int A, B, C;
        }

        /// <summary>Every original-surface cross-section (polyline pieces) for one infill cut.</summary>
        static List<Curve> OgCurvesAt(Brep baseBrep, Plane pl, double tol)
        {
            // The result is empty when no base brep is given or the intersection throws.
            // Point-only intersections are discarded, so only curve pieces are returned.
            List<Curve> curves = new List<Curve>();
            if (baseBrep == null) return curves;
            try
            {
                Curve[] ogCurves;
                Point3d[] ogPts;
                Rhino.Geometry.Intersect.Intersection.BrepPlane(baseBrep, pl, tol, out ogCurves, out ogPts);
                if (ogCurves != null) curves.AddRange(ogCurves);
            }
            catch { /* skip cut */ }
            return curves;
        }

        /// <summary>Dense point samples along a curve, for centroid matching.</summary>
        static List<Point3d> CurvePts(Curve crv)
        {
            // Tries three sampling strategies in order. First the polyline vertices, if the curve
            // is a polyline. Otherwise 17 points: DivideByCount(16, true) returns 16 segments
            // including both ends. If that also fails, just the two endpoints. An empty list is
            // returned only if even the endpoints throw.
            try
            {
                Polyline pl;
                if (crv.TryGetPolyline(out pl) && pl != null && pl.Count >= 2)
                {
                    List<Point3d> r = new List<Point3d>();
                    for (int i = 0; i < pl.Count; i++) r.Add(pl[i]);
                    return r;
                }
            }
            catch { }
            try
            {
                double[] pr = crv.DivideByCount(16, true);
                if (pr != null && pr.Length >= 2)
                {
                    List<Point3d> r = new List<Point3d>();
                    foreach (double p in pr) r.Add(crv.PointAt(p));
                    return r;
                }
            }
            catch { }
            try { return new List<Point3d> { crv.PointAtStart, crv.PointAtEnd }; }
            catch { return new List<Point3d>(); }
        }

        static Point3d Centroid(List<Point3d> pts)
        {
            // Plain average of the samples. An empty list would divide by zero and give NaN
            // coordinates; Pair avoids this by skipping sample lists with fewer than two points.
            double x = 0, y = 0, z = 0;
            foreach (Point3d p in pts) { x += p.X; y += p.Y; z += p.Z; }
            int n = pts.Count;
            return new Point3d(x / n, y / n, z / n);
        }

        /// <summary>The original-surface section lying on the same face as a given wall piece. Only cuts lying in the face normal's own plane count (sample minus piece centroid must be perpendicular to faceN); a generic nearest-centroid match occasionally pairs a wall piece with the cut of a neighbouring face that happens to land at a similar height.</summary>
        static List<Point3d> Pair(List<Point3d> piecePts, List<Curve> ogCurves, bool hasFace, Point3d faceC, Vector3d faceN, double maxD)
        {
            // Picks the candidate whose sample centroid is nearest to the piece centroid, among
            // those passing the face test. Example: candidates at 0.8 and 2.5 from the piece give
            // the 0.8 one. If the only candidate were 3.2 away and maxD is 3.0, the result would
            // be null.
            Point3d pc = Centroid(piecePts);
            List<Point3d> best = null;
            double bestD = 1e18;
            foreach (Curve ogCrv in ogCurves)
            {
                List<Point3d> ogPts = CurvePts(ogCrv);
                if (ogPts.Count < 2) continue;
                Point3d oc = Centroid(ogPts);
                // With a face frame, the candidate's centroid must lie within 0.1 of the plane
                // through faceC with normal faceN, measured as the signed distance along faceN.
                // Cuts of neighbouring faces lie off that plane and are rejected.
                if (hasFace && Math.Abs((oc.X - faceC.X) * faceN.X + (oc.Y - faceC.Y) * faceN.Y + (oc.Z - faceC.Z) * faceN.Z) > 0.1) continue;
                double dx = oc.X - pc.X, dy = oc.Y - pc.Y, dz = oc.Z - pc.Z;
                double d = Math.Sqrt(dx * dx + dy * dy + dz * dz);
                if (d < bestD) { bestD = d; best = ogPts; }
            }
            // 1e18 acts as "nothing found", so an empty curve list or all-rejected candidates
            // return null, and Emit then builds no infill.
            return (best != null && bestD < maxD) ? best : null;
        }

        static List<PolylineCurve> PiecesAt(Mesh meshObj, Plane pl)
        {
            List<PolylineCurve> pieces = new List<PolylineCurve>();
            // MeshPlane can return several polylines for one plane, one per disconnected piece of
            // the cut.
            Polyline[] polys = Rhino.Geometry.Intersect.Intersection.MeshPlane(meshObj, pl);
            if (polys == null) return pieces;
            foreach (Polyline poly in polys)
            {
                if (poly == null) continue;
                PolylineCurve pcrv = new PolylineCurve(poly);
                // Pieces of length 0.05 or less are dropped, so tiny slivers from grazing cuts
                // never become sections.
                if (pcrv != null && pcrv.GetLength() > 0.05) pieces.Add(pcrv);
            }
            return pieces;
        }

        static List<Point3d> PiecePoints(PolylineCurve piece)
        {
            List<Point3d> pts = new List<Point3d>();
            for (int i = 0; i < piece.PointCount; i++) pts.Add(piece.Point(i));
            return pts;
        }

        /// <summary>Emits one section/profile piece into its sink and always returns true. Everything goes straight into the supplied accumulators.</summary>
        static bool Emit(PolylineCurve piece, Plane pl, List<Point3d> ogPts, int wi, int mi, int si, double pos, double thickness, double infillThick, Sink sink, List<string> lines)
        {
            sink.Curves.Add(piece);
            sink.Planes.Add(pl);
            sink.Tags.Add(string.Format(Inv, "W{0} M{1} S{2}", wi, mi, si));

            // Height is the vertical extent of the piece's bounding box; climbing length is its
            // full polyline length.
            BoundingBox bb = piece.GetBoundingBox(true);
            double hgt = bb.Max.Z - bb.Min.Z;
            List<Point3d> ptsP = PiecePoints(piece);
            double climb = piece.GetLength();
            double steep = 0;
            // Each segment's angle from vertical is atan2(horizontal run, |rise|), and the
            // steepest reported value is the largest over all segments. Example: a segment (1, 0,
            // 1) gives 45°, a vertical one 0°, and a horizontal one 90°. Zero-length segments are
            // skipped.
            for (int i = 0; i < ptsP.Count - 1; i++)
            {
                Vector3d d = ptsP[i + 1] - ptsP[i];
                double hz = Math.Sqrt(d.X * d.X + d.Y * d.Y);
                if (hz + Math.Abs(d.Z) < 1e-9) continue;
                double segA = Math.Atan2(hz, Math.Abs(d.Z)) * 180.0 / Math.PI;
                if (segA > steep) steep = segA;
            }

            bool hasInfill = false;
            if (ogPts != null)
            {
                // The wall chain is ordered bottom-to-top and the original chain top-to-bottom.
                // Appending one after the other then walks up the wall and back down the original
                // surface, giving a loop that does not cross itself.
                List<Point3d> uniPts = new List<Point3d>(ptsP);
                if (uniPts[0].Z > uniPts[uniPts.Count - 1].Z) uniPts.Reverse();
                List<Point3d> ogOrd = new List<Point3d>(ogPts);
                if (ogOrd[0].Z < ogOrd[ogOrd.Count - 1].Z) ogOrd.Reverse();

                // Wall chain shifted back by the wall thickness, along the section plane's own in-plane normals, so the panel stays flat and clears the thick wall.
                List<Point3d> frontPts = uniPts;
                if (thickness > 0 && uniPts.Count >= 2)
                {
                    // The offset works in the section plane's own 2D coordinates (XAxis, YAxis),
                    // so shifted points stay in the plane. "Outward" is the direction from the
                    // original chain's centroid toward the wall chain's centroid; if the two
                    // centroids coincide in plane, no offset is applied.
                    Vector3d planeX = pl.XAxis, planeY = pl.YAxis;
                    Point3d ogCentroid = Centroid(ogOrd), wallCentroid = Centroid(uniPts);
                    Vector3d outward = new Vector3d(wallCentroid.X - ogCentroid.X, wallCentroid.Y - ogCentroid.Y, wallCentroid.Z - ogCentroid.Z);
                    double outS = outward * planeX, outT = outward * planeY;
                    if (Math.Sqrt(outS * outS + outT * outT) > 1e-9)
                    {
                        var edgeN = new List<double[]>();
                        for (int i = 0; i < uniPts.Count - 1; i++)
                        {
                            // For each edge with in-plane direction (ts, tt), the perpendicular
                            // (tt, −ts) is flipped to face outward and unitized. A zero-length
                            // edge takes the outward direction itself.
                            Vector3d e = uniPts[i + 1] - uniPts[i];
                            double ts = e * planeX, tt = e * planeY;
                            double ox = tt, oy = -ts;
                            if (ox * outS + oy * outT < 0) { ox = -ox; oy = -oy; }
                            double ol = Math.Sqrt(ox * ox + oy * oy);
                            if (ol < 1e-12) { ox = outS; oy = outT; ol = Math.Sqrt(ox * ox + oy * oy); }
                            edgeN.Add(new[] { ox / ol, oy / ol });
                        }
                        frontPts = new List<Point3d>();
                        for (int i = 0; i < uniPts.Count; i++)
                        {
                            double nsx, nsy;
                            // End points use their single adjacent edge normal. Interior points
                            // use the normalized sum of the two adjacent normals, i.e. the
                            // bisector. Example: two edges whose normals meet at 90° get a 45°
                            // bisector, so each edge ends up about 0.707·thickness away rather
                            // than the full thickness. Opposite normals cancel, and the point then
                            // uses the following edge's normal.
                            if (i == 0) { nsx = edgeN[0][0]; nsy = edgeN[0][1]; }
                            else if (i == uniPts.Count - 1) { nsx = edgeN[edgeN.Count - 1][0]; nsy = edgeN[edgeN.Count - 1][1]; }
                            else
                            {
                                nsx = edgeN[i - 1][0] + edgeN[i][0];
                                nsy = edgeN[i - 1][1] + edgeN[i][1];
                                double zl = Math.Sqrt(nsx * nsx + nsy * nsy);
                                if (zl < 1e-12) { nsx = edgeN[i][0]; nsy = edgeN[i][1]; }
                                else { nsx /= zl; nsy /= zl; }
                            }
                            Vector3d shift = planeX * nsx + planeY * nsy;
                            // Subtracting the outward shift moves the wall chain back toward the
                            // original surface by the wall thickness.
                            frontPts.Add(uniPts[i] - shift * thickness);
                        }
                    }
                }

                var profPts = new List<Point3d>(frontPts);
                profPts.AddRange(ogOrd);
                // Repeating the first point is what makes the PolylineCurve closed; the IsClosed
                // check below relies on it.
                profPts.Add(profPts[0]);   // close
                PolylineCurve profCrv = null;
                try { profCrv = new PolylineCurve(profPts); } catch { profCrv = null; }
                if (profCrv != null && profCrv.IsClosed)
                {
                    sink.InfillC.Add(profCrv);
                    hasInfill = true;
                    Brep[] fbs = null;
                    // Only the first planar brep is kept. The curve is added to InfillC even if no
                    // planar surface can be made from it, so the infill curve and surface counts
                    // can differ.
                    try { fbs = Brep.CreatePlanarBreps(profCrv); } catch { fbs = null; }
                    if (fbs != null && fbs.Length > 0)
                    {
                        sink.InfillS.Add(fbs[0]);
                        // Real panel geometry: infillThick thick, centred on the section plane (half the thickness on each side).
                        if (infillThick > 0)
                        {
                            try
                            {
                                // The face is offset by half the thickness on both sides and
                                // capped, giving a solid plate of total thickness infillThick.
                                // Results that are not closed solids are dropped.
                                Brep solid = Brep.CreateFromOffsetFace(fbs[0].Faces[0], infillThick * 0.5, 0.001, true, true);
                                if (solid != null && solid.IsSolid) sink.InfillSol.Add(solid);
                            }
                            catch { /* skip this panel on failure */ }
                        }
                    }
                }
            }

            // pos is the cut's position along the sweep axis. In the face path this is the plane's
            // offset from the base-surface bounding-box minimum; in the fallback it is the offset
            // from the bottom-edge reference point.
            lines.Add(string.Format(Inv, "  M{0} S{1} at {2:0.0}: height {3:0.00}, climbing length {4:0.00}, steepest segment {5:0} deg from vertical{6}", mi, si, pos, hgt, climb, steep, hasInfill ? ", infill" : ""));
            return true;
        }

        /// <summary>Fallback bottom-edge estimate for a mesh whose input surface had no natural X/Y face direction (defensive only).</summary>
        static bool TryBottomAxis(Mesh skin, out Vector3d axis, out Point3d refPt, out double lo, out double hi)
        {
            // Outputs are reset first, so a false return leaves them at zero and the caller
            // substitutes its own axis.
            axis = Vector3d.Zero; refPt = Point3d.Origin; lo = 0; hi = 0;
            int vc = skin.Vertices.Count;
            if (vc == 0) return false;

            double minZ = Double.MaxValue, maxZ = Double.MinValue;
            for (int i = 0; i < vc; i++)
            {
                double z = skin.Vertices[i].Z;
                if (z < minZ) minZ = z;
                if (z > maxZ) maxZ = z;
            }

            // Vertices within max(0.05, 2% of the height range) of the lowest Z count as bottom
            // vertices. Example: a mesh 10 tall uses 0.2.
            double tol = Math.Max(0.05, 0.02 * (maxZ - minZ));
            List<Point3d> bot = new List<Point3d>();
            for (int i = 0; i < vc; i++)
                if (skin.Vertices[i].Z <= minZ + tol) bot.Add(new Point3d(skin.Vertices[i]));
            if (bot.Count < 2) return false;

            Point3d A = bot[0], B = bot[1];
            double best = -1;
            // The bottom axis runs between the two farthest-apart bottom vertices, found by
            // checking every pair, so the cost grows with the square of the bottom-vertex count.
            for (int i = 0; i < bot.Count; i++)
                for (int j = i + 1; j < bot.Count; j++)
                {
                    double d = bot[i].DistanceTo(bot[j]);
                    if (d > best) { best = d; A = bot[i]; B = bot[j]; }
                }

            // The Z component is dropped so the axis is horizontal. A false return here means the
            // two farthest bottom points sit almost directly above each other.
            axis = new Vector3d(B.X - A.X, B.Y - A.Y, 0);
            if (axis.Length < 1e-6) return false;
            axis.Unitize();

            // lo and hi are the extent of all mesh vertices, not just the bottom ones, measured
            // along the axis from point A, so the sweep covers the whole mesh.
            lo = 1e18; hi = -1e18;
            Vector3d aV = new Vector3d(A);
            for (int i = 0; i < vc; i++)
            {
                double t = (new Vector3d(new Point3d(skin.Vertices[i])) - aV) * axis;
                if (t < lo) lo = t;
                if (t > hi) hi = t;
            }
            refPt = A;
            return true;
        }

        /// <summary>Builds one tree with a branch per wall, skipping empty walls.</summary>
        static GH_Structure<TGoo> ToTree<TItem, TGoo>(List<List<TItem>> branches, Func<TItem, TGoo> wrap)
            where TGoo : class, IGH_Goo
        {
            // Paths are GH_Path(b), b being the wall's index in the input order rather than its
            // source path. Empty walls get no branch, so path numbers can have gaps.
            GH_Structure<TGoo> tree = new GH_Structure<TGoo>();
            for (int b = 0; b < branches.Count; b++)
            {
                if (branches[b] == null || branches[b].Count == 0) continue;
                GH_Path path = new GH_Path(b);
                foreach (TItem item in branches[b]) tree.Append(wrap(item), path);
            }
            return tree;
        }

        /// <summary>Everything emitted for one wall, kept in its own family until it is added as that wall's branch.</summary>
        sealed class Sink
        {
            /// <summary>
            /// Each list grows in step with Emit calls. Curves, Planes and Tags always gain one
            /// item per call, while the infill lists only gain items when pairing and surface
            /// building succeed.
            /// </summary>
            public readonly List<Curve> Curves = new List<Curve>();
            public readonly List<Plane> Planes = new List<Plane>();
            public readonly List<string> Tags = new List<string>();
            public readonly List<Curve> InfillC = new List<Curve>();
            public readonly List<Brep> InfillS = new List<Brep>();
            public readonly List<Brep> InfillSol = new List<Brep>();
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            GH_Structure<GH_Mesh> inMeshTree;
            DA.GetDataTree(0, out inMeshTree);
            double spacing = 4.0;
            // Spacing defaults to 4.0 when unwired and is clamped to at least 0.05, which bounds
            // the number of cuts per sweep. Thickness and InfillThick are clamped to at least
            // zero.
            if (!DA.GetData(1, ref spacing)) spacing = 4.0;
            spacing = Math.Max(0.05, spacing);
            Brep baseSrf = null;
            DA.GetData(2, ref baseSrf);
            double thickness = 0.0;
            if (!DA.GetData(3, ref thickness)) thickness = 0.0;
            thickness = Math.Max(0.0, thickness);
            double infillThick = 0.06;
            if (!DA.GetData(4, ref infillThick)) infillThick = 0.06;
            infillThick = Math.Max(0.0, infillThick);
            // Intersection tolerance comes from the active Rhino document, with 0.01 used when no
            // document is open.
            double tol = RhinoDoc.ActiveDoc != null ? RhinoDoc.ActiveDoc.ModelAbsoluteTolerance : 0.01;

            // Every cutting plane belongs to a specific face of the ORIGINAL surface, so poses are grouped by face rather than pooled.
            List<FaceFrame> faces = new List<FaceFrame>();
            Point3d bboxMin = Point3d.Origin;
            if (baseSrf != null)
            {
                // Cut positions are measured from the base surface's bounding-box minimum, so all
                // faces share one grid origin along their own directions. Without BaseSrf, no
                // frames exist and every mesh goes to the fallback.
                bboxMin = baseSrf.GetBoundingBox(true).Min;
                foreach (BrepFace f in baseSrf.Faces)
                {
                    try
                    {
                        Surface us = f.UnderlyingSurface();
                        Interval u = us.Domain(0), v = us.Domain(1);
                        double um = 0.5 * (u.Min + u.Max), vm = 0.5 * (v.Min + v.Max);
                        Point3d c = us.PointAt(um, vm);
                        Vector3d n = us.NormalAt(um, vm);
                        if (f.OrientationIsReversed) n = -n;
                        if (n.Length < 1e-9) continue;
                        n.Unitize();
                        Vector3d nh = new Vector3d(n.X, n.Y, 0);
                        // Faces whose horizontal normal is shorter than 0.05, i.e. nearly
                        // horizontal faces, give no cutting family because they have no usable
                        // horizontal direction.
                        if (nh.Length < 0.05) continue;
                        nh.Unitize();
                        Vector3d rf = Vector3d.CrossProduct(Vector3d.ZAxis, nh);
                        rf.Unitize();
                        faces.Add(new FaceFrame { C = c, N = n, Nh = nh, R = rf });
                    }
                    catch { /* skip this face */ }
                }
            }

            List<List<Curve>> sectionCrvs = new List<List<Curve>>();
            List<List<Plane>> sectionPlanes = new List<List<Plane>>();
            List<List<string>> sectionTags = new List<List<string>>();
            List<List<Curve>> infillCrvs = new List<List<Curve>>();
            List<List<Brep>> infillSurfs = new List<List<Brep>>();
            List<List<Brep>> infillSols = new List<List<Brep>>();
            List<string> allInfo = new List<string>();

            // Each returned entry holds one input branch's meshes unwrapped from their goo. The
            // index into this list becomes the wall number wi.
            List<KeyValuePair<GH_Path, List<Mesh>>> meshBranches = GhTree.Branches(inMeshTree, g => g != null ? g.Value : null);

            for (int wi = 0; wi < meshBranches.Count; wi++)
            {
                List<Mesh> meshes = new List<Mesh>();
                foreach (Mesh mesh in meshBranches[wi].Value) { if (mesh != null) meshes.Add(mesh); }

                Sink wall = new Sink();

                for (int mi = 0; mi < meshes.Count; mi++)
                {
                    Mesh mesh = meshes[mi];
                    List<string> localInfo = new List<string>();
                    int sectionsFound = 0;
                    // The infill count before this mesh is recorded so the report line can show
                    // how many profiles this mesh added.
                    int infillBefore = wall.InfillC.Count;
                    int si = 0;   // section index, running across every face of this mesh
                    bool facedOk = false;

                    if (faces.Count > 0)
                    {
                        List<TriInfo> tris = new List<TriInfo>();
                        for (int ti = 0; ti < mesh.Faces.Count; ti++)
                        {
                            MeshFace fc = mesh.Faces[ti];
                            Point3d p0 = new Point3d(mesh.Vertices[fc.A]);
                            Point3d p1 = new Point3d(mesh.Vertices[fc.B]);
                            Point3d p2 = new Point3d(mesh.Vertices[fc.C]);
                            Point3d cen = new Point3d((p0.X + p1.X + p2.X) / 3.0, (p0.Y + p1.Y + p2.Y) / 3.0, (p0.Z + p1.Z + p2.Z) / 3.0);
                            // Zero-area triangles are skipped because their normal cannot be
                            // unitized.
                            Vector3d tn = Vector3d.CrossProduct(p1 - p0, p2 - p0);
                            if (tn.Length < 1e-12) continue;
                            tn.Unitize();
                            tris.Add(new TriInfo { Cen = cen, Tn = tn, A = fc.A, B = fc.B, C = fc.C });
                        }

                        // A piece already emitted by an earlier face's sweep is recognised by its
                        // key and not emitted twice. The key is the plane origin XY and the piece
                        // centroid X and Z, each rounded to 0.1.
                        var emittedPoses = new HashSet<Tuple<double, double, double, double>>();

                        // One sweep per face: cut along that face's horizontal direction across the extent of the mesh triangles lying in that face's plane.
                        foreach (FaceFrame face in faces)
                        {
                            Point3d fc = face.C;
                            Vector3d faceN = face.N, faceNh = face.Nh, faceR = face.R;

                            double lo = 1e18, hi = -1e18;
                            Vector3d fcV = new Vector3d(fc);
                            foreach (TriInfo t in tris)
                            {
                                // A triangle belongs to this face when its normal is within 60° of
                                // the face normal (|dot| ≥ 0.5) and its centroid lies within 3.0
                                // of the face plane.
                                if (Math.Abs(t.Tn * faceN) < 0.5) continue;   // only wall pieces of THIS face's own plane
                                if (Math.Abs((new Vector3d(t.Cen) - fcV) * faceN) > 3.0) continue;   // not too far in front of or behind this face
                                int[] vArr = { t.A, t.B, t.C };
                                foreach (int vi in vArr)
                                {
                                    double tp = ((new Vector3d(new Point3d(mesh.Vertices[vi]))) - new Vector3d(bboxMin)) * faceR;
                                    if (tp < lo) lo = tp;
                                    if (tp > hi) hi = tp;
                                }
                            }
                            if (lo > hi) continue;   // no wall piece of this face on this mesh
                            facedOk = true;
                            double fcT = (fcV - new Vector3d(bboxMin)) * faceR;   // position of this face's centre along the cut direction

                            // Cuts sit at bin centres (ti + 0.5)·spacing, and any within
                            // 0.2·spacing of either end are skipped. Example: lo 1, hi 9 and
                            // spacing 4 give candidates 2, 6 and 10; 2 passes since it is at least
                            // 1.8, 6 passes, and 10 fails since it exceeds 8.2.
                            int t0 = (int)Math.Floor(lo / spacing);
                            int t1 = (int)Math.Floor(hi / spacing);
                            for (int ti = t0; ti <= t1; ti++)
                            {
                                double tt = (ti + 0.5) * spacing;
                                if (tt < lo + 0.2 * spacing || tt > hi - 0.2 * spacing) continue;   // only mid-wall cut planes, skip cuts too close to either end
                                double sval = tt - fcT;

                                // Moving sval along faceR from the face centre puts the origin at
                                // offset tt along faceR from the bounding-box minimum, at Z 0. The
                                // plane is spanned by faceNh and Z, so its normal is horizontal
                                // along the face's run.
                                Point3d origin = new Point3d(fc.X + faceR.X * sval, fc.Y + faceR.Y * sval, 0);
                                Plane pl = new Plane(origin, faceNh, Vector3d.ZAxis);
                                List<Curve> ogCrvs = OgCurvesAt(baseSrf, pl, tol);

                                foreach (PolylineCurve piece in PiecesAt(mesh, pl))
                                {
                                    List<Point3d> pptsP = PiecePoints(piece);
                                    Point3d pce = Centroid(pptsP);
                                    var poseKey = Tuple.Create(Math.Round(pl.Origin.X, 1), Math.Round(pl.Origin.Y, 1), Math.Round(pce.X, 1), Math.Round(pce.Z, 1));
                                    if (emittedPoses.Contains(poseKey)) continue;

                                    List<Point3d> ogPtsP = Pair(pptsP, ogCrvs, true, fc, faceN, 3.0);
                                    // With BaseSrf wired, a piece with no matching original
                                    // section is skipped entirely, so no section appears for it.
                                    // Without BaseSrf the piece is emitted with no infill.
                                    if (ogPtsP == null && baseSrf != null) continue;
                                    emittedPoses.Add(poseKey);
                                    if (Emit(piece, pl, ogPtsP, wi, mi, si, tt, thickness, infillThick, wall, localInfo)) sectionsFound++;
                                    // In this path si only advances for emitted pieces, while in
                                    // the fallback it advances for every plane, even one that
                                    // found nothing.
                                    si++;
                                }
                            }
                        }
                    }

                    if (!facedOk)
                    {
                        // Fallback: no face frame matched this mesh, so cut perpendicular to the mesh's own bottom edge.
                        Vector3d bAxis; Point3d refPt; double loB, hiB;
                        if (!TryBottomAxis(mesh, out bAxis, out refPt, out loB, out hiB))
                        {
                            BoundingBox bb = mesh.GetBoundingBox(true);
                            // If no bottom axis can be found, the longer side of the bounding box
                            // is used, with X chosen on a tie.
                            if (bb.Max.X - bb.Min.X >= bb.Max.Y - bb.Min.Y) { bAxis = Vector3d.XAxis; refPt = new Point3d(bb.Min.X, bb.Min.Y, 0.0); loB = 0.0; hiB = bb.Max.X - bb.Min.X; }
                            else { bAxis = Vector3d.YAxis; refPt = new Point3d(bb.Min.X, bb.Min.Y, 0.0); loB = 0.0; hiB = bb.Max.Y - bb.Min.Y; }
                        }

                        // nIn is horizontal and perpendicular to the axis, so planes spanned by
                        // nIn and Z have their normal along the axis and cut across the bottom
                        // edge.
                        Vector3d nIn = Vector3d.CrossProduct(Vector3d.ZAxis, bAxis);
                        if (nIn.Length < 1e-9) nIn = Vector3d.YAxis;
                        nIn.Unitize();

                        double firstOff = loB + spacing * 0.5;
                        // Planes start half a spacing past loB and step until hiB. Example: loB 0,
                        // hiB 10 and spacing 4 give cuts at 2, 6 and 10 − no, only 2 and 6, since
                        // 10 is not less than hiB.
                        for (double pos = firstOff; pos < hiB - 1e-6; pos += spacing)
                        {
                            Point3d origin = new Point3d(refPt.X + bAxis.X * pos, refPt.Y + bAxis.Y * pos, 0);
                            Plane pl = new Plane(origin, nIn, Vector3d.ZAxis);
                            List<PolylineCurve> picked = PiecesAt(mesh, pl);
                            if (picked.Count > 0)
                            {
                            PolylineCurve pc = picked[0];
                            double plen = pc.GetLength();
                            // Only the longest piece at each fallback plane is emitted.
                            for (int i = 1; i < picked.Count; i++) { double l = picked[i].GetLength(); if (l > plen) { plen = l; pc = picked[i]; } }

                            List<Point3d> pptsP = PiecePoints(pc);
                            List<Point3d> pts = null;
                            // In the fallback, the face test is off (hasFace false), so pairing is
                            // purely by the nearest original-section centroid within 3.0.
                            if (baseSrf != null) pts = Pair(pptsP, OgCurvesAt(baseSrf, pl, tol), false, Point3d.Origin, Vector3d.Zero, 3.0);

                            if (Emit(pc, pl, pts, wi, mi, si, pos, thickness, infillThick, wall, localInfo)) sectionsFound++;
                            }
                            si++;
                        }
                    }
                    allInfo.Add(string.Format(Inv, "Wall {0} mesh {1}: {2} sections at {3:0.00} spacing{4}, {5} infill profiles", wi, mi, sectionsFound, spacing, facedOk ? ", cut in the OG plane normal direction per face" : ", cut perpendicular to the bottom edge (fallback)", wall.InfillC.Count - infillBefore));
                    allInfo.AddRange(localInfo);
                }

                sectionCrvs.Add(wall.Curves);
                sectionPlanes.Add(wall.Planes);
                sectionTags.Add(wall.Tags);
                infillCrvs.Add(wall.InfillC);
                infillSurfs.Add(wall.InfillS);
                infillSols.Add(wall.InfillSol);
            }

            // Each mesh adds a line, so the count is zero only when there were no meshes; the
            // notes appended below would otherwise make an empty run look sectioned.
            bool sectioned = allInfo.Count > 0;   // taken before the notes below, which would hide a missing mesh
            if (thickness > 0 && baseSrf != null) allInfo.Add(string.Format(Inv, "Infill profiles stop {0:0.00} behind the wall skin (wall thickness), so the flat panels clear the thick wall.", thickness));
            if (baseSrf == null) allInfo.Add("No BaseSrf wired: sections only, no infill profiles.");
            if (infillThick > 0) { int solTotal = 0; foreach (List<Brep> t in infillSols) solTotal += t.Count; allInfo.Add(string.Format(Inv, "Infill panels are also output as solids (InfillSolids), {0:0.00} thick and centred on the section plane: {1} solids.", infillThick, solTotal)); }
            string report = sectioned ? string.Join("\n", allInfo) : "No FacetedMesh input.";

            // Each output is wrapped item by item with the matching goo type before becoming a
            // branch.
            DA.SetDataTree(0, ToTree(sectionCrvs, c => new GH_Curve(c)));
            DA.SetDataTree(1, ToTree(sectionPlanes, p => new GH_Plane(p)));
            DA.SetDataTree(2, ToTree(sectionTags, s => new GH_String(s)));
            DA.SetDataTree(3, ToTree(infillCrvs, c => new GH_Curve(c)));
            DA.SetDataTree(4, ToTree(infillSurfs, b => new GH_Brep(b)));
            DA.SetDataTree(5, ToTree(infillSols, b => new GH_Brep(b)));
            DA.SetData(6, report);
        }
    }
}
