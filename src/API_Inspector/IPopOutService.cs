/*
 * Pops a view model out or back in, reports its current state, and ensures it ends up popped in.
 */
namespace API_Inspector;

public interface IPopOutService
{
    void PopOut(object viewModel);

    void PopIn(object viewModel);

    bool IsPoppedOut(object viewModel);

    void EnsurePoppedIn(object viewModel);
}
