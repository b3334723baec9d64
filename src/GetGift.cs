/*
 * Wraps GiftData records in a settable results array, which stays null until assigned.
 */
namespace Torrenex
{
    public class GetGift
    {
        public GiftData[] results { get; set; }
    }
}
