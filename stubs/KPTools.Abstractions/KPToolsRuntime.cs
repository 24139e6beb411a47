/*
 * Stand-in for the KPTools licence runtime (KPTools.Abstractions), not the real check. The real one
 * asks the maker's licence service, which these machines can't reach. This one always refuses with
 * a message: no setting, date, key or caller lets it pass.
 */
using System.Reflection;

namespace KPTools.Abstractions
{
    public static class KPToolsRuntime
    {
        public static bool TryRequirePluginAccess(Assembly pluginAssembly, string pluginId, out object access, out string message)
        {
            access = null;
            message = "Доступ к плагину «" + pluginId + "» не подтверждён: сервер лицензий KPTools недоступен.";
            return false;
        }
    }
}
