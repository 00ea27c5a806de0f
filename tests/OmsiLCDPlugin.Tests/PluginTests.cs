using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using OmsiHook;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace OmsiLCDPlugin.Tests;

// Plays OMSI and the LCD: the plug-in keeps its state in statics and PluginFinalize ends it for the
// whole process, so it is started once here and finalized by the last test.
public sealed class Lcd
{
    public StreamReader? Reader;
    private NamedPipeClientStream? pipe;

    public unsafe Lcd()
    {
        OmsiHook.OmsiHook.Game = new OmsiGlobals
        {
            RoadVehicles = new OmsiRoadVehicleList { FList = { PluginTests.Bus("start") } },
            Time = new DateTime(2026, 12, 13, 7, 5, 0)
        };
        // Calls the export through an unmanaged Cdecl function pointer, as the host does, with a
        // null argument.
        delegate* unmanaged[Cdecl]<IntPtr, void> start = &OmsiLCDPlugin.PluginStart;
        start(IntPtr.Zero);
    }

    public unsafe void FinalizePlugin()
    {
        delegate* unmanaged[Cdecl]<void> finalize = &OmsiLCDPlugin.PluginFinalize;
        finalize();
    }

    // Reads lines until a wanted one comes; a connection that ends is opened anew, as the LCD does.
    public async Task<JsonElement> Next(Func<JsonElement, bool> wanted)
    {
        // One deadline covers every reconnect and skipped line, so a wanted line that never comes
        // fails the test with a cancellation exception after ten seconds instead of hanging.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        while (true)
        {
            if (Reader == null)
            {
                pipe = new NamedPipeClientStream(".", "OmsiLCDData", PipeDirection.In);
                await pipe.ConnectAsync(timeout.Token);
                Reader = new StreamReader(pipe);
            }
            string? line = null;
            // An IOException from a broken pipe is handled like end of stream: both leave line
            // null.
            try { line = await Reader.ReadLineAsync(timeout.Token); }
            catch (IOException) { }
            // Dropping the reader makes the next pass of the loop reconnect.
            if (line == null) { Disconnect(); continue; }
            var msg = JsonDocument.Parse(line).RootElement;
            if (wanted(msg)) return msg;
        }
    }

    public void Disconnect()
    {
        Reader?.Dispose();
        pipe?.Dispose();
        // Only Reader is cleared because Next checks Reader alone; pipe is overwritten on the next
        // connect.
        Reader = null;
    }
}

// PluginFinalize ends the plug-in for the whole process, so its test runs last.
public class FinalizeLast : ITestCaseOrderer
{
    /// <summary>
    /// OrderBy puts false keys before true and is stable, so the finalize case goes last and the
    /// others keep their given order.
    /// </summary>
    public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> testCases) where T : ITestCase
        => testCases.OrderBy(t => t.TestMethod.Method.Name == nameof(PluginTests.FinalizeClosesThePipe));
}

[TestCaseOrderer("OmsiLCDPlugin.Tests.FinalizeLast", "OmsiLCDPlugin.Tests")]
public class PluginTests(Lcd lcd) : IClassFixture<Lcd>
{
    // One HOF for every bus: the plug-in keeps its busstop lookup until the HOF or route index
    // changes. "G³ówny" comes as OMSI hands Polish names over, ISO-8859-2 bytes read as Latin-1;
    // "Łódź" is already right and must stay as it is.
    private static readonly OmsiHOF Hof = new()
    {
        Busstops =
        [
            Busstop("A", "", "Dworzec", "", "PA", "IA", "DA"),
            Busstop("B", "Rynek", "", "x", "PB", "IB", "DB"),
            Busstop("C", "Kaliska", "Łódź Kaliska", "", "PC", "IC", "DC"),
            Busstop("D", "", "Most G³ówny", "", "PD", "ID", "DD"),
        ],
        HofFISTrips =
        [
            new OmsiHofFISTrip { line = "7", busstops = ["A", "B", "C", "D", "", "Nowa"] },
            new OmsiHofFISTrip { line = "", busstops = ["A", "B"] },
        ]
    };

    /// <summary>
    /// Fills only the slots the tests use: 3 and 9 hold the two names, 6 the request-stop mark, and
    /// 12 to 14 the three zones. The other slots stay null.
    /// </summary>
    private static OmsiHofFISBusstop Busstop(string ident, string name3, string name9, string request,
        string zonePID, string zoneIDOL, string zoneDUK)
    {
        var strings = new string[15];
        (strings[3], strings[6], strings[9]) = (name3, request, name9);
        (strings[12], strings[13], strings[14]) = (zonePID, zoneIDOL, zoneDUK);
        return new OmsiHofFISBusstop { ident = ident, strings = strings };
    }

