/*
 * Names two products, TalneDor and RedConnect, valued 0 and 1.
 */
namespace DesktopClient.Logic {
    public enum Product {
        TalneDor,
        RedConnect
    }
}
