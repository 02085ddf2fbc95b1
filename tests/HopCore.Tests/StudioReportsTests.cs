/*
 * Checks StudioReports' CSV export and per-currency inventory totals, the input rules of
 * CommerceListing.Parse and CreatorMetrics.Parse, and SiteObservation.Check against a loopback
 * HTTP server. Report inputs come from one helper that varies only the title, listing, metrics and
 * due time. The site check test runs a raw TCP server that answers HEAD with 405 and GET with 204,
 * then stops it to show the unreachable case.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Hop.Core.Tests;

public class StudioReportsTests
{
    /// <summary>
    /// Builds a "draft" record with a fixed id and creator, empty url and notes, and the Unix epoch
    /// as creation time, so only the passed values differ between rows.
    /// </summary>
    private static StudioRecord Record(string title, CommerceListing? listing = null, CreatorMetrics? metrics = null, DateTimeOffset? due = null) =>
        new("id", "creator", title, "draft", "", "", due, DateTimeOffset.UnixEpoch, Listing: listing, Metrics: metrics);

    [Fact]
    public void CreatorCsvGuardsFormulasAndLeavesMissingValuesEmpty()
    {
        var metrics = CreatorMetrics.Parse(" 1000 ", "20", "3", DateTimeOffset.UnixEpoch);
        var due = new DateTimeOffset(2024, 5, 1, 9, 0, 0, TimeSpan.Zero);
        // The title keeps its leading space and still gets a leading quote, so the formula guard
        // looks past whitespace. Every cell is quoted, inner quotes are doubled, and rows are
        // joined by CRLF with none after the last. The second record has no metrics or due time,
        // so those cells come out empty.
        var csv = StudioReports.CreatorCsv([Record(" =SUM(A1)", metrics: metrics, due: due), Record("Say \"hi\"")]);
        Assert.Equal("title,state,url,scheduled_at,views,likes,comments\r\n"
            + "\"' =SUM(A1)\",\"draft\",\"\",\"2024-05-01T09:00:00.0000000+00:00\",\"1000\",\"20\",\"3\"\r\n"
            + "\"Say \"\"hi\"\"\",\"draft\",\"\",\"\",\"\",\"\",\"\"", csv);
    }

    [Fact]
    public void InventoryTotalsPerCurrency()
    {
        var german = CultureInfo.GetCultureInfo("de-DE");
        var totals = StudioReports.Inventory(
        [
            Record("a", CommerceListing.Parse(" A1 ", " usd", "12,50", "4", "10", german)),
            Record("b", CommerceListing.Parse("B2", "USD", "1", "2", "5", german)),
            Record("c", CommerceListing.Parse("C3", "eur", "3", "1", "2", german)),
            Record("no listing"),
        ]).ToArray();
        // The German culture reads "12,50" as 12.5. For USD, stock is 10+5=15, value is
        // 12.5*10+1*5=130, cost is 4*10+2*5=50, and profit is 130-50=80. For EUR, 3*2=6 and
        // 6-1*2=4. Currency codes are trimmed and upper-cased, totals come out in currency order,
        // and the record without a listing adds nothing.
        Assert.Equal([new CommerceTotal("EUR", 2, 6m, 4m), new CommerceTotal("USD", 15, 130m, 80m)], totals);
    }

    [Fact]
    public void ProductAndMetricsInputRefusesBadValues()
    {
        // Under the invariant culture the comma is a group separator, so "1,234.5" parses as
        // 1234.5, and a zero cost is allowed.
        var listing = CommerceListing.Parse("SKU", "jpy", "1,234.5", "0", "7", CultureInfo.InvariantCulture);
        Assert.Equal(new CommerceListing("SKU", "JPY", 1234.5m, 0m, 7), listing);
        // Each tuple breaks one rule: a blank SKU, a two-letter currency, a non-letter in the
        // currency, a negative price, a non-numeric cost, a negative stock, or a stock of 1000001.
        foreach (var (sku, currency, price, cost, stock) in new[]
        {
            (" ", "USD", "1", "1", "1"), ("S", "US", "1", "1", "1"), ("S", "U$D", "1", "1", "1"),
            ("S", "USD", "-1", "1", "1"), ("S", "USD", "1", "x", "1"), ("S", "USD", "1", "1", "-1"), ("S", "USD", "1", "1", "1000001"),
        })
            Assert.Throws<ArgumentException>(() => CommerceListing.Parse(sku, currency, price, cost, stock, CultureInfo.InvariantCulture));
        // Counts must be non-empty whole numbers without separators, and 1000000000001 is refused.
        foreach (var count in new[] { "-5", "1,000", "2.5", "", "1000000000001" })
            Assert.Throws<ArgumentException>(() => CreatorMetrics.Parse(count, "0", "0", DateTimeOffset.UnixEpoch));
    }

    [Fact]
    public async Task SiteCheckFallsBackToGetAndReportsUnreachable()
    {
        // Port 0 lets the OS pick a free port, which is read back from LocalEndpoint below.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var methods = new List<string>();
        var server = Task.Run(async () =>
        {
            for (var i = 0; i < 2; i++)
            {
                using var client = await listener.AcceptTcpClientAsync();
                var stream = client.GetStream();
                using var reader = new StreamReader(stream, Encoding.ASCII, false, 1024, true);
                methods.Add((await reader.ReadLineAsync())!.Split(' ')[0]);
                // Drains the request headers up to the blank line before replying, so the client
                // sees a complete exchange.
                while (await reader.ReadLineAsync() is { Length: > 0 }) { }
                // The 405 on HEAD is what makes Check retry with GET, whose 204 becomes the
                // result.
                var status = methods[^1] == "HEAD" ? "405 Method Not Allowed" : "204 No Content";
                await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 {status}\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"));
            }
        });
        using var http = new HttpClient();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        Assert.Equal(204, (await SiteObservation.Check(http, $"http://127.0.0.1:{port}/", default)).HttpStatus);
        // Waiting for the server ensures both request lines were recorded before the method order
        // is checked.
        await server;
        Assert.Equal(["HEAD", "GET"], methods);
        listener.Stop();
        // With the listener stopped, the connection is refused, and Check reports this as a null
        // status rather than throwing.
        Assert.Null((await SiteObservation.Check(http, $"http://127.0.0.1:{port}/", default)).HttpStatus);
        await Assert.ThrowsAsync<ArgumentException>(() => SiteObservation.Check(http, "ftp://127.0.0.1/", default));
    }
}
