/*
 * Answers every lookup with the given id itself, ignoring category and culture.
 */
using System.Globalization;

namespace CyroZa
{
    public class ResourceManager : IResourceManager
    {
        public string GetString(string id, string category, CultureInfo culture)
        {
            return id;
        }
    }
}
