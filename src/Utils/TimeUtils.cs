namespace PTM2.Utils
{
    /// <summary>
    /// Unix time in seconds.
    /// </summary>
    public static class TimeUtils
    {
        /// <summary>
        /// A local or unspecified time is read as local time.
        /// </summary>
        public static long DateTimeToUnixTimestamp(DateTime dateTime)
        {
            return new DateTimeOffset(dateTime).ToUnixTimeSeconds();
        }

        public static long UnixTimeNow()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        /// <returns>the time in UTC</returns>
        public static DateTime UnixTimeToDateTime(long unixTime)
        {
            return DateTimeOffset.FromUnixTimeSeconds(unixTime).UtcDateTime;
        }
    }
}
