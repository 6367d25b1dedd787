using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Microsoft.VisualBasic;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.PageSegmenter;
using Misavex.Cloud;
namespace Misavex
{
 public sealed partial class P1Shell
 {
  ContextMenu AssistantChangedMenu(Button owner,AssistantSource[] targets,string account,AssistantSource[] changed){var root=new ContextMenu{Width=320,Style=(Style)Window.Resources["AssistantChangedMenu"],PlacementTarget=owner,Placement=PlacementMode.Top,VerticalOffset=-6};
   // Headers are used only when some, but not all, targets changed. Every kind must be a key here,
   // because the later lookups index the dictionary directly.
   var names=new Dictionary<string,string>{{"task","待办"},{"matter",UiText.T("事项")},{"project",UiText.T("项目")},{"meeting","会议"},{"person",UiText.T("人员")},{"asset",UiText.T("资料")},{"contract","合同"},{"finance",UiText.T("费用")},{"web",UiText.T("网页")}};string group=null;bool split=changed.Length>0&&targets.Length>changed.Length;
   foreach(var record in targets){
    if(split){var result=changed.Any(t=>t.kind==record.kind&&t.id==record.id)?UiText.T("已修改"):UiText.T("相关记录");
     // A header is added whenever the label differs from the previous row's, so an interleaved
     // target order repeats headers.
     if(result!=group){root.Items.Add(new MenuItem{Header=new TextBlock{Text=result,FontSize=12,Foreground=Muted},IsEnabled=false,Padding=new Thickness(12,4,12,4),Style=(Style)Window.Resources["MonthCreateItem"]});group=result;}}
    Grid row=new Grid{Width=252,Height=24};row.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(24)});row.ColumnDefinitions.Add(new ColumnDefinition());row.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(40)});
    Viewbox icon=new Viewbox{Width=16,Height=16,HorizontalAlignment=HorizontalAlignment.Left,VerticalAlignment=VerticalAlignment.Center};
    var title=new TextBlock{Text=record.title,FontSize=14,TextWrapping=TextWrapping.NoWrap,TextTrimming=TextTrimming.CharacterEllipsis,VerticalAlignment=VerticalAlignment.Center};Grid.SetColumn(title,1);row.Children.Add(title);
    var type=new TextBlock{Text=names[record.kind],FontSize=12,Foreground=Muted,HorizontalAlignment=HorizontalAlignment.Right,VerticalAlignment=VerticalAlignment.Center};Grid.SetColumn(type,2);row.Children.Add(type);
    var item=new MenuItem{Header=row,Style=(Style)Window.Resources["MonthCreateItem"],ToolTip=names[record.kind]+" · "+record.title+(record.kind=="web"?"\n"+record.id:"")};
    // Contracts use the asset icon and web sources use the sources icon.
    icon.Child=record.kind=="web"?AssistantActionIcon("sources",item):NavIcon(record.kind=="contract"?"asset":record.kind,item,null);row.Children.Add(icon);
    AutomationProperties.SetName(item,(record.kind=="web"?UiText.T("打开网页来源："):UiText.T("打开工作记录："))+record.title);item.Click+=(s,e)=>OpenAssistantChangedRecord(record,account);
    root.Items.Add(item);}
   return root;}
  void AddAssistantChangedRecordAction(StackPanel actions,AssistantTurn turn){var targets=AssistantWorkRecords(turn);if(targets.Length==0)return;string account=assistantAccount;
   int changed=AssistantChangedRecords(turn).Length;
   var button=new Button{Width=28,Height=28,MinWidth=0,MinHeight=0,Padding=new Thickness(0),Margin=new Thickness(2,0,0,0),Style=(Style)Window.Resources["WindowTool"],Foreground=Muted,ToolTip=targets.Length==1?UiText.T("打开工作记录：")+targets[0].title:UiText.T("工作记录 · ")+targets.Length+UiText.T(" 条")+(changed>0?UiText.T(" · 已修改 ")+changed+UiText.T(" 条"):"")};
   button.Content=AssistantActionIcon("records-open",button);AutomationProperties.SetName(button,UiText.T("打开工作记录"));
   // Records are re-read at click time, and a click is ignored if the account changed after the
   // button was built.
   button.Click+=(s,e)=>{var current=AssistantWorkRecords(turn);if(account!=assistantAccount)return;
    if(current.Length==1)OpenAssistantChangedRecord(current[0],account);
    else if(current.Length>1){button.ContextMenu=AssistantChangedMenu(button,current,account,AssistantChangedRecords(turn));button.ContextMenu.IsOpen=true;}
    else assistantNotice.Text=UiText.T("相关记录已不存在，请刷新后查看。");};
   actions.Children.Add(button);}
  /// <summary>
  /// Finance kinds map to their ledger table, for example "quote" to "quotes", and open the finance
  /// view of the record's matter. If no record is found, nothing opens.
  /// </summary>
  void OpenAssistantSource(string kind,string id){if(new[]{"budget","quote","decision","payment","refund"}.Contains(kind)){string table=kind=="budget"?"budgets":kind=="quote"?"quotes":kind=="decision"?"decisions":kind=="payment"?"payments":"refunds";var financeRecord=cloudHost.Snapshot.ledger.FirstOrDefault(l=>l.kind==table&&l.Record().Id==id);if(financeRecord!=null)Open("finance",financeRecord.Record().MatterId);return;}
   // A follow-up opens its parent task.
   if(kind=="followup"){var work=Misavex.Cloud.WorkData.Find(cloudHost.Snapshot,kind,id);if(work!=null)Open("task",work.task_id);return;}
   Open(kind,id);}
  static string AssistantOperation(string op){switch(op){
   case "create":return UiText.T("新建");case "update":return UiText.T("修改");case "complete":return UiText.T("完成");case "restore":return UiText.T("重新打开");case "cancel":return UiText.T("取消");case "progress":return UiText.T("记录进展");case "delete":return UiText.T("删除");case "link":return UiText.T("建立关联");case "unlink":return UiText.T("取消关联");default:return op;}}
  /// <summary>
  /// Field names arrive in both lower and Pascal case, so both spellings are mapped. Unknown fields
  /// are shown as given.
  /// </summary>
  static string AssistantFieldName(string field){var names=new Dictionary<string,string>{{"title",UiText.T("名称")},{"Title",UiText.T("名称")},{"notes",UiText.T("说明")},{"Notes",UiText.T("说明")},{"status",UiText.T("状态")},{"Status",UiText.T("状态")},{"owner",UiText.T("负责人")},{"planned_date",UiText.T("计划日期")},{"planned_time",UiText.T("计划时间")},{"planned_minutes",UiText.T("用时（分钟）")},{"due_date",UiText.T("截止日期")},{"due_time",UiText.T("截止时间")},{"waiting_person",UiText.T("等待对象")},{"follow_at",UiText.T("下次跟进")},{"reminder_at",UiText.T("提醒时间")},{"occurred_at",UiText.T("实际发生日期/时间")},{"person_name",UiText.T("联系对象")},{"person_id",UiText.T("联系对象")},{"matter_id",UiText.T("事项")},{"MatterId",UiText.T("事项")},{"project_id",UiText.T("项目")},{"direct_project_id",UiText.T("直属项目")},{"phase",UiText.T("阶段")},{"start_at",UiText.T("开始时间")},{"end_at",UiText.T("结束时间")},{"location",UiText.T("地点")},{"agenda",UiText.T("议程")},{"minutes",UiText.T("纪要")},{"discussion",UiText.T("讨论")},{"decisions",UiText.T("决定")},{"cancel_reason",UiText.T("取消原因")},{"organization",UiText.T("公司/组织")},{"department",UiText.T("部门")},{"role",UiText.T("职务")},{"phone",UiText.T("电话")},{"email",UiText.T("邮箱")},{"participants",UiText.T("参与人员及角色")},{"attendees",UiText.T("参会人员")},{"matter_ids",UiText.T("关联事项")},{"task_ids",UiText.T("关联待办")},{"Amount",UiText.T("金额（元）")},{"Number",UiText.T("合同编号")},{"Counterparty",UiText.T("合同对方")},{"Supplier",UiText.T("供应商")},{"Payee",UiText.T("收款人")},{"Date",UiText.T("日期")},{"Signed",UiText.T("签署日期")},{"Effective",UiText.T("生效日期")},{"Reason",UiText.T("修改原因")},{"link_kind",UiText.T("关联类型")},{"link_id",UiText.T("关联记录")},{"purpose",UiText.T("用途")},{"Basis",UiText.T("报价口径")},{"Advantages",UiText.T("方案说明")},{"Lines",UiText.T("报价明细")},{"Files",UiText.T("关联资料")},{"ContractId","合同"},{"PaymentId",UiText.T("付款")},{"Voided",UiText.T("作废")},{"Invalid",UiText.T("失效")},{"Outcome",UiText.T("决策结果")},{"Person",UiText.T("决策人")},{"Scope",UiText.T("范围")},{"QuoteId",UiText.T("报价")},{"followed",UiText.T("关注")}};
   return names.TryGetValue(field,out var value)?value:field;}
  /// <summary>
  /// A null value or the literal "null" reads as not set, and text that is not JSON is shown raw.
  /// </summary>
  string AssistantChangeValue(string field,string value){if(value==null||value=="null")return UiText.T("未设置");object raw;try{raw=Json.Read<object>(value);}catch{return value;}
   if(raw is bool)return(bool)raw?UiText.T("是"):UiText.T("否");
   if(field=="participants"&&raw is Dictionary<string,object> participants)return participants.Count==0?UiText.T("无"):string.Join("；",participants.Select(p=>P(p.Key)+"："+Convert.ToString(p.Value)));
   if(raw is object[] list){if(list.Length==0)return UiText.T("无");
    // Each line item shows its name and amount to two decimals, for example 1200 becomes "1200.00
    // 元". A missing amount shows as to be decided.
    if(field=="Lines")return string.Join("；",list.Select(item=>item is Dictionary<string,object> line?(line.ContainsKey("Name")?Convert.ToString(line["Name"]):UiText.T("未命名项目"))+"："+(line.ContainsKey("Amount")&&line["Amount"]!=null?Convert.ToDecimal(line["Amount"]).ToString("0.00")+UiText.T(" 元"):UiText.T("待确定")):UiText.T("明细待核对")));
    if(new[]{"attendees","matter_ids","task_ids","Files"}.Contains(field))return string.Join("、",list.Select(item=>AssistantRelatedName(Convert.ToString(item))));}
   // Numbers, objects and other arrays fall back to the raw JSON text.
   string text=raw as string;if(text==null)return value;
   // An unknown status falls through to the later checks and finally to the raw text.
   if(field=="status"||field=="Status"||field=="Outcome"){var states=new Dictionary<string,string>{{"todo","待处理"},{"doing","进行中"},{"active","进行中"},{"waiting","等待中"},{"completed","已完成"},{"done","已完成"},{"cancelled","已取消"},{"planned","计划中"},{"recorded","已记录"},{"draft","草稿"},{"signed","已签署"},{"terminated","已终止"},{"other","其他"},{"pending",UiText.T("待决策")},{"selected","已选定"},{"deferred","暂缓"},{"withdrawn","已撤回"}};
    if(states.TryGetValue(text,out var label))return label;}
   if(new[]{"owner","waiting_person","person_id","Counterparty","Supplier","Payee","Person"}.Contains(field))return P(text);
   if(field=="matter_id"||field=="MatterId")return M(text);if(field=="project_id"||field=="direct_project_id")return ProjectName(text);
   if(new[]{"QuoteId","ContractId","PaymentId","PreviousId","MeetingId","link_id"}.Contains(field))return AssistantRelatedName(text);
   return text;}
  /// <summary>
  /// Lookup order is tasks, then records, then ledger, and the first id match wins.
  /// </summary>
  string AssistantRelatedName(string id){if(string.IsNullOrEmpty(id))return UiText.T("未设置");
   var task=cloudHost.Snapshot.tasks.FirstOrDefault(r=>r.id==id);if(task!=null)return task.title;
   var record=cloudHost.Snapshot.records.FirstOrDefault(r=>r.id==id);if(record!=null)return record.title;
   var finance=cloudHost.Snapshot.ledger.Select(l=>l.Record()).FirstOrDefault(r=>r.Id==id);if(finance!=null)return finance.Title;
   return UiText.T("未找到关联记录");}
  static string AssistantProposalDisposition(IEnumerable<AssistantTurn> turns,AssistantTurn proposal){
   // An interrupted result counts as dismissed whatever the reviews say.
   if(proposal.result!=null&&proposal.result.interrupted)return "dismissed";
   // Only the last finished turn's review that names this proposal and says dismissed or
   // superseded counts. Any other review state leaves the proposal open (null).
   var review=turns.Where(t=>t.status=="done"&&t.result!=null).Select(t=>t.result.proposal_review).LastOrDefault(r=>r!=null&&r.turn_id==proposal.id&&(r.state=="dismissed"||r.state=="superseded"));
   return review==null?null:review.state;}
  /// <summary>
  /// A null or untracked thread is checked against no turns, so only the interrupted rule can
  /// apply.
  /// </summary>
  string AssistantProposalDisposition(string thread,AssistantTurn proposal){return AssistantProposalDisposition(thread!=null&&assistantTurns.TryGetValue(thread,out var tracked)?(IEnumerable<AssistantTurn>)tracked:new AssistantTurn[0],proposal);}
  /// <summary>
  /// Asks the service to confirm the proposal off the UI thread. On success the new result replaces
  /// the old one but keeps the earlier replacement_id, and it returns true only if the same account
  /// and thread are still shown and the render succeeds.
  /// </summary>
  // Built copy: VerifyAssistantProposal in P1Shell.AssistantActions.cs.
