/*
 * Plain data records held by the task store: people, matters, projects, meetings, follow-ups,
 * reminders, and a family of ledger records sharing id, title, files and version fields. Money is
 * stored as whole cents in long values, and null means the amount is still undetermined. Money
 * parses, formats and range-checks those cents, and FinanceTotals combines them into the net-paid
 * and unpaid figures. The search types carry a query in and hits grouped by kind back out.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
namespace Misavex
{
    public sealed class Person
    {
        public string Id, Name, Updated;
        public string Organization = "", Department = "", Role = "", Description = "", Phone = "", Email = "";
        public long Version;
        public bool IsSelf;
        /// <summary>
        /// For example, Name "林悦" with Organization "示例同事" gives "林悦 · 示例同事". A self person whose
        /// name is not "我" also gets the translated " · 我" suffix after the name.
        /// </summary>
        public string Display => Name + (IsSelf && Name != "我" ? UiText.T(" · 我") : "") + (string.IsNullOrEmpty(Organization) ? "" : " · " + Organization);
    }
    public sealed class Matter
    {
        public string Id, Title, Due, DueTime, Completed;
        public long Version;
        public string Description = "";
        public string Owner = "self";
        public string Phase = "";
        public string Status = "active";
        public string ProjectId, Updated;
        public bool Followed;
        /// <summary>
        /// Maps a person id to free role text, as the demo seed does with "demo-lin".
        /// </summary>
        public Dictionary<string, string> Participants = new Dictionary<string, string>();
    }
    public sealed class FollowUp
    {
        public string Id, TaskId, PersonId, PersonName, Occurred, Recorded, Content, Outcome, Next;
        public string Reverted;
        public long Version;
    }
    public sealed class Reminder
    {
        public string Id, TaskId, Kind, Due, State, Snoozed;
        public long Revision;
    }
    public sealed class Project
    {
        public string Id, Title, Target, Completed, Updated;
        public long Version;
        public string Description = "", Owner = "self", Status = "active";
        public bool Followed;
        /// <summary>
        /// The follow detail hands over the project's documents; no page of this window lists
        /// them, so they are not kept.
        /// </summary>
        internal void SetCloudDocuments(Cloud.CloudDocument[] documents) { }
    }
    public sealed class Meeting
    {
        public string Id, Title, Start, End, DirectProjectId, Updated, CalendarTaskId;
        public long Version;
        public HashSet<string> Attendees = new HashSet<string>();
        public HashSet<string> MatterIds = new HashSet<string>(), TaskIds = new HashSet<string>();
        /// <summary>
        /// Any status other than "recorded" or "cancelled" shows as planned.
        /// </summary>
        public string StatusLabel => Status == "recorded" ? "已记录" : Status == "cancelled" ? "已取消" : "计划中";
        // 只有记录日程自身创建的任务才反映日程时间；用户另建并关联的任务不能覆盖时间线。
        internal bool CalendarLinked => !string.IsNullOrEmpty(CalendarTaskId) && TaskIds.Contains(CalendarTaskId);
        internal Meeting WithSchedule(string start, string end)
        {
            // MemberwiseClone is shallow, so the copy shares the Attendees, MatterIds and TaskIds
            // sets with the original; changing them through either object affects both.
            var copy = (Meeting)MemberwiseClone();
            copy.Start = start;
            copy.End = end;
            return copy;
        }
        public string Location = "", Agenda = "", Discussion = "", Minutes = "", Decisions = "";
        public string Status = "planned", CancelReason = "";
    }
    public class LedgerRecord
    {
        /// <summary>
        /// Each new record gets a fresh 32-character hex id unless one is assigned.
        /// </summary>
        public string Id = Guid.NewGuid().ToString("N");
        public string Title = "", Notes = "", Reason = "";
        public List<string> Files = new List<string>();
        public string MatterId, Updated;
        public long Version;
    }
    public sealed class Asset : LedgerRecord
    {
        public string Source = "managed", Location = "", OriginalName = "", Hash = "", SourceDevice;
        public long Size;
    }
    public sealed class Contract : LedgerRecord
    {
        public string Number = "", Status = "draft", Counterparty, Signed, Effective, QuoteId;
        public long? Amount;
    }
    public sealed class Budget : LedgerRecord { public long? Amount; }
    public sealed class QuoteLine
    {
        public string Name = "";
        public long? Amount;
    }
    public sealed class Quote : LedgerRecord
    {
        public string Supplier, Date, ValidUntil;
        public bool Invalid;
        public string Basis = "税费、运费待确认", Advantages = "";
        public List<QuoteLine> Lines = new List<QuoteLine>();
        /// <summary>
        /// An empty quote counts as incomplete, and a single unpriced line makes the whole quote
        /// incomplete.
        /// </summary>
        public bool Complete => Lines.Count > 0 && Lines.All(l => l.Amount != null);
        public long Subtotal => Lines.Sum(l => l.Amount ?? 0); // 只显示可见分项合计；待确定不计入。
    }
    public sealed class Decision : LedgerRecord
    {
        public string Outcome = "pending", Scope = "", Basis = "", Person, Date;
        public string PreviousId, QuoteId, MeetingId, QuoteSnapshot;
        public long QuoteVersion;
        public long? Amount;
    }
    public sealed class Payment : LedgerRecord
    {
        public string Payee, Date, ContractId;
        public long Amount;
        public bool Voided;
        public string DuplicateReason = "";
    }
    public sealed class Refund : LedgerRecord { public string PaymentId, Date; public long Amount; public bool Voided; }
    public sealed class RecordRevision { public long Version; public string Body, Reason, At; }
    public sealed class AssetLink { public string AssetId, Kind, RecordId, Purpose; }

    /// <summary>预算、已确定采购和付退款是不同口径。</summary>
    public sealed class FinanceTotals
    {
        public long? Budget, Selected;
        public long Paid, Refunded;
        /// <summary>
        /// The checked subtraction throws OverflowException instead of wrapping around.
        /// </summary>
        public long Net => checked(Paid - Refunded);
        /// <summary>
        /// Example: Selected 1200000, Paid 500000 and Refunded 100000 give Net 400000 and
        /// "¥8,000.00". If Net were 1300000, the result would be the overpaid text for ¥1,000.00.
        /// </summary>
        public string Unpaid => Selected == null ? "待确定"
            : Selected >= Net ? Money.Format(Selected - Net)
            : "超付 " + Money.Format(Net - Selected) + "，待核对";
    }
    public static class Money
    {
        /// <summary>
        /// 99999999999999 cents is ¥999,999,999,999.99.
        /// </summary>
        public const long Limit = 99999999999999L; // 金额以分为整数，不经过浮点。
        public static long? Parse(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            decimal value;
            // AllowDecimalPoint permits no sign or thousands separators, so "-1" and "1,000" fail
            // to parse. "12.5" becomes 1250, while "12.345" is rejected because value*100 is not a
            // whole number.
            if (!decimal.TryParse(text.Trim(), NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture, out value) || value < 0
                || value * 100 != decimal.Truncate(value * 100) || value * 100 > Limit)
                throw new ArgumentException("金额请填写非负数字，最多两位小数；留空表示待确定。");
            // The checks above keep this cast within the long range and exact.
            return (long)(value * 100);
        }
        public static string Input(long? value) => value == null ? ""
            : ((decimal)value.Value / 100).ToString("0.00", CultureInfo.InvariantCulture);
        public static string Format(long? value) => value == null ? "待确定"
            : "¥" + ((decimal)value.Value / 100).ToString("N2", CultureInfo.InvariantCulture);
        public static void Check(long? value, bool positive = false)
        {
            // Because && binds tighter than ||, null passes unless positive is set, and positive
            // mode rejects both null and zero.
            if (value != null && (value < 0 || value > Limit || positive && value == 0) || positive && value == null)
                throw new ArgumentException(positive ? "金额必须大于零。" : "金额超出范围。");
        }
    }
    public sealed class SearchOptions
    {
        public string Query = "", Kind = "";
        public bool IncludeCompleted, IncludeCancelled;
        public Dictionary<string, int> Limits = new Dictionary<string, int>();
    }
    public sealed class SearchHit
    {
        public string Kind, Id, Title, Context, Snippet, Status, Updated;
        public int Rank;
    }
    public sealed class SearchGroup
    {
        public string Kind, Label;
        public int Total;
        public List<SearchHit> Hits = new List<SearchHit>();
    }
    public sealed class SearchResults
    {
        public string Query;
        public int Total;
        public List<SearchGroup> Groups = new List<SearchGroup>();
    }
}
