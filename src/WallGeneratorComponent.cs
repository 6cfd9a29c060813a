/*
 * Turns a wall surface or polysurface into a faceted climbing-wall model for Grasshopper, with
 * bolts, hole cutters and scaffold. SolveInstance reads the Brep and the seed, packs them with
 * fixed settings into a Ctx, and picks one of two paths: a UV grid for a one-face Brep whose face
 * reports IsSurface, or one welded mesh for anything else. Both paths run the same sequence: place
 * random bulge and lean features, push vertices along normals, build a front skin and a closed
 * thick shell, lay a staggered bolt grid, add scaffold lines for moved vertices, and write an Info
 * summary. All randomness comes from one Random built from the seed, so a seed reproduces its
 * wall.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using Rhino.Geometry;

namespace ClimbingWallGenerator
{
    /// <summary>
    /// Grasshopper component; all geometry work happens in SolveInstance and the two solve paths it
    /// dispatches to, with small static helpers at the end.
    /// </summary>
    public class WallGeneratorComponent : GH_Component
    {
        /// <summary>
        /// Passes name, nickname, description, category and subcategory to GH_Component; the
        /// display name goes through TrialBuild.Name first.
        /// </summary>
        public WallGeneratorComponent()
            : base(TrialBuild.Name("01 Wall Generator"),
                   "WallGenerator",
                   "Faceted climbing wall from a surface or a polysurface: " +
                   "flat panels plus large smooth bulge and lean features, a " +
                   "staggered bolt grid, optional hole cutters, and scaffold " +
                   "lines behind any part of the wall that moved.",
                   "Climbing Wall",
                   "Wall")
        {
        }

        /// <summary>
        /// Grasshopper matches saved definitions to this component by this fixed id, so changing it
        /// stops existing files from finding the component.
        /// </summary>
        public override Guid ComponentGuid
        {
            get { return new Guid("3f6a2c41-8d5e-4b7a-9c01-2e4f6a8b0d11"); }
        }

        protected override Bitmap Icon
        {
            get { return Icons.Get("01"); }
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // In SolveInstance this index 0 input chooses the path: a single face that reports
            // IsSurface goes to SolveUv, and everything else goes to SolvePoly.
            pManager.AddBrepParameter("Srf", "Srf",
                "A surface or a polysurface. A single untrimmed surface uses the UV grid path; a polysurface is meshed as one welded wall.",
                GH_ParamAccess.item);
            // Read as index 1; a missing value or 0 both end up as seed 7 in SolveInstance.
            pManager.AddIntegerParameter("Seed", "Seed",
                "Change it to reshuffle the faceting.", GH_ParamAccess.item);
            // Every input is made optional, so SolveInstance still runs with nothing wired and
            // reports the problem through Info instead of the component erroring.
            for (int i = 0; i < pManager.ParamCount; i++)
            {
                pManager.Param(i).Optional = true;
            }
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // Output order here must match the indices 0 to 9 used by DA.SetData and
            // DA.SetDataList at the end of SolveInstance.
            pManager.AddMeshParameter("FacetedMesh", "FacetedMesh",
                "The faceted front skin, triangles only, all planar.",
                GH_ParamAccess.item);
            pManager.AddMeshParameter("ThickWall", "ThickWall",
                "Faceted skin thickened by Thickness, as a closed mesh.",
                GH_ParamAccess.item);
            pManager.AddPointParameter("BoltPts", "BoltPts",
                "Bolt points, sitting on the faceted skin.",
                GH_ParamAccess.list);
            pManager.AddPlaneParameter("BoltPlanes", "BoltPlanes",
                "Plane per bolt. Z is the local wall normal, so holds sit flush and point the right way.",
                GH_ParamAccess.list);
            pManager.AddCircleParameter("BoltCircles", "BoltCircles",
                "Circle per bolt, for drawing / CNC layouts.",
                GH_ParamAccess.list);
            pManager.AddBrepParameter("HoleCutters", "HoleCutters",
                "Solid cylinders per bolt, only if MakeHoleCutters is True. " +
                "Boolean Difference these from a Brep version of ThickWall for real drilled holes.",
                GH_ParamAccess.list);
            pManager.AddCurveParameter("ScaffoldLines", "ScaffoldLines",
                "Struts, rails and braces filling the gap behind any part of the wall that moved off Srf.",
                GH_ParamAccess.list);
            pManager.AddBrepParameter("ScaffoldPipes", "ScaffoldPipes",
                "ScaffoldLines piped, only if MakePipes is True.",
                GH_ParamAccess.list);
            pManager.AddPointParameter("OffsetPts", "OffsetPts",
                "The displaced facet grid points, row by row.",
                GH_ParamAccess.list);
            pManager.AddTextParameter("Info", "Info",
                "Text summary. Wire to a Panel to sanity check counts.",
                GH_ParamAccess.item);
        }

        /// <summary>
        /// Settings shared by both solve paths. FlipSign is +1 or -1, derived from FlipNormal, and
        /// multiplies every push along a normal, including the inner skin, bolt planes and cutters.
        /// </summary>
        private sealed class Ctx
        {
            public double UPct, VPct;
            public bool FlipNormal;
            public int FeatureCount;
            public double FeatureRadius, FeatureDepth, LeanChance;
            public double FeatureSpacing, CornerMargin, Jitter;
            public bool KeepEdges;
            public int Seed;
            public double FlipSign;
            public double BoltSpacing;
            public int MaxBolts;
            public bool MakeCutters;
            public double BoltRadius, Thickness, MinOffset;
            public bool MakePipes;
            public double ScaffoldTube;
        }

        /// <summary>
        /// Output bundle filled by one solve path. The lists are created empty and filled in place;
        /// OffsetPts is replaced wholesale. Faceted and Thick stay null when a path returns early,
        /// and SolveInstance then leaves those outputs unset.
        /// </summary>
        private sealed class Result
        {
            public Mesh Faceted;
            public Mesh Thick;
            public readonly List<Point3d> BoltPts = new List<Point3d>();
            public readonly List<Plane> BoltPlanes = new List<Plane>();
            public readonly List<Circle> BoltCircles = new List<Circle>();
            public readonly List<Brep> HoleCutters = new List<Brep>();
            public readonly List<Curve> ScaffoldLines = new List<Curve>();
            public readonly List<Brep> ScaffoldPipes = new List<Brep>();
            public List<Point3d> OffsetPts = new List<Point3d>();
            public string Info = "";
        }

        /// <summary>
        /// One placed feature: C centre, D depth magnitude, S sign (+1 out, -1 in), R radius, Lean
        /// marks the lean shape, A is the lean axis. Only SolveUv fills B, a second tangent used by
        /// its lean falloff.
        /// </summary>
        private sealed class Feature
        {
            public Point3d C;
            public double D, S, R;
            public bool Lean;
            public Vector3d A, B;
        }

        /// <summary>
        /// A triangle of the undisplaced welded mesh. Cyc holds its vertex indices, P copies its
        /// three original points, and BB is an axis-aligned box that lets Locate skip far triangles
        /// cheaply.
        /// </summary>
        private sealed class TriData
        {
            public int[] Cyc;
            public Point3d[] P;
            public double[] BB; // minX,maxX,minY,maxY,minZ,maxZ
        }

        /// <summary>
        /// Per-face frame at the middle of the face's parameter domain. Fn is the unit normal, Up
        /// is world Z projected into the tangent plane, and Along is Up crossed with Fn, giving the
        /// bolt rows their horizontal direction.
        /// </summary>
        private sealed class FrameData
        {
            public Point3d C;
            public Vector3d Fn, Up, Along;
        }

        /// <summary>
        /// Reads inputs, builds the Ctx, dispatches to one solve path and publishes the Result; no
        /// geometry is made here.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Brep brep = null;
            DA.GetData(0, ref brep);

            // Only the seed comes from an input; every other setting is fixed at these values and
            // passed on through Ctx.
            double _uPct = 18.0;
            double _vPct = 30.0;
            bool _flip = false;
            int _featCount = 6;
            double _featRad = 3.5;
            double _featDep = 2.6;
            double _lean = 0.4;
            double _featSpace = 4.0;
            double _cornerM = 1.5;
            double _jit = 0.0;
            bool _keepE = true;
            int _seed = 7;

            int tSeed = 0;
            if (DA.GetData(1, ref tSeed)) _seed = tSeed;
            // Seed 0 is mapped to 7, so wiring 0 gives the same wall as leaving Seed empty.
            if (_seed == 0) _seed = 7;

            double _bSp = 1.0;
            int _maxB = 400;
            bool _mkCut = true;
            double _bRad = 0.05;
            double _thick = 0.06;
            double _minOff = 0.15;
            bool _mkPipes = false;
            double _scTube = 0.05;

            // CornerMargin and MinOffset are clamped to non-negative here; the remaining clamps
            // happen inside each solve path.
            var ctx = new Ctx
            {
                UPct = _uPct, VPct = _vPct, FlipNormal = _flip,
                FeatureCount = _featCount, FeatureRadius = _featRad,
                FeatureDepth = _featDep, LeanChance = _lean,
                FeatureSpacing = _featSpace, CornerMargin = Math.Max(0.0, _cornerM),
                Jitter = _jit, KeepEdges = _keepE, Seed = _seed,
                FlipSign = _flip ? -1.0 : 1.0,
                BoltSpacing = _bSp, MaxBolts = _maxB,
                MakeCutters = _mkCut, BoltRadius = _bRad,
                Thickness = _thick, MinOffset = Math.Max(0.0, _minOff),
                MakePipes = _mkPipes, ScaffoldTube = _scTube,
            };

            var res = new Result();

            Surface surface = null;
            Brep srfBrep = null;
            if (brep != null)
            {
                // A single face that reports IsSurface goes to the UV grid path using its
                // underlying surface; any other Brep, including a multi-face one, is kept whole
                // for SolvePoly.
                if (brep.Faces.Count == 1 && brep.Faces[0].IsSurface)
                    surface = brep.Faces[0].UnderlyingSurface();
                else
                    srfBrep = brep;
            }

            // surface is null here only when no Brep arrived, because every non-null Brep sets one
            // of the two variables above.
            if (srfBrep != null)
                SolvePoly(srfBrep, ctx, res);
            else if (surface == null)
                res.Info = "No surface. Wire one flat surface into Srf.";
            else
                SolveUv(surface, brep, ctx, res);

            // Meshes are set only when present, so an early return leaves those outputs empty. The
            // lists are always set, possibly empty, and Info is always set.
            if (res.Faceted != null) DA.SetData(0, res.Faceted);
            if (res.Thick != null) DA.SetData(1, res.Thick);
            DA.SetDataList(2, res.BoltPts);
            DA.SetDataList(3, res.BoltPlanes);
            DA.SetDataList(4, res.BoltCircles);
            DA.SetDataList(5, res.HoleCutters);
            DA.SetDataList(6, res.ScaffoldLines);
            DA.SetDataList(7, res.ScaffoldPipes);
            DA.SetDataList(8, res.OffsetPts);
            DA.SetData(9, res.Info);
        }

        /// <summary>
        /// Welded-mesh path. It meshes the whole Brep into one mesh, works out a push direction and
        /// length multiplier per vertex, finds the rim loops and the top rim, places features at
        /// shuffled vertices, fades them near folds, and displaces. The displaced points then feed
        /// the skin, the thick shell, bolts found through per-face frames and Locate, and the
        /// scaffold. Vertex indices from the welded mesh stay aligned across every list and mesh
        /// built here.
        /// </summary>
        private void SolvePoly(
            Brep brep, Ctx c, Result res)
        {
            // Both percentages feed the per-face division counts below; zero or negative values
            // would leave no meaningful panel size, so the path stops with a message.
            if (c.UPct <= 0.0 || c.VPct <= 0.0)
            {
                res.Info = "UDivPct and VDivPct must be above 0.";
                return;
            }

            // Clamps: 0 to 40 features, lean chance 0 to 1, radius at least 0.01, and depth,
            // spacing, jitter and thickness at least 0.
            int featCount = Math.Max(0, Math.Min(40, c.FeatureCount));
            double lean = Math.Max(0.0, Math.Min(1.0, c.LeanChance));
            double featSpace = Math.Max(0.0, c.FeatureSpacing);
            double featR = Math.Max(0.01, c.FeatureRadius);
            double featD = Math.Max(0.0, c.FeatureDepth);
            double jit = Math.Max(0.0, c.Jitter);
            double thickT = Math.Max(0.0, c.Thickness);

            // The draw order matters for reproducibility: vertex shuffle, then per-candidate
            // feature draws, then per-vertex jitter. Reordering any of these changes the wall
            // produced by a given seed.
            var rng = new Random(c.Seed);
            var warns = new List<string>();

            double totalArea = 0.0;
            double weightedUPct = 0.0;
            double weightedVPct = 0.0;
            // Derives one target panel size as an area-weighted mean of each face's panel size.
            // For example, a face 10 wide with UPct 18 gives 1.8, rounded to 2 divisions, so 5
            // units per panel, weighted by that face's area.
            foreach (BrepFace face in brep.Faces)
            {
                double a = 0.0;
                // A face whose area cannot be computed counts as zero, so it adds nothing to
                // either the total area or the weighted sums.
                try
                {
                    AreaMassProperties ap = AreaMassProperties.Compute(face);
                    if (ap != null) a = ap.Area;
                }
                catch { a = 0.0; }

                Surface su = face.UnderlyingSurface();
                Interval uD = su.Domain(0);
                Interval vD = su.Domain(1);
                // Width and height are straight chords between corners of the underlying surface's
                // full domain, so trimming and curvature are ignored.
                Point3d p00 = su.PointAt(uD.Min, vD.Min);
                Point3d p10 = su.PointAt(uD.Max, vD.Min);
                Point3d p01 = su.PointAt(uD.Min, vD.Max);
                double wU = p00.DistanceTo(p10);
                double wV = p00.DistanceTo(p01);
                totalArea += a;

                // Divisions are rounded half-to-even and then held between 1 and 80 per direction.
                int du = Clamp(PyRoundInt(wU * c.UPct / 100.0), 1, 80);
                int dv = Clamp(PyRoundInt(wV * c.VPct / 100.0), 1, 80);
                weightedUPct += a * (wU / du);
                weightedVPct += a * (wV / dv);
            }

            double uPct;
            double vPct;
            // With no usable area, both sizes fall back to 1.0 model unit.
            if (totalArea > 1e-9)
            {
                uPct = weightedUPct / totalArea;
                vPct = weightedVPct / totalArea;
            }
            else
            {
                uPct = 1.0;
                vPct = 1.0;
            }

            // The meshing edge is the larger of the two mean panel sizes, with a floor of 1e-6 so
            // the meshing parameters never get zero.
            double meshEdge = Math.Max(Math.Max(uPct, vPct), 1e-6);
            if (totalArea > 0.0 && uPct * vPct > 0.0)
            {
                // Estimates two triangles per uPct by vPct cell. For example, area 400 with 0.1 by
                // 0.1 cells gives 80000, so the edge is multiplied by sqrt(4)=2 and the estimate
                // drops to about 20000.
                double estFacets = 2.0 * totalArea / (uPct * vPct);
                if (estFacets > 20000.0)
                {
                    meshEdge *= Math.Sqrt(estFacets / 20000.0);
                    warns.Add(string.Format(Inv,
                        "Facet estimate was {0:0}, over the 20000 safety cap: meshing edge lengthened to {1:0.00}.",
                        estFacets, meshEdge));
                }
            }

            // ONE welded mesh over the whole wall. Jagged seams off so the
            // shared rim verts stay shared, SimplePlanes off so flat faces
            // are meshed at the same edge length as the rest.
            var mp = MeshingParameters.Default;
            // The minimum edge is set to 15% of the maximum edge.
            mp.MaximumEdgeLength = meshEdge;
            mp.MinimumEdgeLength = meshEdge * 0.15;
            mp.JaggedSeams = false;
            mp.SimplePlanes = false;
            // A null or empty result from meshing ends the path with only the Info message set.
            Mesh[] bpieces = Mesh.CreateFromBrep(brep, mp);
            if (bpieces == null || bpieces.Length == 0)
            {
                res.Info = "Polysurface input could not be meshed.";
                return;
            }

            var bwork = new Mesh();
            // The per-face meshes are appended, then identical vertices are merged while ignoring
            // normals and other vertex data, so coincident seam points become one vertex. Compact
            // then drops anything left unused.
            foreach (Mesh pm in bpieces) bwork.Append(pm);

            bwork.Vertices.CombineIdentical(true, true);
            bwork.Compact();
            try
            {
                // A failed conversion is swallowed and quads can remain, which is why the face
                // arrays below keep three or four indices.
                bwork.Faces.ConvertQuadsToTriangles();
            }
            catch
            {
            }
            bwork.Normals.ComputeNormals();

            // origPts is the undisplaced position of each welded vertex. Its index is the vertex
            // id used in every later list, in the skin and in the outer half of the thick shell.
            int bNum = bwork.Vertices.Count;
            var origPts = new List<Point3d>(bNum);
            for (int i = 0; i < bNum; i++) origPts.Add(new Point3d(bwork.Vertices[i]));

            // Unit vertex normals, Z up where the mesh gives none.
            var vNormals = new List<Vector3d>(bNum);
            // Zero-length normals become world Z before unitizing, so every later push has a
            // direction.
            for (int i = 0; i < bNum; i++)
            {
                Vector3f f = bwork.Normals[i];
                var nn = new Vector3d(f.X, f.Y, f.Z);
                if (nn.Length < 1e-9) nn = Vector3d.ZAxis;
                nn.Unitize();
                vNormals.Add(nn);
            }

            bwork.FaceNormals.ComputeFaceNormals();

            // Vertex-to-incident-face lookup, used only to find the most divergent face pair at
            // each vertex.
            var bfaces = new List<int>[bNum];
            for (int i = 0; i < bNum; i++) bfaces[i] = new List<int>();
            for (int fi = 0; fi < bwork.Faces.Count; fi++)
            {
                MeshFace bf = bwork.Faces[fi];
                bfaces[bf.A].Add(fi);
                bfaces[bf.B].Add(fi);
                bfaces[bf.C].Add(fi);
                if (bf.IsQuad) bfaces[bf.D].Add(fi);
            }

            // Push direction: bisector of the two most divergent incident
            // face normals, scaled by 1/cos so both faces move by the full
            // offset and the welded fold stays closed.
            var bU = new List<Vector3d>(bNum);
            var bMult = new List<double>(bNum);
            // For each vertex it keeps the incident face pair with the widest normal angle.
            // Bending over about 1 degree (0.017 rad) uses their bisector, with multiplier 1/cos
            // of the half-angle. Two faces at 90 degrees give cos 0.707 and multiplier 1.414, so
            // each face plane moves the full offset. Otherwise, or when cos is 0.2 or below, the
            // vertex normal is used with multiplier 1.
            for (int vi = 0; vi < bNum; vi++)
            {
                Vector3d fa = Vector3d.Zero, fb = Vector3d.Zero;
                double biggest = 0.0;
                List<int> incident = bfaces[vi];
                for (int x = 0; x < incident.Count; x++)
                {
                    for (int y = x + 1; y < incident.Count; y++)
                    {
                        Vector3f na = bwork.FaceNormals[incident[x]];
                        Vector3f nb = bwork.FaceNormals[incident[y]];
                        var ua = new Vector3d(na.X, na.Y, na.Z);
                        var ub = new Vector3d(nb.X, nb.Y, nb.Z);
                        double ang = Vector3d.VectorAngle(ua, ub);
                        if (ang > biggest)
                        {
                            biggest = ang;
                            fa = ua;
                            fb = ub;
                        }
                    }
                }

                if (biggest > 0.017
                    && fa.Length > 1e-9 && fb.Length > 1e-9)
                {
                    Vector3d bis = fa + fb;
                    if (bis.Length > 1e-9)
                    {
                        bis.Unitize();
                        double cos = bis * fa;
                        if (cos > 0.2)
                        {
                            bU.Add(bis);
                            bMult.Add(1.0 / cos);
                            continue;
                        }
                    }
                }

                bU.Add(vNormals[vi]);
                bMult.Add(1.0);
            }

            // Plain index arrays of every face, reused to rebuild the skin and shell with the same
            // topology after displacement.
            var bface = new List<int[]>();
            for (int fi = 0; fi < bwork.Faces.Count; fi++)
            {
                MeshFace bf = bwork.Faces[fi];
                bface.Add(bf.IsQuad
                    ? new int[] { bf.A, bf.B, bf.C, bf.D }
                    : new int[] { bf.A, bf.B, bf.C });
            }

            // Boundary loops: an edge used by a single face lies on the rim.
            var edgeCount = new Dictionary<long, int>();
            // Counts how many faces use each undirected edge; EdgeKey makes (a,b) and (b,a) the
            // same key, so a count of 1 marks a rim edge.
            foreach (int[] cyc in bface)
            {
                for (int i = 0; i < cyc.Length; i++)
                {
                    long ek = EdgeKey(cyc[i], cyc[(i + 1) % cyc.Length]);
                    int ec;
                    edgeCount.TryGetValue(ek, out ec);
                    edgeCount[ek] = ec + 1;
                }
            }
            // Adjacency made only from rim edges; its keys are exactly the rim vertices.
            var nxt = new Dictionary<int, List<int>>();
            foreach (KeyValuePair<long, int> kvE in edgeCount)
            {
                if (kvE.Value == 1)
                {
                    int ea = (int)(kvE.Key >> 32);
                    int eb = (int)(kvE.Key & 0xFFFFFFFFL);
                    List<int> la;
                    List<int> lb;
                    if (!nxt.TryGetValue(ea, out la))
                    {
                        la = new List<int>();
                        nxt[ea] = la;
                    }
                    if (!nxt.TryGetValue(eb, out lb))
                    {
                        lb = new List<int>();
                        nxt[eb] = lb;
                    }
                    la.Add(eb);
                    lb.Add(ea);
                }
            }
            var rimVerts = new HashSet<int>(nxt.Keys);
            var bloops = new List<List<int>>();
            var walked = new HashSet<int>();
            // Walks each rim loop by stepping to a neighbour other than the previous vertex. The
            // walk stops at a dead end, on returning to the start or on reaching a vertex already
            // walked. The bNum+2 size limit keeps a malformed rim from looping forever, and chains
            // shorter than two vertices are dropped.
            foreach (int start in nxt.Keys)
            {
                if (walked.Contains(start)) continue;
                var loop = new List<int> { start };
                walked.Add(start);
                int prev = -1;
                int cur = start;
                do
                {
                    int next = -1;
                    bool found = false;
                    foreach (int cand in nxt[cur])
                    {
                        if (cand != prev)
                        {
                            next = cand;
                            found = true;
                            break;
                        }
                    }
                    if (!found || next == start || walked.Contains(next)) break;
                    loop.Add(next);
                    walked.Add(next);
                    prev = cur;
                    cur = next;
                } while (loop.Count <= bNum + 2);
                if (loop.Count >= 2) bloops.Add(loop);
            }

            // Top rim = high side of each loop, in world Z: verts in the
            // upper half that sit no lower than their loop neighbours.
            var capOrig = new HashSet<int>();
            // Loops under three vertices are skipped. A vertex counts as top rim when it sits at
            // or above the loop's mid height and is no more than 0.05 below either loop neighbour.
            // For example, a loop spanning Z 0 to 3 has mid 1.5, so a vertex at 3 with neighbours
            // at 3 and 2.9 qualifies.
            foreach (List<int> bl in bloops)
            {
                if (bl.Count < 3) continue;
                double bmax = double.MinValue;
                double bmin = double.MaxValue;
                foreach (int bi in bl)
                {
                    Point3d bpt = origPts[bi];
                    double bz = bpt.Z;
                    if (bz > bmax) bmax = bz;
                    if (bz < bmin) bmin = bz;
                }
                double bmid = 0.5 * (bmax + bmin);

                for (int i = 0; i < bl.Count; i++)
                {
                    Point3d bpt = origPts[bl[i]];
                    double bz = bpt.Z;
                    if (bz < bmid) continue; // bottom rim: ground line
                    Point3d bpp = origPts[bl[(i - 1 + bl.Count) % bl.Count]];
                    Point3d bpn = origPts[bl[(i + 1) % bl.Count]];
                    double bzp = bpp.Z;
                    double bzn = bpn.Z;
                    if (bz >= bzp - 0.05 && bz >= bzn - 0.05) capOrig.Add(bl[i]);
                }
            }

            // With spacing 0 the gap between feature footprints falls back to half the radius.
            double spacInput = featSpace > 0 ? featSpace : 0.5 * featR;

            var featIdx = new List<int>();
            // Fisher-Yates shuffle of all vertex indices; candidate feature centres are tried in
            // this order until featCount are placed or the list runs out.
            for (int i = 0; i < bNum; i++) featIdx.Add(i);
            for (int i = featIdx.Count - 1; i > 0; i--)
            {
                int j = rng.Next(i + 1);
                int tmpV = featIdx[i];
                featIdx[i] = featIdx[j];
                featIdx[j] = tmpV;
            }

            var placed = new List<Feature>();
            var placedExtR = new List<double>();
            foreach (int oi in featIdx)
            {
                if (placed.Count >= featCount) break;
                Point3d P = origPts[oi];
                // Each candidate draws depth at 55 to 100% of FeatureDepth, an outward sign 75% of
                // the time, and radius at 70 to 130% of FeatureRadius; with radius 3.5 that is
                // 2.45 to 4.55. Draws happen even for candidates later rejected.
                double depthScale = featD * (0.55 + 0.45 * rng.NextDouble());
                double sign = rng.NextDouble() < 0.75 ? +1.0 : -1.0;
                double radius = featR * (0.7 + 0.6 * rng.NextDouble());
                // The first feature always leans when the lean chance is above 0; in that case no
                // lean draw is consumed. Lean features are forced outward and reserve twice their
                // radius for spacing.
                bool leanFlag = (placed.Count == 0 && lean > 0)
                                || (rng.NextDouble() < lean);
                if (leanFlag) sign = +1.0;
                double extR = leanFlag ? 2.0 * radius : radius;

                bool ok = true;
                // Candidate centres must be at least the sum of both reserved radii plus the gap
                // apart. For example, plain radii 3 and 3.5 with gap 4 need 10.5 units between
                // centres.
                for (int j = 0; j < placed.Count; j++)
                {
                    double dd = P.DistanceTo(placed[j].C);
                    if (dd < extR + placedExtR[j] + spacInput) { ok = false; break; }
                }
                if (!ok) continue;

                // Lean axis: world Z projected onto the tangent plane,
                // falling back to world Y, then to world X.
                Vector3d nrm = vNormals[oi];
                // The lean axis is world Z with its normal component removed, so on a vertical
                // wall it points straight up along the surface.
                Vector3d A = Vector3d.ZAxis - nrm * (nrm * Vector3d.ZAxis);
                if (A.Length < 1e-6)
                    A = Vector3d.YAxis - nrm * (nrm * Vector3d.YAxis);
                if (A.Length < 1e-6) A = Vector3d.XAxis;
                A.Unitize();

                placed.Add(new Feature
                {
                    C = P, D = depthScale, S = sign, R = radius,
                    Lean = leanFlag, A = A
                });
                placedExtR.Add(extR);
            }

            int fCount = placed.Count;
            int leanCount = 0;
            foreach (Feature pf in placed)
            {
                if (pf.Lean) leanCount++;
            }

            // Corner margin: fold edges are edges whose two faces differ
            // clearly in normal. Features fade out with a smoothstep
            // towards the nearest fold edge.
            double[] cornerScale = new double[bNum];
            // A scale of 1 means no fade; the scale stays 1 everywhere when CornerMargin is 0 or
            // no fold edges exist.
            for (int i = 0; i < bNum; i++) cornerScale[i] = 1.0;
            if (c.CornerMargin > 0.0)
            {
                // Face normals here come from each face's first three original points, so a quad
                // is judged by one of its triangles.
                var fnrm = new Vector3d[bface.Count];
                for (int fi = 0; fi < bface.Count; fi++)
                {
                    int[] cyc = bface[fi];
                    Point3d p0 = origPts[cyc[0]], p1 = origPts[cyc[1]], p2 = origPts[cyc[2]];
                    Vector3d fn = Vector3d.CrossProduct(p1 - p0, p2 - p0);
                    if (fn.Length > 1e-12) fn.Unitize();
                    fnrm[fi] = fn;
                }
                var bwEdge = new Dictionary<long, List<int>>();
                for (int fi = 0; fi < bface.Count; fi++)
                {
                    int[] cyc = bface[fi];
                    for (int i = 0; i < cyc.Length; i++)
                    {
                        long ek = EdgeKey(cyc[i], cyc[(i + 1) % cyc.Length]);
                        List<int> lst;
                        if (!bwEdge.TryGetValue(ek, out lst))
                        {
                            lst = new List<int>();
                            bwEdge[ek] = lst;
                        }
                        lst.Add(fi);
                    }
                }
                var foldSegs = new List<Point3d[]>();
                foreach (KeyValuePair<long, List<int>> kvE in bwEdge)
                {
                    // Only edges shared by exactly two faces can be folds; a normal dot below 0.94
                    // (roughly 20 degrees apart) marks one, and rim edges never do.
                    if (kvE.Value.Count == 2
                        && fnrm[kvE.Value[0]] * fnrm[kvE.Value[1]] < 0.94)
                    {
                        int ea = (int)(kvE.Key >> 32);
                        int eb = (int)(kvE.Key & 0xFFFFFFFFL);
                        foldSegs.Add(new Point3d[] { origPts[ea], origPts[eb] });
                    }
                }
                if (foldSegs.Count > 0)
                {
                    // Brute-force nearest distance from every vertex to every fold segment, so the
                    // cost grows with vertices times fold edges.
                    for (int vi = 0; vi < bNum; vi++)
                    {
                        Point3d P = origPts[vi];
                        double mind = 1e18;
                        foreach (Point3d[] sg in foldSegs)
                        {
                            double dx = sg[1].X - sg[0].X;
                            double dy = sg[1].Y - sg[0].Y;
                            double dz = sg[1].Z - sg[0].Z;
                            double wx = P.X - sg[0].X;
                            double wy = P.Y - sg[0].Y;
                            double wz = P.Z - sg[0].Z;
                            double d2 = dx * dx + dy * dy + dz * dz;
                            double tt = 0.0;
                            // Projection onto the segment is clamped to its ends; a zero-length
                            // segment keeps tt at 0 and measures to its first point.
                            if (d2 >= 1e-18)
                            {
                                tt = (wx * dx + wy * dy + wz * dz) / d2;
                                if (tt < 0.0) tt = 0.0;
                                if (tt > 1.0) tt = 1.0;
                            }
                            double d = wx - tt * dx;
                            double e = wy - tt * dy;
                            double f = wz - tt * dz;
                            double dist = Math.Sqrt(d * d + e * e + f * f);
                            if (dist < mind) mind = dist;
                        }
                        // Smoothstep fade inside the margin. With margin 1.5, a vertex 0.75 from a
                        // fold gives t 0.5 and scale 0.5, and a vertex on the fold gets scale 0,
                        // so features do not move fold lines.
                        if (mind < c.CornerMargin)
                        {
                            double tcz = mind / c.CornerMargin;
                            cornerScale[vi] = tcz * tcz * (3.0 - 2.0 * tcz);
                        }
                    }
                }
            }

            var displaced = new List<Point3d>(bNum);
            var offsetsF = new List<double>(bNum);
            // Sums every feature's contribution per vertex, fades it by cornerScale, adds jitter
            // and rim rules, then floors it at MinOffset before pushing the point.
            for (int vi = 0; vi < bNum; vi++)
            {
                Point3d P = origPts[vi];
                double posOff = 0.0;
                double leanOff = 0.0;
                foreach (Feature f in placed)
                {
                    Vector3d v = P - f.C;
                    // Lean shape: a is the position along the lean axis and r the distance from
                    // the axis line. Across the axis it falls off over twice the radius with
                    // exponent 0.75. Along the axis it is full at and above the centre, fades over
                    // one radius below it, and is zero further down, giving a bulge that carries
                    // on upward.
                    if (f.Lean)
                    {
                        double a = v * f.A;
                        double rx = v.X - f.A.X * a;
                        double ry = v.Y - f.A.Y * a;
                        double rz = v.Z - f.A.Z * a;
                        double r = Math.Sqrt(rx * rx + ry * ry + rz * rz);
                        double Ef = 2.0 * f.R;
                        double M = 0.0;
                        if (r < Ef)
                            M = Math.Pow(0.5 + 0.5 * Math.Cos(Math.PI * r / Ef), 0.75);
                        double A2;
                        if (a >= 0.0) A2 = 1.0;
                        else if (a > -f.R)
                            A2 = Math.Pow(0.5 + 0.5 * Math.Cos(Math.PI * (-a) / f.R), 1.5);
                        else A2 = 0.0;
                        leanOff += f.S * f.D * M * A2;
                    }
                    else
                    {
                        // Plain bulge: a raised cosine with exponent 1.5 inside the radius. At
                        // half the radius the cosine term gives 0.5, and 0.5^1.5 is about 0.354,
                        // so depth 2 moves that vertex about 0.71.
                        double d = v.Length;
                        if (d < f.R)
                        {
                            double w = 0.5 + 0.5 * Math.Cos(Math.PI * d / f.R);
                            w = Math.Pow(w, 1.5);
                            posOff += f.S * f.D * w;
                        }
                    }
                }

                // Overlapping leans are capped at the full depth so stacked lean features cannot
                // exceed FeatureDepth.
                if (leanOff > featD) leanOff = featD;
                if (cornerScale[vi] < 1.0)
                {
                    posOff *= cornerScale[vi];
                    leanOff *= cornerScale[vi];
                }
                double off = posOff + leanOff;
                // Offsets below 2% of the depth are zeroed so the feature tails do not tilt panels
                // that should stay flat.
                if (Math.Abs(off) < 0.02 * Math.Max(featD, 1e-9)) off = 0.0;

                bool isRim = rimVerts.Contains(vi);
                // Jitter is kept off rim vertices and scaled by cornerScale, so folds stay
                // undisturbed.
                if (jit > 0.0 && !isRim)
                    off += (rng.NextDouble() * 2.0 - 1.0) * jit * cornerScale[vi];
                // With KeepEdges, rim vertices keep only their faded lean offset if they are on
                // the top rim and zero otherwise, so bulges and jitter never move the rim.
                if (c.KeepEdges && isRim) off = capOrig.Contains(vi) ? leanOff : 0.0;

                // Every vertex ends at least MinOffset out, so negative dents shallower than the
                // floor are lifted to it.
                if (off < c.MinOffset) off = c.MinOffset;
                Vector3d uVec = bU[vi];
                // The push is the offset times the vertex's fold multiplier along its bisector or
                // normal, and FlipSign reverses the direction.
                double push = off * bMult[vi];
                displaced.Add(new Point3d(
                    P.X + uVec.X * push * c.FlipSign,
                    P.Y + uVec.Y * push * c.FlipSign,
                    P.Z + uVec.Z * push * c.FlipSign));
                // offsetsF keeps the offset before the fold multiplier; the scaffold test and the
                // Info maxima read it.
                offsetsF.Add(off);
            }

            res.OffsetPts = new List<Point3d>(displaced);

            // Faceted skin.
            var skin = new Mesh();
            // Vertex order equals the welded mesh's, so the saved face arrays can be reused
            // unchanged.
            foreach (Point3d pt in displaced) skin.Vertices.Add(pt);
            foreach (int[] cyc in bface)
            {
                if (cyc.Length == 4) skin.Faces.AddFace(cyc[0], cyc[1], cyc[2], cyc[3]);
                else skin.Faces.AddFace(cyc[0], cyc[1], cyc[2]);
            }
            try
            {
                skin.FaceNormals.ComputeFaceNormals();
                // Unwelding at 0.349 rad (about 20 degrees) splits vertices along creases so
                // normals show facets sharply; any failure leaves the mesh welded.
                skin.Unweld(0.349, false);
            }
            catch
            {
            }
            skin.Normals.ComputeNormals();
            skin.Compact();
            res.Faceted = skin;

            // Closed thick wall.
            var thickM = new Mesh();
            foreach (Point3d pt in displaced) thickM.Vertices.Add(pt);
            int innerBase = bNum;
            // Kept for the scaffold struts, which end on this inner skin.
            var innerPts = new List<Point3d>(bNum);
            for (int vi = 0; vi < bNum; vi++)
            {
                Point3d pt = displaced[vi];
                Vector3d nd = bU[vi];
                // The inner skin is set back by Thickness times the same fold multiplier along the
                // same direction, so the wall is equally thick across folds.
                double push2 = thickT * bMult[vi];
                innerPts.Add(new Point3d(
                    pt.X - nd.X * c.FlipSign * push2,
                    pt.Y - nd.Y * c.FlipSign * push2,
                    pt.Z - nd.Z * c.FlipSign * push2));
                thickM.Vertices.Add(innerPts[vi]);
            }
            foreach (int[] cyc in bface)
            {
                if (cyc.Length == 4) thickM.Faces.AddFace(cyc[0], cyc[1], cyc[2], cyc[3]);
                else thickM.Faces.AddFace(cyc[0], cyc[1], cyc[2]);

                // Reverse order so the inner faces normal flips outward.
                var inner = new List<int>();
                // Reversing the index order flips the inner face so its normal points away from
                // the front.
                for (int ii = cyc.Length - 1; ii >= 0; ii--) inner.Add(cyc[ii] + innerBase);
                if (inner.Count == 4)
                    thickM.Faces.AddFace(inner[0], inner[1], inner[2], inner[3]);
                else
                    thickM.Faces.AddFace(inner[0], inner[1], inner[2]);
            }
            // Side walls join each rim loop's front and inner vertices with two triangles per rim
            // edge; the shell closes only where the walked loops cover the rim.
            foreach (List<int> lp in bloops)
            {
                for (int lj = 0; lj < lp.Count; lj++)
                {
                    int li = lp[lj];
                    int lnx = lp[(lj + 1) % lp.Count];
                    int liO = li + innerBase;
                    int lnO = lnx + innerBase;
                    thickM.Faces.AddFace(li, lnx, lnO);
                    thickM.Faces.AddFace(li, lnO, liO);
                }
            }
            try
            {
                thickM.FaceNormals.ComputeFaceNormals();
                thickM.Unweld(0.349, false);
            }
            catch
            {
            }
            thickM.Normals.ComputeNormals();
            thickM.Compact();
            res.Thick = thickM;

            // Bolts: a staggered grid laid out in each face's frame and
            // projected onto the displaced skin.
            double docTol = DocTol();
            int hardcap = Math.Max(10, c.MaxBolts);
            double boltSp = c.BoltSpacing;
            if (boltSp <= 0.0) boltSp = 0.2;
            var tris = new List<TriData>();
            // Only triangles go into the lookup list, so a face left as a quad receives no bolts.
            foreach (int[] cyc in bface)
            {
                if (cyc.Length == 3)
                {
                    var bfp = new Point3d[] { origPts[cyc[0]], origPts[cyc[1]], origPts[cyc[2]] };
                    tris.Add(new TriData
                    {
                        Cyc = cyc,
                        P = bfp,
                        BB = new double[] {
                            Math.Min(bfp[0].X, Math.Min(bfp[1].X, bfp[2].X)),
                            Math.Max(bfp[0].X, Math.Max(bfp[1].X, bfp[2].X)),
                            Math.Min(bfp[0].Y, Math.Min(bfp[1].Y, bfp[2].Y)),
                            Math.Max(bfp[0].Y, Math.Max(bfp[1].Y, bfp[2].Y)),
                            Math.Min(bfp[0].Z, Math.Min(bfp[1].Z, bfp[2].Z)),
                            Math.Max(bfp[0].Z, Math.Max(bfp[1].Z, bfp[2].Z)),
                        },
                    });
                }
            }

            double totArea = 0.0;
            foreach (BrepFace bfc in brep.Faces)
            {
                try
                {
                    AreaMassProperties am = AreaMassProperties.Compute(bfc);
                    if (am != null) totArea += am.Area;
                }
                catch
                {
                }
            }
            double cellA = boltSp * boltSp;
            double cell = boltSp;
            string widened = "";
            // If area over cell area exceeds the cap, spacing is scaled by the square root of the
            // ratio. For example, area 100 at spacing 0.4 gives 625 cells over a cap of 400, so
            // the factor is 1.25 and the cell becomes 0.5, about 400 cells.
            double nFrom = totArea / Math.Max(cellA, 1e-9);
            if (nFrom > hardcap)
            {
                double fcb = Math.Sqrt(nFrom / hardcap);
                cell = boltSp * fcb;
                widened = string.Format(Inv,
                    " (spacing widened from {0:0.00} to fit MaxBolts {1})",
                    boltSp, hardcap);
            }

            var wallFrames = new List<FrameData>();
            // One frame per Brep face, built from the underlying surface at its domain centre; the
            // same index order as brep.Faces lets the largest-face search below pick its frame.
            foreach (BrepFace wf in brep.Faces)
            {
                Surface wsrf = wf.UnderlyingSurface();
                Interval wu = wsrf.Domain(0);
                Interval wv = wsrf.Domain(1);
                double wmu = 0.5 * (wu.Min + wu.Max);
                double wmv = 0.5 * (wv.Min + wv.Max);
                Point3d wc = wsrf.PointAt(wmu, wmv);
                Vector3d wn = wsrf.NormalAt(wmu, wmv);
                if (wn.Length < 1e-9) wn = Vector3d.ZAxis;
                wn.Unitize();
                // Up is world Z projected into the face plane, with world Y as the fallback when
                // the face is horizontal.
                Vector3d wup = Vector3d.ZAxis - wn * (wn * Vector3d.ZAxis);
                if (wup.Length < 1e-6)
                    wup = Vector3d.YAxis - wn * (wn * Vector3d.YAxis);
                wup.Unitize();
                Vector3d wal = Vector3d.CrossProduct(wup, wn);
                wal.Unitize();
                wallFrames.Add(new FrameData { C = wc, Fn = wn, Up = wup, Along = wal });
            }

            // Along axis of the largest face. Faces running parallel to it
            // share one grid, phased to the wall's bounding box corner.
            Vector3d alongForFit = Vector3d.Unset;
            // Finds the Along direction of the largest face by area. Frames whose Along is within
            // |dot| 0.9 of it lay columns from the Brep bounding box corner, so adjacent parallel
            // faces share one column phase.
            bool haveFit = false;
            double bestArea = -1.0;
            int bfIdx = 0;
            foreach (BrepFace bfc in brep.Faces)
            {
                double aC = 0.0;
                try
                {
                    AreaMassProperties am = AreaMassProperties.Compute(bfc);
                    if (am != null) aC = am.Area;
                }
                catch
                {
                    aC = 0.0;
                }
                if (aC > bestArea)
                {
                    bestArea = aC;
                    alongForFit = wallFrames[bfIdx].Along;
                    haveFit = true;
                }
                bfIdx++;
            }

            BoundingBox dbb = brep.GetBoundingBox(true);
            var wallCorner = dbb.Min;
            Brep protoCutter = null;
            // One cylinder of radius BoltRadius and height Thickness+0.04, standing on world XY;
            // each bolt duplicates it and moves it onto its own plane.
            if (c.MakeCutters)
            {
                var cyl = new Cylinder(new Circle(Plane.WorldXY, c.BoltRadius), thickT + 0.04);
                protoCutter = cyl.ToBrep(true, true);
            }

            // Bolt positions rounded to 0.01 are remembered so overlapping face frames do not emit
            // the same bolt twice.
            var seenKeys = new HashSet<(double, double, double)>();

            // Places a candidate point from the undisplaced face plane onto the displaced skin.
            // Locate gives barycentric weights in an original triangle, and the same weights
            // applied to the displaced corners give the bolt point. A point is marked seen only
            // after Locate succeeds.
            void EmitBolt(Point3d pt)
            {
                var key = (Math.Round(pt.X, 2), Math.Round(pt.Y, 2), Math.Round(pt.Z, 2));
                if (seenKeys.Contains(key)) return;

                double bu, bv, bw;
                int[] cyc;
                if (!Locate(tris, pt, out bu, out bv, out bw, out cyc)) return;
                seenKeys.Add(key);

                int ci = cyc[0];
                int cj = cyc[1];
                int ck = cyc[2];
                var P = new Point3d(
                    bu * displaced[ci].X + bv * displaced[cj].X + bw * displaced[ck].X,
                    bu * displaced[ci].Y + bv * displaced[cj].Y + bw * displaced[ck].Y,
                    bu * displaced[ci].Z + bv * displaced[cj].Z + bw * displaced[ck].Z);

                // The facet normal comes from the displaced triangle; a degenerate facet gets no
                // bolt. It is flipped to agree with the summed vertex normals.
                Vector3d fn = Vector3d.CrossProduct(displaced[cj] - displaced[ci], displaced[ck] - displaced[ci]);
                if (fn.Length < 1e-12) return;
                fn.Unitize();
                Vector3d avgNormal = vNormals[ci] + vNormals[cj] + vNormals[ck];
                if (avgNormal.Length > 1e-12 && fn * avgNormal < 0.0) fn = -fn;

                Vector3d nrmA = fn * c.FlipSign;
                Vector3d along0 = displaced[cj] - displaced[ci];
                // The plane X axis is the first triangle edge with its normal part removed,
                // falling back to Y crossed with the normal, then world X.
                Vector3d along = along0 - nrmA * (along0 * nrmA);
                if (along.Length < 1e-9)
                    along = Vector3d.CrossProduct(Vector3d.YAxis, nrmA);
                if (along.Length < 1e-9) along = Vector3d.XAxis;
                along.Unitize();

                // The Plane constructor sets its own axes; they are replaced so X follows the
                // facet edge and Y completes a right-handed frame with the normal.
                var pln = new Plane(P, nrmA);
                pln.XAxis = along;
                pln.YAxis = Vector3d.CrossProduct(nrmA, along);

                res.BoltPts.Add(P);
                res.BoltPlanes.Add(pln);
                res.BoltCircles.Add(new Circle(pln, c.BoltRadius));

                if (c.MakeCutters && protoCutter != null)
                {
                    // The cutter starts Thickness+0.02 behind the bolt and is Thickness+0.04 long.
                    // With Thickness 0.06 it runs from 0.08 behind to 0.02 in front, passing
                    // through both skins.
                    var cPt = new Point3d(
                        P.X - nrmA.X * (thickT + 0.02),
                        P.Y - nrmA.Y * (thickT + 0.02),
                        P.Z - nrmA.Z * (thickT + 0.02));
                    var cPln = new Plane(cPt, nrmA);
                    cPln.XAxis = pln.XAxis;
                    cPln.YAxis = pln.YAxis;
                    Brep cutter = (Brep)protoCutter.Duplicate();
                    cutter.Transform(Transform.PlaneToPlane(Plane.WorldXY, cPln));
                    res.HoleCutters.Add(cutter);
                }
            }

            // For each face frame, gathers the extents of its triangles, builds rows, then lays
            // columns and emits bolts.
            foreach (FrameData fr in wallFrames)
            {
                Point3d fC = fr.C;
                Vector3d fNm = fr.Fn;
                Vector3d fUp = fr.Up;
                Vector3d fAlong = fr.Along;

                // Tri extents in this frame, for bucketing.
                double exLo = 1e18, exHi = -1e18;
                double eyLo = 1e18, eyHi = -1e18;
                // A triangle belongs to the frame when its centroid is within 0.08 of the face
                // plane and its normal is within |dot| 0.8 of the frame normal; its corners widen
                // the along/up extents.
                foreach (TriData t in tris)
                {
                    var ctr = new Point3d(
                        (t.P[0].X + t.P[1].X + t.P[2].X) / 3.0,
                        (t.P[0].Y + t.P[1].Y + t.P[2].Y) / 3.0,
                        (t.P[0].Z + t.P[1].Z + t.P[2].Z) / 3.0);
                    if (Math.Abs((ctr - fC) * fNm) > 0.08) continue;
                    Vector3d tn = Vector3d.CrossProduct(t.P[1] - t.P[0], t.P[2] - t.P[0]);
                    if (tn.Length < 1e-12) continue;
                    tn.Unitize();
                    if (Math.Abs(tn * fNm) < 0.8) continue;
                    foreach (Point3d vv in t.P)
                    {
                        double dx = (vv - fC) * fAlong;
                        double dy = (vv - fC) * fUp;
                        if (dx < exLo) exLo = dx;
                        if (dx > exHi) exHi = dx;
                        if (dy < eyLo) eyLo = dy;
                        if (dy > eyHi) eyHi = dy;
                    }
                }
                // A frame with no matching triangles is skipped.
                if (exLo > exHi) continue;

                var rows = new List<KeyValuePair<double, int>>();
                // On faces whose Up is mostly vertical, rows sit at world heights (u+0.5)*cell, so
                // rows line up across faces. For example, with cell 1 and a face spanning Z 0.1 to
                // 3.0, centres 0.5, 1.5 and 2.5 survive the 0.2-cell margin and 3.5 does not.
                if (fUp.Z > 0.5)
                {
                    // Phase rows to world Z so rows line up across faces.
                    double zLo = fC.Z + eyLo * fUp.Z;
                    double zHi = fC.Z + eyHi * fUp.Z;
                    int iLo = (int)Math.Floor(zLo / cell);
                    int iHi = (int)Math.Floor(zHi / cell);
                    for (int u = iLo; u <= iHi; u++)
                    {
                        double zz = (u + 0.5) * cell;
                        if (zz < zLo + 0.2 * cell || zz > zHi - 0.2 * cell) continue;
                        // The stored key is the distance along Up from the frame centre that
                        // reaches height zz; the value is the world row index used for staggering.
                        rows.Add(new KeyValuePair<double, int>((zz - fC.Z) / fUp.Z, u));
                    }
                }
                else
                {
                    // Other faces start rows half a cell above their lowest extent and stop 0.2
                    // cell short of the top.
                    int q = 0;
                    while (true)
                    {
                        double uv = eyLo + (q + 0.5) * cell;
                        if (uv > eyHi - 0.2 * cell) break;
                        rows.Add(new KeyValuePair<double, int>(uv, q));
                        q++;
                    }
                }

                bool byZ = haveFit && Math.Abs(fAlong * alongForFit) > 0.9;
                double axLo = (fC - wallCorner) * fAlong;
                foreach (KeyValuePair<double, int> rw in rows)
                {
                    double dv = rw.Key;
                    int rowIdx = rw.Value;
                    // Odd rows shift half a cell along; a negative odd index gives -1 from %,
                    // which still counts as odd.
                    double rowOff = (rowIdx % 2 != 0) ? 0.5 * cell : 0.0;

                    if (byZ)
                    {
                        // Column centres sit at (u+0.5)*cell from the wall corner measured along
                        // Along, converted back to frame coordinates; the index range is padded by
                        // one each side, and the 0.2-cell margin trims the ends.
                        int uLow = (int)Math.Floor((axLo + exLo) / cell) - 1;
                        int uHigh = (int)Math.Floor((axLo + exHi) / cell) + 1;
                        for (int u = uLow; u <= uHigh; u++)
                        {
                            double aa = (u + 0.5) * cell + rowOff - axLo;
                            if (aa < exLo + 0.2 * cell || aa > exHi - 0.2 * cell) continue;
                            EmitBolt(new Point3d(
                                fC.X + fAlong.X * aa + fUp.X * dv,
                                fC.Y + fAlong.Y * aa + fUp.Y * dv,
                                fC.Z + fAlong.Z * aa + fUp.Z * dv));
                        }
                    }
                    else
                    {
                        // Faces not sharing the main direction start columns half a cell in from
                        // their own lowest extent.
                        int p = 0;
                        while (true)
                        {
                            double aa = exLo + (p + 0.5) * cell + rowOff;
                            if (aa > exHi - 0.2 * cell) break;
                            EmitBolt(new Point3d(
                                fC.X + fAlong.X * aa + fUp.X * dv,
                                fC.Y + fAlong.Y * aa + fUp.Y * dv,
                                fC.Z + fAlong.Z * aa + fUp.Z * dv));
                            p++;
                        }
                    }
                }
            }

            // Scaffold: a strut per moved vertex from the original surface
            // to the inner skin, plus every mesh edge on the original surface.
            var scaffold = new List<int>();
            // A vertex gets a strut when its offset exceeds the model tolerance; with MinOffset
            // above the tolerance every vertex qualifies.
            for (int vi = 0; vi < bNum; vi++)
            {
                if (offsetsF[vi] > docTol) scaffold.Add(vi);
            }
            if (scaffold.Count > 0)
            {
                foreach (int v0 in scaffold)
                {
                    // Struts run from the original surface point to the matching inner skin point,
                    // spanning the gap behind the wall.
                    res.ScaffoldLines.Add(new LineCurve(origPts[v0], innerPts[v0]));
                }
                // Every welded-mesh edge, interior and rim alike, is added as a line on the
                // original undisplaced surface.
                foreach (KeyValuePair<long, int> kvE in edgeCount)
                {
                    int ea = (int)(kvE.Key >> 32);
                    int eb = (int)(kvE.Key & 0xFFFFFFFFL);
                    res.ScaffoldLines.Add(new LineCurve(origPts[ea], origPts[eb]));
                }

                // Piping is skipped above 300 lines to bound the time spent; the skip is reported
                // in the notes.
                bool skipPipes = c.MakePipes && res.ScaffoldLines.Count > 300;
                if (c.MakePipes && c.ScaffoldTube > 0.0 && !skipPipes)
                {
                    foreach (Curve scc in res.ScaffoldLines)
                    {
                        try
                        {
                            // Each line is piped at ScaffoldTube radius with round caps and the
                            // document tolerance; a failing line is skipped without stopping the
                            // rest.
                            Brep[] pp = Brep.CreatePipe(
                                scc, c.ScaffoldTube, false,
                                PipeCapMode.Round, true, docTol, 0.1);
                            if (pp != null) res.ScaffoldPipes.AddRange(pp);
                        }
                        catch
                        {
                        }
                    }
                }
                if (skipPipes)
                {
                    warns.Add(string.Format(Inv,
                        "MakePipes was on but there are {0} scaffold lines, over the 300 cap. Piping skipped.",
                        res.ScaffoldLines.Count));
                }
            }

            if (c.FlipSign < 0.0)
            {
                warns.Add("FlipNormal is on: offsets grow against the brep normals.");
            }
            warns.Add(string.Format(Inv,
                "Polysurface input: {0} face(s) meshed as ONE welded wall ({1} facets). Features and facets run across the face seams, so the wall cannot disconnect between surfaces. Bolts run on a staggered grid across each face at the BoltSpacing input, widened only if MaxBolts bites.",
                brep.Faces.Count, bface.Count));

            // Largest stored offset over all vertices, before fold multipliers.
            double eMax = offsetsF.Count > 0 ? offsetsF[0] : 0.0;
            foreach (double eo in offsetsF) { if (eo > eMax) eMax = eo; }
            double rimMax = 0.0;
            // Largest offset among top-rim vertices; stays 0 when none were found.
            if (capOrig.Count > 0)
            {
                rimMax = double.NegativeInfinity;
                foreach (int pv in capOrig) rimMax = Math.Max(rimMax, offsetsF[pv]);
            }
            // The placeholder numbers are not in reading order; {16} is rimMax and {4} is the
            // footprint gap, so edits must keep the argument list in step.
            string rmsg = string.Format(Inv,
                "Polysurface wall: {0} brep face(s), {1} facets, one welded mesh\nFeatures: {2} bulges ({3} placed with {4:0.00} flat gap between footprints, {5} lean out to the top), radius about {6:0.00}, depth up to {7:0.00}, flat elsewhere\nMoved points: {8} of {9}, max offset {10}\nTop rim max lean: {16:0.00}\nBolts: {11} (staggered grid, spacing {12:0.00}{13})\nHole cutters built: {14}\nScaffold lines: {15}\nNote: ThickWall is a closed mesh. For drilled fabrication, convert it to a Brep, set MakeHoleCutters True, and Boolean Difference HoleCutters.",
                brep.Faces.Count, bface.Count, featCount, fCount, spacInput,
                leanCount, c.FeatureRadius, c.FeatureDepth, scaffold.Count, bNum,
                PyStr(eMax), res.BoltPts.Count, cell, widened,
                res.HoleCutters.Count, res.ScaffoldLines.Count, rimMax);
            if (c.CornerMargin > 0.0)
            {
                rmsg += string.Format(Inv,
                    "\nCorners: features fade out within {0:0.00} of fold corners, which stay flat.",
                    c.CornerMargin);
            }
            if (warns.Count > 0)
            {
                rmsg += "\nNotes:\n- " + string.Join("\n- ", warns);
            }
            // The TrialBuild notice is appended whenever TrialBuild.IsTrial is true.
            if (TrialBuild.IsTrial)
            {
                rmsg += "\n" + TrialBuild.Notice;
            }
            res.Info = rmsg;
        }

        /// <summary>
        /// Finds the original triangle nearest to a point and returns its barycentric weights.
        /// Triangles whose box, padded by 0.6, misses the point are skipped. The point is projected
        /// into each triangle's plane through a 2x2 Gram system, and weights down to -0.02 are
        /// accepted so points on shared edges still land. The closest projection wins, and a best
        /// distance over 1.0 counts as a miss. For example, the midpoint of edge a-b gives weights
        /// 0.5, 0.5 and 0.
        /// </summary>
        private static bool Locate(
            List<TriData> tris, Point3d pt,
            out double bu, out double bv, out double bw, out int[] cyc)
        {
            bu = 0.0; bv = 0.0; bw = 0.0; cyc = null;
            double bestD = 1e18;
            bool hit = false;
            foreach (TriData t in tris)
            {
                double[] BB = t.BB;
                if (pt.X < BB[0] - 0.6 || pt.X > BB[1] + 0.6
                    || pt.Y < BB[2] - 0.6 || pt.Y > BB[3] + 0.6
                    || pt.Z < BB[4] - 0.6 || pt.Z > BB[5] + 0.6) continue;
                Point3d a = t.P[0], b = t.P[1], cc = t.P[2];
                Vector3d v = b - a, w = cc - a, q = pt - a;
                double vv = v * v, vw = v * w, ww = w * w;
                double qv = q * v, qw = q * w;
                // A zero determinant means a degenerate triangle, which is skipped.
                double den = vv * ww - vw * vw;
                if (Math.Abs(den) < 1e-14) continue;
                double bb = (ww * qv - vw * qw) / den;
                double cc2 = (vv * qw - vw * qv) / den;
                double aa = 1.0 - bb - cc2;
                if (aa < -0.02 || bb < -0.02 || cc2 < -0.02) continue;
                Point3d cart = new Point3d(
                    aa * a.X + bb * b.X + cc2 * cc.X,
                    aa * a.Y + bb * b.Y + cc2 * cc.Y,
                    aa * a.Z + bb * b.Z + cc2 * cc.Z);
                double dist = pt.DistanceTo(cart);
                if (dist < bestD)
                {
                    bestD = dist;
                    bu = aa; bv = bb; bw = cc2;
                    cyc = t.Cyc;
                    hit = true;
                }
            }
            if (!hit || bestD > 1.0) { cyc = null; return false; }
            return true;
        }

        /// <summary>
        /// UV grid path. It samples a (uDiv+1) by (vDiv+1) grid row by row, v outer and u inner, so
        /// point (i,j) has index i*cols+j. Features are picked at random parameters, grid points
        /// move along surface normals, and grid cells split into two triangles for skin and shell.
        /// Bolts are laid in normalized grid coordinates and placed through InterpOnCell, and the
        /// scaffold follows the grid lines.
        /// </summary>
        private void SolveUv(
            Surface surface, Brep srfBrep,
            Ctx c, Result res)
        {
            // Both percentages set the division counts below; zero or negative values stop the
            // path with a message.
            if (c.UPct <= 0.0 || c.VPct <= 0.0)
            {
                res.Info = "UDivPct and VDivPct must be above 0.";
                return;
            }

            Interval uDom = surface.Domain(0);
            Interval vDom = surface.Domain(1);
            Point3d p00 = surface.PointAt(uDom.Min, vDom.Min);
            Point3d p10 = surface.PointAt(uDom.Max, vDom.Min);
            Point3d p01 = surface.PointAt(uDom.Min, vDom.Max);
            double approxWidth = p00.DistanceTo(p10);
            double approxHeight = p00.DistanceTo(p01);

            // Divisions come from chord sizes times percentages, rounded half-to-even. For
            // example, width 10 at 18% gives 1.8, so 2; height 5 at 30% gives 1.5, also 2.
            int divU = PyRoundInt(approxWidth * c.UPct / 100.0);
            int divV = PyRoundInt(approxHeight * c.VPct / 100.0);
            // The flag records a clamp so the warnings can report it; the counts are then held
            // between 1 and 80.
            bool clamped = divU < 1 || divV < 1 || divU > 80 || divV > 80;
            int uDiv = Clamp(divU, 1, 80);
            int vDiv = Clamp(divV, 1, 80);

            int featCount = Clamp(c.FeatureCount, 0, 40);
            double lean = Math.Max(0.0, Math.Min(1.0, c.LeanChance));
            double featSpace = Math.Max(0.0, c.FeatureSpacing);
            double featR = Math.Max(0.01, c.FeatureRadius);
            double featD = Math.Max(0.0, c.FeatureDepth);
            double jit = Math.Max(0.0, c.Jitter);
            double thickT = Math.Max(0.0, c.Thickness);

            var rng = new Random(c.Seed);

            double spacInput = featSpace > 0.0 ? featSpace : 0.5 * featR;
            // Parameter steps of 0.1% of each domain, used for central-difference tangents at a
            // feature centre.
            double du = 0.001 * (uDom.Max - uDom.Min);
            double dv = 0.001 * (vDom.Max - vDom.Min);

            var placed = new List<Feature>();
            var placedExtR = new List<double>();
            int tries = 0;
            // Rejection sampling: at most 60 tries per requested feature, so a crowded surface can
            // end with fewer features than asked.
            while (placed.Count < featCount && tries < featCount * 60)
            {
                tries++;
                double uPick = uDom.Min + rng.NextDouble() * (uDom.Max - uDom.Min);
                double vPick = vDom.Min + rng.NextDouble() * (vDom.Max - vDom.Min);
                Point3d C = surface.PointAt(uPick, vPick);
                double depthScale = featD * (0.55 + 0.45 * rng.NextDouble());
                double sign = rng.NextDouble() < 0.75 ? +1.0 : -1.0;
                double radius = featR * (0.7 + 0.6 * rng.NextDouble());
                // The first feature always leans when the lean chance is above 0, and leans are
                // forced outward; here the spacing test uses plain radii for both.
                bool leanFlag = (placed.Count == 0 && lean > 0) || (rng.NextDouble() < lean);
                if (leanFlag) sign = +1.0;

                bool ok = true;
                for (int j = 0; j < placed.Count; j++)
                {
                    double dx = C.DistanceTo(placed[j].C);
                    double reqGap = radius + placedExtR[j] + spacInput;
                    if (dx < reqGap) { ok = false; break; }
                }
                if (!ok) continue;

                // Tangents A along u and B along v come from central differences; a zero
                // difference falls back to world X for A and world Z for B.
                Vector3d A = surface.PointAt(uPick + du, vPick)
                             - surface.PointAt(uPick - du, vPick);
                if (A.Length < 1e-9) A = Vector3d.XAxis;
                A.Unitize();
                Vector3d B = surface.PointAt(uPick, vPick + dv)
                             - surface.PointAt(uPick, vPick - dv);
                if (B.Length < 1e-9) B = Vector3d.ZAxis;
                B.Unitize();

                placed.Add(new Feature { C = C, D = depthScale, S = sign, R = radius, Lean = leanFlag, A = A, B = B });
                placedExtR.Add(radius);
            }

            int fCount = placed.Count;
            int leanCount = 0;
            foreach (Feature pf in placed) if (pf.Lean) leanCount++;

            var origPts = new List<Point3d>();
            var displaced = new List<Point3d>();
            var vNormals = new List<Vector3d>();
            var offsetsF = new List<double>();

            // Each grid point's offset is computed from the features, edge rules and MinOffset,
            // and the point, its unit normal and the offset are stored at the same index.
            for (int i = 0; i <= vDiv; i++)
            {
                double fv = (double)i / vDiv;
                double vPick = vDom.Min + fv * (vDom.Max - vDom.Min);
                for (int j = 0; j <= uDiv; j++)
                {
                    double fu = (double)j / uDiv;
                    double uPick = uDom.Min + fu * (uDom.Max - uDom.Min);
                    Point3d P = surface.PointAt(uPick, vPick);
                    Vector3d N = surface.NormalAt(uPick, vPick);
                    N.Unitize();

                    // Edge points are those on the first or last row or column of the grid.
                    bool isEdge = (j == 0 || i == 0 || j == uDiv || i == vDiv);
                    double posOff = 0.0;
                    double leanOff = 0.0;
                    foreach (Feature f in placed)
                    {
                        double d;
                        // For a lean, the distance mixes the offset along u with the offset along
                        // v, and any positive v part is dropped. Points on the +v side of the
                        // centre then measure only across u, so the bulge runs as a strip toward
                        // the top. For example, a=0 with b=+5 gives full depth.
                        if (f.Lean)
                        {
                            Vector3d v = P - f.C;
                            double a = v * f.A;
                            double b = v * f.B;
                            if (b > 0.0) b = 0.0;
                            d = Math.Sqrt(a * a + b * b);
                        }
                        else
                        {
                            d = P.DistanceTo(f.C);
                        }
                        // The same raised cosine with exponent 1.5 is used for both shapes inside
                        // the radius.
                        if (d < f.R)
                        {
                            double w = 0.5 + 0.5 * Math.Cos(Math.PI * d / f.R);
                            w = Math.Pow(w, 1.5);
                            if (f.Lean) leanOff += f.S * f.D * w;
                            else posOff += f.S * f.D * w;
                        }
                    }
                    double offset = posOff + leanOff;
                    // Offsets below 2% of the depth are zeroed so flat areas stay planar.
                    if (Math.Abs(offset) < 0.02 * Math.Max(featD, 1e-9)) offset = 0.0;

                    if (jit > 0.0 && !isEdge)
                        offset += (rng.NextDouble() * 2.0 - 1.0) * jit;

                    // With KeepEdges, interior points of the top row (i == vDiv, the vDom.Max
                    // side) keep their lean offset; corners and all other edges are pinned at
                    // zero.
                    if (c.KeepEdges && isEdge)
                    {
                        if (i == vDiv && j != 0 && j != uDiv) offset = leanOff;
                        else offset = 0.0;
                    }

                    // Every grid point ends at least MinOffset out.
                    if (offset < c.MinOffset) offset = c.MinOffset;
                    origPts.Add(P);
                    displaced.Add(new Point3d(
                        P.X + N.X * offset * c.FlipSign,
                        P.Y + N.Y * offset * c.FlipSign,
                        P.Z + N.Z * offset * c.FlipSign));
                    vNormals.Add(N);
                    offsetsF.Add(offset);
                }
            }

            res.OffsetPts = new List<Point3d>(displaced);

            int cols = uDiv + 1;
            var skin = new Mesh();
            foreach (Point3d pt in displaced) skin.Vertices.Add(pt);
            // Each cell (a lower-left, b right, c above, d diagonal) becomes triangles a-b-d and
            // a-d-c; InterpOnCell must use the same split for bolts to land on the skin.
            for (int i = 0; i < vDiv; i++)
            {
                for (int j = 0; j < uDiv; j++)
                {
                    int a = i * cols + j;
                    int b = a + 1;
                    int cgrid = a + cols;
                    int dgrid = cgrid + 1;
                    skin.Faces.AddFace(a, b, dgrid);
                    skin.Faces.AddFace(a, dgrid, cgrid);
                }
            }
            skin.Normals.ComputeNormals();
            skin.Compact();
            res.Faceted = skin;

            // Back vertices n to 2n-1 are the front points moved Thickness against the unit
            // normal, with no fold multiplier in this path.
            var thickM = new Mesh();
            foreach (Point3d pt in displaced) thickM.Vertices.Add(pt);
            int n = origPts.Count;
            for (int k = 0; k < n; k++)
            {
                Point3d pt = displaced[k];
                Vector3d nd = vNormals[k];
                thickM.Vertices.Add(new Point3d(
                    pt.X - nd.X * c.FlipSign * thickT,
                    pt.Y - nd.Y * c.FlipSign * thickT,
                    pt.Z - nd.Z * c.FlipSign * thickT));
            }
            for (int i = 0; i < vDiv; i++)
            {
                for (int j = 0; j < uDiv; j++)
                {
                    int a = i * cols + j;
                    int b = a + 1;
                    int cgrid = a + cols;
                    int dgrid = cgrid + 1;
                    thickM.Faces.AddFace(a, b, dgrid);
                    thickM.Faces.AddFace(a, dgrid, cgrid);
                    int a2 = a + n, b2 = b + n, c2 = cgrid + n, d2 = dgrid + n;
                    // Back triangles repeat the front split with reversed winding so they face
                    // away from the front.
                    thickM.Faces.AddFace(a2, d2, b2);
                    thickM.Faces.AddFace(a2, c2, d2);
                }
            }
            // Rim order: bottom row left to right, right column up, top row right to left, left
            // column down, without repeating corners. For example, uDiv 2 and vDiv 1 give
            // 0,1,2,5,4,3, which is 2*(uDiv+vDiv) entries.
            var rim = new List<int>();
            for (int j = 0; j <= uDiv; j++) rim.Add(j);
            for (int i = 1; i <= vDiv; i++) rim.Add(i * cols + uDiv);
            for (int j = uDiv - 1; j >= 0; j--) rim.Add(vDiv * cols + j);
            for (int i = vDiv - 1; i >= 1; i--) rim.Add(i * cols);
            for (int kk = 0; kk < rim.Count; kk++)
            {
                int a = rim[kk];
                int b = rim[(kk + 1) % rim.Count];
                int aI = a + n;
                int bI = b + n;
                // Wound against the rim loop so the sides face outward like front and back.
                thickM.Faces.AddFace(a, bI, b);
                thickM.Faces.AddFace(a, aI, bI);
            }
            thickM.Normals.ComputeNormals();
            thickM.Compact();
            res.Thick = thickM;

            Point3d surfCorner = surface.PointAt(uDom.Min, vDom.Min);
            Point3d surfWEnd = surface.PointAt(uDom.Max, vDom.Min);
            Point3d surfHEnd = surface.PointAt(uDom.Min, vDom.Max);
            double width = surfCorner.DistanceTo(surfWEnd);
            double height = surfCorner.DistanceTo(surfHEnd);

            double boltSp = c.BoltSpacing;
            if (boltSp <= 0.0) boltSp = 0.2;
            int hardcap = c.MaxBolts;
            if (hardcap < 10) hardcap = 10;
            // Bolt counts come from rounded width and height over spacing. For example, 30 by 20
            // at spacing 1 gives 600 over a cap of 400, so spacing grows by sqrt(1.5), about
            // 1.225, giving 24 by 16 = 384 bolts.
            int boltsU = Math.Max(1, PyRoundInt(width / boltSp));
            int boltsV = Math.Max(1, PyRoundInt(height / boltSp));
            bool widened = false;
            if (boltsU * boltsV > hardcap)
            {
                double scale = Math.Sqrt((double)(boltsU * boltsV) / hardcap);
                boltSp *= scale;
                boltsU = Math.Max(1, PyRoundInt(width / boltSp));
                boltsV = Math.Max(1, PyRoundInt(height / boltSp));
                widened = true;
            }
            // The margin is a quarter of the finer bolt pitch in normalized units; with 10 bolts
            // across the larger side it is 0.025.
            double edgeMargin = 0.5 / Math.Max(boltsU, boltsV) * 0.5;

            Brep protoCutter = null;
            if (c.MakeCutters)
            {
                var cyl = new Cylinder(new Circle(Plane.WorldXY, c.BoltRadius),
                    thickT + 0.04);
                protoCutter = cyl.ToBrep(true, true);
            }

            for (int si = 0; si < boltsV; si++)
            {
                // Rows sit at cell centres in v; odd rows shift by a quarter of a column in u, and
                // shifted columns reaching 1 or more are dropped.
                double fv = (si + 0.5) / boltsV;
                double rowOff = (si % 2 == 1) ? (0.25 / boltsU) : 0.0;
                for (int sj = 0; sj < boltsU; sj++)
                {
                    double fu = (sj + 0.5) / boltsU + rowOff;
                    if (fu >= 1.0) continue;
                    // Both coordinates are held inside the margin so bolts stay off the grid
                    // border.
                    fu = Math.Max(edgeMargin, Math.Min(1.0 - edgeMargin, fu));
                    fv = Math.Max(edgeMargin, Math.Min(1.0 - edgeMargin, fv));

                    Point3d pt;
                    Vector3d fn;
                    // The normalized position is mapped onto the displaced grid's triangle, giving
                    // the bolt point and an oriented facet normal.
                    InterpOnCell(displaced, vNormals, uDiv, vDiv, fu, fv, out pt, out fn);
                    fn = fn * c.FlipSign;

                    // The plane X direction comes from the first displaced grid edge with the
                    // normal removed, so every bolt shares roughly the same heading; it falls back
                    // to world Y crossed with the normal.
                    Vector3d along0 = displaced[1] - displaced[0];
                    Vector3d along = along0 - fn * (along0 * fn);
                    if (along.Length < 1e-9)
                        along = Vector3d.CrossProduct(Vector3d.YAxis, fn);
                    along.Unitize();

                    var boltPlane = new Plane(pt, fn);
                    boltPlane.XAxis = along;
                    boltPlane.YAxis = Vector3d.CrossProduct(fn, along);

                    res.BoltPts.Add(pt);
                    res.BoltPlanes.Add(boltPlane);
                    res.BoltCircles.Add(new Circle(boltPlane, c.BoltRadius));

                    if (c.MakeCutters && protoCutter != null)
                    {
                        // The cutter is placed as in SolvePoly: starting Thickness+0.02 behind and
                        // running past both skins.
                        var cPt = new Point3d(
                            pt.X - fn.X * (thickT + 0.02),
                            pt.Y - fn.Y * (thickT + 0.02),
                            pt.Z - fn.Z * (thickT + 0.02));
                        var cPln = new Plane(cPt, fn);
                        cPln.XAxis = boltPlane.XAxis;
                        cPln.YAxis = boltPlane.YAxis;
                        Brep cutter = (Brep)protoCutter.Duplicate();
                        cutter.Transform(Transform.PlaneToPlane(Plane.WorldXY, cPln));
                        res.HoleCutters.Add(cutter);
                    }
                }
            }

            double docTol = DocTol();
            bool pipeSkipped = false;
            var scaffold = new List<int>();
            // Grid points whose offset exceeds the model tolerance get scaffold.
            for (int k = 0; k < offsetsF.Count; k++)
                if (offsetsF[k] > docTol) scaffold.Add(k);
            if (scaffold.Count > 0)
            {
                foreach (int v0 in scaffold)
                {
                    // The strut end is recomputed with the same formula as the back vertex of the
                    // thick shell.
                    var innerPt = new Point3d(
                        displaced[v0].X - vNormals[v0].X * c.FlipSign * thickT,
                        displaced[v0].Y - vNormals[v0].Y * c.FlipSign * thickT,
                        displaced[v0].Z - vNormals[v0].Z * c.FlipSign * thickT);
                    res.ScaffoldLines.Add(new LineCurve(origPts[v0], innerPt));
                }
                // Grid lines on the original surface: every horizontal segment, then every
                // vertical segment.
                for (int i = 0; i <= vDiv; i++)
                    for (int j = 0; j < uDiv; j++)
                    {
                        int a = i * cols + j;
                        res.ScaffoldLines.Add(new LineCurve(origPts[a], origPts[a + 1]));
                    }
                for (int i = 0; i < vDiv; i++)
                    for (int j = 0; j <= uDiv; j++)
                    {
                        int a = i * cols + j;
                        int b2 = (i + 1) * cols + j;
                        res.ScaffoldLines.Add(new LineCurve(origPts[a], origPts[b2]));
                    }
                // Cells with any moved corner also get two diagonal braces, each from an original
                // corner to the opposite displaced corner.
                for (int i = 0; i < vDiv; i++)
                    for (int j = 0; j < uDiv; j++)
                    {
                        int a = i * cols + j;
                        int b = a + 1;
                        int cgrid = a + cols;
                        int dgrid = cgrid + 1;
                        int[] qq = { a, b, cgrid, dgrid };
                        bool hasMove = false;
                        foreach (int q in qq)
                            if (offsetsF[q] > docTol) { hasMove = true; break; }
                        if (hasMove)
                        {
                            res.ScaffoldLines.Add(
                                new LineCurve(origPts[a], displaced[dgrid]));
                            res.ScaffoldLines.Add(
                                new LineCurve(origPts[dgrid], displaced[a]));
                        }
                    }

                // Piping is skipped above 300 lines, as in SolvePoly, and the skip becomes a
                // warning.
                pipeSkipped = c.MakePipes && res.ScaffoldLines.Count > 300;
                if (c.MakePipes && c.ScaffoldTube > 0.0 && !pipeSkipped)
                {
                    foreach (Curve cc in res.ScaffoldLines)
                    {
                        try
                        {
                            Brep[] pipes = Brep.CreatePipe(
                                cc, c.ScaffoldTube, false,
                                PipeCapMode.Round, true, docTol, 0.1);
                            if (pipes != null) res.ScaffoldPipes.AddRange(pipes);
                        }
                        catch { }
                    }
                }
            }

            var warns = new List<string>();
            if (clamped)
            {
                warns.Add("Divisions were clamped to the 1 to 80 range (the percentage asks for more on a wall this size).");
            }
            if (c.FlipSign < 0.0)
                warns.Add("FlipNormal is on: offsets grow against the surface normal.");

            // Flags the input as trimmed when any Brep face does not report IsSurface; an
            // exception leaves the flag false.
            bool trimmed = false;
            try
            {
                if (srfBrep != null)
                {
                    foreach (BrepFace ff in srfBrep.Faces)
                    {
                        if (!ff.IsSurface) { trimmed = true; break; }
                    }
                }
            }
            catch { trimmed = false; }
            if (trimmed)
            {
                warns.Add(
                    "Input surface is trimmed. Facets follow the underlying untrimmed surface, " +
                    "so they may spill past your trim edge.");
            }

            try
            {
                // Measures how far the far corner and the domain centre sit from the plane through
                // three corners; over 1% of the larger size it warns. For example, a centre 0.2
                // off on a 10-wide wall gives 0.02 and warns.
                Point3d cTr = surface.PointAt(uDom.Max, vDom.Max);
                Point3d cCn = surface.PointAt(
                    0.5 * (uDom.Min + uDom.Max), 0.5 * (vDom.Min + vDom.Max));
                Vector3d wUC = Vector3d.CrossProduct(surfWEnd - surfCorner, surfHEnd - surfCorner);
                wUC.Unitize();
                double maxHeight = Math.Max(
                    Math.Abs((cTr - surfCorner) * wUC),
                    Math.Abs((cCn - surfCorner) * wUC));
                double flatScale = Math.Max(width, height);
                if (flatScale > 0.0 && maxHeight / flatScale > 0.01)
                {
                    warns.Add(string.Format(Inv,
                        "Input surface is not flat (out of plane by {0:0.000}). Bolt spacing is approximate and panels will not be planar.",
                        maxHeight));
                }
            }
            catch { }

            // A wall over 200 units in either direction triggers the units hint.
            if (width > 200.0 || height > 200.0)
            {
                warns.Add(string.Format(Inv,
                    "Wall is {0:0} x {1:0} units. If those units are millimetres, use the mm starting values in the README (spacing 200, thickness 18, feature radius 2000, depth 350).",
                    width, height));
            }

            if (pipeSkipped)
            {
                warns.Add(string.Format(Inv,
                    "MakePipes was on but there are {0} scaffold lines, over the 300 cap. Piping skipped to avoid a long hang. Pipe a selection natively instead.",
                    res.ScaffoldLines.Count));
            }

            double eMax = offsetsF.Count > 0 ? offsetsF[0] : 0.0;
            foreach (double eo in offsetsF) { if (eo > eMax) eMax = eo; }
            double rimMax = 0.0;
            if (offsetsF.Count > 0)
            {
                // Top-edge maximum scans the last grid row, indices vDiv*cols to the end.
                rimMax = offsetsF[vDiv * cols];
                for (int i = vDiv * cols; i < offsetsF.Count; i++)
                    if (offsetsF[i] > rimMax) rimMax = offsetsF[i];
            }
            // Placeholder numbers run out of order up to {23}; the argument list must stay aligned
            // with them.
            string msg = string.Format(Inv,
                "Facets: {0} x {1} ({2} triangles), panels about {18:0.00} x {19:0.00}\nFeatures: {15} bulges ({20} placed with {22:0.00} flat gap, {21} lean out to the top), radius about {16:0.00}, depth up to {17:0.00}, flat elsewhere\nTop edge max lean: {23:0.00}\nMoved points: {3} of {4}, max offset {5}\nWall size approx: {6:0.00} x {7:0.00} model units\nBolts: {8} ({9} x {10} grid, staggered)\nBolt spacing used: {12:0.000} model units{13}\nHole cutters built: {14}\nScaffold lines: {11}\nNote: ThickWall is a closed mesh. For drilled fabrication, convert it to a Brep (MeshToNurb or Weaverbird), set MakeHoleCutters True, and Boolean Difference HoleCutters.",
                uDiv, vDiv, uDiv * vDiv * 2, scaffold.Count, offsetsF.Count, PyStr(eMax),
                width, height, res.BoltPts.Count, boltsU, boltsV,
                res.ScaffoldLines.Count, boltSp,
                widened ? " (widened to fit the MaxBolts cap)" : "",
                res.HoleCutters.Count, featCount, featR, featD,
                uDiv != 0 ? approxWidth / uDiv : 0.0,
                vDiv != 0 ? approxHeight / vDiv : 0.0,
                fCount, leanCount, spacInput, rimMax);
            if (warns.Count > 0)
            {
                msg += "\nWarnings:\n- " + string.Join("\n- ", warns);
            }
            if (TrialBuild.IsTrial)
            {
                msg += "\n" + TrialBuild.Notice;
            }
            res.Info = msg;
        }

        private static int Clamp(int v, int lo, int hi)
        {
            // Returns v limited to lo..hi; lo wins if the bounds cross.
            return Math.Max(lo, Math.Min(hi, v));
        }

        /// <summary>Python 3 round(): halves go to the even integer.</summary>
        private static int PyRoundInt(double x)
        {
            // Math.Round without a mode argument uses banker's rounding, so 0.5 gives 0, 1.5 gives
            // 2 and 2.5 gives 2.
            return (int)Math.Round(x);
        }

        private static string PyStr(double d)
        {
            // Whole numbers print with one decimal (2 becomes "2.0"); other values use round-trip
            // formatting, so 0.15 prints as "0.15".
            if (d == Math.Floor(d) && Math.Abs(d) < 1e15)
                return d.ToString("0.0", Inv);
            return d.ToString("R", Inv);
        }

        private static double DocTol()
        {
            // Uses the active document's absolute tolerance, 0.01 without a document, and never
            // less than 1e-6.
            return Math.Max(1e-6,
                Rhino.RhinoDoc.ActiveDoc != null
                ? Rhino.RhinoDoc.ActiveDoc.ModelAbsoluteTolerance
                : 0.01);
        }

        private static long EdgeKey(int a, int b)
        {
            // Puts the smaller index in the high 32 bits and the larger in the low bits, so both
            // edge directions share one key. For example, (5,3) gives 3<<32 | 5. The uint cast
            // keeps the low half from sign-extending, and callers decode with >>32 and &
            // 0xFFFFFFFF.
            int lo = Math.Min(a, b);
            int hi = Math.Max(a, b);
            return ((long)lo << 32) | (uint)hi;
        }

        /// <summary>
        /// Invariant culture keeps the decimal point a period in Info text whatever the user's
        /// locale.
        /// </summary>
        private static readonly System.Globalization.CultureInfo Inv =
            System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>
        /// Maps normalized fu,fv onto the grid. cols and rows are cell counts, with stride cols+1.
        /// For example, cols 4 and fu 0.6 give 2.4, so cell 2 with local u 0.4. It picks the skin
        /// triangle a-b-d when v &lt;= u and a-d-c otherwise, interpolates the point with
        /// barycentric weights, and orients the facet normal toward the stored normal at the cell's
        /// lower-left corner.
        /// </summary>
        private static void InterpOnCell(
            List<Point3d> grid, List<Vector3d> normals,
            int cols, int rows, double fu, double fv,
            out Point3d pt, out Vector3d fn)
        {
            int ci;
            double u;
            // A value of 1 or more maps to the far edge of the last cell, so indexing stays inside
            // the grid.
            if (fu >= 1.0)
            {
                ci = cols - 1;
                u = 1.0;
            }
            else
            {
                ci = (int)(fu * cols);
                u = fu * cols - ci;
            }
            int ri;
            double v;
            if (fv >= 1.0)
            {
                ri = rows - 1;
                v = 1.0;
            }
            else
            {
                ri = (int)(fv * rows);
                v = fv * rows - ri;
            }

            int stride = cols + 1;
            Point3d A = grid[ri * stride + ci];
            Point3d Bv = grid[ri * stride + ci + 1];
            Point3d Cc = grid[(ri + 1) * stride + ci];
            Point3d D = grid[(ri + 1) * stride + ci + 1];
            Vector3d norA = normals[ri * stride + ci];

            // Lower triangle weights (1-u, u-v, v) sum to 1; u=1, v=0 lands on B and u=v=1 on D.
            if (v <= u)
            {
                pt = new Point3d(
                    A.X * (1.0 - u) + Bv.X * (u - v) + D.X * v,
                    A.Y * (1.0 - u) + Bv.Y * (u - v) + D.Y * v,
                    A.Z * (1.0 - u) + Bv.Z * (u - v) + D.Z * v);
                fn = Vector3d.CrossProduct(Bv - A, D - A);
            }
            else
            {
                // Upper triangle weights (1-v, u, v-u); u=0, v=1 lands on C.
                pt = new Point3d(
                    A.X * (1.0 - v) + D.X * u + Cc.X * (v - u),
                    A.Y * (1.0 - v) + D.Y * u + Cc.Y * (v - u),
                    A.Z * (1.0 - v) + D.Z * u + Cc.Z * (v - u));
                fn = Vector3d.CrossProduct(D - A, Cc - A);
            }

            // A degenerate facet falls back to the stored corner normal, which is already unit
            // length from the grid sampling.
            if (fn.Length < 1e-12)
            {
                fn = norA;
                return;
            }
            fn.Unitize();
            // Flips the facet normal when it points against the corner normal, keeping bolt planes
            // on the same side as the surface normals.
            if (fn * norA < 0.0) fn = -fn;
        }
    }
}
