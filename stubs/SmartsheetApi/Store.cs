// Stand-in for the Smartsheet REST API 2.0, used by SheetExplorer's tests and local runs.
// Store: all the in-memory state (workspaces, folders, items, favorites, tokens, events), guarded by
// one lock, plus the public methods tests use to arrange state the client cannot create itself.
using System.Globalization;
using System.Security.Cryptography;

namespace SmartsheetApi;

public sealed class Store
{
    /// <summary>The signed-in user: every token the server issues belongs to this person.</summary>
    public const long UserId = 1001;
    public const string UserEmail = "owner@standin.test";
    public const string UserFirstName = "Olive";
    public const string UserLastName = "Owner";
    public const string UserTimeZone = "America/Los_Angeles";
    public const string DefaultClientId = "sheetexplorer-standin";
    public const string DefaultClientSecret = "standin-secret";
    /// <summary>Base of permalinks, form and publish URLs (nothing answers there).</summary>
    public const string WebBase = "https://app.standin.test";

    /// <summary>Share levels from weakest to strongest.</summary>
    internal static readonly string[] Levels = ["VIEWER", "COMMENTER", "EDITOR", "EDITOR_SHARE", "ADMIN", "OWNER"];

    internal readonly Lock Gate = new();
    private long _nextId = 3_000_000_000; // past int32 on purpose: ids are int64
    private long _nextSequence = 1;
    internal readonly Dictionary<long, Workspace> Workspaces = new();
    internal readonly Dictionary<long, Folder> Folders = new();
    internal readonly Dictionary<long, Item> Items = new();
    internal readonly List<(string Type, long ObjectId)> Favorites = new();
    internal readonly List<StoredEvent> Events = new();
    private readonly Dictionary<string, Person> _people = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _codes = new();            // code -> client id
    private readonly Dictionary<string, DateTime> _accessTokens = new();  // token -> expiry (UTC)
    private readonly HashSet<string> _refreshTokens = new();

    public Store()
    {
        _people[UserEmail] = new Person { Id = UserId, Email = UserEmail, Name = $"{UserFirstName} {UserLastName}" };
    }

    public string ClientId { get; set; } = DefaultClientId;
    public string ClientSecret { get; set; } = DefaultClientSecret;
    public TimeSpan AccessTokenLifetime { get; set; } = TimeSpan.FromHours(1);
    /// <summary>Number of successful refresh_token grants.</summary>
    public int RefreshGrants { get; private set; }

    // ---------------------------------------------------------------- arranging (for tests)

    public Workspace AddWorkspace(string name, string? ownerEmail = null)
    {
        lock (Gate)
        {
            var ws = new Workspace { Id = NextId(), Name = name, OwnerEmail = ownerEmail ?? UserEmail };
            Workspaces[ws.Id] = ws;
            return ws;
        }
    }

    /// <summary>Adds a folder under a workspace or under another folder (parentId is either).</summary>
    public Folder AddFolder(long parentId, string name)
    {
        lock (Gate)
        {
            var folder = Folders.TryGetValue(parentId, out var parent)
                ? new Folder { Id = NextId(), Name = name, WorkspaceId = parent.WorkspaceId, ParentFolderId = parent.Id }
                : Workspaces.ContainsKey(parentId)
                    ? new Folder { Id = NextId(), Name = name, WorkspaceId = parentId }
                    : throw new ArgumentException($"No workspace or folder {parentId}.", nameof(parentId));
            Folders[folder.Id] = folder;
            return folder;
        }
    }

    /// <summary>
    /// Adds a sheet. columns are titles (the first is primary; none gives "Primary Column"); each row
    /// lists cell values by column position. No workspace/folder = the owner's "Sheets" home. The owner
    /// defaults to the workspace's owner, else the signed-in user.
    /// </summary>
    public Item AddSheet(string name, long? workspaceId = null, long? folderId = null, string? ownerEmail = null,
        IEnumerable<string>? columns = null, IEnumerable<IEnumerable<object?>>? rows = null)
    {
        lock (Gate)
        {
            var sheet = NewItem(ItemKind.Sheet, name, workspaceId, folderId, ownerEmail);
            var titles = columns?.ToList() is { Count: > 0 } list ? list : ["Primary Column"];
            for (int i = 0; i < titles.Count; i++)
                sheet.Columns.Add(new Column { Id = NextId(), Title = titles[i], Primary = i == 0 });
            foreach (var values in rows ?? [])
                AddRowLocked(sheet, values, sheet.OwnerEmail);
            return sheet;
        }
    }

