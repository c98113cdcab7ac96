/*
 * Builds a new ResourceManager over the executing assembly's Properties.Resources on every call,
 * then looks up the key.
 */
using System.Reflection;

namespace EcoChange
{
    class ResourceManager
    {
        public static string get(string key)
        {
            var assembly = Assembly.GetExecutingAssembly();
            var resourceManager = new System.Resources.ResourceManager(assembly.GetName().Name + ".Properties.Resources", assembly);
            return resourceManager.GetString(key);
        }
    }
}
