/*
 * Runs one machine's connection and jobs on a dedicated background thread, and Jobs must be
 * assigned before StartInThread. The thread initialises the OPC UA manager and retries Connect
 * every 5 seconds until it connects or is stopped. It then initialises the jobs, registers every
 * tag they read and forwards each value change to them. It also forces the keep-alive job whenever
 * its last write is over 30 seconds old, under the same lock as value changes.
 */
using MES.Jobs;
using MES.Managers;
using OpcUA.Common;
using System.Threading;

namespace MES.Models
{
    public record MachineContext(MachineConfig Config, OpcUaManager OpcUaManager)
    {
        public List<IJob> Jobs { get; set; }
        public IKeepAliveJob? KeepAliveJob { get; set; }
        private Thread runThread;
        private bool _running;

        public void StartInThread()
        {
            _running = true;
            Thread.MemoryBarrier();
            runThread = new Thread(ThreadRun);
            // A background thread does not keep the process alive when the service exits.
            runThread.IsBackground = true;
            runThread.Start();
        }

        private void ThreadRun()
        {
            try
            {
                OpcUaManager.Init(this);
                while (!OpcUaManager.Connected && _running)
                {
                    try
                    {
                        OpcUaManager.Connect();
                    }
                    catch (ObjectDisposedException oex) when (oex.ObjectName == "OpcClient")
                    {
                        // Disposal of the client, as done by Stop, ends the connect loop instead
                        // of retrying.
                        _running = false;
                    }
                    catch (Exception ex)
                    {
                        Log.WriteException(ex, this);
                        // A failed attempt is logged and retried after 5 seconds.
                        Thread.Sleep(5000);
                    }
                    if (!_running) return;
                }

                foreach (IJob job in this.Jobs)
                {
                    job.Init(false);
                }
                List<Opc.UaFx.OpcNodeId> useTagNames = new List<Opc.UaFx.OpcNodeId>();
                foreach (var job in this.Jobs)
                {
                    useTagNames.AddRange(job.GetReadTagNames());
                }

                // The handler is attached before AddReadTags, so no change reported after
                // registration goes unhandled.
                OpcUaManager.ValueChanges += OpcUaManager_ValueChanges;
                OpcUaManager.AddReadTags(useTagNames);

                while (_running)
                {
                    try
                    {
                        Thread.Sleep(500);
                        if (KeepAliveJob == null || !OpcUaManager.Connected) continue;
                        // Duration makes the difference absolute; a last write 31 seconds ago
                        // exceeds 30 and forces a run. The timestamp is compared with UtcNow.
                        if ((DateTime.UtcNow - KeepAliveJob.LastKeepAliveWriteDateTime).Duration() > TimeSpan.FromSeconds(30))
                        {
                            // This is the same lock the value change handler takes, so a forced
                            // run never overlaps a job pass.
                            lock (this)
                            {
                                KeepAliveJob.ForceRun();
                            }
                        }
                    }
                    catch
                    {
                        // Errors in the keep-alive loop are swallowed so the loop keeps going;
                        // with a debugger attached it breaks first.
                        if (System.Diagnostics.Debugger.IsAttached)
                        {
                            System.Diagnostics.Debugger.Break();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex, this);
            }
            finally
            {
                _running = false;
            }
        }

        public void Stop()
        {
            try
            {
                // Clearing _running first lets both loops in ThreadRun exit; any failure during
                // shutdown is ignored.
                _running = false;
                OpcUaManager.ValueChanges -= OpcUaManager_ValueChanges;
                OpcUaManager.Client.Disconnect();
                OpcUaManager.Client.Dispose();
            }
            catch { }

        }

        private void OpcUaManager_ValueChanges(ObcValueChange obcValueChange)
        {
            lock (this)
            {
                // All jobs receive the change before any job runs, so each Run sees state already
                // updated by every ValueChanged. An exception in one job is logged and the
                // remaining jobs still proceed.
                foreach (var job in this.Jobs)
                {
                    try
                    {
                        job.ValueChanged(obcValueChange);
                    }
                    catch (Exception ex)
                    {
                        Log.Error($"Exception when calling {nameof(IJob.ValueChanged)}() on job {job.GetType().Name}: {ex.Message}", this);
                    }
                }
                foreach (var job in this.Jobs)
                {
                    try
                    {
                        job.Run();
                    }
                    catch (Exception ex)
                    {
                        Log.Error($"Exception when calling {nameof(IJob.Run)}() on job {job.GetType().Name}: {ex.Message}\r\n{ex.StackTrace}", this);
                    }
                }
            }
        }
    }
}