#if FIRST_COMMIT_COPY
  async Task<bool> VerifyAssistantProposal(string account,string thread,AssistantTurn proposal,bool draft)
  {var result=await Task.Run(()=>commands.ConfirmAssistantProposal(proposal.id));
   if(result.ok)
   {var previous=proposal.result.proposal_review;
    proposal.result=result;
    if(previous!=null)result.proposal_review.replacement_id=previous.replacement_id;
    return account==assistantAccount&&thread==assistantThreadId&&RenderAssistant(thread,true,draft);
   }
   // The await may have outlasted an account or thread switch, so a stale failure changes nothing.
   if(account!=assistantAccount||thread!=assistantThreadId)return false;
   // While this thread is still sending, a failure only re-renders and does not mark the proposal
   // dismissed.
   if(assistantSending.Contains(thread))return RenderAssistant(thread,true,draft);
   // A failed confirmation is treated as dismissed locally. The busy and second-confirmation flags
   // are cleared so the buttons are not left stuck.
   proposal.result.proposal_review=new AssistantProposalReview{turn_id=proposal.id,state="dismissed"};
   assistantActionBusy.Remove(proposal.id);
   assistantActionSecond.Remove(proposal.id);
   bool rendered=RenderAssistant(thread,true,draft);
   assistantNotice.Text=UiText.T("以上变更已被刷新或新的确认替换，请刷新后查看最新状态。");
   return rendered;}
