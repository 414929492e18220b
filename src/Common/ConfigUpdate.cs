/*
 * Holds a single boolean setting, updateauto, as a read-write property.
 */
namespace dalbeLix.Common
{
    public class ConfigUpdate
    {
        public bool updateauto { get; set; }
    }
}
