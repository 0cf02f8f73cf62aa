/*
 * Saves a collection of test items to a path and loads them back, both asynchronously.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Engine
{
    public interface ITestRepository
    {
        Task SaveAsync(IEnumerable<TestItem> tests, string path);
        Task<IEnumerable<TestItem>> LoadAsync(string path);
    }
}
