/*
 * Connects to the adapter over TCP on a worker thread that keeps reconnecting until it is stopped.
 * Proc opens a TcpClient, sets StartFlag once the connect returns, and feeds each chunk it reads
 * to OnData, the base-class receiver. Any SimData that OnData returns is written back on the same
 * stream. Send writes to that stream from the caller's thread. _Stop sets the stop flag, cancels
 * the token that the blocking connect and read waits use, closes the client and joins the worker.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace MileRa.WLOBD
{
    public class TCPComm : ICOMM
    {
        private bool stopped;

        public TCPComm(string ip, string port_tout)
        {
            Name = "WL";
            MaxTxBlockLen = 4000;
            _ip = ip;

            // "800,300" gives port 800 and rx timeout 300; with a port alone the timeout stays 10,
            // and an unparsable part becomes 0.
            var b = port_tout.Split(',', ';',' ','_');
            int.TryParse(b[0], out _port);
            _rxTimeoutms = 10;
            if (b.Length > 1)
                int.TryParse(b[1], out _rxTimeoutms);
        }


        private string _ip;
        private int _port;

        private Thread worker;

        public override bool CheckAvailable()
        {
            try
            {
                // Reachability is judged by a 100 ms ping, not by the TCP port; any error except a
                // thread abort means unavailable.
                var p = new System.Net.NetworkInformation.Ping();
                if (p.Send(_ip, 100).Status == System.Net.NetworkInformation.IPStatus.Success)
                    return true;
            }
            catch (ThreadAbortException) { throw; }
            catch { }
            return false;
        }

        public string[] GetSrvList() => null;

        public override void _Start()
        {
            // A worker already runs, so only release a Start(true) caller instead of starting a
            // second thread.
            if (worker != null)
            {
                StartFlag.Set();
                return;
            }
            stopped = false;
            // A fresh token source per start keeps an earlier _Stop's cancel from ending the new
            // worker at once.
            ctsWorker = new CancellationTokenSource();
            ctWorker = ctsWorker.Token;
            worker = new Thread(Proc) { Name = "TCPCLi" };
            worker.Start();
        }

        private int _rxTimeoutms;


        public bool Running
        {
            get;
            private set;
        }

        public override bool Active
        {
            get
            {
                try
                {
                    // An exception while reading Connected, such as from a disposed client, counts
                    // as not active.
                    return _client?.Connected == true;
                }
                catch (ThreadAbortException) { throw; }
                catch { return false; }
            }
        }

        private CancellationTokenSource ctsWorker;
        private CancellationToken ctWorker;

        public void Proc()
        {
            OnLog?.Invoke("I: Tcp Client Started");
            stopped = false;
            while (!stopped)
            {
                try
                {
                    if (ctWorker.IsCancellationRequested)
                        return;
                    Running = true;
                    _client = new TcpClient();

                    // Blocks with no timeout until the connect ends or _Stop cancels; a failed or
                    // cancelled connect throws, is caught below, and the loop retries after 100
                    // ms.
                    _client.ConnectAsync(_ip, _port).Wait(-1, ctWorker);
                    if (ctWorker.IsCancellationRequested)
                        return;
                    if (_client.Connected)
                    {
                        OnLog?.Invoke("I: Connected to Server: " + _client.Client.RemoteEndPoint?.ToString());
                        OnConnChanged?.Invoke(true);
                    }

                    // Releases a Start(true) caller.
                    StartFlag.Set();

                    var rxbuf = new List<byte>();
                    var stream = _client.GetStream();
                    _client.ReceiveTimeout = 0;
                    var b = new byte[_client.ReceiveBufferSize];
                    while (_client != null && _client.Connected)
                    {
                        int count = 0;
                        try
                        {
                            var read=stream.ReadAsync(b, 0, b.Length);
                            read.Wait(-1, ctWorker);
                            if(ctWorker.IsCancellationRequested)
                                return;
                            count = read.Result;
                            // Zero bytes means the server closed the connection, so leave the read
                            // loop, report the disconnect and reconnect.
                            if (count == 0)
                                break;

                        }
                        catch (IOException)
                        {
                            // A read error leaves count at 0, so after 10 ms the loop reads again
                            // while the client still reports Connected.
                            Thread.Sleep(10);
                        }
                        catch (Exception)
                        {
                            Thread.Sleep(10);
                        }
                        if (count > 0)
                        {
                            // Receive frames and dispatches the bytes; a non-null reply is written
                            // back without waiting for the write.
                            var res = OnData(b, count);
                            if (res != null)
                            {
                                stream.WriteAsync(res.Bytes, 0, res.Bytes.Length);
                            }
                        }
                    }
                    OnConnChanged?.Invoke(false);
                }
                catch (ThreadAbortException) { throw; }
                catch (Exception e) { System.Diagnostics.Debug.Print(e.Message); }
                finally
                {
                    _client?.Dispose();
                }
                Thread.Sleep(100);
            }
            OnLog?.Invoke("I: Tcp Client Stopped");
        }

        private TcpClient _client;

        public override bool Send(byte[] data, int rxTimeout = -1)
        { 
            // Running turns true only once Proc starts a connect attempt, so earlier sends return
            // false.
            if (!Running)
                return false;
            if (!_client.Connected)
                return false;
            // The write is not awaited, so true means it was started, not delivered.
            _client.GetStream().WriteAsync(data, 0, data.Length);
            return true;
        }

        protected override void _Stop()
        {
            // Order matters: stopped ends the outer loop, Cancel wakes the blocking waits,
            // clearing worker lets _Start make a new thread, and Join waits for Proc to finish.
            stopped = true;
            Thread w = worker;
            if (worker != null)
            {
                ctsWorker.Cancel();
                worker = null;
            }
            if (_client != null)
            {
                _client.Close();
                _client = null;

            }
            Running = false;
            w?.Join();
        }
    }

}
