/*
 * Checks how ShellCommands saves and edits people, matters and projects, and how ending and moving
 * them is guarded. Saves take full drafts with Id and Version; a first save returns version 1 and
 * each edit given the previous version returns one more. Ending a matter or project is refused
 * while something under it is still open, with the open item named in the message, and once ended
 * a matter refuses new tasks and a project refuses active matters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xunit;
namespace Misavex.Tests {
    // People, matters and projects through ShellCommands, with the drafts P1Shell builds
    // (SavePersonForm, SaveMatterForm, SaveProject, CompleteProject, LinkMatter, MatterMenu).
    public class PeopleMattersProjectsTests : IDisposable {
        readonly Db db = new Db();
        public void Dispose() => db.Dispose();

        [Fact] public async Task SaveAndEditPerson() {
            // The name is given with surrounding spaces and comes back trimmed.
            var p = await db.Cmd.SavePerson(new Person { Id = Db.Id(), Name = " 王五 ", Organization = "华东设计院", Email = "wang@example.com" });
            Assert.Equal(("王五", 1L), (p.Name, p.Version));
            // The edit passes a whole draft without Email, and the stored Email comes back empty,
            // so fields left out of a draft are not kept from the earlier save.
            var e = await db.Cmd.SavePerson(new Person { Id = p.Id, Version = p.Version, Name = "王五", Organization = "华东设计院", Role = "总工" });
            Assert.Equal(("总工", 2L, ""), (e.Role, e.Version, e.Email));
            // PersonName joins the name and the organization with a middle dot.
            Assert.Equal("王五 · 华东设计院", db.Store.PersonName(p.Id));
            // The self row is listed ahead of the person saved here.
            Assert.True(db.Store.People().First().IsSelf);   // the self row, always listed first
        }

        [Fact] public async Task SaveMatterWithParticipant() {
            var p = await db.NewPerson("赵六");
            var m = await db.Cmd.SaveMatter(new Matter { Id = Db.Id(), Title = "采购打印机", Owner = "self", Phase = "询价", Participants = new Dictionary<string, string> { { p.Id, "比价" }, { "self", "负责人" } } });
            // Status starts as active and the given phase is kept.
            Assert.Equal(("active", 1L, "询价"), (m.Status, m.Version, m.Phase));
            Assert.Equal(new Dictionary<string, string> { { p.Id, "比价" } }, m.Participants);   // the owner is not stored as a participant
            // The edit names a new owner and an empty participant map, which clears the stored
            // participants.
            var e = await db.Cmd.SaveMatter(new Matter { Id = m.Id, Version = m.Version, Title = "采购彩色打印机", Owner = p.Id, Participants = new Dictionary<string, string>() });
            Assert.Equal(("采购彩色打印机", p.Id, 2L), (e.Title, e.Owner, e.Version));
            Assert.Empty(e.Participants);
        }

        [Fact] public async Task EndAndReopenMatter() {
            var m = await db.NewMatter("装修");
            var t = await db.Cmd.SaveTask(new Todo { Id = Db.Id(), Title = "量尺寸", MatterId = m.Id });
            // Ending is refused while a task of the matter is not completed, and the message names
            // that task's title.
            var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => db.Cmd.EndMatter(m, true));
            Assert.Contains("量尺寸", ex.Message);
            // Completing the only task is what lets the matter end below.
            await db.Cmd.ChangeStatus(t, "completed", null, null, null);
            m = await db.Cmd.EndMatter(m, true);   // EndMatterClicked
            Assert.Equal("completed", m.Status); Assert.NotNull(m.Completed);
            // A task cannot be added to an ended matter.
            await Assert.ThrowsAsync<InvalidOperationException>(() => db.Cmd.SaveTask(new Todo { Id = Db.Id(), Title = "补充", MatterId = m.Id }));
            // EndMatter with false reopens the matter, restoring active status and clearing
            // Completed.
            m = await db.Cmd.EndMatter(m, false);   // ReopenMatter
            Assert.Equal(("active", null), (m.Status, m.Completed));
        }

        [Fact] public async Task MoveMatterIntoProject() {
            var p = await db.Cmd.SaveProject(new Project { Id = Db.Id(), Title = "新办公室", Owner = "self" });
            var m = await db.NewMatter("网络布线");
            // Moving into a project is an edit, taking the matter from version 1 to 2.
            m = await db.Cmd.MoveMatter(m, p.Id);   // LinkMatter
            Assert.Equal((p.Id, 2L), (m.ProjectId, m.Version));
            var t = await db.Cmd.SaveTask(new Todo { Id = Db.Id(), Title = "买网线", MatterId = m.Id });
            // The task was saved with only a MatterId, yet EffectiveProject resolves the project
            // through its matter and ProjectTasks lists it.
            Assert.Equal(p.Id, db.Store.EffectiveProject(t));
            Assert.Contains(db.Store.ProjectTasks(p.Id), x => x.Id == t.Id);
            // Passing null takes the matter out of its project.
            m = await db.Cmd.MoveMatter(m, null);   // ProjectMenu "移出项目"
            Assert.Null(m.ProjectId);
        }

        [Fact] public async Task FollowMatter() {
            var m = await db.NewMatter("年检");
            // A new matter starts unfollowed, so toggling its current value follows it and saves
            // version 2.
            await db.Cmd.FollowMatter(m, !m.Followed);   // MatterMenu
            var f = db.Store.Matters().Single();
            Assert.Equal((true, 2L), (f.Followed, f.Version));
        }

        [Fact] public async Task SaveAndEndProject() {
            var p = await db.Cmd.SaveProject(new Project { Id = Db.Id(), Title = "搬迁", Owner = "self", Target = "2030-06-30" });
            Assert.Equal(("active", 1L, "2030-06-30"), (p.Status, p.Version, p.Target));
            // Target is omitted from this draft and comes back null, while Followed and the new
            // title are stored.
            p = await db.Cmd.SaveProject(new Project { Id = p.Id, Version = p.Version, Title = "搬迁二期", Owner = "self", Followed = true });
            Assert.Equal(("搬迁二期", true, 2L, null), (p.Title, p.Followed, p.Version, p.Target));
            var m = await db.NewMatter("打包", p.Id);
            // Ending is refused while a matter in the project is still active, and the message
            // names that matter.
            var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => db.Cmd.EndProject(p, true));
            Assert.Contains("事项：打包", ex.Message);
            await db.Cmd.EndMatter(m, true);
            // With its matter ended, the project completes and gets a Completed value.
            p = await db.Cmd.EndProject(p, true);   // CompleteProject
            Assert.Equal("completed", p.Status); Assert.NotNull(p.Completed);
            // An active matter cannot move into a completed project.
            await Assert.ThrowsAsync<InvalidOperationException>(async () => await db.Cmd.MoveMatter(await db.NewMatter("收尾"), p.Id));
        }
    }
}
