using System.Windows.Media;

namespace SheetExplorer.Models;

/// <summary>
/// The WPF images of a SheetItem, kept out of the class itself so the item loads and serialises
/// without WPF.
/// </summary>
public static class SheetItemIcons
{
    extension(SheetItem item)
    {
        /// <summary>The item kind's glyph, as the Properties and Share headers show it.</summary>
        public ImageSource PropertiesIcon => ItemTypeIcons.Get(item.ItemType);

        /// <summary>A plain sheet shows its default view's glyph; everything else its kind's.</summary>
        public ImageSource ViewIcon =>
            item.IsSheet && !item.IsForm && !string.IsNullOrWhiteSpace(item.DefaultView)
                ? ViewTypeIcons.Get(item.DefaultView)
                : ItemTypeIcons.Get(item.ItemType);
    }
}
