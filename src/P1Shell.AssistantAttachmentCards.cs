/*
 * Builds the attachment cards under the assistant input and decides whether the current
 * attachments block sending. AssistantAttachmentBlock checks every attachment in a fixed order and
 * returns the first problem as a localized message, or null. UpdateAssistantAttachmentControls
 * shows that message and sets which attach controls are enabled, and RenderAssistantAttachments
 * rebuilds all cards from CurrentAssistantAttachments before calling it. Each card shows the text
 * from AttachmentStatus and can offer a retry or preview button plus a remove button. The sheet
 * picker edits a copy of the chosen sheets and writes it back to the file only when the user
 * confirms.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Misavex {
public sealed partial class P1Shell {
	/// <summary>
	/// Checks run in this order: an unreachable project file, still loading, read error, a workbook
	/// with no chosen sheet or an oversized chosen sheet, unconfirmed text-less PDF pages, then
	/// total size. The data==null check has to come before the checks that read f.data, which would
	/// otherwise throw on attachments that are still loading.
	/// </summary>
	string AssistantAttachmentBlock(){
		var attachments=CurrentAssistantAttachments();
		var projectIssue=attachments.FirstOrDefault(f=>f.projectFile!=null&&(f.projectUnavailable||assistantProjectAccessRejected));
		if(projectIssue!=null)return UiText.F("请移除无法访问的附件「{0}」。",projectIssue.name);
		var missing=attachments.FirstOrDefault(f=>f.data==null);
		if(missing!=null)return missing.projectFile==null?UiText.T("等待本机读取完成。"):UiText.F("正在准备附件「{0}」。",missing.name);
		var failed=attachments.FirstOrDefault(f=>f.data.error!=null);
		if(failed!=null)return failed.projectFile==null?UiText.T("请移除读取失败的附件后重试。"):UiText.F("请重试或移除附件「{0}」。",failed.name);
		var workbook=attachments.FirstOrDefault(f=>f.data.sheets!=null&&(f.sheets.Count==0||f.data.sheets.Any(s=>f.sheets.Contains(s.name)&&s.oversized)));
		if(workbook!=null)return workbook.projectFile==null?UiText.T("请在附件卡中选择可读取的工作表。"):UiText.F("请选择附件「{0}」中要分析的工作表。",workbook.name);
		var pdf=attachments.FirstOrDefault(f=>(f.data.textless_pages??new int[0]).Length>0&&!f.includeTextPages);
		if(pdf!=null)return pdf.projectFile==null?UiText.T("请确认 PDF 中要分析的文字页。"):UiText.F("请确认附件「{0}」中要分析的文字页。",pdf.name);
		// Sending is blocked above 120 parts or 24000 characters across all attachments. For
		// example, three files with 50 parts each give 150 parts, which blocks even if the text is
		// short. These are the same limits the sheet picker applies.
		var parts=attachments.SelectMany(f=>f.Parts).ToArray();
		return parts.Length>120||parts.Sum(p=>p.text.Length)>24000?UiText.T("所选文件内容过多，请减少工作表或使用较小的文件。"):null;
	}
	/// <summary>
	/// Returns early when the card panel has not been built yet. Otherwise it clears and recreates
	/// every card, and collapses the region and its scroll viewer when the list is empty.
	/// </summary>
	void RenderAssistantAttachments(){
		if(assistantAttachmentCards==null)return;
		assistantAttachmentCards.Children.Clear();
		var files=CurrentAssistantAttachments();
		foreach(var file in files)assistantAttachmentCards.Children.Add(AssistantAttachmentCard(file));
		assistantAttachmentRegion.Visibility=files.Count==0?Visibility.Collapsed:Visibility.Visible;
		assistantAttachmentScroll.Visibility=assistantAttachmentRegion.Visibility;
		UpdateAssistantAttachmentControls();
	}
	/// <summary>
	/// Returns null before the controls exist. Attaching from projects also needs a cloud host with
	/// a current client. The input becomes read-only while the current thread id is in
	/// assistantAttachmentSends. The block text is returned so callers can reuse it.
	/// </summary>
	string UpdateAssistantAttachmentControls(){
		if(assistantAttachPlus==null)return null;
		assistantAttachPlus.IsEnabled=CanAttachAssistantFiles;assistantAttachProjects.IsEnabled=CanAttachAssistantFiles&&cloudHost!=null&&cloudHost.Client.Current!=null;
		assistantAttachmentCards.IsEnabled=CanAttachAssistantFiles;assistantInput.IsReadOnly=assistantThreadId!=null&&assistantAttachmentSends.Contains(assistantThreadId);
		var block=AssistantAttachmentBlock();
		// The message stays hidden while any attachment is still loading, but sending stays
		// blocked: UpdateAssistantInput reads the same block.
		assistantAttachmentIssue.Text=block??"";assistantAttachmentIssue.Visibility=block!=null&&!CurrentAssistantAttachments().Any(f=>f.data==null)?Visibility.Visible:Visibility.Collapsed;
		return block;
	}
	/// <summary>
	/// The card grid has a fixed 30-pixel icon column, a stretching body, one auto column for retry
	/// or preview, and one auto column for remove.
	/// </summary>
	UIElement AssistantAttachmentCard(LocalAttachment file){
		var grid=new Grid{MinHeight=48};
		grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(30)});
		grid.ColumnDefinitions.Add(new ColumnDefinition());
		grid.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
		grid.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
		grid.Children.Add(AssistantAttachmentFileIcon(file.name,22));
		var body=new StackPanel{VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(0,4,4,4)};
		var name=AttachmentLabel(file.name,14,false);name.TextWrapping=TextWrapping.NoWrap;name.TextTrimming=TextTrimming.CharacterEllipsis;name.ToolTip=file.name;
		body.Children.Add(name);
		var status=AttachmentStatus(file);
		// Project attachments prefix the status with their source label, and that combined text
		// then feeds the tooltips and the automation name.
		if(file.projectFile!=null)status=file.projectFile.SourceLabel(file.projectScope)+" · "+status;
		var detail=AttachmentLabel(status,12,false);
		var rejected=file.projectFile!=null&&(file.projectUnavailable||assistantProjectAccessRejected);
		// The detail line turns red only when the project file is unreachable or reading failed;
		// every other state uses the muted brush.
		detail.Foreground=rejected||(file.data!=null&&file.data.error!=null)?UiTheme.Brush("#B22222"):Muted;
		detail.TextWrapping=TextWrapping.NoWrap;detail.TextTrimming=TextTrimming.CharacterEllipsis;detail.ToolTip=status;
		body.Children.Add(detail);
		var sync=file.projectStatus;
		// When no projectStatus is stored, a local project asset that loaded without error is
		// compared with its source file on disk. This adds a hint when the file's length or write
		// time has changed since it was read.
		if(sync==null&&file.projectFile!=null&&file.projectFile.Asset.Source=="local"&&file.data!=null&&file.data.error==null&&LocalAssistantSourceChanged(file))sync="原资料已更新，可重新添加。";
		// The sync hint is left out for rejected files. When shown, it is appended to status so
		// the card tooltip and automation name include it.
		if(sync!=null&&!rejected){
			var syncText=AttachmentLabel(UiText.T(sync),12,false);
			syncText.TextWrapping=TextWrapping.NoWrap;syncText.TextTrimming=TextTrimming.CharacterEllipsis;syncText.Foreground=Muted;syncText.ToolTip=syncText.Text;
			body.Children.Add(syncText);status=status+"\n"+syncText.Text;
		}
		Grid.SetColumn(body,1);grid.Children.Add(body);
		// Retry is offered only for project files that failed to read. A failed local file gets
		// only the remove button, which matches the block message asking the user to remove it.
		if(!rejected&&file.projectFile!=null&&file.data!=null&&file.data.error!=null){
			var retry=AssistantButton(UiText.T("重试"),()=>RetryAssistantProjectAttachment(file),false);
			retry.Height=28;retry.Padding=new Thickness(7,0,7,0);retry.VerticalAlignment=VerticalAlignment.Center;retry.FontSize=12;
			AutomationProperties.SetName(retry,UiText.F("重试读取附件：{0}",file.name));
			Grid.SetColumn(retry,2);grid.Children.Add(retry);
		}
		else if(!rejected&&file.data!=null&&(file.data.sheets!=null||(file.data.textless_pages??new int[0]).Length>0)){
			var preview=AssistantButton(UiText.T("查看"),()=>{},false);
			preview.Height=28;preview.Padding=new Thickness(7,0,7,0);preview.VerticalAlignment=VerticalAlignment.Center;preview.FontSize=12;
			preview.Click+=(s,e)=>{if(file.data.sheets!=null)ShowAssistantSheetPicker(file,preview);else ShowAssistantTextPages(file,preview);};
			AutomationProperties.SetName(preview,UiText.F("查看附件：{0}",file.name));
			Grid.SetColumn(preview,2);grid.Children.Add(preview);
		}
		var remove=AttachmentIconButton(UiText.F("移除附件：{0}",file.name),"M6 6l8 8M14 6l-8 8",28,false);
		remove.Click+=(s,e)=>RemoveAssistantAttachment(file);
		Grid.SetColumn(remove,3);grid.Children.Add(remove);
		var border=new Border{Child=grid,Margin=new Thickness(0,0,8,8),Padding=new Thickness(10,3,5,3),Background=UiTheme.Brush("#F4F6FA"),BorderBrush=UiTheme.Brush("#DCE3EE"),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(7),ToolTip=file.name+"\n"+status};
		AutomationProperties.SetName(border,file.name+" · "+status);return border;
	}
	/// <summary>
	/// A missing file, a different length or a different UTC write time counts as changed. IO and
	/// access errors also count as changed, so the hint errs toward suggesting a re-add.
	/// </summary>
	static bool LocalAssistantSourceChanged(LocalAttachment file){
		try{var info=new FileInfo(file.path);return !info.Exists||info.Length!=file.data.source_length||(info.LastWriteTimeUtc.Ticks!=file.data.source_write_ticks);}catch(IOException){return true;}catch(UnauthorizedAccessException){return true;}
	}
	/// <summary>
	/// Follows the same order as AssistantAttachmentBlock. A project read error is prefixed with a
	/// failure label unless it is the generic reselect message. Page-based files count distinct
	/// part starts, so starts of 1, 1 and 2 give "2 页"; other units show a range from the lowest
	/// start to the highest end.
	/// </summary>
	string AttachmentStatus(LocalAttachment file){if(file.projectFile!=null&&(file.projectUnavailable||assistantProjectAccessRejected))return UiText.T("资料已移除或无法访问。");if(file.data==null)return UiText.T(file.fetching?"正在获取…":file.projectFile!=null?"正在读取…":"正在本机读取…");if(file.data.error!=null){var local=UiText.T(file.data.error);return file.projectFile!=null&&file.data.error!="读取失败，请重新选择文件。"?UiText.T("读取失败")+" · "+local:local;}if(file.data.sheets!=null)return file.sheets.Count==0||file.data.sheets.Any(s=>s.oversized&&file.sheets.Contains(s.name))?UiText.T("请选择工作表"):UiText.F("已就绪 · {0} 个工作表",file.sheets.Count);if((file.data.textless_pages??new int[0]).Length>0&&!file.includeTextPages)return UiText.T("部分页面没有文字");var parts=file.data.parts;return file.data.unit=="page"?UiText.F("已就绪 · {0} 页",parts.Select(p=>p.start).Distinct().Count()):UiText.T("已就绪")+" · "+AttachmentLocation(file.data.unit,null,parts.Min(p=>p.start),parts.Max(p=>p.end),0,0);}
	void ShowAssistantSheetPicker(LocalAttachment file,Button anchor){
		// The picker works on a copy, so closing without confirming leaves file.sheets unchanged.
		var selected=new HashSet<string>(file.sheets);
		var layout=new Grid{Margin=new Thickness(20,0,20,0)};
		layout.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});layout.RowDefinitions.Add(new RowDefinition());
		var detail=AttachmentLabel(file.name,12,false);detail.Foreground=Muted;detail.TextTrimming=TextTrimming.CharacterEllipsis;detail.TextWrapping=TextWrapping.NoWrap;detail.ToolTip=file.name;detail.Margin=new Thickness(0,0,0,16);
		layout.Children.Add(detail);
		var body=new Grid();Grid.SetRow(body,1);layout.Children.Add(body);
		var rail=new ColumnDefinition{Width=new GridLength(186)};
		body.ColumnDefinitions.Add(rail);body.ColumnDefinitions.Add(new ColumnDefinition());
		// The sheet list narrows from 186 to 160 pixels when the body is under 610 pixels wide.
		body.SizeChanged+=(s,e)=>rail.Width=new GridLength(body.ActualWidth<610?160:186);
		var selection=new StackPanel{Margin=new Thickness(0,0,14,0)};
		selection.Children.Add(AttachmentLabel(UiText.T("工作表"),12,true));
		body.Children.Add(new ScrollViewer{Content=selection,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled});
		var preview=new DockPanel{Margin=new Thickness(16,0,0,0)};
		var divider=new Border{Child=preview,BorderBrush=UiTheme.Brush("#DCE3EE"),BorderThickness=new Thickness(1,0,0,0)};
		Grid.SetColumn(divider,1);body.Children.Add(divider);
		var panel=AttachmentFooter();
		var feedback=AttachmentLabel("",12,false);feedback.Foreground=Muted;feedback.Margin=new Thickness(0,0,0,10);panel.Children.Add(feedback);
		var buttons=AttachmentFooterButtons(panel,CloseAssistantArtifactOverlay);
		var use=AssistantButton(UiText.T("使用所选工作表"),()=>{
			// Confirming replaces file.sheets and drops this thread's retry entry. It then closes
			// the overlay, rebuilds the cards, refreshes the input state and moves focus to the
			// attach button.
			file.sheets=selected;assistantAttachmentRetries.Remove(assistantThreadId);
			CloseAssistantArtifactOverlay();RenderAssistantAttachments();UpdateAssistantInput();assistantAttachPlus.Focus();
		},true);
		buttons.Children.Add(use);
		// The previewed sheet starts as the first selected sheet, or as the workbook's first sheet
		// when none is selected.
		var options=new List<Tuple<AssistantSheetPreview,Border>>();var current=file.data.sheets.FirstOrDefault(s=>selected.Contains(s.name))??file.data.sheets[0];
		Action refresh=()=>{
			var chosen=file.data.sheets.Where(s=>selected.Contains(s.name)).ToArray();
			var chosenParts=chosen.SelectMany(s=>s.parts).ToArray();
			// Uses the same limits as the send check, and any oversized chosen sheet also blocks.
			// For example, two chosen sheets of 15000 characters each total 30000, which is over
			// 24000, so the confirm button is disabled.
			bool blocked=chosen.Any(s=>s.oversized)||chosenParts.Length>120||chosenParts.Sum(p=>p.text.Length)>24000;
			use.IsEnabled=chosen.Length>0&&!blocked;
			feedback.Text=blocked?UiText.T("所选文件内容过多，请减少工作表或使用较小的文件。"):UiText.F("已选 {0} 个工作表",chosen.Length);
			// Highlights the row of the sheet being previewed, then redraws the preview with its
			// selected state.
			foreach(var pair in options)pair.Item2.Background=pair.Item1==current?UiTheme.Brush("#E8EFFF"):Brushes.Transparent;
			RenderSheetPreview(preview,current,selected.Contains(current.name));
		};
		CheckBox first=null;
		foreach(var sheet in file.data.sheets){
			var row=new Grid{Margin=new Thickness(8,3,6,4)};
			row.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(22)});
			row.ColumnDefinitions.Add(new ColumnDefinition());
			// A sheet with no parts that is not oversized cannot be toggled. An oversized sheet
			// stays toggleable so it can be unchecked.
			var box=new CheckBox{IsChecked=selected.Contains(sheet.name),IsEnabled=sheet.oversized||sheet.parts.Length>0,VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(0)};
			AutomationProperties.SetName(box,UiText.F("选择工作表：{0}",sheet.name));
			// Checking or unchecking a box also makes that sheet the previewed one.
			box.Checked+=(s,e)=>{selected.Add(sheet.name);current=sheet;refresh();};box.Unchecked+=(s,e)=>{selected.Remove(sheet.name);current=sheet;refresh();};
			row.Children.Add(box);
			// Remembers the first enabled checkbox so it can take focus once the dialog is shown.
			if(first==null&&box.IsEnabled)first=box;
			var day=sheet.name;
			var choose=AssistantButton(day,()=>{current=sheet;refresh();},false);
			choose.Padding=new Thickness(1,0,2,0);choose.HorizontalContentAlignment=HorizontalAlignment.Left;choose.Height=28;
			choose.Content=new TextBlock{Text=sheet.name,TextTrimming=TextTrimming.CharacterEllipsis};choose.ToolTip=sheet.name;
			AutomationProperties.SetName(choose,UiText.F("预览工作表：{0}",sheet.name));
			Grid.SetColumn(choose,1);row.Children.Add(choose);
			var detailText=UiText.F("{0} 行 · {1} 列",sheet.rows,sheet.columns)+(sheet.hidden?UiText.T(" · 隐藏"):"");
			var summary=AttachmentLabel(detailText,12,false);
			summary.Foreground=Muted;
			summary.Margin=new Thickness(30,0,4,5);
			var option=new StackPanel();option.Children.Add(row);option.Children.Add(summary);
			var target=new Border{CornerRadius=new CornerRadius(6),Margin=new Thickness(0,6,0,0),Child=option};
			selection.Children.Add(target);options.Add(Tuple.Create(sheet,target));
		}
		// This first refresh sets the button state, the feedback text and the preview before the
		// overlay opens.
		refresh();
		var dialog=ShowAssistantArtifactOverlay(UiText.T("选择要分析的工作表"),layout,panel);
		dialog.MaxWidth=760;dialog.MaxHeight=540;dialog.Margin=new Thickness(24);
		RestoreAssistantAttachmentFocus(anchor);
		// Focus goes to the first enabled checkbox when there is one.
		if(first!=null)first.Focus();
	}
	}
}
