using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace Misavex
{
    public sealed partial class P1Shell
    {
        // Built copy: AddAsset (P1Shell.AssetPage.cs) -> SaveAssetAsync (P1Shell.AssetJobs.cs); nothing calls AssetFile.
#if FIRST_COMMIT_COPY
        /// <summary>
        /// Shows the asset form, then either imports a managed file or records an external
        /// reference. Pausing cancels only the upload, and the form stays open so the user can save
        /// again.
        /// </summary>
        async Task AssetFile(Asset a, string kind, string record)
        {
            var f = Form.OpenEditor(Body, UiText.T("资料"), UiText.T("管理本机资料和副本。"));
            f.AddField(UiText.T("名称"), out TextBox title, Form.Box(a.Title));
            f.AddField(UiText.T("备注"), out TextBox notes, Form.Box(a.Notes));
            f.AddField(UiText.T("资料类型"), out ComboBox source, MP.Combo(new[] { "managed", "external" }, v => V.Load(v, "source"), a.Source));
            f.AddField(UiText.T("位置"), out TextBox location, Form.Box(a.Location));
            // Read once, from the asset's starting source, before the form is shown. The copy
            // option and the pause button exist only when the asset starts out managed. The save
            // branch at 54 reads the combo again after the user submits.
            bool managed = Value(source) == "managed";
            f.AddField(UiText.T("上传说明"), out TextBox purpose, Form.Box("", false));
            // If the form has no copy field, this detached box stays unchecked, so the import
            // receives false.
            CheckBox separate = new CheckBox();
            if (managed)
            {
                f.AddField(UiText.T("另保存一份"), out separate, c =>
                {
                    c.IsChecked = Kind.AttachmentName(a.Location) || Kind.AttachmentName(a.OriginalName);
                    // A name already recognised as an attachment locks the box checked, so the
                    // user cannot turn off the separate copy.
                    c.IsEnabled = !c.IsChecked.GetValueOrDefault();
                    c.Content = c.IsChecked.GetValueOrDefault() ? UiText.T("附件继续关联当前项目。") : UiText.T("默认复用相同文件。");
                });
            }
            // Stays null until the form is submitted. A pause click before then does nothing,
            // because the handler checks for null.
            CancellationTokenSource uploadCancel = null;
            Button pause = null;
            if (managed)
            {
                pause = Btn(UiText.T("暂停上传"), () => { if (uploadCancel != null) uploadCancel.Cancel(); }, false);
                pause.Visibility = Visibility.Collapsed;
                f.Foot().Children.Add(pause);
            }
            await f.ShowAsync();
            // A new source is created for each save attempt, because a cancelled one cannot be
            // reused.
            uploadCancel = new CancellationTokenSource();
            if (pause != null) pause.Visibility = Visibility.Visible;
            Asset saved;
            try
            {
                if (Value(source) == "managed")
                {
                    // Progress text is shown through the form's error line.
                    saved = await commands.ImportAsset(location.Text, title.Text, notes.Text, kind, record, purpose.Text, separate.IsChecked.GetValueOrDefault(), new Progress<string>(f.SetError), uploadCancel.Token);
                }
                else
                {
                    var edited = new Asset();
                    edited.Title = title.Text;
                    edited.Location = location.Text;
                    edited.Notes = notes.Text;
                    edited.Source = Value(source);
                    saved = await commands.AddReference(edited, kind, record, purpose.Text);
                }
            }
            catch (OperationCanceledException)
            {
                // A cancel is rethrown as a message saying the input is kept. Because it skips
                // f.Accept, the form stays as the user left it.
                throw new InvalidOperationException(UiText.T("上传已暂停，输入已保留。再次保存将继续上传。"));
            }
            finally
            {
                // Hide, dispose, then null. A late pause click then finds null and never touches a
                // disposed source.
                if (pause != null) pause.Visibility = Visibility.Collapsed;
                uploadCancel.Dispose();
                uploadCancel = null;
            }
            // Only on the asset page are state, owner, matter and query cleared before the saved
            // asset is selected.
            if (view.Page == "asset")
            {
                view.State = UiText.T("资料");
                view.Owner = null;
                view.Matter = null;
                view.Query = "";
            }
            view.Kind = "asset";
            view.Id = saved.Id;
            // Reached only after the save returns, so a failed or paused save never accepts the
            // form.
            f.Accept();
            Note(UiText.T("资料已保存；相同内容默认复用。"));
        }
#endif

        // Built copy: EditAsset in P1Shell.AssetPage.cs.
#if FIRST_COMMIT_COPY
        async Task EditAsset(Asset a)
        {
            var f = Form.OpenEditor(Body, UiText.T("编辑资料"), UiText.T("只更改名称和备注，不移动项目关系。"));
            f.AddField(UiText.T("名称"), out TextBox title, Form.Box(Misavex.Assets.Name(a), false));
            f.AddField(UiText.T("备注"), out TextBox notes, Form.Box(a.Notes, false));
            TextBox path = null;
            // Only non-managed assets expose their location. A managed file's location cannot be
            // edited here.
            if (a.Source != "managed")
            {
                f.AddField(UiText.T("全文或来源链接"), out path, Form.Box(a.Location, false));
            }
            await f.ShowAsync();
            a.Title = title.Text;
            a.Notes = notes.Text;
            if (path != null) a.Location = path.Text;
            await commands.SaveLedger(a);
            f.Accept();
            Note(UiText.T("资料信息已更新。"));
        }
#endif
        async Task OpenAsset(Asset a)
        {
            // Its returned path is discarded; the path to open comes from the store.
            await commands.AssetPath(a);
            string path = store.ResolveAssetOpenPath(a.Id);
            try
            {
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                // Win32 error 1155 means no application is associated with the file type. Any
                // other error is rethrown unchanged.
                if (ex.NativeErrorCode == 1155) throw new InvalidOperationException(UiText.T("系统尚未设置此格式的默认打开程序。请在 Windows 中选择对应应用后重试，也可复制路径或另存文件。"), ex);
                throw;
            }
        }
        async Task SaveAssetCopy(Asset a)
        {
            string source = await commands.AssetPath(a);
            // Checked before the dialog, so the user is never asked where to save a missing file.
            if (!System.IO.File.Exists(source)) throw new IOException(UiText.T("托管文件已丢失。"));
            var save = new SaveFileDialog();
            save.Title = UiText.T("另存资料");
            // The suggested name comes from the original file name, not the title.
            save.FileName = Path.GetFileName(a.OriginalName);
            save.OverwritePrompt = true;
            bool? picked = save.ShowDialog(Window);
            if (!picked.GetValueOrDefault())
                return;
            // Compares full paths case-insensitively, so a relative or differently cased path to
            // the stored file is still refused.
            if (string.Equals(Path.GetFullPath(save.FileName), Path.GetFullPath(source), StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException(UiText.T("请选择资料库以外的另存位置。"));
            // Overwrite is passed as true because the dialog has already asked the user to confirm
            // replacing an existing file.
            System.IO.File.Copy(source, save.FileName, true);
            Note(UiText.T("文件副本已保存。"));
        }

        /// <summary>Fills an AddField combo box with the items and selects the one tagged selected.</summary>
        static Action<ComboBox> Fill(IEnumerable<KeyValuePair<string, string>> items, string selected)
        {
            return box => { foreach (var item in items) { var row = new ComboBoxItem { Content = item.Value, Tag = item.Key }; box.Items.Add(row); if (item.Key == selected) box.SelectedItem = row; } };
        }
        async Task Contract(Contract c)
        {
            var f = Form.OpenEditor(Body, UiText.T("合同"), UiText.T("先添加合同版本文件。"));
            // Built: the fields are filled from this window's lists with Fill (above), and Evidence
            // picks the contract's files; CL, MP, V, We and File.Names exist nowhere.
            f.AddField(UiText.T("支出项目"), out ComboBox parent, Fill(matters.Select(item => K(item.Id, item.Title)), c.MatterId));
            f.AddField(UiText.T("名称"), out TextBox title, Form.Box(c.Title)); f.AddField(UiText.T("交易方"), out ComboBox party, Fill(people.Select(x => K(x.Id, x.Display)), c.Counterparty));
            f.AddField(UiText.T("序号"), out TextBox number, Form.Box(c.Number)); f.AddField(UiText.T("状态"), out ComboBox status, Fill(new[] { "draft", "signed", "terminated", "other" }.Select(v => K(v, ContractStatus(v))), c.Status));
#if FIRST_COMMIT_COPY
            f.AddField(UiText.T("支出项目"), out ComboBox parent, matterCombo => Matters([c.MatterId, c.MatterId]).ForEach(item => { var row = new ComboBoxItem(); row.Content = CL.MatterCode(item) + " · " + CL.Title(item, "matter"); row.Tag = item.Id; matterCombo.Items.Add(row); }));
            f.AddField(UiText.T("名称"), out TextBox title, Form.Box(c.Title)); f.AddField(UiText.T("交易方"), out ComboBox party, MP.Combo(store.Counterparties(true).ToArray(), x => x, c.Counterparty));
            f.AddField(UiText.T("序号"), out TextBox number, Form.Box(c.Number)); f.AddField(UiText.T("状态"), out ComboBox status, MP.Combo(new[] { "draft", "negotiating", "approved", "signed", "completed", "suspended", "ended", "terminated", "archived" }, v => V.Load(v, "status.contract"), c.Status));
#endif
            f.AddField(UiText.T("金额"), out TextBox amount, Form.Box(Money.Input(c.Amount))); f.AddField(UiText.T("签署日"), out DatePicker signed, Form.Date(c.Signed)); f.AddField(UiText.T("生效日"), out DatePicker effective, Form.Date(c.Effective));
            f.AddField(UiText.T("依据报价"), out ComboBox quote, Fill(new[] { K("", UiText.T("不依据报价")) }.Concat(store.Records<Quote>().Where(q => InMatter(q, c.MatterId)).Select(q => K(q.Id, q.Title + " · " + P(q.Supplier)))), c.QuoteId ?? ""));
            f.AddField(UiText.T("备注"), out TextBox notes, Form.Box(c.Notes)); var files = Evidence(f, c); f.AddField(UiText.T("修改原因"), out TextBox reason, Form.Box(UiText.T("合同修改"), false));
#if FIRST_COMMIT_COPY
            f.AddField(UiText.T("依据报价"), out ComboBox quote, MP.Combo(We.Show(Quotes(view.Cache.Result, true), We.Row).ToArray(), We.Pick, c.QuoteId));
            f.AddField(UiText.T("备注"), out TextBox notes, Form.Box(c.Notes)); var files = File.Names(f, Files(c.Files)); f.AddField(UiText.T("修改原因"), out TextBox reason, Form.Box(UiText.T("合同修改"), false));
#endif
            await f.SaveAsync(async () =>
            {
                c.MatterId = RequireMatterChoice(parent); c.Title = title.Text; c.Counterparty = Value(party); c.Number = number.Text; c.Status = Value(status); c.Amount = Money.Parse(amount.Text); c.Signed = Form.DateValue(signed); c.Effective = Form.DateValue(effective); c.QuoteId = Null(Value(quote)); c.Notes = notes.Text; c.Files = Selected(files).ToList(); c.Reason = reason.Text;
                LedgerRecord r = await commands.SaveLedger(c); view.Kind = "contract"; view.Id = r.Id;
            });
            f.Accept(); Note(UiText.T("合同版本已保存。"));
            Refresh();
        }
        async Task Budget(Budget b)
        {
            var f = Form.OpenEditor(Body, UiText.T("预算"), UiText.T("保存项目版预算基线。"));
            f.AddField(UiText.T("金额"), out TextBox amount, Form.Box(Money.Input(b.Amount))); f.AddField(UiText.T("备注"), out TextBox notes, Form.Box(b.Notes));
            await f.SaveAsync(async () => { b.Amount = Money.Parse(amount.Text); b.Notes = notes.Text; await commands.SaveLedger(b); });
            f.Accept(); Note(UiText.T("预算已保存。"));
            Refresh();
        }
        // Built copy: EditQuote in P1Shell.FinanceForms.cs (its save is SaveQuote there).
#if FIRST_COMMIT_COPY
        /// <summary>
        /// Not awaited. Saving happens in the Save button handler below, and Cancel goes through
        /// f.Then(null).
        /// </summary>
        void Quote(Quote q)
        {
            var f = Form.OpenEditor(Body, UiText.T("报价"), UiText.T("填写报价并添加文件。金额留空表示待确认。"));
            f.AddField(UiText.T("标题"), out TextBox title, Form.Box(q.Title));
            f.AddField(UiText.T("供应商"), out ComboBox supplier, MP.Combo(store.Counterparties().ToArray(), x => x, q.Supplier));
            f.AddField(UiText.T("日期"), out DatePicker date, Form.Date(q.Date)); f.AddField(UiText.T("有效期"), out DatePicker valid, Form.Date(q.ValidUntil));
            f.AddField(UiText.T("价格依据"), out TextBox basis, Form.Box(q.Basis, false));
            f.AddSection(UiText.T("费用项"), UiText.T("逐项保存；留空金额表示待确认"));
            var panel = f.Parent() as StackPanel;
            var rows = new List<Tuple<TextBox, TextBox, Grid>>();
            Action<QuoteLine> addLine = line =>
            {
                var row = new Grid();
                row.Margin = new Thickness(0, 0, 0, 8);
                row.ColumnDefinitions.Add(new ColumnDefinition());
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(138) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(76) });
                var name = new TextBox(); name.Text = line.Name; name.Height = 40; name.Margin = new Thickness(0, 0, 8, 0); name.ToolTip = UiText.T("费用项名称"); AutomationProperties.SetName(name, UiText.T("费用项名称"));
                var value = new TextBox(); value.Text = Money.Input(line.Amount); value.Height = 40; value.Margin = new Thickness(0, 0, 8, 0); value.ToolTip = UiText.T("金额（留空待确定）"); AutomationProperties.SetName(value, UiText.T("费用项金额"));
                // Removes both the grid and its tuple, so a removed line is left out of the save.
                var remove = Btn(UiText.T("移除"), () => { panel.Children.Remove(row); rows.RemoveAll(r => r.Item3 == row); }, false); remove.Height = 40; remove.Margin = new Thickness(0);
                row.Children.Add(name);
                row.Children.Add(value);
                row.Children.Add(remove);
                Grid.SetColumn(value, 1);
                Grid.SetColumn(remove, 2);
                panel.Children.Add(row);
                rows.Add(Tuple.Create(name, value, row));
            };
            f.AddField(UiText.T("报价文件"), out CheckBox invalid, c => { c.IsChecked = q.Invalid; c.Content = UiText.T("标记为无效"); });
            var files = File.Names(f, Files(q.Files));
            var advantages = f.AddTextArea(UiText.T("报价亮点"), q.Advantages, 72);
            var notes = f.AddTextArea(UiText.T("与最低报价的差异说明"), q.Notes, 96);
            // The form starts with the quote's existing cost lines, or one empty cost line if it has none.
            if (q.Lines != null && q.Lines.Count > 0) { foreach (var existing in q.Lines) addLine(existing); } else addLine(new QuoteLine());
            panel.Children.Add(Btn(UiText.T("添加费用项"), () => addLine(new QuoteLine()), false, 720, 38));
            var foot = new StackPanel(); foot.Orientation = Orientation.Horizontal; foot.HorizontalAlignment = HorizontalAlignment.Right; f.Foot().Children.Add(foot); foot.Children.Add(Btn(UiText.T("取消"), f.Then(null), false)); foot.Children.Add(Btn(UiText.T("保存"), async () =>
            {
                q.Title = title.Text; q.Supplier = Value(supplier); q.Date = Form.DateValue(date); q.ValidUntil = Form.DateValue(valid);
                // With no lines, Amount is null. Otherwise lines without an amount count as zero:
                // lines of 100, none and 50 give 150, and a single line without an amount gives 0,
                // not null.
                q.Lines = rows.Select(r => new QuoteLine { Name = r.Item1.Text, Amount = Money.Parse(r.Item2.Text) }).ToList(); q.Amount = q.Lines.Count == 0 ? (decimal?)null : q.Lines.Sum(line => line.Amount.GetValueOrDefault()); q.Basis = basis.Text; q.Files = Selected(files).ToList(); q.Invalid = invalid.IsChecked == true; q.Advantages = Text(advantages); q.Notes = Text(notes);
                LedgerRecord saved = await commands.SaveLedger(q); view.Kind = "quote"; view.Id = saved.Id; f.Accept(); Note(UiText.T("报价已保存。"));
            }, true));
        }
#endif
    }
}