    public Item AddReport(string name, long? workspaceId = null, long? folderId = null, string? ownerEmail = null)
    {
        lock (Gate) return NewItem(ItemKind.Report, name, workspaceId, folderId, ownerEmail);
    }

    /// <summary>Adds a dashboard (a "sight" in the REST API).</summary>
    public Item AddDashboard(string name, long? workspaceId = null, long? folderId = null, string? ownerEmail = null)
    {
        lock (Gate) return NewItem(ItemKind.Sight, name, workspaceId, folderId, ownerEmail);
    }

    /// <summary>Adds a form to a sheet and returns the form's id.</summary>
    public long AddForm(long sheetId, string name)
    {
        lock (Gate)
        {
            var form = new Form { Id = NextId(), Name = name, Url = $"{WebBase}/b/form/{RandomToken()}" };
            Sheet(sheetId).Forms.Add(form);
            return form.Id;
        }
    }

    public AutomationRule AddAutomationRule(long sheetId, string name, bool enabled = true, string? createdByEmail = null)
    {
        lock (Gate)
        {
            var rule = new AutomationRule { Id = NextId(), Name = name, Enabled = enabled, CreatedAt = Now(), CreatedBy = createdByEmail ?? UserEmail };
            Sheet(sheetId).AutomationRules.Add(rule);
            return rule;
        }
    }

    /// <summary>Attaches a file to a sheet, or to one of its rows when rowId is given. Records no event.</summary>
    public Attachment AddAttachment(long sheetId, string fileName, byte[] bytes, long? rowId = null, string? createdByEmail = null, string? mimeType = null)
    {
        lock (Gate) return AttachLocked(Sheet(sheetId), fileName, bytes, mimeType, rowId, createdByEmail ?? UserEmail);
    }

    /// <summary>Adds a discussion (title defaults to the first comment) to a sheet or one of its rows. Records no event.</summary>
    public Discussion AddDiscussion(long sheetId, string? title, IEnumerable<string> comments, long? rowId = null, string? createdByEmail = null)
    {
        lock (Gate)
        {
            var sheet = Sheet(sheetId);
            var texts = comments.ToList();
            var d = DiscussLocked(sheet, title, texts.FirstOrDefault() ?? "", rowId, createdByEmail ?? UserEmail);
            foreach (var text in texts.Skip(1)) CommentLocked(d, text, createdByEmail ?? UserEmail);
            return d;
        }
    }

    /// <summary>Shares an item or a workspace (id is either) with an e-mail at a level (VIEWER … ADMIN).</summary>
    public Share AddShare(long itemOrWorkspaceId, string email, string accessLevel)
    {
        lock (Gate)
        {
            var shares = Items.TryGetValue(itemOrWorkspaceId, out var item) ? item.Shares
                : Workspaces.TryGetValue(itemOrWorkspaceId, out var ws) ? ws.Shares
                : throw new ArgumentException($"No item or workspace {itemOrWorkspaceId}.", nameof(itemOrWorkspaceId));
            if (Rank(accessLevel) < 0 || accessLevel == "OWNER") throw new ArgumentException($"Unknown share level {accessLevel}.", nameof(accessLevel));
            GetPersonLocked(email);
            var share = new Share { Id = RandomToken(12), Email = email, AccessLevel = accessLevel };
            shares.Add(share);
            return share;
        }
    }

    /// <summary>Records an event as if someone (default: the signed-in user) did something.</summary>
    public StoredEvent AddEvent(string objectType, string action, long objectId, string? userEmail = null, IDictionary<string, object?>? details = null)
    {
        lock (Gate) return RecordLocked(objectType, action, objectId, details ?? new Dictionary<string, object?>(), userEmail ?? UserEmail);
    }

    // ---------------------------------------------------------------- inspecting (for tests)

    public Item? GetItem(long id) { lock (Gate) return Items.GetValueOrDefault(id); }
    public Workspace? GetWorkspace(long id) { lock (Gate) return Workspaces.GetValueOrDefault(id); }

    // ---------------------------------------------------------------- OAuth (internal)

