using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Web.Script.Serialization;
using System.IO.Pipes;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;
using WinForms = System.Windows.Forms;

namespace Misavex
{
    public sealed partial class P1Shell
    {
        private void BuildAssistantAttachmentControls(Grid composer, Border surface)
        {
            assistantAttachmentComposer = surface;
            assistantAttachmentCards = new UniformGrid { Columns = 2, Margin = new Thickness(0, 0, -8, 0) };
            assistantAttachmentScroll = new ScrollViewer
            {
                Content = assistantAttachmentCards, MaxHeight = 144,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Visibility = Visibility.Collapsed
            };
            assistantAttachmentIssue = AttachmentLabel("", 12);
            assistantAttachmentIssue.Foreground = UiTheme.Brush("#B22222");
            assistantAttachmentIssue.Margin = new Thickness(0, 0, 0, 4);
            assistantAttachmentRegion = new StackPanel { Margin = new Thickness(12, 12, 12, 0), Visibility = Visibility.Collapsed };
            assistantAttachmentRegion.Children.Add(assistantAttachmentScroll);
            assistantAttachmentRegion.Children.Add(assistantAttachmentIssue);
            composer.Children.Add(assistantAttachmentRegion);
            composer.SizeChanged += delegate
            {
                // Cards go to a single column when the composer is narrower than 640.
                assistantAttachmentCards.Columns = composer.ActualWidth < 640 ? 1 : 2;
                // Scroll height is a third of the main area minus 120, held between 60 and 144.
                // For example, a height of 600 gives (600-120)/3 = 160, which caps at 144.
                assistantAttachmentScroll.MaxHeight = Math.Min(144, Math.Max(60, (assistantMain.ActualHeight - 120) / 3));
            };

            assistantAttachPlus = AttachmentIconButton(UiText.T("添加附件"), "M10 4V16M4 10H16", 32, true);
            assistantAttachPlus.Background = UiTheme.Brush("#F4F6FA");
            assistantAttachPlus.Margin = new Thickness(10, 0, 0, 10);
            assistantAttachPlus.TabIndex = 1;
            assistantAttachPlus.HorizontalAlignment = HorizontalAlignment.Left;
            Grid.SetRow(assistantAttachPlus, 2);
            composer.Children.Add(assistantAttachPlus);

            var menuItems = new StackPanel();
            // Tab cycles inside the menu instead of leaving the popup.
            KeyboardNavigation.SetTabNavigation(menuItems, KeyboardNavigationMode.Cycle);
            assistantAttachUpload = AttachmentMenuRow(UiText.T("上传文件"), "M9 3H6Q3 3 3 6v2M3 12v3q0 2 2 2h3M9 3h4q2 0 2 2v3M11 12h7M14.5 8.5v7M7 3v4H3");
            assistantAttachUpload.Click += delegate { CloseAssistantAttachmentMenu(true); PickAssistantAttachments(); };
            menuItems.Children.Add(assistantAttachUpload);
            assistantAttachProjects = AttachmentMenuRow(UiText.T("选择项目资料"), "M2 6V16Q2 18 4 18H16Q18 18 18 16V7H10L8 4H4Q2 4 2 6M8 9H13L15 11V16H8ZM13 9V11H15");
            assistantAttachProjects.Click += delegate { CloseAssistantAttachmentMenu(false); OpenAssistantProjectFiles(); };
            menuItems.Children.Add(assistantAttachProjects);
            assistantAttachMenu = new Popup
            {
                Placement = PlacementMode.Top,
                PlacementTarget = assistantAttachPlus,
                VerticalOffset = -8,
                AllowsTransparency = true,
                StaysOpen = true,
                PopupAnimation = SystemParameters.ClientAreaAnimation ? PopupAnimation.Fade : PopupAnimation.None,
                Child = new Border
                {
                    Width = 238, CornerRadius = new CornerRadius(10), Padding = new Thickness(6),
                    Background = UiTheme.Brush("#FFFFFF"), BorderBrush = UiTheme.Brush("#DCE3EE"),
                    BorderThickness = new Thickness(1), Child = menuItems
                }
            };
            composer.Children.Add(assistantAttachMenu);
            assistantAttachPlus.Click += delegate
            {
                DismissAssistantSkillPicker();
                if (assistantAttachMenu.IsOpen)
                {
                    CloseAssistantAttachmentMenu(true);
                    return;
                }
                // Tag is cleared again in CloseAssistantAttachmentMenu. Keep the two paired.
                assistantAttachPlus.Tag = "active";
                assistantAttachMenu.IsOpen = true;
                assistantAttachUpload.Focus();
            };
            assistantAttachMenu.Opened += delegate
            {
                // Focus again once the popup has opened, queued at Input priority. Focus set
                // before the popup content is shown may not take. The IsOpen check skips this if
                // the menu was closed in between.
                assistantAttachUpload.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(delegate
                {
                    if (assistantAttachMenu.IsOpen) assistantAttachUpload.Focus();
                }));
            };
            menuItems.PreviewKeyDown += delegate(object sender, KeyEventArgs e)
            {
                if (e.Key == Key.Escape) { e.Handled = true; CloseAssistantAttachmentMenu(true); return; }
                if (e.Key == Key.Down || e.Key == Key.Up)
                {
                    e.Handled = true;
                    // With two rows, Up and Down both toggle between them. If the projects row is
                    // disabled, focus always goes to upload.
                    if (assistantAttachProjects.IsKeyboardFocused || !assistantAttachProjects.IsEnabled) assistantAttachUpload.Focus();
                    else assistantAttachProjects.Focus();
                }
            };
            Window.PreviewMouseDown += delegate(object sender, MouseButtonEventArgs e)
            {
                // StaysOpen is true, so outside clicks must close the menu here. Clicks on the
                // plus button are excluded so its own Click handler does the toggle, instead of
                // closing here and then reopening.
                if (assistantAttachMenu.IsOpen && !assistantAttachPlus.IsMouseOver && !menuItems.IsMouseOver) CloseAssistantAttachmentMenu(false);
            };
            // A StaysOpen popup would otherwise stay visible over other applications after the
            // window loses activation.
            Window.Deactivated += delegate { CloseAssistantAttachmentMenu(false); };
            // Re-render on return to the window only when local project files are attached, so
            // their cards are refreshed.
            Window.Activated += delegate { if (IsAssistantPage && CurrentAssistantAttachments().Any(f => f.projectFile != null && f.projectFile.Asset.Source == "local")) RenderAssistantAttachments(); };

