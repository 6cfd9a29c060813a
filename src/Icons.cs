using System.Drawing;
using System.IO;

namespace ClimbingWallGenerator
{
    // The 24x24 icons, embedded from Icons/<key>.png ("assembly", or a component's number).
    public static class Icons
    {
        public static Bitmap Get(string key)
        {
            // The key becomes part of the manifest resource name, e.g. "04" looks up
            // ClimbingWallGenerator.Icons.04.png.
            using (Stream stream = typeof(Icons).Assembly.GetManifestResourceStream("ClimbingWallGenerator.Icons." + key + ".png"))
            {
                // A missing resource gives a null stream, and Get then returns null instead of
                // throwing.
                if (stream == null) return null;
                // A copy, since a bitmap read from a stream needs that stream open for its whole life.
                using (Bitmap image = new Bitmap(stream))
                {
                    return new Bitmap(image);
                }
            }
        }
    }
}
