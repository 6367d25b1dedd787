/*
 * Runs ledger and asset commands through db.Cmd and reads the results back through db.Store.
 * SaveLedger returns the stored record with its Id, Version and derived fields filled in. Totals,
 * revisions, current decisions and asset links are then checked on the store. Setup creates the
 * matter and person that the records point to.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
namespace Misavex.Tests {
    // Ledger records go through ShellCommands.SaveLedger (P1Shell.AssetAndContractForms.cs,
    // P1Shell.FinanceForms.cs); assets through ImportAsset, AddReference, LinkAsset and UnlinkAsset
    // (P1Shell.ReminderAndAssetScopes.cs, P1Shell.AssetAndContractForms.cs).
    public class LedgerAssetJobsTests : IDisposable {
        /// <summary>
        /// xUnit makes a new class instance for each test, so each test starts from its own db and
        /// disposes it afterwards.
        /// </summary>
        readonly Db db = new Db();
        public void Dispose() => db.Dispose();

        async Task<(Matter m, Person p)> Setup() => (await db.NewMatter("采购投影仪"), await db.NewPerson("供应商甲"));
        /// <summary>
        /// Lines are named by index, and a null amount leaves that line without a price.
        /// </summary>
        Quote NewQuote(Matter m, Person p, params long?[] amounts) => new Quote { MatterId = m.Id, Title = "甲方案", Supplier = p.Id, Date = "2030-01-01", ValidUntil = "2030-02-01",
            Lines = amounts.Select((a, i) => new QuoteLine { Name = "项" + i, Amount = a }).ToList() };

        [Fact] public async Task Budget() {
            var (m, _) = await Setup();
            // "1000.50" parses to 100050, and the budget total reports that same value.
            var b = await db.Cmd.SaveLedger(new Budget { MatterId = m.Id, Amount = Money.Parse("1000.50") });
            Assert.Equal((m.Id, "事项预算"), (b.Id, b.Title));   // one budget a matter, keyed by it
            Assert.Equal(100050L, db.Store.Totals(m.Id).Budget);
        }

        [Fact] public async Task QuoteWithLines() {
            var (m, p) = await Setup();
            // With the second line unpriced, the quote is incomplete and its subtotal counts only
            // the known 120000.
            var q = (Quote)await db.Cmd.SaveLedger(NewQuote(m, p, 120000, null));
            Assert.Equal((1L, false, 120000L), (q.Version, q.Complete, q.Subtotal));
            // Pricing the second line at 3000 gives version 2, a complete quote and 120000 + 3000
            // = 123000.
            q.Lines[1].Amount = 3000;
            var q2 = (Quote)await db.Cmd.SaveLedger(q);
            Assert.Equal((2L, true, 123000L), (q2.Version, q2.Complete, q2.Subtotal));
            // Both versions stay readable: the store keeps two revisions.
            Assert.Equal(2, db.Store.Revisions<Quote>(q.Id).Count);
            Assert.Null(db.Store.Revision<Quote>(q.Id, 1).Lines[1].Amount);   // the first version is kept as it was
        }

        [Fact] public async Task Contract() {
            var (m, p) = await Setup();
            // A new contract starts as a draft at version 1.
            var c = (Contract)await db.Cmd.SaveLedger(new Contract { MatterId = m.Id, Title = "采购合同", Counterparty = p.Id, Number = "HT-01", Amount = 500000 });
            Assert.Equal(("draft", 1L), (c.Status, c.Version));
            c.Status = "signed"; c.Signed = "2030-01-10";
            // Signing changes the status of a contract, which needs a reason.
            await Assert.ThrowsAsync<ArgumentException>(() => db.Cmd.SaveLedger(c));
            c.Reason = "双方签署";
            // With a reason given, the signed contract is saved as version 2.
            var s = (Contract)await db.Cmd.SaveLedger(c);
            Assert.Equal(("signed", 2L), (s.Status, s.Version));
        }

        [Fact] public async Task DecisionSelectsAQuoteVersionAndIsReplaced() {
            var (m, p) = await Setup();
            var q = (Quote)await db.Cmd.SaveLedger(NewQuote(m, p, 80000, 5000));
            var d = (Decision)await db.Cmd.SaveLedger(new Decision { MatterId = m.Id, Title = "选定供应商", Outcome = "selected", Person = "self", Date = "2030-01-03",
                Notes = "价格最低", QuoteId = q.Id, QuoteVersion = q.Version });
            // The decision takes its amount from the chosen quote version, 80000 + 5000 = 85000,
            // and its scope from the quote's title.
            Assert.Equal((85000L, "甲方案"), (d.Amount, d.Scope));
            Assert.Equal(85000L, db.Store.Totals(m.Id).Selected);
            // PreviousId makes this the matter's current decision; its deferred outcome leaves no
            // selected amount.
            var next = (Decision)await db.Cmd.SaveLedger(new Decision { MatterId = m.Id, Title = "暂缓", Outcome = "deferred", Person = "self", Date = "2030-01-04",
                Notes = "预算冻结", PreviousId = d.Id, Reason = "预算调整" });
            Assert.Equal(next.Id, db.Store.CurrentDecision(m.Id).Id);
            Assert.Null(db.Store.Totals(m.Id).Selected);
        }

        [Fact] public async Task Payment() {
            var (m, p) = await Setup();
            var pay = new Payment { MatterId = m.Id, Title = "首付款", Payee = p.Id, Date = "2030-01-05", Amount = 50000 };
            Assert.Equal(1L, (await db.Cmd.SaveLedger(pay)).Version);
            // A second valid payment of the same day and amount needs a duplicate explanation.
            var again = new Payment { MatterId = m.Id, Title = "首付款", Payee = p.Id, Date = "2030-01-05", Amount = 50000 };
            // Same matter, payee, day and amount as the first payment, so the save throws until
            // DuplicateReason is set.
            await Assert.ThrowsAsync<ArgumentException>(() => db.Cmd.SaveLedger(again));
            again.DuplicateReason = "分两笔付";
            await db.Cmd.SaveLedger(again);
            // Once explained, both payments count: 50000 + 50000 = 100000.
            Assert.Equal(100000L, db.Store.Totals(m.Id).Paid);
        }

        [Fact] public async Task Refund() {
            var (m, p) = await Setup();
            var pay = await db.Cmd.SaveLedger(new Payment { MatterId = m.Id, Title = "货款", Payee = p.Id, Date = "2030-01-05", Amount = 50000 });
            var r = (Refund)await db.Cmd.SaveLedger(new Refund { MatterId = m.Id, Title = "退货款", PaymentId = pay.Id, Date = "2030-01-06", Amount = 20000, Notes = "退一台" });
            Assert.Equal(1L, r.Version);
            var totals = db.Store.Totals(m.Id);
            // Net is paid minus refunded: 50000 - 20000 = 30000.
            Assert.Equal((50000L, 20000L, 30000L), (totals.Paid, totals.Refunded, totals.Net));
        }

        [Fact] public async Task PaymentRefundAndDecisionWithoutATitle() {
            var (m, p) = await Setup();   // EditPayment, EditRefund and EditDecision offer no title field
            var pay = await db.Cmd.SaveLedger(new Payment { MatterId = m.Id, Payee = p.Id, Date = "2030-01-05", Amount = 50000 });
            var r = await db.Cmd.SaveLedger(new Refund { MatterId = m.Id, PaymentId = pay.Id, Date = "2030-01-06", Amount = 20000, Notes = "退一台" });
            var d = await db.Cmd.SaveLedger(new Decision { MatterId = m.Id, Outcome = "pending", Person = "self", Date = "2030-01-03", Notes = "待比价" });
            // Without a title, each kind gets its own default title.
            Assert.Equal(("付款记录", "退款记录", "决策记录"), (pay.Title, r.Title, d.Title));
        }

        [Fact] public async Task ImportAFile() {
            var (m, _) = await Setup();
            var file = db.File("报价单.pdf", 100);
            // Links the new file to the matter with a purpose; the false flag means no separate
            // copy is forced.
            var a = await db.Cmd.ImportAsset(file, "报价单", "", "matter", m.Id, "比价依据", false, null, CancellationToken.None);
            Assert.Equal(("managed", "报价单.pdf", 100L), (a.Source, a.OriginalName, a.Size));
            var stored = db.Store.AssetPath(a);
            // The stored copy keeps the original file's extension.
            Assert.True(File.Exists(stored)); Assert.EndsWith(".pdf", stored);
            Assert.Equal(("matter", m.Id, "比价依据"), db.Store.AssetLinks(a.Id).Select(l => (l.Kind, l.RecordId, l.Purpose)).Single());
            a.Title = "报价单（盖章）";   // EditAsset
            // Editing the imported asset's title saves it as version 2.
            Assert.Equal(2L, (await db.Cmd.SaveLedger(a)).Version);
            // The same content is reused and linked again, unless a separate copy is asked for.
            var t = await db.NewTask("比价");
            // Importing the same content again returns the existing asset and adds a link to the
            // task.
            Assert.Equal(a.Id, (await db.Cmd.ImportAsset(file, "再传", "", "task", t.Id, "", false, null, CancellationToken.None)).Id);
            Assert.Equal(a.Id, db.Store.Links("task", t.Id).Single().AssetId);
            // Passing true forces a new asset, so two asset records now exist.
            Assert.NotEqual(a.Id, (await db.Cmd.ImportAsset(file, "副本", "", null, null, "", true, null, CancellationToken.None)).Id);
            Assert.Equal(2, db.Store.Records<Asset>().Count);
        }

        [Fact] public async Task AddAReference() {
            var t = await db.NewTask("查资料");
            var a = await db.Cmd.AddReference(new Asset { Title = "产品页", Location = "https://example.com/p", Source = "url" }, "task", t.Id, "参考");
            Assert.Equal(a.Id, db.Store.Links("task", t.Id).Single().AssetId);
            // For a url reference, AssetPath returns the location itself.
            Assert.Equal("https://example.com/p", await db.Cmd.AssetPath(a));
            // A non-http scheme such as ftp is refused with ArgumentException.
            await Assert.ThrowsAsync<ArgumentException>(() => db.Cmd.AddReference(new Asset { Title = "x", Location = "ftp://example.com/p", Source = "url" }, null, null, ""));
        }

        [Fact] public async Task LinkAndUnlink() {
            var (m, _) = await Setup();
            var p = await db.Cmd.SaveProject(new Project { Id = Db.Id(), Title = "项目", Owner = "self" });
            var a = await db.Cmd.AddReference(new Asset { Title = "规范", Location = "https://example.com/s", Source = "url" }, "matter", m.Id, "");
            await db.Cmd.LinkAsset(a.Id, "project", p.Id, "共用");   // LinkExistingAssetScope.Link
            // The asset is now linked to the matter and the project, two references.
            Assert.Equal(2, db.Store.AssetReferenceCount(a.Id));
            var link = db.Store.Links("matter", m.Id).Single();
            // Removing the matter link leaves only the project link.
            await db.Cmd.UnlinkAsset(link);   // AssetLinkScope.Unlink
            Assert.Equal("project", db.Store.AssetLinks(a.Id).Single().Kind);
            // Relinking from the removed link's own fields restores it, giving two links again.
            await db.Cmd.LinkAsset(link.AssetId, link.Kind, link.RecordId, link.Purpose);   // AssetLinkScope.Relink, undo
            Assert.Equal(2, db.Store.AssetLinks(a.Id).Count);
        }
    }
}
