/*
 * Converts between Unix timestamps in seconds and local DateTime values, both counted from
 * midnight on 1 January 1970 UTC.
 */
using System;

namespace bravebex.com
{
    public class Fun
    {
        /// <summary>
        /// 将Unix时间戳格式数据转换为C# DateTime时间格式
        /// </summary>
        /// <param name="l">Unix时间戳格式</param>
        /// <returns>DateTime时间格式</returns>
        public static DateTime UTCToDateTime(double l)
        {

            //得到1970年1月1号0:00的DateTime格式数据       
            DateTime dt_1 = new DateTime(1970, 1, 1, 0, 0, 0);
            dt_1 = dt_1.AddSeconds(l);
            // The epoch has Kind Unspecified, which ToLocalTime treats as UTC; at UTC+8, l = 0
            // returns 1970-01-01 08:00.
            return dt_1.ToLocalTime();

        }


        /// <summary>
        /// 将c# DateTime时间格式转换为Unix时间戳格式
        /// </summary>
        /// <param name="vDate">DateTime时间格式</param>
        /// <returns>Unix时间戳格式</returns>
        public static double DateTimeToUTC(DateTime vDate)
        {
            TimeZone vTimeZone = TimeZone.CurrentTimeZone;
            //得到1970年1月1号0:00的DateTime格式数据       
            DateTime dt_1 = new DateTime(1970, 1, 1, 0, 0, 0);
            TimeSpan toNow = vDate.Subtract(dt_1);
            // vDate is read as local time whatever its Kind: at UTC+8, 1970-01-01 08:00 gives
            // 28800 − 28800 = 0 seconds.
            return toNow.TotalSeconds - vTimeZone.GetUtcOffset(vDate).TotalSeconds;

        }
    }
}