            assistantDropHint = AttachmentLabel(UiText.T("松开以添加文件"), 12, true);
            assistantDropHint.IsHitTestVisible = false;
            assistantDropHint.Foreground = UiTheme.AccentInk;
            assistantDropHint.Background = UiTheme.Brush("#E8EFFF");
            assistantDropHint.Padding = new Thickness(10, 5, 10, 5);
            assistantDropHint.HorizontalAlignment = HorizontalAlignment.Center;
            assistantDropHint.VerticalAlignment = VerticalAlignment.Center;
            assistantDropHint.Visibility = Visibility.Collapsed;
            Grid.SetRow(assistantDropHint, 1);
            composer.Children.Add(assistantDropHint);

            Action languageChanged = delegate
            {
                CloseAssistantAttachmentMenu(false);
                CloseAssistantProjectFiles(false, false);
                assistantAttachPlus.ToolTip = UiText.T("添加附件");
                AutomationProperties.SetName(assistantAttachPlus, UiText.T("添加附件"));
                ((TextBlock)((StackPanel)assistantAttachUpload.Content).Children[1]).Text = UiText.T("上传文件");
                AutomationProperties.SetName(assistantAttachUpload, UiText.T("上传文件"));
                ((TextBlock)((StackPanel)assistantAttachProjects.Content).Children[1]).Text = UiText.T("选择项目资料");
                AutomationProperties.SetName(assistantAttachProjects, UiText.T("选择项目资料"));
                assistantDropHint.Text = UiText.T("松开以添加文件");
                RenderAssistantAttachments();
                UpdateAssistantInput();
            };
            UiText.Changed += languageChanged;
            // UiText.Changed is reached through the type, so unsubscribe when the window closes so
            // the handler and this window are no longer referenced from it.
            Window.Closed += delegate { UiText.Changed -= languageChanged; ResetAssistantAttachments(); };

