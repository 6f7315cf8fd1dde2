namespace ElviTia;

public static class LocalKitchen
{
    /// <summary>Applies the library kitchen edit to the project's current scene and saves it in place.</summary>
    public static Task Capture(Project owner, LocalKitchenRequest request, CancellationToken token) => Task.Run(() =>
    {
        var scene = LocalKitchenLibrary.Create(Scene.Read(owner), request);
        token.ThrowIfCancellationRequested();
        scene.Save(owner);
    }, token);
}