    // A bus with every variable that the plug-in reads; dest tells the tests' buses apart.
    internal static OmsiRoadVehicleInst Bus(string dest, int busstop = 0, int route = 0, int hof = 0)
    {
        var bus = new OmsiRoadVehicleInst { MyHOF = hof, RoadVehicle = new OmsiRoadVehicle { Hoefe = [Hof] } };
        bus.Variables["IBIS_RouteIndex"] = route;
        bus.Variables["IBIS_busstop"] = busstop;
        bus.Variables["IBIS_Delay_min"] = 2.5f;
        bus.Variables["haltewunsch"] = 0;
        // IBIS_lcd_stop1 to IBIS_lcd_stop45 all start empty, so the fallback path finds every one
        // of them; a test sets only the few it needs.
        foreach (var name in new[] { "IBIS_lcd_line", "IBIS_lcd_stop1b", "IBIS_lcd_nextstop" }
                     .Concat(Enumerable.Range(1, 45).Select(i => $"IBIS_lcd_stop{i}")))
            bus.StringVariables[name] = "";
        bus.StringVariables["IBIS_lcd_dest1"] = dest;
        return bus;
    }

    /// <summary>
    /// Slot 0 is the player's bus because PlayerVehicleIndex is left at 0; the plug-in keeps
    /// polling this same list.
    /// </summary>
    private static void Drive(OmsiRoadVehicleInst bus) => OmsiHook.OmsiHook.Game!.RoadVehicles!.FList[0] = bus;

    private Task<JsonElement> Line(string dest) => lcd.Next(m => Text(m, "dest") == dest);

    private static string? Text(JsonElement m, string name) => m.GetProperty(name).GetString();

    private static bool Flag(JsonElement m, string name) => m.GetProperty(name).GetBoolean();

    private static string[] Names(JsonElement m) => m.GetProperty("stops").EnumerateArray().Select(s => Text(s, "name")!).ToArray();

    [Fact]
    public async Task HofTripListsTheFollowingStops()
    {
        var bus = Bus("Dworzec G³ówny");
        bus.Variables["haltewunsch"] = 1;
        Drive(bus);
        // The dest was given as mis-decoded ISO-8859-2, and the line must carry the repaired text.
        var m = await Line("Dworzec Główny");

        var stops = m.GetProperty("stops").EnumerateArray().Select(s => (Text(s, "name"), Flag(s, "requestStop"),
            Text(s, "zonePID"), Text(s, "zoneIDOL"), Text(s, "zoneDUK")));
        // At busstop 0 the bus stands at A, so the list starts at B. The empty ident is skipped. B
        // uses name3 because its name9 is empty, and B's mark x sets requestStop. C's name9 wins
        // over its name3. Nowa is not in Busstops, so it keeps its ident as its name and gets
        // empty zones.
        Assert.Equal([("Rynek", true, "PB", "IB", "DB"), ("Łódź Kaliska", false, "PC", "IC", "DC"),
            ("Most Główny", false, "PD", "ID", "DD"), ("Nowa", false, "", "", "")], stops);
        Assert.Equal(("PA", "IA", "DA"), (Text(m, "zonePID"), Text(m, "zoneIDOL"), Text(m, "zoneDUK")));
        Assert.Equal("7", Text(m, "line"));
        Assert.Equal("Rynek", Text(m, "nextStopForAnnouncement"));
        Assert.False(Flag(m, "isTerminus"));
        // 07:05 comes from the fixture's Game.Time, 2.5 from IBIS_Delay_min, and reqStop from
        // haltewunsch = 1.
        Assert.Equal("07:05", Text(m, "time"));
        Assert.Equal(2.5, m.GetProperty("delay").GetDouble());
        Assert.True(Flag(m, "reqStop"));
    }