            surface.AllowDrop = true;
            DragEventHandler updateDrop = delegate(object sender, DragEventArgs e)
            {
                if (!AssetFileDrop.HasFileDrop(e.Data)) return;
                e.Handled = true;
                // A drop is accepted only when attaching is allowed and the source permits Copy.
                // Otherwise the cursor shows None.
                bool ok = CanAttachAssistantFiles && ((int)e.AllowedEffects & (int)DragDropEffects.Copy) != 0;
                e.Effects = ok ? DragDropEffects.Copy : DragDropEffects.None;
                ShowAssistantAttachmentDrop(ok);
            };
            surface.PreviewDragEnter += updateDrop;
            surface.PreviewDragOver += updateDrop;
            surface.PreviewDragLeave += delegate(object sender, DragEventArgs e)
            {
                // DragLeave also fires when the pointer crosses into child elements. Hide the hint
                // only when the pointer is really outside the surface's bounds.
                if (!new Rect(surface.RenderSize).Contains(e.GetPosition(surface))) ShowAssistantAttachmentDrop(false);
            };
            surface.PreviewDrop += delegate(object sender, DragEventArgs e)
            {
                // Hide the hint first, so it clears for every drop, including non-file data and
                // refused drops.
                ShowAssistantAttachmentDrop(false);
                if (!AssetFileDrop.HasFileDrop(e.Data)) return;
                e.Handled = true;
                e.Effects = DragDropEffects.None;
                if (!CanAttachAssistantFiles || ((int)e.AllowedEffects & (int)DragDropEffects.Copy) == 0) return;
                string[] paths = e.Data.GetData(DataFormats.FileDrop, false) as string[];
                if (paths != null)
                {
                    e.Effects = DragDropEffects.Copy;
                    StageAssistantAttachments(paths);
                }
            };
        }

        private TextBlock AttachmentLabel(string text, int size, bool bold = false)
        {
            var label = AssistantText(text, size, bold);
            label.Foreground = UiTheme.Brush("#35435A");
            label.Margin = new Thickness(0);
            label.LineHeight = size + 5;
            return label;
        }

        private Button AttachmentIconButton(string label, string path, double size, bool round = false)
        {
            var btn = new Button
            {
                Width = size, Height = size, MinWidth = 0, MinHeight = 0, Padding = new Thickness(0),
                Foreground = UiTheme.Brush("#53627A"), ToolTip = label,
                Style = (Style)Window.Resources[round ? "AssistantAttachmentPlus" : "WindowTool"]
            };
            btn.Content = AttachmentIcon(path, 18, btn);
            AutomationProperties.SetName(btn, label);
            return btn;
        }

        private Button AttachmentMenuRow(string label, string path)
        {
            var btn = new Button
            {
                Height = 40, MinHeight = 0, Padding = new Thickness(8, 0, 8, 0), HorizontalContentAlignment = HorizontalAlignment.Left,
                Style = (Style)Window.Resources["AssistantAttachmentMenuRow"], Foreground = UiTheme.Brush("#35435A")
            };
            var content = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            content.Children.Add(AttachmentIcon(path, 18, btn));
            var text = AttachmentLabel(label, 14, false);
            text.Margin = new Thickness(10, 0, 0, 0);
            text.VerticalAlignment = VerticalAlignment.Center;
            content.Children.Add(text);
            btn.Content = content;
            AutomationProperties.SetName(btn, label);
            return btn;
        }

