/*
 * Answers the PLC keep-alive handshake: when the subscribed bKeepAlive tag reads true with good
 * quality, Run writes it back to false and records the time of the write. The constructor
 * registers the job on its MachineContext as KeepAliveJob. ForceRun skips the value and quality
 * checks, so the write happens whatever the last reading was.
 */
using MES.Managers;
using MES.Models;
using OpcUA.Common;
using Opc.UaFx;

namespace MES.Jobs
{
    public class KeepAliveJob : IJob, IKeepAliveJob
    {
        private readonly MachineContext _machineContext;

        /// <summary>
        /// UTC time of the latest reset write; DateTime.MinValue until the first one.
        /// </summary>
        public DateTime LastKeepAliveWriteDateTime { get; private set; } = DateTime.MinValue;
        public OpcNodeId TagKeepAlive { get; }

        public KeepAliveJob(MachineContext machineContext)
        {
            this._machineContext = machineContext;
            // Exposes this job to the rest of the machine through MachineContext.KeepAliveJob.
            this._machineContext.KeepAliveJob = this;
            TagKeepAlive = OpcNodeCache.GetOrCreate("\"dataGlobalMESData\".\"bKeepAlive\"", this._machineContext.Config.OpcUaConnection.NamespaceIndex);
        }

        public void Init(bool force = false)
        {
        }

        private ObcValue<bool> keepAlive;

        public IEnumerable<OpcNodeId> GetReadTagNames()
        {
            yield return TagKeepAlive;
        }

        public void ValueChanged(ObcValueChange obcValueChange)
        {
            if (obcValueChange.Tag.ValueAsString == TagKeepAlive.ValueAsString) DataManager.TryCastGet(obcValueChange, ref keepAlive);
        }

        public void Run()
        {
            RunInternal();
        }

        public void ForceRun()
        {
            RunInternal(force: true);
        }

        private void RunInternal(bool force = false)
        {
            if (!force)
            {
                // Quality is checked before Value, so a true reading of bad quality is not
                // answered.
                if (!keepAlive.Quality) return;
                if (!keepAlive.Value) return;
            }


            LastKeepAliveWriteDateTime = DateTime.UtcNow;
            _machineContext.OpcUaManager.WriteTag(TagKeepAlive, false);
            _machineContext.OpcUaManager.WriteTag(TagKeepAlive, false);
        }
    }
}
