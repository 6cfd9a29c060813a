/*
 * Counts incoming wall, hold and infill geometry and, when the Bake input is true, writes it into
 * the active Rhino document on three dedicated layers. SolveInstance reads all five data trees at
 * the start through the GhTree helpers and computes counts for the idle status message; it only
 * touches the document when baking. A bake makes sure the layers exist, deletes objects on those
 * layers whose names carry the CWBAKE_ prefix, and then adds the new objects with prefixed names
 * so the next bake can find and replace them. Wall Breps take precedence over wall meshes, and
 * each hold mesh is coloured from its matching colour branch, then a flattened colour list, then
 * white. The Info output reports either the ready counts or the bake result.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace ClimbingWallGenerator
{
    // One-click bake: walls, holds and infill panels into named layers of the current document.
    public class BakeAllComponent : GH_Component
    {
        /// <summary>
        /// Layers are found by name in EnsureLayer, and the cleanup pass matches only these layers'
        /// indices, so renaming a constant leaves objects from earlier bakes on the old layers
        /// untouched.
        /// </summary>
        private const string WallLayer = "CW_Baked_Walls";
        private const string HoldLayer = "CW_Baked_Holds";
        private const string InfillLayer = "CW_Baked_Infill";
        /// <summary>
        /// The cleanup pass deletes only objects whose name starts with this exact, case-sensitive
        /// prefix, so objects added to the bake layers by hand survive a rebake.
        /// </summary>
        private const string Prefix = "CWBAKE_";

        public BakeAllComponent()
            : base(TrialBuild.Name("06 Bake All"), "BakeAll",
                   "Bakes walls, holds and the section solids into the Rhino document on CW_Baked_* layers.",
                   "Climbing Wall", "Build")
        { }

        /// <summary>
        /// Grasshopper identifies the component in saved definitions by this Guid, so changing it
        /// breaks existing files that use the component.
        /// </summary>
        public override Guid ComponentGuid
        {
            get { return new Guid("3f6a2c41-8d5e-4b7a-9c01-2e4f6a8b0d51"); }
        }

        protected override System.Drawing.Bitmap Icon
        {
            get { return Icons.Get("06"); }
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new Grasshopper.Kernel.Parameters.Param_Mesh() { Optional = true },
                "ThickWall", "ThickWall", "Tree of meshes from 01 (fallback wall geometry).", GH_ParamAccess.tree);
            pManager.AddParameter(new Grasshopper.Kernel.Parameters.Param_Brep() { Optional = true },
                "HoledWall", "HoledWall", "Tree of Breps from 03 (preferred wall geometry).", GH_ParamAccess.tree);
            pManager.AddParameter(new Grasshopper.Kernel.Parameters.Param_Mesh() { Optional = true },
                "HoldMeshes", "HoldMeshes", "Tree of placed hold meshes from 02 (PreviewMeshes).", GH_ParamAccess.tree);
            pManager.AddParameter(new Grasshopper.Kernel.Parameters.Param_Colour() { Optional = true },
                "HoldColors", "HoldColors", "Tree of route colours from 02, aligned with HoldMeshes.", GH_ParamAccess.tree);
            pManager.AddParameter(new Grasshopper.Kernel.Parameters.Param_Brep() { Optional = true },
                "InfillSolids", "InfillSolids",
                "Tree of Breps from 07: the thickened infill panels. Baked onto CW_Baked_Infill as CWBAKE_Infill_W<wall>_S<section>.",
                GH_ParamAccess.tree);
            // Item access; if nothing is wired, GetData leaves bake false and the component stays
            // idle.
            pManager.AddParameter(new Grasshopper.Kernel.Parameters.Param_Boolean() { Optional = true },
                "Bake", "Bake", "Bool; wire the BAKE ALL button (or a toggle) here.", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("Info", "Info", "What was baked, where, and how much.", GH_ParamAccess.item);
        }

        /// <summary>
        /// Returns the index of an existing layer with this name and leaves its colour as it is;
        /// only a newly added layer gets the given colour.
        /// </summary>
        private static int EnsureLayer(Rhino.RhinoDoc doc, string name, System.Drawing.Color colour)
        {
            Layer existing = doc.Layers.FindName(name);
            if (existing != null) return existing.Index;

            Layer layer = new Layer();
            layer.Name = name;
            layer.Color = colour;
            return doc.Layers.Add(layer);
        }

        // Route number is the last dimension of the tree path.
        private static int RouteOf(GH_Path path)
        {
            // A null or empty path gives 0; for example, path {0;3} gives 3.
            if (path == null || path.Length == 0) return 0;
            return path.Indices[path.Length - 1];
        }

        /// <summary>
        /// Drops null Breps and turns a null sequence into an empty list, so callers can count and
        /// index the result directly.
        /// </summary>
        private static List<Brep> NonNull(IEnumerable<Brep> items)
        {
            List<Brep> result = new List<Brep>();
            if (items == null) return result;
            foreach (Brep item in items)
            {
                if (item != null) result.Add(item);
            }
            return result;
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            GH_Structure<GH_Mesh> wall;
            // Each tree input falls back to an empty structure when it is unwired or the read
            // fails, so later code never has to check for null trees.
            if (!DA.GetDataTree(0, out wall) || wall == null) wall = new GH_Structure<GH_Mesh>();
            GH_Structure<GH_Brep> holed;
            if (!DA.GetDataTree(1, out holed) || holed == null) holed = new GH_Structure<GH_Brep>();
            GH_Structure<GH_Mesh> holdMeshes;
            if (!DA.GetDataTree(2, out holdMeshes) || holdMeshes == null) holdMeshes = new GH_Structure<GH_Mesh>();
            GH_Structure<GH_Colour> holdColours;
            if (!DA.GetDataTree(3, out holdColours) || holdColours == null) holdColours = new GH_Structure<GH_Colour>();
            GH_Structure<GH_Brep> infill;
            if (!DA.GetDataTree(4, out infill) || infill == null) infill = new GH_Structure<GH_Brep>();
            bool bake = false;
            DA.GetData(5, ref bake);

            // Paths are kept with the solids because each path's last index becomes the wall
            // number in the baked name. Nulls are removed per branch before counting, which
            // compacts the section numbers: a branch {2} holding [A, null, B] bakes as S00 and
            // S01.
            List<KeyValuePair<GH_Path, List<Brep>>> infillBranches = new List<KeyValuePair<GH_Path, List<Brep>>>();
            int infillCount = 0;
            foreach (KeyValuePair<GH_Path, List<Brep>> branch in GhTree.Branches(infill, delegate(GH_Brep g) { return g.Value; }))
            {
                infillBranches.Add(new KeyValuePair<GH_Path, List<Brep>>(branch.Key, NonNull(branch.Value)));
            }
            foreach (KeyValuePair<GH_Path, List<Brep>> branch in infillBranches) infillCount += branch.Value.Count;

            // Holed Breps are preferred. Wall meshes are counted only when there is not a single
            // non-null Brep, so the two sources are never mixed.
            List<Brep> holedPieces = NonNull(GhTree.Flatten(holed, delegate(GH_Brep g) { return g.Value; }));
            int wallItems = holedPieces.Count;
            if (wallItems == 0)
            {
                foreach (Mesh mesh in GhTree.Flatten(wall, delegate(GH_Mesh g) { return g.Value; }))
                {
                    if (mesh != null) wallItems++;
                }
            }

            // Nulls are kept here so that a hold's index in its branch stays aligned with the
            // colour at the same index. They are skipped at bake time, but the index still
            // advances, so names keep their original positions, for example H0 and H2.
            List<KeyValuePair<GH_Path, List<Mesh>>> holdBranches = GhTree.Branches(holdMeshes, delegate(GH_Mesh g) { return g.Value; });
            int holdCount = 0;
            foreach (KeyValuePair<GH_Path, List<Mesh>> branch in holdBranches)
            {
                foreach (Mesh mesh in branch.Value)
                {
                    if (mesh != null) holdCount++;
                }
            }

            // This idle text is the output when bake is false, and also when no document is
            // available.
            string info = "Idle. Press BAKE ALL to bake. Ready: " + wallItems + " wall item(s), "
                          + holdCount + " hold(s), " + infillCount + " infill solid(s).";

            if (bake)
            {
                // With no active document, a warning is raised and the idle counts are returned
                // unchanged.
                Rhino.RhinoDoc document = Rhino.RhinoDoc.ActiveDoc;
                if (document == null)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No active Rhino document to bake into.");
                    DA.SetData(0, info);
                    return;
                }

                List<Brep> wallBreps = holedPieces;
                List<Mesh> wallMeshes = new List<Mesh>();
                string wallSource = "holed wall from 04";
                // Falls back to the thick wall meshes only when there are no Breps, and records
                // the source for the result message.
                if (wallBreps.Count == 0)
                {
                    foreach (Mesh mesh in GhTree.Flatten(wall, delegate(GH_Mesh g) { return g.Value; }))
                    {
                        if (mesh != null) wallMeshes.Add(mesh);
                    }
                    wallSource = "thick wall mesh from 01";
                }

                bool brepWalls = wallBreps.Count > 0;
                int wallCount = brepWalls ? wallBreps.Count : wallMeshes.Count;

                // Colour branches are keyed by the path's text form, so a hold branch finds the
                // colour branch with an identical path.
                Dictionary<string, List<Color>> colourByHoldPath = new Dictionary<string, List<Color>>();
                foreach (KeyValuePair<GH_Path, List<Color>> branch in GhTree.Branches(holdColours, delegate(GH_Colour g) { return g.Value; }))
                {
                    colourByHoldPath[branch.Key.ToString()] = branch.Value;
                }
                // The flat list is the fallback when the colour tree's paths do not match the hold
                // tree's paths.
                List<Color> flatColours = GhTree.Flatten(holdColours, delegate(GH_Colour g) { return g.Value; });

                // When there is nothing to bake, no layers are created and nothing is deleted.
                if (wallCount == 0 && holdCount == 0 && infillCount == 0)
                {
                    info = "Nothing to bake yet: no wall, hold or infill data. Previous bake left in place.";
                }
                else
                {
                    int wallLayer = EnsureLayer(document, WallLayer, Color.FromArgb(150, 150, 150));
                    int holdLayer = EnsureLayer(document, HoldLayer, Color.FromArgb(255, 255, 255));
                    int infillLayer = EnsureLayer(document, InfillLayer, Color.FromArgb(200, 150, 70));

                    // Replace whatever a previous bake left behind.
                    ObjectEnumeratorSettings settings = new ObjectEnumeratorSettings();
                    // Locked, hidden and reference objects are included so they are cleared as
                    // well; already deleted objects are left out.
                    settings.NormalObjects = true;
                    settings.LockedObjects = true;
                    settings.HiddenObjects = true;
                    settings.DeletedObjects = false;
                    settings.ReferenceObjects = true;
                    int removed = 0;
                    foreach (RhinoObject old in document.Objects.GetObjectList(settings))
                    {
                        int layerIndex = old.Attributes.LayerIndex;
                        // Both tests must pass: the object must be on one of the three bake layers
                        // and its name must carry the prefix.
                        if (layerIndex != wallLayer && layerIndex != holdLayer && layerIndex != infillLayer) continue;
                        string oldName = old.Name ?? string.Empty;
                        if (!oldName.StartsWith(Prefix, StringComparison.Ordinal)) continue;
                        document.Objects.Delete(old.Id, true);
                        removed++;
                    }

                    int baked = 0;
                    if (brepWalls)
                    {
                        // Names run Wall_0 to Wall_n-1 in flattened order; baked counts only adds
                        // that returned a non-empty Guid.
                        for (int index = 0; index < wallBreps.Count; index++)
                        {
                            ObjectAttributes attributes = new ObjectAttributes();
                            attributes.LayerIndex = wallLayer;
                            attributes.Name = Prefix + "Wall_" + index;
                            if (document.Objects.AddBrep(wallBreps[index], attributes) != Guid.Empty) baked++;
                        }
                    }
                    else
                    {
                        for (int index = 0; index < wallMeshes.Count; index++)
                        {
                            ObjectAttributes attributes = new ObjectAttributes();
                            attributes.LayerIndex = wallLayer;
                            attributes.Name = Prefix + "Wall_" + index;
                            if (document.Objects.AddMesh(wallMeshes[index], attributes) != Guid.Empty) baked++;
                        }
                    }

                    int bakedHolds = 0;
                    // Counts non-null holds across all branches in order and indexes flatColours
                    // when the path lookup has no colour. For example, with branches {0} holding
                    // two holds and {1} holding one, no matching colour paths and flat colours
                    // [red, blue, green], the hold in {1} gets green.
                    int flatIndex = 0;
                    foreach (KeyValuePair<GH_Path, List<Mesh>> branch in holdBranches)
                    {
                        List<Color> pathColours;
                        if (!colourByHoldPath.TryGetValue(branch.Key.ToString(), out pathColours))
                            pathColours = new List<Color>();
                        int route = RouteOf(branch.Key);
                        List<Mesh> meshes = branch.Value;
                        for (int index = 0; index < meshes.Count; index++)
                        {
                            Mesh source = meshes[index];
                            if (source == null) continue;
                            Color colour;
                            // Priority order: the same index in the matching colour branch, then
                            // the next flat colour, then white.
                            if (index < pathColours.Count) colour = pathColours[index];
                            else if (flatIndex < flatColours.Count) colour = flatColours[flatIndex];
                            else colour = Color.White;
                            flatIndex++;

                            // The mesh is duplicated so that setting vertex colours does not
                            // change the upstream mesh; CreateMonotoneMesh gives every vertex the
                            // one colour.
                            Mesh copy = (Mesh)source.Duplicate();
                            copy.VertexColors.CreateMonotoneMesh(colour);

                            ObjectAttributes attributes = new ObjectAttributes();
                            attributes.LayerIndex = holdLayer;
                            // Route 2, index 5 gives CWBAKE_R2_H5.
                            attributes.Name = Prefix + "R" + route + "_H" + index;
                            // Sets the object display colour as well as the vertex colours, so the
                            // hold shows its route colour in both shaded and wireframe displays.
                            attributes.ColorSource = ObjectColorSource.ColorFromObject;
                            attributes.ObjectColor = colour;
                            if (document.Objects.AddMesh(copy, attributes) != Guid.Empty) bakedHolds++;
                        }
                    }

                    int bakedInfill = 0;
                    foreach (KeyValuePair<GH_Path, List<Brep>> branch in infillBranches)
                    {
                        // The last path index is used as the wall number. For example, the third
                        // solid on path {0;4} is named CWBAKE_Infill_W4_S02, with "00" padding the
                        // section number to two digits.
                        int wallId = RouteOf(branch.Key);
                        List<Brep> solids = branch.Value;
                        for (int index = 0; index < solids.Count; index++)
                        {
                            ObjectAttributes attributes = new ObjectAttributes();
                            attributes.LayerIndex = infillLayer;
                            attributes.Name = Prefix + "Infill_W" + wallId + "_S" + index.ToString("00");
                            if (document.Objects.AddBrep(solids[index], attributes) != Guid.Empty) bakedInfill++;
                        }
                    }

                    // Redraws the views so the deletions and additions appear at once.
                    document.Views.Redraw();
                    info = "Baked " + baked + " wall(s) [" + wallSource + "] -> " + WallLayer + " and "
                           + bakedHolds + " hold(s) -> " + HoldLayer + " and "
                           + bakedInfill + " infill solid(s) -> " + InfillLayer
                           + ", colours set as object colour + vertex colours. Replaced " + removed + " object(s) from the previous bake.";
                }
            }

            // Reached by every path except the missing-document return, which sets Info itself.
            DA.SetData(0, info);
        }
    }
}
