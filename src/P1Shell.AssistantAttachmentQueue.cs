using System;
using System.Collections.Generic;
using System.Net.Http;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Media;
using System.Web;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Media.Animation;
using System.Xml.Linq;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
using Microsoft.Web.WebView2.Core;
using System.IO.Compression;
using Microsoft.Toolkit.Uwp.Notifications;

namespace Misavex {
public sealed partial class P1Shell {
// Built copy of the sent-message fly-in: AnimateAssistantAttachmentSend (P1Shell.AssistantAttachments.cs), called by SendAssistantMessage.
#if FIRST_COMMIT_COPY
private void FlyAssistantSend(string thread, Border bubble, int version) {
	BeginAssistantRun(thread, version);
	// The origin is measured now, before the queued callback runs, so the start offset is taken
	// from the position the bubble had before the later layout.
	var origin = bubble.TranslatePoint(new Point(0, 0), assistantMain);
	assistantMain.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(delegate {
		// Opacity is restored before any early exit, so the bubble becomes fully visible even when
		// the animation is skipped.
		bubble.Opacity = 1;
		if (thread != assistantThreadId || !IsAssistantPage || !bubble.IsDescendantOf(assistantScroll) || !SystemParameters.ClientAreaAnimation) return;
		var target = bubble.TranslatePoint(new Point(bubble.ActualWidth / 2, 0), assistantMain);
		var floor = assistantScroll.TranslatePoint(new Point(0, assistantScroll.ActualHeight), assistantMain).Y;
		var x = Math.Max(-150, Math.Min(150, origin.X - target.X));
		// The start offset is 16 to 180 px below the final spot, but never more than 20 px above
		// the scroll area's bottom edge. Example: a gap of 300 gives 180, and with 100 px left to
		// the floor, y is 80.
		var y = Math.Min(Math.Max(0, floor - target.Y - 20), Math.Max(16, Math.Min(180, origin.Y - target.Y + 14)));
		var transform = new TranslateTransform();
		var ease = new CubicEase {EasingMode = EasingMode.EaseOut};
		var duration = TimeSpan.FromMilliseconds(220);
		Func<double, double, DoubleAnimation> anim = delegate(double from, double to) {
			var a = new DoubleAnimation(from, to, duration) {EasingFunction = ease};
			// Stop hands the property back to its base value at the end; both end values match
			// those bases, so nothing jumps.
			a.FillBehavior = FillBehavior.Stop;
			return a;
		};
		bubble.RenderTransform = transform;
		transform.BeginAnimation(TranslateTransform.XProperty, anim(x, 0));
		transform.BeginAnimation(TranslateTransform.YProperty, anim(y, 0));
		bubble.BeginAnimation(UIElement.OpacityProperty, anim(.76, 1));
	}));
}
#endif
async Task StageAssistantAttachments(string[] paths) {
	if (!CanAttachAssistantFiles || paths.Length == 0) return;
	var thread = assistantThreadId;
	List<LocalAttachment> files;
	if (!assistantAttachments.TryGetValue(thread, out files)) files = new List<LocalAttachment>();
	// Blanks, paths already attached and repeats within this pick are dropped, all compared
	// case-insensitively.
	var picked = paths.Where(p => !string.IsNullOrWhiteSpace(p) && !files.Any(f => string.Equals(f.path, p, StringComparison.OrdinalIgnoreCase))).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
	if (picked.Length == 0) return;
	// The whole pick is rejected, not trimmed. Example: with 2 attached and 2 picked, the notice
	// says 1 more can be added.
	if (files.Count + picked.Length > 3) { assistantNotice.Text = UiText.F("一条消息最多 3 个文件，还可添加 {0} 个。", 3 - files.Count); return; }
	var next = picked.Select(p => new LocalAttachment { path = p, name = Path.GetFileName(p), reading = new CancellationTokenSource() }).ToArray();
	await QueueAssistantAttachments(thread, files, next);
}
async Task QueueAssistantAttachments(string thread, List<LocalAttachment> files, LocalAttachment[] batch) {
	assistantAttachments[thread] = files;
	assistantAttachmentRetries.Remove(thread);
	assistantNotice.Text = "";
	// Index of the first new card; Skip(first) assumes the cards are rendered in list order.
	var first = files.Count;
	files.AddRange(batch);
	RenderAssistantAttachments();
	UpdateAssistantInput();
	if (SystemParameters.ClientAreaAnimation && batch.Any(f => f.projectFile != null)) {
		var ease = new CubicEase {EasingMode = EasingMode.EaseOut};
		var duration = TimeSpan.FromMilliseconds(160);
		foreach (UIElement card in assistantAttachmentCards.Children.Cast<UIElement>().Skip(first)) {
			var move = new TranslateTransform();
			card.RenderTransform = move;
			move.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(4, 0, duration) { EasingFunction = ease, FillBehavior = FillBehavior.Stop });
			card.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(.75, 1, duration) { EasingFunction = ease, FillBehavior = FillBehavior.Stop });
		}
	}
	// Reads run concurrently, and each one updates its own card when it settles.
	await Task.WhenAll(batch.Select(f => ReadAssistantAttachment(thread, files, f, false)));
}
async Task ReadAssistantAttachment(string thread, List<LocalAttachment> files, LocalAttachment file, bool retry) {
	// Kept locally because file.reading is cleared in finally. A cancellation not raised by this
	// source is reported as an inaccessible file.
	var cancel = file.reading;
	try {
		var path = file.projectFile == null ? file.path : await EnsureAssistantAttachmentFile(thread, files, file, retry, cancel.Token);
		cancel.Token.ThrowIfCancellationRequested();
		var data = await AssistantAttachmentReader.ReadAsync(path, cancel.Token);
		// The result is dropped if the file was removed or the thread's list was replaced during
		// the read.
		if (IsCurrentAssistantAttachment(thread, files, file)) {
			// A rejected or unavailable project file overrides a successful read, and managed
			// files must match the stored hash.
			if (file.projectFile != null && (assistantProjectAccessRejected || file.projectUnavailable)) data = new AssistantFileRead { error = "资料已移除或无法访问。" };
			else if (file.projectFile != null && file.projectFile.Asset.Source == "managed" && data.error == null && !SameFileHash(data.sha256, file.projectFile.Asset.Hash)) data = new AssistantFileRead { error = "资料校验失败，未读取该文件。" };
			file.data = data;
			if (file.data.sheets != null) file.sheets = new HashSet<string>(file.data.sheets.Where(s => !s.hidden && (s.oversized || s.parts.Length > 0)).Select(s => s.name));
		}
	} catch (OperationCanceledException) { if (!cancel.IsCancellationRequested && IsCurrentAssistantAttachment(thread, files, file)) file.data = new AssistantFileRead { error = "资料已移除或无法访问。" };
	} catch (Exception ex) { if (IsCurrentAssistantAttachment(thread, files, file)) { var cloud = ex as Misavex.Cloud.CloudFailure; if (file.projectFile != null && cloud != null && cloud.AuthInvalid) SetAssistantProjectAccessRejected(true); file.data = new AssistantFileRead { error = file.projectFile == null ? "读取失败，请重新选择文件。" : ProjectAttachmentError(ex) }; }
	} finally {
		// This method owns the token source and disposes it on every path.
		file.reading = null; file.fetching = false; cancel.Dispose();
		if (IsCurrentAssistantAttachment(thread, files, file)) {
			RemoveDuplicateAssistantProjectAttachments(thread, files);
			if (assistantThreadId == thread) { RenderAssistantAttachments(); UpdateAssistantInput(); if (assistantProjectPicker != null) assistantProjectPicker.DraftChanged(); }
		}
	}
}
async Task RefreshAssistantProjectFiles(ProjectFilePicker picker, bool add) {
	if (!ProjectPickerIsCurrent(picker) || picker.Busy || (add && picker.Selected.Count == 0)) return;
	picker.BeginRead(add);
	try {
		var snapshot = picker.Snapshot;
		var online = cloudHost.Online;
		if (online) {
			var client = cloudHost.Client; var cancel = picker.CancelToken;
			Misavex.Cloud.Snapshot current;
			// An incremental read from the known revision is used when a snapshot exists. A null
			// result keeps the previous snapshot.
			if (snapshot != null) current = await client.RefreshAsync(snapshot.revision, cancel);
			else current = await client.ReadSnapshot(cancel);
			if (current != null) snapshot = current;
		}
		// The picker may have been closed or replaced during the await.
		if (!ProjectPickerIsCurrent(picker)) return;
		if (online) SetAssistantProjectAccessRejected(false);
		var cachedSnapshot = cloudHost.Snapshot;
		// A cached snapshot is used only for the same account and a newer revision. Example:
		// picker at 12 and cache at 15 takes the cache.
		if (!assistantProjectAccessRejected && cachedSnapshot != null && cachedSnapshot.account_id == picker.Account && (snapshot == null || cachedSnapshot.revision > snapshot.revision)) snapshot = cachedSnapshot;
		if (assistantProjectAccessRejected || snapshot == null || snapshot.account_id != picker.Account) {
			picker.LoadFailed();
		} else {
			ReconcileAssistantProjectFiles(snapshot);
			picker.SetCatalog(snapshot, online);
			var removed = picker.Selected.RemoveAll(delegate(ProjectFileSelection s) { var current = picker.Catalog.Find(s.File.Asset.Id, s.Scope); return current == null || !s.File.SameVersion(current) || AssistantProjectFileReason(current, picker.Device, online) != null; });
			// Adding stops here so the user must reconfirm the changed selection.
			if (removed != 0) { picker.ChangedSelection(); picker.Report(UiText.T("部分资料已更新或不可用，请重新确认所选资料。")); return; }
			if (add) AddAssistantProjectAttachments(picker, snapshot.revision);
		}
	} catch (OperationCanceledException) { }
	catch (Exception ex) { if (ProjectPickerIsCurrent(picker)) { if (ex is Misavex.Cloud.CloudFailure && ((Misavex.Cloud.CloudFailure)ex).AuthInvalid) { SetAssistantProjectAccessRejected(true); picker.Selected.Clear(); picker.SetCatalog(null, false); } picker.LoadFailed(); } }
	finally { if (assistantProjectPicker == picker) { if (ProjectPickerIsCurrent(picker)) picker.EndRead(); else CloseAssistantProjectFiles(false, false); } }
}
}
}
