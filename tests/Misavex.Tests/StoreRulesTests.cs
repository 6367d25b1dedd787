/*
 * Checks the guards TaskStore keeps on writes. These are version checks that refuse stale saves,
 * field length and format limits, the upload size limit, refunds bounded by their payment, and
 * deletions blocked while a record is still referenced. Each fact does an allowed write, then
 * asserts that the refused write throws. It then reads the store back to show the refused write
 * changed nothing.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
namespace Misavex.Tests {
    // The rules the jobs rest on, as TaskStore enforces them.
    public class StoreRulesTests : IDisposable {
        readonly Db db = new Db();
        public void Dispose() => db.Dispose();
        /// <summary>
        /// Text the stale-save error message must contain; matched as a substring.
        /// </summary>
        const string Conflict = "这条记录已被更新";

        /// <summary>
        /// Passes only if the save throws InvalidOperationException carrying the conflict text. Any
        /// other exception type, or no exception, fails the test.
        /// </summary>
        static async Task Stale(Func<Task> save) => Assert.Contains(Conflict, (await Assert.ThrowsAsync<InvalidOperationException>(save)).Message);

        [Fact] public async Task StaleSavesAreRefused() {
            var t = await db.NewTask("原标题");
            // The copy keeps the original version. This save bumps the stored version, so the
            // second copy, taken before the bump, now carries an out-of-date version.
            var edited = t.Copy(); edited.Title = "第一次修改"; await db.Cmd.SaveTask(edited);
            var late = t.Copy(); late.Title = "迟到的修改";
            await Stale(() => db.Cmd.SaveTask(late));
            // The stored title is still the first edit, so the refused save wrote nothing.
            Assert.Equal("第一次修改", db.Store.Find(t.Id).Title);

            var p = await db.NewPerson("周九");
            // The first save with p.Version succeeds and bumps the version. Reusing the same
            // version on the next line is stale.
            await db.Cmd.SavePerson(new Person { Id = p.Id, Version = p.Version, Name = "周九九" });
            await Stale(() => db.Cmd.SavePerson(new Person { Id = p.Id, Version = p.Version, Name = "周十" }));

            var m = await db.NewMatter("事项");
            // FollowMatter bumps the stored version, but the local variable keeps the old one.
            // Each call below passes it, so every kind of matter write is refused, including
            // FollowMatter itself.
            await db.Cmd.FollowMatter(m, true);
            await Stale(() => db.Cmd.SaveMatter(new Matter { Id = m.Id, Version = m.Version, Title = "改名" }));
            await Stale(() => db.Cmd.EndMatter(m, true));
            await Stale(() => db.Cmd.MoveMatter(m, null));
            await Stale(() => db.Cmd.FollowMatter(m, false));

            var pr = await db.Cmd.SaveProject(new Project { Id = Db.Id(), Title = "项目", Owner = "self" });
            // Saving with pr.Version moves the stored project on, so both the next save and
            // EndProject, which use pr, are stale.
            await db.Cmd.SaveProject(new Project { Id = pr.Id, Version = pr.Version, Title = "项目二", Owner = "self" });
            await Stale(() => db.Cmd.SaveProject(new Project { Id = pr.Id, Version = pr.Version, Title = "项目三", Owner = "self" }));
            await Stale(() => db.Cmd.EndProject(pr, true));
        }

        [Fact] public async Task StaleMeetingLedgerAndFollowUpSavesAreRefused() {
            var mt = await db.Cmd.SaveMeeting(new Meeting { Id = Db.Id(), Title = "会" });
            var t = await db.NewTask("待办");
            await db.Cmd.LinkMeetingTask(mt, t, true);   // bumps the meeting's version
            await Stale(() => db.Cmd.SaveMeeting(new Meeting { Id = mt.Id, Version = mt.Version, Title = "改" }));
            await Stale(() => db.Cmd.SetAttendee(mt, "self", true));

            var m = await db.NewMatter("事项");
            var b = await db.Cmd.SaveLedger(new Budget { MatterId = m.Id, Amount = 100 });
            // A ledger save carries its version on the record itself. 200 is saved with b.Version,
            // and 300 with the same version is refused.
            await db.Cmd.SaveLedger(new Budget { MatterId = m.Id, Amount = 200, Version = b.Version });
            await Stale(() => db.Cmd.SaveLedger(new Budget { MatterId = m.Id, Amount = 300, Version = b.Version }));
            // The budget total is the accepted 200, not the refused 300.
            Assert.Equal(200L, db.Store.Totals(m.Id).Budget);

            var p = await db.NewPerson("吴一");
            t = await db.Cmd.ChangeStatus(await db.NewTask("等"), "waiting", p.Id, Db.At(3), null);
            // Recording a follow-up bumps the task's version, so a second record passing the same
            // task object is stale.
            await db.Cmd.RecordFollowUp(t, Db.Id(), Db.At(-1), "联系过", false, Db.At(4));
            await Stale(() => db.Cmd.RecordFollowUp(t, Db.Id(), Db.At(-1), "又联系", false, Db.At(5)));
            var h = db.Store.FollowUps(t.Id).Single();
            // The correction bumps the follow-up's own version, so correcting h a second time is
            // refused.
            await db.Cmd.CorrectFollowUp(h, "更正一", "原因");
            await Stale(() => db.Cmd.CorrectFollowUp(h, "更正二", "原因"));

            // A version-0 save of an id that exists is a repeated create: the stored record comes back unchanged.
            var again = await db.Cmd.Create(t.Id, "重复提交", "", null, null);
            // The id given belongs to the waiting task created above, so its stored title comes
            // back, not the new one.
            Assert.Equal("等", again.Title);
        }

        [Fact] public async Task TitleAndFieldLimits() {
            var m = await db.NewMatter("事项");
            // 200 characters is accepted; the next line shows 201 is refused, so 200 is the title
            // limit.
            var ok = await db.NewTask(new string('字', 200));
            // Limit failures must surface as ArgumentException, unlike stale saves, which throw
            // InvalidOperationException.
            async Task Refused(Func<Task> save) => await Assert.ThrowsAsync<ArgumentException>(save);
            await Refused(() => db.NewTask(new string('字', 201)));
            await Refused(() => db.NewTask("   "));
            // Notes longer than 20000 characters are refused.
            await Refused(() => db.Cmd.Create(Db.Id(), "标题", new string('x', 20001), null, null));
            // A due date written with slashes is refused.
            await Refused(() => db.Cmd.Create(Db.Id(), "标题", "", "2030/01/01", null));
            await Refused(() => db.NewPerson(new string('名', 101)));
            await Refused(() => db.Cmd.SavePerson(new Person { Id = Db.Id(), Name = "郑", Email = "not-an-email" }));
            await Refused(() => db.Cmd.SaveMatter(new Matter { Id = Db.Id(), Title = "事项", Phase = new string('p', 201) }));
            await Refused(() => db.Cmd.SaveMeeting(new Meeting { Id = Db.Id(), Title = new string('会', 201) }));
            // A meeting whose end comes before its start is refused.
            await Refused(() => db.Cmd.SaveMeeting(new Meeting { Id = Db.Id(), Title = "会", Start = Db.At(2), End = Db.At(1) }));
            await Refused(() => db.Cmd.SaveLedger(new Contract { MatterId = m.Id, Title = new string('合', 201), Counterparty = "self" }));
            // A quote with no lines is refused. The next call shows that 101 lines is also over
            // the limit.
            await Refused(() => db.Cmd.SaveLedger(new Quote { MatterId = m.Id, Title = "报价", Supplier = "self" }));
            await Refused(() => db.Cmd.SaveLedger(new Quote { MatterId = m.Id, Title = "报价", Supplier = "self",
                Lines = Enumerable.Range(0, 101).Select(i => new QuoteLine { Name = "项", Amount = 1 }).ToList() }));
            // An over-long search query throws straight away, not through a Task.
            Assert.Throws<ArgumentException>(() => db.Store.Search(new SearchOptions { Query = new string('搜', 201) }));
            Assert.Equal(new[] { ok.Id }, db.Store.All().Select(x => x.Id));
            // The one person left is the one the store starts with (the delete test shows two
            // people after one is added), so no refused person was stored.
            Assert.Single(db.Store.People());
            Assert.Empty(db.Store.Meetings()); Assert.Empty(db.Store.Records<Contract>()); Assert.Empty(db.Store.Records<Quote>());
        }

        [Fact] public async Task UploadLimit() {
            db.Store.UploadLimitBytes = 64;   // Program.cs sets it from App.config's UploadLimitMiB
            // 65 bytes against a 64-byte limit is refused.
            var ex = await Assert.ThrowsAsync<ArgumentException>(() => db.Cmd.ImportAsset(db.File("big.pdf", 65), "大文件", "", null, null, "", false, null, CancellationToken.None));
            Assert.Contains("上传大小限制", ex.Message);
            Assert.Empty(db.Store.Records<Asset>());
            Assert.Empty(Directory.GetFiles(db.Store.AssetDirectory));   // the partial copy is removed
            // A file of exactly 64 bytes is accepted, so the limit includes its boundary.
            Assert.Equal(64L, (await db.Cmd.ImportAsset(db.File("fits.pdf", 64), "刚好", "", null, null, "", false, null, CancellationToken.None)).Size);
        }

        [Fact] public async Task RefundsCannotExceedTheirPayment() {
            var m = await db.NewMatter("事项");
            var pay = (Payment)await db.Cmd.SaveLedger(new Payment { MatterId = m.Id, Title = "付款", Payee = "self", Date = "2030-01-05", Amount = 50000 });
            Refund R(long amount, string date = "2030-01-06") => new Refund { MatterId = m.Id, Title = "退款", PaymentId = pay.Id, Date = date, Amount = amount, Notes = "退" };
            await db.Cmd.SaveLedger(R(30000));
            // 30000 is already refunded, so 20001 more would total 50001, over the 50000 payment.
            var ex = await Assert.ThrowsAsync<ArgumentException>(() => db.Cmd.SaveLedger(R(20001)));
            Assert.Contains("不能超过原付款", ex.Message);
            // A refund dated before its payment is refused even though the amount fits.
            await Assert.ThrowsAsync<ArgumentException>(() => db.Cmd.SaveLedger(R(100, "2030-01-04")));   // before the payment
            // 30000 + 20000 = 50000 exactly.
            var rest = await db.Cmd.SaveLedger(R(20000));   // exactly the rest is allowed
            Assert.Equal(50000L, db.Store.Totals(m.Id).Refunded);
            // A payment with valid refunds can be neither voided nor lowered below what was refunded.
            pay.Reason = "更正"; pay.Voided = true;
            await Assert.ThrowsAsync<ArgumentException>(() => db.Cmd.SaveLedger(pay));
            pay.Voided = false; pay.Amount = 49999;
            // Refunds total 50000, so 49999 would leave the payment below what was refunded.
            await Assert.ThrowsAsync<ArgumentException>(() => db.Cmd.SaveLedger(pay));
            // The refused edits left the stored payment amount at 50000.
            Assert.Equal(50000L, db.Store.Totals(m.Id).Paid);
        }

        [Fact] public async Task ReferencedPeopleMattersProjectsAreNotDeleted() {
            var p = await db.NewPerson("冯二");
            var pr = await db.Cmd.SaveProject(new Project { Id = Db.Id(), Title = "项目", Owner = "self" });
            var m = await db.NewMatter("事项", pr.Id);
            // The task references the person as its owner and the matter, and the matter
            // references the project. That makes all three deletions below blocked.
            await db.Cmd.SaveTask(new Todo { Id = Db.Id(), Title = "待办", MatterId = m.Id, Owner = p.Id });
            await Assert.ThrowsAsync<InvalidOperationException>(() => db.Cmd.DeletePerson(p));
            // The self person cannot be deleted either.
            await Assert.ThrowsAsync<InvalidOperationException>(() => db.Cmd.DeletePerson(db.Store.People().Single(x => x.IsSelf)));
            await Assert.ThrowsAsync<InvalidOperationException>(() => db.Cmd.DeleteMatter(m));
            await Assert.ThrowsAsync<InvalidOperationException>(() => db.Cmd.DeleteProject(pr));
            // Two people (self and the referenced one), one matter and one project remain.
            Assert.Equal((2, 1, 1), (db.Store.People().Count, db.Store.Matters().Count, db.Store.Projects().Count));
            var free = await db.NewPerson("无引用");
            // A person nothing refers to is deleted.
            await db.Cmd.DeletePerson(free);
            Assert.DoesNotContain(db.Store.People(), x => x.Id == free.Id);
        }

        [Fact] public async Task ReferencedTasksMeetingsQuotesAssetsAreNotDeleted() {
            var mt = await db.Cmd.SaveMeeting(new Meeting { Id = Db.Id(), Title = "会" });
            var t = await db.NewTask("待办");
            await db.Cmd.LinkMeetingTask(mt, t, true);
            // A task linked to a meeting cannot be deleted, and neither can the meeting it is
            // linked to.
            await Assert.ThrowsAsync<InvalidOperationException>(() => db.Cmd.DeleteTask(t));
            await Assert.ThrowsAsync<InvalidOperationException>(() => db.Cmd.DeleteMeeting(db.Store.Meetings().Single()));
            var done = await db.Cmd.ChangeStatus(await db.NewTask("有历史"), "doing", null, null, null);
            // A task that has already changed status cannot be deleted, even though nothing links
            // to it.
            await Assert.ThrowsAsync<InvalidOperationException>(() => db.Cmd.DeleteTask(done));
            var fresh = await db.NewTask("可删");
            // A new task with no links and no status changes can be deleted.
            await db.Cmd.DeleteTask(fresh);
            Assert.Null(db.Store.Find(fresh.Id));

            var m = await db.NewMatter("事项");
            var q = (Quote)await db.Cmd.SaveLedger(new Quote { MatterId = m.Id, Title = "报价", Supplier = "self", Lines = { new QuoteLine { Name = "项", Amount = 100 } } });
            await db.Cmd.SaveLedger(new Decision { MatterId = m.Id, Title = "决定", Outcome = "selected", Person = "self", Date = "2030-01-01", Notes = "选", QuoteId = q.Id, QuoteVersion = 1 });
            // The decision names the quote, so the quote stays.
            await Assert.ThrowsAsync<InvalidOperationException>(() => db.Cmd.DeleteLedger(q));
            Assert.Single(db.Store.Records<Quote>());

            var a = await db.Cmd.ImportAsset(db.File("a.txt", 10), "资料", "", "matter", m.Id, "", false, null, CancellationToken.None);
            var path = db.Store.AssetPath(a);
            // The asset is linked to the matter, so deletion is refused and its stored file stays
            // on disk.
            await Assert.ThrowsAsync<InvalidOperationException>(() => db.Cmd.DeleteLedger(a));
            Assert.True(File.Exists(path));
            await db.Cmd.UnlinkAsset(db.Store.AssetLinks(a.Id).Single());
            // Once the link is removed, deleting removes both the record and the file.
            await db.Cmd.DeleteLedger(a);
            Assert.Empty(db.Store.Records<Asset>()); Assert.False(File.Exists(path));
        }
    }
}
