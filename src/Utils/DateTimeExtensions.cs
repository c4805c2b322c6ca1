namespace PTM2.Utils
{
    public static class DateTimeExtensions
    {
        /// <returns>the last tick of the day, of the same kind</returns>
        public static DateTime EndOfDay(this DateTime dateTime)
        {
            return dateTime.Date.AddDays(1).AddTicks(-1);
        }
    }
}
