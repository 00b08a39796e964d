namespace Common
{
    public enum ScreenshotLevel
    {
        None = 0,
        OnError = 1,
        All = 2
    }

    public static class Screenshots
    {
        private static volatile ScreenshotLevel level;

        /// <summary>
        /// The level that scenarios read before they take a screenshot.
        /// </summary>
        public static ScreenshotLevel Level { get { return level; } }

        public static void SetLevel(ScreenshotLevel newLevel)
        {
            level = newLevel;
        }
    }
}
