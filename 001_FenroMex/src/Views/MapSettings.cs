namespace FenroMex.Views
{
    public enum PerimeterMode
    {
        PerimeterFirst = 0,     // Initial perimiter planning
        PerimeterLast = 1,
        SkipPerimeter = 2,
        /// <summary>
        /// Max aliases the last mode. Move it when adding a mode.
        /// </summary>
        Max = PerimeterMode.SkipPerimeter
    }

    public enum CutPattern
    {
        Stripe = 0,             // Low quality initial stripe pattern
        CrossHatch = 1,         // Crosshatch planning
        Spiral = 2,             // Spiral mowing pattern
        /// <summary>
        /// Max aliases Spiral, so valid values are 0 through Max.
        /// </summary>
        Max = Spiral
    }
}
