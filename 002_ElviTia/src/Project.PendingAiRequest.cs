namespace ElviTia;

public sealed partial class Project
{
    /// <summary>
    /// Fetches the result of the saved AI request that could not be confirmed, in read-only mode so no
    /// new request is sent, and applies it as a model version. Null when no saved request exists.
    /// </summary>
    public async Task<string?> ResumePendingAiRequest(CancellationToken token)
    {
        var saved = PendingAiRecovery.Read(this);
        if (saved == null) return null;
        if (saved.CurrentRun != CurrentRun || saved.Modeler != Modeler)
            throw new InvalidOperationException("The project model changed after this request. No new request was sent.");
        var attachments = RevisionAttachments;
        PendingAiRecovery.ReadOnly.Value = true;
        try
        {
            RevisionAttachments = saved.Attachments.ToList();
            await new Pipeline(Installation.Detect(), _ => { }, null, true, null).Generate(this, saved.Revision, token, measurements: (name, _) => throw new InvalidDataException("Measurements are required for " + name + "."),
                referenceIds: saved.ReferenceIds.Length > 0 ? saved.ReferenceIds : null, additionsOnly: saved.AdditionsOnly, windowAction: saved.WindowAction);
        }
        finally
        {
            PendingAiRecovery.ReadOnly.Value = false;
            RevisionAttachments = attachments;
            Save();
        }
        return CurrentRun;
    }
}
