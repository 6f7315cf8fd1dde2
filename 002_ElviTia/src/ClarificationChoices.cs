/*
 * Turns an assistant's clarification text into clickable reply choices, returning none unless the
 * text contains "Please clarify:". Parse first looks for explicitly labelled option lines, which
 * is the format the Rules prompt asks for. If none qualify, it checks for a single "should X, or
 * should Y" question, and then for a simple yes/no question. Each choice pairs a short label with
 * the full reply text to send back.
 */
using System.Text.RegularExpressions;
namespace ElviTia;
public static class ClarificationChoices
{
    public const string Rules = "CLARIFICATION ANSWERS: Read the supplied chronological user/assistant dialogue before asking anything. Treat an explicit answer as settled; do not re-ask the sink/hob location already shown by labeled plan geometry or confirmed by the user. A statement such as 'sink left of hob' does not answer a different hood/window placement choice: retain that sink decision and ask only the remaining choice. Ask one blocking decision at a time. Where there are finite alternatives, end the clarification with 2-4 separate lines formatted exactly 'Option A: <self-contained choice>', 'Option B: <self-contained choice>' (C/D if needed). Each choice must state the object/action/location, not a bare yes/no for a compound question. Preserve exact dimensions and qualifications. Never present an option as confirming appliance safety without specifications. Do not turn explanatory statements into new questions. A selected chimney is placed over the known hob by default even with a window behind it; do not ask a hob/window/chimney preference question. Keep both drawn hob and window; the chimney remains separately editable. Choices do not waive existing constraints or authorize unrelated changes.";
    public static IReadOnlyList<ClarificationChoice> Parse(string detail)
    {
        if (!detail.Contains("Please clarify:", StringComparison.OrdinalIgnoreCase)) return Array.Empty<ClarificationChoice>();
        // Options may be lettered or numbered with one or two digits, and may carry a leading
        // bullet; each option's text runs until the next option line or the end. Example: "Option
        // A: Sink left\nOption B: Sink right" gives ["Sink left", "Sink right"].
        var options = Regex.Matches(detail, @"(?ims)^\s*(?:[-*]\s*)?Option\s+(?:[A-Z]|[0-9]{1,2})\s*:\s*(.+?)(?=^\s*(?:[-*]\s*)?Option\s+(?:[A-Z]|[0-9]{1,2})\s*:|\z)").Select(m => m.Groups[1].Value.Trim()).ToArray();
        // A single option, more than 26, or any repeated text falls through to the question
        // heuristics below.
        if (options.Length is >= 2 and <= 26 && options.Distinct().Count() == options.Length)
            return options.Select(s => new ClarificationChoice(s, "My choice: " + s)).ToArray();
        // Text with several question marks gets no inferred choices.
        if (detail.Count(c => c == '?') == 1)
        {
            // Example: "Should the sink go left, or should it go right?" yields "the sink go left"
            // and "it go right".
            var comparison = Regex.Match(detail, @"(?is)\bShould\s+(.+?)\s*,?\s+or\s+should\s+(.+?)\?");
            if (comparison.Success) return new[] { comparison.Groups[1].Value, comparison.Groups[2].Value }.Select(s => new ClarificationChoice(s.Trim(), "My choice: " + s.Trim() + ". Keep other confirmed positions unchanged.")).ToArray();
            var yesNo = Regex.Match(detail, @"(?is)(?:^|[.!:]\s+)((?:Should|Would you like|Do you want|May I|Can I)\b[^?]+)\?");
            // A question containing "or" or "and" is treated as compound, so no bare Yes/No is
            // offered for it.
            if (yesNo.Success && !Regex.IsMatch(yesNo.Value, @"(?i)\b(or|and)\b")) return new[]{new ClarificationChoice("Yes",$"Yes, regarding: {yesNo.Value}"),new ClarificationChoice("No",$"No, regarding: {yesNo.Value} Keep the current arrangement; do not make that change.")};
        }
        return Array.Empty<ClarificationChoice>();
    }
}
