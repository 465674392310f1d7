/*
 * What the platform asks of a paired device's extension: the category the host shows it under.
 */
namespace SOLNOTEC.SDK.Platform.Interfaces
{
    public interface IPlatformExtension
    {
        string UxCategory { get; }
    }
}
