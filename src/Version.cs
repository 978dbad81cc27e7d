/*
 * Constants for the product name and its version string.
 */
namespace Flex;

internal static class Version
{
    public const string Number = "0.3.0";
    public const string Product = "Flex Server";
}
