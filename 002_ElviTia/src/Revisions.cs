namespace ElviTia;

public static class Revisions
{
    /// <summary>The revision text sent for a chosen clarification option.</summary>
    public static string Message(ClarificationChoice choice, bool refinement) =>
        refinement ? choice.Answer + " Refine only this detail; keep everything else unchanged." : choice.Answer;
}
