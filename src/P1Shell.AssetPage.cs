using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Misavex;

namespace Misavex
{
    public sealed partial class P1Shell
    {
        void AssetFinanceFilters(WrapPanel row) {
            heading.Text = view.Page == "asset" ? UiText.T("资料与合同") : UiText.T("事项费用");
            newButton.Content = view.Page == "asset" ? (view.State == "合同" ? UiText.T("新建合同") : UiText.T("添加资料")) : UiText.T("记录费用");
            // Switching the view calls Refresh rather than RenderList, because the heading, the
            // new-button label and this filter row all depend on view.State.
            if (view.Page == "asset") row.Children.Add(Choice(UiText.T("资料视图"), new[] { K(UiText.T("资料"), UiText.T("资料")), K("合同", "合同") }, view.State == "合同" ? "合同" : UiText.T("资料"), s => { view.State = s; Refresh(); }, false));
            // Null turns the "all matters" key "" into null. AssetFinanceRows reads a null view.Matter as
            // "no filter".
            row.Children.Add(Choice(UiText.T("事项筛选"), new[] { K("", UiText.T("全部事项")) }.Concat(matters.Select(m => K(m.Id, m.Title))), view.Matter ?? "", s => { view.Matter = Null(s); RenderList(); }, false));
            // "contract" is not an asset Source value. AssetFinanceRows treats it specially and matches any
            // asset a contract references, including past references.
            if (view.Page == "asset" && view.State != "合同") row.Children.Add(Choice(UiText.T("来源筛选"), new[] { K("", UiText.T("全部来源")), K("managed", "托管副本"), K("local", "本机路径"), K("url", "网页链接"), K("contract", UiText.T("合同附件（含历史）")) }, view.Owner ?? "", s => { view.Owner = Null(s); RenderList(); }, false));
        }
        /// <summary>
        /// An asset counts as part of a matter if any of these hold: it is linked to the matter
        /// directly, to one of the matter's tasks or meetings, or it is listed in Files of the
        /// matter's contracts, quotes, decisions, payments or refunds. Every call scans all of
        /// these, and it runs once per asset when a matter filter is set.
        /// </summary>
        bool AssetInMatter(Asset a, string matter) {
            return store.Links("matter", matter).Any(l => l.AssetId == a.Id) || tasks.Any(t => t.MatterId == matter && store.Links("task", t.Id).Any(l => l.AssetId == a.Id)) || store.MatterMeetings(matter).Any(m => store.Links("meeting", m.Id).Any(l => l.AssetId == a.Id)) || store.Records<Contract>().Any(c => c.MatterId == matter && c.Files.Contains(a.Id)) || store.Records<Quote>().Any(c => c.MatterId == matter && c.Files.Contains(a.Id)) || store.Records<Decision>().Any(c => c.MatterId == matter && c.Files.Contains(a.Id)) || store.Records<Payment>().Any(c => c.MatterId == matter && c.Files.Contains(a.Id)) || store.Records<Refund>().Any(c => c.MatterId == matter && c.Files.Contains(a.Id));
        }
        /// <summary>
        /// The finance page lists one row per matter, not one per expense. Completed matters stay
        /// listed so expenses can still be added to them.
        /// </summary>
        void AssetFinanceRows() {
            if (view.Page == "finance") foreach (var m in matters.Where(m => (view.Matter == null || m.Id == view.Matter) && Match(m.Title + " " + m.Description))) AddRow(new Row { Kind = "finance", Id = m.Id, Title = m.Title, Meta = FinanceSummary(m.Id), Note = m.Status == "completed" ? UiText.T("事项已完成 · 仍可补录费用") : UiText.T("进行中") });
            else if (view.State == "合同") foreach (var c in store.Records<Contract>().Where(c => (view.Matter == null || c.MatterId == view.Matter) && Match(c.Title + " " + c.Number + " " + P(c.Counterparty) + " " + c.Notes))) AddRow(new Row { Kind = "contract", Id = c.Id, Title = c.Title, Meta = ContractStatus(c.Status) + " · " + Money.Format(c.Amount) + " · v" + c.Version, Note = M(c.MatterId) + " · " + P(c.Counterparty) + (c.Files.Count == 0 ? UiText.T(" · 资料待补") : "") });
            else foreach (var a in store.Records<Asset>().Where(a => (view.Owner == null || a.Source == view.Owner || (view.Owner == "contract" && store.AssetContractReferenced(a.Id))) && (view.Matter == null || AssetInMatter(a, view.Matter)) && Match(a.Title + " " + a.OriginalName + " " + a.Notes))) AddRow(new Row { Kind = "asset", Id = a.Id, Title = a.Title, Meta = SourceName(a) + (a.Source == "managed" ? " · " + a.Size.ToString("N0") + UiText.T(" 字节") : ""), Note = UiText.T("添加 ") + WorkTime.Show(store.Revision<Asset>(a.Id, 1).Updated) + " · " + store.AssetReferenceCount(a.Id) + UiText.T(" 处引用") + (store.AssetContractReferenced(a.Id) ? UiText.T(" · 合同附件") : "") + (string.IsNullOrWhiteSpace(a.Notes) ? "" : "\n" + a.Notes) });
        }
        void AssetFinanceDetail() { if (view.Kind == "asset") { var a = store.Record<Asset>(view.Id); if (a != null) AssetDetail(a); } else if (view.Kind == "contract") { var c = store.Record<Contract>(view.Id); if (c != null) ContractDetail(c); } else if (view.Kind == "finance") FinanceDetail(view.Id); }
        void NewAssetFinance() { if (view.Page == "asset") { if (view.State == "合同") SafeAsync(() => Contract(new Contract { MatterId = view.Matter })); else AddAsset(null, null); return; } if (view.Matter != null) Open("finance", view.Matter); else { var f = new Form(Window, UiText.T("选择费用所属事项")); var choice = f.Select(UiText.T("所属事项 *"), matters.Select(m => K(m.Id, m.Title))); f.Info(UiText.T("费用围绕事项记录。若没有事项，请先新建事项。")); RunForm(f, delegate { Open("finance", RequireMatterChoice(choice)); f.Accept(); return Task.FromResult(true); }); } }
        void LinkedFiles(string kind, string record) {
            var links = store.Links(kind, record);
            Section(UiText.T("关联资料 · ") + links.Count);
            var row = Actions();
            row.Children.Add(Btn(UiText.T("添加资料"), delegate { AddAsset(kind, record); }));
            row.Children.Add(Btn(UiText.T("关联已有资料"), delegate { LinkExistingAsset(kind, record); }));
            foreach (var link in links) {
                var a = store.Record<Asset>(link.AssetId);
                // A link whose asset record no longer exists is skipped.
                if (a == null) continue;
                detail.Children.Add(RecordLink(a.Title + " · " + SourceName(a) + (string.IsNullOrWhiteSpace(link.Purpose) ? "" : "\n" + link.Purpose), delegate { Open("asset", a.Id); }));
                detail.Children.Add(Btn(UiText.T("解除关联：") + a.Title, delegate { return UnlinkAssetAsync(kind, record, link); }));
            }
            if (links.Count == 0) detail.Children.Add(Txt(UiText.T("暂无资料，可添加托管副本、本机路径或网页链接。"), 12, false));
        }
        void LinkExistingAsset(string kind, string record) {
            var f = new Form(Window, UiText.T("关联已有资料"));
            var items = store.Records<Asset>().ToList();
            // The search text also covers the original file name and notes. ToDictionary throws if
            // two assets share an Id.
            var choice = f.Select(UiText.T("选择资料 *"), items.Select(a => K(a.Id, a.Title + " · " + SourceName(a))), null, false, UiText.T("搜索资料名称、文件名或说明"), items.ToDictionary(a => a.Id, a => a.Title + " " + a.OriginalName + " " + a.Notes));
            var purpose = f.Input(UiText.T("本次用途"));
            RunForm(f, new LinkExistingAssetScope { f = f, choice = choice, purpose = purpose, shell = this, kind = kind, record = record }.Link);
        }
        void AddAsset(string kind, string record, string droppedFile = null) {
            var f = new Form(Window, UiText.T("添加资料"));
            var dropText = Txt(UiText.T("拖入一个文件或图片"), 14, true); dropText.Margin = new Thickness(0, 0, 12, 4);
            var dropHint = Txt(UiText.T("也可选择文件，填写信息后保存。"), 12, false); dropHint.Foreground = Muted; dropHint.Margin = new Thickness(0, 0, 12, 0);
            var cardText = new StackPanel(); cardText.Children.Add(dropText); cardText.Children.Add(dropHint);
            var pickerRow = new Grid(); pickerRow.ColumnDefinitions.Add(new ColumnDefinition()); pickerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            pickerRow.Children.Add(cardText);
            var pick = new Button { Content = UiText.T("选择文件"), MinHeight = 40, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(pick, 1); pickerRow.Children.Add(pick);
            var dropCard = new Border { CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1), BorderBrush = UiTheme.Brush("#DCE4F1"), Background = UiTheme.Brush("#F7F9FD"), Padding = new Thickness(14), Child = pickerRow };
            System.Windows.Automation.AutomationProperties.SetName(dropCard, UiText.T("资料文件拖放区"));
            f.Add(dropCard);
            var source = f.Select(UiText.T("资料来源"), new[] { K("managed", UiText.T("托管副本 · 复制到FlowySpace资料库")), K("local", UiText.T("本机路径 · 不复制文件")), K("url", UiText.T("网页链接 · 不自动抓取")) }, "managed");
            var title = f.Input(UiText.T("资料名称 *"));
            var location = f.Input(UiText.T("文件完整路径或网页地址 *")); location.MaxLength = 32767; location.TextWrapping = TextWrapping.Wrap; location.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled; location.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
            // This holds the last title filled in automatically. A title is replaced only while it
            // is empty or still equals this value, so a name the user typed is never overwritten.
            string suggestedTitle = "";
            bool busy = false;
            Button pause = null;
            System.Threading.CancellationTokenSource uploadCancel = null;
            // Declared before selectFile so that lambda can capture it. It is assigned below,
            // before the first call at the drop or pick.
            Action updateCard = null;
            Action<string, bool> selectFile = delegate (string path, bool fromDrop) {
                // With CheckFileExists off, the dialog also returns names that do not exist.
                if (path == null) { var d = new Microsoft.Win32.OpenFileDialog { Title = UiText.T("选择要添加的资料"), CheckFileExists = false }; if (d.ShowDialog() != true) return; path = d.FileName; }
                // Splitting on both '\\' and '/' first lets mixed separators work. For example,
                // "C:\docs/report.v2.pdf" becomes "report.v2".
                string suggested = Path.GetFileNameWithoutExtension(path.Split(new[] { '\\', '/' }).Last()); if (title.Text == "" || title.Text == suggestedTitle) title.Text = suggested; suggestedTitle = suggested;
                location.Text = path;
                // Built copy: updateCard (below) shows the dropped file on the form's drop card;
                // this window holds no web page to post to.
#if FIRST_COMMIT_COPY
                // This is fire-and-forget. The empty continuation observes the task so a failed
                // script call is not left unobserved.
                if (fromDrop) commands.CallAsync("window.top.postMessage({type:'file-drop-processing', name:" + Js(path) + "},'*')").ContinueWith(_ => { });
#endif
                f.SetSubmitLabel(UiText.T("保存资料")); updateCard();
            };
            updateCard = delegate {
                bool drag = dropCard.Tag as string == "drag", selected = location.Text.Trim() != "", ready = selected && Value(source) != null && title.Text.Trim() != "";
                // Precedence: dragging, then ready to save, then selected but incomplete, then
                // idle.
                var color = drag ? "#EAF1FF" : ready ? "#F0FBF5" : selected ? "#FFFAEF" : "#F7F9FD";
                dropCard.Background = UiTheme.Brush(color); dropCard.BorderBrush = UiTheme.Brush(drag || (!ready && selected) ? "#B9C3DE" : ready ? "#2FA36B" : "#DCE4F1");
                if (drag && Value(source) == "url") dropText.Text = UiText.T("松开保存链接"); else if (drag) dropText.Text = UiText.T(Value(source) == "managed" ? "松开保存副本" : "松开使用文件位置"); else if (selected && Value(source) == "url" && !OfficialInvestmentLink(location.Text)) dropText.Text = UiText.T("不是证监会披露文件链接"); else if (title.Text.Trim() == "") dropText.Text = selected ? UiText.T("已选择 · 请填写名称") : Value(source) == "managed" ? UiText.T("拖入一个文件或图片") : UiText.T("选择文件或输入位置"); else dropText.Text = ready ? UiText.T("已选择 · ") + Shorten(title.Text.Trim(), 22) : UiText.T("已选择 · 填写名称");
                if (!drag && Value(source) == "url" && selected && !OfficialInvestmentLink(location.Text)) dropHint.Text = UiText.T("该链接不是证监会披露文件"); else if (!drag && title.Text.Trim() == "" && selected) dropHint.Text = UiText.T("请填写名称后保存"); else dropHint.Text = drag ? "" : Value(source) == "managed" ? OriginalFileName(location.Text, "") : Value(source) == "local" ? UiText.T("类型 ") + TypeName(location.Text, null) : UiText.T("证监会披露链接");
                // The pick label and the pause button are reset only when this form's window is
                // not AssetFileDrop.Current.
                if (AssetFileDrop.Current != f.Window) { pick.Content = selected ? UiText.T("重新选择") : UiText.T("选择文件"); if (pause != null) pause.Visibility = Visibility.Collapsed; }
            };
            location.TextChanged += delegate {
                if (busy) return;
                string path = location.Text.Trim();
                string suggested = "";
                // Keeps the last non-empty segment, so a folder path with a trailing slash, such
                // as "D:\Work\Case\", suggests "Case".
                foreach (var part in path.Split(new[] { '\\', '/' })) if (part != "") suggested = part;
                int dot = suggested.LastIndexOf('.');
                // dot > 0 keeps names that start with a dot whole, and only the last extension is
                // removed: "report.final.pdf" becomes "report.final".
                suggested = dot > 0 ? suggested.Substring(0, dot) : suggested;
                if (title.Text.Trim() == "" || title.Text == suggestedTitle) title.Text = suggested;
                suggestedTitle = suggested;
                f.SetSubmitLabel(UiText.T("保存资料")); updateCard();
            };
            // Clearing the suggestion on a source change makes the current title count as the
            // user's own.
            source.SelectionChanged += delegate { suggestedTitle = ""; updateCard(); };
            pick.Click += delegate { selectFile(null, false); };
            AssetFileDrop.Attach(f.Window, delegate { return !busy; }, delegate { return store.UploadLimitBytes; }, delegate (string path) { selectFile(path, true); }, f.SetError, delegate (bool drag, string limitMessage) { if (limitMessage != null && Value(source) == "managed" && dropHint != null) dropHint.Text = limitMessage; if (dropCard != null) { dropCard.Tag = drag ? "drag" : null; updateCard(); } }, null);
            var notes = f.Input(UiText.T("资料说明"), "", true);
            var purpose = f.Input(UiText.T("关联用途（从业务详情添加时）"));
            var separate = CheckField(f, UiText.T("相同内容另存一份独立副本"), false);
            // Integer division rounds down, so 104,857,600 bytes shows as 100 MiB and 1.5 MiB
            // shows as 1.
            f.Info(UiText.T("默认复用相同内容的托管资料。最大文件 ") + (store.UploadLimitBytes / 1024 / 1024) + UiText.T(" MiB；原文件保留。本机路径可填写文件夹路径，换设备后可能不可用。"));
            // This is a second SelectionChanged handler. It runs after the one above, in
            // subscription order.
            source.SelectionChanged += delegate { if (Value(source) == "managed") { dropText.Text = UiText.T("拖入一个文件或图片"); dropHint.Text = UiText.T("拖入文件或图片，或选择文件"); } else location.Focus(); updateCard(); };
            // Applied only after every handler is attached, so the title, location and card all
            // react to the dropped file.
            if (droppedFile != null) selectFile(droppedFile, true);
            // The pause button exists only in cloud mode and starts hidden. Cancel can throw
            // ObjectDisposedException once the source has been disposed, and that is ignored.
            uploadCancel = null; pause = null; if (commands.IsCloud) { pause = f.FooterButton(UiText.T("暂停上传"), delegate { if (!busy) return; if (uploadCancel != null) try { uploadCancel.Cancel(); } catch (ObjectDisposedException) { } pause.Content = UiText.T("正在暂停上传…"); pause.IsEnabled = false; }, true); pause.Visibility = Visibility.Collapsed; }
            RunForm(f, delegate { return SaveAssetAsync(f, kind, record, Value(source), title.Text, location.Text, notes.Text, purpose.Text, separate.IsChecked == true); });
        }
        /// <summary>
        /// A managed copy gets no path field, so path stays null for it. Its content cannot be
        /// replaced.
        /// </summary>
        void EditAsset(Asset asset) { var a = store.Clone(asset); var f = new Form(Window, UiText.T("编辑资料信息")); var title = f.Input(UiText.T("显示名称 *"), a.Title); TextBox path = null; if (a.Source != "managed") path = f.Input(a.Source == "url" ? UiText.T("网页地址 *") : UiText.T("本机完整路径 *"), a.Location); else f.Info(UiText.T("托管副本内容不能覆盖；新版本请添加新文件并关联。")); var notes = f.Input(UiText.T("资料说明"), a.Notes, true); RunForm(f, delegate { return SaveAssetInformationAsync(f, a, title, path, notes); }); }
        void AssetDetail(Asset a) {
            detail.Children.Add(Txt(a.Title, 18, true));
            Section(UiText.T("资料信息")); Line(UiText.T("来源"), SourceName(a)); Line(UiText.T("资料说明"), a.Notes); if (a.Source == "managed") { Line(UiText.T("原文件名"), a.OriginalName); Line(UiText.T("大小"), a.Size.ToString("N0") + UiText.T(" 字节")); } else Line(a.Source == "url" ? UiText.T("链接（外部内容未核实）") : UiText.T("本机位置"), a.Location);
            var row = Actions(); row.Children.Add(ReadAssetButton(UiText.T("打开资料"), delegate { return OpenAsset(a); }, true)); row.Children.Add(Btn(UiText.T("编辑资料信息"), delegate { EditAsset(a); })); row.Children.Add(Btn(UiText.T("资料信息历史"), delegate { History("asset", a.Id); })); row.Children.Add(ReadAssetButton(UiText.T("复制路径 / 链接"), delegate { return Copy(a.Location, UiText.T("文件位置或资料链接")); })); if (a.Source == "managed") row.Children.Add(ReadAssetButton(UiText.T("另存文件"), delegate { return SaveAssetCopy(a); }));
            // In cloud mode a local path can only be opened on the device it came from, so
            // uploading a copy is offered only there.
            if (commands.IsCloud && a.Source == "local") { bool same = a.SourceDevice == store.CloudDeviceId; detail.Children.Add(Txt(same ? UiText.T("仅来源设备可打开此本机路径。") : UiText.T("此路径来自另一台设备，请在来源设备上传副本。"), 12, false)); if (same) row.Children.Add(Btn(UiText.T("上传副本"), delegate { UploadSourcePath(a); })); }
            // Both File.Exists and Directory.Exists are checked because a local path may name a
            // folder.
            if (!commands.IsCloud && a.Source != "url" && !File.Exists(store.AssetPath(a)) && !Directory.Exists(store.AssetPath(a))) detail.Children.Add(Txt(UiText.T("文件已丢失或路径不可访问。请修正本机路径，或重新添加托管副本。"), 14, true));
            Section(UiText.T("关联记录"));
            // Any kind other than project, matter or task is named as a meeting. name is null when
            // the project or task is no longer loaded.
            foreach (var l in store.AssetLinks(a.Id)) { string name = l.Kind == "project" ? projects.Where(p => p.Id == l.RecordId).Select(p => p.Title).FirstOrDefault() : l.Kind == "matter" ? M(l.RecordId) : l.Kind == "task" ? tasks.Where(t => t.Id == l.RecordId).Select(t => t.Title).FirstOrDefault() : MeetingName(l.RecordId); detail.Children.Add(RecordLink(name + " · " + l.Purpose, delegate { if (l.Kind == "project") Open("project", l.RecordId); else if (l.Kind == "matter") Open("matter", l.RecordId); else if (l.Kind == "task") Open("task", l.RecordId); else if (l.Kind == "meeting") Open("meeting", l.RecordId); })); }
            foreach (var c in store.Records<Contract>().Where(c => c.Files.Contains(a.Id))) detail.Children.Add(RecordLink(UiText.T("合同：") + c.Title, delegate { Open("contract", c.Id); }));
            // Quote, decision, payment and refund evidence is grouped by matter. Distinct gives
            // one link per matter however many records reference the asset.
            foreach (var id in store.Records<Quote>().Where(c => c.Files.Contains(a.Id)).Select(c => c.MatterId).Concat(store.Records<Decision>().Where(c => c.Files.Contains(a.Id)).Select(c => c.MatterId)).Concat(store.Records<Payment>().Where(c => c.Files.Contains(a.Id)).Select(c => c.MatterId)).Concat(store.Records<Refund>().Where(c => c.Files.Contains(a.Id)).Select(c => c.MatterId)).Distinct()) detail.Children.Add(RecordLink(UiText.T("费用证据：") + M(id), delegate { Open("finance", id); }));
            if (store.AssetHistoricallyReferenced(a.Id)) detail.Children.Add(Txt(UiText.T("此资料有合同或费用历史引用，实体受保护。"), 12, false));
        }
        Button ReadAssetButton(string label, Func<Task> action, bool primary = false) { return Btn(label, delegate { SafeAsync(action); }, primary); }
        // Built copies: OpenAsset and SaveAssetCopy in P1Shell.AssetAndContractForms.cs.
#if FIRST_COMMIT_COPY
        /// <summary>
        /// The original extension is enforced and an existing file is overwritten. Cleanup runs
        /// even if the copy fails, and the toast appears only on success.
        /// </summary>
        async Task SaveAssetCopy(Asset a) { await ChooseSaveLocation(UiText.T("另存资料副本"), UiText.T("副本文件"), Path.GetFileName(a.OriginalName), async delegate (string destination) { destination = EnsureExtension(destination, Path.GetExtension(a.OriginalName)); Body(UiText.T("正在保存资料副本…")); try { await Run(delegate { File.Copy(store.AssetPath(a), destination, true); return true; }); } finally { Cleanup(); } Toast(UiText.T("资料副本已另存")); }); }
        /// <summary>
        /// The path is resolved through Run, and Cleanup runs before the external open starts. The
        /// open call is fire-and-forget.
        /// </summary>
        async Task OpenAsset(Asset a) { Body(UiText.T("正在打开资料…")); string path; try { path = await Run(delegate { return store.OpenAsset(a); }); } finally { Cleanup(); } commands.CallAsync("window.top.P1.openExternal(" + Js(path) + ")").ContinueWith(_ => { }); RegisterOpenedLocatorTracking(path); Toast(UiText.T("正在打开资料")); }
#endif
        /// <summary>
        /// Boxes start checked for the record's current Files.
        /// </summary>
        Dictionary<string, CheckBox> Evidence(Form f, LedgerRecord record) { return MultiChoice(f, UiText.T("关联资料"), store.Records<Asset>().Select(a => K(a.Id, a.Title + " · " + SourceName(a))), new HashSet<string>(record.Files)); }
        /// <summary>
        /// Duplicate ids show once, and ids whose asset no longer exists are skipped.
        /// </summary>
        void ShowFiles(IEnumerable<string> files) { foreach (var id in files.Distinct()) { var a = store.Record<Asset>(id); if (a != null) detail.Children.Add(RecordLink(UiText.T("资料：") + a.Title, delegate { Open("asset", id); })); } }
        /// <summary>
        /// Both "" and null mean nothing was chosen, and either throws.
        /// </summary>
        string RequireMatterChoice(ComboBox choice) { var id = Null(Value(choice)); if (id == null) throw new ArgumentException(UiText.T("请选择所属事项。")); return id; }
    }
}
