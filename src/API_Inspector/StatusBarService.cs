/*
 * Passes status bar calls to the implementation given to Initialize; until then every call does
 * nothing.
 */
namespace API_Inspector
{
    public class StatusBarService : IStatusBarService
    {
        private IStatusBarService? _inner;

        public void Initialize(IStatusBarService inner) => _inner = inner;

        public void SetBusy(bool isBusy) => _inner?.SetBusy(isBusy);

        public void SetRequestInfo(string requestInfo) => _inner?.SetRequestInfo(requestInfo);
    }
}
