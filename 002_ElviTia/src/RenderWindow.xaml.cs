/*
 * Prepares and guards ChatGPT render runs by reducing the selected render images to unique
 * attachments and pinning a run to one chat URL. It also provides a WPF panel for editing a
 * project's appearance settings: colour theme, mood boards, palette scope and texture images. The
 * panel loads RenderAppearance once, changes that one object from control events, and saves it to
 * the project either at once or after a 600 ms idle debounce. Images and Instructions read from
 * the same object, and Changed fires after edits so a host can refresh.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Color = System.Windows.Media.Color;
using Clipboard = System.Windows.Clipboard;
using MessageBox = System.Windows.MessageBox;
using NumberStyles = System.Globalization.NumberStyles;
using Application = System.Windows.Application;
using Brushes = System.Windows.Media.Brushes;
using CheckBox = System.Windows.Controls.CheckBox;
using Cursors = System.Windows.Input.Cursors;
using DockPanel = System.Windows.Controls.DockPanel;
using FontWeights = System.Windows.FontWeights;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using MouseButton = System.Windows.Input.MouseButton;
using Rect = System.Windows.Rect;
using Size = System.Windows.Size;
using SystemColors = System.Windows.SystemColors;
using TextAlignment = System.Windows.TextAlignment;
using TextBox = System.Windows.Controls.TextBox;
using Thickness = System.Windows.Thickness;
using UserControl = System.Windows.Controls.UserControl;
using Vector = System.Windows.Vector;
using Visibility = System.Windows.Visibility;

namespace ElviTia;
/// <summary>
/// Maps selected render jobs to unique ChatGPT attachments. The first chosen
/// job is always attached; each later job resolves to the earliest identical
/// later job.
/// </summary>
public sealed record RenderAttachmentMap(List<RenderImage> Unique, int[] Indices);

public static class RenderAttachmentDedup
{
    /// <summary>
    /// Builds the unique list and, for each selected index, the position in that list to attach.
    /// Item 0 is added without hashing and its hash is never recorded. Later items are keyed by the
    /// hex SHA-256 of their file contents. Example: contents A,B,A,B give unique [A,B,A] and
    /// indices [0,1,2,1]. An empty input gives two empty collections, and an unreadable path makes
    /// File.OpenRead throw.
    /// </summary>
    public static RenderAttachmentMap Create(IReadOnlyList<RenderImage> selected)
    {
        var unique = new List<RenderImage>(); var map = new int[selected.Count];
        var hashes = new Dictionary<string,int>();
        for (var i=0;i<selected.Count;i++)
        {
            // map[0] keeps the array default of 0, which is the first job's slot in unique.
            if (i==0) { unique.Add(selected[i]); continue; }
            using var file = File.OpenRead(selected[i].Path);
            var key = Convert.ToHexString(SHA256.HashData(file));
            // A new hash takes the next free slot, so the indices stay in step with the order of
            // unique.
            if (!hashes.TryGetValue(key,out var index)) { index=unique.Count; hashes[key]=index; unique.Add(selected[i]); }
            map[i]=index;
        }
        return new RenderAttachmentMap(unique,map);
    }
}

/// <summary>
/// Tracks the chat a render run belongs to and rejects navigation away from it.
/// </summary>
public sealed class RenderBatchNavigation
{
    /// <summary>
    /// Script that replaces any earlier watcher by aborting its AbortController, then resets the
    /// flag to false. The flag becomes true on a trusted click on a same-origin link to "/" or any
    /// path containing "/c/", or on any popstate. Script-generated clicks are ignored because of
    /// the isTrusted check.
    /// </summary>
    public const string WatchUserNavigation = """
(()=>{
window.__aaiNavigationWatch?.abort();
const controller=new AbortController();window.__aaiNavigationWatch=controller;
window.__aaiUserChangedChat=false;
document.addEventListener('click',e=>{
 if(!e.isTrusted)return;
 const a=e.target.closest?.('a[href]');if(!a)return;
 const u=new URL(a.href,location.href);
 if(u.origin===location.origin&&(u.pathname==='/'||/\/c\//.test(u.pathname)))window.__aaiUserChangedChat=true;
},{capture:true,signal:controller.signal});
window.addEventListener('popstate',()=>{window.__aaiUserChangedChat=true;},{signal:controller.signal});
return true;
})()
""";
    /// <summary>
    /// Canonical URL of the chat this run is bound to; empty until a chat is accepted.
    /// </summary>
    private string chat="";
    public static string Canonical(string source)
    {
        if (!Uri.TryCreate(source,UriKind.Absolute,out var uri)) return source;
        return uri.GetLeftPart(UriPartial.Path).TrimEnd('/');
    }
    /// <summary>
    /// Matches "/c/id" or "/g/name/c/id", with an optional trailing slash; the Uri is only built
    /// after Allowed returns true.
    /// </summary>
    public static bool IsChat(string source)
        => ChatGptComposer.Allowed(source)
        && Regex.IsMatch(new Uri(source).AbsolutePath,@"^(?:/g/[^/]+)?/c/[^/]+/?$");
    /// <summary>
    /// Returns true when the page is acceptable for this run; otherwise it returns false and fills
    /// reason for display.
    /// </summary>
    public bool Accept(string source,bool allowNewChat,out string reason,bool automaticTransition=false)
    {
        reason="";
        if (!ChatGptComposer.Allowed(source))
        { reason="ChatGPT navigated outside chatgpt.com (login or another website)"; return false; }
        var canonical=Canonical(source);
        // Once a chat is bound, only that chat passes, unless the caller marks the move as an
        // automatic transition to another chat page, which rebinds the run.
        if (chat.Length>0)
        {
            if (chat==canonical) return true;
            if (automaticTransition && IsChat(source))
            { chat=canonical; return true; }
            reason="ChatGPT changed to a different page while this camera was rendering: "+canonical;
            return false;
        }
        // The home page passes before a chat exists but does not bind the run.
        if (canonical=="https://chatgpt.com") return true;
        // A chat page binds the run only when the caller allows a new chat; otherwise it is
        // rejected.
        if (IsChat(source)&&allowNewChat) { chat=canonical; return true; }
        reason="ChatGPT opened an unexpected page during attachment: "+canonical;
        return false;
    }
}

/// <summary>
/// Editor for the render appearance settings; every control writes straight into the loaded
/// settings object.
/// </summary>
public sealed class RenderAppearancePanel : StackPanel
{
    private readonly Project project;
    private readonly RenderAppearance settings;
    /// <summary>
    /// Debounce timer: each QueueSave restarts it, so text edits save 600 ms after the last
    /// keystroke.
    /// </summary>
    private readonly DispatcherTimer autoSave = new() { Interval=TimeSpan.FromMilliseconds(600) };
    private readonly TextBlock saveStatus = new() { Text="Instructions auto-save to this project", FontSize=11, Foreground=Brushes.DimGray, TextWrapping=TextWrapping.Wrap, Margin=new Thickness(0,3,0,6) };
    /// <summary>
    /// True from a queued text edit until a save succeeds; Unloaded uses it to flush unsaved edits.
    /// </summary>
    private bool pendingSave;
    private readonly TextBox theme = new() { MaxLength=1000, Height=65, AcceptsReturn=true, TextWrapping=TextWrapping.Wrap, VerticalScrollBarVisibility=ScrollBarVisibility.Auto };
    private readonly ComboBox scope = new() { Margin=new Thickness(0,4,0,6) };
    private readonly StackPanel moodBoards = new();
    private readonly StackPanel textures = new();
    private readonly TextBlock feedback = new() { TextWrapping=TextWrapping.Wrap, FontSize=11, Foreground=Brushes.DimGray };
    public event Action? Changed;

    public RenderAppearancePanel(Project p)
    {
        project = p; settings = RenderAppearance.Load(p);
        // Stops the timer first so a single idle period produces a single save.
        autoSave.Tick += (_,_) => { autoSave.Stop(); SaveSafely(); };
        // A failed save leaves pendingSave true, because Save sets it false only after
        // settings.Save returns.
        Unloaded += (_,_) => { autoSave.Stop(); if (pendingSave) SaveSafely(); };
        Margin=new Thickness(0,12,0,6);
        Children.Add(new TextBlock{ Text="Colour theme", FontWeight=FontWeights.SemiBold });
        var presets=new Dictionary<string,string>
        { ["Custom / follow references"]="", ["Warm neutral"]="Warm ivory and beige walls, natural oak, soft taupe fabrics", ["Earthy"]="Sand and terracotta, walnut wood, muted olive accents", ["Monochrome"]="Warm white, charcoal accents and soft grey fabrics", ["Coastal"]="Warm white, light oak, muted blue and sand accents" };
        // FirstOrDefault yields a pair with a null key when no preset text equals the stored
        // theme, so the list falls back to Custom. An empty theme matches Custom's empty value.
        var choose=new ComboBox{ ItemsSource=presets.Keys, SelectedItem=presets.FirstOrDefault(k=>k.Value==settings.Theme).Key ?? "Custom / follow references", Margin=new Thickness(0,4,0,6) };
        choose.SelectionChanged+=(_,_)=>{
            // Choosing a preset with text copies it into the theme box, and that TextChanged
            // handler updates settings.Theme. Choosing Custom keeps the current text.
            if (choose.SelectedItem is string key && presets[key].Length>0) theme.Text=presets[key];
            SaveSafely();
        };
        // The saved theme is assigned before TextChanged is attached, so loading the panel does
        // not queue a save or raise Changed.
        Children.Add(choose); theme.Text=settings.Theme; theme.ToolTip="Saved automatically for this project and reused for future renders"; theme.TextChanged+=(_,_)=>{ settings.Theme=theme.Text; QueueSave(); Changed?.Invoke(); }; theme.LostFocus+=(_,_)=>SaveSafely(); Children.Add(theme); Children.Add(saveStatus);
        var addMood=new Button{ Content=new TextBlock{Text="+ Add mood board",TextWrapping=TextWrapping.Wrap},Margin=new Thickness(0,6,0,4),Padding=new Thickness(8) };
        Children.Add(addMood); Children.Add(new ScrollViewer{ Content=moodBoards,MaxHeight=240,VerticalScrollBarVisibility=ScrollBarVisibility.Auto });
        addMood.Click+=(_,_)=>{
            var dialog=new Microsoft.Win32.OpenFileDialog{ Title="Choose colour mood boards for the entire room",Filter="Mood board images|*.png;*.jpg;*.jpeg;*.webp",Multiselect=true };
            if(dialog.ShowDialog(Window.GetWindow(this))!=true) return;
            // Files are imported one by one, so those before a failing file stay imported. The
            // list is rebuilt and Changed raised whether or not an import threw.
            try { foreach(var source in dialog.FileNames)settings.ImportMoodBoard(project,source); scope.SelectedItem="Entire room"; feedback.Text="Mood boards saved. Their palette will guide the entire room across all selected camera renders."; } catch(Exception ex) { feedback.Text=ex.Message; } finally { RefreshMoodBoards(); Changed?.Invoke(); }
        };
        Children.Add(new TextBlock{ Text="Apply palette across", Margin=new Thickness(0,6,0,0) });
        // The stored scope is selected before the handler is attached, so the initial selection
        // does not trigger a save.
        scope.ItemsSource=RenderAppearance.Scopes; scope.SelectedItem=settings.Scope;
        scope.SelectionChanged+=(_,_)=>{ settings.Scope=(string)scope.SelectedItem; Changed?.Invoke(); SaveSafely(); };
        Children.Add(scope); Children.Add(new TextBlock{Text="Textures",TextWrapping=TextWrapping.Wrap,FontWeight=FontWeights.SemiBold,Margin=new Thickness(0,8,0,0)});
        Children.Add(new ScrollViewer{ Content=textures,MaxHeight=260,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});
        var add=new Button{ Content="+ Upload texture images",Margin=new Thickness(0,4,0,4),Padding=new Thickness(8) }; Children.Add(add); Children.Add(feedback);
        add.Click+=(_,_)=>{
            var dialog=new Microsoft.Win32.OpenFileDialog{ Title="Choose material / texture images",Filter="Texture images|*.png;*.jpg;*.jpeg;*.webp",Multiselect=true };
            if(dialog.ShowDialog(Window.GetWindow(this))!=true) return;
            try { foreach(var f in dialog.FileNames)settings.Import(project,f); feedback.Text="Texture images copied. Fill in Use on for each one."; } catch(Exception ex) { feedback.Text=ex.Message; } finally { RefreshTextures(); Changed?.Invoke(); } };
        RefreshTextures(); RefreshMoodBoards();
    }
    /// <summary>
    /// Rebuilds every card from settings.MoodBoards. Each card's handlers capture their own board
    /// object, so Remove deletes exactly that entry and then rebuilds the list.
    /// </summary>
    private void RefreshMoodBoards()
    {
        moodBoards.Children.Clear();
        foreach(var board in settings.MoodBoards)
        {
            var card=new StackPanel{Margin=new Thickness(0,5,0,5)};
            var head=new DockPanel();var remove=new Button{Content="Remove",Padding=new Thickness(5,2,5,2)};DockPanel.SetDock(remove,Dock.Right);head.Children.Add(remove);
            var enabled=new CheckBox{Content=Path.GetFileName(board.Path),IsChecked=board.Enabled};head.Children.Add(enabled);
            card.Children.Add(head);
            try
            {
                // OnLoad reads the whole image during EndInit, so the file is not kept open.
                // DecodePixelWidth keeps the thumbnail small, and Freeze makes the bitmap
                // read-only.
                var image=new System.Windows.Media.Imaging.BitmapImage();image.BeginInit();image.CacheOption=System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;image.DecodePixelWidth=260;
                image.UriSource=new Uri(project.Resolve(board.Path));image.EndInit();image.Freeze();
                card.Children.Add(new Image{Source=image,Height=100,Stretch=Stretch.Uniform});
            }
            catch { card.Children.Add(new TextBlock{Text="Thumbnail unavailable — check the image file",TextWrapping=TextWrapping.Wrap}); }
            // Checkbox changes save at once rather than through the debounce.
            enabled.Checked+=(_,_)=>{board.Enabled=true;Changed?.Invoke();SaveSafely();};enabled.Unchecked+=(_,_)=>{board.Enabled=false;Changed?.Invoke();SaveSafely();};
            remove.Click+=(_,_)=>{settings.MoodBoards.Remove(board);RefreshMoodBoards();Changed?.Invoke();SaveSafely();};
            moodBoards.Children.Add(card);
        }
    }
    private void RefreshTextures()
    {
        textures.Children.Clear();
        foreach(var t in settings.Textures)
        {
            var card=new StackPanel{Margin=new Thickness(0,6,0,6)};
            var head=new DockPanel(); var remove=new Button{Content="Remove",Padding=new Thickness(5,2,5,2)}; DockPanel.SetDock(remove,Dock.Right); head.Children.Add(remove);
            var enabled=new CheckBox{Content=Path.GetFileName(t.Path),IsChecked=t.Enabled,VerticalAlignment=VerticalAlignment.Center}; head.Children.Add(enabled);
            card.Children.Add(head);
            try
            {
                var image=new System.Windows.Media.Imaging.BitmapImage();
                image.BeginInit(); image.CacheOption=System.Windows.Media.Imaging.BitmapCacheOption.OnLoad; image.DecodePixelWidth=160;
                image.UriSource=new Uri(project.Resolve(t.Path)); image.EndInit(); image.Freeze();
                card.Children.Add(new Image{Source=image,Height=65,Stretch=Stretch.Uniform,HorizontalAlignment=HorizontalAlignment.Left});
            }
            catch
            {
                // Tells a file that exists but cannot be decoded apart from one that is missing at
                // the resolved path.
                card.Children.Add(new TextBlock{Text=File.Exists(project.Resolve(t.Path))?"Thumbnail unavailable; image can still be attached":"Image missing — remove or upload again",Foreground=Brushes.DarkRed});
            }
            card.Children.Add(new TextBlock{Text="Use on (e.g. floor, sofa fabric, LCD panel)",FontSize=11});
            var target=new TextBox{Text=t.Target,MaxLength=300,TextWrapping=TextWrapping.Wrap,MinHeight=32};
            card.Children.Add(target);
            textures.Children.Add(card);
            // Typing in Use on is debounced like the theme, and leaving the box saves at once.
            target.TextChanged+=(_,_)=>{t.Target=target.Text;QueueSave();Changed?.Invoke();}; target.LostFocus+=(_,_)=>SaveSafely();
            enabled.Checked+=(_,_)=>{t.Enabled=true;Changed?.Invoke();SaveSafely();}; enabled.Unchecked+=(_,_)=>{t.Enabled=false;Changed?.Invoke();SaveSafely();};
            remove.Click+=(_,_)=>{settings.Textures.Remove(t);RefreshTextures();Changed?.Invoke();SaveSafely();};
        }
    }
    /// <summary>
    /// Marks an edit as unsaved and restarts the 600 ms countdown from zero.
    /// </summary>
    private void QueueSave()
    {
        pendingSave=true;
        saveStatus.Text="Saving instructions…";
        autoSave.Stop();autoSave.Start();
    }
    /// <summary>
    /// Save wrapper for event handlers: any exception is shown in both status texts instead of
    /// propagating.
    /// </summary>
    private void SaveSafely()
    {
        try{Save();}
        catch(Exception ex){saveStatus.Text="Not saved — "+ex.Message;feedback.Text="Could not save render settings: "+ex.Message;}
    }
    /// <summary>
    /// Public save that lets exceptions propagate to the caller. It stops the timer so a pending
    /// tick cannot save again, and clears the pending flag only on success.
    /// </summary>
    public void Save()
    {
        autoSave.Stop();
        settings.Save(project);
        pendingSave=false;
        saveStatus.Text="Saved to this project";
    }
    /// <summary>
    /// Attachment images and prompt instructions come from the same settings object the controls
    /// edit, so unsaved edits are included.
    /// </summary>
    public List<RenderImage> Images() => settings.Images(project);
    public string Instructions() => settings.Instructions();
}
