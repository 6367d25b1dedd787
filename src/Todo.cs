/*
 * Holds one to-do item and derives display labels, overdue checks and a planned time range from
 * its fields. Dates are kept as yyyy-MM-dd strings and times as HH:mm strings, which are parsed
 * only when a label or check needs them. Copy makes an editable duplicate, and
 * ValidatePlanDuration checks that a planned span stays within the day.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.ExceptionServices;

namespace Misavex {
public sealed class Todo{
public string Id{get;set;}public string Title{get;set;}public string Notes{get;set;}public string Planned{get;set;}public string Due{get;set;}
public bool Done{get;set;}public long Version{get;set;}public string Created{get;set;}public string Updated{get;set;}public string Completed{get;set;}
public string CheckMark=>Done?"✓":"";public string CompletionLabel=>(Done?"重新打开：":"完成：")+Title;
public string Summary=>string.IsNullOrEmpty(Notes)?"暂无补充说明":Notes.Replace("\r"," ").Replace("\n"," ");
public string ScheduleLabel=>!string.IsNullOrEmpty(Planned)?"计划 "+Friendly(Planned):"未安排";
public string DueLabel=>!string.IsNullOrEmpty(Due)?"截止 "+Friendly(Due):"";
/// <summary>
/// Zero-padded yyyy-MM-dd strings sort in date order, so an ordinal comparison with today's
/// formatted date acts as a date comparison.
/// </summary>
public bool Overdue=>!Done&&!string.IsNullOrEmpty(Due)&&string.CompareOrdinal(Due,DateTime.Today.ToString("yyyy-MM-dd"))<0;
public string Status="todo";
public string Owner="self";public long ScheduleRevision=1;public Dictionary<string,string> Participants=new Dictionary<string,string>();public string MatterId;public string WaitingPerson;
public string FollowAt; public string ReminderAt; public string PlannedTime; public string DueTime; public string PreviousStatus; public string PreviousWaiting; public string PreviousFollow; public string CancelReason; public string Cancelled; public int PlannedMinutes; public string DirectProjectId=null; public string OriginMeetingId=null;
/// <summary>
/// A date that does not parse as yyyy-MM-dd is shown unchanged.
/// </summary>
public static string Friendly(string date){if(string.IsNullOrEmpty(date))return "未设置";DateTime d;if(!DateTime.TryParseExact(date,"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out d))return date;
 if(d==DateTime.Today)return "今天";if(d==DateTime.Today.AddDays(1))return "明天";return d.ToString(UiText.DatePattern("M月d日"),UiText.Culture);}
/// <summary>
/// A zero duration skips the time checks; otherwise start plus length must not pass midnight, so
/// 23:00 with 90 minutes gives 1380+90=1470 and throws.
/// </summary>
public void ValidatePlanDuration(){DateTime t; if(PlannedMinutes<0||PlannedMinutes>1440||(PlannedMinutes>0 && (Planned==null||!DateTime.TryParseExact(PlannedTime,"HH:mm",CultureInfo.InvariantCulture,DateTimeStyles.None,out t)||t.TimeOfDay.TotalMinutes+PlannedMinutes>1440))) throw new ArgumentException("计划结束须晚于开始，且不能超过当天 24:00。");}
    /// <summary>
    /// For example, 09:30 with 45 minutes gives 570+45=615 minutes, shown as 09:30—10:15.
    /// </summary>
    public string PlannedRange{get{if(PlannedTime==null)return "";var end=(int)TimeSpan.Parse(PlannedTime).TotalMinutes+PlannedMinutes;return PlannedTime+(PlannedMinutes>0?"—"+(end/60).ToString("00")+":"+(end%60).ToString("00"):"");}}
public bool Active{get{return Status=="todo"||Status=="doing"||Status=="waiting";}}public string StatusLabel{get{return Label(Status);}}
public static string Label(string s){switch(s){case "waiting":return "等待中";case "doing":return "进行中";case "completed":return "已完成";case "cancelled":return "已取消";default:return "待处理";}}
/// <summary>
/// The clone shares its strings, but Participants gets its own dictionary so edits to the copy
/// leave the original's entries alone.
/// </summary>
public Todo Copy(){var copy=(Todo)MemberwiseClone();copy.Participants=new Dictionary<string,string>(Participants);return copy;}
public bool IsOverdue(DateTime now){if(!Active||Due==null)return false;
 // With no due time, the item becomes overdue only from the day after its due date.
 if(DueTime==null)return DateTime.ParseExact(Due,"yyyy-MM-dd",CultureInfo.InvariantCulture).Date<now.Date;
return DateTime.ParseExact(Due+" "+DueTime,"yyyy-MM-dd HH:mm",CultureInfo.InvariantCulture)<now;}
}
}
