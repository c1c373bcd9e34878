/*
 * Builds a settings row with a title and optional caption on the left and a control in a fixed
 * 200px column on the right. When the text, wrapped to the space left beside the control, would be
 * taller than the row, a SizeChanged handler moves the control below the text. It moves it back
 * once the text fits again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Windows.Foundation;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Text;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Automation;
using WinRT.Interop;
using Microsoft.Win32;
using Windows.System;
namespace Relay.Settings;
public partial class MainWindow : Window
{
    static Grid Row(string title,string caption,FrameworkElement control)
    {
        var row=new Grid{MinHeight=48,ColumnSpacing=14,Padding=new Thickness(0,12,0,12)};
        row.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});
        row.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(200)});
        row.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
        row.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
        // A caption is added only when it has non-whitespace text, so a title-only row keeps a
        // single line of copy.
        var copy=Stack(Label(title,13.5,false));copy.Spacing=4;
        if(!string.IsNullOrWhiteSpace(caption))copy.Children.Add(Label(caption,11.5,true));
        copy.VerticalAlignment=VerticalAlignment.Center;row.Children.Add(copy);
        control.VerticalAlignment=VerticalAlignment.Center;Grid.SetColumn(control,1);row.Children.Add(control);
        row.SizeChanged+=(_,e)=>{
            bool stacked=false;
            // 214 is the 200px control column plus the 14px ColumnSpacing, so the text is measured
            // at the width it actually gets. For example, a 400px row leaves 186px. If the wrapped
            // text then needs more than the row's height plus half a pixel, the row stacks. At
            // 214px or less nothing is measured and the row never stacks.
            if(e.NewSize.Width>214){copy.Measure(new Size(e.NewSize.Width-214,800));stacked=copy.DesiredSize.Height>e.NewSize.Height+.5;}
            // When stacked, the control moves to the second row, spans both columns and gets a 4px
            // top gap. Otherwise every one of these placement values is reset so the control
            // returns beside the text.
            if(stacked){Grid.SetColumn(control,0);Grid.SetColumnSpan(control,2);Grid.SetRow(control,1);control.Margin=new Thickness(0,4,0,0);}
            else{Grid.SetColumn(control,1);Grid.SetColumnSpan(control,1);Grid.SetRow(control,0);control.Margin=new Thickness(0);}
        };
        return row;
    }
}
