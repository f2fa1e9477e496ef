namespace Pirateers
{
    public static class PirateersValidationClient
    {
        /// <summary>
        /// Whether the validation client's contact tracing runs. The validation capture is kept
        /// out of this build, so it never does.
        /// </summary>
        public static bool TracingSupport => false;
    }
}
