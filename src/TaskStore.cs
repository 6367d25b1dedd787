/*
 * Keeps a local SQLite workspace of tasks, people, matters, projects, meetings, reminders and a
 * JSON-bodied ledger of assets, quotes, contracts, decisions, payments and refunds, calling
 * winsqlite3 directly through P/Invoke. Every query goes through Prepare, which binds each
 * argument as UTF-8 text or NULL, and then through Rows or Execute, which step and finalize the
 * statement; readers hand back strings that callers parse. Writes run inside Atomic, a BEGIN
 * IMMEDIATE transaction, and most saves use a version column for optimistic concurrency: version 0
 * asks to create, and a mismatch raises Conflict. The constructor builds and upgrades the schema
 * on writable opens, and ProjectCloud replaces the tables with a cloud snapshot and then sets
 * CloudProjectionReadOnly, which makes Execute refuse all further statements.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Misavex.Cloud;
namespace Misavex {
/// <summary>
/// Holds one native connection in db for its whole life, and every member uses that handle. Nothing
/// here synchronizes callers, so two threads using one instance share a single transaction state on
/// the connection; BEGIN, COMMIT and ROLLBACK from Atomic apply to whatever else is running on it.
/// </summary>
public sealed class TaskStore : IDisposable {
    /// <summary>
    /// Each import binds the winsqlite3 build of SQLite with the Cdecl convention; text goes in as
    /// NUL-terminated UTF-8 byte arrays from Utf8 and comes back as raw pointers read by ReadUtf8.
    /// </summary>
    [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
    static extern int sqlite3_open_v2(byte[] filename, out IntPtr db, int flags, IntPtr vfs);
    [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
    static extern int sqlite3_close_v2(IntPtr db);
    [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
    static extern int sqlite3_busy_timeout(IntPtr db, int ms);
    [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
    static extern IntPtr sqlite3_errmsg(IntPtr db);
    [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
    static extern int sqlite3_prepare_v2(IntPtr db, byte[] sql, int n, out IntPtr statement, IntPtr tail);
    [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
    static extern int sqlite3_step(IntPtr statement);
    [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
    static extern int sqlite3_finalize(IntPtr statement);
    [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
    static extern int sqlite3_bind_text(IntPtr statement, int index, byte[] value, int bytes, IntPtr destructor);
    [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
    static extern int sqlite3_bind_null(IntPtr statement, int index);
    [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
    static extern IntPtr sqlite3_column_text(IntPtr statement, int column);
    [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
    static extern long sqlite3_column_int64(IntPtr statement, int column);
    [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
    static extern int sqlite3_changes(IntPtr db);
    [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
    static extern int sqlite3_column_count(IntPtr statement);
    /// <summary>
    /// The value -1 is SQLITE_TRANSIENT, which tells sqlite3_bind_text to copy the bytes during the
    /// call, so the managed array built by Utf8 can be collected straight after binding.
    /// </summary>
    static readonly IntPtr Transient = new IntPtr(-1);
    /// <summary>
    /// Native connection handle; it is IntPtr.Zero before a successful open and after Dispose,
    /// which is how Dispose knows there is nothing to close.
    /// </summary>
    IntPtr db;
    public readonly string DatabasePath;
    /// <summary>
    /// When set, AssetPath resolves managed assets inside this folder by content hash and extension
    /// instead of under the local files folder next to the database.
    /// </summary>
    internal string CloudAssetDirectory;
    /// <summary>
    /// When set, AssetPath refuses local-path assets whose SourceDevice differs from this value,
    /// since such a path names a file on a different machine.
    /// </summary>
    internal string CloudDeviceId;
    /// <summary>
    /// While true, Execute throws before touching the database, so every write and every Atomic
    /// call fails, but Rows-based reads still work. ProjectCloud clears it for its own writes and
    /// sets it again in a finally block.
    /// </summary>
    internal bool CloudProjectionReadOnly;
    /// <summary>
    /// Appends a NUL before encoding so SQLite sees a C string; for example "ab" becomes three
    /// bytes ending in zero. Prepare passes the byte count without that terminator to
    /// sqlite3_bind_text.
    /// </summary>
    static byte[] Utf8(string value) { return Encoding.UTF8.GetBytes(value + "\0"); }
    /// <summary>
    /// Finds the string length by scanning for the terminating zero byte, then copies and decodes
    /// that many bytes. A null pointer, which SQLite returns for a NULL column, yields null rather
    /// than an empty string, so callers can tell the two apart.
    /// </summary>
    static string ReadUtf8(IntPtr ptr) {
        if (ptr == IntPtr.Zero) return null;
        int n = 0;
        while (Marshal.ReadByte(ptr, n) != 0) n++;
        byte[] bytes = new byte[n]; Marshal.Copy(ptr, bytes, 0, n); return Encoding.UTF8.GetString(bytes);
    }
    /// <summary>
    /// Turns the connection's latest error text into an IOException, picking a fixed message when
    /// the text contains "locked", "busy" or "readonly" and otherwise appending the raw text. It
    /// must be called before any further call on db, because the next call can replace that
    /// message.
    /// </summary>
    Exception Error() {
        string m = ReadUtf8(sqlite3_errmsg(db)) ?? "unknown";
        if (m.Contains("locked") || m.Contains("busy")) return new IOException("数据正在被其他操作使用，请稍后重试；输入内容已保留。");
        if (m.Contains("readonly")) return new IOException("保存位置不可写，请检查文件权限；输入内容已保留。");
        return new IOException("本机数据读写失败，请保留当前内容并检查数据目录。详情：" + m);
    }
    /// <summary>
    /// Serializer for ledger bodies and for Clone; MaxJsonLength of four million characters bounds
    /// how large a single record body can be read or written.
    /// </summary>
    readonly System.Web.Script.Serialization.JavaScriptSerializer json=new System.Web.Script.Serialization.JavaScriptSerializer{MaxJsonLength=4000000};
    /// <summary>
    /// 52428800 is 50 × 1024 × 1024 bytes. ImportAsset compares its running byte count against it
    /// and shows it in the error as UploadLimitBytes/1024/1024, which gives 50 for this default.
    /// </summary>
    public long UploadLimitBytes=52428800;
    public TaskStore(string path, bool readOnly=false) {
        // The literal ":memory:" is kept as is so SQLite opens an in-memory database; any other
        // path is made absolute so AssetDirectory, derived from it, points at a fixed folder.
        DatabasePath=path==":memory:"?path:Path.GetFullPath(path);
        // Only writable opens create the parent folder, since sqlite3_open_v2 cannot create the
        // file inside a folder that does not exist.
        if(!readOnly && path!=":memory:") Directory.CreateDirectory(Path.GetDirectoryName(DatabasePath));
        // The | binds tighter than ?:, so a writable open gets 0x0006|0x10000 = 0x10006
        // (read-write, create, full mutex) while a read-only open gets 0x0001 alone.
        int flags=readOnly?0x0001:0x0006|0x10000;
        // SQLite can hand back a connection handle even when the open fails, which is why the
        // failure branch still calls Dispose to close it.
        int r=sqlite3_open_v2(Utf8(DatabasePath),out db,flags,IntPtr.Zero);
        if(r!=0) {
            // The error text is read first because Dispose closes the handle the message belongs
            // to.
            Exception open=Error();
            Dispose();
            throw open;
        }
        try {
        // SQLite retries a locked database for up to 1500 ms before failing with SQLITE_BUSY,
        // which Error then maps to its busy message.
        sqlite3_busy_timeout(db,1500);
        if(!readOnly) {
            Execute("PRAGMA journal_mode=WAL");
            Execute("PRAGMA synchronous=FULL");
            // Base task columns only; the CHECK constraints match Validate, with a trimmed title
            // of 1 to 200 characters, notes up to 20000, and done limited to 0 or 1. Every later
            // task column is added by the upgrade methods.
            Execute(@"CREATE TABLE IF NOT EXISTS tasks (
                        id TEXT PRIMARY KEY, title TEXT NOT NULL CHECK(length(trim(title)) BETWEEN 1 AND 200),
                        notes TEXT NOT NULL DEFAULT '' CHECK(length(notes)<=20000), planned TEXT, due TEXT,
                        done INTEGER NOT NULL DEFAULT 0 CHECK(done IN (0,1)), version INTEGER NOT NULL DEFAULT 1,
                        created TEXT NOT NULL, updated TEXT NOT NULL, completed TEXT)");
            // The upgrades must run in this order because each builds on the one before.
            // UpgradeProjectsMeetings calls People(), which needs the updated column added in
            // UpgradeTaskTracking, and it backfills from task_changes, which UpgradeTaskTracking
            // creates. UpgradeReminderSettings alters the reminders table that UpgradeTaskTracking
            // creates. Each
            // upgrade only adds what is missing, so running all of them on every writable open
            // leaves an up-to-date file unchanged.
            UpgradeTaskTracking();
            UpgradeProjectsMeetings();
            UpgradeLedger();
            UpgradeReminderSettings();
        }
        }catch{Dispose();throw;}
    }
    /// <summary>
    /// Compiles sql, with length -1 so SQLite reads up to the terminator, and binds args to
    /// parameters 1..n in order, null as SQL NULL and everything else as text. On any failure the
    /// statement is finalized before rethrowing, so the caller owns the handle only on success and
    /// must finalize it. Because all values bind as text, an INTEGER column converts a numeric
    /// string such as "3" by type affinity.
    /// </summary>
    IntPtr Prepare(string sql, params string[] args) {
        IntPtr p; if(sqlite3_prepare_v2(db,Utf8(sql),-1,out p,IntPtr.Zero)!=0) throw Error();
        try { for(int i=0;i<args.Length;i++) { int rc=args[i]==null?sqlite3_bind_null(p,i+1):sqlite3_bind_text(p,i+1,Utf8(args[i]),Encoding.UTF8.GetByteCount(args[i]),Transient); if(rc!=0) throw Error(); } return p; }
        catch { sqlite3_finalize(p); throw; }
    }
    /// <summary>
    /// Steps the statement until it stops returning SQLITE_ROW (100), discarding any rows, and
    /// requires SQLITE_DONE (101). The result is sqlite3_changes, the number of rows touched by the
    /// latest INSERT, UPDATE or DELETE, and it is only meaningful after those; callers compare it
    /// with 1 to detect a version mismatch.
    /// </summary>
    int Execute(string sql, params string[] args) {
        // This guard also blocks the BEGIN, COMMIT and ROLLBACK issued by Atomic, so even methods
        // that only read inside Atomic fail during a read-only projection.
        if(CloudProjectionReadOnly) throw new InvalidOperationException("此功能尚未接入云端，请继续在本机正式版使用。云端缓存不会被修改。");
        IntPtr p=Prepare(sql,args); try { int r; do r=sqlite3_step(p); while(r==100); if(r!=101) throw Error(); return sqlite3_changes(db); }
        finally { sqlite3_finalize(p); }
    }
    /// <summary>
    /// Reads the base columns newest first, with id breaking ties, and lets Enrich fill the columns
    /// added by upgrades using separate queries; done becomes true for any non-zero value.
    /// </summary>
    public List<Todo> All() {
        var list=new List<Todo>(); IntPtr p=Prepare("SELECT id,title,notes,planned,due,done,version,created,updated,completed FROM tasks ORDER BY created DESC,id");
        try { int r; while((r=sqlite3_step(p))==100) list.Add(new Todo{
            Id=ReadUtf8(sqlite3_column_text(p,0)),Title=ReadUtf8(sqlite3_column_text(p,1)),Notes=ReadUtf8(sqlite3_column_text(p,2)),
            Planned=ReadUtf8(sqlite3_column_text(p,3)),Due=ReadUtf8(sqlite3_column_text(p,4)),Done=sqlite3_column_int64(p,5)!=0,
            Version=sqlite3_column_int64(p,6),Created=ReadUtf8(sqlite3_column_text(p,7)),Updated=ReadUtf8(sqlite3_column_text(p,8)),Completed=ReadUtf8(sqlite3_column_text(p,9))});
            // Once the loop ends, any code other than SQLITE_DONE is an error; the finally block
            // finalizes the statement on both the success path and the error path.
            if(r!=101) throw Error(); } finally { sqlite3_finalize(p); }
        Enrich(list);
        return list;
    }
    /// <summary>
    /// Loads and enriches every task and then searches the list, so the cost grows with the table;
    /// it returns null when the id is absent.
    /// </summary>
    public Todo Find(string id) { return All().Find(x=>x.Id==id); }
    /// <summary>
    /// Shared by tasks, matters, projects and ValidDate. The title must have non-blank text of at
    /// most 200 characters after trimming, null notes count as empty, and each date must be null or
    /// exactly yyyy-MM-dd in the invariant culture, so a month written with one digit is rejected.
    /// </summary>
    static void Validate(string title, string notes, string planned, string due) {
        if(string.IsNullOrWhiteSpace(title)||title.Trim().Length>200) throw new ArgumentException("请填写1～200字的待办标题。");
        if((notes??"").Length>20000) throw new ArgumentException("补充说明最多20,000字。");
        DateTime d;
        foreach(var date in new[]{planned,due}) if(date!=null&&!DateTime.TryParseExact(date,"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out d)) throw new ArgumentException("日期格式不正确，请重新选择日期。");
    }
    /// <summary>
    /// Builds a new draft and sends it through SaveTask, so the create path, the owner and status
    /// checks and the idempotent repeat handling all apply.
    /// </summary>
    public Todo Create(string id,string title,string notes,string planned,string due){
        return SaveTask(new Todo{Id=id,Title=title,Notes=notes,Planned=planned,Due=due});
    }
    /// <summary>
    /// Works on a copy so the caller's object stays unchanged and the copy keeps original.Version
    /// for the conflict check. Clearing a date also clears its time, because TimePart rejects a
    /// time without a date.
    /// </summary>
    public Todo Update(Todo original,string title,string notes,string planned,string due){
        var d=original.Copy();d.Title=title;d.Notes=notes;d.Planned=planned;d.Due=due;
        if(planned==null)d.PlannedTime=null;if(due==null)d.DueTime=null;
        return SaveTask(d);
    }
    public Todo SetDone(Todo original,bool done){return ChangeStatus(original,done?"completed":"todo",null,null,null);}
    public void Dispose() { if(db!=IntPtr.Zero){sqlite3_close_v2(db);db=IntPtr.Zero;} }
    /// <summary>
    /// Returns every column of every row as a string or null. sqlite3_column_text renders integers
    /// as decimal text, which is why callers use long.Parse, int.Parse or compare with "1". It does
    /// not pass through Execute, so reads still work during a read-only projection.
    /// </summary>
    List<string[]> Rows(string sql,params string[] args){var list=new List<string[]>();IntPtr p=Prepare(sql,args);try{int r;while((r=sqlite3_step(p))==100){int c=sqlite3_column_count(p);var row=new string[c];for(int i=0;i<c;i++)row[i]=ReadUtf8(sqlite3_column_text(p,i));list.Add(row);}if(r!=101)throw Error();}finally{sqlite3_finalize(p);}return list;}
    /// <summary>
    /// BEGIN IMMEDIATE takes the write lock at the start, so the checks fn makes before writing
    /// cannot be outdated by another connection before COMMIT. On any exception it rolls back and
    /// swallows rollback errors so the original exception surfaces. SQLite rejects a BEGIN inside
    /// an open transaction, so nested helpers such as SaveTaskCore, SaveMeetingCore, WriteRecord
    /// and LinkAssetCore are called without Atomic.
    /// </summary>
    T Atomic<T>(Func<T> fn){Execute("BEGIN IMMEDIATE");try{var value=fn();Execute("COMMIT");return value;}catch{try{Execute("ROLLBACK");}catch{}throw;}}
    /// <summary>
    /// Reads the current tasks columns once, then adds each one that is missing with its default.
    /// The column set is captured before any ALTER, which the status backfill below depends on.
    /// </summary>
    void UpgradeTaskTracking(){Atomic(()=>{
        var cols=new HashSet<string>(Rows("PRAGMA table_info(tasks)").Select(r=>r[1]));
        foreach(var column in new Dictionary<string,string>{
            {"status","TEXT NOT NULL DEFAULT 'todo'"},{"owner","TEXT NOT NULL DEFAULT 'self'"},{"matter_id","TEXT"},
            {"waiting_person","TEXT"},{"follow_at","TEXT"},{"reminder_at","TEXT"},{"planned_time","TEXT"},{"planned_minutes","INTEGER NOT NULL DEFAULT 0"},{"due_time","TEXT"},
            {"schedule_revision","INTEGER NOT NULL DEFAULT 1"},{"previous_status","TEXT"},{"previous_waiting","TEXT"},
            {"previous_follow","TEXT"},{"cancel_reason","TEXT"},{"cancelled","TEXT"}})
            if(!cols.Contains(column.Key)) Execute("ALTER TABLE tasks ADD COLUMN "+column.Key+" "+column.Value);
        if(!cols.Contains("status")) Execute("UPDATE tasks SET status=CASE WHEN done=1 THEN 'completed' ELSE 'todo' END");
        Execute("CREATE TABLE IF NOT EXISTS people(id TEXT PRIMARY KEY,name TEXT NOT NULL,organization TEXT,department TEXT,role TEXT,description TEXT,phone TEXT,email TEXT,is_self INTEGER NOT NULL DEFAULT 0,version INTEGER NOT NULL DEFAULT 1)");
        // Adds the updated column to people tables created before it existed; CREATE TABLE IF NOT
        // EXISTS leaves such an older table unchanged.
        if(!Rows("PRAGMA table_info(people)").Any(r=>r[1]=="updated")) Execute("ALTER TABLE people ADD COLUMN updated TEXT");
        // A partial unique index on rows where is_self=1 allows at most one self person, while
        // rows with 0 are unrestricted.
        Execute("CREATE UNIQUE INDEX IF NOT EXISTS one_self ON people(is_self) WHERE is_self=1");
        // Seeds the self person with id 'self', which matches the default of tasks.owner; OR
        // IGNORE keeps an existing row and its edits untouched on every later open.
        Execute("INSERT OR IGNORE INTO people(id,name,is_self) VALUES('self','Robin',1)");
        Execute("CREATE TABLE IF NOT EXISTS matters(id TEXT PRIMARY KEY,title TEXT NOT NULL,description TEXT,owner TEXT NOT NULL,phase TEXT,due TEXT,due_time TEXT,status TEXT NOT NULL,completed TEXT,version INTEGER NOT NULL DEFAULT 1,updated TEXT NOT NULL)");
        Execute("CREATE TABLE IF NOT EXISTS participants(kind TEXT NOT NULL,record_id TEXT NOT NULL,person_id TEXT NOT NULL,note TEXT,PRIMARY KEY(kind,record_id,person_id))");
        Execute("CREATE TABLE IF NOT EXISTS task_changes(id TEXT PRIMARY KEY,task_id TEXT NOT NULL,changed TEXT NOT NULL,from_status TEXT,to_status TEXT,old_person TEXT,new_person TEXT,old_follow TEXT,new_follow TEXT,reason TEXT,follow_id TEXT)");
        Execute("CREATE TABLE IF NOT EXISTS followups(id TEXT PRIMARY KEY,task_id TEXT NOT NULL,person_id TEXT,person_name TEXT NOT NULL,occurred TEXT NOT NULL,recorded TEXT NOT NULL,content TEXT NOT NULL,outcome TEXT NOT NULL,next_at TEXT,reverted TEXT,version INTEGER NOT NULL DEFAULT 1)");
        Execute("CREATE TABLE IF NOT EXISTS followup_corrections(id TEXT PRIMARY KEY,follow_id TEXT NOT NULL,old_content TEXT NOT NULL,new_content TEXT NOT NULL,reason TEXT NOT NULL,changed TEXT NOT NULL)");
        Execute("CREATE TABLE IF NOT EXISTS matter_changes(id TEXT PRIMARY KEY,matter_id TEXT NOT NULL,status TEXT NOT NULL,changed TEXT NOT NULL)");
        // The UNIQUE constraint allows one reminder per task, schedule revision and kind.
        // SaveTaskCore and RecoverReminders insert with OR IGNORE against it, so re-saving an
        // unchanged schedule adds nothing.
        Execute("CREATE TABLE IF NOT EXISTS reminders(id TEXT PRIMARY KEY,task_id TEXT NOT NULL,revision INTEGER NOT NULL,kind TEXT NOT NULL,due TEXT NOT NULL,state TEXT NOT NULL,snoozed TEXT,UNIQUE(task_id,revision,kind))");
        return true;});
    }
    /// <summary>
    /// Maps person id to note for one record; a null note becomes an empty string.
    /// </summary>
    Dictionary<string,string> Participants(string kind,string id){
        return Rows("SELECT person_id,note FROM participants WHERE kind=? AND record_id=?",kind,id).ToDictionary(r=>r[0],r=>r[1]??"");
    }
    /// <summary>
    /// Replaces the whole participant set by deleting and reinserting. The owner is skipped, so an
    /// owner never appears as a participant. Each person must exist and each note is limited to 200
    /// characters; if one fails midway, the caller's surrounding transaction undoes the delete.
    /// </summary>
    void SaveParticipants(string kind,string id,string owner,Dictionary<string,string> people){
        Execute("DELETE FROM participants WHERE kind=? AND record_id=?",kind,id);
        foreach(var p in people){if(p.Key==owner) continue;RequirePerson(p.Key);Text(p.Value,200,"参与角色备注");
            Execute("INSERT INTO participants(kind,record_id,person_id,note) VALUES(?,?,?,?)",kind,id,p.Key,p.Value);}
    }
    /// <summary>
    /// Fills the fields All does not select, using one more full scan of tasks matched by id; rows
    /// for ids not in items are ignored. Task participants are attached last from one query over
    /// kind 'task'.
    /// </summary>
    void Enrich(List<Todo> items){
        EnrichProjectMeetingLinks(items);
        var by=items.ToDictionary(t=>t.Id);
        foreach(var r in Rows("SELECT id,status,owner,matter_id,waiting_person,follow_at,reminder_at,planned_time,due_time,schedule_revision,previous_status,previous_waiting,previous_follow,cancel_reason,cancelled,planned_minutes FROM tasks")){
            Todo todo;
            if(by.TryGetValue(r[0],out todo)){
                todo.Status=r[1];todo.Owner=r[2];todo.MatterId=r[3];todo.WaitingPerson=r[4];todo.FollowAt=r[5];
                todo.ReminderAt=r[6];todo.PlannedTime=r[7];todo.DueTime=r[8];
                // schedule_revision is NOT NULL with default 1 and planned_minutes is NOT NULL
                // with default 0 after the upgrade, so these parses never see null.
                todo.ScheduleRevision=long.Parse(r[9]);
                todo.PreviousStatus=r[10];todo.PreviousWaiting=r[11];todo.PreviousFollow=r[12];
                todo.CancelReason=r[13];todo.Cancelled=r[14];
                todo.PlannedMinutes=int.Parse(r[15]);
            }
        }
        foreach(var r in Rows("SELECT record_id,person_id,note FROM participants WHERE kind='task'"))
            if(by.TryGetValue(r[0],out Todo todo))todo.Participants[r[1]]=r[2]??"";
    }
    /// <summary>
    /// Length is counted in UTF-16 characters and null counts as zero. With required set, null or
    /// blank text fails as well; the same message serves both cases.
    /// </summary>
    static void Text(string value,int max,string label,bool required=false){
        if((required&&string.IsNullOrWhiteSpace(value))||(value??"").Length>max)throw new ArgumentException(label+(required?"必填，":"")+"最多"+max+"字。");
    }
    /// <summary>
    /// A null time always passes. Otherwise the date must be present and the time exactly two-digit
    /// 24-hour HH:mm, so "09:30" passes and "9:30" fails.
    /// </summary>
    static void TimePart(string date,string time){if(time!=null){DateTime d;if(date==null||!DateTime.TryParseExact(time,"HH:mm",CultureInfo.InvariantCulture,DateTimeStyles.None,out d))throw new ArgumentException("时刻须为 HH:mm，并填写对应日期。");}}
    /// <summary>
    /// A null id fails without a query; otherwise the person must exist. Each call runs its own
    /// query.
    /// </summary>
    void RequirePerson(string id){if(id==null||!Rows("SELECT id FROM people WHERE id=?",id).Any())throw new ArgumentException("请选择有效人员；可以先新建人员。");}
    /// <summary>
    /// Orders the self person first (is_self DESC), then by name, organization and id, and turns
    /// null optional fields into empty strings.
    /// </summary>
    public List<Person> People(){return Rows("SELECT id,name,organization,department,role,description,phone,email,is_self,version,updated FROM people ORDER BY is_self DESC,name,organization,id").Select(r=>new Person{Id=r[0],Name=r[1],Organization=r[2]??"",Department=r[3]??"",Role=r[4]??"",
            Description=r[5]??"",Phone=r[6]??"",Email=r[7]??"",IsSelf=r[8]=="1",Version=long.Parse(r[9]),Updated=r[10]}).ToList();}
    /// <summary>
    /// Checks lengths before opening a transaction. The email pattern only asks for non-blank text,
    /// an @, and a dot in the domain part, and a blank email skips the check.
    /// </summary>
    public Person SavePerson(Person p){
        Text(p.Name,100,"姓名",true);Text(p.Description,20000,"人物说明");
        foreach(var field in new[]{p.Organization,p.Department,p.Role,p.Phone,p.Email})Text(field,200,"资料字段");
        if(!string.IsNullOrWhiteSpace(p.Email)&&!Regex.IsMatch(p.Email,@"^[^\s@]+@[^\s@]+\.[^\s@]+$"))throw new ArgumentException("邮箱格式不正确，请检查后保存。");
        return Atomic(()=>{
            // Version 0 uses INSERT OR IGNORE, so creating the same id twice leaves the first row
            // untouched and returns it. Any other version updates only when the stored version
            // matches, and zero rows changed means someone else saved first.
            if(p.Version==0)Execute("INSERT OR IGNORE INTO people(id,name,organization,department,role,description,phone,email,updated) VALUES(?,?,?,?,?,?,?,?,?)",
                p.Id,p.Name.Trim(),p.Organization,p.Department,p.Role,p.Description,p.Phone,p.Email,DateTime.UtcNow.ToString("o"));
            else if(Execute("UPDATE people SET name=?,organization=?,department=?,role=?,description=?,phone=?,email=?,updated=?,version=version+1 WHERE id=? AND version=?",
                p.Name.Trim(),p.Organization,p.Department,p.Role,p.Description,p.Phone,p.Email,DateTime.UtcNow.ToString("o"),p.Id,p.Version.ToString())!=1)throw Conflict();
            // Reads the row back so the caller gets the new version and timestamp; Single throws
            // if the row is gone.
            return People().Single(x=>x.Id==p.Id);});
    }
    /// <summary>
    /// The single exception used across all version mismatches, so callers can handle every
    /// conflict the same way.
    /// </summary>
    static Exception Conflict(){return new InvalidOperationException("这条记录已被更新。当前输入已保留，请取消后重新打开再编辑。");}
    /// <summary>
    /// Loads all people for one lookup; an unknown or null id yields a fixed placeholder instead of
    /// throwing.
    /// </summary>
    public string PersonName(string id){var p=People().Find(x=>x.Id==id);return p==null?"未关联":p.Display;}
    /// <summary>
    /// Each matter row triggers one more query for its participants; an updated string sorts most
    /// recent first when the stored timestamps share one format, and followed is true only for "1".
    /// </summary>
    public List<Matter> Matters(){return Rows("SELECT id,title,description,owner,phase,due,due_time,status,completed,version,project_id,followed,updated FROM matters ORDER BY updated DESC,id").Select(r=>new Matter{
        Id=r[0],Title=r[1],Description=r[2]??"",Owner=r[3],Phase=r[4]??"",Due=r[5],DueTime=r[6],Status=r[7],Completed=r[8],Version=long.Parse(r[9]),ProjectId=r[10],Followed=r[11]=="1",Updated=r[12],
        Participants=Participants("matter",r[0])}).ToList();}
    /// <summary>
    /// Reuses Validate with the description in the notes slot and the due date in the due slot; the
    /// phase is limited to 200 characters and a due time requires a due date.
    /// </summary>
    public Matter SaveMatter(Matter m){
        Validate(m.Title,m.Description,null,m.Due);Text(m.Phase,200,"阶段");TimePart(m.Due,m.DueTime);
        // The owner is checked inside the transaction so it cannot be deleted between check and
        // write. Version 0 for an existing id returns the stored matter unchanged, which makes a
        // repeated create harmless.
        return Atomic(()=>{RequirePerson(m.Owner);var current=Matters().Find(x=>x.Id==m.Id);if(current!=null&&m.Version==0)return current;
            // A new matter or an active one needs an active project, while an ended matter may
            // keep pointing at an ended project; a null project id passes.
            RequireProject(m.ProjectId,current==null||current.Status=="active");
            // New matters always start active. Participants are written only when none exist yet,
            // so a create that inserts nothing cannot replace an earlier set.
            if(m.Version==0){Execute("INSERT OR IGNORE INTO matters(id,title,description,owner,phase,due,due_time,status,updated) VALUES(?,?,?,?,?,?,?,'active',?)",m.Id,m.Title.Trim(),m.Description,m.Owner,m.Phase,m.Due,m.DueTime,DateTime.UtcNow.ToString("o"));
                if(Participants("matter",m.Id).Count==0)SaveParticipants("matter",m.Id,m.Owner,m.Participants);}
            else{if(Execute("UPDATE matters SET title=?,description=?,owner=?,phase=?,due=?,due_time=?,updated=?,version=version+1 WHERE id=? AND version=?",
                m.Title.Trim(),m.Description,m.Owner,m.Phase,m.Due,m.DueTime,DateTime.UtcNow.ToString("o"),m.Id,m.Version.ToString())!=1)throw Conflict();
                SaveParticipants("matter",m.Id,m.Owner,m.Participants);}
            // Project and followed are written in a separate statement for both paths, and this
            // statement does not bump the version again.
            Execute("UPDATE matters SET project_id=?,followed=? WHERE id=?",m.ProjectId,m.Followed?"1":"0",m.Id);
            return Matters().Single(x=>x.Id==m.Id);});
    }
    /// <summary>
    /// Completes or reopens a matter after rereading it and comparing versions. Reopening requires
    /// its project, if any, to be active, and completing is refused while any linked task is still
    /// active.
    /// </summary>
    public Matter EndMatter(Matter original,bool complete){
        return Atomic(()=>{var m=Matters().Find(x=>x.Id==original.Id);if(m==null||m.Version!=original.Version)throw Conflict();
            if(!complete)RequireProject(m.ProjectId,true);
            var active=All().Where(t=>t.MatterId==original.Id&&t.Active).ToList();
            // The refusal message lists each unfinished task on its own line as title, status
            // label and owner name.
            if(complete&&active.Any())throw new InvalidOperationException("还有 "+active.Count+" 条待办未结束，请先处理：\n"+string.Join("\n",active.Select(t=>t.Title+" · "+t.StatusLabel+" · "+PersonName(t.Owner))));
            // The row count is not checked here because the version was already confirmed inside
            // the same write transaction. completed gets a timestamp only when completing and is
            // set to NULL on reopen.
            Execute("UPDATE matters SET status=?,completed=?,updated=?,version=version+1 WHERE id=? AND version=?",complete?"completed":"active",complete?DateTime.UtcNow.ToString("o"):null,DateTime.UtcNow.ToString("o"),original.Id,original.Version.ToString());
            // Every call writes a history row; DeleteMatter treats any such row as history that
            // blocks deletion.
            Execute("INSERT INTO matter_changes VALUES(?,?,?,?)",Guid.NewGuid().ToString("N"),original.Id,complete?"completed":"active",DateTime.UtcNow.ToString("o"));
            return Matters().Single(x=>x.Id==m.Id);});
    }
    /// <summary>
    /// A new task may not arrive with an origin meeting here; CreateMeetingTask is the path that
    /// sets it and records the meeting link.
    /// </summary>
    public Todo SaveTask(Todo draft){
        if(draft.Version==0 && draft.OriginMeetingId!=null)throw new ArgumentException("来源会议待办请从已保存的会议创建。");
        return Atomic(()=>SaveTaskCore(draft,null));
    }
    /// <summary>
    /// Validates and writes one task with its participants, history, reminders and history people.
    /// It opens no transaction, so callers must wrap it in Atomic. followId, when given, is stored
    /// on the task_changes row to mark the change as coming from a follow-up.
    /// </summary>
    Todo SaveTaskCore(Todo d,string followId){
        Validate(d.Title,d.Notes,d.Planned,d.Due);RequirePerson(d.Owner);TimePart(d.Planned,d.PlannedTime);TimePart(d.Due,d.DueTime);d.ValidatePlanDuration();
        if(!(new[]{"todo","doing","waiting","completed","cancelled"}).Contains(d.Status))throw new ArgumentException("无效的待办状态。");
        // Waiting requires an existing waiting person and a follow time. WorkTime.Local is called
        // only as a check here, its result discarded, and any other status clears the waiting
        // fields.
        if(d.Status=="waiting"){RequirePerson(d.WaitingPerson);if(d.FollowAt==null)throw new ArgumentException("等待中必须填写下次跟进时间。");WorkTime.Local(d.FollowAt);}
        else{d.WaitingPerson=null;d.FollowAt=null;}
        if(d.ReminderAt!=null)WorkTime.Local(d.ReminderAt);
        // A cancelled task must carry a non-blank reason of at most 20000 characters.
        if(d.Status=="cancelled")Text(d.CancelReason,20000,"取消原因",true);
        // Version 0 for an existing id returns the stored task, so resubmitting a create does
        // nothing.
        var old=Find(d.Id);if(old!=null&&d.Version==0)return old;
        // A non-zero version for a task that does not exist, or any version different from the
        // stored one, is a conflict.
        if((old==null&&d.Version!=0)||(old!=null&&old.Version!=d.Version))throw Conflict();
        // Switching directly between completed and cancelled is refused; the task has to be
        // reopened first.
        if(old!=null&&((old.Status=="completed"&&d.Status=="cancelled")||(old.Status=="cancelled"&&d.Status=="completed")))throw new ArgumentException("请先重新打开，再更改结束方式。");
        // A linked matter must still exist, and an active task may only belong to an active
        // matter.
        if(d.MatterId!=null){var m=Matters().Find(x=>x.Id==d.MatterId);if(m==null)throw new ArgumentException("关联事项已不存在，请重新选择。");
            if(d.Active && m.Status!="active")throw new InvalidOperationException("请先重新打开所属事项，再新增或恢复执行中的待办。");}
        ValidateTaskProject(d,old);
        var now=DateTime.UtcNow.ToString("o");
        // True for a new task or when status, waiting person, follow time or reminder time
        // changes, and it drives the revision bump and reminder reset. For example, moving the
        // reminder of a task at revision 3 gives revision 4, while a title-only edit keeps 3.
        var scheduleChanged=old==null||old.Status!=d.Status||old.WaitingPerson!=d.WaitingPerson||old.FollowAt!=d.FollowAt||old.ReminderAt!=d.ReminderAt;
        // Leaves out reminder time and new tasks; only status, waiting person or follow time
        // changes on an existing task produce a task_changes row.
        var plannedChange=old!=null&&(old.Status!=d.Status||old.WaitingPerson!=d.WaitingPerson||old.FollowAt!=d.FollowAt);
        // On the step from an active state to an ended one, the old status, waiting person and
        // follow time are kept so a later reopen can show or restore them; other saves leave these
        // fields as they are.
        if(old!=null&&old.Active&&!d.Active){d.PreviousStatus=old.Status;d.PreviousWaiting=old.WaitingPerson;d.PreviousFollow=old.FollowAt;}
        d.ScheduleRevision=old==null?1:old.ScheduleRevision+(scheduleChanged?1:0);
        // The completion timestamp is kept across saves while the task stays completed and is
        // cleared when it leaves that state; cancelled below follows the same rule.
        d.Completed=d.Status=="completed"?(old!=null&&old.Status=="completed"?old.Completed:now):null;
        d.Cancelled=d.Status=="cancelled"?(old!=null&&old.Status=="cancelled"?old.Cancelled:now):null;
        // A new task gets a minimal row with created and updated set once; the single UPDATE below
        // then writes all columns, so create and edit share one statement.
        if(old==null)Execute("INSERT INTO tasks(id,title,notes,created,updated) VALUES(?,?,?,?,?)",d.Id,d.Title.Trim(),d.Notes??"",now,now);
        // done mirrors status (1 only for completed) and version becomes old+1, or 1 for a new
        // task; the old version was already confirmed above.
        Execute("UPDATE tasks SET title=?,notes=?,planned=?,due=?,done=?,status=?,owner=?,matter_id=?,waiting_person=?,follow_at=?,reminder_at=?,planned_time=?,due_time=?,schedule_revision=?,previous_status=?,previous_waiting=?,previous_follow=?,cancel_reason=?,cancelled=?,completed=?,updated=?,version=? WHERE id=?",
            d.Title.Trim(),d.Notes??"",d.Planned,d.Due,d.Status=="completed"?"1":"0",d.Status,d.Owner,d.MatterId,d.WaitingPerson,d.FollowAt,d.ReminderAt,d.PlannedTime,d.DueTime,d.ScheduleRevision.ToString(),d.PreviousStatus,d.PreviousWaiting,d.PreviousFollow,d.CancelReason,d.Cancelled,d.Completed,now,(old==null?1:old.Version+1).ToString(),d.Id);
        // Writes the project, origin meeting and planned minutes columns in a separate statement.
        Execute("UPDATE tasks SET direct_project_id=?,origin_meeting_id=?,planned_minutes=? WHERE id=?",d.DirectProjectId,d.OriginMeetingId,d.PlannedMinutes.ToString(),d.Id);
        // Records both the previous and the new waiting person, skipping nulls, so DeletePerson
        // and PersonReferenceSummary still count someone the task once waited on.
        foreach(var value in new[]{old==null?null:old.WaitingPerson,d.WaitingPerson}.Where(x=>x!=null))
            Execute("INSERT OR IGNORE INTO task_history_people VALUES(?,?)",d.Id,value);
        SaveParticipants("task",d.Id,d.Owner,d.Participants);
        // Stores display names rather than person ids, so the history text keeps the names in use
        // when it was written; UpgradeProjectsMeetings matches those names back to ids for
        // task_history_people.
        if(plannedChange)Execute("INSERT INTO task_changes VALUES(?,?,?,?,?,?,?,?,?,?,?)",Guid.NewGuid().ToString("N"),d.Id,now,old.Status,d.Status,old.WaitingPerson==null?null:PersonName(old.WaitingPerson),d.WaitingPerson==null?null:PersonName(d.WaitingPerson),old.FollowAt,d.FollowAt,d.Status=="cancelled"?d.CancelReason:null,followId);
        // Reopening a completed task marks its follow-ups with outcome 'received' that are not yet
        // reverted as reverted at this time.
        if(old!=null&&old.Status=="completed"&&d.Active)Execute("UPDATE followups SET reverted=? WHERE task_id=? AND outcome='received' AND reverted IS NULL",now,d.Id);
        // A schedule change invalidates every live reminder of the task, whatever its revision;
        // the insert below then adds one for the new revision.
        if(scheduleChanged)Execute("UPDATE reminders SET state='invalid' WHERE task_id=? AND state<>'invalid'",d.Id);
        // Only active tasks get a reminder: waiting uses the follow time with kind 'follow', other
        // active statuses use the reminder time with kind 'explicit', and none is added when that
        // time is null. With an unchanged revision the insert hits the unique key and is ignored.
        if(d.Active){string due=d.Status=="waiting"?d.FollowAt:d.ReminderAt;if(due!=null)Execute("INSERT OR IGNORE INTO reminders(id,task_id,revision,kind,due,state) VALUES(?,?,?,?,?,'pending')",Guid.NewGuid().ToString("N"),d.Id,d.ScheduleRevision.ToString(),d.Status=="waiting"?"follow":"explicit",due);}
        // Returns the reloaded task so the caller sees the stored version, timestamps and
        // enrichment.
        return Find(d.Id);
    }
    /// <summary>
    /// Overwrites waiting person and follow time with the arguments, where null clears them; the
    /// reason replaces CancelReason only when cancelling, so other statuses carry the stored one
    /// along.
    /// </summary>
    public Todo ChangeStatus(Todo original,string status,string person,string at,string reason){
        var d=original.Copy();d.Status=status;d.WaitingPerson=person;d.FollowAt=at;if(status=="cancelled")d.CancelReason=reason;
        return SaveTask(d);
    }
    /// <summary>
    /// Without a task id it returns every follow-up and passes an empty argument array to match the
    /// absence of a placeholder; most recent contact time comes first.
    /// </summary>
    public List<FollowUp> FollowUps(string taskId=null){
        return Rows("SELECT id,task_id,person_id,person_name,occurred,recorded,content,outcome,next_at,reverted,version FROM followups"+(taskId==null?"":" WHERE task_id=?")+" ORDER BY occurred DESC,recorded DESC",taskId==null?new string[0]:new[]{taskId}).Select(r=>new FollowUp{Id=r[0],TaskId=r[1],PersonId=r[2],PersonName=r[3],
            Occurred=r[4],Recorded=r[5],Content=r[6],Outcome=r[7],Next=r[8],Reverted=r[9],Version=long.Parse(r[10])}).ToList();
    }
    /// <summary>
    /// Checks run before the transaction: content is required, the contact time may be at most one
    /// minute later than WorkTime.Now, and when the result is not received, a next time later than
    /// the contact time is required.
    /// </summary>
    public Todo RecordFollowUp(Todo original,string id,string occurred,string content,bool received,string next){
        Text(content,20000,"本次结果",true);if(occurred==null)throw new ArgumentException("请填写实际联系时间。");
        if(WorkTime.Local(occurred)>WorkTime.Now.AddMinutes(1))throw new ArgumentException("实际联系时间不能晚于现在。");
        if(!received && (next==null||WorkTime.Local(next)<=WorkTime.Local(occurred)))throw new ArgumentException("下次跟进须晚于本次联系时间。");
        // A follow-up id already stored for this task means the call is a repeat, so it returns
        // the current task without writing again.
        return Atomic(()=>{if(Rows("SELECT id FROM followups WHERE id=? AND task_id=?",id,original.Id).Any())return Find(original.Id);
            // The task is reread and its version compared, and only waiting tasks accept
            // follow-ups.
            var t=Find(original.Id);if(t==null||t.Version!=original.Version)throw Conflict();if(t.Status!="waiting")throw new InvalidOperationException("只有等待中的待办可以记录跟进。");
            // The waiting person's id and current name are copied onto the follow-up so it still
            // reads correctly after that person changes.
            Execute("INSERT INTO followups(id,task_id,person_id,person_name,occurred,recorded,content,outcome,next_at) VALUES(?,?,?,?,?,?,?,?,?)",
                id,t.Id,t.WaitingPerson,PersonName(t.WaitingPerson),occurred,DateTime.UtcNow.ToString("o"),content,received?"received":"continue_waiting",received?null:next);
            // A received result completes the task; otherwise it stays waiting with the new follow
            // time. Because the follow time or status changes, SaveTaskCore bumps the schedule
            // revision and issues a new reminder, with the follow-up id stored on the change row.
            var d=t.Copy();d.Status=received?"completed":"waiting";d.FollowAt=received?null:next;
            return SaveTaskCore(d,id);});
    }
    /// <summary>
    /// Only the content changes and the version guards it; the correction row takes the old text
    /// from original, which matches the stored text because the version check passed.
    /// </summary>
    public void CorrectFollowUp(FollowUp original,string content,string reason){
        Text(content,20000,"更正内容",true);Text(reason,20000,"更正原因",true);
        // Zero rows changed means the follow-up was edited or removed since the caller read it.
        Atomic(()=>{if(Execute("UPDATE followups SET content=?,version=version+1 WHERE id=? AND version=?",content,original.Id,original.Version.ToString())!=1)throw Conflict();
            Execute("INSERT INTO followup_corrections VALUES(?,?,?,?,?,?)",Guid.NewGuid().ToString("N"),original.Id,original.Content,content,reason,DateTime.UtcNow.ToString("o"));
            return true;});
    }
    /// <summary>
    /// Formats each correction as one display string, newest first, with time, reason, original
    /// text and new text.
    /// </summary>
    public List<string> Corrections(string id){
        return Rows("SELECT old_content,new_content,reason,changed FROM followup_corrections WHERE follow_id=? ORDER BY changed DESC",id).Select(r=>WorkTime.Show(r[3])+" · 更正原因："+r[2]+"\n原文："+r[0]+"\n改为："+r[1]).ToList();}
    /// <summary>
    /// Formats each status change as one display string, newest first; a null person shows a fixed
    /// placeholder, and a non-null follow id adds a note that a follow-up caused the change.
    /// DeleteTask also uses this list as a history check.
    /// </summary>
    public List<string> Changes(string id){
        return Rows("SELECT changed,from_status,to_status,old_person,new_person,old_follow,new_follow,reason,follow_id FROM task_changes WHERE task_id=? ORDER BY changed DESC",id).Select(r=>WorkTime.Show(r[0])+" · "+Todo.Label(r[1])+" → "+Todo.Label(r[2])+"\n原等待："+(r[3]??"无")+" / "+WorkTime.Show(r[5])+"\n新等待："+(r[4]??"无")+" / "+WorkTime.Show(r[6])+(r[7]==null?"":"\n原因："+r[7])+(r[8]==null?"":"\n由本次联系更新安排")).ToList();}
    /// <summary>
    /// A missing task counts as already deleted. Deletion is refused for tasks that have ended or
    /// have meeting links, an origin meeting, asset links, follow-ups or status history, so those
    /// can only be cancelled.
    /// </summary>
    public void DeleteTask(Todo original){
        Atomic(()=>{var t=Find(original.Id);if(t==null)return true;if(t.Version!=original.Version)throw Conflict();
            if(Links("task",t.Id).Any()||t.OriginMeetingId!=null||Meetings().Any(m=>m.TaskIds.Contains(t.Id))||FollowUps(t.Id).Any()||Changes(t.Id).Any()||!t.Active)
                throw new InvalidOperationException("待办已有会议关联、来源、跟进或状态历史，请使用取消并保留记录。");
            // Reminders are marked invalid rather than deleted, and the task's participant rows
            // are removed before the task row.
            Execute("UPDATE reminders SET state='invalid' WHERE task_id=?",t.Id);Execute("DELETE FROM participants WHERE kind='task' AND record_id=?",t.Id);
            Execute("DELETE FROM tasks WHERE id=? AND version=?",t.Id,t.Version.ToString());return true;});
    }
    /// <summary>
    /// All reminders whatever their state, latest due time first.
    /// </summary>
    public List<Reminder> Reminders(){return Rows("SELECT id,task_id,revision,kind,due,state,snoozed FROM reminders ORDER BY due DESC,id").Select(r=>new Reminder{Id=r[0],TaskId=r[1],Revision=long.Parse(r[2]),Kind=r[3],Due=r[4],State=r[5],Snoozed=r[6]}).ToList();}
    /// <summary>
    /// A reminder is due when it is pending and its snooze time, or its due time if not snoozed, is
    /// at or before now as converted by WorkTime.Local.
    /// </summary>
    public List<Reminder> DueReminders(DateTime now){return Reminders().Where(r=>r.State=="pending"&&WorkTime.Local(r.Snoozed??r.Due)<=now).ToList();}
    /// <summary>
    /// action 'seen' dismisses and 'pending' with a future snooze postpones; either way any display
    /// claim is cleared. An invalid or missing reminder changes no rows and raises an error.
    /// </summary>
    public void MarkReminder(string id,string action,string snooze=null){
        if(!(new[]{"seen","pending"}).Contains(action))throw new ArgumentException("无效提醒操作。");
        if(snooze!=null&&WorkTime.Local(snooze)<=WorkTime.Now)throw new ArgumentException("稍后提醒须选择未来时间。");
        if(Execute("UPDATE reminders SET state=?,snoozed=?,claim_owner=NULL,claim_until=NULL WHERE id=? AND state<>'invalid'",action,snooze,id)!=1)throw new InvalidOperationException("这条提醒已失效，请查看待办的最新安排。");}
    /// <summary>
    /// Marks every reminder due at WorkTime.Now as seen in one transaction.
    /// </summary>
    public void MarkAllSeen(){MarkReminderBatchSeen(DueReminders(WorkTime.Now).Select(r=>r.Id).ToList());}
    public static List<Todo> TodayTasks(IEnumerable<Todo> tasks,DateTime day,bool follow,DateTime actual){
        var date=WorkTime.Date(day);bool isToday=day.Date==actual.Date;
        // yyyy-MM-dd strings sort like the dates they encode, so an ordinal comparison of at most
        // zero picks dates on or before the chosen day.
        return tasks.Where(t=> follow?(t.Status=="waiting"&&t.FollowAt!=null&&(isToday?WorkTime.Local(t.FollowAt).Date<=day.Date:WorkTime.Local(t.FollowAt).Date==day.Date))
            :t.Owner=="self"&&(t.Status=="todo"||t.Status=="doing")&&new[]{t.Planned,t.Due}.Any(d=>d!=null&&(isToday?string.CompareOrdinal(d,date)<=0:d==date)))
                .OrderByDescending(t=>t.IsOverdue(actual)).ThenBy(t=>follow?t.FollowAt:t.Planned??t.Due).ToList();
    }
    /// <summary>
    /// Adds the project and meeting link columns to tasks and matters when missing and creates the
    /// tables for projects, meetings and their links.
    /// </summary>
    void UpgradeProjectsMeetings(){Atomic(()=>{
        foreach(var table in new[]{"tasks","matters"}){var cols=new HashSet<string>(Rows("PRAGMA table_info("+table+")").Select(r=>r[1]));
            foreach(var c in table=="tasks"?new Dictionary<string,string>{{"direct_project_id","TEXT"},{"origin_meeting_id","TEXT"}}
                :new Dictionary<string,string>{{"project_id","TEXT"},{"followed","INTEGER NOT NULL DEFAULT 0"}})
                if(!cols.Contains(c.Key))Execute("ALTER TABLE "+table+" ADD COLUMN "+c.Key+" "+c.Value);}
        Execute("CREATE TABLE IF NOT EXISTS projects(id TEXT PRIMARY KEY,title TEXT NOT NULL,description TEXT,owner TEXT NOT NULL,target TEXT,status TEXT NOT NULL,completed TEXT,followed INTEGER NOT NULL DEFAULT 0,version INTEGER NOT NULL DEFAULT 1,updated TEXT NOT NULL)");
        Execute("CREATE TABLE IF NOT EXISTS meetings(id TEXT PRIMARY KEY,title TEXT NOT NULL,start_at TEXT,end_at TEXT,location TEXT,agenda TEXT,discussion TEXT,minutes TEXT,decisions TEXT,status TEXT NOT NULL,cancel_reason TEXT,direct_project_id TEXT,version INTEGER NOT NULL DEFAULT 1,updated TEXT NOT NULL)");
        // calendar_task_id names the task whose planned slot this meeting follows; RescheduleTask
        // moves such meetings together with the task.
        if(!Rows("PRAGMA table_info(meetings)").Any(r=>r[1]=="calendar_task_id"))Execute("ALTER TABLE meetings ADD COLUMN calendar_task_id TEXT");
        Execute("CREATE TABLE IF NOT EXISTS meeting_people(meeting_id TEXT NOT NULL,person_id TEXT NOT NULL,PRIMARY KEY(meeting_id,person_id))");
        Execute("CREATE TABLE IF NOT EXISTS meeting_matters(meeting_id TEXT NOT NULL,matter_id TEXT NOT NULL,PRIMARY KEY(meeting_id,matter_id))");
        Execute("CREATE TABLE IF NOT EXISTS task_history_people(task_id TEXT NOT NULL,person_id TEXT NOT NULL,PRIMARY KEY(task_id,person_id))");
        // Backfills history people by matching the names stored in task_changes with each person's
        // current Display; names that no longer match a current person are not mapped. OR IGNORE
        // keeps this idempotent, since it runs on every writable open.
        foreach(var p in People())Execute("INSERT OR IGNORE INTO task_history_people SELECT task_id,? FROM task_changes WHERE old_person=? OR new_person=?",p.Id,p.Display,p.Display);
        Execute("CREATE TABLE IF NOT EXISTS meeting_tasks(meeting_id TEXT NOT NULL,task_id TEXT NOT NULL,PRIMARY KEY(meeting_id,task_id))");
        // The primary key leads with meeting_id, so this extra index serves lookups by task.
        Execute("CREATE INDEX IF NOT EXISTS meeting_tasks_task ON meeting_tasks(task_id)");
        Execute("CREATE TABLE IF NOT EXISTS meeting_changes(id TEXT PRIMARY KEY,meeting_id TEXT NOT NULL,changed TEXT NOT NULL,from_status TEXT,to_status TEXT,reason TEXT)");
        return true;});
    }
    /// <summary>
    /// Copies the direct project and origin meeting columns onto the matching tasks by id.
    /// </summary>
    void EnrichProjectMeetingLinks(List<Todo> items){
        var by=items.ToDictionary(t=>t.Id);
        foreach(var r in Rows("SELECT id,direct_project_id,origin_meeting_id FROM tasks"))if(by.TryGetValue(r[0],out Todo t)){t.DirectProjectId=r[1];t.OriginMeetingId=r[2];}
    }
    /// <summary>
    /// A null id means no project and passes with null. Otherwise the project must exist, and when
    /// active is true it must also have active status.
    /// </summary>
    Project RequireProject(string id,bool active){
        if(id==null)return null;var p=Projects().Find(x=>x.Id==id);
        if(p==null)throw new ArgumentException("所属项目已不存在，请重新选择。");
        if(active&&p.Status!="active")throw new InvalidOperationException("请先重新打开所属项目，再新增、移入或恢复未结束的记录。");
        return p;
    }
    /// <summary>
    /// A task belongs to a project either directly or through its matter, never both. The project
    /// checked is the matter's when there is one, and it must be active while the task is active;
    /// the origin meeting cannot change and must exist.
    /// </summary>
    void ValidateTaskProject(Todo d,Todo old){
        if(d.MatterId!=null&&d.DirectProjectId!=null)throw new ArgumentException("所属事项与直属项目不能同时设置；事项中的待办自动跟随事项归属。");
        RequireProject(d.MatterId==null?d.DirectProjectId:Matters().Single(m=>m.Id==d.MatterId).ProjectId,d.Active);
        if(old!=null&&old.OriginMeetingId!=d.OriginMeetingId)throw new InvalidOperationException("首次来源会议不能修改。");
        if(d.OriginMeetingId!=null&&!Meetings().Any(m=>m.Id==d.OriginMeetingId))throw new ArgumentException("来源会议不存在。");
    }
    /// <summary>
    /// Returns the matter's project for tasks in a matter, otherwise the direct project, and null
    /// when neither applies.
    /// </summary>
    public string EffectiveProject(Todo t){return t.MatterId==null?t.DirectProjectId:Matters().Where(m=>m.Id==t.MatterId).Select(m=>m.ProjectId).FirstOrDefault();}
    /// <summary>
    /// Loads every project, most recently updated first.
    /// </summary>
    public List<Project> Projects(){return Rows("SELECT id,title,description,owner,target,status,completed,followed,version,updated FROM projects ORDER BY updated DESC,id").Select(r=>new Project{Id=r[0],Title=r[1],Description=r[2]??"",
        Owner=r[3],Target=r[4],Status=r[5],Completed=r[6],Followed=r[7]=="1",Version=long.Parse(r[8]),Updated=r[9]}).ToList();}
    /// <summary>
    /// The target date is validated through the due slot of Validate, so it must be yyyy-MM-dd or
    /// null.
    /// </summary>
    public Project SaveProject(Project p){
        Validate(p.Title,p.Description,null,p.Target);
        // Version 0 for an existing id returns it unchanged; a non-zero version for an unknown id
        // is a conflict.
        return Atomic(()=>{RequirePerson(p.Owner);var old=Projects().Find(x=>x.Id==p.Id);if(old!=null&&p.Version==0)return old;if(old==null&&p.Version!=0)throw Conflict();
            // New projects always start active; ending and reopening go through EndProject.
            if(old==null)Execute("INSERT INTO projects(id,title,description,owner,target,status,followed,updated) VALUES(?,?,?,?,?,'active',?,?)",
                p.Id,p.Title.Trim(),p.Description,p.Owner,p.Target,p.Followed?"1":"0",DateTime.UtcNow.ToString("o"));
            else if(Execute("UPDATE projects SET title=?,description=?,owner=?,target=?,followed=?,updated=?,version=version+1 WHERE id=? AND version=?",
                p.Title.Trim(),p.Description,p.Owner,p.Target,p.Followed?"1":"0",DateTime.UtcNow.ToString("o"),p.Id,p.Version.ToString())!=1)throw Conflict();
            return Projects().Single(x=>x.Id==p.Id);});
    }
    /// <summary>
    /// Collects tasks attached directly to the project plus tasks of any matter in it.
    /// </summary>
    public List<Todo> ProjectTasks(string id){var ids=new HashSet<string>(Matters().Where(m=>m.ProjectId==id).Select(m=>m.Id));return All().Where(t=>t.DirectProjectId==id||(t.MatterId!=null&&ids.Contains(t.MatterId))).ToList();}
    /// <summary>
    /// Completing requires no active matters and no active direct tasks. Tasks inside matters need
    /// no separate check, since SaveTaskCore refuses active tasks in a matter that is not active.
    /// Reopening has no preconditions.
    /// </summary>
    public Project EndProject(Project p,bool complete){
        return Atomic(()=>{var old=Projects().Find(x=>x.Id==p.Id);if(old==null||old.Version!=p.Version)throw Conflict();
            var open=Matters().Where(m=>m.ProjectId==p.Id&&m.Status=="active").Select(m=>"事项："+m.Title).Concat(All().Where(t=>t.DirectProjectId==p.Id&&t.Active).Select(t=>"直属待办："+t.Title)).ToList();
            if(complete&&open.Any())throw new InvalidOperationException("项目仍有未结束记录：\n"+string.Join("\n",open));
            Execute("UPDATE projects SET status=?,completed=?,updated=?,version=version+1 WHERE id=? AND version=?",complete?"completed":"active",complete?DateTime.UtcNow.ToString("o"):null,DateTime.UtcNow.ToString("o"),p.Id,p.Version.ToString());
            return Projects().Single(x=>x.Id==p.Id);});
    }
    /// <summary>
    /// Moving an active matter needs an active target project; an ended matter may move to any
    /// existing project, and null detaches it.
    /// </summary>
    public Matter MoveMatter(Matter m,string project){
        return Atomic(()=>{var old=Matters().Find(x=>x.Id==m.Id);if(old==null||old.Version!=m.Version)throw Conflict();RequireProject(project,old.Status=="active");
            Execute("UPDATE matters SET project_id=?,updated=?,version=version+1 WHERE id=? AND version=?",project,DateTime.UtcNow.ToString("o"),m.Id,m.Version.ToString());return Matters().Single(x=>x.Id==m.Id);});
    }
    /// <summary>
    /// Only the followed flag and timestamp change, under the usual version guard.
    /// </summary>
    public void FollowMatter(Matter m,bool followed){
        Atomic(()=>{if(Execute("UPDATE matters SET followed=?,updated=?,version=version+1 WHERE id=? AND version=?",followed?"1":"0",DateTime.UtcNow.ToString("o"),m.Id,m.Version.ToString())!=1)throw Conflict();return true;});
    }
    /// <summary>
    /// Each meeting row runs three more queries for attendees, matters and tasks. SQLite sorts NULL
    /// below all values, so meetings without a start time come last in this descending order.
    /// </summary>
    public List<Meeting> Meetings(){return Rows("SELECT id,title,start_at,end_at,location,agenda,discussion,minutes,decisions,status,cancel_reason,direct_project_id,version,updated,calendar_task_id FROM meetings ORDER BY start_at DESC,updated DESC,id").Select(r=>new Meeting{
        Id=r[0],Title=r[1],Start=r[2],End=r[3],Location=r[4]??"",Agenda=r[5]??"",Discussion=r[6]??"",Minutes=r[7]??"",Decisions=r[8]??"",
        Status=r[9],CancelReason=r[10]??"",DirectProjectId=r[11],Version=long.Parse(r[12]),Updated=r[13],CalendarTaskId=r[14],
        Attendees=new HashSet<string>(Rows("SELECT person_id FROM meeting_people WHERE meeting_id=?",r[0]).Select(x=>x[0])),
        MatterIds=new HashSet<string>(Rows("SELECT matter_id FROM meeting_matters WHERE meeting_id=?",r[0]).Select(x=>x[0])),
        TaskIds=new HashSet<string>(Rows("SELECT task_id FROM meeting_tasks WHERE meeting_id=?",r[0]).Select(x=>x[0]))}).ToList();}
    /// <summary>
    /// Rereads the meeting and requires the caller's version to match, returning the stored copy.
    /// </summary>
    Meeting CurrentMeeting(Meeting original){
        var m=Meetings().Find(x=>x.Id==original.Id);if(m==null||m.Version!=original.Version)throw Conflict();return m;
    }
    public Meeting SaveMeeting(Meeting m){
        ValidateMeeting(m);
        return Atomic(()=>SaveMeetingCore(m));
    }
    /// <summary>
    /// Checks lengths, allowed status and the required cancel reason, and parses the start time.
    /// The end needs a start and may equal it, while ValidateTaskMeeting and RescheduleMeeting
    /// demand that it come strictly later.
    /// </summary>
    static void ValidateMeeting(Meeting m){
        Text(m.Title,200,"会议名称",true);Text(m.Location,200,"会议地点");Text(m.Agenda,20000,"会议内容");
        Text(m.Discussion,20000,"会议内容");Text(m.Minutes,20000,"会议内容");Text(m.Decisions,20000,"会议内容");
        Text(m.CancelReason,20000,"会议内容");
        if(!(new[]{"planned","recorded","cancelled"}).Contains(m.Status))throw new ArgumentException("无效的会议状态。");
        if(m.Status=="cancelled")Text(m.CancelReason,20000,"取消原因",true);
        if(m.Start!=null)WorkTime.Local(m.Start);
        if(m.End!=null&&(m.Start==null||WorkTime.Local(m.End)<WorkTime.Local(m.Start)))throw new ArgumentException("会议结束时间须不早于开始时间；请先设置开始时间。");
    }
    /// <summary>
    /// Same version protocol as tasks. The direct project may be ended, but each attendee and each
    /// linked matter must exist. It opens no transaction, so callers wrap it.
    /// </summary>
    Meeting SaveMeetingCore(Meeting m){
        var old=Meetings().Find(x=>x.Id==m.Id);if(old!=null&&m.Version==0)return old;if(old==null&&m.Version!=0 || old!=null&&old.Version!=m.Version)throw Conflict();
        RequireProject(m.DirectProjectId,false);
        foreach(var p in m.Attendees)RequirePerson(p);
        foreach(var id in m.MatterIds)if(!Matters().Any(x=>x.Id==id))throw new ArgumentException("所选事项已不存在。");
        // A new meeting first gets a minimal row, and the following UPDATE writes every field, so
        // create and edit share one path.
        if(old==null)Execute("INSERT INTO meetings(id,title,status,updated) VALUES(?,?,'planned',?)",m.Id,m.Title.Trim(),DateTime.UtcNow.ToString("o"));
        Execute("UPDATE meetings SET title=?,start_at=?,end_at=?,location=?,agenda=?,discussion=?,minutes=?,decisions=?,status=?,cancel_reason=?,direct_project_id=?,updated=?,version=? WHERE id=?",
            m.Title.Trim(),m.Start,m.End,m.Location,m.Agenda,m.Discussion,m.Minutes,m.Decisions,m.Status,m.CancelReason,m.DirectProjectId,DateTime.UtcNow.ToString("o"),(old==null?1:old.Version+1).ToString(),m.Id);
        // Attendee and matter links are fully replaced from the draft; meeting_tasks is not
        // touched here and changes only through the task-link methods.
        Execute("DELETE FROM meeting_people WHERE meeting_id=?",m.Id);foreach(var p in m.Attendees)Execute("INSERT INTO meeting_people VALUES(?,?)",m.Id,p);
        Execute("DELETE FROM meeting_matters WHERE meeting_id=?",m.Id);foreach(var id in m.MatterIds)Execute("INSERT INTO meeting_matters VALUES(?,?)",m.Id,id);
        // Only a change of status writes meeting_changes, with the reason kept when the meeting
        // becomes cancelled.
        if(old!=null&&old.Status!=m.Status)Execute("INSERT INTO meeting_changes VALUES(?,?,?,?,?,?)",Guid.NewGuid().ToString("N"),m.Id,DateTime.UtcNow.ToString("o"),old.Status,m.Status,m.Status=="cancelled"?m.CancelReason:null);
        // calendar_task_id is taken from the draft only at creation; later saves rewrite the
        // stored value, so only LinkMeetingTask can clear it.
        Execute("UPDATE meetings SET calendar_task_id=? WHERE id=?",old==null?m.CalendarTaskId:old.CalendarTaskId,m.Id);
        return Meetings().Single(x=>x.Id==m.Id);
    }
    internal static void ValidateTaskMeeting(Todo t,Meeting m){
        if(t.Version!=0 || m.Version!=0 || t.Status!="todo" || m.Status!="planned" || t.OriginMeetingId!=null || string.IsNullOrEmpty(t.Id) || string.IsNullOrEmpty(m.Id))
            throw new ArgumentException("只能在新建待办时一起创建计划会议。");
        ValidateMeeting(m);
        t.ValidatePlanDuration();
        if(m.End!=null&&(m.Start==null||WorkTime.Local(m.End)<=WorkTime.Local(m.Start)))throw new ArgumentException("会议结束时间须晚于开始时间。");
        var matters=t.MatterId==null?new HashSet<string>():new HashSet<string>{t.MatterId};
        if(m.CalendarTaskId!=t.Id||!m.TaskIds.SetEquals(new[]{t.Id}) || !m.MatterIds.SetEquals(matters) || m.DirectProjectId!=(t.MatterId==null?t.DirectProjectId:null))
            throw new ArgumentException("会议关联须与本条待办保持一致。");
    }
    /// <summary>
    /// Creates a task and its planned meeting in one transaction. If both already exist and are
    /// linked, the call is a repeat and returns the task; any other existing combination is a
    /// conflict.
    /// </summary>
    public Todo CreateTaskMeeting(Todo draft,Meeting meeting){
        ValidateTaskMeeting(draft,meeting);
        return Atomic(()=>{var existingTask=Find(draft.Id);var existingMeeting=Meetings().Find(x=>x.Id==meeting.Id);
            if(existingTask!=null||existingMeeting!=null){
                if(existingTask!=null&&existingMeeting!=null&&existingMeeting.TaskIds.Contains(existingTask.Id))return existingTask;
                throw Conflict();
            }
            // The task is saved first, then the meeting, and the link row is inserted explicitly
            // because SaveMeetingCore does not write meeting_tasks.
            var task=SaveTaskCore(draft,null);SaveMeetingCore(meeting);Execute("INSERT INTO meeting_tasks VALUES(?,?)",meeting.Id,task.Id);return task;});
    }
    /// <summary>
    /// Moves a task's planned slot and every meeting that follows it. expectedMeetings maps each
    /// such meeting id to the version the caller saw, and the set must match the stored meetings
    /// exactly, or the move is refused as a conflict.
    /// </summary>
    internal void RescheduleTask(Todo draft,Dictionary<string,long> expectedMeetings){
        Atomic(()=>{
            var task=Find(draft.Id);if(task==null||task.Version!=draft.Version)throw Conflict();
            // Both the stored task and the draft need a positive duration, because meeting end
            // times are computed from it.
            if(task.PlannedMinutes<=0||draft.PlannedMinutes<=0)throw new ArgumentException("请选择有效的计划时段。");
            var linked=Meetings().Where(m=>m.CalendarLinked&&m.CalendarTaskId==draft.Id).ToList();
            if(linked.Count!=expectedMeetings.Count||linked.Any(m=>!expectedMeetings.ContainsKey(m.Id)||expectedMeetings[m.Id]!=m.Version))throw Conflict();
            task.Planned=draft.Planned;task.PlannedTime=draft.PlannedTime;task.PlannedMinutes=draft.PlannedMinutes;
            task.ValidatePlanDuration();
            var start=DateTime.ParseExact(task.Planned+" "+task.PlannedTime,"yyyy-MM-dd HH:mm",CultureInfo.InvariantCulture);
            // A due date without a time counts as 23:59 of that day, so a plan on the due day is
            // allowed up to the end of the day.
            if(task.Due!=null&&start>DateTime.ParseExact(task.Due+" "+(task.DueTime??"23:59"),"yyyy-MM-dd HH:mm",CultureInfo.InvariantCulture))
                throw new ArgumentException("截止时间不能早于计划时间，时刻必须配有日期。");
            SaveTaskCore(task,null);
            // Each linked meeting starts at the planned start and ends start plus PlannedMinutes
            // later; for example 09:30 with 45 minutes ends at 10:15.
            foreach(var meeting in linked)SaveMeetingCore(meeting.WithSchedule(WorkTime.Stamp(start),WorkTime.Stamp(start.AddMinutes(task.PlannedMinutes))));
            return true;});
    }
    /// <summary>
    /// Only meetings not tied to a task's planned slot may be moved on their own, and both the
    /// stored times and the new ones need an end strictly after the start.
    /// </summary>
    internal void RescheduleMeeting(Meeting draft){
        Atomic(()=>{var current=CurrentMeeting(draft);
            if(current.CalendarLinked)throw Conflict();
            if(string.IsNullOrEmpty(current.Start)||string.IsNullOrEmpty(current.End)||WorkTime.Local(current.End)<=WorkTime.Local(current.Start)
                ||string.IsNullOrEmpty(draft.Start)||string.IsNullOrEmpty(draft.End)||WorkTime.Local(draft.End)<=WorkTime.Local(draft.Start))
                throw new ArgumentException("会议结束时间须晚于开始时间。");
            var changed=current.WithSchedule(draft.Start,draft.End);ValidateMeeting(changed);SaveMeetingCore(changed);return true;});
    }
    /// <summary>
    /// Bumps the version without a check, so link changes outdate any copy of the meeting a caller
    /// is still holding.
    /// </summary>
    void TouchMeeting(string id){Execute("UPDATE meetings SET version=version+1,updated=? WHERE id=?",DateTime.UtcNow.ToString("o"),id);}
    /// <summary>
    /// A task id already present with this origin meeting means a repeat and returns it; with
    /// another origin it is a conflict. A cancelled meeting cannot gain new tasks.
    /// </summary>
    public Todo CreateMeetingTask(Meeting meeting,Todo draft){
        return Atomic(()=>{
            var existing=Find(draft.Id);
            if(existing!=null){if(existing.OriginMeetingId==meeting.Id)return existing;throw Conflict();}
            var m=CurrentMeeting(meeting);if(m.Status=="cancelled")throw new InvalidOperationException("已取消的会议不能新增待办，请先恢复会议。");
            // The origin is set on a copy and SaveTaskCore is called directly, skipping the
            // SaveTask guard that refuses new tasks with an origin.
            var d=draft.Copy();d.OriginMeetingId=m.Id;var created=SaveTaskCore(d,null);
            Execute("INSERT INTO meeting_tasks VALUES(?,?)",m.Id,created.Id);TouchMeeting(m.Id);return created;});
    }
    /// <summary>
    /// Linking ignores an existing pair. Unlinking the meeting's calendar task also clears
    /// calendar_task_id, so the meeting no longer moves with that task.
    /// </summary>
    public void LinkMeetingTask(Meeting meeting,Todo task,bool link){
        Atomic(()=>{var m=CurrentMeeting(meeting);var t=Find(task.Id);if(t==null||t.Version!=task.Version)throw Conflict();
            if(link)Execute("INSERT OR IGNORE INTO meeting_tasks VALUES(?,?)",m.Id,t.Id);else {Execute("DELETE FROM meeting_tasks WHERE meeting_id=? AND task_id=?",m.Id,t.Id);if(m.CalendarTaskId==t.Id)Execute("UPDATE meetings SET calendar_task_id=NULL WHERE id=?",m.Id);}
            TouchMeeting(m.Id);return true;});
    }
    /// <summary>
    /// Adds or removes one attendee after checking the meeting version and that the person exists,
    /// then bumps the meeting version.
    /// </summary>
    public void SetAttendee(Meeting meeting,string person,bool present){
        Atomic(()=>{CurrentMeeting(meeting);RequirePerson(person);
            if(present)Execute("INSERT OR IGNORE INTO meeting_people VALUES(?,?)",meeting.Id,person);else Execute("DELETE FROM meeting_people WHERE meeting_id=? AND person_id=?",meeting.Id,person);
            TouchMeeting(meeting.Id);return true;});
    }
    /// <summary>
    /// Includes meetings linked to the matter directly and meetings linked to any task of the
    /// matter.
    /// </summary>
    public List<Meeting> MatterMeetings(string id){var ts=new HashSet<string>(All().Where(t=>t.MatterId==id).Select(t=>t.Id));return Meetings().Where(m=>m.MatterIds.Contains(id)||m.TaskIds.Overlaps(ts)).ToList();}
    /// <summary>
    /// Includes meetings linked to the project directly, through any of its matters, or through any
    /// of its tasks.
    /// </summary>
    public List<Meeting> ProjectMeetings(string id){var ms=new HashSet<string>(Matters().Where(m=>m.ProjectId==id).Select(m=>m.Id));var ts=new HashSet<string>(ProjectTasks(id).Select(t=>t.Id));return Meetings().Where(m=>m.DirectProjectId==id||m.MatterIds.Overlaps(ms)||m.TaskIds.Overlaps(ts)).ToList();}
    /// <summary>
    /// A missing project counts as deleted. Deletion is refused while matters, direct tasks or
    /// direct meetings point at it, and the message gives each count.
    /// </summary>
    public void DeleteProject(Project p){
        Atomic(()=>{var old=Projects().Find(x=>x.Id==p.Id);if(old==null)return true;if(old.Version!=p.Version)throw Conflict();
            var matters=Matters().Count(m=>m.ProjectId==p.Id);var tasks=All().Count(t=>t.DirectProjectId==p.Id);var meetings=Meetings().Count(m=>m.DirectProjectId==p.Id);
            if(matters+tasks+meetings>0)throw new InvalidOperationException("无法删除：关联事项 "+matters+"，直属待办 "+tasks+"，直接关联会议 "+meetings+"。请保留有业务记录的项目。");
            Execute("DELETE FROM projects WHERE id=?",p.Id);return true;});
    }
    /// <summary>
    /// Deletion is refused when the matter has tasks, meetings, status history, or ledger records
    /// and asset links; its participant rows go before the matter row.
    /// </summary>
    public void DeleteMatter(Matter m){
        Atomic(()=>{var old=Matters().Find(x=>x.Id==m.Id);if(old==null)return true;if(old.Version!=m.Version)throw Conflict();
            if(LedgerMatterReferenced(m.Id)||All().Any(t=>t.MatterId==m.Id)||Meetings().Any(x=>x.MatterIds.Contains(m.Id))||Rows("SELECT id FROM matter_changes WHERE matter_id=?",m.Id).Any())throw new InvalidOperationException("事项已有待办、会议或状态历史，或资料、费用记录，不能删除。请使用完成事项保留记录。");
            Execute("DELETE FROM participants WHERE kind='matter' AND record_id=?",m.Id);Execute("DELETE FROM matters WHERE id=?",m.Id);return true;});
    }
    /// <summary>
    /// Builds one summary line of where a person is referenced; the participation figure adds task
    /// and matter counts together.
    /// </summary>
    public string PersonReferenceSummary(string id){
        var tasks=All();var matters=Matters();
        return "当前模块引用：负责待办 "+tasks.Count(t=>t.Owner==id)+"，负责事项 "+matters.Count(m=>m.Owner==id)+"，负责项目 "+Projects().Count(p=>p.Owner==id)
            +"；参与工作 "+(tasks.Count(t=>t.Participants.ContainsKey(id))+matters.Count(m=>m.Participants.ContainsKey(id)))
            +"；等待引用 "+tasks.Count(t=>t.WaitingPerson==id||t.PreviousWaiting==id)+"；参会 "+Meetings().Count(m=>m.Attendees.Contains(id))
            +"；联系记录 "+Rows("SELECT id FROM followups WHERE person_id=?",id).Count
            +"，状态历史引用 "+Rows("SELECT task_id FROM task_history_people WHERE person_id=?",id).Count
            +"；合同与费用历史引用 "+(LedgerPersonReferenced(id)?"有":"无")+"。";
    }
    /// <summary>
    /// A missing person counts as deleted, the self person can never be deleted, and any ownership,
    /// participation, waiting, attendance, follow-up, history or ledger reference blocks deletion.
    /// </summary>
    public void DeletePerson(Person p){
        Atomic(()=>{var old=People().Find(x=>x.Id==p.Id);if(old==null)return true;if(old.Version!=p.Version)throw Conflict();if(old.IsSelf)throw new InvalidOperationException("不能删除自己。");
            if(LedgerPersonReferenced(p.Id)||All().Any(t=>t.Owner==p.Id||t.WaitingPerson==p.Id||t.PreviousWaiting==p.Id||t.Participants.ContainsKey(p.Id))
            ||Matters().Any(m=>m.Owner==p.Id||m.Participants.ContainsKey(p.Id))||Projects().Any(pr=>pr.Owner==p.Id)||Meetings().Any(m=>m.Attendees.Contains(p.Id))||Rows("SELECT id FROM followups WHERE person_id=?",p.Id).Any()||Rows("SELECT task_id FROM task_history_people WHERE person_id=?",p.Id).Any())
                throw new InvalidOperationException("此人已有负责、参与、等待、参会或历史联系记录，不能删除。");
            Execute("DELETE FROM people WHERE id=?",p.Id);return true;});
    }

    /// <summary>
    /// Only a planned meeting with blank discussion, minutes and decisions (checked on their
    /// concatenation), no linked tasks, no tasks naming it as origin, no status history and no
    /// ledger reference can be deleted.
    /// </summary>
    public void DeleteMeeting(Meeting m){
        Atomic(()=>{var old=CurrentMeeting(m);if(LedgerMeetingReferenced(m.Id)||old.Status!="planned"||!string.IsNullOrWhiteSpace(old.Discussion+old.Minutes+old.Decisions)||old.TaskIds.Any()||All().Any(t=>t.OriginMeetingId==m.Id)||Rows("SELECT id FROM meeting_changes WHERE meeting_id=?",m.Id).Any())throw new InvalidOperationException("会议已有纪要、结论、待办来源或状态历史，不能删除。可取消会议并保留记录。");
            // meeting_tasks needs no cleanup because the check above already required it to be
            // empty.
            Execute("DELETE FROM meeting_people WHERE meeting_id=?",m.Id);Execute("DELETE FROM meeting_matters WHERE meeting_id=?",m.Id);Execute("DELETE FROM meetings WHERE id=?",m.Id);return true;});
    }

    // ---- 事项资料、预算报价、合同付款退款 ----
    public string AssetDirectory {get{return Path.Combine(Path.GetDirectoryName(DatabasePath),"files");}}
    /// <summary>
    /// All seven ledger tables share one layout: the record as a JSON body plus copies of id,
    /// matter_id, version and updated for filtering and ordering. ledger_versions keeps the body of
    /// every revision, keyed by table name, record id and revision.
    /// </summary>
    void UpgradeLedger(){Atomic(()=>{
        foreach(var t in new[]{"assets","contracts","budgets","quotes","decisions","payments","refunds"})
            Execute("CREATE TABLE IF NOT EXISTS "+t+"(id TEXT PRIMARY KEY,matter_id TEXT,version INTEGER NOT NULL,body TEXT NOT NULL,updated TEXT NOT NULL)");
        Execute("CREATE TABLE IF NOT EXISTS ledger_versions(kind TEXT NOT NULL,record_id TEXT NOT NULL,revision INTEGER NOT NULL,body TEXT NOT NULL,reason TEXT,recorded TEXT NOT NULL,PRIMARY KEY(kind,record_id,revision))");
        // An asset can link to many records and the reverse; the key allows one link, with one
        // purpose, per asset and record.
        Execute("CREATE TABLE IF NOT EXISTS asset_links(asset_id TEXT NOT NULL,kind TEXT NOT NULL,record_id TEXT NOT NULL,purpose TEXT,PRIMARY KEY(asset_id,kind,record_id))");
        Execute("CREATE INDEX IF NOT EXISTS asset_links_record ON asset_links(kind,record_id)");return true;});
    }
    /// <summary>
    /// Maps a ledger type to its table name, which also serves as the kind value in
    /// ledger_versions; any other type throws.
    /// </summary>
    string Table(Type t){
        if(t==typeof(Asset))return "assets";if(t==typeof(Contract))return "contracts";
        if(t==typeof(Budget))return "budgets";if(t==typeof(Quote))return "quotes";
        if(t==typeof(Decision))return "decisions";if(t==typeof(Payment))return "payments";
        if(t==typeof(Refund))return "refunds";throw new ArgumentException("未知记录类型。");
    }
    /// <summary>
    /// Deep copy by a JSON round trip, so only members the serializer handles survive.
    /// </summary>
    public T Clone<T>(T value){return json.Deserialize<T>(json.Serialize(value));}
    /// <summary>
    /// Deserializes every body in the table on each call; Record and the other lookups below build
    /// on this full read.
    /// </summary>
    public List<T> Records<T>() where T:LedgerRecord{return Rows("SELECT body FROM "+Table(typeof(T))+" ORDER BY updated DESC,id").Select(r=>json.Deserialize<T>(r[0])).ToList();}
    public T Record<T>(string id) where T:LedgerRecord{return Records<T>().Find(r=>r.Id==id);}
    /// <summary>
    /// Lists stored revisions of one record, newest first, with the raw JSON body and the reason
    /// given for it.
    /// </summary>
    public List<RecordRevision> Revisions<T>(string id) where T:LedgerRecord{
        return Rows("SELECT revision,body,reason,recorded FROM ledger_versions WHERE kind=? AND record_id=? ORDER BY revision DESC",Table(typeof(T)),id)
            .Select(r=>new RecordRevision{Version=long.Parse(r[0]),Body=r[1],Reason=r[2],At=r[3]}).ToList();
    }
    /// <summary>
    /// Returns one historical revision as an object and throws when that revision number was never
    /// stored.
    /// </summary>
    public T Revision<T>(string id,long version) where T:LedgerRecord{
        var r=Revisions<T>(id).Find(x=>x.Version==version);if(r==null)throw new ArgumentException("历史版本不存在。");
        return json.Deserialize<T>(r.Body);
    }
    /// <summary>
    /// Shared save for ledger records, working on a clone so the caller's draft stays unchanged. It
    /// applies the version protocol, common field checks and file references, then the caller's
    /// validate callback with the stored record (null for a create), and finally writes the row and
    /// a history entry. It opens no transaction, so callers wrap it.
    /// </summary>
    T WriteRecord<T>(T draft,Action<T> validate) where T:LedgerRecord{
        var d=Clone(draft);var table=Table(typeof(T));
        T old=Record<T>(d.Id);
        if(old!=null&&d.Version==0)return old;
        if((old==null&&d.Version!=0)||(old!=null&&d.Version!=old.Version))throw Conflict();
        Text(d.Id,100,"记录标识",true);Text(d.Title,200,"名称",true);Text(d.Notes,20000,"备注");Text(d.Reason,2000,"变更原因");
        // Every kind except Asset must belong to an existing matter, and a stored record can never
        // move to another matter.
        if(!(d is Asset)){
            var ok=Matters().Any(m=>m.Id==d.MatterId);if(!ok)throw new ArgumentException("请选择有效的所属事项。");
            if(old!=null&&old.MatterId!=d.MatterId)throw new InvalidOperationException("记录所属事项不能变更。");
        }
        // Duplicate file ids are dropped, and each remaining one must name an existing asset.
        d.Files=d.Files.Distinct().ToList();
        foreach(var id in d.Files)if(Record<Asset>(id)==null)throw new ArgumentException("所选资料不存在，请重新选择。");
        validate(old);
        // The new version is old+1, so a record at version 3 is written as 4. Version and
        // timestamp are set before serializing, so the body carries them too.
        d.Version=old==null?1:old.Version+1;d.Updated=DateTime.UtcNow.ToString("o");
        var body=json.Serialize(d);
        // A create inserts; an edit updates only when the stored version still matches, and zero
        // rows changed raises Conflict.
        if(old==null)Execute("INSERT INTO "+table+" VALUES(?,?,?,?,?)",d.Id,d.MatterId,d.Version.ToString(),body,d.Updated);
        else if(Execute("UPDATE "+table+" SET version=?,body=?,updated=? WHERE id=? AND version=?",d.Version.ToString(),body,d.Updated,d.Id,old.Version.ToString())!=1)throw Conflict();
        // One history row per revision, keyed by table, id and new version, with the draft's
        // Reason stored beside the body.
        Execute("INSERT INTO ledger_versions VALUES(?,?,?,?,?,?)",table,d.Id,d.Version.ToString(),body,d.Reason,d.Updated);
        return d;
    }
    /// <summary>
    /// Reuses Validate with a fixed valid title and empty notes, so only the date format can fail;
    /// null passes unless required.
    /// </summary>
    void ValidDate(string date,bool required=false){
        if(required&&date==null)throw new ArgumentException("请选择日期。");Validate("日期","",date,null);
    }
    /// <summary>
    /// The budget id is the matter id, so each matter has at most one budget and a save updates it.
    /// </summary>
    public Budget SaveBudget(Budget d){d.Id=d.MatterId;d.Title="事项预算";Money.Check(d.Amount,false);
        return Atomic(()=>WriteRecord(d,old=>{}));}
    /// <summary>
    /// The supplier must be a person, and the dates are compared as ordinal yyyy-MM-dd strings so
    /// validity cannot end before the quote date. There must be between 1 and 100 lines, each with
    /// a name.
    /// </summary>
    public Quote SaveQuote(Quote d){
        RequirePerson(d.Supplier);ValidDate(d.Date);ValidDate(d.ValidUntil);
        if(d.Date!=null&&d.ValidUntil!=null&&string.CompareOrdinal(d.ValidUntil,d.Date)<0)throw new ArgumentException("报价有效期不能早于报价日期。");
        Text(d.Basis,2000,"计价口径",true);Text(d.Advantages,20000,"优缺点");
        if(d.Lines.Count==0||d.Lines.Count>100)throw new ArgumentException("请至少添加一条费用明细，最多100条。");
        foreach(var l in d.Lines){Text(l.Name,200,"费用项名称",true);Money.Check(l.Amount,false);}Money.Check(d.Subtotal,false);
        return Atomic(()=>WriteRecord(d,old=>{}));
    }
    /// <summary>
    /// The counterparty must be a person and the status one of four values. A linked quote must
    /// belong to the same matter, and changing the status or amount of a contract that is or
    /// becomes signed requires a reason.
    /// </summary>
    public Contract SaveContract(Contract d){
        RequirePerson(d.Counterparty);Money.Check(d.Amount,false);ValidDate(d.Signed);ValidDate(d.Effective);
        Text(d.Number,200,"合同编号");
        if(!(new[]{"draft","signed","terminated","other"}).Contains(d.Status))throw new ArgumentException("合同状态无效。");
        return Atomic(()=>WriteRecord(d,old=>{
            if(d.QuoteId!=null){var q=Record<Quote>(d.QuoteId);if(q==null||q.MatterId!=d.MatterId)throw new ArgumentException("合同引用的报价须属于本事项。");}
            if(old!=null&&(old.Status=="signed"||d.Status=="signed")&&(old.Status!=d.Status||old.Amount!=d.Amount))Text(d.Reason,2000,"已签合同状态或金额变更原因",true);
        }));
    }
    /// <summary>
    /// Decisions of a matter form chains through PreviousId, and the current one is the decision no
    /// other decision replaces. None yields null, and two unreplaced decisions make SingleOrDefault
    /// throw.
    /// </summary>
    public Decision CurrentDecision(string matter){
        var ds=Records<Decision>().Where(d=>d.MatterId==matter).ToList();
        var replaced=new HashSet<string>(ds.Select(d=>d.PreviousId));
        return ds.SingleOrDefault(d=>!replaced.Contains(d.Id));
    }
    /// <summary>
    /// Decisions are append-only. A new decision must name the current one as PreviousId (null for
    /// the first), otherwise Conflict, and replacing one needs a reason.
    /// </summary>
    public Decision SaveDecision(Decision draft){
        var d=Clone(draft);d.Title="决策记录";RequirePerson(d.Person);ValidDate(d.Date,true);Text(d.Notes,20000,"决策说明",true);
        if(!(new[]{"pending","deferred","selected","withdrawn"}).Contains(d.Outcome))throw new ArgumentException("决策结果无效。");
        return Atomic(()=>{
            // An existing id with version 0 is a repeat and returns the stored decision; any edit
            // attempt is refused.
            var old=Record<Decision>(d.Id);if(old!=null)return d.Version==0?old:throw new InvalidOperationException("决策历史不可改写，请新增一条变更决策。");
            var current=CurrentDecision(d.MatterId);if((current==null?null:current.Id)!=d.PreviousId)throw Conflict();if(current!=null)Text(d.Reason,2000,"决策变更原因",true);
            if(d.MeetingId!=null && !Meetings().Any(m=>m.Id==d.MeetingId))throw new ArgumentException("来源会议不存在。");
            // Amount and quote snapshot are reset so only the selected branch below can set them.
            d.Amount=null;d.QuoteSnapshot=null;
            if(d.Outcome=="selected"){
                if(d.QuoteId!=null){
                    // A selected quote is read at the exact revision chosen, must belong to this
                    // matter, be complete and not invalid, and its amount, title, basis, full JSON
                    // and files are copied so later quote edits do not alter the decision.
                    var q=Revision<Quote>(d.QuoteId,d.QuoteVersion);if(q.MatterId!=d.MatterId||!q.Complete||q.Invalid)throw new ArgumentException("请选择本事项金额完整且有效的报价版本。");
                    d.Amount=q.Subtotal;d.Scope=q.Title;d.QuoteSnapshot=json.Serialize(q);d.Basis=q.Basis;
                    d.Files=d.Files.Concat(q.Files).Distinct().ToList();
                }else{
                    // Without a quote the total comes from the caller's draft and must be present,
                    // along with a scope and a pricing basis.
                    d.Amount=draft.Amount;Money.Check(d.Amount,false);
                    if(!d.Amount.HasValue)throw new ArgumentException("请填写明确选定的总额。");
                    Text(d.Scope,2000,"选定范围",true);Text(d.Basis,2000,"计价口径",true);
                }
            }else{d.QuoteId=null;d.QuoteVersion=0;}
            return WriteRecord(d,old2=>{});
        });
    }
    /// <summary>
    /// Sums non-voided refunds of one payment, optionally leaving out one refund id. For example
    /// refunds of 30 and 20 give 50, or 30 when the 20 is the one being edited.
    /// </summary>
    public long RefundTotal(string payment,string except=null){return Records<Refund>().Where(r=>r.PaymentId==payment&&r.Id!=except&&!r.Voided).Sum(r=>r.Amount);}
    /// <summary>
    /// A correction of a stored payment needs a reason, and a linked contract must belong to the
    /// same matter. A payment with live refunds cannot be voided or reduced below them, so with 40
    /// refunded an amount of 30 is refused.
    /// </summary>
    public Payment SavePayment(Payment d){d.Title="付款记录";
        RequirePerson(d.Payee);ValidDate(d.Date,true);Money.Check(d.Amount,true);
        return Atomic(()=>WriteRecord(d,old=>{
            if(old!=null)Text(d.Reason,2000,"付款更正、作废或恢复原因",true);
            if(d.ContractId!=null){var c=Record<Contract>(d.ContractId);if(c==null||c.MatterId!=d.MatterId)throw new ArgumentException("所选合同不属于本事项。");}
            // && binds tighter than ||, so the refusal covers voiding while refunded is positive
            // and keeping the payment with an amount below refunded.
            var refunded=RefundTotal(d.Id);if(d.Voided&&refunded>0||!d.Voided&&d.Amount<refunded)throw new ArgumentException("此笔已有有效退款，请先处理退款；付款金额不能少于已退金额。");
            // Another live payment in the same matter with the same date and amount requires a
            // note explaining the repeat.
            if(!d.Voided && Records<Payment>().Any(p=>p.Id!=d.Id&&p.MatterId==d.MatterId&&!p.Voided&&p.Date==d.Date&&p.Amount==d.Amount))Text(d.DuplicateReason,2000,"存在同日同金额付款，请填写重复记录说明",true);
        }));
    }
    /// <summary>
    /// A refund must point at a payment of the same matter, can never move to another payment, and
    /// cannot be dated before it.
    /// </summary>
    public Refund SaveRefund(Refund d){d.Title="退款记录";
        Money.Check(d.Amount,true);ValidDate(d.Date,true);Text(d.Notes,20000,"退款原因",true);
        return Atomic(()=>WriteRecord(d,old=>{
            var p=Record<Payment>(d.PaymentId);if(p==null||p.MatterId!=d.MatterId)throw new ArgumentException("退款必须关联本事项原付款。");
            if(old!=null){if(old.PaymentId!=d.PaymentId)throw new ArgumentException("退款不能改挂其他付款。");Text(d.Reason,2000,"退款更正、作废或恢复原因",true);}
            if(string.CompareOrdinal(d.Date,p.Date)<0)throw new ArgumentException("退款日期不能早于付款日期。");
            // Live refunds may not exceed the payment, which must itself be live; checked
            // arithmetic raises an overflow instead of wrapping. For a payment of 100 with 70
            // already refunded, a new 40 gives 110 and is refused.
            if(!d.Voided){if(p.Voided||checked(RefundTotal(d.PaymentId,d.Id)+d.Amount)>p.Amount)throw new ArgumentException("有效退款合计不能超过原付款，且原付款必须有效。");}
        }));
    }
    /// <summary>
    /// Budget and selected amounts are null when absent, while paid and refunded sums count only
    /// live records and are 0 when there are none.
    /// </summary>
    public FinanceTotals Totals(string matter){
        var bud=Record<Budget>(matter);var dec=CurrentDecision(matter);
        return new FinanceTotals{Budget=bud==null?(long?)null:bud.Amount,Selected=dec==null?(long?)null:dec.Amount,
            Paid=Records<Payment>().Where(p=>p.MatterId==matter&&!p.Voided).Sum(p=>p.Amount),
            Refunded=Records<Refund>().Where(r=>r.MatterId==matter&&!r.Voided).Sum(r=>r.Amount)};
    }
    /// <summary>
    /// A quote referenced by any decision or by any revision of any contract cannot be deleted;
    /// otherwise the row and all of its revisions are removed.
    /// </summary>
    public void DeleteQuote(Quote q){
        Atomic(()=>{var old=Record<Quote>(q.Id);if(old==null)return true;if(old.Version!=q.Version)throw Conflict();
            if(Records<Decision>().Any(d=>d.QuoteId==q.Id)||History<Contract>().Any(c=>c.QuoteId==q.Id))throw new InvalidOperationException("此报价已有决策或合同引用，请标为失效并保留历史。");
            Execute("DELETE FROM quotes WHERE id=?",q.Id);Execute("DELETE FROM ledger_versions WHERE kind='quotes' AND record_id=?",q.Id);return true;});
    }
    /// <summary>
    /// Yields every stored revision of one kind, so references in replaced revisions count too.
    /// </summary>
    IEnumerable<T> History<T>() where T:LedgerRecord{return Rows("SELECT body FROM ledger_versions WHERE kind=?",Table(typeof(T))).Select(r=>json.Deserialize<T>(r[0]));}
    /// <summary>
    /// A person counts as referenced by any revision of a contract, quote or payment, or by a
    /// current decision.
    /// </summary>
    public bool LedgerPersonReferenced(string id){return History<Contract>().Any(c=>c.Counterparty==id)||History<Quote>().Any(q=>q.Supplier==id)||Records<Decision>().Any(d=>d.Person==id)||History<Payment>().Any(p=>p.Payee==id);}
    /// <summary>
    /// A matter counts as referenced by any current ledger record of a matter-bound kind or by any
    /// asset link to it.
    /// </summary>
    public bool LedgerMatterReferenced(string id){return Records<Budget>().Any(r=>r.MatterId==id)||Records<Contract>().Any(r=>r.MatterId==id)||Records<Quote>().Any(r=>r.MatterId==id)||Records<Decision>().Any(r=>r.MatterId==id)||Records<Payment>().Any(r=>r.MatterId==id)||Links("matter",id).Any();}
    public bool LedgerMeetingReferenced(string id){return Links("meeting",id).Any()||Records<Decision>().Any(d=>d.MeetingId==id);}
    /// <summary>
    /// Both null means no link and passes. Otherwise the kind must be one of four and the record
    /// must exist; any other kind, or an id without a kind, fails.
    /// </summary>
    void RequireLinkTarget(string kind,string id){
        if(kind==null&&id==null)return;
        if(kind=="project"&&Projects().Any(p=>p.Id==id)||kind=="task"&&Find(id)!=null||kind=="matter"&&Matters().Any(m=>m.Id==id)||kind=="meeting"&&Meetings().Any(m=>m.Id==id))return;
        throw new ArgumentException("资料关联记录不存在。");
    }
    public List<AssetLink> Links(string kind,string id){return Rows("SELECT asset_id,kind,record_id,purpose FROM asset_links WHERE kind=? AND record_id=?",kind,id).Select(r=>new AssetLink{AssetId=r[0],Kind=r[1],RecordId=r[2],Purpose=r[3]}).ToList();}
    public List<AssetLink> AssetLinks(string id){return Rows("SELECT asset_id,kind,record_id,purpose FROM asset_links WHERE asset_id=?",id).Select(r=>new AssetLink{AssetId=r[0],Kind=r[1],RecordId=r[2],Purpose=r[3]}).ToList();}
    public void LinkAsset(string asset,string kind,string id,string purpose){Atomic(()=>{LinkAssetCore(asset,kind,id,purpose);return true;});}
    /// <summary>
    /// INSERT OR REPLACE updates the purpose when the link already exists; a null kind checks the
    /// asset but writes no link.
    /// </summary>
    void LinkAssetCore(string asset,string kind,string id,string purpose){
        RequireLinkTarget(kind,id);
        Text(purpose,2000,"资料用途");
        if(Record<Asset>(asset)==null)throw new ArgumentException("资料已不存在。");
        if(kind!=null)Execute("INSERT OR REPLACE INTO asset_links VALUES(?,?,?,?)",asset,kind,id,purpose);
    }
    /// <summary>
    /// Removes one link by its full key; a link that is not there changes nothing.
    /// </summary>
    public void UnlinkAsset(AssetLink link){Atomic(()=>{Execute("DELETE FROM asset_links WHERE asset_id=? AND kind=? AND record_id=?",link.AssetId,link.Kind,link.RecordId);return true;});}
    /// <summary>
    /// url sources must be absolute http or https without user info. local sources must be a
    /// drive-letter path such as C:\x, not a UNC path and with no further colon, and are normalized
    /// with GetFullPath. managed sources pass here and are checked in the callback below.
    /// </summary>
    public Asset SaveReference(Asset d,string kind=null,string record=null,string purpose=""){
        if(d.Source=="url"){Uri u;if(!Uri.TryCreate(d.Location,UriKind.Absolute,out u)||(u.Scheme!="http"&&u.Scheme!="https")||!string.IsNullOrEmpty(u.UserInfo))throw new ArgumentException("链接只支持不含账号密码的 http 或 https 地址。");}
        else if(d.Source=="local"){
            if(string.IsNullOrWhiteSpace(d.Location)||!Path.IsPathRooted(d.Location)||d.Location.StartsWith(@"\\")||d.Location.Length<3||d.Location[1]!=':'||d.Location.Substring(2).Contains(":"))
                throw new ArgumentException("请填写本机文件或文件夹的完整路径，例如 C:\\资料\\方案.pdf。");
            d.Location=Path.GetFullPath(d.Location);
        }else if(d.Source!="managed")throw new ArgumentException("资料来源无效。");
        // A managed asset cannot be created through this method (old is null), nor can its stored
        // file, hash or size change, and no asset may switch source.
        return Atomic(()=>{var saved=WriteRecord(d,old=>{if(d.Source=="managed"&&(old==null||old.Location!=d.Location||old.Hash!=d.Hash||old.Size!=d.Size)||(old!=null&&old.Source!=d.Source))throw new InvalidOperationException("托管资料内容不可覆盖，请添加新文件。");});
            if(kind!=null)LinkAssetCore(saved.Id,kind,record,purpose);return saved;});
    }
    /// <summary>
    /// Copies the source into the asset folder under a new GUID name, hashes the copy and records
    /// it in a transaction. Unless separate is set, identical content already stored as managed is
    /// reused, with the new copy deleted and only the link added.
    /// </summary>
    public Asset ImportAsset(string source,string title,string notes,string kind=null,string record=null,string purpose="",bool separate=false){
        Text(title,200,"资料名称",true);Text(notes,20000,"资料说明");RequireLinkTarget(kind,record);
        if(!File.Exists(source))throw new FileNotFoundException("请选择存在的本机文件。");
        Directory.CreateDirectory(AssetDirectory);
        // Refuses when the asset folder is a reparse point, so copies cannot land outside it.
        if((File.GetAttributes(AssetDirectory)&FileAttributes.ReparsePoint)!=0)throw new IOException("托管资料目录不能是重定向目录。");
        var id=Guid.NewGuid().ToString("N");
        // Keeps the source extension when it is at most 16 characters and alphanumeric after the
        // dot, so ".pdf" stays while ".my-ext" becomes ".bin".
        var name=id+(Path.GetExtension(source).Length<=16&&Path.GetExtension(source).Skip(1).All(char.IsLetterOrDigit)?Path.GetExtension(source):".bin");
        var path=Path.Combine(AssetDirectory,name);long size=0;
        try{
            // CreateNew refuses an existing target file, and the GUID name makes one unlikely.
            using(var input=new FileStream(source,FileMode.Open,FileAccess.Read,FileShare.Read))
            using(var output=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None)){
                // Copies in 64 KiB chunks and stops as soon as the running total passes
                // UploadLimitBytes, then flushes to disk before hashing.
                var buffer=new byte[65536];int n;
                while((n=input.Read(buffer,0,buffer.Length))>0){size+=n;if(size>UploadLimitBytes)throw new ArgumentException("文件超过上传大小限制（"+(UploadLimitBytes/1024/1024)+" MB）。");output.Write(buffer,0,n);}output.Flush(true);
            }
            string hash;
            // The SHA-256 is taken from the written copy rather than the source, as uppercase hex
            // with the dashes removed.
            using(var stream=File.OpenRead(path))using(var sha=System.Security.Cryptography.SHA256.Create())hash=BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","");
            var created=Atomic(()=>{
                // Finds stored managed content with the same hash, and this lookup is also the
                // duplicate check.
                var result=Records<Asset>().Find(a=>a.Source=="managed"&&a.Hash==hash);
                if(result!=null&&!separate){
                    // A matching record whose file is gone cannot be reused; the caller must ask
                    // for a separate copy.
                    if(!File.Exists(AssetPath(result)))throw new IOException("已有相同内容的资料，但托管副本丢失；请明确选择另存副本重新上传。");
                    if(kind!=null)LinkAssetCore(result.Id,kind,record,purpose);File.Delete(path);return result;
                }
                var d=new Asset{Id=id,Title=title,Notes=notes,Source="managed",Location=name,OriginalName=Path.GetFileName(source),Hash=hash,Size=size};
                var saved=WriteRecord(d,old=>{});if(kind!=null)LinkAssetCore(saved.Id,kind,record,purpose);
                return saved;});
            return created;
        }catch{if(File.Exists(path))File.Delete(path);throw;}
    }
    /// <summary>
    /// A url returns its address, and a local path returns as stored unless it belongs to another
    /// device. In cloud mode managed files are named by hash and extension, both checked first.
    /// Otherwise the stored name must be a bare file name that resolves inside the asset folder,
    /// with neither the folder nor the file a reparse point.
    /// </summary>
    public string AssetPath(Asset a){
        if(a.Source=="url")return a.Location;
        if(a.Source=="local"){
            if(CloudDeviceId!=null&&a.SourceDevice!=CloudDeviceId)throw new IOException("这是另一台设备的本机路径。请在来源设备打开，或将文件作为托管副本上传。");
            return a.Location;
        }
        if(CloudAssetDirectory!=null){
            var extension=Path.GetExtension(a.Location);
            // The hash must be 64 hex characters and the extension follow the ImportAsset rule, so
            // the combined name cannot carry path parts.
            if(a.Hash==null||a.Hash.Length!=64||a.Hash.Any(c=>!Uri.IsHexDigit(c))||extension.Length>16||extension.Skip(1).Any(c=>!char.IsLetterOrDigit(c)))
                throw new IOException("云端文件标识无效。");
            return Path.Combine(CloudAssetDirectory,a.Hash+extension);
        }
        if(a.Source!="managed" || string.IsNullOrWhiteSpace(a.Location) || Path.GetFileName(a.Location)!=a.Location || a.Location.Contains(":") || a.Location=="." || a.Location=="..")
            throw new IOException("资料存储路径无效。");
        var full=Path.GetFullPath(Path.Combine(AssetDirectory,a.Location));
        // Adding the separator to the prefix stops a sibling folder such as files2 from passing as
        // inside files.
        if(!full.StartsWith(Path.GetFullPath(AssetDirectory)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new IOException("资料存储路径超出范围。");
        if(Directory.Exists(AssetDirectory)&&(File.GetAttributes(AssetDirectory)&FileAttributes.ReparsePoint)!=0 || File.Exists(full)&&(File.GetAttributes(full)&FileAttributes.ReparsePoint)!=0)throw new IOException("资料存储位置不能是重定向路径。");
        return full;
    }

    /// <summary>供 UI 点击「打开」时校验路径；不修改数据库。</summary>
    public string ResolveAssetOpenPath(string id) {
        // Reads the asset fresh so a removed record gives a clear message rather than a stale
        // path.
        var a = Record<Asset>(id);
        if (a == null) throw new InvalidOperationException("资料已不存在，请刷新列表。");
        var path = AssetPath(a);
        if (a.Source == "url") {
            // Rechecks the stored address even though SaveReference checked it on write.
            if (!Uri.TryCreate(path, UriKind.Absolute, out var u) || (u.Scheme != "http" && u.Scheme != "https") || !string.IsNullOrEmpty(u.UserInfo))
                throw new ArgumentException("网页地址无效，只支持不含账号密码的 http 或 https 地址。");
            return path;
        }
        // Folders are returned without the extension check; files must exist and have one of the
        // listed extensions, compared in lower case.
        if (Directory.Exists(path)) return path;
        if (!File.Exists(path)) throw new IOException("文件或文件夹不存在，请更新路径或重新添加资料。");
        var ext = Path.GetExtension(path).ToLowerInvariant();
        string[] supported = {".pdf",".txt",".csv",".png",".jpg",".jpeg",".gif",".bmp",".doc",".docx",".xls",".xlsx",".ppt",".pptx"};
        if (!supported.Contains(ext))
            throw new InvalidOperationException("暂不支持直接打开此文件格式（"+(ext.Length==0?"无扩展名":ext)+"）。可另存文件或复制路径后，选择合适的程序打开。");
        return path;
    }

    public bool AssetContractReferenced(string id){return History<Contract>().Any(c=>c.Files.Contains(id));}
    /// <summary>
    /// Counts links plus distinct records of each kind whose revisions name the asset, with
    /// decisions counted on current records only.
    /// </summary>
    public int AssetReferenceCount(string id){return AssetLinks(id).Count+History<Contract>().Where(c=>c.Files.Contains(id)).Select(c=>c.Id).Distinct().Count()+History<Quote>().Where(q=>q.Files.Contains(id)).Select(q=>q.Id).Distinct().Count()+Records<Decision>().Count(d=>d.Files.Contains(id))+History<Payment>().Where(p=>p.Files.Contains(id)).Select(p=>p.Id).Distinct().Count()+History<Refund>().Where(r=>r.Files.Contains(id)).Select(r=>r.Id).Distinct().Count();}
    /// <summary>
    /// True when any revision of a quote, contract, payment or refund, or any current decision,
    /// lists the asset in its files.
    /// </summary>
    public bool AssetHistoricallyReferenced(string id){return History<Quote>().Any(q=>q.Files.Contains(id))||History<Contract>().Any(c=>c.Files.Contains(id))||Records<Decision>().Any(d=>d.Files.Contains(id))||History<Payment>().Any(p=>p.Files.Contains(id))||History<Refund>().Any(r=>r.Files.Contains(id));}
    /// <summary>
    /// Blocked while the asset has links or historical references. A managed file is first renamed
    /// aside inside the transaction; if the transaction fails it is renamed back, and after a
    /// commit the renamed file is deleted.
    /// </summary>
    public void DeleteAsset(Asset a){
        string moved=null,original=null;
        try{
            Atomic(()=>{
                var old=Record<Asset>(a.Id);if(old==null)return true;if(old.Version!=a.Version)throw Conflict();
                if(AssetLinks(a.Id).Any()||AssetHistoricallyReferenced(a.Id))throw new InvalidOperationException("资料仍有业务关联或历史证据引用，不能删除实体。");
                if(old.Source=="managed"){
                    original=AssetPath(old);
                    // The renamed name is the original plus ".deleting-" and a new GUID, so it
                    // cannot collide with another asset.
                    if(File.Exists(original)){moved=original+".deleting-"+Guid.NewGuid().ToString("N");File.Move(original,moved);}
                }
                Execute("DELETE FROM assets WHERE id=?",a.Id);Execute("DELETE FROM ledger_versions WHERE kind='assets' AND record_id=?",a.Id);return true;});
        }catch{
            if(moved!=null&&File.Exists(moved))File.Move(moved,original);
            throw;
        }
        if(moved!=null)File.Delete(moved);
    }

    // ---- 跨模块搜索与提醒管理。
    public static readonly string[] SearchKinds={"matter","task","person","meeting","project","asset","contract"};
    /// <summary>
    /// Any kind not matched, including contract and unknown values, gets the contract label.
    /// </summary>
    public static string SearchKindName(string kind){
        switch(kind){case "matter":return "事项";case "task":return "待办";case "person":return "人员";
            case "meeting":return "会议";case "project":return "项目";case "asset":return "资料";default:return "合同";}
    }
    /// <summary>
    /// Adds the settings table and the reminder claim columns when missing.
    /// </summary>
    void UpgradeReminderSettings(){Atomic(()=>{
        Execute("CREATE TABLE IF NOT EXISTS workspace_settings(key TEXT PRIMARY KEY,value TEXT NOT NULL)");
        var cols=new HashSet<string>(Rows("PRAGMA table_info(reminders)").Select(r=>r[1]));
        foreach(var c in new[]{"claim_owner","claim_until"})if(!cols.Contains(c))Execute("ALTER TABLE reminders ADD COLUMN "+c+" TEXT");
        return true;});
    }
    /// <summary>
    /// Popups count as enabled unless the stored value is exactly "off", so a missing row means on.
    /// </summary>
    public bool ReminderPopupsEnabled{get{var r=Rows("SELECT value FROM workspace_settings WHERE key='reminder_popups'").FirstOrDefault();return r==null||r[0]!="off";}}
    /// <summary>
    /// A single statement outside Atomic; INSERT OR REPLACE keeps one row for the key.
    /// </summary>
    public void SetReminderPopups(bool enabled){Execute("INSERT OR REPLACE INTO workspace_settings(key,value) VALUES('reminder_popups',?)",enabled?"on":"off");}
    /// <summary>
    /// First invalidates every live reminder that no longer matches its task's current active
    /// status, schedule revision, kind and due time, clearing its claim. Then it inserts a pending
    /// reminder for each active task with a due value; OR IGNORE skips any revision and kind
    /// already present, including seen ones, so a dismissed reminder is not revived.
    /// </summary>
    public void RecoverReminders(){Atomic(()=>{
        Execute(@"UPDATE reminders SET state='invalid',claim_owner=NULL,claim_until=NULL
                    WHERE state<>'invalid' AND NOT EXISTS(SELECT 1 FROM tasks t WHERE t.id=reminders.task_id
                    AND t.status IN ('todo','doing','waiting') AND t.schedule_revision=reminders.revision
                    AND reminders.kind=CASE WHEN t.status='waiting' THEN 'follow' ELSE 'explicit' END
                    AND reminders.due=CASE WHEN t.status='waiting' THEN t.follow_at ELSE t.reminder_at END)");
        Execute(@"INSERT OR IGNORE INTO reminders(id,task_id,revision,kind,due,state)
                    SELECT lower(hex(randomblob(16))),id,schedule_revision,
                    CASE WHEN status='waiting' THEN 'follow' ELSE 'explicit' END,
                    CASE WHEN status='waiting' THEN follow_at ELSE reminder_at END,'pending'
                    FROM tasks WHERE status IN ('todo','doing','waiting')
                    AND CASE WHEN status='waiting' THEN follow_at ELSE reminder_at END IS NOT NULL");
        return true;});
    }
    /// <summary>
    /// Claims due reminders from the candidates for owner for 30 seconds, earliest first. The
    /// conditional update only succeeds for a pending reminder with no claim or an expired one, so
    /// a claim stamped at 10:00:00 holds until 10:00:30 and another owner asking at 10:00:20 gets
    /// nothing. The returned list holds only the reminders claimed.
    /// </summary>
    public List<Reminder> ClaimReminders(IEnumerable<Reminder> candidates,string owner,DateTime localNow){
        if(string.IsNullOrWhiteSpace(owner))throw new ArgumentException("提醒显示实例不能为空。");
        var ids=candidates.Select(r=>r.Id).Distinct().ToList();
        return Atomic(()=>{var result=new List<Reminder>();
            // With popups disabled nothing is claimed and an empty list is returned.
            if(!ReminderPopupsEnabled)return result;
            bool inCandidates(Reminder r){return ids.Contains(r.Id);}
            foreach(var reminder in DueReminders(localNow).Where(inCandidates).OrderBy(r=>r.Snoozed??r.Due).ThenBy(r=>r.Id)){
                if(Execute("UPDATE reminders SET claim_owner=?,claim_until=? WHERE id=? AND state='pending' AND (claim_until IS NULL OR claim_until<=?)",
                    owner,WorkTime.Stamp(localNow.AddSeconds(30)),reminder.Id,WorkTime.Stamp(localNow))==1)result.Add(reminder);
            }
            return result;});
    }
    /// <summary>
    /// Releases every claim held by owner without changing reminder state.
    /// </summary>
    public void ReleaseReminderClaims(string owner){Execute("UPDATE reminders SET claim_owner=NULL,claim_until=NULL WHERE claim_owner=?",owner);}
    /// <summary>
    /// Only reminders still pending change; ids already seen or invalid are skipped without error,
    /// and duplicates are handled once.
    /// </summary>
    public void MarkReminderBatchSeen(IEnumerable<string> ids){
        Atomic(()=>{foreach(var id in ids.Distinct())Execute("UPDATE reminders SET state='seen',snoozed=NULL,claim_owner=NULL,claim_until=NULL WHERE id=? AND state='pending'",id);return true;});
    }
    /// <summary>
    /// The term is trimmed and limited to 200 characters, and an empty kind means all kinds. An
    /// empty term returns an empty result, a read-only projection searches without a transaction
    /// since Execute would throw, and otherwise a deferred BEGIN gives all the reads one snapshot.
    /// </summary>
    public SearchResults Search(SearchOptions options){
        var term=(options.Query??"").Trim();Text(term,200,"搜索词");
        if(options.Kind!=""&&!SearchKinds.Contains(options.Kind))throw new ArgumentException("请选择有效搜索类型。");
        if(term.Length==0)return new SearchResults{Query=term};
        if(CloudProjectionReadOnly)return SearchCore(options,term);
        Execute("BEGIN");
        try{
            var value=SearchCore(options,term);
            Execute("COMMIT");
            return value;
        }catch{
            try{Execute("ROLLBACK");}catch{}
            throw;
        }
    }
    /// <summary>
    /// Loads every entity once and matches in memory; the lookup functions below return a
    /// placeholder for unknown ids instead of throwing.
    /// </summary>
    SearchResults SearchCore(SearchOptions options,string term){
        var tasks=All();var persons=People();var themes=Matters();var projects=Projects();
        var meetings=Meetings();
        var assets=Records<Asset>();
        var contracts=Records<Contract>();
        var found=new List<SearchHit>();
        Func<string,string> pn=id=>persons.Where(p=>p.Id==id).Select(p=>p.Display).FirstOrDefault()??"未关联人员";
        Func<string,string> mn=id=>themes.Where(m=>m.Id==id).Select(m=>m.Title).FirstOrDefault()??"独立记录";
        Func<string,string> pj=id=>projects.Where(p=>p.Id==id).Select(p=>p.Title).FirstOrDefault()??"无所属项目";

        // Ranks a hit 0 for an exact name match ignoring case, 1 when the name contains the term,
        // and 2 when some field does. The first matching field in array order supplies the
        // snippet, and completed or cancelled items are dropped unless the options include them.
        Action<string,string,string,string,string,string,string,KeyValuePair<string,string>[]> add=(kind,id,title,name,status,updated,context,fields)=>{
            if(options.Kind!=""&&options.Kind!=kind)return;
            if(status=="completed"&&!options.IncludeCompleted||status=="cancelled"&&!options.IncludeCancelled)return;
            int rank=string.Equals(name,term,StringComparison.OrdinalIgnoreCase)?0:ContainsText(name,term)?1:2;
            var field=fields.FirstOrDefault(f=>ContainsText(f.Value,term));
            if(rank==2&&field.Key==null)return;
            var snippet=rank<2?"名称："+SearchExcerpt(name,term):field.Key+"："+SearchExcerpt(field.Value,term);
            found.Add(new SearchHit{Kind=kind,Id=id,Title=title,Context=context,Snippet=snippet,Status=status,Updated=updated??"",Rank=rank});
        };

        foreach(var m in themes)add("matter",m.Id,m.Title,m.Title,m.Status,m.Updated,pj(m.ProjectId)+" · "+pn(m.Owner),
            new[]{Field("目标",m.Description),Field("阶段",m.Phase),Field("负责人",pn(m.Owner)),Field("项目",pj(m.ProjectId))});
        foreach(var t in tasks){var m=themes.Where(x=>x.Id==t.MatterId).FirstOrDefault();
            add("task",t.Id,t.Title,t.Title,t.Status,t.Updated,mn(t.MatterId)+" · "+pj(m==null?t.DirectProjectId:m.ProjectId)+" · "+pn(t.Owner),
                new[]{Field("说明",t.Notes),Field("负责人",pn(t.Owner)),Field("等待对象",t.WaitingPerson==null?"":pn(t.WaitingPerson)),Field("所属事项",mn(t.MatterId)),Field("项目",pj(m==null?t.DirectProjectId:m.ProjectId))});}
        foreach(var p in persons)add("person",p.Id,p.Display,p.Name,"active",p.Updated,p.Department+" · "+p.Role,
            new[]{Field("公司",p.Organization),Field("部门",p.Department),Field("职务",p.Role),Field("描述",p.Description)});
        foreach(var m in meetings)add("meeting",m.Id,m.Title,m.Title,m.Status,m.Updated,(m.Start==null?"时间待定":WorkTime.Show(m.Start))+" · "+string.Join("、",m.MatterIds.Select(mn)),
            new[]{Field("议题",m.Agenda),Field("讨论",m.Discussion),Field("纪要",m.Minutes),Field("会议决定文本",m.Decisions),Field("地点",m.Location),Field("参会名单",string.Join("、",m.Attendees.Select(pn)))});
        foreach(var item in projects)add("project",item.Id,item.Title,item.Title,item.Status,item.Updated,pn(item.Owner),
            new[]{Field("目标",item.Description),Field("负责人",pn(item.Owner))});
        foreach(var a in assets)add("asset",a.Id,a.Title,a.Title,"active",a.Updated,a.Source=="managed"?"托管副本":a.Source=="local"?"本机路径":"网页链接",
            new[]{Field("原文件名",a.OriginalName),Field("说明",a.Notes)});
        // A terminated contract counts as cancelled for the status filter.
        foreach(var c in contracts)add("contract",c.Id,c.Title,c.Title,c.Status=="terminated"?"cancelled":c.Status,c.Updated,mn(c.MatterId)+" · "+pn(c.Counterparty),
            new[]{Field("合同编号",c.Number),Field("对方",pn(c.Counterparty)),Field("说明",c.Notes),Field("所属事项",mn(c.MatterId))});

        // Total counts every hit before the per-kind limits are applied.
        var value=new SearchResults{Query=term,Total=found.Count};
        foreach(var kind in SearchKinds){
            // Within a kind, hits are ordered by rank, then by updated text newest first under
            // ordinal comparison, then by id.
            var ordered=found.Where(h=>h.Kind==kind).OrderBy(h=>h.Rank).ThenByDescending(h=>h.Updated,StringComparer.Ordinal).ThenBy(h=>h.Id,StringComparer.Ordinal).ToList();
            if(ordered.Count==0)continue;
            // A missing limit reads as 0, and the clamp raises it to 10; the largest allowed is
            // 10000.
            int limit;options.Limits.TryGetValue(kind,out limit);limit=Math.Max(10,Math.Min(10000,limit));
            value.Groups.Add(new SearchGroup{Kind=kind,Label=SearchKindName(kind),Total=ordered.Count,Hits=ordered.Take(limit).ToList()});
        }
        return value;
    }
    static KeyValuePair<string,string> Field(string key,string value){return new KeyValuePair<string,string>(key,value??"");}
    static bool ContainsText(string value,string term){return (value??"").IndexOf(term,StringComparison.OrdinalIgnoreCase)>=0;}
    /// <summary>
    /// Shows up to 24 characters before the match and 120 in total, with line breaks flattened and
    /// ellipses marking cut text. A match at index 50 of a 300-character text gives start 26,
    /// length 120, and ellipses on both sides.
    /// </summary>
    static string SearchExcerpt(string value,string term){
        value=(value??"").Replace('\r',' ').Replace('\n',' ');
        int i=value.IndexOf(term,StringComparison.OrdinalIgnoreCase);int start=Math.Max(0,i-24);
        int len=Math.Min(120,value.Length-start);
        return (start>0?"…":"")+value.Substring(start,len)+(start+len<value.Length?"…":"");
    }

    /// <summary>
    /// Only an existing managed asset whose file is present can be copied out. The target must lie
    /// outside the asset folder, and neither the target file nor any existing folder above it may
    /// be a reparse point; an existing target is overwritten.
    /// </summary>
    public void CopyAssetTo(Asset asset,string destination){
        var current=Record<Asset>(asset.Id);
        if(current==null||current.Source!="managed")throw new InvalidOperationException("只能另存已存在的托管副本。");
        var path=AssetPath(current);if(!File.Exists(path))throw new IOException("托管文件已丢失，请重新添加资料。");
        var target=Path.GetFullPath(destination);
        var root=Path.GetFullPath(AssetDirectory)+Path.DirectorySeparatorChar;
        if(target.StartsWith(root,StringComparison.OrdinalIgnoreCase))throw new ArgumentException("请选择资料库以外的位置，不能覆盖其他资料或历史依据。");
        if(File.Exists(target)&&(File.GetAttributes(target)&FileAttributes.ReparsePoint)!=0)throw new ArgumentException("另存目标不能是重定向文件，请选择普通本机文件名。");
        // 另存不能经由已存在的联接层进入其他位置。
        for(var folder=new DirectoryInfo(Path.GetDirectoryName(target));folder!=null;folder=folder.Parent)
            if(folder.Exists&&(folder.Attributes&FileAttributes.ReparsePoint)!=0)throw new ArgumentException("另存位置不能经过重定向目录，请选择普通本机文件夹。");
        File.Copy(path,target,true);
    }

    // ---- 云端投影：已接入对象一次性替换为权威快照。
    void ProjectRow(string table,string columns,params object[] values){
        // Builds one placeholder per value and converts each value with the invariant culture, so
        // numbers never pick up local separators; callers pass flags as 1 or 0.
        var sql="INSERT INTO "+table+" ("+columns+") VALUES ("+string.Join(",",values.Select(v=>"?"))+")";
        Execute(sql,values.Select(v=>v==null?null:Convert.ToString(v,CultureInfo.InvariantCulture)).ToArray());
    }
    /// <summary>
    /// Replaces the whole workspace with a cloud snapshot in one transaction: it deletes every
    /// listed table, rebuilds rows from the snapshot records, derives change history from
    /// consecutive versions, then writes the ledger, reminders, settings, links and legacy history.
    /// The finally block sets read-only again whether or not it succeeded.
    /// </summary>
    internal void ProjectCloud(Snapshot snapshot){
        CloudProjectionReadOnly=false;
        try{Atomic(()=>{
            foreach(var table in new[]{"tasks","people","matters","projects","meetings","participants","meeting_people","meeting_matters","meeting_tasks",
            "task_history_people","task_changes","followups","followup_corrections","matter_changes","meeting_changes","reminders","workspace_settings",
            "assets","contracts","budgets","quotes","decisions","payments","refunds","ledger_versions","asset_links"})
                Execute("DELETE FROM "+table);
            // A null snapshot leaves every listed table empty.
            if(snapshot==null)return true;
            var all=WorkData.All(snapshot).ToList();
            // Adds a self person when the snapshot has none, so tasks owned by 'self' resolve to
            // someone.
            if(!all.Any(r=>r.kind=="person" && r.id=="self"))all.Add(new WorkRecord{kind="person",id="self",title="我",is_self=true,version=1});
            foreach(var r in all){
                // Uses the record's update time, else its creation time, else the server time, so
                // updated columns are never null.
                var at=r.updated_at??r.created_at??snapshot.server_time;
                switch(r.kind){
                    case "person":
                        ProjectRow("people","id,name,organization,department,role,description,phone,email,is_self,version,updated",r.id,r.title,r.organization,r.department,r.role,r.notes,r.phone,r.email,r.is_self?1:0,r.version,at);
                        break;
                    case "project":
                        ProjectRow("projects","id,title,description,owner,target,status,completed,followed,version,updated",r.id,r.title,r.notes,r.owner,r.due_date,r.status,r.completed_at,r.followed?1:0,r.version,at);
                        break;
                    case "matter":
                        ProjectRow("matters","id,title,description,owner,phase,due,due_time,status,completed,version,updated,project_id,followed",r.id,r.title,r.notes,r.owner,r.phase,r.due_date,CloudTask.Clock(r.due_time),r.status,r.completed_at,r.version,at,r.project_id,r.followed?1:0);
                        break;
                    case "meeting":
                        ProjectRow("meetings","id,title,start_at,end_at,location,agenda,discussion,minutes,decisions,status,cancel_reason,direct_project_id,version,updated",r.id,r.title,r.start_at,r.end_at,r.location,r.agenda,r.discussion,r.minutes,r.decisions,r.status,r.cancel_reason,r.project_id,r.version,at);
                        Execute("UPDATE meetings SET calendar_task_id=? WHERE id=?",r.calendar_task_id,r.id);
                        foreach(var person in r.attendees)ProjectRow("meeting_people","meeting_id,person_id",r.id,person);
                        foreach(var matter in r.matter_ids)ProjectRow("meeting_matters","meeting_id,matter_id",r.id,matter);
                        foreach(var task in r.task_ids)ProjectRow("meeting_tasks","meeting_id,task_id",r.id,task);
                        break;
                    case "task":
                        ProjectRow("tasks","id,title,notes,planned,due,done,version,created,updated,completed,status,owner,matter_id,waiting_person,follow_at,reminder_at,planned_time,due_time,schedule_revision,previous_status,previous_waiting,previous_follow,cancel_reason,cancelled,direct_project_id,origin_meeting_id,planned_minutes",
                            r.id,r.title,r.notes??"",r.planned_date,r.due_date,r.status=="completed"?1:0,r.version,r.created_at??at,at,r.completed_at,r.status,r.owner??"self",r.matter_id,r.waiting_person,r.follow_at,r.reminder_at,CloudTask.Clock(r.planned_time),CloudTask.Clock(r.due_time),r.schedule_revision,r.previous_status,r.previous_waiting,r.previous_follow,r.cancel_reason,r.cancelled_at,r.direct_project_id,r.origin_meeting_id,r.planned_minutes);
                        break;
                    case "followup":
                        ProjectRow("followups","id,task_id,person_id,person_name,occurred,recorded,content,outcome,next_at,reverted,version",r.id,r.task_id,r.person_id,r.person_name,r.occurred_at,r.recorded_at,r.notes,r.outcome,r.next_at,r.reverted_at,r.version);
                        break;
                }
                if(r.kind=="task" || r.kind=="matter")
                    foreach(var person in r.participants)ProjectRow("participants","kind,record_id,person_id,note",r.kind,r.id,person.Key,person.Value);
            }
            foreach(var group in (snapshot.history??new WorkHistory[0]).GroupBy(h=>h.kind+"|"+h.id)){
                WorkRecord previous=null;foreach(var h in group.OrderBy(x=>x.version)){
                    // Round-trips the stored snapshot through JSON to read it as a WorkRecord.
                    var row=Json.Read<WorkRecord>(Json.Write(h.snapshot));var at=h.recorded_at??row.updated_at??snapshot.server_time;
                    // Waiting people are named as they were at the change time through
                    // HistoryPerson, matching the names SaveTaskCore stores.
                    if(h.kind=="task" && previous!=null && (row.status!=previous.status||row.waiting_person!=previous.waiting_person||row.follow_at!=previous.follow_at))
                        ProjectRow("task_changes","id,task_id,changed,from_status,to_status,old_person,new_person,old_follow,new_follow,reason",
                            h.id+"/"+h.version,h.id,at,previous.status,row.status,HistoryPerson(snapshot,previous.waiting_person,at),HistoryPerson(snapshot,row.waiting_person,at),previous.follow_at,row.follow_at,row.cancel_reason??h.reason);
                    if(h.kind=="followup" && previous!=null && row.notes!=previous.notes)
                        ProjectRow("followup_corrections","id,follow_id,old_content,new_content,reason,changed",h.id+"/"+h.version,h.id,previous.notes,row.notes,h.reason??"更正记录",at);
                    if(h.kind=="matter" && previous!=null && row.status!=previous.status)
                        ProjectRow("matter_changes","id,matter_id,status,changed",h.id+"/"+h.version,h.id,row.status,at);
                    if(h.kind=="meeting" && previous!=null && row.status!=previous.status)
                        ProjectRow("meeting_changes","id,meeting_id,changed,from_status,to_status,reason",h.id+"/"+h.version,h.id,at,previous.status,row.status,row.cancel_reason??h.reason);
                    previous=row;
                }
            }
            foreach(var l in snapshot.ledger){
                // The ledger kind becomes a table name in the INSERT, so only the seven ledger
                // table names are accepted.
                if(!(new[]{"assets","contracts","budgets","quotes","decisions","payments","refunds"}).Contains(l.kind))throw new InvalidOperationException("云端记录类型无效。");
                var row=l.Record();
                ProjectRow(l.kind,"id,matter_id,version,body,updated",row.Id,row.MatterId,row.Version,Json.Write(l.body),row.Updated);
            }
            foreach(var l in snapshot.ledger_history){
                var row=l.Record();
                ProjectRow("ledger_versions","kind,record_id,revision,body,reason,recorded",l.kind,row.Id,row.Version,Json.Write(l.body),row.Reason,row.Updated);
            }
            foreach(var r in snapshot.reminders)
                ProjectRow("reminders","id,task_id,revision,kind,due,state,snoozed",r.id,r.task_id,r.revision,r.kind,r.due,r.state,r.snoozed);
            ProjectRow("workspace_settings","key,value","reminder_popups",snapshot.reminder_popups?"on":"off");
            foreach(var l in snapshot.asset_links)
                ProjectRow("asset_links","asset_id,kind,record_id,purpose",l.AssetId,l.Kind,l.RecordId,l.Purpose);
            // Maps each legacy history table to its column list; a missing key in a row is written
            // as NULL.
            var history=new Dictionary<string,string>{{"task_changes","id,task_id,changed,from_status,to_status,old_person,new_person,old_follow,new_follow,reason,follow_id"},{"task_history_people","task_id,person_id"},
            {"matter_changes","id,matter_id,status,changed"},{"meeting_changes","id,meeting_id,changed,from_status,to_status,reason"},{"followup_corrections","id,follow_id,old_content,new_content,reason,changed"}};
            if(snapshot.import_legacy!=null)foreach(var entry in history)if(snapshot.import_legacy.TryGetValue(entry.Key,out var rows)&&rows!=null){
                var columns=entry.Value.Split(',');
                foreach(var row in rows)ProjectRow(entry.Key,entry.Value,columns.Select(c=>row.ContainsKey(c)?row[c]:null).ToArray());
            }
            return true;});
        }finally{CloudProjectionReadOnly=true;}
    }
    /// <summary>
    /// Returns the person's name as of the given time: the latest person history version recorded
    /// at or before it, else the current record, else the raw id. A null id gives null.
    /// </summary>
    static string HistoryPerson(Snapshot s,string id,string at){
        if(id==null)return null;var time=DateTimeOffset.Parse(at,CultureInfo.InvariantCulture);
        var h=(s.history??new WorkHistory[0]).Where(x=>x.kind=="person"&&x.id==id&&x.recorded_at!=null&&DateTimeOffset.Parse(x.recorded_at,CultureInfo.InvariantCulture)<=time).OrderByDescending(x=>x.version).FirstOrDefault();
        var row=h==null?WorkData.Find(s,"person",id):Json.Read<WorkRecord>(Json.Write(h.snapshot));
        return row==null?id:row.title;
    }
}
}
