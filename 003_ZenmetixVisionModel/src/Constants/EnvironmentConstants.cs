/*
 * Names of the three deployment environments as constant strings.
 */
namespace Zenmetix.Vision.Model.Constants;

public static class EnvironmentConstants
{
    public const string Production = @"production";
    public const string Testing = @"testing";
    public const string Development = @"development";
}
