/*
 * Runs a diagnostic session against one ECU over a hardware layer. Start configures the hardware
 * from the ECU's baud rate and ids, then launches a background thread that keeps the ECU link up.
 * That thread runs the start-communication routine until it succeeds, then periodically runs the
 * handshake routine and clears Hw.HW2ECU after repeated handshake failures. Routines send requests
 * through ExecService, which makes up to three attempts. Stop cancels the monitor through the
 * shared cancellation source, and Start calls Stop first, so restarting replaces the old monitor.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using DorvoRia;
using MileRa.DataModel;
using galvovik;

namespace MileRa.Activity
{
    /// <summary>
    /// Session for interacting with an ECU
    /// </summary>
    public class CommSession
    {
        /// <summary>
        /// Gets the ECU
        /// </summary>
        public readonly MileRa.DataModel.ECU ECU;
        /// <summary>
        /// Gets the hardware device connected
        /// </summary>
        public IHwLayer Hw { get; private set; }

        /// <summary>
        /// Cancel the worker task if exists
        /// </summary>
        private CancellationTokenSource ctsAbortMonitor = new CancellationTokenSource();
        /// <summary>
        /// Copy of the current source's token. Start hands it to the monitor thread as its
        /// argument, so a monitor from an earlier Start keeps its own cancelled token after the
        /// source is replaced.
        /// </summary>
        private CancellationToken ctAbortMonitor;
        private Thread hwMonitor;

        #region ECU Session

        /// <summary>
        /// Built lazily from the ECU's comm params on first use, then kept for the life of the
        /// session, including across restarts.
        /// </summary>
        private IRoutine HandShakeRoutine = null;
        private IRoutine StartCommRoutine = null;
        /// <summary>
        /// Constructor. ECU cannot be null
        /// </summary>
        public CommSession(ECU ecu)
        {
            ECU = ecu;
            ctAbortMonitor = ctsAbortMonitor.Token;
        }
        #endregion

        /// <summary>
        /// Start the communication, hardware CANNOT be null.
        /// </summary>
        /// <param name="hw"></param>
        public void Start(IHwLayer hw)
        {
            // Cancel any monitor from a previous Start before the source and hardware are
            // replaced.
            Stop();
            ctsAbortMonitor = new CancellationTokenSource();
            ctAbortMonitor = ctsAbortMonitor.Token;
            Hw = hw;
            Hw.Begin(new HWConfig()
            {
                Baudrate = ECU.Baudrate,
                ECUId = DiagElement.ParseInt(ECU.ECUId),
                TesterId = DiagElement.ParseInt(ECU.TesterId),
            });

            hwMonitor = new Thread(ProchwMonitor)
            {
                Name = "ProchwMonitor"
            };
            hwMonitor.Start(ctAbortMonitor);
        }

        /// <summary>
        /// Execute a single service
        /// </summary>
        public ECUResponse ExecService(Service s)
        {
            // Get Response
            ECUResponse r = Hw.GetECUResponse(new ECURequest(ECU.FF, s.Req));

            // First attempt: a response with one of these error types is final. A null response or
            // any other type, such as ResponsePending, falls through to a retry.
            if (r != null)
            {
                switch (r.ErrType)
                {
                    case ECUResponse.ErrorType.NoErr: return r;
                    case ECUResponse.ErrorType.NegativeResponse: return r;
                    case ECUResponse.ErrorType.InvalidResponse: return r;
                }
            }
            // Retry After 30ms
            Thread.Sleep(30);

            // Get Response
            r = Hw.GetECUResponse(new ECURequest(ECU.FF, s.Req));

            // The second attempt also accepts ResponsePending as final. The third attempt after it
            // is returned unchecked and may be null.
            switch (r?.ErrType)
            {
                case ECUResponse.ErrorType.NoErr: return r;
                case ECUResponse.ErrorType.NegativeResponse: return r;
                case ECUResponse.ErrorType.ResponsePending:
                case ECUResponse.ErrorType.InvalidResponse: return r;
            }
            // Retry After 50ms
            Thread.Sleep(50);

            // Get Response
            return Hw.GetECUResponse(new ECURequest(ECU.FF, s.Req));
        }

        /// <summary>
        /// Stop the session
        /// </summary>
        public void Stop()
        {
            // Only requests cancellation and does not wait; the thread exits when it next observes
            // its token.
            if (hwMonitor != null)
            {
                // Abort the monitor thread
                ctsAbortMonitor.Cancel();
                hwMonitor = null;
            }
        }


        #region private member

        private IRoutine GetHandShakeRoutine()
        {
            if (HandShakeRoutine == null)
            {
                cCommParam c = ECU.GetECU().GetCommParam(eCommParamType.HandShake);
                HandShakeRoutine = RoutineFactory.Get(ECU, c);
            }
            return HandShakeRoutine;
        }

        public Service GetHistService(int idx, string param)
        {
            ECUVariant v = ECU.GetECU();
            cCommParam c = v.GetCommParam(eCommParamType.DTCHistory);
            if (c == null) throw new InvalidDataEntryException("Comparam not set for History DTC");
            // The DTCHistory service entry is a comma-separated list indexed by idx: with "A,B",
            // idx 1 gives B and idx 2 gives null. RtnDTCRead uses entry 0 and RtnDTCReadEnv entry
            // 1.
            string[] ss = c.Service.Split(',');
            if (idx >= ss.Length) return null;
            return Service.Get(v, ss[idx], param);
        }

        private IRoutine GetStartCommRoutine()
        {
            if (StartCommRoutine == null)
            {
                cCommParam c = ECU.GetECU().GetCommParam(eCommParamType.StartComm);
                StartCommRoutine = RoutineFactory.Get(ECU, c);
            }
            return StartCommRoutine;
        }

        private void ProchwMonitor(object token)
        {
            CancellationToken ctAbortMonitor = (CancellationToken)token;
            // Handshake failures still tolerated before the link is dropped. It is set to 5 after
            // a successful start and to 3 after a successful handshake.
            int succ = 0;
            while (true)
            {
                try
                {
                    if (ctAbortMonitor.IsCancellationRequested) return;
                    if (!Hw.App2HW)
                    {
                        Task.Delay(Hw.StatusDelay_ms, ctAbortMonitor).Wait();
                        continue;
                    }
                    if (!Hw.HW2ECU)
                    {
                        IRoutine r = GetStartCommRoutine();
                        // On success the link is marked up and the next handshake waits one
                        // HandShakeDelay. On failure the code waits the retry delay and still
                        // falls through to the handshake step.
                        if (r.ExecSync(this))
                        {
                            Hw.HW2ECU = true;
                            succ = 5;
                            Task.Delay(ECU.Comm.HandShakeDelay, ctAbortMonitor).Wait();
                            continue;
                        }
                        Task.Delay(ECU.Comm.GetRetryDelay(), ctAbortMonitor).Wait();
                    }
                    if (ECU.Comm.HandShakeNeeded)
                    {
                        if (Hw.LastSent_ms > ECU.Comm.HandShakeDelay)
                        {
                            IRoutine r2 = GetHandShakeRoutine();
                            if (!r2.ExecSync(this))
                            {
                                // Post-decrement: after a start succ is 5, so failures see 5, 4,
                                // 3, 2, 1, and the sixth consecutive failure, seeing 0, clears
                                // HW2ECU. After a successful handshake the fourth failure does
                                // this.
                                if (succ-- <= 0) Hw.HW2ECU = false;
                            }
                            else succ = 3;
                        }
                    }
                    // If cancellation happens during any of these delays, Wait throws an
                    // AggregateException. That goes through the general handler below, and the
                    // loop returns at the cancellation check on the next pass.
                    Task.Delay(ECU.Comm.HandShakeDelay, ctAbortMonitor).Wait();
                }
                catch (OperationCanceledException)
                {
                    Hw.HW2ECU = false;
                    return;
                }
                catch (InvalidDataEntryException)
                {
                    // Authoring errors are not retried; they propagate out of the monitor thread.
                    throw;
                }
                catch (Exception ex)
                {
                    // Other failures are written to debug output, and the loop retries after the
                    // ECU's retry delay.
                    System.Diagnostics.Debug.Print(ex.Message);
                    Thread.Sleep(ECU.Comm.GetRetryDelay());
                }
            }
        }

        public string ReadSingle(cIdent ident)
        {
            // Three outcomes: null when the ECU link is down, the response result when the routine
            // succeeds, and an empty string when it fails.
            if (!Hw.HW2ECU) return null;
            IRoutine r = RoutineFactory.Get(ECU, ident);
            if (r.ExecSync(this)) return r.Resp.Result;
            return "";
        }
        #endregion
    }
}
