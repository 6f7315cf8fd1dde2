namespace ElviTia;

/// <summary>Shared predicates over queued preview edits.</summary>
public sealed class DelegateCache
{
    public static readonly DelegateCache Instance = new();
    public static Func<PreviewQueuedEdit, bool>? PreviewEditPredicate;

    /// <summary>A kitchen boundary resize that is still waiting or running.</summary>
    public bool IsLocalBoundaryResizeActive(PreviewQueuedEdit job) => (job.LocalKitchen?.BoundaryResize ?? false) && job.Status is "Queued" or "Running";
}
