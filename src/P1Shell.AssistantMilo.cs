/*
 * Builds parts of the project-following view (stroked glyphs, row borders, loading placeholders,
 * empty-state messages) and sorts chat messages into follow requests, pause/resume/stop commands
 * or batch task creation. It also drives an animated assistant character that sits either in a
 * welcome spot or inside the avatar of one reply row. UpdateAssistantMilo is the hub: it reads the
 * current thread's turns, the sending and saving sets, and cloud connectivity, and from them picks
 * one state, a host turn and a key. BeginAssistantMiloReply and FinishAssistantMiloReplies build
 * and order reply rows keyed by turn id. PrepareAssistantMiloReplies resets those rows when the
 * thread changes. SignalAssistantMilo records a one-shot terminal state, which the Finished
 * handler clears only when its key still matches.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Xml.Linq;
using System.Web;
using System.Web.Script.Serialization;
using Misavex.Cloud;
using System.Linq;
using System.Windows.Automation;
using GdiRegion = System.Drawing.Region;
using FormsScreen = System.Windows.Forms.Screen;
using Timer = System.Windows.Threading.DispatcherTimer;
namespace Misavex {
public sealed partial class P1Shell {
        /// <summary>
        /// Any name outside the five listed falls through to the last path, so a typo still draws a
        /// glyph. The canvas ignores hit testing, so clicks reach the element that hosts it.
        /// </summary>
        static FrameworkElement FollowingGlyph(string name, Brush brush) { string path=name=="right"?"M7 3.5 L12.5 9 L7 14.5":name=="down"?"M3.5 6.5 L9 12 L14.5 6.5":name=="more"?"M4 9 H4.1 M9 9 H9.1 M14 9 H14.1":name=="clock"?"M16.5 9 A7.5 7.5 0 1 1 1.5 9 A7.5 7.5 0 1 1 16.5 9 M9 4.7 V9 L12 11":name=="alert"?"M9 1.8 L16.7 15.5 H1.3 Z M9 6.5 V10 M9 12.7 H9.1":"M16.5 9 A7.5 7.5 0 1 1 1.5 9 A7.5 7.5 0 1 1 16.5 9 M5 9 H5.1 M9 9 H9.1 M13 9 H13.1"; Canvas g=new Canvas { Width=18, Height=18, HorizontalAlignment=HorizontalAlignment.Center, VerticalAlignment=VerticalAlignment.Center, IsHitTestVisible=false }; g.Children.Add(new Path { Data=Geometry.Parse(path), Stroke=brush, StrokeThickness=1.55, StrokeStartLineCap=PenLineCap.Round, StrokeEndLineCap=PenLineCap.Round, StrokeLineJoin=PenLineJoin.Round }); return g; }
        /// <summary>
        /// A corner radius of half the 8-unit size turns the border into a filled circle.
        /// </summary>
        static FrameworkElement FollowingDot() { return new Border { Width=8, Height=8, CornerRadius=new CornerRadius(4), Background=UiTheme.AccentInk, Margin=new Thickness(7,0,0,0), VerticalAlignment=VerticalAlignment.Center }; }
        static Border FollowingLine(UIElement child) { return new Border { Child=child, BorderBrush=UiTheme.Brush("#DCE3EE"), BorderThickness=new Thickness(0,0,0,1), SnapsToDevicePixels=true }; }
        /// <summary>
        /// The button is added only when run is given; action is then used as its label.
        /// </summary>
        void AddFollowingListMessage(string text, string action=null, Func<Task> run=null) { StackPanel panel=new StackPanel { HorizontalAlignment=HorizontalAlignment.Center, Margin=new Thickness(0,50,0,24) }; panel.Children.Add(ProjectFollowText(text,15,false,Muted)); if(run!=null) { Button button=FollowingButton(action,run,true); button.Margin=new Thickness(0,14,0,0); button.HorizontalAlignment=HorizontalAlignment.Center; panel.Children.Add(button); } followingRows.Children.Add(panel); }
        /// <summary>
        /// Draws three 62-high rows with grey bars of width 135 and 180 in columns 0 and 1, wrapped
        /// like real rows so the layout stays the same when data arrives.
        /// </summary>
        void AddFollowingSkeleton() { for(int i=0;i<3;i++) { Grid grid=FollowingColumns(true); grid.Height=62; for(int c=0;c<2;c++) { Border b=new Border { Width=c==0?135:180,Height=10,CornerRadius=new CornerRadius(5),Background=UiTheme.Brush("#E6EBF2"),HorizontalAlignment=HorizontalAlignment.Left,VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(20,0,0,0)}; Grid.SetColumn(b,c); grid.Children.Add(b); } followingRows.Children.Add(FollowingLine(grid)); } }
        /// <summary>
        /// Discussion or approval wording always wins and returns false. With a target, only an
        /// adjustment to that same proposal counts. Otherwise the proposal must be new and titled,
        /// and either this message names the title, gives a deadline and is an instruction (or
        /// comes from a new composer), or it answers a clarification. In that case the prior turn
        /// was an instruction with no follow created, the title appears in either message, and a
        /// deadline appears in either. For example, "follow X" then a clarifying reply, then "by
        /// Friday", passes through the second branch.
        /// </summary>
        static bool ExplicitFollowingRequest(string message, AssistantTurn prior, ProjectFollowProposal proposal, bool newComposer, string target) { message=message.Trim(); if(FollowingDiscussion.IsMatch(message) || FollowingApproval.IsMatch(message)) return false; if(target!=null) return proposal.id==target && FollowingAdjustment.IsMatch(message); if(proposal.id!=null || string.IsNullOrWhiteSpace(proposal.project_title)) return false; bool exact=message.IndexOf(proposal.project_title,StringComparison.OrdinalIgnoreCase)>=0; if(exact && (FollowingInstruction.IsMatch(message) || newComposer) && FollowingDeadline.IsMatch(message)) return true; return prior!=null && prior.result!=null && prior.result.project_follow==null && FollowingInstruction.IsMatch(prior.message??"") && !FollowingDiscussion.IsMatch(prior.message??"") && FollowingClarification.IsMatch(prior.result.text??"") && (exact || (prior.message??"").IndexOf(proposal.project_title,StringComparison.OrdinalIgnoreCase)>=0) && (FollowingDeadline.IsMatch(message) || FollowingDeadline.IsMatch(prior.message??"")); }
        /// <summary>
        /// Trailing 。！.! and spaces are removed before each whole-string, case-insensitive match,
        /// so "Pause it!" gives "pause" but "pause it now" gives null. Pause is tested first, then
        /// resume, then stop.
        /// </summary>
        static string FollowingStateCommand(string message) { string m=message.Trim().TrimEnd('。','！','.','!').Trim(); if(Regex.IsMatch(m,@"^(?:(?:请|帮我)\s*)?(?:暂停(?:它|一下|关注|这项关注)?|pause(?: it| this follow)?)$",RegexOptions.IgnoreCase)) return "pause"; if(Regex.IsMatch(m,@"^(?:(?:请|帮我)\s*)?(?:恢复(?:它|关注|这项关注)?|resume(?: it| this follow)?)$",RegexOptions.IgnoreCase)) return "resume"; if(Regex.IsMatch(m,@"^(?:(?:请|帮我)\s*)?(?:(?:停止|结束)(?:它|关注|这项关注)?|不用继续关注了|stop (?:it|this follow)|end (?:it|this follow))$",RegexOptions.IgnoreCase)) return "stop"; return null; }
        /// <summary>
        /// The text is dropped unless the following page is open with this id selected and its
        /// feedback block exists.
        /// </summary>
        void ShowFollowingReplyStatus(string id,string message) { if(IsFollowingPage && followingSelection==id && followingDetailFeedback!=null) followingDetailFeedback.Text=message; }
        /// <summary>
        /// Accepts only a message like "把这三条建成待办" when both turns belong to the same non-null
        /// follow. Chinese numerals map through their index plus one ("三" gives 3). A digit gives
        /// IndexOf -1, which becomes 0, so it falls back to int.Parse ("2" gives 2). The reply must
        /// hold exactly that many work/task/create actions. The prior text must list that many
        /// distinct, non-empty bullet or numbered lines. Because both counts match and both sides
        /// are distinct, "all action titles appear in the list" means a one-to-one match.
        /// </summary>
        static bool IsExplicitFollowingTaskBatch(string message,AssistantTurn prior,AssistantTurn result) { if(prior==null || prior.result==null || result==null || result.result==null || prior.result.project_follow_id!=result.result.project_follow_id || result.result.project_follow_id==null || FollowingDiscussion.IsMatch(message)) return false; Match request=Regex.Match(message.Trim(),@"^(?:(?:请|帮我)\s*)?把(?:这|上述|以上)([一二三123])(?:条|项)(?:都)?(?:建成|创建为|设为|加成|添加为)待办[。！.!\s]*$"); if(!request.Success) return false; int expected="一二三".IndexOf(request.Groups[1].Value,StringComparison.Ordinal)+1; if(expected==0) expected=int.Parse(request.Groups[1].Value); AssistantAction[] actions=result.result.actions??new AssistantAction[0]; if(actions.Length!=expected || actions.Any(a=>a.domain!="work" || a.kind!="task" || a.operation!="create")) return false; string[] announced=Regex.Matches(prior.result.text??"",@"(?m)^\s*(?:[-*]|\d{1,2}[.、)])\s+(?<title>[^\r\n]+)$").Cast<Match>().Select(m=>NormalizeFollowingTaskTitle(m.Groups["title"].Value)).ToArray(); if(announced.Length!=expected || announced.Any(t=>t.Length==0) || announced.Distinct().Count()!=expected) return false; string[] action=actions.Select(a=>NormalizeFollowingTaskTitle(a.title)).ToArray(); return action.Distinct().Count()==expected && action.All(t=>announced.Contains(t)); }
        /// <summary>
        /// Null becomes empty. Markdown emphasis, backticks and periods are stripped from both
        /// ends, so "**Draft plan**。" becomes "Draft plan".
        /// </summary>
        static string NormalizeFollowingTaskTitle(string value) { return (value??"").Trim(' ','*','_','`','。','.').Trim(); }
        /// <summary>
        /// When the feature is off, assistantMilo is not assigned here, and the other methods check
        /// it for null. Finished clears the terminal state only for "complete" with the current
        /// terminal key, so an older animation finishing cannot clear a newer signal. Hiding the
        /// frame drops any terminal state.
        /// </summary>
        void SetupAssistantMilo() { if(!MiloFeature.Enabled) return; assistantMilo=new MiloCharacter(null); assistantMilo.Finished+=(state,key)=> { if(state=="complete" && key==miloTerminalKey) { ClearAssistantMiloTerminal(); UpdateAssistantMilo(); } }; assistantFrame.IsVisibleChanged+=delegate { if(!assistantFrame.IsVisible) ClearAssistantMiloTerminal(); UpdateAssistantMilo(); }; }
        /// <summary>
        /// When the character leaves a known reply row's avatar, a still image is put back in its
        /// place so the row keeps an icon.
        /// </summary>
        void DetachAssistantMilo() { Panel old=assistantMilo.Parent as Panel; if(old!=null) old.Children.Remove(assistantMilo); if(assistantMilo.Parent is Border avatar) { avatar.Child=null; MiloReplyRow row=assistantMiloReplies.Values.FirstOrDefault(r=>r.Avatar==avatar); if(row!=null) avatar.Child=AssistantMiloStill(); } miloAvatarTurn=null; }
        /// <summary>
        /// Always uses the idle frame for the current theme at 24 units.
        /// </summary>
        Image AssistantMiloStill() { Image still=new Image { Source=MiloFrames.Still("idle",UiTheme.IsDark),Width=24,Height=24,Stretch=Stretch.Uniform,VerticalAlignment=VerticalAlignment.Center }; RenderOptions.SetBitmapScalingMode(still,BitmapScalingMode.HighQuality); AutomationProperties.SetName(still,UiText.T("助手消息图标")); return still; }
        /// <summary>
        /// Runs its reset once per thread. The reply rows and the welcome reference belong to
        /// miloReplyThread and are cleared when the thread differs.
        /// </summary>
        void PrepareAssistantMiloReplies() { if(assistantMilo==null || miloReplyThread==assistantThreadId) return; DetachAssistantMilo(); assistantMiloReplies.Clear(); assistantMiloWelcomePanel=null; miloReplyThread=assistantThreadId; }
        /// <summary>
        /// Returns the character itself at 32 units, for the caller to place as the welcome
        /// content.
        /// </summary>
        FrameworkElement AssistantMiloWelcome() { PrepareAssistantMiloReplies(); DetachAssistantMilo(); assistantMilo.Width=32; assistantMilo.Height=32; assistantMilo.Margin=new Thickness(0,0,0,20); UpdateAssistantMilo(); return assistantMilo; }
        /// <summary>
        /// True only when the welcome panel is still among the messages of the same thread, letting
        /// the caller keep it instead of rebuilding it. The state is refreshed either way on that
        /// path.
        /// </summary>
        bool KeepAssistantMiloWelcome() { if(assistantMilo==null || miloReplyThread!=assistantThreadId || assistantMiloWelcomePanel==null || !assistantMessages.Children.Contains(assistantMiloWelcomePanel)) return false; UpdateAssistantMilo(); return true; }
        /// <summary>
        /// Rows are reused by turn id. Child 0 is the header, and every later child is removed so
        /// the caller refills the content on each render. Returns null when there is no character.
        /// </summary>
        StackPanel BeginAssistantMiloReply(AssistantTurn turn) { if(assistantMilo==null) return null; PrepareAssistantMiloReplies(); if(!assistantMiloReplies.TryGetValue(turn.id,out MiloReplyRow row)) { StackPanel answer=new StackPanel { Margin=new Thickness(0,0,12,14) }; Border avatar=new Border { Width=24,Height=24,Margin=new Thickness(0,0,8,0),VerticalAlignment=VerticalAlignment.Center,Child=AssistantMiloStill() }; TextBlock name=AssistantText(AssistantDisplayName,14,true); name.Margin=new Thickness(0); name.VerticalAlignment=VerticalAlignment.Center; name.LineStackingStrategy=LineStackingStrategy.MaxHeight; AutomationProperties.SetName(name,UiText.T("助手消息名称")); StackPanel header=new StackPanel { Orientation=Orientation.Horizontal,Height=24,Margin=new Thickness(16,0,0,8) }; header.Children.Add(avatar); header.Children.Add(name); answer.Children.Add(header); assistantMiloReplies.Add(turn.id,row=new MiloReplyRow { Answer=answer,Avatar=avatar,Name=name }); } while(row.Answer.Children.Count>1) row.Answer.Children.RemoveAt(1); row.Name.Text=AssistantDisplayName; return row.Answer; }
        /// <summary>
        /// Existing children are reused, not cleared. Anything not in rows is removed except the
        /// sentinel and the welcome panel. Each row is then moved or inserted only where index i
        /// does not already hold rows[i], which pushes those two kept elements after the rows.
        /// Reply entries for turns that are gone are then dropped.
        /// </summary>
        void FinishAssistantMiloReplies(IList<UIElement> rows,IEnumerable<AssistantTurn> turns) { if(assistantMilo==null) { foreach(UIElement row in rows) assistantMessages.Children.Add(row); return; } HashSet<UIElement> retained=new HashSet<UIElement>(rows); foreach(UIElement old in assistantMessages.Children.Cast<UIElement>().Where(e=>e!=assistantRenderSentinel && e!=assistantMiloWelcomePanel && !retained.Contains(e)).ToArray()) assistantMessages.Children.Remove(old); for(int i=0;i<rows.Count;i++) if(i>=assistantMessages.Children.Count || assistantMessages.Children[i]!=rows[i]) { if(assistantMessages.Children.Contains(rows[i])) assistantMessages.Children.Remove(rows[i]); assistantMessages.Children.Insert(i,rows[i]); } HashSet<string> ids=new HashSet<string>(turns.Select(t=>t.id)); foreach(string id in assistantMiloReplies.Keys.Where(id=>!ids.Contains(id)).ToArray()) assistantMiloReplies.Remove(id); UpdateAssistantMilo(); }
        void ClearAssistantMiloTerminal() { miloTerminal=null; miloTerminalKey=null; miloTerminalTurn=null; }
        /// <summary>
        /// The turn is found by its id or by its draft id. An older turn counts only while its
        /// request is still busy or saving. The new GUID gives each signal a unique key, so the
        /// Finished handler ignores animations from earlier signals.
        /// </summary>
        void SignalAssistantMilo(string thread,string request,string state) { if(assistantMilo==null || thread!=assistantThreadId || !IsAssistantPage || !Window.IsVisible || Window.WindowState==WindowState.Minimized || !assistantTurns.TryGetValue(thread,out List<AssistantTurn> turns)) return; AssistantTurn turn=turns.FirstOrDefault(t=>t.id==request || (t.result!=null && t.result.draft!=null && t.result.draft.id==request)); if(turn==null || (turn!=turns.LastOrDefault() && !assistantActionBusy.Contains(request) && !assistantSaving.Contains(request))) return; miloTerminal=state; miloTerminalTurn=turn.id; miloTerminalKey=thread+"|"+request+"|"+Guid.NewGuid().ToString("N"); }
        /// <summary>
        /// The check matches background job keys of the form "task|" plus the draft id.
        /// </summary>
        bool MiloDraftQueued(AssistantTurn turn) { return turn.result!=null && turn.result.draft!=null && cloudHost!=null && cloudHost.Background!=null && cloudHost.Background.Items.Any(j=>j.keys.Contains("task|"+turn.result.draft.id)); }
        /// <summary>
        /// A submitted action counts as executing only while it has no error.
        /// </summary>
        bool MiloExecuting(AssistantTurn turn) { return assistantActionBusy.Contains(turn.id) || (turn.result!=null && ((turn.result.actions??new AssistantAction[0]).Any(a=>a.state=="submitted" && string.IsNullOrEmpty(a.error)) || (turn.result.draft!=null && (assistantSaving.Contains(turn.result.draft.id) || MiloDraftQueued(turn))))); }
        /// <summary>
        /// The miloUpdating guard stops nested calls from detach or reparenting. State priority is
        /// offline, executing, sending (responding once the last turn has text, else processing),
        /// terminal, waiting_confirmation, idle. The host turn follows a similar order. A pending
        /// turn is undisposed with a pending action, or is the latest draft not yet in tasks or
        /// queued. Non-terminal keys are thread|turn|state, for example "new|empty|idle". With no
        /// turns the character is left where it is, such as the welcome spot. Playback runs only on
        /// the assistant page, and there only when the thread is empty or not idle.
        /// </summary>
        void UpdateAssistantMilo() { if(assistantMilo==null || miloUpdating) return; miloUpdating=true; try { if(miloThread!=assistantThreadId) { miloThread=assistantThreadId; ClearAssistantMiloTerminal(); } assistantMilo.Caption(AssistantDisplayName); AssistantTurn[] current=assistantThreadId!=null && assistantTurns.TryGetValue(assistantThreadId,out List<AssistantTurn> turns)?turns.ToArray():new AssistantTurn[0]; AssistantTurn last=current.LastOrDefault(); AssistantTurn draft=current.LastOrDefault(t=>t.result!=null && t.result.draft!=null); AssistantTurn executing=current.LastOrDefault(MiloExecuting); AssistantTurn pending=current.LastOrDefault(t=>t.result!=null && AssistantProposalDisposition(current,t)==null && ((t.result.actions??new AssistantAction[0]).Any(a=>a.state=="pending") || (t==draft && !tasks.Any(r=>r.Id==draft.result.draft.id) && !MiloDraftQueued(t)))); bool sending=assistantThreadId!=null && assistantSending.Contains(assistantThreadId); AssistantTurn terminal=current.FirstOrDefault(t=>t.id==miloTerminalTurn); AssistantTurn avatar=executing ?? (sending?last:null) ?? terminal ?? pending ?? last; string state=cloudHost==null || !cloudHost.Online?"offline":executing!=null?"executing":sending?last!=null && last.result!=null && !string.IsNullOrEmpty(last.result.text)?"responding":"processing":terminal!=null?miloTerminal:pending!=null?"waiting_confirmation":"idle"; string key=state==miloTerminal?miloTerminalKey:((assistantThreadId??"new")+"|"+(avatar==null?"empty":avatar.id)+"|"+state); if(current.Length>0) { if(miloReplyThread==assistantThreadId && avatar!=null && assistantMiloReplies.TryGetValue(avatar.id,out MiloReplyRow row)) { if(assistantMilo.Parent!=row.Avatar) { DetachAssistantMilo(); assistantMilo.Width=24; assistantMilo.Height=24; assistantMilo.Margin=new Thickness(0); row.Avatar.Child=assistantMilo; } miloAvatarTurn=avatar.id; } else DetachAssistantMilo(); } foreach(MiloReplyRow row in assistantMiloReplies.Values) { row.Name.Text=AssistantDisplayName; if(row.Avatar.Child is Image still) still.Source=MiloFrames.Still("idle",UiTheme.IsDark); } assistantMilo.PresentationEnabled=IsAssistantPage && (current.Length==0 || state!="idle"); assistantMilo.SetState(state,key); } finally { miloUpdating=false; } }
        /// <summary>
        /// Falls back to the shared NoAssistantAttachments when there is no thread or no entry for
        /// it.
        /// </summary>
        IList<LocalAttachment> CurrentAssistantAttachments() { return assistantThreadId!=null && assistantAttachments.TryGetValue(assistantThreadId,out List<LocalAttachment> values)?(IList<LocalAttachment>)values:NoAssistantAttachments; }
        /// <summary>
        /// Attaching needs a thread that is not archived and is not sending.
        /// </summary>
        bool CanAttachAssistantFiles { get { return assistantThreadId!=null && !AssistantCurrentArchived && !assistantSending.Contains(assistantThreadId); } }
}
}
