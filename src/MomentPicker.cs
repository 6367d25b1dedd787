/*
 * Builds a labelled date-and-time input from a stored stamp and turns the user's entry back into a
 * stamp. When the moment is optional, a checkbox enables or disables the date and clock controls
 * together.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace Misavex {
    internal sealed class MomentPicker : StackPanel {
        public readonly DatePicker Date; public readonly ClockPicker Clock; public readonly CheckBox EnabledChoice;
        public MomentPicker(string label, string stamp, bool optional) {
            // A null stamp still fills the pickers with the current time, so they show a value
            // even while unchecked.
            var value = stamp == null ? WorkTime.Now : WorkTime.Local(stamp);
            Date = DateControl.Create(label, value.Date);
            Clock = new ClockPicker(label, value);
            if (optional) {
                EnabledChoice = new CheckBox { Content = UiText.T("开启提醒"), IsChecked = stamp != null, Margin = new Thickness(0,0,0,8) };
                AutomationProperties.SetName(EnabledChoice, label + UiText.T(" 开启提醒"));
                Children.Add(EnabledChoice); EnabledChoice.Checked += (s,e) => UpdateEnabled(); EnabledChoice.Unchecked += (s,e) => UpdateEnabled();
            }
            // Calling UpdateEnabled last applies the initial check state, disabling the controls
            // when the stamp was null.
            controls.Children.Add(Date); controls.Children.Add(Clock); Children.Add(controls); UpdateEnabled();
        }
        private readonly WrapPanel controls = new WrapPanel();
        private void UpdateEnabled() { controls.IsEnabled = EnabledChoice == null || EnabledChoice.IsChecked == true; }
        /// <summary>
        /// Unchecked gives null; otherwise the date and clock texts, joined by a space, are parsed,
        /// and a missing date throws.
        /// </summary>
        public string Stamp { get { if (EnabledChoice != null && EnabledChoice.IsChecked != true) return null; var day = Form.DateValue(Date); if (day == null) throw new ArgumentException(UiText.T("请选择日期。")); return WorkTime.ParseInput(day + " " + Clock.Text); } }
        /// <summary>
        /// Records the raw texts and check state, with "required" when there is no checkbox.
        /// </summary>
        public string Snapshot { get { return Date.Text + "|" + Clock.Text + "|" + (EnabledChoice == null ? "required" : EnabledChoice.IsChecked + ""); } }
    }
}
