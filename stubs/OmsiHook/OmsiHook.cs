// Stand-in for the OmsiHook library together with the running OMSI game, neither of which can be
// had here. It reads no memory and looks for no process: the game is plain objects that whoever
// plays OMSI (the example, the tests) fills in and sets on OmsiHook.Game, with only the members
// that the plug-in calls.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace OmsiHook;

public class OmsiHook : IDisposable
{
    // The game that AttachToOMSI attaches to.
    public static OmsiGlobals? Game { get; set; }

    public OmsiGlobals? Globals { get; private set; }

    // The game is already in memory here, so attaching completes at once whatever the flag says.
    public Task AttachToOMSI(bool waitForOmsi)
    {
        Globals = Game;
        return Task.CompletedTask;
    }

    public void Dispose() => Globals = null;
}

public class OmsiGlobals
{
    public OmsiRoadVehicleList? RoadVehicles { get; set; }
    public int PlayerVehicleIndex { get; set; }
    public DateTime Time { get; set; }
}

public class OmsiRoadVehicleList
{
    public List<OmsiRoadVehicleInst> FList { get; set; } = new();
}

public class OmsiRoadVehicleInst
{
    public int MyHOF { get; set; }
    public OmsiRoadVehicle? RoadVehicle { get; set; }

    // The bus's own variables; concurrent because the game changes them while the plug-in reads.
    public ConcurrentDictionary<string, float> Variables { get; set; } = new();
    public ConcurrentDictionary<string, string> StringVariables { get; set; } = new();

    // A name that the bus doesn't have throws KeyNotFoundException.
    public float GetVariable(string name) => Variables[name];
    public string GetStringVariable(string name) => StringVariables[name];
}

public class OmsiRoadVehicle
{
    public OmsiHOF[] Hoefe { get; set; } = Array.Empty<OmsiHOF>();
}

public class OmsiHOF
{
    public OmsiHofFISBusstop[]? Busstops { get; set; }
    public OmsiHofFISTrip[]? HofFISTrips { get; set; }
}

public struct OmsiHofFISBusstop
{
    public string? ident;
    public string[]? strings;
}

public struct OmsiHofFISTrip
{
    public string? line;
    public string[]? busstops;
}
