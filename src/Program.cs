/*
 * Startup entry point. It fixes the thread culture and resolves the database path, which by
 * default sits two folders above the executable, is switched to a demo folder by --demo, and can
 * be overridden with --data. It then holds a session-local named mutex derived from that path, so
 * each database is open in only one process at a time. Next it opens the TaskStore, seeds demo
 * data only into a database file that did not exist yet, and runs the WPF application on the shell
 * window. Any startup exception is written to a diagnostic file and shown in a dialog, and the
 * method returns 1.
 */
using System; using System.IO; using System.Diagnostics; using System.Windows; using System.Linq; using System.Globalization; using System.Security.Cryptography; using System.Text; using System.Threading;

namespace Misavex {
    public static class Program {
        [STAThread] public static int Main(string[] args) {
            // 中文副本在简体中文与英文 Windows 上都必须使用同一套文字基准，不能随系统语言漂移。
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.GetCultureInfo("zh-CN");
            CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.GetCultureInfo("zh-CN");
            // Root is two directory levels above the executable's directory; the default data
            // folders and the diagnostic file are placed under it.
            var root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", ".."));
            bool demo = args.Contains("--demo");
            var dataPath = Path.Combine(root, "data", demo ? "demo-p4" : "work", "tasks.db");
            // The loop stops one short of the end so that args[i+1] always exists. A trailing
            // "--data" with no value is ignored, and if the flag is repeated, the last one wins.
            for (int i=0;i<args.Length-1;i++) if (args[i] == "--data") dataPath = Path.GetFullPath(args[i+1]);
            string name;
            bool createdMutex;
            try {
                // The mutex name is the SHA-256 hex of the lower-cased full path. Paths that
                // differ only in letter case share one mutex, and the name has a fixed length with
                // no path separators.
                using (SHA256 hash = SHA256.Create()) name = BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(dataPath.ToLowerInvariant()))).Replace("-", "");
                using (var mutex = new Mutex(true, @"Local\LandetroMisavex-" + name, out createdMutex)) {
                    // A second launch on the same path returns 0 here, before any file is touched.
                    if (!createdMutex) { DotoDialog.Show("这个工作空间已经打开，请切换到现有的「FlowySpace」窗口。", "FlowySpace", MessageBoxButton.OK, MessageBoxImage.Information); return 0; }
                    try {
                        // 只有通过同一实例检查后才改动磁盘；重复启动不得先猜测并覆盖另一个竞争的数据库创建。
                        bool fresh = !File.Exists(dataPath);
                        using (var store = new TaskStore(dataPath, false)) {
                            // Only values from 1 to 1024 are accepted; for example, 50 becomes
                            // 52,428,800 bytes. Anything else leaves the store's own default in
                            // place.
                            int configuredLimit; if (int.TryParse(System.Configuration.ConfigurationManager.AppSettings["UploadLimitMiB"], out configuredLimit) && configuredLimit > 0 && configuredLimit <= 1024) store.UploadLimitBytes = configuredLimit * 1024L * 1024L;
                            if (demo) { if (fresh) SeedDemo(store);}
                            // app.Run blocks until the main window closes, and its result becomes
                            // the exit code; only then are the store and the mutex released.
                            var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose }; var shell = new P1Shell(store, demo, dataPath); return app.Run(shell.Window);
                        }
                    } finally { mutex.ReleaseMutex(); }
                }
            } catch (Exception ex) {
                // The diagnostic path always sits under root, whatever --data or --demo selected.
                var diag = Path.Combine(root, "work", "p4-tests", "startup-error.txt");
                // A failure to write the diagnostic is swallowed so that the error dialog is still
                // shown.
                try { Directory.CreateDirectory(Path.GetDirectoryName(diag)); File.WriteAllText(diag, ex.ToString(), Encoding.UTF8); } catch {}
                DotoDialog.Show("客户端未能正常启动，现有数据没有被重置。\n\n" + ex.Message + "\n\n诊断记录：" + diag, "FlowySpace · 启动失败", MessageBoxButton.OK, MessageBoxImage.Error); return 1;
            }
        }
        /// <summary>
        /// Writes a fixed set of records with fixed ids. The project is saved before the matter
        /// refers to it through ProjectId. Amounts are in cents, so the budget of 1500000 displays
        /// as ¥15,000.00.
        /// </summary>
        private static void SeedDemo(TaskStore store) {
            DateTime today = WorkTime.Now.Date;
            store.SavePerson(new Person { Id="demo-lin", Name="林悦", Organization="示例同事", Description="示例：负责现场协调，参与前台大屏事项。" });
            store.SavePerson(new Person { Id="demo-chen", Name="陈先生", Organization="示例供应商 A" });
            store.SavePerson(new Person { Id="demo-zhou", Name="周先生", Organization="示例供应商 B" });
            var matter = new Matter { Id="demo-screen", Title="前台大屏", Description="示例：梳理屏幕与墙面改造范围，分别收集供应商资料后整理汇报。", Phase="收集方案" };
            matter.Participants["demo-lin"] = "现场协助";
            store.SaveProject(new Project { Id="demo-project", Title="办公空间改造", Description="示例：统筹前台大屏与墙面改造事项。", Followed=true }); matter.ProjectId="demo-project"; matter.Followed=true; store.SaveMatter(matter);
            store.SaveTask(new Todo { Id="demo-1", Title="整理现场尺寸与照片", MatterId=matter.Id, Planned=WorkTime.Date(today), PlannedTime="16:00" });
            // Follow-up times are offsets from midnight of WorkTime's current date: 23:00 today
            // here, and 11:00 tomorrow for demo-3.
            store.SaveTask(new Todo { Id="demo-2", Title="收集陈先生完整报价", MatterId=matter.Id, Status="waiting", WaitingPerson="demo-chen", FollowAt=WorkTime.Stamp(today.AddHours(23)) });
            store.SaveTask(new Todo { Id="demo-3", Title="收集周先生完整报价", MatterId=matter.Id, Status="waiting", WaitingPerson="demo-zhou", FollowAt=WorkTime.Stamp(today.AddDays(1).AddHours(11)) });
            store.SaveTask(new Todo { Id="demo-4", Title="确认墙面改造范围", MatterId=matter.Id, Owner="demo-lin", Status="waiting", WaitingPerson="demo-lin", FollowAt=WorkTime.Stamp(today.AddHours(23)) });
            store.SaveTask(new Todo { Id="demo-5", Title="整理方案对比与汇报要点", MatterId=matter.Id, Planned=WorkTime.Date(today.AddDays(1)) });
            // The meeting returned by SaveMeeting, not the object passed in, is the one linked to
            // task demo-5, which must already be saved for Find to return it.
            var meeting = store.SaveMeeting(new Meeting { Id="demo-meeting", Title="大屏与墙面方案沟通", Start=WorkTime.Stamp(today.AddHours(10)), End=WorkTime.Stamp(today.AddHours(11)), Location="示例会议室", Status="recorded", Minutes="分别收集屏幕供应与墙面改造资料，汇总后再提交领导决定。", Decisions="本次仅确认资料收集分工，尚未选定供应商。", Attendees=new System.Collections.Generic.HashSet<string>{"self","demo-lin","demo-chen"}, MatterIds=new System.Collections.Generic.HashSet<string>{matter.Id} }); store.LinkMeetingTask(meeting, store.Find("demo-5"), true);
            store.SaveBudget(new Budget { MatterId=matter.Id, Amount=1500000, Notes="虚构示例预算，仅供体验。" });
            store.SaveQuote(new Quote { MatterId=matter.Id, Title="示例 A · 屏幕及安装", Supplier="demo-chen", Date=WorkTime.Date(today), Basis="含税、含运费", Lines=new System.Collections.Generic.List<QuoteLine>{ new QuoteLine{Name="屏幕设备",Amount=1000000}, new QuoteLine{Name="安装",Amount=200000} }, Advantages="示例：安装已包含，墙面改造需另行明确。" });
            // The install line has no amount, so this quote is not Complete and its Subtotal
            // counts only the 1100000 of the screen line.
            store.SaveQuote(new Quote { MatterId=matter.Id, Title="示例 B · 安装费待补", Supplier="demo-zhou", Date=WorkTime.Date(today), Basis="税费与运费尚待确认", Lines=new System.Collections.Generic.List<QuoteLine>{ new QuoteLine{Name="屏幕设备",Amount=1100000}, new QuoteLine{Name="安装"} }, Advantages="示例：尚不能比较完整总价。" });
            store.SaveContract(new Contract { MatterId=matter.Id, Title="示例供货合同 · 草稿待补", Counterparty="demo-chen", Notes="虚构示例，无签署、付款或真实合同资料。" });
        }
    }
}
