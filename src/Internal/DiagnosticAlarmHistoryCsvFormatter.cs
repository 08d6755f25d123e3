/*
 * Builds the CSV text of alarm history for a diagnostic export. Format writes one localized header
 * row and then one row per alarm, in the same nine-column order. Each value is turned into text by
 * the small Format helpers and joined by AppendRow, which passes every value through EscapeField.
 * Labels come from Loc.T, which is given a key and a default text.
 */
using System.Text;
using SDM.Core.Enums;
using SDM.Core.Models;
using SDM.UI.Foundation.Localization;

namespace Plugin.Platform.Storage.Internal;

/// <summary>
/// 把报警历史行格式化为诊断导出 CSV。
/// 不产生文件系统副作用。
/// </summary>
internal static class DiagnosticAlarmHistoryCsvFormatter
{
    internal static string Format(IEnumerable<Alarm> alarms)
    {
        // Only the sequence itself is checked here; each element is read directly in the loop
        // below.
        ArgumentNullException.ThrowIfNull(alarms);

        var sb = new StringBuilder();
        AppendRow(sb,
            Loc.T("AlarmMgmt.ColTime", "时间"),
            Loc.T("AlarmMgmt.ColOccurredTime", "发生时间"),
            Loc.T("AlarmMgmt.ColLevel", "级别"),
            Loc.T("AlarmMgmt.ColState", "状态"),
            Loc.T("AlarmMgmt.ColAlarmId", "报警编号"),
            Loc.T("AlarmMgmt.ColCategory", "类别"),
            Loc.T("AlarmMgmt.ColMessage", "报警信息"),
            Loc.T("AlarmMgmt.ColSource", "来源"),
            Loc.T("AlarmMgmt.ColDuration", "持续时间"));

        foreach (var a in alarms)
        {
            // An alarm that is still open measures its duration up to DateTime.Now, so exporting
            // the same alarm twice shows a growing duration. A blank category or blank message
            // text falls back to a localized placeholder.
            AppendRow(sb,
                a.UpdatedTime.ToString("yyyy-MM-dd HH:mm:ss"),
                a.OccurredTime.ToString("yyyy-MM-dd HH:mm:ss"),
                FormatLevel(a.Level),
                FormatState(a),
                a.AlarmId,
                string.IsNullOrWhiteSpace(a.Category) ? Loc.T("AlarmMgmt.Uncategorized", "未分类") : a.Category,
                string.IsNullOrWhiteSpace(a.MessageInfo?.DefaultText) ? Loc.T("AlarmMgmt.NoMessage", "无消息") : a.MessageInfo!.DefaultText,
                FormatSource(a),
                FormatDuration((a.ClearedTime ?? DateTime.Now) - a.OccurredTime));
        }

        return sb.ToString();
    }

    /// <summary>
    /// Any level other than the four named ones, Info included, is shown with the info label.
    /// </summary>
    private static string FormatLevel(AlarmLevel level) => level switch
    {
        AlarmLevel.Fatal => Loc.T("AlarmMgmt.LevelFatal", "致命"),
        AlarmLevel.Critical => Loc.T("AlarmMgmt.LevelCritical", "严重"),
        AlarmLevel.Error => Loc.T("AlarmMgmt.LevelError", "错误"),
        AlarmLevel.Warning => Loc.T("AlarmMgmt.LevelWarning", "警告"),
        _ => Loc.T("AlarmMgmt.LevelInfo", "提示"),
    };

    private static string FormatState(Alarm alarm)
    {
        // Cleared takes precedence over the Acknowledged flag, so an alarm that is both cleared
        // and acknowledged reads as cleared.
        if (alarm.IsCleared)
        {
            return Loc.T("AlarmMgmt.StateCleared", "已清除");
        }

        return alarm.State.HasFlag(AlarmState.Acknowledged)
            ? Loc.T("AlarmMgmt.StateAcknowledged", "已确认")
            : Loc.T("AlarmMgmt.StateActive", "活动中");
    }

    private static string FormatSource(Alarm alarm)
    {
        if (alarm.SourceInfo == null)
        {
            return Loc.T("AlarmMgmt.UnknownSource", "未知来源");
        }

        return $"{alarm.SourceInfo.PluginId}:{alarm.SourceInfo.SourceType}:{alarm.SourceInfo.SourceKey}";
    }

    private static string FormatDuration(TimeSpan duration)
    {
        // The clamp makes an occurred time later than the end time give 00:00:00 instead of a
        // negative span.
        if (duration < TimeSpan.Zero)
        {
            duration = TimeSpan.Zero;
        }

        if (duration.TotalDays >= 1)
        {
            // For example, 1 day 2 h 3 min 4 s gives "1天 02:03:04" with the default unit; below
            // one day the day part is dropped and only hh:mm:ss is written.
            return $"{(int)duration.TotalDays}{Loc.T("AlarmMgmt.DurationDayUnit", "天")} {duration.Hours:00}:{duration.Minutes:00}:{duration.Seconds:00}";
        }

        return duration.ToString("hh\\:mm\\:ss");
    }

    private static void AppendRow(StringBuilder sb, params string[] fields)
    {
        for (var i = 0; i < fields.Length; i++)
        {
            if (i > 0)
            {
                sb.Append(',');
            }

            sb.Append(EscapeField(fields[i]));
        }

        sb.AppendLine();
    }

    /// <summary>
    /// CSV 字段转义：含逗号/引号/换行时用双引号包裹并把引号双写。
    /// 输出可被 Excel 直接打开。
    /// </summary>
    internal static string EscapeField(string? field)
    {
        if (string.IsNullOrEmpty(field))
        {
            return string.Empty;
        }

        // For example, a"b becomes "a""b" with surrounding quotes, while null or empty input gives
        // an empty field.
        var needsQuote = field.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0;
        if (!needsQuote)
        {
            return field;
        }

        return "\"" + field.Replace("\"", "\"\"") + "\"";
    }
}
