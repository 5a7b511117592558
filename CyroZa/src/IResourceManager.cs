/*
 * Declares a lookup that turns an id, category and culture into text.
 */
using System.Globalization;

namespace CyroZa
{
    public interface IResourceManager
    {
        string GetString(string id, string category, CultureInfo culture);                
    }
}
