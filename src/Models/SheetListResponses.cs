/*
 * Response shapes read with System.Text.Json, where each attribute binds a property to the
 * payload's camelCase field; a missing data array leaves the empty default list, and missing
 * numbers stay 0.
 */
using System.Text.Json.Serialization;

namespace SheetExplorer.Models;

public sealed class PaginatedSheetsResponse
{
    [JsonPropertyName("data")]
    public List<SheetItem> Data { get; set; } = new();

    [JsonPropertyName("pageNumber")]
    public int PageNumber { get; set; }

    [JsonPropertyName("pageSize")]
    public int PageSize { get; set; }

    [JsonPropertyName("totalPages")]
    public int TotalPages { get; set; }

    [JsonPropertyName("totalCount")]
    public int TotalCount { get; set; }
}

public sealed class FavoriteItem
{
    [JsonPropertyName("objectId")]
    public long ObjectId { get; set; }

    [JsonPropertyName("type")]
    public string Type { get; set; } = string.Empty;
}

/// <summary>
/// Carries only page number and total pages, with no page size or total count.
/// </summary>
public sealed class PaginatedFavoritesResponse
{
    [JsonPropertyName("data")]
    public List<FavoriteItem> Data { get; set; } = new();

    [JsonPropertyName("pageNumber")]
    public int PageNumber { get; set; }

    [JsonPropertyName("totalPages")]
    public int TotalPages { get; set; }
}
