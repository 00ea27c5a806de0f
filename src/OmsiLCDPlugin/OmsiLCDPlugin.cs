/*
 * Exposes cdecl entry points that a host process loads through DNNE; PluginStart attaches the
 * OmsiHook library to the host and starts two background threads. One thread owns a
 * single-instance outbound named pipe and publishes its StreamWriter under pipeLock whenever a
 * client connects. The other polls the player vehicle about every 500 ms and, while a client is
 * connected, writes one JSON line per tick through that writer. Each tick first builds the stop
 * list from the vehicle's HOF trip data, cached per HOF and route index, and falls back to the
 * IBIS_lcd_* vehicle variables when that path returns false or throws. PluginFinalize clears the
 * running flag that both loops test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using DNNE;
using OmsiHook;

namespace OmsiLCDPlugin;

// DTO serialized as JSON to LCD client via named pipe
public class StopInfoDTO
{
    /// <summary>
    /// Lowercase property names pass through System.Text.Json's default naming unchanged, so they
    /// become these exact JSON keys; the string members start empty rather than null.
    /// </summary>
    public string name { get; set; } = "";
    /// <summary>
    /// Only the HOF path sets this, from column 6 of the stop's strings; the IBIS fallback leaves
    /// it false.
    /// </summary>
    public bool requestStop { get; set; }
    /// <summary>
    /// The three zone fields are filled only on the HOF path from columns 12, 13 and 14; the IBIS
    /// fallback sends them empty.
    /// </summary>
    public string zonePID { get; set; } = "";
    public string zoneIDOL { get; set; } = "";
    public string zoneDUK { get; set; } = "";
}

/// <summary>
/// Every member is static, so the unmanaged entry points and both worker threads share one set of
/// fields.
/// </summary>
public class OmsiLCDPlugin
{
    /// <summary>
    /// Assigned even when attaching fails, so the data loop must still check Globals before use.
    /// </summary>
    private static OmsiHook.OmsiHook? hook;

    // Named pipe server for LCD communication
    private static NamedPipeServerStream? pipeServer;
    /// <summary>
    /// Set by the pipe thread and cleared by the send path and PluginFinalize, each time under
    /// pipeLock; readers copy it under the lock and write through the copy outside it.
    /// </summary>
    private static StreamWriter? pipeWriter;
    /// <summary>
    /// Both threads are background threads, so they do not keep the process alive on their own.
    /// </summary>
    private static Thread? pipeThread;
    private static Thread? dataThread;
    /// <summary>
    /// Volatile so both loops see PluginFinalize's write without taking a lock.
    /// </summary>
    private static volatile bool running = true;
    /// <summary>
    /// Created with a limit of one server instance, so the old stream must be disposed before the
    /// next loop iteration makes a new one.
    /// </summary>
    private const string PIPE_NAME = "OmsiLCDData";
    /// <summary>
    /// Guards only the pipeWriter reference; the actual WriteLine calls run outside the lock.
    /// </summary>
    private static readonly object pipeLock = new object();

    // Hard limit on the number of IBIS_lcd_stop variables read
    const int MAX_STOPS = 45;

    // ---- Polish chars from ISO-8859-2 (.hof files) → cp1250 ----
    // .NET Core has ASCII as default. ISO-8859-2 and Windows-1250 diverge
    // starting at 0xA0, causing mojibake: ¹→◊, æ→Ê, ¿→▯, ¯→ú
    private static System.Text.Encoding? latin1;
    /// <summary>
    /// Both stay null until EnsureEncodings runs, and FixEncoding returns its input unchanged
    /// meanwhile.
    /// </summary>
    private static System.Text.Encoding? cp1250;

    // ---- HOF trip data caching ----
    private static int cachedHofIndex = -1;
    /// <summary>
    /// The -1 start values, together with hofCacheValid being false, force a rebuild on the first
    /// HOF read.
    /// </summary>
    private static int cachedRouteIndex = -1;
    /// <summary>
    /// Stays false when Busstops is null or the rebuild throws, so SendHofData retries the rebuild
    /// on every tick until one succeeds.
    /// </summary>
    private static bool hofCacheValid = false;
    /// <summary>
    /// Keyed by busstop ident with ordinal comparison; when an ident appears more than once, the
    /// first entry is kept.
    /// </summary>
    private static Dictionary<string, OmsiHofFISBusstop>? busstopLookup;
    private static OmsiHofFISTrip cachedTrip;

    // ---- At-stop tracking ----
    private static int lastBusstopIndex = -1;
    /// <summary>
    /// True for just over 10 seconds after the stop index advances by exactly one.
    /// </summary>
    private static bool atStopFlag = false;
    /// <summary>
    /// Keeps its value after atStopFlag expires and changes only on the next one-step advance.
    /// </summary>
    private static string previousStopName = "";
    /// <summary>
    /// Compared against DateTime.UtcNow, so shifts in local time do not stretch or cut the at-stop
    /// window.
    /// </summary>
    private static DateTime atStopTimestamp = DateTime.MinValue;
    private const double AT_STOP_DURATION_SEC = 10.0;

    // ---- Diagnostics ----
    private static int dataSendCount = 0;
    /// <summary>
    /// Shared by both send paths and by the no-writer branch, and used only to throttle logging.
    /// </summary>
    private static int sendCount = 0;

    // Encoding setup function to safely initialize encoding providers
    private static void EnsureEncodings()
    {
        // The early return makes repeated calls harmless; cp1250 is assigned last, so the check
        // passes only once both encodings exist.
        if (cp1250 != null) return;
        // On .NET Core, code page 1250 is only available after this provider is registered;
        // without it GetEncoding(1250) throws.
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        // Exception fallbacks: the default best-fit would turn "Łódź" into "Lódz" instead of
        // throwing, which FixEncoding relies on.
        latin1 = System.Text.Encoding.GetEncoding(28591, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
        // The default fallback is kept here, so decoding never throws and unmappable bytes are
        // replaced instead.
        cp1250 = System.Text.Encoding.GetEncoding(1250);
    }

    // Decode ISO-8859-2 bytes misinterpreted as Latin-1, re-decode as cp1250
    private static string FixEncoding(string s)
    {
        // Empty strings and calls made before EnsureEncodings come back unchanged.
        if (string.IsNullOrEmpty(s) || latin1 == null || cp1250 == null) return s;
        try
        {
            // Latin-1 maps each char 0-255 to one byte, so this recovers the raw bytes; chars
            // above 255 throw and the catch returns the input unchanged.
            var bytes = latin1.GetBytes(s);   // Unicode → original bytes
            // Example: '¹' (U+00B9) encodes to byte 0xB9, which cp1250 decodes as 'ą'; a string
            // that already holds 'ą' (U+0105) throws in Latin-1 and is returned as is, so applying
            // this twice does not damage it.
            return cp1250.GetString(bytes);    // bytes → correct Polish chars
        }
        catch { return s; }
    }

    // ---- Debug logging ----
    private static void Log(object msg)
    {
        // The relative file name resolves against the process working directory; the timestamp
        // includes hundredths of a second.
        var line = $"[{DateTime.Now:dd/MM/yy HH:mm:ss:ff}] {msg}\n";
        // Write failures are swallowed so that logging can never throw into the entry points or
        // worker loops.
        try { File.AppendAllText("omsiLCDPluginLog.txt", line); } catch { }
    }

    /// <summary>
    /// The attribute makes this method callable only from native code; DNNE emits a native export
    /// named PluginStart with cdecl convention.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvCdecl) }, EntryPoint = "PluginStart")]
    public static void PluginStart(IntPtr aOwner)
    {
        // Clear log on startup (new OMSI session)
        try { File.Delete("omsiLCDPluginLog.txt"); } catch { }

        // Runs before any code path that could call FixEncoding.
        EnsureEncodings();
        Log("PluginStart()");

        // Assigned before attaching, so a failed attach leaves a non-null hook whose Globals may
        // be null.
        hook = new OmsiHook.OmsiHook();
        try
        {
            // Blocks the host's calling thread until attaching completes; Task.Wait wraps any
            // failure in an AggregateException, which is logged here.
            hook.AttachToOMSI(true).Wait();
        }
        catch (Exception e)
        {
            Log($"Failed to attach to OMSI: {e}");
        }

        // Named pipe byte transport, always active
        pipeThread = new Thread(PipeServerLoop)
        {
            IsBackground = true,
            Name = "LCD Pipe Server"
        };
        // Both threads start whether or not attaching succeeded; DataSendLoop keeps waiting until
        // Globals appears.
        pipeThread.Start();

        dataThread = new Thread(DataSendLoop)
        {
            IsBackground = true,
            Name = "LCD Data Sender"
        };
        dataThread.Start();
    }

    // Named pipe server thread - waits for LCD client to connect
    private static void PipeServerLoop()
    {
        // Each iteration creates a fresh server stream and disposes it in the finally block, so a
        // client can reconnect after disconnecting.
        while (running)
        {
            try
            {
                Log("Waiting for pipe client connection...");
                // Out-only byte stream: the client just reads newline-delimited JSON.
                pipeServer = new NamedPipeServerStream(PIPE_NAME, PipeDirection.Out, 1, PipeTransmissionMode.Byte);
                // Blocks with no timeout until a client connects; the running flag is only checked
                // again after this returns or throws.
                pipeServer.WaitForConnection();
                Log("Pipe client connected.");

                lock (pipeLock)
                {
                    // AutoFlush pushes each WriteLine to the client at once instead of holding it
                    // in the writer's buffer.
                    pipeWriter = new StreamWriter(pipeServer, System.Text.Encoding.UTF8) { AutoFlush = true };
                }

                // Block until client disconnects
                while (running && pipeServer.IsConnected)
                    Thread.Sleep(100);

                Log("Pipe client disconnected.");
            }
            catch (Exception ex)
            {
                Log("Pipe error: " + ex.Message);
            }
            finally
            {
                // The writer is cleared before the stream is disposed, so a sender that reads it
                // afterwards sees null and skips the tick.
                lock (pipeLock) { pipeWriter = null; }
                try { pipeServer?.Dispose(); } catch { }
                pipeServer = null;
            }

            // Brief pause before accepting new connection
            if (running) Thread.Sleep(1000);
        }
    }

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvCdecl) }, EntryPoint = "PluginFinalize")]
    public static void PluginFinalize()
    {
        Log("PluginFinalize()");
        // Both loops end at their next check of running; the pipe and hook are released below.
        running = false;
        lock (pipeLock) { pipeWriter = null; }
        try { pipeServer?.Dispose(); } catch { }
        hook?.Dispose();
    }

    // Data send loop - runs independently of OMSI frame rate
    private static void DataSendLoop()
    {
        Log("Data send loop started.");
        // Used only to throttle null-state logs to every 10th pass; the continue statements skip
        // the sleep at the bottom, so with a null hook that is about every 5 seconds.
        int loopCount = 0;

        while (running)
        {
            loopCount++;
            try
            {
                if (hook == null)
                {
                    if (loopCount % 10 == 0) Log("hook is null!");
                    Thread.Sleep(500);
                    continue;
                }
                if (hook.Globals == null)
                {
                    if (loopCount % 10 == 0) Log("hook.Globals is null!");
                    Thread.Sleep(500);
                    continue;
                }

                // Returns null for any missing link or exception, so this call cannot throw.
                var playerVehicle = GetPlayerVehicle();
                if (playerVehicle == null)
                {
                    // Reports which link of the Globals → RoadVehicles chain is missing.
                    if (loopCount % 10 == 0) Log($"playerVehicle is null (hook={hook!=null}, Globals={hook?.Globals!=null}, VehicleList={hook?.Globals?.RoadVehicles!=null})");
                }
                else
                {
                    if (loopCount % 10 == 0) Log("Sending data for vehicle found.");
                    SendBusStopData(playerVehicle);
                }
            }
            catch (Exception ex)
            {
                // Catching here keeps the loop alive after any failure in a tick.
                Log("DataSendLoop error: " + ex.Message + " \nStack: " + ex.StackTrace);
            }

            // This 500 ms pause plus the tick's work sets a rate of at most about two messages per
            // second.
            Thread.Sleep(500);
        }
    }

    // Replicate OMSIGetPlayer pattern: RoadVehicles.FList[PlayerVehicleIndex]
    private static OmsiRoadVehicleInst? GetPlayerVehicle()
    {
        try
        {
            if (hook?.Globals == null) return null;

            var vehicleList = hook.Globals.RoadVehicles;
            if (vehicleList == null) return null;

            var flist = vehicleList.FList;
            if (flist == null) return null;

            int index = hook.Globals.PlayerVehicleIndex;
            // Only the lower bound is checked; the catch below turns any exception raised by the
            // lookup into null.
            if (index < 0) return null;

            return flist[index];
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// The C99Type attributes make DNNE declare these parameters as float* and __crt_bool* in the
    /// generated C header; the body never reads them.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvCdecl) }, EntryPoint = "AccessVariable")]
    public static unsafe void AccessVariable(UInt16 variableIndex, [C99Type("float*")] IntPtr value, [C99Type("__crt_bool*")] IntPtr writeValue)
    {
        // No longer needed, but DNNE requires the entry point to be present in the DLL
    }

    // Send bus stop data via named pipe — runs independently of OMSI frame rate
    private static void SendBusStopData(OmsiHook.OmsiRoadVehicleInst playerVehicle)
    {
        StreamWriter? writer;
        // Copied under the lock so the rest of the method works on one writer even if the pipe
        // thread clears the field meanwhile.
        lock (pipeLock) { writer = pipeWriter; }
        if (writer == null)
        {
            // The post-increment logs on the 1st, 21st, 41st… skipped tick, which is about every
            // 10 seconds at the 500 ms poll rate.
            if (sendCount++ % 20 == 0) Log("SendBusStopData: no pipe writer");
            return;
        }

        try
        {
            // Primary path: decode busstops directly from OmsiHOF
            bool hofSuccess = false;
            try
            {
                // A false result means some HOF data was missing; an exception, including a
                // broken-pipe IOException during the HOF write, is caught below and also leads to
                // the fallback.
                hofSuccess = SendHofData(writer, playerVehicle);
            }
            catch (Exception ex)
            {
                // Logged only while sendCount is at most 10.
                if (sendCount <= 10) Log("HOF reading failed, falling back to IBIS vars: " + ex.Message);
                hofSuccess = false;
            }

            if (!hofSuccess)
            {
                SendIbisData(writer, playerVehicle);
            }
        }
        catch (IOException)
        {
            // Client disconnected — PipeServerLoop will handle reconnection
            lock (pipeLock) { pipeWriter = null; }
        }
        catch (Exception ex)
        {
            // Any other failure is logged, and the writer is kept for the next tick.
            Log("SendBusStopData error: " + ex.Message);
        }
    }

    // Primary path: decode busstops directly from OmsiHOF — standalone from IBIS LCD
    private static bool SendHofData(StreamWriter writer, OmsiHook.OmsiRoadVehicleInst playerVehicle)
    {
        int hofIndex = playerVehicle.MyHOF;
        // A negative MyHOF means no HOF is assigned, so the IBIS fallback is used.
        if (hofIndex < 0) return false;

        var roadVehicle = playerVehicle.RoadVehicle;
        if (roadVehicle == null) return false;

        OmsiHOF[] hoefe = roadVehicle.Hoefe;
        if (hoefe == null || hofIndex >= hoefe.Length) return false;

        var hof = hoefe[hofIndex];
        if (hof == null) return false;

        // Get route index and current stop via raw vehicle variables
        int routeIndex = (int)playerVehicle.GetVariable("IBIS_RouteIndex");
        // The casts truncate the variable values, e.g. 2.9 becomes stop 2.
        int busstopIndex = (int)playerVehicle.GetVariable("IBIS_busstop");

        // Rebuild cache on HOF or route index change, or when the cache is invalid
        if (hofIndex != cachedHofIndex || routeIndex != cachedRouteIndex || !hofCacheValid)
        {
            RebuildHofCache(hof, routeIndex);
            // The indices are stored even after a failed rebuild; the hofCacheValid check still
            // forces a retry on the next tick.
            cachedHofIndex = hofIndex;
            cachedRouteIndex = routeIndex;
        }

        if (!hofCacheValid) return false;

        var trips = hof.HofFISTrips;
        if (trips == null || routeIndex < 0 || routeIndex >= trips.Length) return false;

        var trip = trips[routeIndex];
        var busstops = trip.busstops;
        if (busstops == null) return false;

        // Runs before the message is built, so atStopFlag and previousStopName reflect this tick's
        // index.
        UpdateAtStop(busstopIndex, busstops);

        // ---- Current stop data ----
        string zonePID = "", zoneIDOL = "", zoneDUK = "";

        // When busstopIndex is -1, the zones stay empty and the loop below starts at 0, so the
        // whole trip is listed.
        if (busstopIndex >= 0 && busstopIndex < busstops.Length)
        {
            var currentIdent = busstops[busstopIndex];
            if (!string.IsNullOrEmpty(currentIdent) && busstopLookup != null
                && busstopLookup.TryGetValue(currentIdent, out var cs))
            {
                // Columns 12–14 of the current stop feed the message-level zone fields.
                zonePID  = SafeString(cs.strings, 12);
                zoneIDOL = SafeString(cs.strings, 13);
                zoneDUK  = SafeString(cs.strings, 14);
            }
        }

        // Line: try direct HOF field first (OSC/DUK maps), fall back to vehicle
        // variables (PID-style maps use IBIS_lcd_line or Matrix_Nr)
        string line = trip.line ?? "";
        // The fallback order is trip.line, then IBIS_lcd_line, then Matrix_Nr; only the last read
        // is guarded by a try.
        if (string.IsNullOrEmpty(line))
        {
            line = playerVehicle.GetStringVariable("IBIS_lcd_line")?.Trim() ?? "";
            if (string.IsNullOrEmpty(line))
            {
                try { line = playerVehicle.GetStringVariable("Matrix_Nr")?.Trim() ?? ""; }
                catch { }
            }
        }
        string dest = FixEncoding(playerVehicle.GetStringVariable("IBIS_lcd_dest1")?.Trim() ?? "");

        // ---- Next stops from busstops[busstopIndex+1 ..] ----
        var stops = new List<StopInfoDTO>();
        string nextStopForAnnouncement = "";
        // Example: with busstopIndex 3 and 10 trip entries, i runs from 4 to 9, giving up to 6
        // stops; empty idents are skipped.
        int nextStopStart = busstopIndex + 1;

        for (int i = nextStopStart; i < busstops.Length; i++)
        {
            var ident = busstops[i];
            if (string.IsNullOrEmpty(ident)) continue;

            var dto = new StopInfoDTO();
            if (busstopLookup != null && busstopLookup.TryGetValue(ident, out var bs))
            {
                var st = bs.strings;
                // Column 9 is used as the name, with column 3 as the fallback when it is empty.
                dto.name = SafeString(st, 9);
                if (string.IsNullOrEmpty(dto.name))
                    dto.name = SafeString(st, 3);

                string rs = SafeString(st, 6);
                // Any 'x' in column 6, in either case, marks the stop as a request stop.
                dto.requestStop = !string.IsNullOrEmpty(rs)
                    && rs.IndexOf("x", StringComparison.OrdinalIgnoreCase) >= 0;

                dto.zonePID  = SafeString(st, 12);
                dto.zoneIDOL = SafeString(st, 13);
                dto.zoneDUK  = SafeString(st, 14);
            }
            else
            {
                // An ident that is not in the lookup becomes the name itself after the encoding
                // pass.
                dto.name = FixEncoding(ident);
            }

            // Set only when the entry right after the current stop has an ident; if that entry is
            // empty, continue skips this line and the field stays "".
            if (i == nextStopStart)
                nextStopForAnnouncement = dto.name;

            stops.Add(dto);
        }

        // Terminus when no stops remain; otherwise it also counts as terminus if IBIS_lcd_stop1b
        // starts with "KONECNA", tested both raw and after FixEncoding.
        bool isTerminus = stops.Count == 0;
        if (!isTerminus)
        {
            string s1b = playerVehicle.GetStringVariable("IBIS_lcd_stop1b")?.Trim() ?? "";
            if (s1b.StartsWith("KONECNA", StringComparison.OrdinalIgnoreCase)
                || FixEncoding(s1b).StartsWith("KONECNA", StringComparison.OrdinalIgnoreCase))
                isTerminus = true;
        }

        // ---- Time, Delay, and Request Stop flag ----
        string currentTime = "--:--";
        try
        {
            var mapTime = hook!.Globals!.Time;
            // D2 pads each part, so 7:05 becomes "07:05"; any failure in the chain leaves "--:--".
            currentTime = $"{mapTime.Hour:D2}:{mapTime.Minute:D2}";
        }
        catch { }

        double delay = 0;
        try
        {
            // If the variable read throws, delay stays 0.
            delay = playerVehicle.GetVariable("IBIS_Delay_min");
        }
        catch { }

        // Read stop request lamp state directly from vehicle variables
        bool reqStop = false;
        // Any one lamp above 0.5 sets the flag; each name is read on its own, as a bus may lack some.
        foreach (var lamp in new[] { "haltewunsch", "dopyt0", "dopyt1", "dopyt2", "dopyt3" })
            try { if (playerVehicle.GetVariable(lamp) > 0.5) reqStop = true; } catch { }

        // ---- Send ----
        sendCount++;
        // Logs sends 1 through 10 and then every 20th send.
        if (sendCount <= 10 || sendCount % 20 == 0)
            Log($"SendHofData #{sendCount}: line=\"{line}\", dest=\"{dest}\", nextStop=\"{nextStopForAnnouncement}\", stops={stops.Count}, time={currentTime}, delay={delay:F1}, req={reqStop}");

        var msg = new {
            stops = stops,
            line = line,
            dest = dest,
            nextStopForAnnouncement = nextStopForAnnouncement,
            isTerminus = isTerminus,
            atStopFlag = atStopFlag,
            previousStopName = previousStopName,
            time = currentTime,
            delay = delay,
            reqStop = reqStop,
            zonePID  = zonePID,
            zoneIDOL = zoneIDOL,
            zoneDUK  = zoneDUK
        };
        writer.WriteLine(JsonSerializer.Serialize(msg));
        return true;
    }

    // Rebuild busstop ident→OmsiHofFISBusstop lookup, called from SendHofData on HOF/route change
    private static void RebuildHofCache(OmsiHOF hof, int routeIndex)
    {
        // Reset first, so a failed rebuild leaves an empty lookup and an invalid cache.
        hofCacheValid = false;
        busstopLookup = new Dictionary<string, OmsiHofFISBusstop>(StringComparer.Ordinal);
        try
        {
            var busstops = hof.Busstops;
            if (busstops == null) return;
            for (int i = 0; i < busstops.Length; i++)
            {
                var bs = busstops[i];
                // Empty idents are skipped, and when an ident repeats, the first entry is kept.
                if (!string.IsNullOrEmpty(bs.ident) && !busstopLookup.ContainsKey(bs.ident))
                    busstopLookup[bs.ident] = bs;
            }
            Log($"HOF cache rebuilt: {busstopLookup.Count} busstops, routeIndex={routeIndex}");
            // Set only after the loop finishes; if Busstops is null, the early return leaves the
            // cache invalid, and SendHofData falls back to IBIS and retries the rebuild each tick.
            hofCacheValid = true;
        }
        catch (Exception ex)
        {
            Log("RebuildHofCache error: " + ex.Message);
        }
    }

    // Null-safe string from array with encoding fix
    private static string SafeString(string[]? arr, int index)
    {
        // Out-of-range indices return "", e.g. a strings array of length 10 yields "" for columns
        // 12–14.
        if (arr == null || index < 0 || index >= arr.Length) return "";
        // A null entry becomes "", and the value is trimmed before the encoding pass.
        return FixEncoding((arr[index] ?? "").Trim());
    }

    // Track when bus arrives at a new stop, with previous stop name from trip array
    private static void UpdateAtStop(int busstopIndex, string[] tripBusstops)
    {
        if (busstopIndex != lastBusstopIndex)
        {
            // Only a one-step advance counts as arriving, e.g. 4→5; jumps such as 4→7 or 5→0, and
            // the first index seen after -1, only update lastBusstopIndex.
            if (lastBusstopIndex >= 0 && busstopIndex == lastBusstopIndex + 1)
            {
                if (busstopLookup != null && busstopIndex < tripBusstops.Length)
                {
                    // The name comes from the entry at the new index.
                    var ident = tripBusstops[busstopIndex];
                    if (!string.IsNullOrEmpty(ident) && busstopLookup.TryGetValue(ident, out var bs))
                    {
                        previousStopName = SafeString(bs.strings, 9);
                        if (string.IsNullOrEmpty(previousStopName))
                            previousStopName = SafeString(bs.strings, 3);
                    }
                }
                // Set even when the name lookup fails; in that case the old previousStopName is
                // kept.
                atStopFlag = true;
                atStopTimestamp = DateTime.UtcNow;
            }
            lastBusstopIndex = busstopIndex;
        }

        // Expiry is checked on every call, including ticks where the index does not change.
        if (atStopFlag && (DateTime.UtcNow - atStopTimestamp).TotalSeconds > AT_STOP_DURATION_SEC)
            atStopFlag = false;
    }

    // Fallback path: read next 45 stop variables from OmsiRoadVehicleInst (original IBIS approach)
    private static void SendIbisData(StreamWriter writer, OmsiHook.OmsiRoadVehicleInst playerVehicle)
    {
        // Line: IBIS_lcd_line or Matrix_Nr (PID-style maps don't use IBIS_lcd_line)
        string line = playerVehicle.GetStringVariable("IBIS_lcd_line")?.Trim() ?? "";
        if (string.IsNullOrEmpty(line))
        {
            try { line = playerVehicle.GetStringVariable("Matrix_Nr")?.Trim() ?? ""; }
            catch { }
        }
        string dest = FixEncoding(playerVehicle.GetStringVariable("IBIS_lcd_dest1")?.Trim() ?? "");
        // In this path the next stop comes from its own variable rather than from a trip array.
        string nextStopForAnnouncement = FixEncoding(playerVehicle.GetStringVariable("IBIS_lcd_nextstop")?.Trim() ?? "");

        sendCount++;
        if (sendCount <= 10 || sendCount % 20 == 0)
            Log($"SendIbisData #{sendCount}: line=\"{line}\", dest=\"{dest}\", nextStop=\"{nextStopForAnnouncement}\"");

        var stops = new List<StopInfoDTO>();
        // The next stop is placed first, followed by IBIS_lcd_stop1…45 in order.
        if (!string.IsNullOrEmpty(nextStopForAnnouncement))
            stops.Add(new StopInfoDTO { name = nextStopForAnnouncement });

        // All 45 variables are read on every tick; empty ones are skipped, so gaps in the
        // numbering collapse.
        for (int i = 1; i <= MAX_STOPS; i++)
        {
            string name = FixEncoding(playerVehicle.GetStringVariable($"IBIS_lcd_stop{i}")?.Trim() ?? "");
            if (!string.IsNullOrEmpty(name))
                stops.Add(new StopInfoDTO { name = name });
        }

        string stop1b = playerVehicle.GetStringVariable("IBIS_lcd_stop1b")?.Trim() ?? "";
        // Terminus if stop1b starts with "KONECNA", raw or after FixEncoding, or if no stop names
        // were found.
        bool isTerminus = (stop1b.StartsWith("KONECNA", StringComparison.OrdinalIgnoreCase)
                          || FixEncoding(stop1b).StartsWith("KONECNA", StringComparison.OrdinalIgnoreCase))
                          || stops.Count == 0;

        string currentTime = "--:--";
        try
        {
            var mapTime = hook!.Globals!.Time;
            currentTime = $"{mapTime.Hour:D2}:{mapTime.Minute:D2}";
        }
        catch { }

        double delay = 0;
        try
        {
            delay = playerVehicle.GetVariable("IBIS_Delay_min");
        }
        catch { }

        bool reqStop = false;
        foreach (var lamp in new[] { "haltewunsch", "dopyt0", "dopyt1", "dopyt2", "dopyt3" })
            try { if (playerVehicle.GetVariable(lamp) > 0.5) reqStop = true; } catch { }

        // This message has no zone fields, and its at-stop fields are fixed at false and "", so
        // the client sees no at-stop state on this path.
        var msg = new {
            stops = stops,
            line = line,
            dest = dest,
            nextStopForAnnouncement = nextStopForAnnouncement,
            isTerminus = isTerminus,
            atStopFlag = false,
            previousStopName = "",
            time = currentTime,
            delay = delay,
            reqStop = reqStop
        };
        writer.WriteLine(JsonSerializer.Serialize(msg));
    }

    /// <summary>
    /// The triggerScript parameter is declared as __crt_bool* in the generated header, and the body
    /// ignores it.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvCdecl) }, EntryPoint = "AccessTrigger")]
    public static void AccessTrigger(UInt16 variableIndex, [C99Type("__crt_bool*")] IntPtr triggerScript)
    {
        // Not implemented so far
    }

    /// <summary>
    /// No EntryPoint is given, so DNNE exports this under the method name.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvCdecl) })]
    public static void AccessStringVariable(UInt16 variableIndex, [C99Type("char*")] IntPtr firstCharacterAddress, [C99Type("__crt_bool*")] IntPtr writeValue)
    {
        // Not implemented so far
    }

    /// <summary>
    /// As with AccessStringVariable, DNNE exports this under the method name, and the body is
    /// empty.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvCdecl) })]
    public static void AccessSystemVariable(UInt16 variableIndex, [C99Type("float*")] IntPtr value, [C99Type("__crt_bool*")] IntPtr writeValue)
    {
        // Not implemented so far
    }
}
