/*
 * Maps a user JSON object's id, email, name and time-zone fields onto properties, and derives a
 * name for display.
 */
using System.Text.Json.Serialization;

namespace SheetExplorer.Models
{
    public sealed class SmartsheetUser
    {
        [JsonPropertyName("id")]
        public long Id { get; set; }

        [JsonPropertyName("email")]
        public string Email { get; set; } = string.Empty;

        [JsonPropertyName("firstName")]
        public string? FirstName { get; set; }

        [JsonPropertyName("lastName")]
        public string? LastName { get; set; }

        [JsonPropertyName("timeZone")]
        public string? TimeZone { get; set; }

        public string DisplayName
        {
            get
            {
                // Joining with a space and then trimming copes with one missing part: a first name
                // with a null last name gives just the first name, and when both are missing the
                // result is blank, so Email is used.
                var full = $"{FirstName} {LastName}".Trim();
                return string.IsNullOrWhiteSpace(full) ? Email : full;
            }
        }
    }
}
