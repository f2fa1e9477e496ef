namespace Pirateers
{
    public static class PirateersValidationClient
    {
        public static bool TracingSupport => false;
    }
}