    internal string NewCode(string clientId) { lock (Gate) { var code = RandomToken(); _codes[code] = clientId; return code; } }

    internal bool TokenValid(string token)
    {
        lock (Gate) return _accessTokens.TryGetValue(token, out var expires) && expires > DateTime.UtcNow;
    }

    /// <summary>Redeems a code (single use) or a refresh token (rotated); null when it is not valid.</summary>
    internal (string Access, string Refresh)? Grant(string grantType, string value, string clientId)
    {
        lock (Gate)
        {
            if (grantType == "authorization_code")
            {
                if (!_codes.TryGetValue(value, out var forClient) || forClient != clientId) return null;
                _codes.Remove(value);
            }
            else
            {
                if (!_refreshTokens.Remove(value)) return null;
                RefreshGrants++;
            }
            var refresh = RandomToken();
            _refreshTokens.Add(refresh);
            return (NewAccessTokenLocked(), refresh);
        }
    }

    private string NewAccessTokenLocked()
    {
        var token = RandomToken();
        _accessTokens[token] = DateTime.UtcNow + AccessTokenLifetime;
        return token;
    }

    // ---------------------------------------------------------------- helpers used under the lock

    internal long NextId() => _nextId++;
    internal static DateTime Now() => DateTime.UtcNow;

    internal static string RandomToken(int length = 26)
    {
        const string chars = "abcdefghijklmnopqrstuvwxyz0123456789";
        return new string(Enumerable.Range(0, length).Select(_ => chars[RandomNumberGenerator.GetInt32(chars.Length)]).ToArray());
    }

    internal Person GetPersonLocked(string email)
    {
        if (_people.TryGetValue(email, out var p)) return p;
        var local = email.Split('@')[0];
        var name = string.Join(' ', local.Split('.', '_', '-').Where(w => w.Length > 0).Select(w => char.ToUpperInvariant(w[0]) + w[1..]));
        return _people[email] = new Person { Id = NextId(), Email = email, Name = name.Length > 0 ? name : email };
    }

