/*
 * Marks entities that carry a MachineId, which MesContextManager sets on every Add.
 */
namespace MES.Models.DAL
{
    public interface IMachineSpecificEntity
    {
        int MachineId { get; set; }
    }
}
