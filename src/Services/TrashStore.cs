/*
 * Keeps the list of deleted sheet items in memory and in a per-user file under
 * LocalApplicationData, encrypted with ProtectedData in CurrentUser scope. The list loads lazily.
 * Every public method takes one lock, loads if needed, changes the list and writes the whole list
 * back.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using SheetExplorer.Models;

namespace SheetExplorer.Services;

public static class TrashStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SheetExplorer",
        "trash.dat");

    private static readonly object Gate = new();
    /// <summary>
    /// Null until first load; the newest deletion sits at index 0.
    /// </summary>
    private static List<SheetItem>? _items;

    public static IReadOnlyList<SheetItem> GetItems()
    {
        lock (Gate)
        {
            EnsureLoaded();
            // The list is copied, so callers can enumerate it outside the lock, though the items
            // are the stored objects.
            return _items!.ToList();
        }
    }

    public static HashSet<long> GetIds()
    {
        lock (Gate)
        {
            EnsureLoaded();
            return _items!.Select(i => i.Id).ToHashSet();
        }
    }

    public static void Add(SheetItem item)
    {
        lock (Gate)
        {
            EnsureLoaded();
            // An earlier entry with the same Id is dropped, so deleting an item again moves it to
            // the front with a new DeletedAt instead of duplicating it.
            _items!.RemoveAll(i => i.Id == item.Id);
            // The caller's item is unselected; the stored copy gets the deletion time and loses
            // its favourite mark.
            item.IsSelected = false;
            var deleted = Clone(item);
            deleted.DeletedAt = DateTimeOffset.Now;
            deleted.IsFavorite = false;
            _items.Insert(0, deleted);
            Save();
        }
    }

    public static SheetItem? Remove(long id)
    {
        lock (Gate)
        {
            EnsureLoaded();
            var items = _items ?? new List<SheetItem>();
            var found = items.FirstOrDefault(i => i.Id == id);
            if (found is null)
                return null;

            items.RemoveAll(i => i.Id == id);
            _items = items;
            Save();
            return found;
        }
    }

    public static void Clear()
    {
        lock (Gate)
        {
            _items = new List<SheetItem>();
            Save();
        }
    }

    /// <summary>
    /// A failed read, decrypt or parse yields an empty list, so an unreadable file counts as empty
    /// and is overwritten at the next save.
    /// </summary>
    private static void EnsureLoaded()
    {
        if (_items is not null)
            return;

        try
        {
            if (!File.Exists(FilePath))
            {
                _items = new List<SheetItem>();
                return;
            }

            var encrypted = File.ReadAllBytes(FilePath);
            var bytes = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
            var json = Encoding.UTF8.GetString(bytes);
            _items = JsonSerializer.Deserialize<List<SheetItem>>(json, JsonOptions) ?? new List<SheetItem>();
        }
        catch
        {
            _items = new List<SheetItem>();
        }
    }

    /// <summary>
    /// Write errors are swallowed; the in-memory change stands even if the file was not written.
    /// </summary>
    private static void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var json = JsonSerializer.Serialize(_items ?? new List<SheetItem>(), JsonOptions);
            var plain = Encoding.UTF8.GetBytes(json);
            var encrypted = ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(FilePath, encrypted);
        }
        catch
        {
        }
    }

    /// <summary>
    /// A new object, so later edits to the caller's item leave the trash entry unchanged; Location
    /// is set to "Deleted Items".
    /// </summary>
    private static SheetItem Clone(SheetItem item)
    {
        return new SheetItem
        {
            Id = item.Id,
            Name = item.Name,
            AccessLevel = item.AccessLevel,
            Permalink = item.Permalink,
            CreatedAt = item.CreatedAt,
            ModifiedAt = item.ModifiedAt,
            DeletedAt = item.DeletedAt,
            Owner = item.Owner,
            OwnerId = item.OwnerId,
            WorkspaceId = item.WorkspaceId,
            ItemType = item.ItemType,
            Location = "Deleted Items",
            CreatedBy = item.CreatedBy,
            DefaultView = item.DefaultView,
            TrashItemId = item.TrashItemId,
            TrashUniqueId = item.TrashUniqueId,
            TrashContainerDirectId = item.TrashContainerDirectId,
            TrashWorkspaceId = item.TrashWorkspaceId,
            TrashWorkspaceDirectId = item.TrashWorkspaceDirectId,
            IsFavorite = false
        };
    }
}
