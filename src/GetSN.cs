/*
 * Wraps SNData records in a settable results array, which stays null until assigned.
 */
namespace Torrenex
{
    public class GetSN
    {
        public SNData[] results { get;  set; }
    }
}
