/*
 * Reads a bolt point and plane list, a hold library and route settings from Grasshopper, and
 * returns routes of block instances, one tree branch per route, with matching preview meshes,
 * colours and used bolt points. SolveInstance first turns every library item into a block
 * definition id plus a pre-transform, creating or reusing definitions in the active Rhino document
 * for plain geometry. If nothing usable is wired, it falls back to the document's own definitions.
 * It then shuffles the bolts with a seeded Random, deals them round robin onto routes, picks a
 * library hold and a spin for each bolt, and builds each placement through PlaceInstance. Preview
 * meshes come from a per-solve cache that SolveInstance resets before any placement.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

// ============================================================
// COMPONENT 02: HOLDS AND ROUTES  (block instances)
//  Each hold's source geometry lives once in a block definition
//  in the Rhino document and is placed as an
//  InstanceReferenceGeometry: one definition per hold,
//  referenced by block instance from the routes tree.
// ============================================================
namespace ClimbingWallGenerator
{
    /// <summary>
    /// Grasshopper component whose whole solve runs in SolveInstance; the helper methods below it
    /// are called only from there.
    /// </summary>
    public class HoldsAndRoutesComponent : GH_Component
    {
        /// <summary>
        /// Registers the display name, nickname, description, tab "Climbing Wall" and panel "Holds"
        /// with the base component.
        /// </summary>
        public HoldsAndRoutesComponent()
          : base(TrialBuild.Name("02 Holds and Routes"), "HoldsAndRoutes",
                 "Takes the bolt grid from Component 1, drops one hold from your library onto each picked bolt as a block instance, spins it randomly, and sorts the holds into colour coded routes.",
                 "Climbing Wall", "Holds")
        { }

        /// <summary>
        /// Fixed id that Grasshopper uses to match saved definitions to this component, so it must
        /// not change between builds.
        /// </summary>
        public override Guid ComponentGuid { get { return new Guid("3f6a2c41-8d5e-4b7a-9c01-2e4f6a8b0d21"); } }
        protected override System.Drawing.Bitmap Icon { get { return Icons.Get("02"); } }

        /// <summary>
        /// Every input is optional; missing values are replaced by defaults inside SolveInstance,
        /// not here.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            int i = pManager.AddPointParameter("BoltPts", "BoltPts", "BoltPts output from Component 1.", GH_ParamAccess.list);
            pManager[i].Optional = true;
            i = pManager.AddPlaneParameter("BoltPlanes", "BoltPlanes", "BoltPlanes output from Component 1.", GH_ParamAccess.list);
            pManager[i].Optional = true;
            // Accepted as generic geometry so block instances, meshes, breps, surfaces and
            // extrusions can all come through one list.
            i = pManager.AddGeometryParameter("HoldLibrary", "HoldLibrary", "Block instances or plain holds. Can be left unwired: the component then reads every block definition in the Rhino doc as the library.", GH_ParamAccess.list);
            pManager[i].Optional = true;
            i = pManager.AddIntegerParameter("NumRoutes", "NumRoutes", "How many routes to set. Default 6.", GH_ParamAccess.item);
            pManager[i].Optional = true;
            i = pManager.AddIntegerParameter("HoldsPerRoute", "HoldsPerRoute", "Holds on each route. Default 12. Total placed = NumRoutes x HoldsPerRoute, capped at the number of bolts available.", GH_ParamAccess.item);
            pManager[i].Optional = true;
            i = pManager.AddIntegerParameter("Seed", "Seed", "Change to re-set all routes at once.", GH_ParamAccess.item);
            pManager[i].Optional = true;
            i = pManager.AddNumberParameter("MinRouteGap", "MinRouteGap", "Minimum distance in model units between two holds on the SAME route, so a route does not clump. 0 turns it off.", GH_ParamAccess.item);
            pManager[i].Optional = true;
            i = pManager.AddIntegerParameter("MaxTotalFaces", "MaxTotalFaces", "Kept from v2. With block instances the placed face total no longer costs file size, so this is now only a warning in RouteInfo, not a stop.", GH_ParamAccess.item);
            pManager[i].Optional = true;
            i = pManager.AddNumberParameter("SinkDepth", "SinkDepth", "How far each hold is pushed into the wall along its bolt normal, so backs seat flush instead of floating on a facet edge. Default 0.003 m / 0.01 ft. 0 turns off.", GH_ParamAccess.item);
            pManager[i].Optional = true;
        }

        /// <summary>
        /// Output order here fixes the indices 0 to 5 used by the SetData calls at the end of
        /// SolveInstance.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGeometryParameter("Holds", "Holds", "Data Tree of block instances, one branch per route.", GH_ParamAccess.tree);
            pManager.AddMeshParameter("PreviewMeshes", "PreviewMeshes", "Data Tree matching Holds: plain mesh copies of the same placements, for the viewport only. Bake Holds, not the preview meshes.", GH_ParamAccess.tree);
            pManager.AddColourParameter("HoldColors", "HoldColors", "Data Tree matching Holds, one colour per hold.", GH_ParamAccess.tree);
            pManager.AddColourParameter("RouteColors", "RouteColors", "One colour per route, in route order.", GH_ParamAccess.list);
            pManager.AddPointParameter("UsedBoltPts", "UsedBoltPts", "Data Tree matching Holds, the bolt each hold sits on.", GH_ParamAccess.tree);
            pManager.AddTextParameter("RouteInfo", "RouteInfo", "Text per route: colour name, hold count, bolt indices.", GH_ParamAccess.list);
        }

        /// <summary>
        /// Route r takes colour r % 6, so a seventh route reuses the first colour.
        /// </summary>
        private static readonly Color[] Palette = new Color[]
        {
            Color.FromArgb(230,  25,  75),
            Color.FromArgb( 60, 180,  75),
            Color.FromArgb(250, 205,   0),
            Color.FromArgb(  0, 130, 200),
            Color.FromArgb(145,  30, 180),
            Color.FromArgb(255, 105, 180)
        };

        /// <summary>
        /// Read with the same index as Palette, so both arrays must keep the same length and order.
        /// </summary>
        private static readonly string[] PaletteNames = new string[]
        {
            "red", "green", "yellow", "blue", "purple", "pink"
        };

        // --------------------------------------------------------
        // Goo wrapper so a placed block instance can travel through
        // the data tree. Duplicate/Boundingbox/Transform/Morph
        // overrides act on a copy of the wrapped instance.
        // --------------------------------------------------------
        private sealed class InstanceRefGoo : GH_GeometricGoo<InstanceReferenceGeometry>
        {
            /// <summary>
            /// Parameterless constructor leaves Value null, which IsValid then reports as invalid.
            /// </summary>
            public InstanceRefGoo() { }
            public InstanceRefGoo(InstanceReferenceGeometry geo) : base(geo) { }
            public override bool IsValid { get { return Value != null; } }
            public override string TypeName { get { return "Block Instance"; } }
            public override string TypeDescription { get { return "A referenced block instance (climbing hold placement)"; } }
            public override string ToString() { return Value != null ? "Block instance" : "Null block instance"; }
            /// <summary>
            /// Wraps a duplicate of the instance, so edits to the copy never reach the original
            /// wrapper.
            /// </summary>
            public override IGH_Goo Duplicate()
            {
                return new InstanceRefGoo(Value == null ? null : (InstanceReferenceGeometry)Value.Duplicate());
            }
            /// <summary>
            /// Uses the accurate bounding box of the placed instance, or an empty box when nothing
            /// is wrapped.
            /// </summary>
            public override BoundingBox Boundingbox
            {
                get { return Value != null ? Value.GetBoundingBox(true) : BoundingBox.Empty; }
            }
            public override IGH_GeometricGoo DuplicateGeometry()
            {
                return Value != null ? new InstanceRefGoo((InstanceReferenceGeometry)Value.Duplicate()) : null;
            }
            /// <summary>
            /// Transforms a duplicate and measures that, leaving the stored instance untouched.
            /// </summary>
            public override BoundingBox GetBoundingBox(Transform xform)
            {
                if (Value == null) return BoundingBox.Empty;
                InstanceReferenceGeometry copy = (InstanceReferenceGeometry)Value.Duplicate();
                copy.Transform(xform);
                return copy.GetBoundingBox(true);
            }
            /// <summary>
            /// Returns a new wrapper around a transformed copy; a null Value gives a new null
            /// wrapper instead of throwing.
            /// </summary>
            public override IGH_GeometricGoo Transform(Transform xform)
            {
                InstanceReferenceGeometry copy = Value == null ? null : (InstanceReferenceGeometry)Value.Duplicate();
                if (copy != null) copy.Transform(xform);
                return new InstanceRefGoo(copy);
            }
            /// <summary>
            /// Applies the space morph to a duplicate, with the same null handling as Transform.
            /// </summary>
            public override IGH_GeometricGoo Morph(SpaceMorph xmorph)
            {
                InstanceReferenceGeometry copy = Value == null ? null : (InstanceReferenceGeometry)Value.Duplicate();
                if (copy != null) xmorph.Morph(copy);
                return new InstanceRefGoo(copy);
            }
        }

        /// <summary>
        /// Runs in four stages: read inputs and apply defaults, build the library lists, deal bolts
        /// onto routes, then place holds and write all six outputs.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            List<GH_Point> boltGoo = new List<GH_Point>();
            DA.GetDataList(0, boltGoo);
            List<Point3d> bolts = new List<Point3d>();
            // Null items are dropped, and bolts[i] is later paired with boltPlanes[i] purely by
            // index.
            foreach (GH_Point g in boltGoo) if (g != null) bolts.Add(g.Value);

            List<GH_Plane> planeGoo = new List<GH_Plane>();
            DA.GetDataList(1, planeGoo);
            List<Plane> boltPlanes = new List<Plane>();
            foreach (GH_Plane g in planeGoo) if (g != null) boltPlanes.Add(g.Value);

            List<IGH_Goo> libGoo = new List<IGH_Goo>();
            DA.GetDataList(2, libGoo);
            List<GeometryBase> library = new List<GeometryBase>();
            foreach (IGH_Goo goo in libGoo)
            {
                // Items that do not unwrap to geometry are left out here and are not counted in
                // droppedLibraryItems.
                GeometryBase gb = UnwrapGeometry(goo);
                if (gb != null) library.Add(gb);
            }

            // A missing value or 0 gives 6; negative counts pass through here and are raised to 1
            // just before dealing.
            int numRoutes = 6; if (!DA.GetData(3, ref numRoutes) || numRoutes == 0) numRoutes = 6;
            int holdsPerRoute = 12; if (!DA.GetData(4, ref holdsPerRoute) || holdsPerRoute == 0) holdsPerRoute = 12;
            // A seed of 0 is replaced by 11, so seeds 0 and 11 produce identical routes.
            int seed = 11; if (!DA.GetData(5, ref seed) || seed == 0) seed = 11;
            // Any value of 0 or below turns the same-route gap check off.
            double minGap = 0.0; DA.GetData(6, ref minGap);
            int maxTotalFaces = 2000000; if (!DA.GetData(7, ref maxTotalFaces) || maxTotalFaces == 0) maxTotalFaces = 2000000;

            // Default sink in model units; a negative input is clamped to 0, which skips the sink
            // step in PlaceInstance.
            double sink = 0.003;
            DA.GetData(8, ref sink);
            sink = Math.Max(0.0, sink);

            var routesTree = new GH_Structure<IGH_GeometricGoo>();
            var previewTree = new GH_Structure<GH_Mesh>();
            var colourTree = new GH_Structure<GH_Colour>();
            var usedBoltTree = new GH_Structure<GH_Point>();
            var routeColours = new List<GH_Colour>();
            var routeNames = new List<GH_String>();
            // One Random drives the bolt shuffle first and then, per hold in route order, the
            // library pick and the spin. Changing NumRoutes or HoldsPerRoute therefore shifts
            // every later draw as well.
            var rng = new Random(seed);

            // Preview cache: one mesh list per library definition, never
            // rebuilt per placement.
            _meshCache = new Dictionary<Guid, List<Mesh>>();

            // Library = a list of block instances and/or plain holds.
            // A wired block instance contributes its definition id and
            // its own transform.
            var libIdef = new List<Guid>();
            // libIdef, libXform, libFaces and libFootprint are parallel lists: each accepted
            // library entry adds exactly one item to all four, and a pick index reads all four.
            var libXform = new List<Transform>();
            var libFaces = new List<int>();
            var libFootprint = new List<double>();
            int droppedLibraryItems = 0;
            int holdsBaked = 0;
            int holdsUnbaked = 0;
            // Each item is either referenced as an existing definition, turned into a new or
            // reused definition, or counted as dropped.
            foreach (GeometryBase gb in library)
            {
                InstanceReferenceGeometry iref = gb as InstanceReferenceGeometry;
                if (iref != null)
                {
                    Guid idef = iref.ParentIdefId;
                    // A block instance without a parent definition id cannot be placed and is
                    // counted as dropped.
                    if (idef == Guid.Empty) { droppedLibraryItems++; continue; }
                    int faces; double footprint;
                    IdefStats(idef, out faces, out footprint);
                    // The instance's own transform is kept; PlaceInstance later strips its
                    // translation so only rotation and scale carry over.
                    libIdef.Add(idef); libXform.Add(iref.Xform);
                    libFaces.Add(faces); libFootprint.Add(footprint);
                    continue;
                }
                if (gb is Mesh || gb is Brep || gb is Surface || gb is Extrusion)
                {
                    // Moves a copy so its bottom centre sits on the origin, which is the base
                    // point the definition is created with.
                    GeometryBase geom = NormalisedHold(gb);
                    if (geom == null) { droppedLibraryItems++; continue; }
                    // Non-mesh geometry gives -1, written as 0 in the tag. For example, the fourth
                    // library entry with 1200 mesh faces is tagged "03_1200f" and named
                    // CW_Hold_03_1200f.
                    int faces = FaceCount(geom);
                    // Tag carries the library index and face count.
                    string tag = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                        "{0:00}_{1}f", libIdef.Count, faces > 0 ? faces : 0);
                    bool wasCreated;
                    Guid? idef = EnsureIdef(geom, tag, out wasCreated);
                    // No document or a failed add leaves the hold out of the library and counts it
                    // as unbaked.
                    if (idef == null) { holdsUnbaked++; continue; }
                    // Only newly added definitions count; a reused name whose geometry was
                    // replaced does not.
                    if (wasCreated) holdsBaked++;
                    // Footprint is the plan diagonal of the normalised hold's bounding box: a 0.2
                    // by 0.15 box gives 0.25.
                    double footprint = 0.0;
                    try
                    {
                        BoundingBox bb = geom.GetBoundingBox(true);
                        footprint = Math.Sqrt((bb.Max.X - bb.Min.X) * (bb.Max.X - bb.Min.X) +
                                              (bb.Max.Y - bb.Min.Y) * (bb.Max.Y - bb.Min.Y));
                    }
                    catch { footprint = 0.0; }
                    // Identity because the geometry was already moved to the origin before going
                    // into the definition.
                    libIdef.Add(idef.Value); libXform.Add(Transform.Identity);
                    libFaces.Add(faces); libFootprint.Add(footprint);
                    continue;
                }
                // Any other geometry type, such as a curve or point, is skipped and reported in
                // the messages.
                droppedLibraryItems++;
            }

            var messages = new List<string>();
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            // The document fallback runs only when no wired item gave a usable definition.
            if (libIdef.Count == 0)
            {
                // No usable library wired in: read the document's own
                // definition table. Skips CW_Hold_ entries so re-running
                // never plants its own output back in as library.
                if (doc != null)
                {
                    try
                    {
                        var idefs = doc.InstanceDefinitions;
                        for (int i = 0; i < idefs.Count; i++)
                        {
                            InstanceDefinition d = idefs[i];
                            if (d == null || d.IsDeleted) continue;
                            // Skipping the CW_Hold_ prefix keeps definitions created by EnsureIdef
                            // out of the library.
                            if (!string.IsNullOrEmpty(d.Name) && d.Name.StartsWith("CW_Hold_")) continue;
                            // Empty definitions would place nothing, so they are not offered as
                            // holds.
                            if (d.GetObjects() == null || d.GetObjects().Length == 0) continue;
                            int faces; double footprint;
                            IdefStats(d.Id, out faces, out footprint);
                            libIdef.Add(d.Id); libXform.Add(Transform.Identity);
                            libFaces.Add(faces); libFootprint.Add(footprint);
                        }
                        // Reported only when at least one document definition was accepted.
                        if (libIdef.Count > 0)
                            messages.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                                "Library read from {0} block definition(s) in the Rhino doc.", libIdef.Count));
                    }
                    catch (Exception exDoc)
                    {
                        // A failure partway keeps whatever definitions were added before it and
                        // records the exception type and message.
                        messages.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                            "Doc block library read failed: {0}: {1}", exDoc.GetType().Name, exDoc.Message));
                    }
                }
            }
            // Truncating both lists to the shorter length keeps the index pairing of bolts and
            // planes. For example, 100 points and 98 planes leave 98 of each.
            if (bolts.Count != boltPlanes.Count)
            {
                int aligned = Math.Min(bolts.Count, boltPlanes.Count);
                messages.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "BoltPts ({0}) and BoltPlanes ({1}) counts differ. Using the first {2} of each.",
                    bolts.Count, boltPlanes.Count, aligned));
                bolts = bolts.GetRange(0, aligned);
                boltPlanes = boltPlanes.GetRange(0, aligned);
            }
            if (droppedLibraryItems > 0)
                messages.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "Skipped {0} library item(s) that are not block instances, meshes, breps, surfaces or extrusions.",
                    droppedLibraryItems));
            if (holdsUnbaked > 0)
                messages.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "Skipped {0} plain library hold(s): no block definition could be made for them in the Rhino doc.",
                    holdsUnbaked));
            if (holdsBaked > 0)
                messages.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "Created {0} block definition(s) in the Rhino doc from plain library geometry.", holdsBaked));

            // Scene-unit sanity check: flag a typical hold footprint that
            // is absurd against the whole bolt field.
            if (bolts.Count > 0 && libFootprint.Count > 0)
            {
                try
                {
                    // Axis-aligned bounds of all bolts, used to size the whole field against a
                    // typical hold.
                    double bminx = double.MaxValue, bminy = double.MaxValue, bminz = double.MaxValue;
                    double bmaxx = double.MinValue, bmaxy = double.MinValue, bmaxz = double.MinValue;
                    foreach (Point3d p in bolts)
                    {
                        bminx = Math.Min(bminx, p.X); bmaxx = Math.Max(bmaxx, p.X);
                        bminy = Math.Min(bminy, p.Y); bmaxy = Math.Max(bmaxy, p.Y);
                        bminz = Math.Min(bminz, p.Z); bmaxz = Math.Max(bmaxz, p.Z);
                    }
                    // Full 3D diagonal of the bolt field's box, for example 4 by 3 by 0 giving 5.
                    double fieldDiag = Math.Sqrt(
                        (bmaxx - bminx) * (bmaxx - bminx) +
                        (bmaxy - bminy) * (bmaxy - bminy) +
                        (bmaxz - bminz) * (bmaxz - bminz));
                    var ftprints = new List<double>(libFootprint);
                    // Zero footprints mean unknown size, so they are excluded before the median is
                    // taken.
                    ftprints.RemoveAll(delegate(double v) { return v <= 0.0; });
                    ftprints.Sort();
                    if (fieldDiag > 0.0 && ftprints.Count > 0)
                    {
                        // Takes the middle entry, or the upper of the two middle entries for an
                        // even count. For example, footprints 0.1, 0.2, 0.3 and 0.4 give index 2,
                        // which is 0.3.
                        double typical = ftprints[ftprints.Count / 2];
                        double ratio = typical / fieldDiag;
                        // Above 20 percent the holds are huge against the field, and below 0.1
                        // percent they are tiny. For example, 0.3 against a diagonal of 1.0 gives
                        // 30 percent and a warning.
                        if (ratio > 0.20)
                            messages.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                                "WARNING: typical hold footprint ({0:F3}) is {1:F0} percent of the whole bolt field. That looks like a units mismatch.",
                                typical, ratio * 100.0));
                        else if (ratio < 0.001)
                            messages.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                                "WARNING: typical hold footprint ({0:F4}) is tiny against the bolt field. That looks like a units mismatch (metre holds in a millimetre model).",
                                typical));
                    }
                }
                catch { }
            }
            // With no bolts, only this one line is output and the collected messages are not. With
            // no library, the messages come before the empty-library line.
            if (bolts.Count == 0 || boltPlanes.Count == 0)
                routeNames.Add(new GH_String("No bolts. Run Component 1 first and wire BoltPts and BoltPlanes in."));
            else if (libIdef.Count == 0)
            {
                foreach (string m in messages)
                    routeNames.Add(new GH_String(m));
                routeNames.Add(new GH_String("Hold library is empty. Reference block instances or holds in, or wire Component 3 in as a test library."));
            }
            else
            {
                // Clamps the negative counts that passed the earlier default checks.
                numRoutes = Math.Max(1, numRoutes);
                holdsPerRoute = Math.Max(1, holdsPerRoute);

                // Shuffled index list, then dealt onto routes in round
                // robin order. A bolt only ever lands on one route.
                var boltIndices = new List<int>();
                for (int i = 0; i < bolts.Count; i++) boltIndices.Add(i);
                Shuffle(boltIndices, rng);

                // Caps placement at the bolt count. For example, 6 routes of 12 on 50 bolts gives
                // a target of 50, not 72.
                int target = Math.Min(numRoutes * holdsPerRoute, bolts.Count);

                var routeLists = new List<List<int>>();
                for (int r = 0; r < numRoutes; r++) routeLists.Add(new List<int>());

                int dealt = 0;
                foreach (int bi in boltIndices)
                {
                    // Stops once target holds are placed; the remaining shuffled bolts stay
                    // unused.
                    if (dealt >= target) break;
                    bool placed = false;
                    for (int offset = 0; offset < numRoutes; offset++)
                    {
                        // Starts at route dealt % numRoutes and tries the following routes in
                        // turn, so routes fill evenly. With 3 routes, placed bolts 0, 1, 2 and 3
                        // go to routes 0, 1, 2 and 0 when nothing is rejected.
                        int r = (dealt + offset) % numRoutes;
                        if (routeLists[r].Count >= holdsPerRoute) continue;
                        // Checks the new bolt against every bolt already on that route, so the
                        // cost grows with route length.
                        if (minGap > 0.0 && routeLists[r].Count > 0)
                        {
                            bool tooClose = false;
                            foreach (int existing in routeLists[r])
                                if (bolts[bi].DistanceTo(bolts[existing]) < minGap) { tooClose = true; break; }
                            if (tooClose) continue;
                        }
                        routeLists[r].Add(bi);
                        placed = true;
                        break;
                    }
                    // A bolt rejected by every route is skipped without advancing dealt. A large
                    // MinRouteGap can therefore leave routes short of HoldsPerRoute.
                    if (placed) dealt++;
                }

                // Summed over all placements, so a hold placed twice counts its faces twice.
                int totalFaces = 0;
                for (int r = 0; r < numRoutes; r++)
                {
                    GH_Path branch = new GH_Path(r);
                    // Colour and name share the index, and the route colour list gets one entry
                    // per route even when the route is empty.
                    int paletteIdx = r % Palette.Length;
                    Color routeCol = Palette[paletteIdx];
                    string routeName = PaletteNames[paletteIdx];
                    routeColours.Add(new GH_Colour(routeCol));

                    int placed = 0;
                    List<int> usedList = new List<int>();
                    foreach (int bi in routeLists[r])
                    {
                        // Uniform pick with repetition, so the same hold can appear many times and
                        // on several routes.
                        int pick = rng.Next(libIdef.Count);
                        // Spin in degrees in the range 0 to 360, about the bolt plane's normal
                        // once mapped.
                        double spin = rng.NextDouble() * 360.0;

                        InstanceReferenceGeometry iref = PlaceInstance(libIdef[pick], libXform[pick],
                            boltPlanes[bi], spin, sink);

                        // Each of the four trees gets one item per hold on branch r, so items with
                        // the same index in each branch describe the same placement.
                        routesTree.Append(new InstanceRefGoo(iref), branch);
                        // Plain mesh copy for the viewport only; bake Holds,
                        // not these.
                        previewTree.Append(new GH_Mesh(PreviewMesh(libIdef[pick], iref.Xform)), branch);
                        colourTree.Append(new GH_Colour(routeCol), branch);
                        usedBoltTree.Append(new GH_Point(bolts[bi]), branch);
                        placed++;
                        usedList.Add(bi);
                        // Uses the count stored when the library was built, not a re-scan of the
                        // definition.
                        int faces = libFaces[pick];
                        if (faces > 0) totalFaces += faces;
                    }
                    // Produces lines such as "Route 0: red, 3 holds, bolts 7, 2, 9", listing
                    // shuffled bolt indices in dealing order.
                    routeNames.Add(new GH_String(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                        "Route {0}: {1}, {2} holds, bolts {3}",
                        r, routeName, placed,
                        string.Join(", ", usedList.ConvertAll<string>(delegate(int i) { return i.ToString(System.Globalization.CultureInfo.InvariantCulture); })))));
                }

                if (totalFaces > 0)
                {
                    messages.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                        "Placed holds reference {0} faces of block geometry in total, stored once per hold in the doc, not per placement. PreviewMeshes carries plain mesh copies for the viewport only, because this Grasshopper build does not preview block instances; bake Holds, not the preview meshes.",
                        totalFaces));
                    // Adds a note only; placement has already finished by this point.
                    if (totalFaces > maxTotalFaces)
                        messages.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                            "That total passes the MaxTotalFaces note value ({0}). With block instances this is only a note, placement was not stopped.",
                            maxTotalFaces));
                }

                // Messages follow the per-route lines, so route r stays at index r of RouteInfo.
                foreach (string m in messages)
                    routeNames.Add(new GH_String(m));
            }

            // Each index matches the order in RegisterOutputParams.
            DA.SetDataTree(0, routesTree);
            DA.SetDataTree(1, previewTree);
            DA.SetDataTree(2, colourTree);
            DA.SetDataList(3, routeColours);
            DA.SetDataTree(4, usedBoltTree);
            DA.SetDataList(5, routeNames);
        }

        // --------------------------------------------------------
        // Shuffle an index list in place. Used for the bolt deal
        // order. Plain Fisher-Yates on System.Random so a fixed seed
        // gives a fixed result.
        // --------------------------------------------------------
        private static void Shuffle(List<int> list, Random rng)
        {
            // Walks from the end, swapping each slot with a random slot at or before it, so every
            // order is equally likely.
            for (int i = list.Count - 1; i > 0; i--)
            {
                // Next(i + 1) returns 0 to i inclusive, which lets an item stay where it is.
                int j = rng.Next(i + 1);
                int t = list[i];
                list[i] = list[j];
                list[j] = t;
            }
        }

        // Mesh face count when the geometry is a mesh, -1 otherwise.
        private static int FaceCount(GeometryBase geo)
        {
            Mesh m = geo as Mesh;
            // Breps, surfaces and extrusions return -1, and callers treat that as an unknown face
            // count.
            return m != null ? m.Faces.Count : -1;
        }

        // --------------------------------------------------------
        // Duplicate what lands in a block definition and move its
        // bottom centre onto the world origin, so the hold seats at
        // the bolt when the definition is placed.
        // --------------------------------------------------------
        private static GeometryBase NormalisedHold(GeometryBase geo)
        {
            if (geo == null) return null;
            GeometryBase g = null;
            // If Duplicate throws, the input object itself is used and moved.
            try { g = geo.Duplicate(); }
            catch { g = geo; }
            if (g == null) return null;
            BoundingBox bb;
            try { bb = g.GetBoundingBox(true); }
            catch { return g; }
            // An invalid box leaves the geometry where it is, unmoved.
            if (!bb.IsValid) return g;
            // Centre in X and Y, lowest Z. For example, a box from (2,4,1) to (4,8,3) is moved by
            // (-3,-6,-1).
            double cx = 0.5 * (bb.Min.X + bb.Max.X);
            double cy = 0.5 * (bb.Min.Y + bb.Max.Y);
            g.Transform(Transform.Translation(-cx, -cy, -bb.Min.Z));
            return g;
        }

        // --------------------------------------------------------
        // Read faces and planform footprint off a library definition,
        // once per unique definition, so placement does not re-scan.
        // --------------------------------------------------------
        private static void IdefStats(Guid guid, out int faces, out double footprint)
        {
            // Leaves both values at 0 when there is no document, the id is not found, or reading
            // throws.
            faces = 0; footprint = 0.0;
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;
            try
            {
                InstanceDefinition d = doc.InstanceDefinitions.FindId(guid);
                if (d == null) return;
                foreach (RhinoObject o in d.GetObjects())
                {
                    GeometryBase g = o.Geometry;
                    if (g == null) continue;
                    // Only mesh children add faces, so a definition made only of breps reports 0.
                    int f = FaceCount(g);
                    if (f > 0) faces += f;
                    try
                    {
                        BoundingBox bb = g.GetBoundingBox(true);
                        if (bb.IsValid)
                        {
                            double dx = bb.Max.X - bb.Min.X;
                            double dy = bb.Max.Y - bb.Min.Y;
                            // Keeps the largest child's plan diagonal, not the diagonal of all
                            // children combined.
                            footprint = Math.Max(footprint, Math.Sqrt(dx * dx + dy * dy));
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        // Mesh copies of a library definition's children (breps,
        // surfaces and extrusions meshed coarsely), cached per solve on
        // first use.
        private List<Mesh> IdefMeshes(Guid guid)
        {
            List<Mesh> cached;
            // A cache hit returns the stored list itself, which PreviewMesh copies before changing
            // anything.
            if (_meshCache != null && _meshCache.TryGetValue(guid, out cached)) return cached;
            var meshes = new List<Mesh>();
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc != null)
            {
                try
                {
                    InstanceDefinition d = doc.InstanceDefinitions.FindId(guid);
                    if (d != null)
                    {
                        foreach (RhinoObject o in d.GetObjects())
                        {
                            GeometryBase g = o.Geometry;
                            Mesh m = g as Mesh;
                            // Copied so cached meshes are independent of the definition's own
                            // objects.
                            if (m != null) { meshes.Add((Mesh)m.Duplicate()); continue; }
                            Brep b = g as Brep;
                            // Surfaces go through a brep so one meshing call handles both; other
                            // types contribute nothing.
                            if (b == null && g is Surface) b = ((Surface)g).ToBrep();
                            if (b == null) continue;
                            try
                            {
                                // Coarse settings keep viewport meshes light; the result is for
                                // preview only.
                                Mesh[] parts = Mesh.CreateFromBrep(b, MeshingParameters.Coarse);
                                if (parts != null) meshes.AddRange(parts);
                            }
                            catch { }
                        }
                    }
                }
                catch { }
            }
            // Stores even an empty list, so a definition that yields no mesh is not searched again
            // in this solve.
            if (_meshCache != null) _meshCache[guid] = meshes;
            return meshes;
        }

        // One plain mesh copy per placement, transformed. The viewport
        // copy, never a block.
        private Mesh PreviewMesh(Guid guid, Transform xf)
        {
            var combined = new Mesh();
            foreach (Mesh part in IdefMeshes(guid))
            {
                // Duplicated because the parts come from the shared cache and transforming them in
                // place would corrupt later placements.
                Mesh m = (Mesh)part.Duplicate();
                m.Transform(xf);
                combined.Append(m);
            }
            return combined;
        }

        // --------------------------------------------------------
        // Find or create the block definition for one hold, named
        // CW_Hold_<tag>. An existing definition of that name is
        // reused, its geometry replaced by this hold's.
        // --------------------------------------------------------
        private static Guid? EnsureIdef(GeometryBase geo, string tag, out bool created)
        {
            created = false;
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null) return null;
            string name = "CW_Hold_" + tag;
            try
            {
                var tbl = doc.InstanceDefinitions;
                // Linear name search; the first live definition with a matching name wins.
                for (int i = 0; i < tbl.Count; i++)
                {
                    InstanceDefinition d = tbl[i];
                    if (d != null && !d.IsDeleted && d.Name == name)
                    {
                        // Reuses the existing definition, replacing its geometry so its id stays
                        // the same and created stays false.
                        tbl.ModifyGeometry(i, new GeometryBase[] { geo });
                        return d.Id;
                    }
                }
            }
            catch { }
            try
            {
                // Base point is the origin, matching NormalisedHold, so placing at a bolt puts the
                // hold's bottom centre there.
                int index = doc.InstanceDefinitions.Add(name, "Climbing hold (auto block)",
                                                       Point3d.Origin, new GeometryBase[] { geo });
                if (index >= 0)
                {
                    created = true;
                    return doc.InstanceDefinitions[index].Id;
                }
            }
            catch { }
            // Null tells the caller no definition exists, and the hold is counted as unbaked.
            return null;
        }

        // --------------------------------------------------------
        // One block instance per placement.
        // Transform order: rotation -> snap to target plane -> sink
        // along the target plane normal; the definition's own
        // transform is applied first, less its world offset, so it
        // lands on the bolt too.
        // --------------------------------------------------------
        private static InstanceReferenceGeometry PlaceInstance(Guid guid, Transform preXf,
                                                               Plane targetPlane, double spinDegrees, double sink)
        {
            // Finds where the pre-transform sends the origin, which is its translation part.
            Point3d preOrigin = preXf * Point3d.Origin;
            // Subtracts that translation so only rotation and scale remain and the hold is not
            // pushed away from the bolt by the library instance's position.
            preXf = Transform.Multiply(Transform.Translation(-preOrigin.X, -preOrigin.Y, -preOrigin.Z), preXf);
            // Spins about world Z through the origin, where the definition's bottom centre sits.
            Transform spin = Transform.Rotation(
                spinDegrees * Math.PI / 180.0, Vector3d.ZAxis, Point3d.Origin);
            // In Transform.Multiply(a, b), b is applied first, so the spin happens in world XY
            // before mapping XY onto the bolt plane.
            Transform t = Transform.Multiply(
                Transform.PlaneToPlane(Plane.WorldXY, targetPlane), spin);
            // The sink is multiplied on the left, so it is applied after the plane mapping, along
            // the bolt normal in world space. For example, a sink of 0.003 with normal (0,0,1)
            // lowers the hold by 0.003.
            if (sink != 0.0)
            {
                Vector3d zn = targetPlane.ZAxis;
                t = Transform.Multiply(
                    Transform.Translation(-zn.X * sink, -zn.Y * sink, -zn.Z * sink), t);
            }
            // preXf goes on the right, so the library instance's own rotation and scale come
            // first. The full order is preXf, then spin, then plane mapping, then sink.
            t = Transform.Multiply(t, preXf);
            return new InstanceReferenceGeometry(guid, t);
        }

        private static GeometryBase UnwrapGeometry(IGH_Goo goo)
        {
            // Null goo yields null and is left out of the library.
            if (goo == null) return null;
            GH_ObjectWrapper ow = goo as GH_ObjectWrapper;
            // Wrapped plain objects count only when they are geometry.
            if (ow != null) return ow.Value as GeometryBase;
            // Geometric goo passes its geometry through ScriptVariable; any other goo gives null.
            if (goo is IGH_GeometricGoo) return goo.ScriptVariable() as GeometryBase;
            return null;
        }

        // Per-solve preview mesh cache, keyed by block definition id.
        private Dictionary<Guid, List<Mesh>> _meshCache;
    }
}
