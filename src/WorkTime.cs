/*
 * Converts between Beijing wall-clock times (UTC+8) and stored strings: ParseInput and Stamp turn
 * a local time into a UTC ISO 8601 stamp, while Local and Show read back either that form or a
 * plain yyyy-MM-dd date.
 */
using System;
using System.Globalization;

namespace Misavex
{
    /// <summary>中国标准时间工具。</summary>
    public static class WorkTime
    {
        /// <summary>当前北京时间，不依赖系统默认时区。</summary>
        public static DateTime Now => DateTime.UtcNow.AddHours(8);
        /// <summary>将北京时间换算为 UTC 的 ISO 8601 字符串。调用方必须传入本地北京时间。</summary>
        public static string Stamp(DateTime local) => new DateTimeOffset(
            DateTime.SpecifyKind(local, DateTimeKind.Unspecified), TimeSpan.FromHours(8)).UtcDateTime.ToString("o");
        /// <summary>Writes a stored stamp again in the UTC form of Stamp(DateTime).</summary>
        public static string Stamp(string stamp) => Stamp(Local(stamp));
        /// <summary>读取两种格式：日期=北京时间，带时区时间=UTC。</summary>
        public static DateTime Local(string stamp)
        {
            // yyyy-MM-dd 天然是业务日期：生效、签署、到期不应被按 UTC 再移动一天。
            if (stamp != null && stamp.Length == 10)
                return DateTime.ParseExact(stamp, "yyyy-MM-dd", CultureInfo.InvariantCulture);
            // An offset stamp such as 2026-10-23T06:00:00Z becomes 14:00 on the same day, which is
            // what lets Stamp(string) round-trip a stored stamp.
            return DateTimeOffset.Parse(stamp, CultureInfo.InvariantCulture).ToOffset(TimeSpan.FromHours(8)).DateTime;
        }
        public static string Show(string stamp) => string.IsNullOrEmpty(stamp) ? "未设置"
            : stamp.Length == 10 ? stamp : Local(stamp).ToString("yyyy-MM-dd HH:mm");
        public static string Date(DateTime date) => date.ToString("yyyy-MM-dd");
        public static string ParseInput(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            // Only this space-separated minute format is accepted, so 2026-10-23 14:00 gives
            // 2026-10-23T06:00:00.0000000Z, while input with seconds or a T separator throws.
            if (!DateTime.TryParseExact(value.Trim(), "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var local))
                throw new ArgumentException("请填写日期和时间，如 2026-10-23 14:00。");
            return Stamp(local);
        }
    }

}
