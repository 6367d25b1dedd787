// Built: MarkSeen, the reminder detail's "取消稍后提醒" (P1Shell.RecordForms.cs), and SaveProject, the save
// of EditProject's fields (P1Shell.ProjectAndMeetingList.cs). Kept out: Snooze (built copy in P1Shell.RecordForms.cs),
// CompleteProject and LinkMatter (built copies in P1Shell.ProjectDetail.cs), and the menus ProjectMenu,
// MatterMenu and PersonMenu, which nothing calls.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using MessageBox = System.Windows.MessageBox;
using Button = System.Windows.Controls.Button;
using TextBox = System.Windows.Controls.TextBox;
using ComboBox = System.Windows.Controls.ComboBox;
using DatePicker = System.Windows.Controls.DatePicker;
namespace Misavex
{
    public sealed partial class P1Shell
    {
        async Task MarkSeen(Reminder r){
            // Seen passes zero and nulls, so no delay, time or expected lengths are sent.
            await commands.MarkReminders(new[]{r.Id},"seen",0,null,null);
            ClearReminderBanner();
            Refresh(); Note(UiText.T("已取消本次稍后提醒，业务安排保持原值。"));
        }
        // Built copy: Snooze in P1Shell.RecordForms.cs.
#if FIRST_COMMIT_COPY
        void Snooze(Reminder r){
            Form f=new Form(UiText.T("稍后提醒"),UiText.T("立即提醒确认的是业务执行时间不被系统覆盖；这里确认提醒推迟后的最早下一次弹出时间。"));
            // Uses After(r) when it has a value. Otherwise it falls back to now plus 1 hour for
            // "immediate" reminders and 12 hours for any other kind: 09:00 gives 10:00 or 21:00.
            var nextTime=After(r)??DateTime.Now.AddHours(r.Kind=="immediate"?1:12);
            ComboBox choice=f.Add(UiText.T("推迟到"),f.PickCode(new[]{"future_time","time"},new (string,string)[]{("future_time",UiText.T("按业务时间使用时间选择器")),("time",UiText.T("今天指定时间"))},"future_time"));
            MomentPicker custom=f.Moment(UiText.T("时间"),nextTime);choice.SelectionChanged+=delegate{custom.IsEnabled=Value(choice)=="future_time"||Value(choice)=="time";};custom.IsEnabled=Value(choice)=="future_time"||Value(choice)=="time";
            var expected=new Dictionary<string,long>();
            // Only a target or lead with non-blank text is recorded. It is keyed by its first
            // item, with the text length as the value: "abcd" gives 4. If both share a key, the
            // lead's length wins.
            if(r.Target!=null&&!string.IsNullOrWhiteSpace(r.Target.Item2))expected[r.Target.Item1]=r.Target.Item2.Length;
            if(r.Lead!=null&&!string.IsNullOrWhiteSpace(r.Lead.Item2))expected[r.Lead.Item1]=r.Lead.Item2.Length;
            async Task submit(){
                bool useCustom=Value(choice)=="future_time"||Value(choice)=="time"; string snoozed=useCustom?custom.Stamp:null;
                // A custom choice with no stamp is rejected before any command is sent.
                if(useCustom&&snoozed==null)throw new ArgumentException(UiText.T("请填写稍后提醒时间。"));
                await commands.MarkReminders(new[]{r.Id},"snooze",useCustom?0:int.Parse(Value(choice)),snoozed,expected);
                // These run only after MarkReminders returns. If it throws, the form stays open
                // and the banner stays up.
                f.Accept(); ClearReminderBanner(); Note(UiText.T("稍后提醒已保存，业务时间保持原值。"));
            }
            f.Show(submit,UiText.T("保存提醒"));
        }
#endif
		#region 最初提醒
		async Task SaveProject(Project p,Form f,TextBox title,TextBox desc,ComboBox owner,DatePicker target,CheckBox followed){
            // Compares the trimmed title against every other project. Declining the prompt returns
            // without saving.
            if(projects.Any(x=>x.Id!=p.Id&&x.Title==title.Text.Trim())&&!f.Confirm(UiText.T("已有同名项目，仍保存为独立项目吗？")))return;
            Project saved=await commands.SaveProject(new Project{Id=p.Id,Version=p.Version,Title=title.Text,Description=desc.Text,
                Owner=Value(owner),Target=Form.DateValue(target),Followed=followed.IsChecked==true});
            // Switches the view to the id returned by the save rather than p.Id.
            view.Kind="project";view.Id=saved.Id;f.Accept();Note(UiText.T("项目已保存。"));
        }
		#endregion
		#region 最初项目重点事项会议
        // Nothing calls ProjectMenu; built copy of CompleteProject: P1Shell.ProjectDetail.cs.
#if FIRST_COMMIT_COPY
		void ProjectMenu(Project p){
            ContextMenu m=new ContextMenu();
            m.Items.Add(new MenuItem{Header=UiText.T("重命名或修改说明"),Command=Command(delegate{EditProject(p);})});
            m.Items.Add(new MenuItem{Header=UiText.T("查看承接人"),Command=Command(delegate{Open("person",p.Owner);})});
            m.Items.Add(new MenuItem{Header=UiText.T("新建事项"),Command=Command(delegate{EditMatter(null,p.Id);})});
            m.Items.Add(new MenuItem{Header=UiText.T("将现有事项归入项目"),Command=Command(delegate{LinkMatter(p);})});
            m.Items.Add(new MenuItem{Header=UiText.T("建历史任务"),Command=Command(delegate{EditTask(null,null,p.Id,null,null,null);})});
            m.Items.Add(new MenuItem{Header=UiText.T("建历史会议"),Command=Command(delegate{EditMeeting(null,null,p.Id,null,null);})});
            m.Items.Add(new MenuItem{Header=p.Followed?UiText.T("取消关注"):UiText.T("关注"),Command=Command(async delegate{p.Followed=!p.Followed;await commands.SaveProject(p);Refresh();})});
            m.Items.Add(new MenuItem{Header=p.Status=="active"?UiText.T("完成项目"):UiText.T("重新打开"),Command=Command(async delegate{
                // Active projects go through the completion form instead of ending here. Reopening
                // needs its own confirmation.
                if(p.Status=="active"){CompleteProject(p);return;}
                if(!Confirm(UiText.T("重新打开项目，已完成的事项和待办保持原状态。"),"请确认"))return;await commands.EndProject(p,false);Refresh();
            })});
            // Taken once when the menu is built and shared by both submenus, so they always list
            // the same matters.
            List<Matter> own=matters.Where(x=>x.ProjectId==p.Id).ToList();
            MenuItem ownMatters=new MenuItem{Header=UiText.T("项目事项")};
            foreach(Matter matter in own){
                MenuItem row=new MenuItem{Header=Label(matter)};
                row.Items.Add(new MenuItem{Header=UiText.T("打开事项"),Command=Command(delegate{Open("matter",matter.Id);})});
                // Passing null as the target takes the matter out of its project.
                row.Items.Add(new MenuItem{Header=UiText.T("移出项目"),Command=Command(async delegate{if(!ConfirmMove(matter,null))return;await commands.MoveMatter(matter,null);Refresh();})});
                ownMatters.Items.Add(row);
            }
            m.Items.Add(ownMatters);
            MenuItem finance=new MenuItem{Header=UiText.T("项目财务")};
            foreach(Matter item in own)finance.Items.Add(new MenuItem{Header=Label(item),Command=Command(delegate{Open("finance",item.Id);})});
            m.Items.Add(finance);
            Open(m);
        }
        void CompleteProject(Project p){
            Form f=new Form(UiText.T("完成项目"),UiText.T("以下事项和待办仍在进行中，可先打开处理。"));
            // Each button closes the form before opening the record, so choosing one never
            // completes the project.
            foreach(Matter m in matters.Where(x=>x.ProjectId==p.Id&&x.Status=="active"))f.Button(Label(m),delegate{f.Accept();Open("matter",m.Id);});
            foreach(Todo t in todos.Where(x=>x.DirectProjectId==p.Id&&x.Active))f.Button(Label(t),delegate{f.Accept();Open("task",t.Id);});
            FormCommand submit=async delegate{await commands.EndProject(p,true);f.Accept();Note(UiText.T("项目已完成。"));};
            f.Show(submit,UiText.T("完成项目"));
        }
#endif
		#endregion
		#region 最初事项任务财务
        // Built copy of LinkMatter: P1Shell.ProjectDetail.cs; nothing calls MatterMenu or PersonMenu.
#if FIRST_COMMIT_COPY
		void LinkMatter(Project p){
            Form f=new Form(UiText.T("归入项目"));
            // Lists only matters not already in this project.
            ComboBox choice=f.Add(UiText.T("现有事项"),f.Picker(matters.Where(x=>x.ProjectId!=p.Id).Select(x=>((object)x,Label(x))).ToArray()));
            FormCommand submit=async delegate{Matter m=matters.Find(x=>x.Id==Value(choice));if(m==null)throw new ArgumentException(UiText.T("请选择事项。"));if(!ConfirmMove(m,p.Id))return;await commands.MoveMatter(m,p.Id);f.Accept();Note(UiText.T("已关联同一条事项记录。"));};
            f.Show(submit,UiText.T("归入项目"));
        }
        void MatterMenu(Matter m){
            ContextMenu menu=new ContextMenu();
            menu.Items.Add(new MenuItem{Header=UiText.T("查看所属项目"),Command=Command(delegate{Open("project",m.ProjectId);})});
            menu.Items.Add(new MenuItem{Header=m.Followed?UiText.T("取消关注"):UiText.T("关注"),Command=Command(async delegate{await commands.FollowMatter(m,!m.Followed);Refresh();})});
            menu.Items.Add(new MenuItem{Header=UiText.T("新建会议"),Command=Command(delegate{EditMeeting(null,m.Id,null,null,null);})});
            foreach(Meeting mt in meetings.Where(x=>x.MatterId==m.Id))menu.Items.Add(new MenuItem{Header=Label(mt),Command=Command(delegate{Open("meeting",mt.Id);})});
            Open(menu);
        }
        void PersonMenu(Person p){
            ContextMenu menu=new ContextMenu();
            // Only the three state labels filter projects: all history, active only, or completed
            // only. Any other personState value lists no projects.
            foreach(Project pr in projects.Where(x=>x.Owner==p.Id&&(personState=="全部历史"||(personState=="当前"&&x.Status=="active")||(personState=="已完成"&&x.Status=="completed"))))
                menu.Items.Add(new MenuItem{Header=Label(pr),Command=Command(delegate{Open("project",pr.Id);})});
            foreach(Meeting m in meetings.Where(x=>x.Attendees.Contains(p.Id)))
                menu.Items.Add(new MenuItem{Header=Label(m),Command=Command(delegate{Open("meeting",m.Id);})});
            menu.Items.Add(new MenuItem{Header=UiText.T("新建会议"),Command=Command(delegate{EditMeeting(null,null,null,p.Id,null);})});
            menu.Items.Add(new MenuItem{Header=UiText.T("关联现有会议"),Command=Command(delegate{LinkPersonMeeting(p);})});
            Open(menu);
        }
#endif
		#endregion
    }
}
