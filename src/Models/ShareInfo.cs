using CommunityToolkit.Mvvm.ComponentModel;

namespace SheetExplorer.Models;

/// <summary>One person with access to an item, as the Share window lists them.</summary>
public partial class ShareInfo : ObservableObject
{
    /// <summary>The service's share id (a string, not a number).</summary>
    public string? Id { get; set; }

    public string Email { get; set; } = string.Empty;

    public string? Name { get; set; }

    /// <summary>Bound two-way to the row's access picker.</summary>
    [ObservableProperty]
    private string _accessLevel = "VIEWER";

    public bool IsOwner { get; set; }

    /// <summary>True for the signed-in user's own row.</summary>
    public bool IsYou { get; set; }

    public string DisplayName => string.IsNullOrWhiteSpace(Name) ? Email : Name;
}

/// <summary>Whether an item is published to anyone who has its link.</summary>
public sealed class PublishStatus
{
    /// <summary>Null when the service did not say.</summary>
    public bool? AnyoneWithLink { get; init; }
}
