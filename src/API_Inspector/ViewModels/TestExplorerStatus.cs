/*
 * Result state of a test explorer node: not run, passed, failed or warning.
 */
namespace API_Inspector.ViewModels;

internal enum TestExplorerStatus
{
    NotRun = 0,
    Passed = 1,
    Failed = 2,
    Warning = 3,
}
