/*
 * Holds a quote as a nullable Usd amount and a free-text Note.
 */
namespace ElviTia;

public sealed record CostQuote(decimal? Usd, string Note);
