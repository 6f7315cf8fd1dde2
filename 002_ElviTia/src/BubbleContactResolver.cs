namespace ElviTia;

/// <summary>
/// The contact recorded on a project's chat bubbles when its model refreshes: the signed-in
/// customer's display name, else the account e-mail.
/// </summary>
public static class BubbleContactResolver
{
    public static string Detect(Project project) => CustomerAccount.DisplayName ?? CustomerAccount.Email ?? "";
}
