/*
 * Extends the shared base configuration with SQL Server settings and publishes one instance
 * through both the base and derived global properties.
 */
using OpcUA.Common;

namespace NiceLabelIntegrationService;

class NiceLabelIntegrationConfig : BaseConfig
{
    public static new NiceLabelIntegrationConfig Global { get; private set; }

    public static void SetGlobalConfig(NiceLabelIntegrationConfig config)
    {
        BaseConfig.Global = config;
        Global = config;
    }

    public required SqlServerConfig SqlServer { get; init; }
}