#endif
  Border AssistantActionsCard(AssistantTurn turn){AssistantAction[] actions=turn.result.actions;string disposition=AssistantProposalDisposition(assistantThreadId,turn);bool awaitingAccepted=actions.Any(a=>a.state=="submitted");var panel=new StackPanel();
   // Title precedence: all done, then any submitted, then superseded, then dismissed, and
   // otherwise pending.
   string title=actions.All(a=>a.state=="done")?"已执行的变更":awaitingAccepted?"待云端确认":disposition=="superseded"?"已替换":disposition=="dismissed"||actions.All(a=>a.state=="dismissed")?"已放弃的变更":"待确认的变更";
   panel.Children.Add(AssistantText(UiText.T(title),14,true));
   foreach(var action in actions){var stack=new StackPanel{Margin=new Thickness(0,8,0,8)};
    stack.Children.Add(AssistantText(AssistantOperation(action.operation)+" · "+action.title,14,true));
    // Progress actions show only the new value, and their notes field is labelled as progress
    // content.
    foreach(var change in action.changes??new AssistantChange[0])stack.Children.Add(AssistantText((action.operation=="progress"&&change.field=="notes"?UiText.T("进展内容"):AssistantFieldName(change.field))+"："+(action.operation=="progress"?"":AssistantChangeValue(change.field,change.before)+" → ")+AssistantChangeValue(change.field,change.after),12,false));
    if(!string.IsNullOrWhiteSpace(action.reason))stack.Children.Add(AssistantText(UiText.T("原因：")+action.reason,12,false));
    // An action's own state outranks the proposal's disposition.
    string state=action.state=="done"?"已保存到云端":action.state=="submitted"?"待云端确认":action.state=="dismissed"||disposition=="dismissed"?"已放弃":disposition=="superseded"?"已替换":"待确认";
    stack.Children.Add(AssistantText(UiText.T(state),12,false));if(!string.IsNullOrEmpty(action.error))stack.Children.Add(AssistantText(action.error,12,false));
    panel.Children.Add(stack);}
   // Submitted actions still count as pending, so the row can offer the background-tasks button.
   bool pending=actions.Any(a=>a.state!="done"&&a.state!="dismissed");bool busy=assistantActionBusy.Contains(turn.id);
   if(pending){var row=new WrapPanel();
    // Confirm and discard appear only while no disposition exists. The second-confirmation flag
    // adds a warning and changes the button label.
    if(disposition==null){if(assistantActionSecond.Contains(turn.id))panel.Children.Add(AssistantText(UiText.T("请再次确认以上删除或批量修改，执行后会改变原记录。"),12,true));
    // A null thread id is mapped to "" for the sending check.
    bool enabled=!busy&&commands.Writable&&!AssistantCurrentArchived&&!assistantSending.Contains(assistantThreadId??"");var confirm=AssistantButton(assistantActionSecond.Contains(turn.id)?UiText.T("确认执行以上变更"):UiText.T("确认执行"),()=>AssistantConfirmActions(turn),true);AutomationProperties.SetName(confirm,UiText.T("确认执行助手变更"));confirm.IsEnabled=enabled;row.Children.Add(confirm);
    var dismiss=AssistantButton(UiText.T("放弃未提交项"),()=>ReconcileSubmittedAssistantAction(turn),false);dismiss.IsEnabled=enabled;row.Children.Add(dismiss);}
    if(awaitingAccepted)row.Children.Add(AssistantButton(UiText.T("查看后台任务"),()=>cloudHost.OpenBackground(),false));
    panel.Children.Add(row);}
   var border=new Border{Background=UiTheme.Brush("#FFFFFF"),BorderBrush=UiTheme.Brush("#DCE3EE"),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(8),Padding=new Thickness(16),Margin=new Thickness(18,4,0,8),Child=panel};
   return border;}
  // Built copy: ReconcileAssistantActions in P1Shell.AssistantActions.cs.
