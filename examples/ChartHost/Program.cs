// A chart host for the indicator: it plays the part of the ATAS platform's chart (on the stubs/Atas
// stand-in), creates the indicator as the platform does, calculates a bar about once a second and
// reads commands from standard input, one a line.
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using ATAS.DataFeedsCore;
using ATAS.Indicators;
using ATAS.Indicators.ObriZa;
using OFT.Rendering.Context;
using OFT.Rendering.Control;
using OFT.Rendering.Tools;

// The manager holds the portfolio, security and trade list. "source" replaces the portfolio and
// security, and "fill" adds trades.
var manager = new TradingManager();
// The 1200 by 600 region is the chart area that "render" draws into and "click" scans for the
// gear.
var indicator = new ObriZaAtasSync
{
    TradingManager = manager,
    TradingStatisticsProvider = new TradingStatisticsProvider(),
    ChartInfo = new ChartInfo
    {
        PriceAxisFont = new RenderFont("Arial", 9f), StatusLineHorizontalOffset = 0,
        ColorsStore = new ColorsStore { BaseBackgroundColor = Color.FromArgb(29, 33, 40), AxisTextColor = Color.Gainsboro }
    },
    Container = new ChartContainer { Region = new Rectangle(0, 0, 1200, 600) }
};
// One lock object serializes every call into the indicator. The timer thread and the command loop
// both take it, so Calculate never overlaps a command.
var chart = new object();
var bar = 0;
// Initialize runs before the timer is created, so the first Calculate always follows it.
lock (chart) indicator.Initialize();
// A due time of 0 and a period of 1000 ms: bar 0 is calculated at once, then 1, 2 and so on about
// each second. The counter changes only inside the lock.
using var clock = new Timer(_ => { lock (chart) indicator.Calculate(bar++, 0m); }, null, 0, 1000);

string line;
// ReadLine returns null at the end of input, which ends the loop just as "quit" does.
while ((line = Console.ReadLine()) != null)
{
    var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
    // Blank lines and lines whose first word starts with '#' are skipped without an echo.
    if (words.Length == 0 || words[0].StartsWith('#')) continue;
    Console.WriteLine("> " + line.Trim());
    if (words[0] == "quit") break;
    try
    {
        // "wait" sleeps outside the lock, so the timer keeps calculating bars. "wait 2.5" pauses
        // 2.5 seconds, using the invariant culture's dot. A missing argument throws and prints as
        // an error.
        if (words[0] == "wait") { Thread.Sleep(TimeSpan.FromSeconds(double.Parse(words[1], CultureInfo.InvariantCulture))); continue; }
        lock (chart) Run(words, line.Trim());
    }
    catch (Exception error) { Console.WriteLine("error: " + error.Message); }
}
// The timer is stopped first. Dispose then takes the lock, so a tick already inside Calculate
// finishes before the indicator is disposed.
clock.Dispose();
lock (chart) indicator.Dispose();
Console.WriteLine("Indicator removed.");

