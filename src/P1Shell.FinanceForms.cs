/*
 * Builds the finance screens of the shell and the dialog forms behind them: a matter's finance
 * page, a contract page, and forms for quotes, decisions, payments and refunds. Each Edit method
 * builds a Form around a new record or one returned by store.Clone. It then passes RunForm a
 * closure that calls the matching Save method. That method copies the controls back into the
 * record, writes it with commands.SaveLedger, accepts the form and shows a note. Quote and
 * decision saves also set view to the matter's finance page. A few small task and matter actions
 * and predicates, plus Busy for reporting failed writes, sit alongside.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Misavex
{
public sealed partial class P1Shell
{
 /// <summary>
 /// A waiting task is not completed here; it goes to Follow instead, and CompleteTask runs only for
 /// other statuses.
 /// </summary>
 async Task Advance(Todo t){if(t.Status=="waiting"){Follow(t,null);return;}await CompleteTask(t);}
 async Task TogglePin(Todo t){await commands.ChangeStatus(t,t.Status=="todo"?"doing":"todo",null,null,null);Refresh();}
 /// <summary>
 /// Nothing changes if the user declines the confirmation; EndMatter is called with false to reopen
 /// rather than end.
 /// </summary>
 async Task ReopenMatter(Matter m){if(!Confirm(UiText.T("重新打开事项，已结束的待办保持原状态。"),"请确认"))return;await commands.EndMatter(m,false);Refresh();}
 static bool ActiveIn(Todo t,Matter m)=>t.MatterId==m.Id&&t.Active;
 static bool InMatter(Todo t,Matter m)=>t.MatterId==m.Id;
 static bool ForReminder(Todo x,Reminder r)=>x.Id==r.TaskId;
 static bool InMatter(Quote q,string matter)=>q.MatterId==matter;
 static bool InMatter(Contract c,string matter)=>c.MatterId==matter;
 /// <summary>
 /// The hint shows only while the quick-entry box is empty, so it must be re-run whenever
 /// quick.Text changes.
 /// </summary>
 void QuickHint(TextBlock quickHint){quickHint.Visibility=quick.Text.Length==0?Visibility.Visible:Visibility.Collapsed;}
 /// <summary>
 /// Rows are matched by their Grid, so the remove button of any row finds its own tuple even after
 /// earlier rows were removed and the list shifted.
 /// </summary>
 static void RemoveRow(List<Tuple<TextBox,TextBox,Grid>> rows,Panel panel,Grid row)
 {
  var found=rows.Find(r=>r.Item3==row);
  rows.Remove(found);
  panel.Children.Remove(row);
 }
 async Task SaveQuote(Quote q,Form f,string matter,TextBox title,ComboBox supplier,DatePicker date,DatePicker valid,TextBox basis,
  List<Tuple<TextBox,TextBox,Grid>> rows,TextBox advantages,TextBox notes,CheckBox invalid,Dictionary<string,CheckBox> files)
 {
  q.Title=title.Text;q.Supplier=Value(supplier);q.Date=Form.DateValue(date);q.ValidUntil=Form.DateValue(valid);q.Basis=basis.Text;
  // Line order follows the rows list, which keeps the order rows were added. An amount box left
  // empty is expected to parse to null, which keeps that line undetermined.
  q.Lines=rows.Select(r=>new QuoteLine{Name=r.Item1.Text,Amount=Money.Parse(r.Item2.Text)}).ToList();
  q.Advantages=advantages.Text;q.Notes=notes.Text;q.Invalid=invalid.IsChecked==true;q.Files=Selected(files).ToList();
  await commands.SaveLedger(q);view.Kind="finance";view.Id=matter;f.Accept();Note(UiText.T("报价版本已保存，已有决策快照保持原值。"));
 }
 /// <summary>
 /// Outcome and quote choice together decide what the user may type. For example, outcome
 /// "selected" with quote "" enables scope, total and basis. Outcome "selected" with a quote chosen
 /// enables only the quote box. Any other outcome disables all four.
 /// </summary>
 static void DecisionEnabled(ComboBox outcome,ComboBox quote,TextBox scope,TextBox total,TextBox basis)
 {
  var selected=Value(outcome)=="selected";
  quote.IsEnabled=selected;
  scope.IsEnabled=total.IsEnabled=basis.IsEnabled=selected&&Value(quote)=="";
 }
 async Task SaveDecision(Decision d,Form f,string matter,ComboBox outcome,ComboBox person,DatePicker date,TextBox notes,ComboBox quote,
  TextBox scope,TextBox total,TextBox basis,ComboBox meeting,Dictionary<string,CheckBox> files,TextBox reason)
 {
  d.Outcome=Value(outcome);d.Person=Value(person);d.Date=Form.DateValue(date);d.Notes=notes.Text;d.Scope=scope.Text;d.Basis=basis.Text;
  // The typed total is kept only for a selected outcome with no quote chosen, matching the fields
  // DecisionEnabled leaves enabled; otherwise Amount is null.
  d.Amount=d.Outcome=="selected"&&Value(quote)==""?Money.Parse(total.Text):null;
  // Quote fields are cleared first, so a draft that had a quote but is now deferred or manual
  // keeps no stale link.
  var chosen=Value(quote);d.QuoteId=null;d.QuoteVersion=0;
  // The option value is built in EditDecision as id + ":" + version. For example, "q7:3" gives
  // QuoteId "q7" and QuoteVersion 3.
  if(d.Outcome=="selected"&&!string.IsNullOrEmpty(chosen)){var parts=chosen.Split(':');d.QuoteId=parts[0];d.QuoteVersion=long.Parse(parts[1]);}
  // Reason is null when the form had no current decision to change, and then an empty string is
  // stored.
  d.MeetingId=Null(Value(meeting));d.Files=Selected(files).ToList();d.Reason=reason==null?"":reason.Text;
  await commands.SaveLedger(d);view.Kind="finance";view.Id=matter;f.Accept();Note(UiText.T("决策已记录，选定金额按本次依据保存。"));
 }
 async Task SavePayment(Payment p,Form f,TextBox amount,DatePicker date,ComboBox party,ComboBox contract,TextBox notes,
  Dictionary<string,CheckBox> files,TextBox duplicate,CheckBox voided,TextBox reason)
 {
  // An empty or unparseable amount is stored as 0, not null, unlike quote lines and decision
  // amounts.
  p.Amount=Money.Parse(amount.Text) ?? 0;p.Date=Form.DateValue(date);p.Payee=Value(party);p.ContractId=Null(Value(contract));p.Notes=notes.Text;
  // voided is null for a new payment, so Voided is false until an edit form offers the checkbox.
  p.Files=Selected(files).ToList();p.DuplicateReason=duplicate.Text;p.Voided=voided!=null&&voided.IsChecked==true;p.Reason=reason==null?"":reason.Text;
  // Unlike quote and decision saves, view is not changed here, so the page the user came from
  // stays in view.
  await commands.SaveLedger(p);f.Accept();Note(UiText.T("付款事实已保存。"));
 }
 async Task SaveRefund(Refund r,Form f,TextBox amount,DatePicker date,TextBox notes,Dictionary<string,CheckBox> files,CheckBox voided,TextBox reason)
 {
  r.Amount=Money.Parse(amount.Text) ?? 0;r.Date=Form.DateValue(date);r.Notes=notes.Text;r.Files=Selected(files).ToList();
  r.Voided=voided!=null&&voided.IsChecked==true;r.Reason=reason==null?"":reason.Text;
  await commands.SaveLedger(r);f.Accept();Note(UiText.T("退款事实已保存。"));
 }
 /// <summary>The finance page of one matter: budget, quotes, decisions, contracts, payments and refunds.</summary>
 void FinanceDetail(string matter)
 {
  // An unknown matter id leaves the detail panel untouched.
  var m=matters.Find(x=>x.Id==matter);if(m==null)return;
  detail.Children.Add(Txt(m.Title+UiText.T(" · 费用"),18,true));
  detail.Children.Add(RecordLink(UiText.T("事项：")+m.Title,()=>Open("matter",m.Id)));
  Line(UiText.T("汇总"),FinanceSummary(matter));
  // Only the first budget of the matter is shown and edited; a new Budget is created on demand
  // when none exists.
  var budget=store.Records<Budget>().FirstOrDefault(b=>b.MatterId==matter);
  var a=Actions();
  a.Children.Add(Btn(budget==null?UiText.T("设定预算"):UiText.T("调整预算"),()=>Budget(budget??new Budget{MatterId=matter}),true));
  a.Children.Add(Btn(UiText.T("新增报价"),()=>EditQuote(null,matter)));
  a.Children.Add(Btn(UiText.T("记录决策"),()=>EditDecision(matter,null,null)));
  a.Children.Add(Btn(UiText.T("新增合同"),()=>Contract(new Contract{MatterId=matter})));
  a.Children.Add(Btn(UiText.T("记录付款"),()=>EditPayment(null,matter)));
  Section(UiText.T("预算"));
  if(budget==null)detail.Children.Add(Txt(UiText.T("尚未设定预算。"),12));else{Line(UiText.T("预算金额"),Money.Format(budget.Amount));Line(UiText.T("备注"),budget.Notes);}
  var quotes=store.Records<Quote>().Where(q=>InMatter(q,matter)).ToList();Section(UiText.T("报价 · ")+quotes.Count);
  foreach(var q in quotes)detail.Children.Add(RecordLink(Describe(q),()=>EditQuote(q,matter)));
  var current=store.CurrentDecision(matter);var decisions=store.Records<Decision>().Where(d=>d.MatterId==matter).ToList();Section(UiText.T("决策 · ")+decisions.Count);
  // The current decision is shown in full, with amount, meeting link and files, each only when
  // present.
  if(current!=null){Line(UiText.T("当前决策"),UiText.T(DecisionLabel(current.Outcome))+" · "+P(current.Person)+" · "+current.Date);if(current.Amount!=null)Line(UiText.T("选定金额"),Money.Format(current.Amount));if(current.MeetingId!=null)detail.Children.Add(RecordLink(UiText.T("决策会议：")+MeetingName(current.MeetingId),()=>Open("meeting",current.MeetingId)));ShowFiles(current.Files);}
  // Every other decision of the matter appears as history with its change reason; when there is no
  // current decision, all of them do.
  foreach(var d in decisions.Where(d=>current==null||d.Id!=current.Id))Line(UiText.T("历史决策"),UiText.T(DecisionLabel(d.Outcome))+" · "+P(d.Person)+" · "+d.Date+(string.IsNullOrEmpty(d.Reason)?"":" · "+d.Reason));
  var contracts=store.Records<Contract>().Where(c=>InMatter(c,matter)).ToList();Section(UiText.T("合同 · ")+contracts.Count);
  foreach(var c in contracts)detail.Children.Add(RecordLink(Describe(c),()=>Open("contract",c.Id)));
  var payments=store.Records<Payment>().Where(p=>p.MatterId==matter).ToList();Section(UiText.T("付款 · ")+payments.Count);
  foreach(var p in payments)
  {
   detail.Children.Add(RecordLink(Describe(p),()=>EditPayment(p,matter)));
   // Refunds are nested under the payment whose id they carry, so a refund with any other
   // PaymentId is not listed here.
   foreach(var r in store.Records<Refund>().Where(r=>r.PaymentId==p.Id))detail.Children.Add(RecordLink(Describe(r),()=>EditRefund(r,p)));
   // A voided payment still shows its refunds but offers no button to record a new one.
   if(!p.Voided)detail.Children.Add(Btn(UiText.T("记录退款：")+Money.Format(p.Amount),()=>EditRefund(null,p),false));
  }
 }
 /// <summary>
 /// Any outcome other than the three named ones, including null, shows the pending label. Callers
 /// pass the result through UiText.T.
 /// </summary>
 static string DecisionLabel(string outcome)=>outcome=="selected"?"已选定":outcome=="deferred"?"暂缓":outcome=="withdrawn"?"已撤回":"待决策";
 void ContractDetail(Contract c)
 {
  detail.Children.Add(Txt(c.Title,18,true));
  // The form gets store.Clone(c) rather than c, so the shown record is not handed to the editor
  // directly.
  var a=Actions();a.Children.Add(Btn(UiText.T("编辑合同"),()=>Contract(store.Clone(c)),true));
  Section(UiText.T("合同信息"));Line(UiText.T("序号"),c.Number);Line(UiText.T("状态"),ContractStatus(c.Status));Line(UiText.T("金额"),Money.Format(c.Amount));
  detail.Children.Add(RecordLink(UiText.T("交易方：")+P(c.Counterparty),()=>Open("person",c.Counterparty)));
  detail.Children.Add(RecordLink(UiText.T("费用事项：")+M(c.MatterId),()=>Open("finance",c.MatterId)));
  Line(UiText.T("签署日"),c.Signed);Line(UiText.T("生效日"),c.Effective);Line(UiText.T("备注"),c.Notes);
  // A quote link that no longer resolves is skipped instead of shown.
  var q=c.QuoteId==null?null:store.Record<Quote>(c.QuoteId);if(q!=null)Line(UiText.T("依据报价"),q.Title);
  Section(UiText.T("合同文件"));ShowFiles(c.Files);
  var revisions=store.Revisions<Contract>(c.Id);Section(UiText.T("版本历史 · ")+revisions.Count);
  // Each revision shows its version, time and, when given, its reason.
  foreach(var r in revisions)Line("v"+r.Version,WorkTime.Show(r.At)+(string.IsNullOrEmpty(r.Reason)?"":" · "+r.Reason));
 }
 /// <summary>The save is SaveQuote; lines with an empty amount stay undetermined.</summary>
 void EditQuote(Quote original,string matter)
 {
  // Edits go into a clone, so cancelling the form leaves original as it was.
  var q=original==null?new Quote{MatterId=matter}:store.Clone(original);
  var f=new Form(Window,original==null?UiText.T("新增报价"):UiText.T("编辑报价"),false);
  var title=f.Input(UiText.T("报价标题 *"),q.Title,false);var supplier=PersonChoice(f,UiText.T("供应商 *"),q.Supplier);
  var date=f.Date(UiText.T("报价日期"),q.Date);var valid=f.Date(UiText.T("有效期至"),q.ValidUntil);var basis=f.Input(UiText.T("价格依据"),q.Basis,true);
  f.Info(UiText.T("费用项：逐项填写，金额留空表示待确定。"));
  var panel=new StackPanel();f.Add(panel);var rows=new List<Tuple<TextBox,TextBox,Grid>>();
  // Each row is a three-column grid: a stretching name box, a fixed 138-wide amount box and an
  // auto-sized remove button. The tuple added to rows is what RemoveRow and SaveQuote read.
  Action<QuoteLine> addLine=line=>{
   var row=new Grid{Margin=new Thickness(0,0,0,8)};row.ColumnDefinitions.Add(new ColumnDefinition());row.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(138)});row.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
   var name=new TextBox{Text=line.Name,MinHeight=40,Margin=new Thickness(0,0,8,0)};var value=new TextBox{Text=Money.Input(line.Amount),MinHeight=40,Margin=new Thickness(0,0,8,0)};
   System.Windows.Automation.AutomationProperties.SetName(name,UiText.T("费用项名称"));System.Windows.Automation.AutomationProperties.SetName(value,UiText.T("费用项金额"));
   var remove=Btn(UiText.T("移除"),()=>RemoveRow(rows,panel,row),false);
   Grid.SetColumn(value,1);Grid.SetColumn(remove,2);row.Children.Add(name);row.Children.Add(value);row.Children.Add(remove);panel.Children.Add(row);rows.Add(Tuple.Create(name,value,row));};
  // A quote without lines starts with one empty row, so the form always opens with somewhere to
  // type.
  foreach(var line in q.Lines)addLine(line);if(q.Lines.Count==0)addLine(new QuoteLine());
  f.Add(Btn(UiText.T("添加费用项"),()=>addLine(new QuoteLine()),false));
  // The tracked value changes when any row text changes or a row is added or removed. For example,
  // rows Labor/1200 and Parts/empty give "Labor=1200|Parts=".
  f.Track(()=>string.Join("|",rows.Select(r=>r.Item1.Text+"="+r.Item2.Text)));
  var advantages=f.Input(UiText.T("报价亮点"),q.Advantages,true);var notes=f.Input(UiText.T("与最低报价的差异说明"),q.Notes,true);
  var invalid=CheckField(f,UiText.T("标记为无效"),q.Invalid);var files=Evidence(f,q);
  RunForm(f,()=>SaveQuote(q,f,q.MatterId,title,supplier,date,valid,basis,rows,advantages,notes,invalid,files));
 }
 /// <summary>Decisions are append-only: each save adds one after the current decision. The save is SaveDecision.</summary>
 void EditDecision(string matter,string meeting,Decision draft)
 {
  var current=store.CurrentDecision(matter);
  // A passed draft is used as is; a new decision points PreviousId at the current one, which is
  // how the history is chained.
  var d=draft??new Decision{MatterId=matter,MeetingId=meeting,PreviousId=current==null?null:current.Id};
  var f=new Form(Window,UiText.T("记录决策"),false);
  f.Info(UiText.T("决策只追加，不改写历史；变更请新增一条决策。"));
  var outcome=f.Select(UiText.T("决策结果 *"),new[]{K("pending",UiText.T("待决策")),K("selected",UiText.T("已选定")),K("deferred",UiText.T("暂缓")),K("withdrawn",UiText.T("已撤回"))},d.Outcome,false,null,null);
  var person=PersonChoice(f,UiText.T("决策人 *"),d.Person);var date=f.Date(UiText.T("决策日期 *"),d.Date);
  // Only valid quotes of this matter are offered, each keyed "id:version" for SaveDecision to
  // split. The empty key means a manual amount.
  var quote=f.Select(UiText.T("选定报价"),new[]{K("",UiText.T("不依据报价，手填金额"))}.Concat(store.Records<Quote>().Where(q=>InMatter(q,matter)&&!q.Invalid).Select(q=>K(q.Id+":"+q.Version,q.Title+" · "+P(q.Supplier)+" · "+Money.Format(q.Subtotal)))),d.QuoteId==null?"":d.QuoteId+":"+d.QuoteVersion,false,null,null);
  var scope=f.Input(UiText.T("选定范围"),d.Scope,true);var total=f.Input(UiText.T("选定金额"),Money.Input(d.Amount),false);var basis=f.Input(UiText.T("金额依据"),d.Basis,true);
  var meetingChoice=f.Select(UiText.T("决策会议"),new[]{K("",UiText.T("不关联会议"))}.Concat(meetings.Select(x=>K(x.Id,x.Title))),d.MeetingId??"",false,null,null);
  var notes=f.Input(UiText.T("决策说明"),d.Notes,true);var files=Evidence(f,d);
  // The change-reason field appears only when a current decision exists, that is, when this save
  // changes an earlier decision.
  var reason=current==null?null:f.Input(UiText.T("变更原因"),d.Reason,true);
  // Called once so the initial enabled state matches the loaded values, then again on every change
  // of either box.
  DecisionEnabled(outcome,quote,scope,total,basis);
  outcome.SelectionChanged+=(s,e)=>DecisionEnabled(outcome,quote,scope,total,basis);quote.SelectionChanged+=(s,e)=>DecisionEnabled(outcome,quote,scope,total,basis);
  RunForm(f,()=>SaveDecision(d,f,matter,outcome,person,date,notes,quote,scope,total,basis,meetingChoice,files,reason));
 }
 /// <summary>The save is SavePayment; voiding and the change reason are offered only when editing.</summary>
 void EditPayment(Payment original,string matter)
 {
  var p=original==null?new Payment{MatterId=matter}:store.Clone(original);
  var f=new Form(Window,original==null?UiText.T("记录付款"):UiText.T("编辑付款"),false);
  // A new payment shows an empty amount box rather than a formatted zero.
  var amount=f.Input(UiText.T("付款金额 *"),original==null?"":Money.Input(p.Amount),false);var date=f.Date(UiText.T("付款日期 *"),p.Date);
  var party=PersonChoice(f,UiText.T("收款方 *"),p.Payee);
  // Contracts are limited to the payment's own matter; the empty key stores no contract.
  var contract=f.Select(UiText.T("依据合同"),new[]{K("",UiText.T("不关联合同"))}.Concat(store.Records<Contract>().Where(c=>InMatter(c,p.MatterId)).Select(c=>K(c.Id,c.Title))),p.ContractId??"",false,null,null);
  var notes=f.Input(UiText.T("付款说明"),p.Notes,true);var files=Evidence(f,p);
  var duplicate=f.Input(UiText.T("重复付款说明（同日同额同收款方时填写）"),p.DuplicateReason,true);
  // Both controls are null for a new payment, which SavePayment reads as not voided with an empty
  // reason.
  var voided=original==null?null:CheckField(f,UiText.T("作废此付款"),p.Voided);var reason=original==null?null:f.Input(UiText.T("修改原因"),"",true);
  RunForm(f,()=>SavePayment(p,f,amount,date,party,contract,notes,files,duplicate,voided,reason));
 }
 /// <summary>A refund is recorded against its payment. The save is SaveRefund.</summary>
 void EditRefund(Refund original,Payment payment)
 {
  // A new refund takes its matter and payment ids from the payment it is recorded against.
  var r=original==null?new Refund{MatterId=payment.MatterId,PaymentId=payment.Id}:store.Clone(original);
  var f=new Form(Window,original==null?UiText.T("记录退款"):UiText.T("编辑退款"),false);
  // Passing r.Id along with the payment id is meant to keep this refund out of the shown total, so
  // the user can compare this amount against the payment.
  f.Info(UiText.T("原付款：")+Money.Format(payment.Amount)+" · "+P(payment.Payee)+UiText.T("\n其他退款合计：")+Money.Format(store.RefundTotal(payment.Id,r.Id)));
  var amount=f.Input(UiText.T("退款金额 *"),original==null?"":Money.Input(r.Amount),false);var date=f.Date(UiText.T("退款日期 *"),r.Date);
  var notes=f.Input(UiText.T("退款说明"),r.Notes,true);var files=Evidence(f,r);
  var voided=original==null?null:CheckField(f,UiText.T("作废此退款"),r.Voided);var reason=original==null?null:f.Input(UiText.T("修改原因"),"",true);
  RunForm(f,()=>SaveRefund(r,f,amount,date,notes,files,voided,reason));
 }
 /// <summary>Run a write the user triggered and say only that it stayed unfinished when it fails.</summary>
 public async Task Busy(Func<Task> action)
 {
  // Any exception is caught and not rethrown. The message goes both to Note and to a warning
  // dialog, and callers continue as if the action had returned.
  try{await action();}catch(Exception e){Note(e.Message);DotoDialog.Show(Window,e.Message,UiText.T("操作未完成"),MessageBoxButton.OK,MessageBoxImage.Warning,null,null);}
 }
}
}
