using System;
using System.IO;
using System.Threading.Tasks;
namespace Misavex.Tests {
    // One fresh database file in its own temporary folder, joined to ShellCommands as P1Shell does
    // (`new ShellCommands(store)`); the folder is deleted afterwards.
    internal sealed class Db : IDisposable {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "misavex-test-" + Guid.NewGuid().ToString("N"));
        public readonly TaskStore Store;
        public readonly ShellCommands Cmd;
        public Db() { Store = new TaskStore(Path.Combine(Dir, "tasks.db")); Cmd = new ShellCommands(Store); }
        public static string Id() => Guid.NewGuid().ToString("N");
        /// <summary>A stamp the given number of hours from now, in Beijing time as the program stores it.</summary>
        public static string At(double hours) => WorkTime.Stamp(WorkTime.Now.AddHours(hours));
        public Task<Todo> NewTask(string title) => Cmd.Create(Id(), title, "", null, null);
        public Task<Person> NewPerson(string name) => Cmd.SavePerson(new Person { Id = Id(), Name = name });
        public Task<Matter> NewMatter(string title, string project = null) => Cmd.SaveMatter(new Matter { Id = Id(), Title = title, ProjectId = project });
        public string File(string name, int bytes) { var path = Path.Combine(Dir, name); System.IO.File.WriteAllBytes(path, new byte[bytes]); return path; }
        public void Dispose() { Store.Dispose(); try { Directory.Delete(Dir, true); } catch (IOException) { } }
    }
}
