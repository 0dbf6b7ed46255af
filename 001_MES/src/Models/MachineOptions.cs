/*
 * Holds enums for runtime state, application type and job selection; JobTypes gives each job its
 * own bit, so a set of jobs fits in one uint.
 */
namespace MES.Models
{
	internal enum InRuntime
	{
		NotReachable = -1,
		NotInRuntime = 0,
		InRuntime = 1
	}

#pragma warning disable
	public enum ApplicationType
	{
		MES,
		NiceLabelIntegration
	}
#pragma warning restore 


#pragma warning disable
	internal enum JobTypes : uint
	{
		KeepAlive = 1 << 0,
		FinishedOrder = 1 << 1,
		NewOrder = 1 << 2,
		Parameter = 1 << 3,
		PalletInfeed = 1 << 4,
		PalletOutfeed = 1 << 5,
		Process = 1 << 6,
		StemValidation = 1 << 7,
		StemCreation = 1 << 8,

		/// <summary>
		/// NewOrder | FinishedOrder = 6, and All sets every bit.
		/// </summary>
		All = 0xFFFFFFFF,
	}
#pragma warning restore

}
