/*
 * Builds a tabbed ribbon whose tab strip scrolls sideways above a rounded content border, with one
 * stacked panel per tab name kept in a dictionary. Callers pick a tab by the same name given to
 * the constructor; each control is either added to that tab's shared wrap row or stacked below it
 * as its own row. Command and Label use this add path, and Icon styles a button the same way for
 * every command.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Media;
using System.Windows.Markup;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;
namespace ElviTia;
/// <summary>
/// Maps each tab name to its StackPanel, whose child at index 0 is always the WrapPanel that
/// collects ordinary controls.
/// </summary>
public sealed class PreviewRibbon : TabControl{private readonly Dictionary<string,StackPanel> rows=new();
public PreviewRibbon(string[]? tabNames=null,double contentHeight=100){Background=new SolidColorBrush(Color.FromRgb(245,248,246));BorderBrush=new SolidColorBrush(Color.FromRgb(210,223,216));Padding=new Thickness(4);Margin=new Thickness(4,4,0,3);
Template=(ControlTemplate)XamlReader.Parse("<ControlTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" TargetType=\"TabControl\">\r\n <DockPanel>\r\n  <ScrollViewer DockPanel.Dock=\"Top\" HorizontalScrollBarVisibility=\"Auto\" VerticalScrollBarVisibility=\"Disabled\" Margin=\"2,0,2,5\">\r\n   <TabPanel IsItemsHost=\"True\" KeyboardNavigation.TabIndex=\"1\"/>\r\n  </ScrollViewer>\r\n  <Border CornerRadius=\"10\" BorderBrush=\"{TemplateBinding BorderBrush}\" BorderThickness=\"1\" Background=\"{TemplateBinding Background}\" Padding=\"6\">\r\n   <ContentPresenter ContentSource=\"SelectedContent\"/>\r\n  </Border>\r\n </DockPanel>\r\n</ControlTemplate>");
// Each name gets a fresh panel seeded with the wrap row; the dictionary key stays the plain name
// even when the header text below changes.
foreach(var tab in tabNames??new[]{"Home","Edit","View","Measure","2D Drawings","Electrical"}){var panel=new StackPanel{Margin=new Thickness(2),VerticalAlignment=VerticalAlignment.Top};panel.Children.Add(new WrapPanel());rows[tab]=panel;
Items.Add(new TabItem{Header=tab=="2D Drawings"?"2D Drawings (Beta)":tab,ToolTip=tab=="2D Drawings"?"Full version coming soon":null,Padding=new Thickness(15,7,15,7),Content=new ScrollViewer{Content=panel,HorizontalScrollBarVisibility=ScrollBarVisibility.Auto,VerticalScrollBarVisibility=ScrollBarVisibility.Disabled,MinHeight=contentHeight}});}}
/// <summary>
/// Camera controls and dock panels take a full row under the wrap row; everything else flows into
/// that row. A tab name not given to the constructor throws from the dictionary indexer.
/// </summary>
public void Add(string tab,UIElement control){if(control is CameraViewControls or DockPanel)rows[tab].Children.Add(control);else((WrapPanel)rows[tab].Children[0]).Children.Add(control);}
/// <summary>
/// Adapts a parameterless action to a click handler that ignores sender and event arguments.
/// </summary>
public void Command(string tab,string title,string glyph,Action action)=>Command(tab,title,glyph,(_,_)=>action());
public void Command(string tab,string title,string glyph,RoutedEventHandler click){var b=new Button();Icon(b,title,glyph);b.Click+=click;Add(tab,b);}
public static void Icon(Button button,string title,string glyph){button.Content=new TextBlock{Text=glyph,FontFamily=new FontFamily("Segoe MDL2 Assets"),FontSize=20,HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center};
// This one glyph code is drawn as an outlined path instead of a font character.
if(glyph=="\uE80A")button.Content=new Path{Data=Geometry.Parse("M2,5 L22,5 22,17 2,17 Z M6,5 L6,10 M10,5 L10,13 M14,5 L14,10 M18,5 L18,13"),Stroke=new SolidColorBrush(Color.FromRgb(37,70,60)),StrokeThickness=1.6,Width=24,Height=22};
// The title serves as both tooltip and automation name, since the button shows only a glyph.
button.Width=42;button.Height=38;button.Padding=new Thickness(7);button.Margin=new Thickness(3);button.ToolTip=title;AutomationProperties.SetName(button,title);ToolTipService.SetInitialShowDelay(button,250);}
public void Label(string tab,string text)=>Add(tab,new TextBlock{Text=text,VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(10,5,4,5),Foreground=new SolidColorBrush(Color.FromRgb(65,90,80))});}
