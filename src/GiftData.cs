/*
 * Holds one SerialNumber string per record; GetGift collects these records in its results array.
 */
namespace Torrenex
{
    public class GiftData
    {
        public string SerialNumber { get; set; }
    }
}