    [Fact]
    public async Task MovingOneStopOnMarksTheArrival()
    {
        var bus = Bus("at-stop");
        Drive(bus);
        var start = await Line("at-stop");

        // A jump of two stops, from 0 to 2, makes D the next stop, but atStopFlag stays off and
        // previousStopName keeps its earlier value.
        bus.Variables["IBIS_busstop"] = 2;
        var jumped = await lcd.Next(m => Text(m, "dest") == "at-stop" && Names(m)[0] == "Most Główny");
        Assert.False(Flag(jumped, "atStopFlag"));
        Assert.Equal(Text(start, "previousStopName"), Text(jumped, "previousStopName"));

        // A single step, from 2 to 3, counts as an arrival: Nowa comes first because the empty
        // ident is skipped, and D becomes the previous stop.
        bus.Variables["IBIS_busstop"] = 3;
        var arrived = await lcd.Next(m => Text(m, "dest") == "at-stop" && Names(m)[0] == "Nowa");
        Assert.True(Flag(arrived, "atStopFlag"));
        Assert.Equal("Most Główny", Text(arrived, "previousStopName"));
    }

    [Fact]
    public async Task TerminusOnLastStopOrKonecna()
    {
        // Busstop 5 is the last entry of trip 7, so no stops follow and the line is a terminus.
        Drive(Bus("last stop", busstop: 5));
        var last = await Line("last stop");
        Assert.Empty(Names(last));
        Assert.True(Flag(last, "isTerminus"));

        var bus = Bus("konecna");
        // KONECNA STANICE on the IBIS display marks a terminus even while HOF stops remain.
        bus.StringVariables["IBIS_lcd_stop1b"] = "KONECNA STANICE";
        Drive(bus);
        var konecna = await Line("konecna");
        Assert.NotEmpty(Names(konecna));
        Assert.True(Flag(konecna, "isTerminus"));
    }

    [Fact]
    public async Task EmptyTripLineFallsBackToIbisThenMatrix()
    {
        // Route 1 is the trip with an empty line, so the IBIS line is used after trimming.
        var ibis = Bus("ibis line", route: 1);
        ibis.StringVariables["IBIS_lcd_line"] = " 12 ";
        Drive(ibis);
        Assert.Equal("12", Text(await Line("ibis line"), "line"));

        // With IBIS_lcd_line empty as well, Matrix_Nr is taken.
        var matrix = Bus("matrix line", route: 1);
        matrix.StringVariables["Matrix_Nr"] = "N5";
        Drive(matrix);
        Assert.Equal("N5", Text(await Line("matrix line"), "line"));
    }

    [Fact]
    public async Task UnusableHofFallsBackToIbisVariables()
    {
        // hof -1 points at no HOF and route 5 at no trip; both must produce the same IBIS-built
        // line.
        foreach (var bus in new[] { Bus("no hof", hof: -1), Bus("no trip", route: 5) })
        {
            bus.StringVariables["IBIS_lcd_line"] = "7";
            bus.StringVariables["IBIS_lcd_nextstop"] = "Rynek";
            bus.StringVariables["IBIS_lcd_stop1"] = "Rynek";
            bus.StringVariables["IBIS_lcd_stop45"] = "Most G³ówny";
            Drive(bus);
            var m = await Line(bus.StringVariables["IBIS_lcd_dest1"]);
            // The names come from the next-stop, stop1 and stop45 variables. Empty ones are
            // dropped, the duplicate is kept, and the encoding is repaired.
            Assert.Equal(["Rynek", "Rynek", "Most Główny"], Names(m));
            Assert.Equal("7", Text(m, "line"));
            Assert.False(Flag(m, "atStopFlag"));
            // Only the HOF line carries zones.
            Assert.False(m.TryGetProperty("zonePID", out _));
        }
    }

    [Fact]
    public async Task AnyLitLampSetsReqStopOnABusWithoutHaltewunsch()
    {
        foreach (var bus in new[] { Bus("hof lamps"), Bus("ibis lamps", hof: -1) })
        {
            // Without haltewunsch the dopyt lamps decide; only dopyt1 is lit.
            bus.Variables.TryRemove("haltewunsch", out _);
            bus.Variables["dopyt0"] = 0;
            bus.Variables["dopyt1"] = 1;
            Drive(bus);
            Assert.True(Flag(await Line(bus.StringVariables["IBIS_lcd_dest1"]), "reqStop"));
        }
    }

    [Fact]
    public async Task NewLcdGetsLinesAfterTheOldOneLeft()
    {
        Drive(Bus("pipe"));
        await Line("pipe");
        // Line then connects anew, and the new client must still get lines.
        lcd.Disconnect();
        await Line("pipe");
    }

    [Fact]
    public async Task FinalizeClosesThePipe()
    {
        Drive(Bus("finalize"));
        await Line("finalize");
        // After finalizing, the open connection must reach end of stream within ten seconds; a
        // timeout throws and fails the test.
        lcd.FinalizePlugin();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        while (await lcd.Reader!.ReadLineAsync(timeout.Token) != null) { }
    }
}
