/*
 * Image kinds stored as uint: None is 0 and All is 3.
 */
namespace Toolkit.UpgradeTool
{
    public enum ImageType : uint
    {
        None, DHJM, PKJM, All
    }
}
