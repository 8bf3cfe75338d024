/*
 * Two modes, TalneDor and RedConnect, with the same names as Product.
 */
namespace DesktopClient.Model
{
    public enum Modes
    {
        TalneDor,
        RedConnect
    }
}
