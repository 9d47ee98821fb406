/*
 * Body of the PUT that renames a client and sets its enabled flag.
 */
namespace FenleNex.Win.SharedDependencies.Connect
{
    public record ClientUpdate(string Name, bool Enabled);
}