#if FIRST_COMMIT_COPY
  async Task ReconcileAssistantActions(string thread,AssistantTurn[] turns)
  {await Task.Run(()=>commands.ReconcileAssistantActions(turns));
   // After the await, reconciliation stops if the user switched threads or the thread's turns are
   // no longer tracked.
   if(thread!=assistantThreadId||!assistantTurns.TryGetValue(thread,out var current))return;
   bool render=false;
   // With no snapshot, the set stays null and attachment cleanup is skipped.
   var cleanedThreads=cloudHost.Snapshot==null?null:new HashSet<string>(cloudHost.Snapshot.threads.Where(t=>t.deleted_at!=null||t.archived).Select(t=>t.thread_id));
   foreach(var turn in current)
   {if(turn.result==null||turn.result.actions.Length==0)continue;
    var action=AssistantProposalDisposition(current,turn);
    if(action==null){
     // Attachments whose source thread is deleted or archived are dropped. If any were dropped,
     // the turn's attachment is forgotten and a render is queued.
     if(cleanedThreads!=null){int removed=turn.result.attachments.RemoveAll(item=>cleanedThreads.Contains(item.source_thread_id));if(removed>0){ForgetAssistantAttachment(thread,turn);render=true;}}
     // Each open proposal is re-verified in turn, one awaited call at a time, with the draft flag
     // set.
     if(turn.result.actions.Length>0){await VerifyAssistantProposal(assistantAccount,thread,turn,true);if(thread!=assistantThreadId)return;}
     continue;}
    // Open actions take the disposition: superseded becomes the action state dismissed, and
    // dismissed stays dismissed. Actions already done or dismissed are left as they are.
    foreach(var command in turn.result.actions)if(command.state!="done"&&command.state!="dismissed"){command.state=action=="superseded"?"dismissed":action;render=true;}}
   // Threads whose id starts with "draft:" render in draft mode.
   if(render)RenderAssistant(thread,thread!=null&&thread.StartsWith("draft:"),thread!=null&&thread.StartsWith("draft:"));
  }
#endif
 }
}
