/*
 * Builds the stair settings panel: two lines of fixed text, then a two-column grid with one toggle
 * tile per entry in StaircaseConfiguration.Railings, where the tile matching settings.Railing
 * starts checked.
 */
using System;using System.Collections.Generic;using System.Linq;using System.Windows;using System.Windows.Controls;using System.Windows.Controls.Primitives;using System.Windows.Media;
namespace ElviTia;
public sealed class StaircaseSettingsPanel:StackPanel{public StaircaseSettingsPanel(StaircaseConfiguration settings){Margin=new(3,5,3,8);Children.Add(new TextBlock{Text="Stairs · from your drawing",FontWeight=FontWeights.SemiBold});Children.Add(new TextBlock{Text="Shape, UP direction, steps and landing follow the drawing. Uses the entered room height as the total stair height.",TextWrapping=TextWrapping.Wrap,FontSize=11,Margin=new(0,4,0,6)});
 // A click writes the label straight into settings and then rechecks every tile, so only the tile
 // whose Tag string equals that label stays checked.
 var grid=new UniformGrid{Columns=2};Children.Add(grid);var choices=new List<ToggleButton>();foreach(var label in StaircaseConfiguration.Railings){var b=SelectionTiles.Create(label,settings.Railing==label);choices.Add(b);grid.Children.Add(b);b.Click+=(_,_)=>{settings.Railing=label;foreach(var c in choices)c.IsChecked=(string)c.Tag==label;};}}}
