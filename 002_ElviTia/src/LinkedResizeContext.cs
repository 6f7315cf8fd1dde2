namespace ElviTia;

public partial class MainWindow
{
    /// <summary>The project version a working-drawings tab opens for.</summary>
    private sealed class LinkedResizeContext
    {
        public MainWindow ownerWindow = null!;
        public Project owner = null!;
        public string path = "";

        internal WorkspaceDocumentWindow CreateDocumentWindow() => ownerWindow.CreateDocumentWindow(owner, path);
    }
}