void Run(string[] words, string text)
{
    switch (words[0])
    {
        case "source":
            // Word 6 is an optional expiry in yyyy-MM-dd. "-" or its absence leaves it null, and
            // "-" lets word 7 still give the quote currency.
            var expiration = words.Length > 6 && words[6] != "-" ? DateTime.ParseExact(words[6], "yyyy-MM-dd", CultureInfo.InvariantCulture) : (DateTime?)null;
            // Any word 2 other than "real" gives a non-real account.
            manager.Portfolio = new Portfolio { AccountID = words[1], IsRealAccount = words[2] == "real", Currency = Currencies.USD };
            manager.Security = new Security
            {
                SecurityId = words[3], Code = words[4], Type = Enum.Parse<SecType>(words[5]), Expiration = expiration,
                QuoteCurrency = words.Length > 7 ? words[7] : null
            };
            // Called only after both the portfolio and the security are replaced.
            indicator.FinishRecalculate();
            break;
        case "set":
            // Only public properties of the indicator type are found; an unknown name prints as an
            // error.
            var property = typeof(ObriZaAtasSync).GetProperty(words[1]) ?? throw new ArgumentException("no property " + words[1]);
            // The value is the text after "set ", the name and one space, so it may contain
            // spaces. For "set Title My chart" the offset is 5 + 5 = 10 and the value is "My
            // chart". With no value, it is an empty string.
            var value = text.Length > 5 + words[1].Length ? text.Substring(5 + words[1].Length) : "";
            // Only bool and int are parsed. Any other property type gets the raw string.
            property.SetValue(indicator, property.PropertyType == typeof(bool) ? bool.Parse(value)
                : property.PropertyType == typeof(int) ? int.Parse(value, CultureInfo.InvariantCulture) : value);
            break;
        case "show":
            // Lists the properties that have a DisplayAttribute and are not marked
            // Browsable(false), sorted by group and then by order. A missing order counts as 0.
            foreach (var shown in typeof(ObriZaAtasSync).GetProperties()
                .Select(p => (Property: p, Display: p.GetCustomAttribute<DisplayAttribute>()))
                .Where(p => p.Display != null && p.Property.GetCustomAttribute<BrowsableAttribute>()?.Browsable != false)
                .OrderBy(p => p.Display.GroupName).ThenBy(p => p.Display.GetOrder() ?? 0))
            {
                var shownValue = shown.Property.GetValue(indicator);
                // A non-empty password property prints as asterisks; an empty one prints as it is.
                if (shown.Property.GetCustomAttribute<PasswordPropertyTextAttribute>()?.Password == true && shownValue is string secret && secret.Length > 0) shownValue = "********";
                Console.WriteLine($"  [{shown.Display.GroupName}] {shown.Display.Name}: {shownValue}");
            }
            break;
        case "fill":
            // Word 3 of anything but "buy" gives a sell. A missing time takes the current UTC
            // time, and a given time without a zone is read as UTC.
            var trade = new MyTrade
            {
                Id = words[1], OrderId = words[2], OrderDirection = words[3] == "buy" ? OrderDirections.Buy : OrderDirections.Sell,
                Volume = decimal.Parse(words[4], CultureInfo.InvariantCulture), Price = decimal.Parse(words[5], CultureInfo.InvariantCulture),
                Commission = words.Length > 6 ? decimal.Parse(words[6], CultureInfo.InvariantCulture) : null,
                Time = words.Length > 7 ? DateTime.Parse(words[7], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal) : DateTime.UtcNow,
                Portfolio = manager.Portfolio, Security = manager.Security, AccountID = manager.Portfolio?.AccountID, SecurityId = manager.Security?.SecurityId
            };
            // The trade is in the manager's list before the indicator is notified of it.
            lock (manager.Trades) manager.Trades.Add(trade);
            indicator.NewMyTrade(trade);
            break;
        case "render":
            var context = new RenderContext(indicator.Container.Region);
            indicator.Render(context);
            // Only drawn items whose description starts with "text" are printed; the others are
            // only counted.
            foreach (var item in context.Drawn.Where(d => d.StartsWith("text", StringComparison.Ordinal))) Console.WriteLine("  " + item);
            Console.WriteLine($"  ({context.Drawn.Count(d => !d.StartsWith("text", StringComparison.Ordinal))} shapes drawn)");
            break;
        case "click":
            // Move over the status row until the cursor becomes a hand, as a user finds the gear.
            indicator.Render(new RenderContext(indicator.Container.Region));
            var region = indicator.Container.Region;
            // Every second x across the width is tried at y 14 and at 20 above the bottom, with
            // both rows checked for each x before moving on. For 1200 by 600 that is x 0, 2, ...,
            // 1198 at y 14 and 580, and the first point giving a hand cursor wins.
            var gear = Enumerable.Range(0, region.Width / 2).SelectMany(x => new[] { 14, region.Height - 20 }.Select(y => new Point(x * 2, y)))
                .FirstOrDefault(p => indicator.GetCursor(new RenderControlMouseEventArgs(p.X, p.Y, RenderControlMouseButtons.None)) == OFT.Rendering.StdCursor.Hand);
            // With no hand found, FirstOrDefault yields Point(0,0), whose IsEmpty is true.
            if (gear.IsEmpty) { Console.WriteLine("  no gear on the chart"); break; }
            // Press and release at the same point make one left click.
            var down = indicator.ProcessMouseDown(new RenderControlMouseEventArgs(gear.X, gear.Y, RenderControlMouseButtons.Left));
            var up = indicator.ProcessMouseUp(new RenderControlMouseEventArgs(gear.X, gear.Y, RenderControlMouseButtons.Left));
            Console.WriteLine($"  gear at {gear.X},{gear.Y}: press handled={down}, release handled={up}");
            break;
        default:
            // Any unknown first word prints the command list.
            Console.WriteLine("commands: source, set, show, fill, render, click, wait, quit");
            break;
    }
}
