/*
 * Holds one LastStation string per record; GetSN collects these records in its results array.
 */
namespace Torrenex
{
    public class SNData
    {
        public string LastStation { get; set; }
    }
}
