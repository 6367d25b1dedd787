using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;

namespace Misavex
{
    // The asset page's saves and helpers that P1Shell.AssetPage.cs calls (add, unlink, edit, copy the
    // location).
    public sealed partial class P1Shell
    {
        /// <summary>
        /// A managed copy is imported into the asset folder; a local path or web link is recorded
        /// as a reference. Both link the new asset to the record it was added from, if any.
        /// </summary>
        async Task SaveAssetAsync(Form f, string kind, string record, string source, string title, string location, string notes, string purpose, bool separate)
        {
            if (string.IsNullOrWhiteSpace(title)) throw new ArgumentException(UiText.T("请填写资料名称。"));
            if (string.IsNullOrWhiteSpace(location)) throw new ArgumentException(UiText.T("请填写文件完整路径或网页地址。"));
            Asset saved = source == "managed"
                ? await commands.ImportAsset(location.Trim(), title.Trim(), notes, kind, record, purpose, separate, new Progress<string>(f.SetError), CancellationToken.None)
                : await commands.AddReference(new Asset { Source = source, Title = title.Trim(), Location = location.Trim(), Notes = notes }, kind, record, purpose);
            if (kind == null) { view.Kind = "asset"; view.Id = saved.Id; }
            f.Accept();
            Note(UiText.T("资料已保存；相同内容默认复用。"));
        }

        // The unlink is the detail button's handler AssetLinkScope.Unlink (P1Shell.ReminderAndAssetScopes.cs): confirm, unlink, offer undo.
        Task UnlinkAssetAsync(string kind, string record, AssetLink link)
        {
            return new AssetLinkScope { link = link, owner = new LinkedFilesScope { shell = this, kind = kind, record = record } }.Unlink();
        }

        /// <summary>
        /// Only the name, notes and, for a path or link, the location change.
        /// </summary>
        async Task SaveAssetInformationAsync(Form f, Asset a, TextBox title, TextBox path, TextBox notes)
        {
            if (string.IsNullOrWhiteSpace(title.Text)) throw new ArgumentException(UiText.T("请填写显示名称。"));
            a.Title = title.Text.Trim();
            if (path != null) a.Location = path.Text.Trim();
            a.Notes = notes.Text;
            await commands.SaveLedger(a);
            f.Accept();
            Note(UiText.T("资料信息已更新。"));
        }

        /// <summary>
        /// Lists the saved versions of a ledger record, newest first.
        /// </summary>
        void History(string kind, string id)
        {
            var f = new Form(Window, UiText.T("资料信息历史"));
            var revisions = store.Revisions<Asset>(id);
            foreach (var r in revisions.OrderByDescending(r => r.Version))
                f.Info(UiText.T("版本 ") + r.Version + " · " + WorkTime.Show(r.At) + (string.IsNullOrWhiteSpace(r.Reason) ? "" : " · " + r.Reason));
            if (revisions.Count == 0) f.Info(UiText.T("暂无历史版本。"));
            f.Show(delegate { f.Accept(); });
        }

        Task Copy(string value, string what)
        {
            System.Windows.Clipboard.SetText(value ?? "");
            Note(what + UiText.T("已复制。"));
            return Task.FromResult(true);
        }

        /// <summary>
        /// A local path is uploaded as a managed copy through the add form, with the file
        /// already chosen.
        /// </summary>
        void UploadSourcePath(Asset a) { AddAsset(null, null, a.Location); }

        void Body(string text) { Note(text); }

        static string Shorten(string text, int length) { return text.Length <= length ? text : text.Substring(0, Math.Max(0, length - 1)) + "…"; }

        /// <summary>
        /// The last segment of a path, split on both separators, or the fallback when there is
        /// none.
        /// </summary>
        static string OriginalFileName(string path, string fallback)
        {
            string name = (path ?? "").Trim().Split(new[] { '\\', '/' }).LastOrDefault(part => part != "");
            return string.IsNullOrEmpty(name) ? fallback : name;
        }

        static string TypeName(string path, string fallback)
        {
            path = (path ?? "").Trim();
            if (path != "" && Directory.Exists(path)) return UiText.T("文件夹");
            // Path.GetExtension throws on characters a path can't hold (a quoted "Copy as path"),
            // so such a path gets the fallback, as an empty one does.
            string extension = path.IndexOfAny(Path.GetInvalidPathChars()) < 0 ? Path.GetExtension(OriginalFileName(path, "")) : "";
            return extension.Length > 1 ? extension.Substring(1).ToUpperInvariant() : fallback ?? UiText.T("未知");
        }

        /// <summary>
        /// A web address on the securities regulator's own site (csrc.gov.cn or a subdomain), where
        /// its disclosure files are published.
        /// </summary>
        static bool OfficialInvestmentLink(string text)
        {
            Uri uri;
            return Uri.TryCreate((text ?? "").Trim(), UriKind.Absolute, out uri) && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)
                && (uri.Host == "csrc.gov.cn" || uri.Host.EndsWith(".csrc.gov.cn", StringComparison.OrdinalIgnoreCase));
        }
    }
}
