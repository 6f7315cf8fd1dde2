/*
 * Pairs a display label with the answer text of a clarification option.
 */
namespace ElviTia;

public sealed record ClarificationChoice(string Label, string Answer);
