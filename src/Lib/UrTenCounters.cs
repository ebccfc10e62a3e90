/*
 * Holds two public mutable integer fields, both starting at zero, with no methods.
 */
namespace ZensaRio
{
    public sealed class UrTenCounters
    {
        public int counter = 0;
        public int lines = 0;
    }
}
