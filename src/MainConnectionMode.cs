/*
 * Defines the two connection modes a main connection can use.
 */
namespace PeakPathfinder
{
    internal enum MainConnectionMode
    {
        UdpSelection = 0,
        EncryptedWss = 1,
    }
}
