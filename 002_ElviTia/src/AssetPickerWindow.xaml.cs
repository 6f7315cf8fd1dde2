/*
 * Shows library candidates in a dialog, filters them by search text and category, keeps a live
 * count of ticked items and returns the ticked ones. The constructor fills the category list with
 * a leading "All categories" entry and installs a filter on the list's default collection view;
 * the text and category handlers only refresh that view. The window subscribes to each candidate's
 * PropertyChanged for the count and unsubscribes on Closed. Accept keeps the ticked items and
 * closes with true, unless none are ticked and AllowEmpty is false.
 */
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;

namespace ElviTia;

public partial class AssetPickerWindow : Window
{
    public List<LibraryCandidate> SelectedCandidates { get; private set; } = [];
    private bool allowEmpty;
    public bool AllowEmpty
    {
        get => allowEmpty;
        // Only the button's label and tooltip change; Cancel still closes with false, so the
        // caller decides what skipping means.
        set { allowEmpty=value; CancelButton.Content=value?"Continue without library models":"Cancel";
            CancelButton.ToolTip=value?"Skip optional models and textures and continue generation. Closing this window does the same.":null; }
    }
    private readonly List<LibraryCandidate> candidates;
    public AssetPickerWindow(string modeler,List<LibraryCandidate> items)
    {
        InitializeComponent(); Title=$"Choose reusable assets · {modeler}"; candidates=items;
        // Blank categories are listed as "Other / textures", and the filter below maps them the
        // same way so the two compare equal.
        CategoryChoice.ItemsSource=new[]{"All categories"}.Concat(items.Select(c=>c.Category.Length>0?c.Category:"Other / textures").Distinct().Order()).ToArray();
        CategoryChoice.SelectedIndex=0;
        Assets.ItemsSource=candidates;
        // A blank search matches everything because Contains("") is true; SelectedIndex 0 ("All
        // categories") or -1 lifts the category restriction.
        System.Windows.Data.CollectionViewSource.GetDefaultView(Assets.ItemsSource).Filter=value=>value is LibraryCandidate c && c.Display.Contains(Search.Text,StringComparison.OrdinalIgnoreCase)
            && (CategoryChoice.SelectedIndex<=0 || (c.Category.Length>0?c.Category:"Other / textures")==CategoryChoice.SelectedItem?.ToString());
        foreach(var candidate in candidates) candidate.PropertyChanged += SelectionChanged;
        Closed += (_,_)=>{ foreach(var candidate in candidates) candidate.PropertyChanged-=SelectionChanged; };
        CountLabel.Text=$"{candidates.Count} available · {candidates.Count(c=>c.IsSelected)} selected";
    }
    void SelectionChanged(object? sender,PropertyChangedEventArgs e)
    { if(e.PropertyName==nameof(LibraryCandidate.IsSelected)) CountLabel.Text=$"{candidates.Count} available · {candidates.Count(c=>c.IsSelected)} selected"; }
    void CategoryChanged(object sender,SelectionChangedEventArgs e)
    { if(Assets?.ItemsSource!=null) System.Windows.Data.CollectionViewSource.GetDefaultView(Assets.ItemsSource).Refresh(); }
    void FilterChanged(object sender,TextChangedEventArgs e) { if(Assets?.ItemsSource!=null) System.Windows.Data.CollectionViewSource.GetDefaultView(Assets.ItemsSource).Refresh(); }
    void ThumbnailLoaded(object sender,RoutedEventArgs e)
    {
        // LoadThumbnailAsync caches its task, so repeated Loaded events for the same candidate
        // start at most one load.
        if((sender as FrameworkElement)?.DataContext is LibraryCandidate candidate) _=candidate.LoadThumbnailAsync();
    }
    void Accept(object sender,RoutedEventArgs e)
    {
        // Counts every ticked candidate, including ones the current filter hides.
        SelectedCandidates=candidates.Where(c=>c.IsSelected).ToList();
        if(SelectedCandidates.Count==0 && !AllowEmpty)
        {
            ThemedMessageBox.Show(this,"Tick at least one model or texture.","Choose assets",image:MessageBoxImage.Information); return;
        }
        DialogResult=true;
    }
    void Cancel(object sender,RoutedEventArgs e){ DialogResult=false; }
}
