/*
 * Feature with only BaseFeature behaviour; unlike the other feature types here, it has no Export
 * attribute.
 */
namespace DesktopClient.Logic
{
    public class NotImplementedFeature : BaseFeature
    {
    }
}
