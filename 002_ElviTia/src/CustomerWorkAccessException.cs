namespace ElviTia;

/// <summary>Paid work was refused because the account's available credits are not confirmed.</summary>
public sealed class CustomerWorkAccessException(string message, Exception? inner = null) : Exception(message, inner);
