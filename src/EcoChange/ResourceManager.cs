using System.Text;
using System.Resources;
using System.Reflection;
using EcoChange.Properties;

namespace EcoChange
{
    class ResourceManager
    {
        public static string get(string key)
        {
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            var locale = new System.Resources.ResourceManager(assembly.GetName().Name + ".Properties.Resources", assembly);
            return locale.GetString(key);
        }
    }
}