    internal static bool SameEmail(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    internal static int Rank(string? level) => level == null ? -1 : Array.IndexOf(Levels, level);

    /// <summary>The signed-in user's level on a workspace, or null for none.</summary>
    internal string? AccessOf(Workspace ws) =>
        SameEmail(ws.OwnerEmail, UserEmail) ? "OWNER" : ws.Shares.FirstOrDefault(s => SameEmail(s.Email, UserEmail))?.AccessLevel;

    /// <summary>OWNER if the user owns it or its workspace; else the item's share; else the workspace's share; else null.</summary>
    internal string? AccessOf(Item item)
    {
        if (SameEmail(item.OwnerEmail, UserEmail)) return "OWNER";
        var ws = WorkspaceOf(item);
        if (ws != null && SameEmail(ws.OwnerEmail, UserEmail)) return "OWNER";
        return item.Shares.FirstOrDefault(s => SameEmail(s.Email, UserEmail))?.AccessLevel ?? (ws == null ? null : AccessOf(ws));
    }

    internal Workspace? WorkspaceOf(Item item) => item.WorkspaceId is long w ? Workspaces.GetValueOrDefault(w) : null;

    /// <summary>A live item of this kind the user can see; 404 otherwise.</summary>
    internal Item Readable(long id, ItemKind kind) =>
        Items.TryGetValue(id, out var it) && it.Kind == kind && it.DeletedAt == null && AccessOf(it) != null ? it : throw ApiException.NotFound();

    /// <summary>A live item of this kind on which the user holds at least minLevel: 404 when unknown or trashed, 403 when too weak.</summary>
    internal Item Writable(long id, ItemKind kind, string minLevel)
    {
        if (!Items.TryGetValue(id, out var it) || it.Kind != kind || it.DeletedAt != null) throw ApiException.NotFound();
        return Rank(AccessOf(it)) >= Rank(minLevel) ? it : throw ApiException.Forbidden();
    }

    internal Workspace ReadableWorkspace(long id) =>
        Workspaces.TryGetValue(id, out var ws) && AccessOf(ws) != null ? ws : throw ApiException.NotFound();

    internal Workspace WritableWorkspace(long id, string minLevel)
    {
        if (!Workspaces.TryGetValue(id, out var ws)) throw ApiException.NotFound();
        return Rank(AccessOf(ws)) >= Rank(minLevel) ? ws : throw ApiException.Forbidden();
    }

    internal void Touch(Item item) => item.ModifiedAt = Now();

    internal Item NewItem(ItemKind kind, string name, long? workspaceId, long? folderId, string? ownerEmail)
    {
        if (folderId is long f)
            workspaceId = Folders.TryGetValue(f, out var folder) ? folder.WorkspaceId : throw new ArgumentException($"No folder {f}.");
        else if (workspaceId is long w && !Workspaces.ContainsKey(w))
            throw new ArgumentException($"No workspace {w}.");
        var owner = ownerEmail ?? (workspaceId is long ws ? Workspaces[ws].OwnerEmail : UserEmail);
        GetPersonLocked(owner);
        var now = Now();
        var item = new Item { Id = NextId(), Kind = kind, Name = name, OwnerEmail = owner, WorkspaceId = workspaceId, FolderId = folderId, CreatedAt = now, ModifiedAt = now };
        Items[item.Id] = item;
        return item;
    }

    internal Row AddRowLocked(Item sheet, IEnumerable<object?> values, string createdBy)
    {
        var now = Now();
        var row = new Row { Id = NextId(), CreatedAt = now, ModifiedAt = now, CreatedBy = createdBy };
        int i = 0;
        foreach (var value in values)
        {
            if (i >= sheet.Columns.Count) break;
            row.Cells[sheet.Columns[i++].Id] = NormalizeValue(value);
        }
        sheet.Rows.Add(row);
        return row;
    }

    internal Attachment AttachLocked(Item sheet, string fileName, byte[] bytes, string? mimeType, long? rowId, string createdBy)
    {
        if (rowId is long r && sheet.Rows.All(x => x.Id != r)) throw ApiException.NotFound();
        var a = new Attachment
        {
            Id = NextId(), Name = fileName, Bytes = bytes, MimeType = mimeType ?? "application/octet-stream",
            ParentType = rowId == null ? "SHEET" : "ROW", ParentId = rowId ?? sheet.Id, CreatedAt = Now(), CreatedBy = createdBy,
        };
        sheet.Attachments.Add(a);
        Touch(sheet);
        return a;
    }

    internal Discussion DiscussLocked(Item sheet, string? title, string firstComment, long? rowId, string createdBy)
    {
        if (rowId is long r && sheet.Rows.All(x => x.Id != r)) throw ApiException.NotFound();
        var d = new Discussion
        {
            Id = NextId(), Title = string.IsNullOrWhiteSpace(title) ? firstComment : title, ParentType = rowId == null ? "SHEET" : "ROW",
            ParentId = rowId ?? sheet.Id, CreatedAt = Now(), CreatedBy = createdBy,
        };
        sheet.Discussions.Add(d);
        CommentLocked(d, firstComment, createdBy);
        Touch(sheet);
        return d;
    }

    internal Comment CommentLocked(Discussion d, string text, string createdBy)
    {
        var c = new Comment { Id = NextId(), Text = text, CreatedAt = Now(), CreatedBy = createdBy };
        d.Comments.Add(c);
        return c;
    }

    internal StoredEvent RecordLocked(string objectType, string action, long objectId, IDictionary<string, object?> details, string userEmail = UserEmail)
    {
        var e = new StoredEvent
        {
            Sequence = _nextSequence++, EventId = RandomToken(20), ObjectType = objectType, Action = action, ObjectId = objectId,
            Timestamp = Now(), UserId = GetPersonLocked(userEmail).Id, UserEmail = userEmail, Details = new(details),
        };
        Events.Add(e);
        return e;
    }

    private Item Sheet(long id) =>
        Items.TryGetValue(id, out var it) && it.Kind == ItemKind.Sheet ? it : throw new ArgumentException($"No sheet {id}.");

    /// <summary>Cell values are kept as string, double or bool (numbers become double, dates ISO text).</summary>
    internal static object? NormalizeValue(object? value) => value switch
    {
        null => null,
        string or bool or double => value,
        DateTime d => d.TimeOfDay == TimeSpan.Zero ? d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : d.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture),
        DateOnly d => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        IConvertible c when value is int or long or short or byte or float or decimal or uint or ulong => c.ToDouble(CultureInfo.InvariantCulture),
        _ => Convert.ToString(value, CultureInfo.InvariantCulture),
    };
}
