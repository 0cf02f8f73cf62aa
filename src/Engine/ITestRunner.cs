/*
 * Runs one test item against a given test context and returns its result.
 */
namespace Engine
{
    public interface ITestRunner
    {
        TestItem.TestResult Run(TestItem test, TestContext context);
    }
}