        private static FrameworkElement AttachmentIcon(string path, double size, Control owner = null, Brush stroke = null)
        {
            var icon = new System.Windows.Shapes.Path { Data = Geometry.Parse(path), Stroke = stroke, StrokeThickness = 1.5, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round };
            // Without an owner, the explicit stroke is used. With an owner, the stroke follows the
            // owner's Foreground.
            if (owner != null) icon.SetBinding(Shape.StrokeProperty, new System.Windows.Data.Binding("Foreground") { Source = owner });
            // Path data is drawn in a 20x20 space, and the Viewbox scales it to the requested
            // size. For example, 18 gives a factor of 0.9.
            var canvas = new Canvas { Width = 20, Height = 20, IsHitTestVisible = false };
            canvas.Children.Add(icon);
            return new Viewbox { Width = size, Height = size, Child = canvas, VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false };
        }

        private static FrameworkElement AssistantAttachmentFileIcon(string filename, double size)
        {
            // A name with no dot, a null name, or a trailing dot gives an empty extension and the
            // plain document icon. Only the last segment counts, so "a.tar.gz" gives "gz".
            int dot = (filename ?? "").LastIndexOf('.');
            string ext = dot < 0 ? "" : filename.Substring(dot + 1).ToLowerInvariant();
            switch (ext)
            {
                case "pdf": return AttachmentIcon("M4 2h8l4 4v12H4zM12 2v4h4M7 15c2-2 4-5 3-7c-2 0 0 6 3 6c2-1-3-3-6 1", size, null, UiTheme.Brush("#B22222"));
                case "doc": case "docx": case "rtf": case "odt": return AttachmentIcon("M4 2h8l4 4v12H4zM12 2v4h4M6.5 10l1.5 4 2-3.5 2 3.5 1.5-4", size, null, UiTheme.AccentInk);
                case "xls": case "xlsx": case "xlsm": case "xlsb": case "ods": return AttachmentIcon("M4 2h8l4 4v12H4zM12 2v4h4M4 9h12M4 13h12M9 9v9", size, null, UiTheme.Brush("#27815A"));
                case "csv": case "tsv": return AttachmentIcon("M3 4h14v12H3zM3 8h14M3 12h14M8 4v12M12 4v12", size, null, UiTheme.Brush("#5276BB"));
                case "ppt": case "pptx": case "odp": return AttachmentIcon("M4 2h8l4 4v12H4zM12 2v4h4M7 9h6v4H7zM9 15h2", size, null, UiTheme.Brush("#A56712"));
                case "png": case "jpg": case "jpeg": case "gif": case "bmp": case "webp": case "tif": case "tiff": case "svg": case "ico": case "avif": case "heic": case "heif":
                    return AttachmentIcon("M3 3h14v14H3zM3 14l4-4 3 3 2-2 5 5M12 7h0.2", size, null, UiTheme.Brush("#7050AD"));
                case "txt": case "md": case "log": return AttachmentIcon("M4 2h8l4 4v12H4zM12 2v4h4M7 9h3M7 12h6M7 15h6", size, null, UiTheme.Brush("#53627A"));
                default: return AttachmentIcon("M4 2h8l4 4v12H4zM12 2v4h4", size, null, UiTheme.Brush("#53627A"));
            }
        }

        private Point? AssistantAttachmentSendOrigin()
        {
            // Null means no animation: client-area animation is off, the page is hidden, or the
            // composer is not visible. The origin is 65% across and 12 px down the composer, in
            // assistantMain coordinates.
            if (!SystemParameters.ClientAreaAnimation || !IsAssistantPage || !assistantAttachmentComposer.IsVisible) return null;
            // The photo of the attachment cards is taken now, while the composer still shows
            // them; AnimateAssistantAttachmentSend flies it into the sent message.
            Size size = assistantAttachmentRegion.RenderSize;
            if (size.Width < 1 || size.Height < 1) return null;
            var shot = new RenderTargetBitmap((int)Math.Ceiling(size.Width), (int)Math.Ceiling(size.Height), 96, 96, PixelFormats.Pbgra32);
            shot.Render(assistantAttachmentRegion);
            shot.Freeze();
            assistantAttachmentPhoto = new AttachmentPhoto { Source = shot, Stretch = Stretch.Fill };
            assistantAttachmentPhoto.Measure(size);
            assistantAttachmentPhoto.Arrange(new Rect(size));
            return assistantAttachmentComposer.TranslatePoint(new Point(assistantAttachmentComposer.ActualWidth * .65, 12), assistantMain);
        }

