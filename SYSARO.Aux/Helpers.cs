/*
 * Declares the static class Helpers, which has no members.
 */
namespace SYSARO.Aux;

public static class Helpers
{
}
