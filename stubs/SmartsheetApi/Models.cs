// Stand-in for the Smartsheet REST API 2.0, used by SheetExplorer's tests and local runs.
// The in-memory records the Store keeps. Mutable on purpose so tests can arrange and inspect them;
// change them only while no request is running (or under the store's lock).
namespace SmartsheetApi;

/// <summary>The three kinds of item; the REST collections are sheets, reports and sights.</summary>
public enum ItemKind { Sheet, Report, Sight }

/// <summary>Someone known by e-mail. Only the signed-in user (id 1001) ever holds a token.</summary>
public sealed class Person
{
    public long Id { get; init; }
    public string Email { get; init; } = "";
    public string Name { get; set; } = "";
}

public sealed class Workspace
{
    public long Id { get; init; }
    public string Name { get; set; } = "";
    public string OwnerEmail { get; set; } = Store.UserEmail;
    public List<Share> Shares { get; } = new();
}

/// <summary>A folder inside a workspace, at its root (ParentFolderId null) or inside another folder.</summary>
public sealed class Folder
{
    public long Id { get; init; }
    public string Name { get; set; } = "";
    public long WorkspaceId { get; set; }
    public long? ParentFolderId { get; set; }
}

/// <summary>A sheet, report or dashboard. Location: WorkspaceId (+ FolderId), or neither = the user's "Sheets" home.</summary>
public sealed class Item
{
    public long Id { get; init; }
    public ItemKind Kind { get; init; }
    public string Name { get; set; } = "";
    public string OwnerEmail { get; set; } = Store.UserEmail;
    public long? WorkspaceId { get; set; }
    public long? FolderId { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime ModifiedAt { get; set; }
    /// <summary>Set while the item is in the trash.</summary>
    public DateTime? DeletedAt { get; set; }
    public List<Column> Columns { get; } = new();
    public List<Row> Rows { get; } = new();
    public List<Share> Shares { get; } = new();
    public PublishSettings Publish { get; } = new();
    public List<Attachment> Attachments { get; } = new();
    public List<Discussion> Discussions { get; } = new();
    public List<Form> Forms { get; } = new();
    public List<AutomationRule> AutomationRules { get; } = new();
    public List<CrossSheetReference> CrossSheetReferences { get; } = new();
}

public sealed class Column
{
    public long Id { get; init; }
    public string Title { get; set; } = "";
    public string Type { get; set; } = "TEXT_NUMBER";
    public bool Primary { get; set; }
    public List<string>? Options { get; set; }
}

/// <summary>A row; its rowNumber is its 1-based position in Item.Rows. Cell values are string, double or bool.</summary>
public sealed class Row
{
    public long Id { get; init; }
    public DateTime CreatedAt { get; set; }
    public DateTime ModifiedAt { get; set; }
    public string CreatedBy { get; set; } = Store.UserEmail;
    public Dictionary<long, object?> Cells { get; } = new();
}

/// <summary>A share of an item or a workspace with one e-mail. Share ids are strings.</summary>
public sealed class Share
{
    public string Id { get; init; } = "";
    public string Email { get; set; } = "";
    public string AccessLevel { get; set; } = "VIEWER";
}

public sealed class PublishSettings
{
    public bool ReadOnlyLiteEnabled { get; set; }
    public bool ReadOnlyFullEnabled { get; set; }
    public bool ReadWriteEnabled { get; set; }
    public string ReadOnlyFullAccessibleBy { get; set; } = "ALL";
    public string ReadWriteAccessibleBy { get; set; } = "ALL";
    public string ReadOnlyFullDefaultView { get; set; } = "GRID";
    public string ReadWriteDefaultView { get; set; } = "GRID";
}

/// <summary>A file attached to a sheet (ParentType "SHEET") or to one of its rows ("ROW").</summary>
public sealed class Attachment
{
    public long Id { get; init; }
    public string Name { get; set; } = "";
    public string MimeType { get; set; } = "application/octet-stream";
    public byte[] Bytes { get; set; } = [];
    public string ParentType { get; set; } = "SHEET";
    public long ParentId { get; set; }
    public DateTime CreatedAt { get; set; }
    public string CreatedBy { get; set; } = Store.UserEmail;
    /// <summary>The key the download URL carries; GET /files/{id} checks it.</summary>
    public string Key { get; init; } = Store.RandomToken();
}

public sealed class Discussion
{
    public long Id { get; init; }
    public string Title { get; set; } = "";
    public string ParentType { get; set; } = "SHEET";
    public long ParentId { get; set; }
    public DateTime CreatedAt { get; set; }
    public string CreatedBy { get; set; } = Store.UserEmail;
    public List<Comment> Comments { get; } = new();
}

public sealed class Comment
{
    public long Id { get; init; }
    public string Text { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    public string CreatedBy { get; set; } = Store.UserEmail;
}

public sealed class Form
{
    public long Id { get; init; }
    public string Name { get; set; } = "";
    public string Url { get; set; } = "";
}

public sealed class AutomationRule
{
    public long Id { get; init; }
    public string Name { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public DateTime CreatedAt { get; set; }
    public string CreatedBy { get; set; } = Store.UserEmail;
}

public sealed class CrossSheetReference
{
    public long Id { get; init; }
    public string Name { get; set; } = "";
}

/// <summary>One entry of the event log that GET /2.0/events pages through (Sequence is the stream position).</summary>
public sealed class StoredEvent
{
    public long Sequence { get; init; }
    public string EventId { get; init; } = "";
    public string ObjectType { get; init; } = "";
    public string Action { get; init; } = "";
    public long ObjectId { get; init; }
    public DateTime Timestamp { get; init; }
    public long UserId { get; init; }
    public string UserEmail { get; init; } = "";
    public Dictionary<string, object?> Details { get; init; } = new();
}