        private void AnimateAssistantAttachmentSend(string thread, string turn, Point origin)
        {
            AssistantMessageText message;
            if (!assistantMessageViews.TryGetValue("user|" + turn, out message)) return;
            var textPanel = message.Parent as StackPanel;
            Border bubble = textPanel == null ? null : textPanel.Parent as Border;
            if (bubble == null) return;
            bubble.Opacity = 0;
            // Loaded priority runs after layout, so TranslatePoint and RenderSize below return
            // real positions for the new bubble.
            Window.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(delegate
            {
                // The bubble shows again whether or not the flight runs.
                bubble.Opacity = 1;
                if (!IsAssistantPage || !IsDescendantOf(bubble, assistantMain)) return;
                // Animate only for the draft thread while sends are pending. A thread's key is
                // removed once, so the counter drops once per send and never below zero.
                if (assistantDraftThreadId != thread || assistantPendingAttachmentAnimations == 0) return;
                if (assistantAttachmentSends.Remove(thread)) assistantPendingAttachmentAnimations = Math.Max(0, assistantPendingAttachmentAnimations - 1);
                Point destination = bubble.TranslatePoint(new Point(0, 0), assistantMain);
                // The ghost lands at 1120 ms. The timer removes it 120 ms later at 1240 ms, after
                // the last keyframe.
                const double ghostStart = .12;
                TimeSpan transferAt = TimeSpan.FromMilliseconds(1120);
                TimeSpan cleanupAt = TimeSpan.FromMilliseconds(1240);
                // Clone the photo so later changes to the composer image do not alter the ghost
                // mid-flight.
                var photo = new ImageBrush(CloneFrozenImageSource(assistantAttachmentPhoto.ImageSource));
                photo.Stretch = Stretch.UniformToFill; photo.AlignmentX = AlignmentX.Left; photo.AlignmentY = AlignmentY.Top;
                var ghost = new Border
                {
                    Width = assistantAttachmentPhoto.RenderSize.Width, Height = assistantAttachmentPhoto.RenderSize.Height,
                    Background = photo, ClipToBounds = true, Opacity = ghostStart, RenderTransformOrigin = new Point(.5, .5),
                    RenderTransform = new TransformGroup { Children = { new ScaleTransform(1, 1), new TranslateTransform() } }
                };
                Canvas.SetZIndex(ghost, 1);
                assistantMain.Children.Add(ghost);
                TranslateTransform move = (TranslateTransform)((TransformGroup)ghost.RenderTransform).Children[1];
                move.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimationUsingKeyFrames { KeyFrames =
                {
                    new SplineDoubleKeyFrame(origin.X, KeyTime.FromTimeSpan(TimeSpan.Zero)),
                    new SplineDoubleKeyFrame(destination.X, KeyTime.FromTimeSpan(transferAt), new KeySpline(.3,0,.25,.92))
                }});
                move.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimationUsingKeyFrames { KeyFrames =
                {
                    new SplineDoubleKeyFrame(origin.Y, KeyTime.FromTimeSpan(TimeSpan.Zero)),
                    new SplineDoubleKeyFrame(origin.Y - 76, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(500)), new KeySpline(.22,0,.36,1)),
                    new SplineDoubleKeyFrame(destination.Y, KeyTime.FromTimeSpan(transferAt), new KeySpline(.52,0,.42,1))
                }});
                ScaleTransform resize = (ScaleTransform)((TransformGroup)ghost.RenderTransform).Children[0];
                // Scale factor that brings the ghost to 58% of the message column. For example,
                // width 600 and photo width 200 give 600*.58/200 = 1.74.
                double targetWidth = assistantMessageWidth * .58 / assistantAttachmentPhoto.RenderSize.Width;
                // Target height is clamped to 112–160 px and then turned into a scale. For
                // example, a 90 px bubble and a 100 px photo give 112*90/100 = 100.8, which clamps
                // to 112, so the scale is 1.12.
                double targetHeight = Math.Min(160, Math.Max(112, 112 * bubble.RenderSize.Height / Math.Max(1, assistantAttachmentPhoto.RenderSize.Height))) / assistantAttachmentPhoto.RenderSize.Height;
                resize.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimationUsingKeyFrames { KeyFrames =
                {
                    new SplineDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.Zero)), new SplineDoubleKeyFrame(1.1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(220)), new KeySpline(.22,0,.36,1)),
                    new SplineDoubleKeyFrame(targetWidth, KeyTime.FromTimeSpan(transferAt), new KeySpline(.42,0,.18,1))
                }});
                resize.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimationUsingKeyFrames { KeyFrames =
                {
                    new SplineDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.Zero)), new SplineDoubleKeyFrame(1.1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(220)), new KeySpline(.22,0,.36,1)),
                    new SplineDoubleKeyFrame(targetHeight, KeyTime.FromTimeSpan(transferAt), new KeySpline(.42,0,.18,1))
                }});
                ghost.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimationUsingKeyFrames { KeyFrames =
                {
                    new SplineDoubleKeyFrame(ghostStart, KeyTime.FromTimeSpan(TimeSpan.Zero)), new SplineDoubleKeyFrame(.54, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(90))),
                    new SplineDoubleKeyFrame(.76, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(990))), new SplineDoubleKeyFrame(1, KeyTime.FromTimeSpan(transferAt))
                }});
                var cleanup = new DispatcherTimer { Interval = cleanupAt };
                cleanup.Tick += delegate
                {
                    cleanup.Stop();
                    assistantMain.Children.Remove(ghost);
                    bubble.Opacity = 1;
                };
                cleanup.Start();
            }));
        }

        private void CloseAssistantAttachmentMenu(bool focus)
        {
            // Returns early when the menu is not built or already closed, so callers can invoke it
            // unconditionally.
            if (assistantAttachMenu == null || !assistantAttachMenu.IsOpen) return;
            assistantAttachMenu.IsOpen = false;
            assistantAttachPlus.Tag = null;
            if (focus) assistantAttachPlus.Focus();
        }

        private void ShowAssistantAttachmentDrop(bool active)
        {
            if (assistantDropHint == null) return;
            assistantDropHint.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
            assistantAttachmentComposer.BorderBrush = UiTheme.Brush(active ? "#3467E8" : "#DCE3EE");
        }

        private void PickAssistantAttachments()
        {
            if (!CanAttachAssistantFiles) return;
            var dialog = new OpenFileDialog
            {
                Title = UiText.T("选择要分析的文件"), Multiselect = true, CheckFileExists = true, DereferenceLinks = true,
                Filter = UiText.T("可读取的文件") + "|" + AssistantAttachmentReader.FileDialogPattern
            };
            bool? result = dialog.ShowDialog(Window);
            if (result == true) StageAssistantAttachments(dialog.FileNames);
        }

        // Built copy: StageAssistantAttachments and QueueAssistantAttachments in P1Shell.AssistantAttachmentQueue.cs.
