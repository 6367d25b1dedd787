/*
 * Applies an assistant turn's proposed actions through the cloud and keeps each action's local
 * state in step with the server. ApplyAssistantActions checks several guards and may ask for a
 * second confirmation. It then verifies the proposal with VerifyAssistantProposal and works
 * through the actions in order: it marks each one submitted, admits it through CloudCommands and
 * waits for the save. ReconcileAssistantActions re-reads actions still marked submitted, and
 * ReconcileSubmittedAssistantAction requests the dismissed state for pending ones. The shared sets
 * assistantActionBusy and assistantActionSecond hold turn ids between calls, and account checks
 * after each await stop the work if the account changed.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Misavex.Cloud;
namespace Misavex
{
    public sealed partial class P1Shell
    {
        private async Task<bool> VerifyAssistantProposal(string account,string thread,AssistantTurn proposal,bool draft)
        {
            var disposition=await cloudHost.Client.ReviewAssistantProposal("check",thread,proposal.id,null);
            // This check runs after the await because the account or the sending state may change
            // while waiting; a stale result returns false and leaves the UI alone.
            if(account!=assistantAccount||assistantSending.Contains(thread))return false;
            if(disposition=="ready")return true;
            // Only the open thread reacts: it is reloaded when the proposal was dismissed or
            // superseded, and the account and thread are checked again before the notice is picked
            // by draft and disposition.
            if(thread==assistantThreadId){if(disposition=="dismissed"||disposition=="superseded")await ReadAssistantThread(thread);if(account==assistantAccount&&thread==assistantThreadId)assistantNotice.Text=UiText.T(draft&&disposition=="superseded"?"这份草稿已被替换，请确认最新的草稿。":disposition=="processing"?"本次请求仍在处理，请稍后刷新。":"内容已在另一处更新，请刷新后重试。");}return false;
        }

        private async Task ReconcileAssistantActions(string thread,AssistantTurn[] turns)
        {
            foreach(var turn in turns)
            {
                if(turn.result?.actions==null)continue;
                for(var i=0;i<turn.result.actions.Length;i++)
                {
                    var action=turn.result.actions[i];
                    if(action.state!="submitted")continue;
                    // A failed lookup leaves the action at submitted, so a later reconcile can try
                    // again.
                    try{action.state=await cloudHost.Client.AssistantActionState(thread,turn.id,i,null);}
                    catch{}
                }
            }
        }

        private async Task ReconcileSubmittedAssistantAction(AssistantTurn turn)
        {
            // Skips a turn that ApplyAssistantActions is working on, so the two do not both write
            // the same action states.
            if(assistantActionBusy.Contains(turn.id))return;
            var thread=assistantThreadId;
            var account=assistantAccount;
            for(var i=0;i<turn.result.actions.Length;i++)
            {
                var action=turn.result.actions[i];
                if(action.state!="pending")continue;
                var state=await cloudHost.Client.AssistantActionState(thread,turn.id,i,"dismissed");
                // Returns without rendering if the account changed during the call; states already
                // updated stay updated.
                if(account!=assistantAccount)return;
                action.state=state;
            }
            RenderAssistantMessagesKeepingScroll();
        }

        private async Task AssistantConfirmActions(AssistantTurn turn)
        {
            await ApplyAssistantActions(assistantThreadId,turn);
        }

        private async Task ApplyAssistantActions(string thread,AssistantTurn turn)
        {
            if(assistantActionBusy.Contains(turn.id)||assistantArchivedThreads.Any(row=>row.id==thread)||!commands.Writable||assistantSending.Contains(thread??"")||AssistantProposalDisposition(thread,turn)!=null)return;
            // Example: five actions with one done leave four open, which passes. Five open
            // actions, or any delete, add the turn to assistantActionSecond and return on the
            // first click; the next click goes ahead.
            if(turn.result.actions.Any(a=>a.operation=="delete")||turn.result.actions.Count(a=>a.state!="done"&&a.state!="dismissed")>4)
            {if(!assistantActionSecond.Contains(turn.id)){assistantActionSecond.Add(turn.id);RenderAssistantMessagesKeepingScroll();return;}}
            var account=assistantAccount;ClearAssistantMiloTerminal();
            assistantActionBusy.Add(turn.id);
            RenderAssistantMessagesKeepingScroll();
            try
            {
                var writer=commands as CloudCommands??throw new InvalidOperationException(UiText.T("业务操作需要云端连接。"));
                if(!await VerifyAssistantProposal(account,thread,turn,false))return;
                for(var index=0;index<turn.result.actions.Length;index++)
                {
                    var a=turn.result.actions[index];
                    if(a.state=="dismissed")continue;a.error=null;var failed=false;
                    try
                    {
                        if(assistantSending.Contains(thread)||AssistantProposalDisposition(thread,turn)!=null)break;
                        // State is read fresh first, so an action finished elsewhere is skipped
                        // rather than sent again.
                        a.state=await cloudHost.Client.AssistantActionState(thread,turn.id,index,null);
                        if(account!=assistantAccount)return;
                        if(a.state=="done"||a.state=="dismissed")continue;
                        // The server answers with the resulting state, which may already be done
                        // or dismissed.
                        a.state=await cloudHost.Client.AssistantActionState(thread,turn.id,index,"submitted");
                        if(account!=assistantAccount)return;
                        if(a.state=="done"||a.state=="dismissed")continue;
                        await writer.AdmitAssistantAction(a);
                        RenderAssistantMessagesKeepingScroll();
                        // The loop stops at the first save that is not confirmed, so later actions
                        // wait until this one is settled.
                        if(!await commands.WaitForSave(a.kind,a.id)){a.error=UiText.T("尚未确认保存，请查看顶部云端图标。");break;}
                        a.state=await cloudHost.Client.AssistantActionState(thread,turn.id,index,null);
                        if(account!=assistantAccount)return;
                        if(a.state!="done"){a.error=UiText.T("保存结果待核对，请重新打开对话。");break;}
                    }
                    catch(Exception ex)
                    {
                        a.error=ex.Message;failed=true;
                    }
                    if(!failed)continue;
                    // While a background job with this action's request id exists, the state is
                    // left as is; otherwise it is reset to pending so it can be applied again.
                    if(cloudHost.Background!=null&&cloudHost.Background.Items.Any(job=>job.id==a.request_id))break;
                    try{a.state=await cloudHost.Client.AssistantActionState(thread,turn.id,index,"pending");}catch{}
                    break;
                }
                if(account==assistantAccount)
                {
                    // An error on any action takes priority over completion; a mix of done and
                    // dismissed actions signals neither.
                    if(turn.result.actions.Any(a=>!string.IsNullOrEmpty(a.error)))SignalAssistantMilo(thread,turn.id,"error");
                    else if(turn.result.actions.All(a=>a.state=="done"))SignalAssistantMilo(thread,turn.id,"complete");
                }
            }
            catch(Exception error){SignalAssistantMilo(thread,turn.id,"error");assistantNotice.Text=error.Message;}
            finally
            {
                // The busy mark is removed on every exit, including early returns, so the turn can
                // be confirmed again.
                assistantActionBusy.Remove(turn.id);if(account==assistantAccount)RenderAssistantMessagesKeepingScroll();
            }
        }
    }
}
