/*
 * Holds the instance, application name and config section set at startup.
 */
namespace MES.Models
{
    public class ServiceParameters
    {
        public required string Instance { get; init; }
        public required string ApplicationName { get; init; }
        public required string ConfigSection { get; init; }
    }
}