#if FIRST_COMMIT_COPY
        private async Task AddAssistantAttachments(string[] paths)
        {
            if (!CanAttachAssistantFiles || paths == null) return;
            // Decide before adding files whether this thread is still empty and unsent. That
            // decides below whether it becomes the draft thread once its files are ready.
            string thread = assistantThreadId; bool firstContent = assistantMessageSerial == 0 && threads.Exists(t => t.Id == thread && t.Messages.Count == 0);
            var files = assistantAttachments.TryGetValue(thread, out var current) ? current : new List<LocalAttachment>();
            var batch = new List<LocalAttachment>(4);
            var preparing = new List<Task>();
            foreach (string raw in paths)
                foreach (string path in AssistantAttachmentReader.ExpandPaths(new[] { raw }))
                {
                    // The break only leaves the inner loop. Each later raw path starts its
                    // expansion, hits the limit again and breaks, so the count never goes past
                    // four.
                    if (files.Count == 4)
                    {
                        assistantAttachmentIssue.Text = UiText.T("最多 4 个附件，重复文件已忽略。");
                        break;
                    }
                    // Duplicates by path, against both existing and just-added files, are skipped
                    // without a message.
                    if (files.Exists(f => f.source == path) || batch.Exists(f => f.source == path)) continue;
                    if (!File.Exists(path)) { assistantAttachmentIssue.Text = UiText.T("文件找不到，请重新选择。"); continue; }
                    string filename; long size; string failure;
                    if (!AssistantAttachmentReader.TryInspect(path, out filename, out size, out failure))
                    { assistantAttachmentIssue.Text = Tool.PublicMessage(failure); continue; }
                    // The verify delegate inspects the file again at read time, because it may
                    // have changed or vanished since it was picked. Failures surface as
                    // UserVisibleException with a public message.
                    var file = new LocalAttachment(path, filename, size, delegate
                    {
                        string checkedName; long checkedSize; string checkFailure;
                        if (!AssistantAttachmentReader.TryInspect(path, out checkedName, out checkedSize, out checkFailure))
                            throw new UserVisibleException(Tool.PublicMessage(checkFailure));
                        return Task.FromResult(0);
                    }) { pdf = AssistantAttachmentReader.PdfAnalyzable(path) };
                    files.Add(file);
                    assistantAttachments[thread] = files;
                    batch.Add(file);
                    preparing.Add(ReadAssistantAttachment(thread, files, file));
                }
            // Nothing was added, but the issue text may have changed, so render anyway.
            if (preparing.Count == 0) { RenderAssistantAttachments(); return; }
            // With no model selected, only this call's files are rolled back. Attachments added
            // earlier stay, and the thread's entry is removed only when nothing is left.
            if (String.IsNullOrEmpty(AssistantSettings.Current.Model))
            {
                foreach (LocalAttachment file in batch)
                {
                    if (file.reading != null) file.reading.Cancel();
                    files.Remove(file);
                }
                if (files.Count == 0) assistantAttachments.Remove(thread);
                assistantAttachmentIssue.Text = UiText.T("请先选择一个模型。");
                RenderAssistantAttachments(); UpdateAssistantInput(); return;
            }
            // The batch read is started before the per-file checks are awaited, so both run at
            // once. The first await happens only after the cards are rendered.
            Task queued = QueueAssistantAttachments(thread, files, batch.ToArray());
            RenderAssistantAttachments();
            await Task.WhenAll(preparing);
            List<LocalAttachment> latest;
            // The awaits above can outlive this batch. A reset clears the dictionary, and removing
            // the last file drops the thread's entry, so a later add builds a new list. Continue
            // only while the thread still maps to this same list instance and at least one file
            // from this batch is still in it.
            if (!assistantAttachments.TryGetValue(thread, out latest) || !ReferenceEquals(latest, files) || !files.Exists(file => batch.Contains(file))) return;
            if (firstContent) { assistantDraftThreadId = thread; RenderAssistantMessages(); }
            try { await queued; }
            catch
            {
                foreach (LocalAttachment file in batch) if (IsCurrentAssistantAttachment(thread, files, file)) file.Fail(UiText.T("该附件暂时无法读取，请重新选择。"));
            }
            if (assistantAttachments.TryGetValue(thread, out latest) && ReferenceEquals(latest, files)) RenderAssistantAttachments();
        }

        private async Task QueueAssistantAttachments(string thread, List<LocalAttachment> files, LocalAttachment[] batch)
        {
            IReadOnlyList<AssistantContentItem> result;
            try { result = await AssistantAttachmentReader.ReadAll(batch.Select(f => f.source).ToArray(), NewBackendRequestContext()); }
            catch (UserVisibleException ex)
            {
                // Only UserVisibleException is turned into a card failure here, for every file
                // still current. Other exceptions propagate to whoever awaits this task.
                foreach (LocalAttachment file in batch) if (IsCurrentAssistantAttachment(thread, files, file)) file.Fail(ex.Message);
                return;
            }
            int index = 0;
            foreach (LocalAttachment file in batch)
            {
                // ReadAll's results line up with batch order, so the index must advance even for
                // files that were removed while the read ran.
                if (!IsCurrentAssistantAttachment(thread, files, file)) { index++; continue; }
                file.content = result[index++]; file.reading = null; file.failure = null;
                if (file.previewScale == 0) await file.DecodePreview();
            }
        }
