/*
 * Lays out a sign-in style form as a three-row grid: a large wrapping title, a scrollable body
 * holding the Fields stack, and a bottom strip with the Notice text and a right-aligned button
 * row. Callers fill Fields through Input, FieldLabel and Info, add buttons with Footer, and use
 * SetWorking to block input during work. ShowVerification swaps the scrolling fields for other
 * content in the same body cell and leaves only Cancel visible. HideVerification brings the fields
 * and every button back.
 */
namespace Misavex {
internal sealed class AuthenticationPanel : System.Windows.Controls.Grid {
    internal readonly System.Windows.Controls.StackPanel Fields = new System.Windows.Controls.StackPanel();
    internal readonly System.Windows.Controls.TextBlock Notice = new System.Windows.Controls.TextBlock{TextWrapping=System.Windows.TextWrapping.Wrap};
    private readonly System.Windows.Controls.ScrollViewer scroll;
    internal readonly System.Windows.Controls.Button Primary, Cancel;
    private readonly System.Windows.Controls.StackPanel buttons;
    private readonly System.Windows.Controls.Grid body = new System.Windows.Controls.Grid();
    private System.Windows.UIElement verification;
    internal AuthenticationPanel(System.Windows.Window owner,string title){
        // The rows are auto, star and auto, so the title and buttons keep their natural height and
        // the body takes whatever space remains.
        Margin=new System.Windows.Thickness(25); RowDefinitions.Add(new System.Windows.Controls.RowDefinition{Height=System.Windows.GridLength.Auto});RowDefinitions.Add(new System.Windows.Controls.RowDefinition());RowDefinitions.Add(new System.Windows.Controls.RowDefinition{Height=System.Windows.GridLength.Auto});
        Children.Add(new System.Windows.Controls.TextBlock{Text=title,TextWrapping=System.Windows.TextWrapping.Wrap,FontSize=24,FontWeight=System.Windows.FontWeights.SemiBold,Margin=new System.Windows.Thickness(0,0,0,18)});
        // Horizontal scrolling is disabled so wrapped text and inputs size to the panel width;
        // wrapping the scroll viewer in the body grid lets verification content share its cell
        // later.
        scroll=new System.Windows.Controls.ScrollViewer{Content=Fields,VerticalScrollBarVisibility=System.Windows.Controls.ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=System.Windows.Controls.ScrollBarVisibility.Disabled};body.Children.Add(scroll);System.Windows.Controls.Grid.SetRow(body,1);Children.Add(body);
        var bottom=new System.Windows.Controls.StackPanel{Margin=new System.Windows.Thickness(0,12,0,0)}; bottom.Children.Add(Notice);
        // Both captions come from UiText.T, so the language watcher can retranslate them; Cancel
        // is added first, which leaves Primary at the right edge.
        buttons=new System.Windows.Controls.StackPanel{Orientation=System.Windows.Controls.Orientation.Horizontal,HorizontalAlignment=System.Windows.HorizontalAlignment.Right};Cancel=new System.Windows.Controls.Button{Content=UiText.T("取消"),MinWidth=100,Margin=new System.Windows.Thickness(10,10,0,0)};Primary=new System.Windows.Controls.Button{Content=UiText.T("登录"),MinWidth=100,Style=(System.Windows.Style)owner.Resources["Primary"],Margin=new System.Windows.Thickness(10,10,0,0)};
        buttons.Children.Add(Cancel);buttons.Children.Add(Primary);bottom.Children.Add(buttons);System.Windows.Controls.Grid.SetRow(bottom,2);Children.Add(bottom);
    }
    internal void SetNotice(string text,bool error){Notice.Text=text??"";Notice.Foreground=error?UiTheme.Brush("#B22222"):UiTheme.Brush("#65748C");}
    /// <summary>
    /// Covers Cancel and every footer button as well as the fields; content shown by
    /// ShowVerification belongs to neither and stays enabled.
    /// </summary>
    internal void SetWorking(bool working){Fields.IsEnabled=!working;foreach(System.Windows.Controls.Button button in buttons.Children)button.IsEnabled=!working;}
    /// <summary>
    /// Footer buttons are hidden too, so Cancel is the only button while verification content is
    /// showing.
    /// </summary>
    internal void ShowVerification(System.Windows.UIElement content){verification=content;scroll.Visibility=System.Windows.Visibility.Collapsed;body.Children.Add(content);foreach(System.Windows.Controls.Button button in buttons.Children)button.Visibility=button==Cancel?System.Windows.Visibility.Visible:System.Windows.Visibility.Collapsed;}
    /// <summary>
    /// With nothing shown it only resets visibility, making every button visible again, even one a
    /// caller hid itself.
    /// </summary>
    internal void HideVerification(){if(verification!=null)body.Children.Remove(verification);verification=null;scroll.Visibility=System.Windows.Visibility.Visible;foreach(System.Windows.Controls.Button button in buttons.Children)button.Visibility=System.Windows.Visibility.Visible;}
    /// <summary>
    /// Each call inserts at index 0, so the newest footer button ends up leftmost and Cancel and
    /// Primary stay on the right.
    /// </summary>
    internal void Footer(string label,System.Action action){var button=new System.Windows.Controls.Button{Content=label,Margin=new System.Windows.Thickness(0,10,8,0)};button.Click+=(s,e)=>action();buttons.Children.Insert(0,button);}
    internal System.Windows.Controls.TextBox Input(string label,string text){return Input(Fields,label,text);}
    internal void FieldLabel(string label){FieldLabel(Fields,label);}
    private static void FieldLabel(System.Windows.Controls.StackPanel target,string label){target.Children.Add(new System.Windows.Controls.TextBlock{Text=label,FontSize=14,Margin=new System.Windows.Thickness(0,12,0,7)});}
    internal static System.Windows.Controls.TextBox Input(System.Windows.Controls.StackPanel target,string label,string text){
        FieldLabel(target,label);
        var input=new System.Windows.Controls.TextBox{Text=text??"",Height=40,MaxLength=200,VerticalContentAlignment=System.Windows.VerticalAlignment.Center};
        // The label is also the automation name, which UiText watches, so a label produced by
        // UiText.T keeps the accessible name translated.
        System.Windows.Automation.AutomationProperties.SetName(input,label);target.Children.Add(input);return input;
    }
    internal void Info(string text){Fields.Children.Add(new System.Windows.Controls.TextBlock{Text=text,TextWrapping=System.Windows.TextWrapping.Wrap,Margin=new System.Windows.Thickness(0,8,0,12),LineHeight=23});}
}
}
