/*
 * Lets callers set the status bar's busy flag and its request info text.
 */
namespace API_Inspector;

public interface IStatusBarService
{
    void SetBusy(bool isBusy);

    void SetRequestInfo(string requestInfo);
}