#endif

        /// <summary>
        /// An attachment is current only if its thread still maps to the same list instance and
        /// that list still holds it. Every step after an await checks this, so work for a removed
        /// file or a reset thread is dropped.
        /// </summary>
        private bool IsCurrentAssistantAttachment(string thread, List<LocalAttachment> files, LocalAttachment file)
        {
            List<LocalAttachment> current;
            return assistantAttachments.TryGetValue(thread, out current) && ReferenceEquals(current, files) && files.Contains(file);
        }

        // Built copy: ReadAssistantAttachment in P1Shell.AssistantAttachmentQueue.cs.
#if FIRST_COMMIT_COPY
        private async Task ReadAssistantAttachment(string thread, List<LocalAttachment> files, LocalAttachment file, bool retry = false)
        {
            if (!IsCurrentAssistantAttachment(thread, files, file)) return;
            // Both counters rise on every call, including the retry.
            file.attempts++; file.physicalReads++; RenderAssistantAttachments();
            try
            {
                await file.verify();
                // Re-check after each await, because the file may have been removed or the thread
                // reset while waiting.
                if (!IsCurrentAssistantAttachment(thread, files, file)) return;
                if (file.previewScale == 0) await file.DecodePreview();
                if (!IsCurrentAssistantAttachment(thread, files, file)) return;
                file.reading = null; file.failure = null;
            }
            catch (UserVisibleException ex)
            {
                RequestManagedAttachmentRefresh(thread);
                if (IsCurrentAssistantAttachment(thread, files, file)) file.Fail(ex.Message);
            }
            catch
            {
                RequestManagedAttachmentRefresh(thread);
                if (!IsCurrentAssistantAttachment(thread, files, file)) return;
                if (!retry) { await ReadAssistantAttachment(thread, files, file, true); return; }
                file.Fail(UiText.T("该附件暂时无法读取，请重新选择。"));
            }
            finally { if (IsCurrentAssistantAttachment(thread, files, file)) { file.reading = null; RenderAssistantAttachments(); UpdateAssistantInput(); } }
        }
