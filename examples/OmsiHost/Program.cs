// Plays OMSI and the LCD so that the plug-in can be started and seen working: loads a route file
// into the OmsiHook stand-in, starts the plug-in as OMSI calls its export, reads the pipe as the
// LCD does and drives the player's bus along its trip.
using System;
using System.IO;
using System.IO.Pipes;
using System.Text.Encodings.Web;
using System.Text.Json;
using OmsiHook;

var game = JsonSerializer.Deserialize<OmsiGlobals>(File.ReadAllText(args[0]), new JsonSerializerOptions { IncludeFields = true })!;
OmsiHook.OmsiHook.Game = game;
unsafe
{
    delegate* unmanaged[Cdecl]<IntPtr, void> start = &OmsiLCDPlugin.OmsiLCDPlugin.PluginStart;
    start(IntPtr.Zero);
}

using var pipe = new NamedPipeClientStream(".", "OmsiLCDData", PipeDirection.In);
pipe.Connect();
using var lcd = new StreamReader(pipe);
var bus = game.RoadVehicles!.FList[game.PlayerVehicleIndex];
// Prints Polish names as they are rather than as \u escapes.
var print = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

// A bus on the IBIS fallback never reaches a terminus, so 20 lines end the drive too.
for (int shown = 0; shown < 20; shown++)
{
    var msg = JsonDocument.Parse(lcd.ReadLine()!).RootElement;
    Console.WriteLine(JsonSerializer.Serialize(msg, print));
    if (msg.GetProperty("isTerminus").GetBoolean()) break;
    bus.Variables["IBIS_busstop"]++;
    lcd.ReadLine(); // the line already under way when the bus moved
}

unsafe
{
    delegate* unmanaged[Cdecl]<void> finalize = &OmsiLCDPlugin.OmsiLCDPlugin.PluginFinalize;
    finalize();
}
