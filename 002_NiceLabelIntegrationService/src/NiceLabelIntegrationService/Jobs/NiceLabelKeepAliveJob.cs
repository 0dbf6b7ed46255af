/*
 * Keeps a keep-alive handshake with the PLC on one boolean tag. Whenever the stored value is true
 * with good quality, it writes false back and records the UTC time of the write. The constructor
 * registers the instance as the machine context's keep-alive job.
 */
using MES;
using MES.Jobs;
using MES.Managers;
using MES.Models;
using OpcUA.Common;
using Opc.UaFx;

namespace NiceLabelIntegrationService.Jobs;

public class NiceLabelKeepAliveJob : IJob, IKeepAliveJob
{
    private readonly MachineContext _machineContext;
    public OpcNodeId TagKeepAlive { get; }

    public NiceLabelKeepAliveJob(MachineContext machineContext)
    {
        _machineContext = machineContext;
        // Registration happens at construction, so creating this object sets the context's
        // keep-alive job even if it is never added to a job list.
        _machineContext.KeepAliveJob = this;
        TagKeepAlive = OpcNodeCache.GetOrCreate(@"""dataGlobalNiceLabelData"".""bKeepAlive""", _machineContext.Config.OpcUaConnection.NamespaceIndex);
    }

    public void Init(bool force = false)
    {
    }

    /// <summary>
    /// UTC time of the latest reset write. It is updated just before the tag writes.
    /// </summary>
    public DateTime LastKeepAliveWriteDateTime { get; private set; }

    public IEnumerable<OpcNodeId> GetReadTagNames()
    {
        yield return TagKeepAlive;
    }

    ObcValue<bool> keepAlive;

    public void ValueChanged(ObcValueChange obcValueChange)
    {
        if (obcValueChange.Tag.ValueAsString == TagKeepAlive.ValueAsString)
        {
            DataManager.TryCastGet(obcValueChange, ref keepAlive);
        }
    }

    public void Run()
    {
        RunInternal();
    }

    public void ForceRun()
    {
        RunInternal(true);
    }

    private void RunInternal(bool force = false)
    {
        // Writes only after the PLC has set the tag true. The stored value changes only through
        // the next notification, not through this job's own write.
        if (!keepAlive.Quality) return;
        if (!keepAlive.Value) return;

        WriteKeepAlive();
    }

    private void WriteKeepAlive()
    {
        LastKeepAliveWriteDateTime = DateTime.UtcNow;
        _machineContext.OpcUaManager.WriteTag(TagKeepAlive, false);
        _machineContext.OpcUaManager.WriteTag(TagKeepAlive, false);
    }
}