#endif

        private void ResetAssistantAttachments()
        {
            CloseAssistantAttachmentMenu(false);
            CloseAssistantProjectFiles(false, false);
            assistantProjectScopes.Clear();
            assistantProjectAccessRejected = false;
            // Cancel in-flight reads before clearing. Once the dictionary is empty, every pending
            // continuation fails its current-attachment check.
            foreach (var file in assistantAttachments.Values.SelectMany(files => files))
                if (file.reading != null) file.reading.Cancel();
            assistantAttachments.Clear();
            assistantAttachmentRetries.Clear();
            assistantAttachmentSends.Clear();
        }

        private void RemoveAssistantAttachment(LocalAttachment file)
        {
            // Works only on the current thread's list. A file not in that list is ignored.
            if (!CanAttachAssistantFiles || !assistantAttachments.TryGetValue(assistantThreadId, out var files) || !files.Remove(file)) return;
            if (file.reading != null) file.reading.Cancel();
            // An empty list is removed so the thread has no entry. That also stops pending add
            // continuations that hold the old list.
            if (files.Count == 0) assistantAttachments.Remove(assistantThreadId);
            assistantAttachmentRetries.Remove(assistantThreadId);
            // Focus goes back to the plus button so keyboard focus is not lost with the removed
            // card.
            RenderAssistantAttachments(); UpdateAssistantInput(); assistantAttachPlus.Focus();
        }
    }
}
