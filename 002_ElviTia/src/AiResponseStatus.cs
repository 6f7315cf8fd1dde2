/*
 * Interprets the status in an AI provider's JSON response. EnsureComplete returns only when the
 * status is "completed"; otherwise it throws with a message chosen from the incomplete reason, the
 * status or the error code. Save records the response's id, status, model, usage and failure
 * details in a diagnostics file.
 */
using System.IO;
using System.Text.Json;

namespace ElviTia;

public static class AiResponseStatus
{
	/// <summary>
	/// Yields the named string property, or an empty string when root is not an object or the
	/// property is missing or not a string, so callers compare without null checks.
	/// </summary>
	static string Value(JsonElement root, string name)
		=> root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
			? value.GetString() ?? ""
			: "";

	public static void EnsureComplete(JsonElement root, string task)
	{
		var status = Value(root, "status");
		if (status == "completed") return;
		var reason = root.TryGetProperty("incomplete_details", out var details) ? Value(details, "reason") : "";
		var error = root.TryGetProperty("error", out var failure) ? Value(failure, "code") : "";
		// The incomplete reason is matched before the status, so a known reason decides the
		// message even when the status is "failed".
		var message = reason switch
		{
			"max_output_tokens" => "The response reached its token limit before the modeling instructions were complete. Try a lower reasoning effort or split the requested work into smaller steps.",
			"content_filter" => "The provider stopped this response for content filtering. Review the request and attachments.",
			_ when status == "failed" => "The provider failed this request" + (error.Length > 0 ? " (" + error + ")" : "") + ". Retry later.",
			_ => "The provider returned status '" + (status.Length > 0 ? status : "missing") + "'" + (reason.Length > 0 ? " (" + reason + ")" : "") + ". Retry or check the saved AI diagnostics."
		};
		throw new InvalidDataException(task + ": " + message + " No partial model was applied; no automatic retry was made.");
	}
	public static void Save(string? directory, JsonElement root, int budget)
	{
		// A null directory means no diagnostics file is written.
		if (directory == null) return;
		var error = root.TryGetProperty("error", out var failure) ? Value(failure, "code") : "";
		// Clone copies the JsonElements so they stay usable apart from the parsed document. The
		// budget is stored as reasoningEffort.
		Json.Save(Path.Combine(directory, "ai-response-diagnostics.json"), new { utc = DateTime.UtcNow, id = Value(root, "id"), status = Value(root, "status"), model = Value(root, "model"), reasoningEffort = budget, incompleteDetails = root.TryGetProperty("incomplete_details", out var d) ? (object?)d.Clone() : null, error, usage = root.TryGetProperty("usage", out var usage) ? (object?)usage.Clone() : null });
	}
}
