/*
 * Runs a coolant-fill routine as a chain of UDS-style requests while reporting each step to a
 * view: extended session, seed and key exchange, a tester-present keep-alive, routine C030 start,
 * a coolant-level check, then endless cycling of valve positions and pump speeds.
 * StartRoutineAsync and StopRoutine share _isRunning and one CancellationTokenSource, and
 * cancelling it ends both the keep-alive loop and the valve cycling. The request, key, level and
 * actuator helpers only log, report and wait, returning fixed answers.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Principal;
using System.Dynamic;
using System.Windows;

public class CoolantRoutineManager
{
    private readonly MAUI.Views.ViewGenRtn _view;
    private CancellationTokenSource _routineCts;
    private bool _radiatorValveOpen = true;
    private bool _isRunning = false;

    public CoolantRoutineManager(MAUI.Views.ViewGenRtn view)
    {
        _view = view;
    }

    #region Public Control

    public async Task StartRoutineAsync()
    {
        // _isRunning is cleared only in StopRoutine, so after an error or cancellation this method
        // stays a no-op until StopRoutine runs.
        if (_isRunning)
            return;

        _routineCts = new CancellationTokenSource();
        _isRunning = true;

        try
        {
            _view.SetStatusMsg("Starting Diagnostic Session...");
            await SendUdsRequest("StartDiagSession", "10 03");

            _view.SetStatusMsg("Requesting Seed...");
            string seed = await SendUdsRequest("SKGetSeed", "27 01");
            // The seed response feeds the key, which is appended after "27 02 " in the next
            // request.
            string key = GenerateKeyFromSeed(seed);

            _view.SetStatusMsg("Sending Key...");
            await SendUdsRequest("SKSetKey", "27 02 " + key);

            _view.SetStatusMsg("Sending Tester Present...");
            // Not awaited, so the keep-alive runs alongside the remaining steps until the token is
            // cancelled.
            StartTesterPresentLoop(_routineCts.Token);

            _view.SetStatusMsg("Starting Coolant Fill Routine...");
            await SendUdsRequest("RtnCtl31_C030_Start", "31 01 C0 30");

            // Check coolant level
            string coolantLevel = await ReadCoolantLevel();
            // Only the exact text "Low" aborts; StopRoutine then sends the stop request and
            // cancels the keep-alive.
            if (coolantLevel == "Low")
            {
                _view.SetStatusMsg("Coolant Level Low. Routine Aborted.");
                await StopRoutine();
                return;
            }

            _view.SetStatusMsg("Coolant Full. Starting Valve Cycling...");
            // Does not return until the token is cancelled; the cancelled Task.Delay then throws
            // TaskCanceledException, caught below.
            await StartValveCycling(_routineCts.Token);
        }
        catch (TaskCanceledException)
        {
            _view.SetStatusMsg("Routine Cancelled.");
        }
        catch (Exception ex)
        {
            _view.SetStatusMsg("Error: " + ex.Message);
            Debug.WriteLine(ex);
        }
    }

    public async Task StopRoutine()
    {
        if (!_isRunning)
            return;

        // Cancelling first stops the keep-alive and valve cycling before the stop request goes
        // out.
        _routineCts?.Cancel();
        _isRunning = false;

        _view.SetStatusMsg("Stopping Coolant Fill Routine...");
        await SendUdsRequest("RtnCtl31_C030_Stop", "31 02 C0 30");
        _view.SetStatusMsg("Coolant Routine Stopped.");
    }

    #endregion

    #region Core Logic

    private async Task StartValveCycling(CancellationToken token)
    {
        string[] valvePositions = { "Series Cooling", "Parallel Heating", "Series Heating", "Parallel Cooling", "Mixed" };

        // Each position takes 200 + 4×100 + 500 + 30000 + 30000 + 500 = 61,600 ms, so a pass over
        // all five takes about 5 minutes 8 seconds before the radiator flag flips.
        while (!token.IsCancellationRequested)
        {
            foreach (string valve in valvePositions)
            {
                // This break leaves only the foreach; the flag still flips once before the while
                // check ends the loop.
                if (token.IsCancellationRequested)
                    break;

                _view.SetStatusMsg($"Valve Position: {valve}");
                // The same valve state is used for all five positions in one pass.
                await SetRadiatorValveState(_radiatorValveOpen);

                // Step 1: Low Speed
                await ControlPumpSpeed(20);
                await Task.Delay(500, token);

                // Step 2: Fast Speed 30s
                await ControlPumpSpeed(100);
                await Task.Delay(30000, token);

                // Step 3: Fast Speed 30s
                await ControlPumpSpeed(100);
                await Task.Delay(30000, token);

                // Step 4: Low Speed
                await ControlPumpSpeed(20);
                await Task.Delay(500, token);
            }

            // Toggle Radiator Valve state after each cycle
            _radiatorValveOpen = !_radiatorValveOpen;
        }
    }

    #endregion

    #region Mock Methods

    private async Task<string> SendUdsRequest(string serviceName, string requestFrame)
    {
        Debug.WriteLine($"[UDS REQUEST] {serviceName}: {requestFrame}");
        // This delay takes no token, so cancellation does not cut a request short.
        await Task.Delay(100); // simulate delay

        // Simulate response
        return "00 00 00 00 00 00 00 00";
    }

    private string GenerateKeyFromSeed(string seed)
    {
        // Mock: dummy key generation
        Debug.WriteLine("[SEED] " + seed);
        return "00 00 00 00 00 00 00 00";
    }

    private void StartTesterPresentLoop(CancellationToken token)
    {
        Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                await SendUdsRequest("TesterPresent", "3E 00");
                // Cancelling during this wait throws inside the task; since the task is not
                // awaited, that exception stays there.
                await Task.Delay(2000, token); // every 2s
            }
        }, token);
    }

    private async Task<string> ReadCoolantLevel()
    {
        await Task.Delay(100);
        return "Full"; // Simulating full coolant
    }

    private async Task SetRadiatorValveState(bool open)
    {
        string state = open ? "Open" : "Closed";
        _view.SetStatusMsg($"Radiator Valve: {state}");
        await Task.Delay(200);
    }

    private async Task ControlPumpSpeed(int percent)
    {
        _view.SetStatusMsg($"Pump Speed: {percent}%");
        await Task.Delay(100); // Simulate slow/fast pump
    }

    #endregion
}
