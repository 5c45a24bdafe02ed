namespace ComfortAudit.Core
{
    public static class RestedMath
    {
        /// <summary>Time left for the "kept" message: 754.3 gives "12m 34s", under a minute "45s".</summary>
        public static string Format(float seconds)
        {
            int total = (int)System.Math.Round(System.Math.Max(0f, seconds));
            int minutes = total / 60;
            return minutes > 0 ? minutes + "m " + (total % 60) + "s" : total + "s";
        }
    }
}
