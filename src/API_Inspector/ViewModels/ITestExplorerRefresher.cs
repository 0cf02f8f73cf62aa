/*
 * A single asynchronous operation that refreshes the tests in the test explorer.
 */
namespace API_Inspector.ViewModels;

public interface ITestExplorerRefresher
{
    Task RefreshTestsAsync();
}
