/*
 * Lists iris kinds None, DC, Hall and PIris, valued 0 to 3.
 */
namespace Toolkit.DeviceManager
{
    public enum E_IrisType
    {
        None,
        DC,
        Hall,
        PIris,
    }
}
