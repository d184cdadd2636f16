/*
 * Pairs two plain integers, v0 and v1, with no further rule.
 */
namespace Toolkit.DeviceManager
{
    public struct TwoValue
    {
        public int v0;
        public int v1;
    }

}
