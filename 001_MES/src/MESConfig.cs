/*
 * Binds the MES configuration section, adding database, cache and debug settings to the base
 * settings; SetGlobalConfig must run before BaseConfig.Global is read.
 */
using OpcUA.Common;

namespace MES
{
    class MESConfig : BaseConfig
    {
        public static new MESConfig Global { get; private set; }
        public static void SetGlobalConfig(MESConfig config)
        {
            BaseConfig.Global = config;
            Global = config;
        }

        public DebugConfig? Debug { get; set; }

        public SqlServerConfig SqlServer { get; init; }

        public string DatabasePath { get; init; }
        public string CacheFolder { get; init; }
    }
}
