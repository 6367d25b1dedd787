using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
// Kept out: PdfPig has no Content.TextStyle, no Misavex.PdfLayout namespace exists, and nothing
// in this file names either.
#if FIRST_COMMIT_COPY
using PdfTextStyle = global::UglyToad.PdfPig.Content.TextStyle;
#endif

using Microsoft.Win32;
#if FIRST_COMMIT_COPY
using Misavex.PdfLayout;
#endif
using Misavex.Cloud;

namespace Misavex {
public sealed partial class P1Shell {
    private Border ShowAssistantArtifactOverlay(string title, UIElement body, UIElement footer) {
        // Only one overlay exists at a time; the old one is closed before the saved dialog state
        // is replaced.
        if (assistantArtifactOverlay != null) CloseAssistantArtifactOverlay();
        // Saves dialogOpen so it can be handed back when the overlay is left.
        assistantArtifactPriorDialog = dialogOpen;
        dialogOpen = true;
        var overlay = new Grid{Background=new SolidColorBrush(Color.FromArgb(65,0,0,0))};
        assistantArtifactOverlay = overlay;
        Grid.SetRow(overlay,1); Panel.SetZIndex(overlay,1100);
        windowFrame.Children.Add(overlay);
        KeyboardNavigation.SetTabNavigation(overlay, KeyboardNavigationMode.Cycle);
        var panel = new Grid();
        panel.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
        panel.RowDefinitions.Add(new RowDefinition());
        panel.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
        var header = new Grid{Margin=new Thickness(18,12,12,12)};
        header.ColumnDefinitions.Add(new ColumnDefinition());
        header.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
        var heading = Txt(title,14,true);
        heading.Margin=new Thickness(0);
        heading.VerticalAlignment=VerticalAlignment.Center;
        header.Children.Add(heading);
        var close=AssistantButton("关闭",CloseAssistantArtifactOverlay,false);
        close.Content=WindowIcon("close",close);
        close.Width=30;close.Padding=new Thickness(0);close.Style=(Style)Window.Resources["WindowTool"];
        AutomationProperties.SetName(close,UiText.T("关闭附件面板"));
        Grid.SetColumn(close,1);
        header.Children.Add(close);
        panel.Children.Add(header);
        Grid.SetRow(body,1);
        panel.Children.Add(body);
        if (footer!=null) {
            Grid.SetRow(footer,2);
            panel.Children.Add(footer);
        }
        var dialog=new Border{
            MaxWidth=960,MaxHeight=760,Margin=new Thickness(32),
            Background=UiTheme.Brush("#FFFFFF"),BorderBrush=UiTheme.Brush("#DCE3EE"),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(10),
            Child=panel};
        overlay.Children.Add(dialog);
        overlay.PreviewKeyDown+=delegate(object s,KeyEventArgs e){
            if(e.Key==Key.Escape){e.Handled=true;CloseAssistantArtifactOverlay();}
        };
        // Focus must start inside the overlay for its Escape handler and cycling Tab navigation to
        // apply.
        close.Focus();
        if(SystemParameters.ClientAreaAnimation)dialog.BeginAnimation(UIElement.OpacityProperty,new DoubleAnimation(0,1,TimeSpan.FromMilliseconds(160)));
        return dialog;
    }

    // Built copy: the artifact preview is PreviewGeneratedArtifact in P1Shell.GeneratedArtifacts.cs.
#if FIRST_COMMIT_COPY
    private async Task PreviewAssistantArtifact(string id){
        // Reads off the UI thread with a deadline of AssistantStartupSyncTimeoutMs plus 2000 ms.
        try{var file=await Task.Run(delegate{return cloudHost.Client.ReadAssistantArtifact(id,new CancellationTokenSource(AssistantStartupSyncTimeoutMs+2000).Token);});
            // The shell may have been disposed while the read was awaited.
            if(IsDisposed())return;
            // PPTX files open in the viewer rather than as markdown.
            if(New.IsPptxOffice(System.IO.Path.GetExtension(file.filename))){
                OpenViewer("gcs-support/backup/assets/"+file.id+"/files",AssistantId,file.content,true);
                return;
            }
            var capabilityFiling=Tool.IsJson(file.content);
            var manualCapability=assistantCapabilityTool!=null&&string.Equals(file.id,assistantCapabilityTool.manual_asset_id,StringComparison.Ordinal);
            var button=AssistantButton("查看手册",delegate{
                // Hands the pre-overlay dialogOpen value back before the manual dialog opens on
                // its own.
                dialogOpen=assistantArtifactPriorDialog;
                Resources["ManualTool"]=new ManualToolForm(file.content);
                UiTool.For("manual",CurrentToolProject(),dialogOpen);
                ManualToolUi.OpenArtifactDialog(Window,host().Ui.Tools["manual"],file.content);
            },true);
            // The button is disabled only for a JSON capability list while online, unless the file
            // is the current capability tool's manual. Without a cloud host, or when offline, it
            // stays enabled.
            button.IsEnabled=!capabilityFiling||cloudHost==null||!cloudHost.Online||manualCapability;
            if(capabilityFiling){
                button.ToolTip=manualCapability
                    ?UiText.T("这份生成手册中的工具已安装到当前对话框")
                    :UiText.T("能力清单只读；请读取生成的手册再安装工具");
            }
            var panel=new StackPanel{Margin=new Thickness(16)};
            panel.Children.Add(button);
            string opened=UiText.TFormat("已打开生成手册：{0}",file.filename);
            ShowAssistantArtifactOverlay(UiText.T("附件预览"),AssistantMarkdown(file.content,"#182033",14.5,opened),panel);
        }catch(Exception ex){
            // Failures show their message in the same overlay unless the shell is gone.
            if(!IsDisposed())ShowAssistantArtifactOverlay(UiText.T("附件预览"),Txt(ex.Message,14,false),null);
        }
    }
#endif

