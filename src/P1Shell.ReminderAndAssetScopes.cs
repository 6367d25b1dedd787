using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Microsoft.Win32;
using System.Windows.Interop;
using System.Windows.Threading;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.IO.Compression;
using System.Drawing.Imaging;
using Microsoft.Toolkit.Uwp.Notifications;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
namespace Misavex
{
    public sealed partial class P1Shell
    {
        sealed partial class SearchFilterScope
        {
            public void OnUnchecked(object s, RoutedEventArgs e)
            {
                // Clicks that arrive during a refresh are ignored.
                if (shell.refreshing) return;
                if (completed) shell.view.SearchCompleted = false;
                else shell.view.SearchCancelled = false;
                shell.ResetSearch();
            }
        }
        sealed class ReminderPopupSettingScope
        {
            public Form f;
            public CheckBox enabled;
            public P1Shell shell;
            public long expectedVersion;
            /// <summary>
            /// A null IsChecked yields an empty string rather than "True" or "False".
            /// </summary>
            public string EnabledValue() { return enabled.IsChecked.ToString(); }
            public async Task Save()
            {
                await shell.commands.SetReminderPopups((enabled.IsChecked == true), expectedVersion);
                // Only local workspaces release the claims held by this reminder owner.
                if (!shell.commands.IsCloud) shell.store.ReleaseReminderClaims(shell.reminderOwner);
                shell.displayed.Clear();
                shell.ClearReminderBanner();
                shell.recoveryCheck = true;
                f.Accept();
                shell.Note(shell.commands.IsCloud ? UiText.T("提醒设置已保存到当前账号。") : UiText.T("提醒设置已保存到当前工作空间。"));
            }
        }
        sealed class ReminderBannerScope
        {
            public P1Shell shell;
            public DateTime now;
            /// <summary>
            /// A reminder counts only when its snooze time, or its due time if not snoozed, is more
            /// than 30 seconds past. Due 10:00:00 with now 10:00:20 is not counted.
            /// </summary>
            public bool IsPastDue(Reminder r) { return WorkTime.Local(r.Snoozed ?? r.Due) < now.AddSeconds(-30); }
        }
        sealed class ReminderBatchScope
        {
            public ReminderBannerScope owner;
            public List<string> ids;
            public async Task CloseBatch() { await owner.shell.commands.MarkReminders(ids, "seen", 0); owner.shell.ClearReminderBanner(); owner.shell.Refresh(); }
        }
        sealed class ReminderScope
        {
            public ReminderBannerScope owner;
            public Reminder r;
            /// <summary>
            /// The reminder is marked seen before the task opens, so the refresh does not raise it
            /// again.
            /// </summary>
            public async Task OpenTask() { await owner.shell.commands.MarkReminders(new[] { r.Id }, "seen", 0); owner.shell.ClearReminderBanner(); owner.shell.Open("task", r.TaskId); owner.shell.Refresh(); }
            public void Snooze() { owner.shell.Snooze(r); }
            public async Task Close() { await owner.shell.commands.MarkReminders(new[] { r.Id }, "seen", 0); owner.shell.ClearReminderBanner(); owner.shell.Refresh(); owner.shell.Note(UiText.T("提醒已查看，待办状态保持原值。")); }
        }
        sealed class FinanceMatterScope
        {
            public Form f;
            public ComboBox choice;
            public P1Shell shell;
            public async Task OpenFinance()
            {
                // This only makes the method awaitable. The ArgumentException below reaches the
                // caller before the form is accepted.
                await System.Threading.Tasks.Task.FromResult(true);
                if (P1Shell.Value(choice) == null) throw new ArgumentException(UiText.T("请选择事项。"));
                shell.view.Kind = "finance";
                shell.view.Id = P1Shell.Value(choice);
                f.Accept();
            }
        }
        sealed class LinkedFilesScope
        {
            public P1Shell shell;
            public string kind;
            public string record;
            public void AddAsset() { shell.AddAsset(kind, record, null); }
            public void LinkExistingAsset() { shell.LinkExistingAsset(kind, record); }
        }
        sealed class AssetLinkScope
        {
            public AssetLink link;
            public LinkedFilesScope owner;
            public async Task Unlink()
            {
                if (!owner.shell.Confirm(UiText.T("仅解除当前关联，保留资料实体及其他记录的引用。"), "请确认")) return;
                await owner.shell.commands.UnlinkAsset(link);
                owner.shell.Refresh();
                // The undo button is added after Refresh, and it re-links using the asset, kind,
                // record and purpose captured in link.
                var undo = owner.shell.Btn(UiText.T("撤销解除资料关联"), Relink, false);
                owner.shell.detail.Children.Add(undo);
                owner.shell.Note(UiText.T("关联已解除，可在当前详情撤销。"));
            }
            public async Task Relink()
            {
                await owner.shell.commands.LinkAsset(link.AssetId,link.Kind,link.RecordId,link.Purpose);
                owner.shell.Refresh();owner.shell.Note(UiText.T("资料关联已恢复。"));
            }
        }
        sealed class LinkedAssetScope
        {
            public Asset a;
            public AssetLinkScope linkScope;
            public LinkedFilesScope owner;
            public void OpenAsset() { owner.shell.Open("asset", a.Id); }
        }
        sealed class LinkExistingAssetScope
        {
            public Form f;
            public ComboBox choice;
            public TextBox purpose;
            public P1Shell shell;
            public string kind;
            public string record;
            public async Task Link() { await shell.commands.LinkAsset(Value(choice), kind, record, purpose.Text); f.Accept(); shell.Note(UiText.T("已关联同一份资料。")); }
        }
        // Built copy: the add-asset save in AddAsset (P1Shell.AssetPage.cs) -> SaveAssetAsync (P1Shell.AssetJobs.cs); nothing creates AddAssetScope.
#if FIRST_COMMIT_COPY
        sealed partial class AddAssetScope
        {
            public Form f;
            public TextBlock dropText;
            public TextBlock dropHint;
            public Border dropCard;
            public ComboBox source;
            public TextBox title;
            public TextBox location;
            public string suggestedTitle;
            public Action<string, bool> selectFile;
            public Action updateCard;
            public TextBox notes;
            public TextBox purpose;
            public CheckBox separate;
            public CancellationTokenSource uploadCancel;
            public Button pause;
            public P1Shell shell;
            public string kind;
            public string record;
            public void SelectFile(string path, bool fromDrop)
            {
                // A file pick or drop moves the source off "url", so a local path is not saved as
                // a link.
                if (fromDrop || Value(source) == "url") source.SelectedIndex = 0;
                string name = Path.GetFileName(path);
                // The title is replaced only when empty or still equal to the last suggestion.
                // After a.pdf then b.pdf the title follows to b.pdf, but a typed title is kept.
                if (string.IsNullOrWhiteSpace(title.Text) || title.Text == suggestedTitle) title.Text = name;
                suggestedTitle = name;
                location.Text = path;
                f.SetError(null);
            }
            public void UpdateCard()
            {
                string path = location.Text.Trim();
                location.ToolTip = path;
                // The card names the file only for a non-url source whose path exists on disk.
                bool chosen = Value(source) != "url" && File.Exists(path);
                dropText.Text = chosen ? Path.GetFileName(path) : UiText.T("拖入一个文件或图片");
                dropText.ToolTip = chosen ? path : null;
                dropHint.Text = chosen ? UiText.T("已选择 · 可拖入其他文件替换，已填写的信息保留。") : UiText.T("也可选择文件，填写信息后保存。");
            }
            public void OnTextChanged(object s, TextChangedEventArgs e) { updateCard(); }
            public void OnSelectionChanged(object s, SelectionChangedEventArgs e) { updateCard(); }
            public void PickFile(object s, RoutedEventArgs e)
            {
                var dialog = new OpenFileDialog { Title = UiText.T("选择资料文件"), CheckFileExists = true, Multiselect = false };
                if (dialog.ShowDialog(f.Window) == true) selectFile(dialog.FileName, false);
            }
            /// <summary>
            /// Drops are accepted only while input is unlocked and Save is enabled, that is, not
            /// during an upload.
            /// </summary>
            public bool CanDrop() { return !f.InputLocked && f.Save.IsEnabled; }
            public void DropFile(string path) { selectFile(path, true); }
            public void ShowDragState(bool active, string error)
            {
                dropCard.BorderBrush = active ? P1Shell.Blue : UiTheme.Brush("#DCE4F1");
                dropCard.Background = UiTheme.Brush(active ? "#E8EFFF" : "#F7F9FD");
                // While hovering, an error text takes precedence over the release prompt.
                if (active) { dropText.Text = error ?? UiText.T("松开以选用此文件"); dropHint.Text = UiText.T("拖入后作为托管副本；保存前不会写入资料库。"); }
                else updateCard();
            }
            /// <summary>
            /// The separate option applies only to the managed source.
            /// </summary>
            public void OnSourceChanged(object s, SelectionChangedEventArgs e) { separate.IsEnabled = Value(source) == "managed"; }
            public void PauseUpload() { if (uploadCancel != null) uploadCancel.Cancel(); }
            public async Task Save()
            {
                bool url = Value(source) == "url";
                if (!url && !File.Exists((location.Text ?? "").Trim())) throw new UiInputException("location", UiText.T("文件不存在"));
                // Each save gets its own token source, which PauseUpload cancels.
                uploadCancel = new CancellationTokenSource();
                f.InputLocked = true;
                pause.Visibility = url ? Visibility.Collapsed : Visibility.Visible;
                pause.IsEnabled = true;
                f.SetError(null);
                // Footer buttons stay disabled while uploading, so a second save cannot start.
                foreach (var button in f.Foot.Children.OfType<Button>()) button.IsEnabled = false;
                f.Save.Visibility = Visibility.Collapsed;
                try {
                    string file = url ? "" : (location.Text ?? "").Trim();
                    // A file already inside this workspace's assets folder is sent as "managed"
                    // even when "linked" is picked. The paths are compared case-insensitively with
                    // trailing backslashes trimmed, so C:\A\ and c:\a are equal.
                    bool assetFile = !url && Path.GetFullPath(Paths.Assets(shell.commands.Store.Path)).TrimEnd('\\').Equals(Path.GetFullPath(Path.GetDirectoryName(file)).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
                    int progress = -1;
                    // Progress arrives off the UI thread and is marshalled back. It is capped at
                    // 99 so 100% never shows before the save finishes, and an unknown total shows
                    // 5. A lower value arriving late is dropped. For example, 512 of 2048 bytes
                    // shows 25%.
                    var assetTask = shell.commands.AddAsset(
                        url ? "url" : (Value(source) == "linked" && assetFile ? "managed" : Value(source)),
                        title.Text, file, notes.Text, kind, record, url ? (location.Text ?? "").Trim() : null, purpose.Text, uploadCancel.Token,
                        url || Value(source) == "linked" || separate.IsChecked != true,
                        url ? null : new Action<long,long>((sent,total) => f.Window.Dispatcher.InvokeAsync(() => { int pct = total>0 ? Math.Min(99,(int)(sent*100/total)) : 5; if(pct<progress) return; progress=pct; ProgressBar(f.Progress,pct/100.0); f.Status.Text=UiText.T("保存中")+" "+pct+"%";})));
                    // This runs before any queued progress callback can, because those are queued
                    // to this same dispatcher. So the 0% text never overwrites a later percentage.
                    f.Status.Visibility = url ? Visibility.Collapsed : Visibility.Visible;
                    f.Status.Text = UiText.T("保存中 0%");
                    var created = await assetTask;
                    if (url) { shell.view.Kind = "asset"; shell.view.Id = created.Id; shell.Note(UiText.T("链接已保存。")); }
                    else shell.Note(Value(source) == "linked" ? UiText.T("资料地址已关联。") : UiText.T("资料已保存；记录关联不会被覆盖。"));
                    f.Accept();
                } catch (OperationCanceledException) {
                    foreach (var button in f.Foot.Children.OfType<Button>()) button.IsEnabled = true;
                    f.Save.Visibility = Visibility.Visible;
                    pause.Visibility = Visibility.Collapsed;
                } catch (Exception ex) { foreach (var button in f.Foot.Children.OfType<Button>()) button.IsEnabled=true; f.Save.Visibility=Visibility.Visible; f.Status.Visibility=Visibility.Collapsed; pause.Visibility=Visibility.Collapsed; f.SetError(P1Core.Chinese(ex)); }
                finally { f.InputLocked = false; uploadCancel = null; }
            }
        }
#endif
    }
}
