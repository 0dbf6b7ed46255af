/*
 * Declares the contract for jobs driven by OPC UA value changes, and for keep-alive jobs that
 * expose their tag and last write time.
 */
namespace MES.Jobs
{
	using MES.Models;
	using Opc.UaFx;
	using System;
	using System.Collections.Generic;

	public interface IJob
	{
		void ValueChanged(ObcValueChange obcValueChange);
		IEnumerable<OpcNodeId> GetReadTagNames();
		void Run();
		void Init(bool force = false);
	}

	public interface IKeepAliveJob
	{
		DateTime LastKeepAliveWriteDateTime { get; }
		OpcNodeId TagKeepAlive { get; }
		void ForceRun();
	}
}