    private void ShowAssistantArtifactImport(Misavex.Cloud.AssistantArtifact[] artifacts){
        var panel=new StackPanel{Margin=new Thickness(18)};
        var selections=new List<Tuple<CheckBox,TextBox,Misavex.Cloud.AssistantArtifact>>();
        foreach(var sourceArtifact in artifacts){
            var artifact=CurrentArtifact(sourceArtifact);
            // Only artifacts in the "ready" state can be checked.
            var check=new CheckBox{Content=artifact.filename,IsChecked=artifact.state=="ready",IsEnabled=artifact.state=="ready",FontSize=14,Margin=new Thickness(0,0,0,8)};
            panel.Children.Add(check);
            string remembered;
            var name=new TextBox{Text=assistantArtifactImportNames.TryGetValue(artifact.id,out remembered)?remembered:artifact.filename,MaxLength=160,Margin=new Thickness(0,0,0,14)};
            AutomationProperties.SetName(name,UiText.T("生成附件文件名"));
            panel.Children.Add(name);
            selections.Add(Tuple.Create(check,name,artifact));
        }
        panel.Children.Add(Txt(UiText.T("所属项目"),12,false));
        var projectsChoice=new ComboBox{SelectedValuePath="Tag",MinHeight=38,Margin=new Thickness(0,0,0,8)};
        // The first entry has an empty Tag, which yields an empty projectId and adds the file to
        // the library only.
        foreach(var choice in new[]{K("",UiText.T("仅加入资料库"))}.Concat(projects.Select(p=>K(p.Id,p.Title))))projectsChoice.Items.Add(new ComboBoxItem{Content=choice.Value,Tag=choice.Key});
        projectsChoice.SelectedIndex=0;
        AutomationProperties.SetName(projectsChoice,UiText.T("生成资料所属项目"));
        panel.Children.Add(projectsChoice);
        var error=Txt("",12,false);error.Foreground=UiTheme.Brush("#B22222");panel.Children.Add(error);
        var save=AssistantButton(UiText.T("添加"),delegate{},true);AutomationProperties.SetName(save,UiText.T("确认添加生成资料"));
        var actions=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=System.Windows.HorizontalAlignment.Right,Margin=new Thickness(18)};
        actions.Children.Add(save);
        var overlay=ShowAssistantArtifactOverlay(UiText.T("添加到项目资料"),new ScrollViewer{Content=panel,VerticalScrollBarVisibility=ScrollBarVisibility.Auto},actions);
        // Height grows 90 per artifact from 280 and is capped at 580. For example, 2 files give
        // 460, and 4 files give 640, which is capped to 580.
        overlay.MaxWidth=540;overlay.MaxHeight=580;overlay.Height=Math.Min(580,280+90*artifacts.Length);overlay.VerticalAlignment=System.Windows.VerticalAlignment.Center;
        // Captures this overlay so a Save click or import result from an overlay that has since
        // been closed or replaced is refused.
        var expected=assistantArtifactOverlay;
        save.Click+=delegate{
            // The error is written only while the panel is still in the visual tree.
            if(assistantArtifactOverlay!=expected || cloudHost==null || !cloudHost.Online){if(overlay.Parent!=null)error.Text=UiText.T("需要先连接云端");return;}
            // Every checked artifact is imported.
            var selected=selections.Where(x=>x.Item1.IsChecked==true).ToArray();
            if(selected.Length==0){error.Text=UiText.T("请选择一份文件");return;}
            if(selected.Any(x=>x.Item2.Text.Trim().Length==0)){error.Text=UiText.T("请输入文件名");return;}
            // Re-reads the state at click time because generation may have finished or changed
            // since the list was built.
            if(selected.Any(x=>CurrentArtifact(x.Item3).state!="ready")){error.Text=UiText.T("文件仍在生成，请稍后");return;}
            // An artifact already imported in this session is not sent again; when none is left,
            // the panel just closes.
            selected=selected.Where(x=>!assistantArtifactImports.Contains(x.Item3.id)).ToArray();
            if(selected.Length==0){CloseAssistantArtifactOverlay();return;}
            string projectId=string.Concat(projectsChoice.SelectedItem is ComboBoxItem item?item.Tag:"");
            // Stays disabled until the import finishes, so a second click cannot start a
            // duplicate.
            save.IsEnabled=false;
            // The files are imported one after another, each recorded once it is added.
            Action<int> import=null;
            import=delegate(int index){var artifact=CurrentArtifact(selected[index].Item3);string name=selected[index].Item2.Text.Trim();
            Task.Run(delegate{return cloudHost.Client.ImportAssistantArtifact(artifact.id,name,projectId);}).ContinueWith(delegate(Task<Misavex.Cloud.AssistantArtifact> task){RunOnUi(delegate{
                if(IsDisposed())return;
                // The overlay changed while the import ran, so no import is recorded here; the
                // button is only re-enabled.
                if(assistantArtifactOverlay!=expected){save.IsEnabled=true;return;}
                // Recording the id disables the add button for this artifact, and the saved name
                // pre-fills the box next time.
                if(task.Status==TaskStatus.RanToCompletion){assistantArtifactImports.Add(artifact.id);assistantArtifactImportNames[artifact.id]=name;if(index+1<selected.Length)import(index+1);else CloseAssistantArtifactOverlay();return;}
                save.IsEnabled=true;
                // Built: AssistantFailureMessage gives the message, as for the assistant's other
                // failures; Ops and Diag exist nowhere.
                string detail=task.Exception==null?null:AssistantFailureMessage(task.Exception.GetBaseException());
#if FIRST_COMMIT_COPY
                string detail=Ops.Localize(Diag.Message(task.Exception));
#endif
                // An empty localized message falls back to the generic import failure text.
                error.Text=string.IsNullOrEmpty(detail)?UiText.T("添加未完成，请稍后重试"):detail;
#if FIRST_COMMIT_COPY
                error.Text=string.IsNullOrEmpty(detail)?Ops.OfficeImportFailure("AssistantArtifact.Import",detail):detail;
#endif
            });},TaskScheduler.Default);};
            import(0);
        };
    }

