/*
 * Starts the desktop app, or runs it as a separate attachment-reading worker. It sets the default
 * thread cultures to zh-CN, then handles the unregister flag and tries to hand the arguments to an
 * installed copy. Only the primary instance continues: it builds a cloud client from the config
 * beside the executable, restores the identity and UI language, and runs the host window. Any
 * update-install action is captured from the host and run only after the window loop ends and the
 * client and instance are disposed.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using Microsoft.Toolkit.Uwp.Notifications;
using Microsoft.Web.WebView2.Core;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
using Misavex.Cloud;
namespace Misavex {
    static class P5Program {
        [STAThread] public static int Main(string[] args) {
            // The worker mode requires exactly one argument and is checked before the cultures are
            // set.
            if (args.Length == 1 && args[0] == "--assistant-attachment-read") return AssistantAttachmentReader.RunWorker();
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.GetCultureInfo("zh-CN");
            CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.GetCultureInfo("zh-CN");
            // Any exception from unregistering becomes exit code 1.
            if (args.Contains("--unregister-desktop")) { try { return DesktopInstallation.Unregister(); } catch { return 1; } }
            // Forwarding errors are swallowed so startup falls back to running locally; a
            // successful forward exits with 0.
            try { if (DesktopInstallation.ForwardToInstalled(args)) return 0; } catch { }
            int code; Action installAfterExit;
            try {
                using(var instance=new DesktopInstance(args)) {
                    if (!instance.Primary) return 0;
                    var client=new Cloud.CloudClient(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"cloud-config.json"),null,null,true);
                    try {
                        client.RestoreLocalIdentity(); client.RestoreUiLanguage(); var app=new System.Windows.Application{ShutdownMode=ShutdownMode.OnMainWindowClose}; UiText.Install(app.Resources); var host=new P5Host(client); host.SetupDesktop(instance);
                        // After the first render and a 1200 ms delay, a test notification is sent
                        // only if an account is current. The ok/error result is written as JSON
                        // beside the executable, and the notifier is hidden on success.
                        host.SetupOnlineUpdate(); if(args.Contains("--notification-check"))host.Window.ContentRendered+=async(s,e)=>{ await Task.Delay(1200);bool ok=client.Current!=null && host.Desktop.Send(client.Current.account,null,UiText.T("FlowySpace 测试通知"),UiText.T("点击返回 FlowySpace，检查新品牌通知入口。"),"brand-check",null);File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"brand-notification-check.json"),Cloud.Json.Write(new{ok,error=host.Desktop.Error}));if(ok)host.Desktop.Hide();};
                        code=app.Run(host.Window);
                        installAfterExit=host.InstallAfterExit;
                    } finally { client.Dispose(); }
                }
            } catch(Cloud.CloudFailure c) { DotoDialog.Show(c.Message,UiText.T("无法打开云端预览"),MessageBoxButton.OK,MessageBoxImage.Warning); return 0; }
            catch(Exception) { DotoDialog.Show(UiText.T("FlowySpace 云端预览未能启动，请检查配置与本机目录权限。"),UiText.T("启动未完成"),MessageBoxButton.OK,MessageBoxImage.Error); return 1; }
            // If the install fails, the user is warned and the exit code becomes 1 instead of the
            // app's code.
            if(installAfterExit!=null){ try{installAfterExit();}catch(Exception){ MessageBox.Show(UiText.T("未能启动更新安装。请重新打开 FlowySpace 后重试。"),"FlowySpace",MessageBoxButton.OK,MessageBoxImage.Warning);return 1;} }
            return code;
        }
    }
}
