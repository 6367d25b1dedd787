/*
 * Runs the private static seeding method on a fresh database and checks the shape of what it
 * writes: three demo people, one followed matter in a project, five tasks of that matter, one
 * meeting, two quotes, a budget and a contract.
 */
using System.Linq;
using System.Reflection;
using Xunit;

namespace Misavex.Tests {
    public class DemoSeedTests {
        // --demo seeds a fresh database through Program.SeedDemo (Program.cs), as the start does.
        [Fact] public void DemoDataIsSeededWithItsLinks() {
            using (var db = new Db()) {
                // SeedDemo is non-public and static, so it is found by reflection and invoked with
                // a null target and the store as its only argument.
                typeof(Program).GetMethod("SeedDemo", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { db.Store });
                Assert.Equal(new[] { "demo-chen", "demo-lin", "demo-zhou" }, db.Store.People().Where(p => p.Id.StartsWith("demo-")).Select(p => p.Id).OrderBy(x => x));
                var matter = Assert.Single(db.Store.Matters());
                Assert.Equal("demo-project", matter.ProjectId);
                Assert.True(matter.Followed);
                Assert.Equal(5, db.Store.All().Count(t => t.MatterId == matter.Id));
                Assert.Equal(3, db.Store.All().Count(t => t.Status == "waiting"));
                var meeting = Assert.Single(db.Store.Meetings());
                Assert.Contains("demo-5", meeting.TaskIds);
                Assert.Contains(matter.Id, meeting.MatterIds);
                Assert.Equal(2, db.Store.Records<Quote>().Count);
                Assert.Single(db.Store.Records<Budget>());
                Assert.Single(db.Store.Records<Contract>());
            }
        }
    }
}
