/*
 * Immutable record with value equality holding an object id, use, X position, height and reason.
 */
namespace ElviTia
{
    public sealed record ElectricalSuggestion(
        string Use,
        string ObjectId,
        double X,
        double Height,
        string Reason);
}
