/*
 * Points the shared ConfigManager at the three files for one model and checks the result. For
 * model X it uses configs/X.cfg, pd/X/default and pd/X/pd, relative to the current directory.
 */
using LitJson;

namespace Toolkit.DeviceManager
{
    public class ConfigLoader
    {
        public static bool Load(string modelName)
        {
            string firstGradePath = "configs/" + modelName + ".cfg";
            string defaultPath = "pd/" + modelName + "/default";
            string pdPath = "pd/" + modelName + "/pd";
            ConfigManager.config(firstGradePath, defaultPath,pdPath);

            JsonData configTable;
            if (!ConfigManager.Instance.getConfig("All", out configTable))
            {
                configTable = new JsonData();
            }
            JsonData defaultTable;
            if (!ConfigManager.Instance.getDefault("All", out defaultTable))
            {
                defaultTable = new JsonData();
            }
            JsonData pdTable;
            // Only a pd table that cannot be read or is empty makes Load fail; the new paths stay
            // configured either way.
            if (!ConfigManager.Instance.getPd("All", out pdTable))
            {
                pdTable = new JsonData();
                return false;
            }

            return true;

        }
    }
}
