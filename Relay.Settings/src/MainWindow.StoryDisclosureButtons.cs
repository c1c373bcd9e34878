/*
 * Builds small borderless text buttons and a disclosure block that pairs one such button with a
 * content element; the content starts collapsed and each press of the button flips it between
 * collapsed and visible.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Relay.Settings;

public partial class MainWindow
{
    private Button StoryQuietButton(string title,Func<Task> action){
        var b=Button(title,action);b.FontSize=11.5;b.Background=White(0);b.Foreground=White(140);b.BorderThickness=new Thickness(0);b.Padding=new Thickness(8,5,8,5);b.CornerRadius=new CornerRadius(8);return b;
    }

    private StackPanel StoryDisclosure(string title,FrameworkElement content){
        // Content starts hidden whatever its earlier visibility, and the toggle's action completes
        // at once by returning an already finished task.
        content.Visibility=Visibility.Collapsed;
        var toggle=StoryQuietButton(title+"  ⌄",()=>{content.Visibility=content.Visibility==Visibility.Visible?Visibility.Collapsed:Visibility.Visible;return Task.CompletedTask;});
        toggle.HorizontalAlignment=HorizontalAlignment.Left;
        return new StackPanel{Spacing=8,Children={toggle,content}};
    }
}
