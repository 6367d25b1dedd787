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
 /// Waiting to-dos go to follow-up instead of being completed.
 /// </summary>
 async Task Advance(Todo t){if(t.Status=="waiting"){Follow(t,null);return;}await CompleteTask(t);}
 async Task TogglePin(Todo t){await commands.ChangeStatus(t,t.Status=="todo"?"doing":"todo",null,null,null);Refresh();}
 async Task ReopenMatter(Matter m){if(!Confirm(UiText.T("重新打开事项，已结束的待办保持原状态。"),"请确认"))return;await commands.EndMatter(m,false);Refresh();}
 static bool ActiveIn(Todo t,Matter m)=>t.MatterId==m.Id&&t.Active;
 static bool InMatter(Todo t,Matter m)=>t.MatterId==m.Id;
 static bool ForReminder(Todo x,Reminder r)=>x.Id==r.TaskId;
 static bool InMatter(Quote q,string matter)=>q.MatterId==matter;
 static bool InMatter(Contract c,string matter)=>c.MatterId==matter;
 void QuickHint(TextBlock quickHint){quickHint.Visibility=quick.Text.Length==0?Visibility.Visible:Visibility.Collapsed;}
 static void RemoveRow(List<Tuple<TextBox,TextBox,Grid>> rows,Panel panel,Grid row)
 {
  // An unknown row leaves the list unchanged but is still removed from the panel.
  var found=rows.Find(r=>r.Item3==row);
  rows.Remove(found);
  panel.Children.Remove(row);
 }
 async Task SaveQuote(Quote q,Form f,string matter,TextBox title,ComboBox supplier,DatePicker date,DatePicker valid,TextBox basis,
  List<Tuple<TextBox,TextBox,Grid>> rows,TextBox advantages,TextBox notes,CheckBox invalid,Dictionary<string,CheckBox> files)
 {
  q.Title=title.Text;q.Supplier=Value(supplier);q.Date=Form.DateValue(date);q.ValidUntil=Form.DateValue(valid);q.Basis=basis.Text;
  // Unlike payments, a line amount Money.Parse returns null for stays null.
  q.Lines=rows.Select(r=>new QuoteLine{Name=r.Item1.Text,Amount=Money.Parse(r.Item2.Text)}).ToList();
  q.Advantages=advantages.Text;q.Notes=notes.Text;q.Invalid=invalid.IsChecked==true;q.Files=Selected(files).ToList();
  await commands.SaveLedger(q);view.Kind="finance";view.Id=matter;f.Accept();Note(UiText.T("报价版本已保存，已有决策快照保持原值。"));
 }
 static void DecisionEnabled(ComboBox outcome,ComboBox quote,TextBox scope,TextBox total,TextBox basis)
 {
  var selected=Value(outcome)=="selected";
  quote.IsEnabled=selected;
  // Scope, total and basis are editable only for a selected outcome with no quote chosen.
  scope.IsEnabled=total.IsEnabled=basis.IsEnabled=selected&&Value(quote)=="";
 }
 async Task SaveDecision(Decision d,Form f,string matter,ComboBox outcome,ComboBox person,DatePicker date,TextBox notes,ComboBox quote,
  TextBox scope,TextBox total,TextBox basis,ComboBox meeting,Dictionary<string,CheckBox> files,TextBox reason)
 {
  d.Outcome=Value(outcome);d.Person=Value(person);d.Date=Form.DateValue(date);d.Notes=notes.Text;d.Scope=scope.Text;d.Basis=basis.Text;
  // A typed total is kept only when selected with no quote chosen, the same rule that enables the
  // total box in DecisionEnabled.
  d.Amount=d.Outcome=="selected"&&Value(quote)==""?Money.Parse(total.Text):null;
  // Cleared first so a decision no longer selecting a quote drops its earlier link.
  var chosen=Value(quote);d.QuoteId=null;d.QuoteVersion=0;
  // Quote values are "id:version"; the link is set only for a selected outcome with a chosen
  // quote.
  if(d.Outcome=="selected"&&!string.IsNullOrEmpty(chosen)){var parts=chosen.Split(':');d.QuoteId=parts[0];d.QuoteVersion=long.Parse(parts[1]);}
  d.MeetingId=Null(Value(meeting));d.Files=Selected(files).ToList();d.Reason=reason==null?"":reason.Text;
  await commands.SaveLedger(d);view.Kind="finance";view.Id=matter;f.Accept();Note(UiText.T("决策已记录，选定金额按本次依据保存。"));
 }
 async Task SavePayment(Payment p,Form f,TextBox amount,DatePicker date,ComboBox party,ComboBox contract,TextBox notes,
  Dictionary<string,CheckBox> files,TextBox duplicate,CheckBox voided,TextBox reason)
 {
  // An amount Money.Parse returns null for is saved as 0.
  p.Amount=Money.Parse(amount.Text) ?? 0;p.Date=Form.DateValue(date);p.Payee=Value(party);p.ContractId=Null(Value(contract));p.Notes=notes.Text;
  p.Files=Selected(files).ToList();p.DuplicateReason=duplicate.Text;p.Voided=voided!=null&&voided.IsChecked==true;p.Reason=reason==null?"":reason.Text;
  await commands.SaveLedger(p);f.Accept();Note(UiText.T("付款事实已保存。"));
 }
 async Task SaveRefund(Refund r,Form f,TextBox amount,DatePicker date,TextBox notes,Dictionary<string,CheckBox> files,CheckBox voided,TextBox reason)
 {
  r.Amount=Money.Parse(amount.Text) ?? 0;r.Date=Form.DateValue(date);r.Notes=notes.Text;r.Files=Selected(files).ToList();
  r.Voided=voided!=null&&voided.IsChecked==true;r.Reason=reason==null?"":reason.Text;
  await commands.SaveLedger(r);f.Accept();Note(UiText.T("退款事实已保存。"));
 }
 /// <summary>Run a write the user triggered and say only that it stayed unfinished when it fails.</summary>
 public async Task Busy(Func<Task> action)
 {
  // The exception is swallowed, so the caller carries on after the warning.
  try{await action();}catch(Exception e){Note(e.Message);DotoDialog.Show(Window,e.Message,UiText.T("操作未完成"),MessageBoxButton.OK,MessageBoxImage.Warning,null,null);}
 }
}
}
