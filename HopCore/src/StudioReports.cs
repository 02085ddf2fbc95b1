/*
 * Builds reports from studio records: inventory totals per currency and a creator CSV whose fields
 * are all quoted.
 */
using System.Globalization;

namespace Hop.Core;

public static class StudioReports
{
    /// <summary>
    /// Records without a listing are skipped, stock is summed as long so large totals don't
    /// overflow int, and currencies come out sorted.
    /// </summary>
    public static IEnumerable<CommerceTotal> Inventory(IEnumerable<StudioRecord> records) =>
        records.Select(record => record.Listing).OfType<CommerceListing>().GroupBy(item => item.Currency).OrderBy(group => group.Key).Select(group =>
            new CommerceTotal(group.Key, group.Sum(item => (long)item.Stock), group.Sum(item => item.InventoryRevenue), group.Sum(item => item.InventoryGrossProfit)));

    public static string CreatorCsv(IEnumerable<StudioRecord> records)
    {
        var rows = records.Select(record =>
        {
            // A missing Due or Metrics yields an empty field, and Due uses the round-trip "O"
            // format.
            var values = new[] { record.Title, record.State, record.Url, record.Due?.ToString("O") ?? "",
                record.Metrics?.Views.ToString(CultureInfo.InvariantCulture) ?? "", record.Metrics?.Likes.ToString(CultureInfo.InvariantCulture) ?? "", record.Metrics?.Comments.ToString(CultureInfo.InvariantCulture) ?? "" };
            return string.Join(",", values.Select(Escape));
        });
        // With no records the result is just the header followed by CRLF.
        return "title,state,url,scheduled_at,views,likes,comments\r\n" + string.Join("\r\n", rows);
    }

    internal static string Escape(string text)
    {
        // Leading whitespace is skipped; an empty string gives '\0', which isn't in the set, so it
        // isn't prefixed.
        if ("+-=@".Contains(text.TrimStart().FirstOrDefault())) text = "'" + text;
        return '"' + text.Replace("\"", "\"\"") + '"';
    }
}
