/*
 * Holds one settable string, File, with no default value or validation.
 */
namespace Torrenex
{
    public class CartonLabelFile
    {
        public string File { get; set; }
    }
}
