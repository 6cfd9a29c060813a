using System;
using System.Collections.Generic;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace ClimbingWallGenerator
{
    // Small helpers for reading data trees back as per-branch lists or as one flattened list.
    public static class GhTree
    {
        // TGoo is the Grasshopper wrapper type (GH_Mesh, GH_Colour, GH_Brep); TVal is the raw data inside it.
        // Null items become default(TVal), so callers can skip them.
        public static List<KeyValuePair<GH_Path, List<TVal>>> Branches<TGoo, TVal>(GH_Structure<TGoo> structure, Func<TGoo, TVal> convert)
            where TGoo : IGH_Goo
        {
            List<KeyValuePair<GH_Path, List<TVal>>> result = new List<KeyValuePair<GH_Path, List<TVal>>>();
            // A null structure yields an empty list instead of throwing.
            if (structure == null) return result;

            foreach (GH_Path path in structure.Paths)
            {
                List<TVal> items = new List<TVal>();
                foreach (TGoo goo in structure.get_Branch(path))
                {
                    // A null item still adds an entry, so each list keeps the same count and
                    // indices as its source branch.
                    if (goo == null) { items.Add(default(TVal)); continue; }
                    items.Add(convert(goo));
                }
                // Empty branches are kept with an empty list, so every path appears once.
                result.Add(new KeyValuePair<GH_Path, List<TVal>>(path, items));
            }
            return result;
        }

        // Same data, but with every branch concatenated in path order.
        public static List<TVal> Flatten<TGoo, TVal>(GH_Structure<TGoo> structure, Func<TGoo, TVal> convert)
            where TGoo : IGH_Goo
        {
            List<TVal> result = new List<TVal>();
            // Empty branches add nothing here, and branch boundaries are lost.
            foreach (KeyValuePair<GH_Path, List<TVal>> branch in Branches(structure, convert))
            {
                result.AddRange(branch.Value);
            }
            return result;
        }
    }
}
