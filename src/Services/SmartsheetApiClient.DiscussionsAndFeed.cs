/*
 * Reads sheet attachments, discussions and the filtered event feed over HTTP and turns the JSON
 * replies into activity entries or discussion exports. Each method sends its request through
 * SendAsync and returns quietly on a non-success status. Each array element is handed to helpers
 * such as AddOneAttachment, AddCommentsFromDiscussion or TryMapEvent, which append to a
 * caller-supplied or local list. The first three methods log exceptions to CrashLog instead of
 * throwing, so the caller keeps whatever was gathered before the failure.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using SheetExplorer.Models;

namespace SheetExplorer.Services;

public sealed partial class SmartsheetApiClient : ISmartsheetApiClient
{
	/// <summary>
	/// Appends attachment entries to the shared list; the date window is applied by
	/// AddOneAttachment.
	/// </summary>
	private async Task AddAttachmentsAsync(long sheetId, DateTimeOffset start, DateTimeOffset end,
		List<ActivityEntry> list, CancellationToken cancellationToken)
	{
		try
		{
			using var response = await SendAsync(HttpMethod.Get,
				$"sheets/{sheetId}/attachments?includeAll=true", cancellationToken);
			var json = await response.Content.ReadAsStringAsync(cancellationToken);
			if (!response.IsSuccessStatusCode) return;
			using var doc = JsonDocument.Parse(json);
			var root = doc.RootElement;
			// Falls back to the root when there is no "data" property, so both a wrapped page and
			// a bare array are read.
			var data = root.TryGetProperty("data", out var d) ? d : root;
			if (data.ValueKind != JsonValueKind.Array) return;
			foreach (var at in data.EnumerateArray()) AddOneAttachment(at, start, end, list);
		}
		catch (Exception ex) { CrashLog.Write("activity attachments: " + ex.Message); }
	}

	private async Task AddCommentsOnDateAsync(long sheetId, DateTimeOffset start, DateTimeOffset end,
		List<ActivityEntry> list, IReadOnlyDictionary<long, ActivityRowInfo> rowsById,
		CancellationToken cancellationToken)
	{
		try
		{
			using var response = await SendAsync(HttpMethod.Get,
				$"sheets/{sheetId}/discussions?include=comments&includeAll=true", cancellationToken);
			var json = await response.Content.ReadAsStringAsync(cancellationToken);
			if (!response.IsSuccessStatusCode) return;
			using var doc = JsonDocument.Parse(json);
			var root = doc.RootElement;
			var data = root.TryGetProperty("data", out var d) ? d : root;
			if (data.ValueKind != JsonValueKind.Array) return;
			// Passes null as the last argument for every discussion.
			foreach (var disc in data.EnumerateArray())
				AddCommentsFromDiscussion(disc, start, end, list, rowsById, null);
		}
		catch (Exception ex) { CrashLog.Write("activity discussions: " + ex.Message); }
	}

	public async Task<List<SheetDiscussionExport>> GetSheetDiscussionsAsync(long sheetId,
		CancellationToken cancellationToken = default)
	{
		var list = new List<SheetDiscussionExport>();
		try
		{
			using var response = await SendAsync(HttpMethod.Get,
				$"sheets/{sheetId}/discussions?include=comments&includeAll=true", cancellationToken);
			var json = await response.Content.ReadAsStringAsync(cancellationToken);
			if (!response.IsSuccessStatusCode) return list;
			using var doc = JsonDocument.Parse(json);
			// Unlike the activity methods, this requires a "data" property; a bare array reply
			// yields an empty list.
			if (!doc.RootElement.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Array)
				return list;
			foreach (var disc in data.EnumerateArray())
			{
				var export = new SheetDiscussionExport
				{
					Title = ReadString(disc, "title")
				};
				if (disc.TryGetProperty("comments", out var comments) &&
					comments.ValueKind == JsonValueKind.Array)
				{
					foreach (var c in comments.EnumerateArray())
					{
						var text = ReadString(c, "text")?.Trim();
						if (string.IsNullOrWhiteSpace(text)) continue;
						// Drops repeats within one discussion by exact ordinal match after
						// trimming, so "ok " and "ok" count once.
						if (export.Comments.Any(existing => string.Equals(existing.Text, text,
							StringComparison.Ordinal))) continue;
						export.Comments.Add(new SheetCommentExport { Text = text });
					}
				}
				// Discussions left with no non-blank comments are omitted.
				if (export.Comments.Count > 0) list.Add(export);
			}
		}
		catch (Exception ex) { CrashLog.Write("discussion export: " + ex.Message); }
		return list;
	}

	public async Task<List<ActivityEntry>> GetActivityFeedAsync(long sheetId,
		DateTimeOffset since, CancellationToken cancellationToken = default)
	{
		var list = new List<ActivityEntry>();
		string? streamPosition = null;
		// Caps the feed at 8 pages of up to 200 events, at most 1600 entries.
		for (var page = 0; page < 8; page++)
		{
			var body = new Dictionary<string, object?>
			{
				["sheetIds"] = new[] { sheetId },
				["since"] = since.UtcDateTime.ToString("o"),
				["maxCount"] = 200
			};
			// The first request has no position; later requests send the one returned by the
			// previous page.
			if (!string.IsNullOrWhiteSpace(streamPosition)) body["streamPosition"] = streamPosition;
			using var content = new StringContent(JsonSerializer.Serialize(body),
				Encoding.UTF8, "application/json");
			using var response = await SendAsync(HttpMethod.Post, "filteredEvents", cancellationToken, content);
			var json = await response.Content.ReadAsStringAsync(cancellationToken);
			if (!response.IsSuccessStatusCode)
			{
				// Logs the status and a trimmed body, then stops; entries from earlier pages are
				// still returned.
				CrashLog.Write($"filteredEvents {(int)response.StatusCode} {Trim(json)}");
				break;
			}
			// No try block here, so a parse or network exception reaches the caller and discards
			// collected entries.
			using var doc = JsonDocument.Parse(json);
			var root = doc.RootElement;
			if (root.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Array)
				foreach (var item in data.EnumerateArray())
					if (TryMapEvent(item, out var entry)) list.Add(entry);
			streamPosition = root.TryGetProperty("nextStreamPosition", out var np) ? np.GetString() : null;
			// Stops unless moreAvailable is literally true and a non-blank next position was
			// given.
			if (!(root.TryGetProperty("moreAvailable", out var more) &&
				more.ValueKind == JsonValueKind.True) || string.IsNullOrWhiteSpace(streamPosition)) break;
		}
		return list;
	}
}
