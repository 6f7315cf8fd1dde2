/*
 * Lets a window's content live inside a workspace host: Mount detaches the content and re-raises
 * its first Loaded and its preview key presses on this window, so window-level handlers still run.
 * Dialog ownership follows the host, and OnClosed marks the document closed.
 */
using System.Windows;
using System.Windows.Input;
namespace ElviTia;

public class WorkspaceDocumentWindow : Window
{
    Window? workspaceOwner;
    bool started;
    public Window DialogOwner => workspaceOwner ?? this;
    public bool DocumentClosed { get; private set; }
    public bool IsDocumentOpen => !DocumentClosed && (workspaceOwner is not null || IsVisible);
    public FrameworkElement Mount(Window owner)
    {
        workspaceOwner = owner;
        FrameworkElement content = (FrameworkElement)Content!;
        Content = null;
        // This hidden shell is never shown, so its own Window.Loaded/ContentRendered
        // never fire. Re-raise the hosted document's lifecycle on its actual root.
        content.Loaded += (_, _) => { if (!started) { started = true; RaiseEvent(new RoutedEventArgs(LoadedEvent, this)); } };
        // Handled is copied back so window handlers can stop the original key press.
        content.PreviewKeyDown += (_, e) => { var routed = new KeyEventArgs(e.KeyboardDevice, e.InputSource, e.Timestamp, e.Key) { RoutedEvent = PreviewKeyDownEvent }; RaiseEvent(routed); if (routed.Handled) e.Handled = true; };
        return content;
    }
    protected override void OnClosed(EventArgs e) { DocumentClosed = true; base.OnClosed(e); }
}
