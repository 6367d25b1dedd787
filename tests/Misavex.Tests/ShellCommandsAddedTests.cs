/*
 * Checks three TaskStore reads: what an asset opens to, the refund sum against a payment, and
 * whether an asset is attached to a contract. Each fact first creates its records through Cmd on a
 * fresh store, then queries the store directly.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Xunit;
namespace Misavex.Tests {
    // The TaskStore reads that the asset and refund pages call.
    public class ShellCommandsAddedTests : IDisposable {
        readonly Db db = new Db();
        public void Dispose() => db.Dispose();

        // Asset detail "打开资料" (P1Shell.AssetPage.cs OpenAsset) -> TaskStore.ResolveAssetOpenPath.
        [Fact]
        public async Task OpenAssetResolvesAStoredFileAWebLinkAndRefusesAnUnknownFormat() {
            var copy = await db.Cmd.ImportAsset(db.File("说明.pdf", 10), "说明", "", null, null, "", false, null, System.Threading.CancellationToken.None);
            // An imported file resolves to a path that exists on disk, its stored copy.
            Assert.True(System.IO.File.Exists(db.Store.ResolveAssetOpenPath(copy.Id)));
            var link = await db.Cmd.AddReference(new Asset { Title = "产品页", Location = "https://example.com/p", Source = "url" }, null, null, "");
            // A url reference resolves to its Location unchanged.
            Assert.Equal("https://example.com/p", db.Store.ResolveAssetOpenPath(link.Id));
            var odd = await db.Cmd.ImportAsset(db.File("数据.xyz", 1), "数据", "", null, null, "", false, null, System.Threading.CancellationToken.None);
            // A stored file with this extension is refused with InvalidOperationException; no path
            // is returned.
            Assert.Throws<InvalidOperationException>(() => db.Store.ResolveAssetOpenPath(odd.Id));
        }

        // Refund editor "其他退款合计" (P1Shell.FinanceForms.cs EditRefund) -> TaskStore.RefundTotal.
        [Fact]
        public async Task RefundTotalLeavesOutTheRefundBeingEdited() {
            var m = await db.NewMatter("采购"); var p = await db.NewPerson("供应商");
            var pay = await db.Cmd.SaveLedger(new Payment { MatterId = m.Id, Title = "货款", Payee = p.Id, Date = "2030-01-05", Amount = 50000 });
            var first = await db.Cmd.SaveLedger(new Refund { MatterId = m.Id, Title = "退一", PaymentId = pay.Id, Date = "2030-01-06", Amount = 10000, Notes = "退一台" });
            await db.Cmd.SaveLedger(new Refund { MatterId = m.Id, Title = "退二", PaymentId = pay.Id, Date = "2030-01-07", Amount = 5000, Notes = "退配件" });
            // Both refunds count against the payment: 10000 + 5000 = 15000.
            Assert.Equal(15000L, db.Store.RefundTotal(pay.Id));
            // The second argument excludes that refund: 15000 - 10000 = 5000.
            Assert.Equal(5000L, db.Store.RefundTotal(pay.Id, first.Id));
        }

        // Asset list source filter "合同附件（含历史）" (P1Shell.AssetPage.cs AssetFinanceRows) -> TaskStore.AssetContractReferenced.
        [Fact]
        public async Task AContractFileCountsAsAContractAttachment() {
            var m = await db.NewMatter("采购"); var p = await db.NewPerson("供应商");
            var file = await db.Cmd.AddReference(new Asset { Title = "合同扫描", Location = "https://example.com/c", Source = "url" }, null, null, "");
            var other = await db.Cmd.AddReference(new Asset { Title = "参考", Location = "https://example.com/r", Source = "url" }, null, null, "");
            // Only the first asset's id is in the contract's Files list.
            await db.Cmd.SaveLedger(new Contract { MatterId = m.Id, Title = "采购合同", Counterparty = p.Id, Files = new System.Collections.Generic.List<string> { file.Id } });
            Assert.True(db.Store.AssetContractReferenced(file.Id));
            // An asset that no contract lists reports false.
            Assert.False(db.Store.AssetContractReferenced(other.Id));
        }
    }
}
