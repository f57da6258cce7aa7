namespace GalteVan.Core.DataProviders.Extensions
{
    public static class DateTimeExtensions
    {
        /// <summary>
        /// Convert DateTime object to Unixtime value
        /// </summary>
        public static long ConvertToUnixTime(this DateTime datetime)
        {
            DateTime sTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // Subtraction ignores Kind, so a Local value is converted to UTC first. The cast truncates
            // toward zero, and 1970-01-02 gives 86400000.
            DateTime value = datetime.Kind == DateTimeKind.Local ? datetime.ToUniversalTime() : datetime;
            return (long)(value - sTime).TotalMilliseconds;
        }
    }
}