    private void AddAssistantArtifactAction(StackPanel actions, Misavex.Cloud.AssistantTurn turn){
        // A missing result or artifact list counts as no files, and then no button is added.
        var files=turn.result==null?null:turn.result.artifacts;files=files??new Misavex.Cloud.AssistantArtifact[0];
        if(files.Length==0)return;
        // Blue means every artifact already has an asset id.
        bool filed=files.All(delegate(Misavex.Cloud.AssistantArtifact f){return !string.IsNullOrEmpty(CurrentArtifact(f).asset_id);});
        var button=new Button{
            Width=28,Height=28,MinWidth=0,MinHeight=0,Padding=new Thickness(0),Margin=new Thickness(2,0,0,0),Style=(Style)Window.Resources["WindowTool"],
            Foreground=filed?Blue:Muted,
            ToolTip=filed?UiText.T("已添加到资料库；点击可关联其他项目"):UiText.T("添加到项目资料")};
        button.Content=AssistantActionIcon("artifact-add",button);
        // Disabled when offline, when any artifact was imported already, or when none is ready.
        button.IsEnabled=cloudHost.Online && !files.Any(f=>assistantArtifactImports.Contains(f.id))
            && files.Any(f=>CurrentArtifact(f).state=="ready");
        AutomationProperties.SetName(button,UiText.T("添加到项目资料"));
        button.Click += delegate{ShowAssistantArtifactImport(files);};
        actions.Children.Add(button);
    }

    Misavex.Cloud.AssistantSkill AssistantCurrentSkill{get{Misavex.Cloud.AssistantSkill v;
        // Skill selection is kept per thread; with no thread there is no current skill.
        return assistantThreadId==null||!assistantSkillSelections.TryGetValue(assistantThreadId,out v)?null:v;}}
    bool AssistantSkillPickerOpen{get{return assistantSkillOpen;}}
    void ResetAssistantSkills(){
        ResetAssistantSkillMention();
        assistantSkillCatalogGeneration++;
        assistantSkills=null;
        assistantSkillLoading=assistantSkillLoadFailed=false;
        // Without a signed-in client the selections start empty.
        assistantSkillSelections=cloudHost==null||cloudHost.Client.Current==null?new Dictionary<string,Misavex.Cloud.AssistantSkill>():cloudHost.Client.ReadAssistantSkillSelections();
        RenderAssistantSkillTag();
    }
    void ResetAssistantSkillMention(){
        if(assistantSkillMentionUpdate!=null)assistantSkillMentionUpdate.Abort();
        assistantSkillMentionUpdate=null;
        assistantSkillMention=assistantSkillPendingMention=null;assistantSkillQuery=null;
        assistantSkillComposing=assistantSkillDismissed=false;assistantSkillOpen=false;
        assistantSkillAnimation++;
        if(assistantSkillPopup!=null){
            // Passing null removes the running fade so the animated opacity no longer overrides
            // the popup.
            assistantSkillPopup.BeginAnimation(UIElement.OpacityProperty,null);
            assistantSkillPopup.Visibility=Visibility.Collapsed;
        }
    }
}}
