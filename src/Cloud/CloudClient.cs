/*
 * Keeps the local identity state of a cloud-backed client. It checks a JSON config, builds two
 * HttpClients on one handler, and stores per-account session, pending-save and background-job
 * files under a root folder. Those files are encrypted with DPAPI for the current user and written
 * atomically. RestoreLocalIdentity follows the "current-account" pointer to a stored session, may
 * take a per-account lock file and loads pending saves; ForgetInvalidSession undoes these steps.
 * Current must be set before AccountDirectory or anything built on it is used.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Net;
using System.Net.Http;

namespace Misavex.Cloud {
internal sealed partial class CloudClient : IDisposable {
 public const string Project="PROJECT_REF";internal readonly string BaseUrl;const int Chunk=6291456;
 /// <summary>
 /// The verification page opened before a password sign-in, a registration and each mailed code
 /// (CaptchaRequest): verification_url in the config.
 /// </summary>
 internal readonly Uri VerificationPage;
 readonly HttpClient http,assistantHttp;readonly SemaphoreSlim sessionGate=new SemaphoreSlim(1,1),commandGate=new SemaphoreSlim(1,1);
 readonly string publishable,root;readonly bool enforceSingleInstance;internal readonly CloudActivity Activity=new CloudActivity();
 FileStream instanceLock;string instanceAccount;RecoveryGrant passwordRecovery;internal string GoogleExpectedAccount;
 AssistantCache assistantCache;string assistantCacheAccount,assistantSkillAccount;Dictionary<string,AssistantSkill> assistantSkillSelections;
 internal string BackgroundDirectory { get { return Path.Combine(AccountDirectory,"background"); } }
 /// <summary>
 /// A missing file gives an empty list; a file protected by another Windows user or with other
 /// entropy throws from Unprotect.
 /// </summary>
 internal static List<BackgroundSave> ReadBackground(string path)
 {
  if(!File.Exists(path)) return new List<BackgroundSave>();
  return ProtectedRead<List<BackgroundSave>>(path);
 }
 internal static void WriteBackground(string path,List<BackgroundSave> jobs)
 {
  ProtectWrite(path,jobs);
 }
 public Session Current { get; private set; }
 public PendingSave Pending { get; private set; }
 public string CacheWarning { get; private set; }
 public bool Connected { get; private set; }
 public DateTime RetryAfterUtc { get; private set; }
 public CloudClient(string configPath,string storageRoot=null,HttpMessageHandler handler=null,bool singleInstance=false)
 {
  enforceSingleInstance=singleInstance;
  // This setting is process-wide and limits every ServicePointManager-based connection to TLS 1.2.
  ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
  var values=Json.Read<Dictionary<string,string>>(File.ReadAllText(configPath));
  // Every address derives from the configured url ({url}/auth/v1, /rest/v1, /storage/v1, /functions/v1),
  // except the verification page, which has its own (verification_url) under the same rule.
  Uri url;if(values["project_ref"]!=Project||!Uri.TryCreate(values["url"],UriKind.Absolute,out url)||!Secure(url)||!Uri.TryCreate(values["verification_url"],UriKind.Absolute,out VerificationPage)||!Secure(VerificationPage)||!values["publishable_key"].StartsWith("sb_publishable_"))throw new InvalidOperationException(UiText.T("云端配置不匹配。"));
  BaseUrl=url.GetLeftPart(UriPartial.Path).TrimEnd('/');
  publishable=values["publishable_key"];root=storageRoot??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Doto",Project);
  // With redirects off, a 3xx reply comes back as a response instead of being followed.
  var configured=handler??new HttpClientHandler{AllowAutoRedirect=false};
  http=new HttpClient(configured){Timeout=TimeSpan.FromSeconds(20)};
  // disposeHandler false lets this client share the handler without disposing it; http owns it.
  // The longer timeout (115 s against 20 s) applies only here, and the default headers below are
  // added only to http.
  assistantHttp=new HttpClient(configured,false){Timeout=TimeSpan.FromSeconds(115)};
  http.DefaultRequestHeaders.Add("apikey",publishable);http.DefaultRequestHeaders.Add("X-Client-Info","doto-windows/0.5.7.4");
 }
 /// <summary>
 /// https, or plain http only to this machine (127.0.0.1, localhost, ::1).
 /// </summary>
 internal static bool Secure(Uri uri){return uri.Scheme==Uri.UriSchemeHttps||uri.Scheme==Uri.UriSchemeHttp&&uri.IsLoopback;}
 static long Now { get { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); } }
 /// <summary>
 /// Guid.Parse turns the account into lowercase hyphenated form. It throws if Current is null or
 /// the account is not a GUID.
 /// </summary>
 string AccountDirectory { get { return Path.Combine(root,Guid.Parse(Current.account).ToString()); } }
 /// <summary>
 /// Unprotect needs these same bytes, so changing them makes every stored file unreadable.
 /// </summary>
 static byte[] Entropy { get { return Encoding.UTF8.GetBytes("Doto|PROJECT_REF|v1"); } }
 static void AtomicWrite(string path,byte[] bytes)
 {
  // A fresh temp name per write keeps concurrent writes to the same path from sharing a temp file.
  Directory.CreateDirectory(Path.GetDirectoryName(path));string temporary=path+"."+Guid.NewGuid().ToString("N")+".tmp";
  // Replace swaps the new bytes over an existing file, and Move covers the first write. The
  // finally removes the temp file if writing or replacing failed.
  try{File.WriteAllBytes(temporary,bytes);if(File.Exists(path))File.Replace(temporary,path,null);else File.Move(temporary,path);}
  finally{if(File.Exists(temporary))File.Delete(temporary);}
 }
 static void ProtectWrite(string path,object value)
 {
  // The plaintext buffer is zeroed even when protecting or writing throws.
  byte[] plain=Encoding.UTF8.GetBytes(Json.Write(value));try{AtomicWrite(path,System.Security.Cryptography.ProtectedData.Protect(plain,Entropy,System.Security.Cryptography.DataProtectionScope.CurrentUser));}finally{Array.Clear(plain,0,plain.Length);}
 }
 static T ProtectedRead<T>(string path)
 {
  byte[] plain=System.Security.Cryptography.ProtectedData.Unprotect(File.ReadAllBytes(path),Entropy,System.Security.Cryptography.DataProtectionScope.CurrentUser);
  try{return Json.Read<T>(Encoding.UTF8.GetString(plain));}finally{Array.Clear(plain,0,plain.Length);}
 }
 public bool RestoreLocalIdentity()
 {
  string pointer=Path.Combine(root,"current-account");if(!File.Exists(pointer))return false;
  try
  {
   Guid account;if(!Guid.TryParse(File.ReadAllText(pointer),out account))return false;
   var restored=ProtectedRead<Session>(Path.Combine(root,account.ToString(),"session.dpapi"));
   // The session must name this project and the pointer's account in canonical form, and must be
   // marked remember; otherwise it is ignored.
   if(restored.project!=Project||restored.account!=account.ToString()||!restored.remember)return false;
   // A CloudFailure from AcquireInstance is not caught here and reaches the caller.
   AcquireInstance(restored.account);Current=restored;LoadPending();return true;
  }
  catch(IOException){return false;}
  catch(System.Security.Cryptography.CryptographicException){return false;}
  catch(ArgumentException){return false;}
 }
 void StoreSession()
 {
  // A session that is not remembered leaves nothing on disk, and any earlier copy and pointer are
  // removed.
  if(!Current.remember){string path=Path.Combine(AccountDirectory,"session.dpapi");if(File.Exists(path))File.Delete(path);ClearCurrentPointer();return;}
  // The session is written before the pointer, so a new pointer never names an account whose
  // session file is not yet written.
  ProtectWrite(Path.Combine(AccountDirectory,"session.dpapi"),Current);AtomicWrite(Path.Combine(root,"current-account"),Encoding.UTF8.GetBytes(Current.account));
 }
 void LoadPending()
 {
  string path=Path.Combine(AccountDirectory,"pending.dpapi");Pending=File.Exists(path)?ProtectedRead<PendingSave>(path):null;
 }
 static object CaptchaSecurity(CaptchaProof proof,string action,string email)
 {
  // Consume is called only when a proof is given, and its result is sent as captcha_token.
  return proof==null?null:new{captcha_token=proof.Consume(action,email)};
 }
 internal static string RegistrationEmail(string email)
 {
  email=(email??"").Trim();
  if(email.Length==0)throw new ArgumentException(UiText.T("请填写邮箱地址。"));
  try{var address=new System.Net.Mail.MailAddress(email);if(address.Address!=email||email.Length>200||!email.Contains("@"))throw new FormatException();}
  catch(FormatException){throw new ArgumentException(UiText.T("请填写有效的邮箱地址。"));}
  return email;
 }
 internal static void ValidateRegistration(string email,string password,string name)
 {
  RegistrationEmail(email);
  if(string.IsNullOrWhiteSpace(name)||name.Trim().Length>80)throw new ArgumentException(UiText.T("请填写姓名，最多 80 个字。"));
  ValidatePassword(password);
 }
 internal static void ValidatePassword(string password)
 {
  // The limit counts UTF-8 bytes: 24 CJK characters take 72 bytes and pass, while 25 take 75 and
  // fail.
  if(password==null||password.Length<8||Encoding.UTF8.GetByteCount(password)>72)throw new ArgumentException(UiText.T("密码至少 8 位，最长 72 字节；中文等字符会占用多个字节。"));
 }
 internal bool PasswordRecoveryReady { get { return passwordRecovery!=null&&DateTime.UtcNow<passwordRecovery.Expires; } }
 internal void DiscardPasswordRecovery()
 {
  // Access is nulled on the grant itself, so any other holder of the same object sees it cleared.
  if(passwordRecovery!=null)passwordRecovery.Access=null;passwordRecovery=null;
 }
 void RequireRecoverySignedOut()
 {
  if(Current!=null)throw new CloudFailure(UiText.T("请先退出当前账号，再使用找回密码。"),false,false,false,0);
 }
 public Snapshot ReadCache()
 {
  // Sessions that are not remembered never read the cache. Below, a snapshot for another account,
  // or any error, gives null.
  if(Current==null||!Current.remember)return null;
  string path=Path.Combine(AccountDirectory,"snapshot.db");
  if(!File.Exists(path))return null;
  try
  {
   using(WorkspaceCache cached=new WorkspaceCache(path,true)){var value=cached.Get();return value!=null&&value.account_id==Current.account?value:null;}
  }catch{return null;}
 }
 void ClearPending()
 {
  string path=Path.Combine(AccountDirectory,"pending.dpapi");if(File.Exists(path))File.Delete(path);Pending=null;
 }
 public void ForgetInvalidSession()
 {
  if(Current!=null){string path=Path.Combine(AccountDirectory,"session.dpapi");if(File.Exists(path))File.Delete(path);}
  // This must run before Current is nulled, because ClearCurrentPointer compares the pointer with
  // Current.account.
  ClearCurrentPointer();
  Current=null;Pending=null;Connected=false;ReleaseInstance();
 }
 void AcquireInstance(string account)
 {
  // This is a no-op when single-instance mode is off or the lock for this account is already held.
  if(!enforceSingleInstance||instanceAccount==account)return;
  string directory=Path.Combine(root,Guid.Parse(account).ToString());Directory.CreateDirectory(directory);
  FileStream next;
  // FileShare.None makes a second process opening the same lock file get an IOException.
  try{next=new FileStream(Path.Combine(directory,"instance.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);}
  catch(IOException){throw new CloudFailure(UiText.T("此账号的 FlowySpace 已在本机打开，请使用已打开的窗口。"),false,false,false,0);}
  // The new lock is taken before the old one is released, so a failure keeps the previous lock.
  ReleaseInstance();instanceLock=next;instanceAccount=account;
 }
 void ClearCurrentPointer()
 {
  // The pointer is removed only when it names the current account, so another account's pointer is
  // left alone.
  string pointer=Path.Combine(root,"current-account");if(Current!=null&&File.Exists(pointer)&&File.ReadAllText(pointer)==Current.account)File.Delete(pointer);
 }
 void ReleaseInstance()
 {
  if(instanceLock!=null)instanceLock.Dispose();instanceLock=null;instanceAccount=null;
 }
 /// <summary>
 /// assistantHttp is disposed before http, which owns the shared handler.
 /// </summary>
 public void Dispose(){DiscardPasswordRecovery();ReleaseInstance();assistantHttp.Dispose();http.Dispose();sessionGate.Dispose();commandGate.Dispose();}
 public string FilesDirectory { get { return Path.Combine(AccountDirectory,"files"); } }
 /// <summary>
 /// The device id is created on first read and shared by every account under the root; it is
 /// trimmed on read.
 /// </summary>
 public string DeviceId { get { string path=Path.Combine(root,"device-id");if(!File.Exists(path))AtomicWrite(path,Encoding.UTF8.GetBytes(Guid.NewGuid().ToString("N")));return File.ReadAllText(path).Trim(); } }
}
}
