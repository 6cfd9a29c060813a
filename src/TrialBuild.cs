using System;

namespace ClimbingWallGenerator
{
    /// <summary>
    /// TRIAL BUILD — feature-limited. Settings specific to the trial release.
    /// </summary>
    public static class TrialBuild
    {
        /// <summary>
        /// Single source of truth for the trial flag.
        /// </summary>
        public static readonly bool IsTrial = true;

        /// <summary>Shown at the end of every user-facing trial message.</summary>
        public const string FullVersionUrl = "https://shop.example/l/climbing-wall-generator";

        /// <summary>
        /// Compile-time concatenation keeps FullVersionUrl as the notice's final text; being const,
        /// the string is copied into any referencing assembly.
        /// </summary>
        public const string Notice = "TRIAL VERSION: feature-limited trial. 05 Panel Layout is not included, the Wall Generator exposes only the surface and the seed (its other settings are locked), and the bundled trial example carries only 2 sample holds. Full version: " + FullVersionUrl;

        /// <summary>
        /// Returns `componentName` with " (Trial)" appended for trial
        /// builds, unchanged otherwise — so trial and full-version component
        /// instances stay visually distinguishable on the Grasshopper canvas.
        /// </summary>
        public static string Name(string componentName)
        {
            // For example, "Panel" becomes "Panel (Trial)". A null name yields " (Trial)" in trial
            // builds and null otherwise.
            return IsTrial ? componentName + " (Trial)" : componentName;
        }
    }
}
