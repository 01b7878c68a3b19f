/*
 * Setup steps in declared order; Authentication is 0, the default.
 */
namespace QuavoLio.Core.Setup;

public enum SetupStep
{
    Authentication,
    Disclosure,
    Complete
}
