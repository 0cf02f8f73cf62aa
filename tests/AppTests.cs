using API_Inspector;
using API_Inspector.ViewModels;
using Engine;

namespace Tests;

public class AppTests
{
    private sealed class NoPopOut : IPopOutService
    {
        public bool IsPoppedOut(object viewModel) => false;
        public void EnsurePoppedIn(object viewModel) { }
        public void PopOut(object viewModel) { }
        public void PopIn(object viewModel) { }
    }

    // The toggle command's handler also holds a WPF MessageBox for errors, which cannot load
    // without WPF, so the test starts and stops the service the toggle calls.
    [Fact]
    public async Task MockApiServer_AnswersWithTheViewModelsResponseBody_WhileRunning()
    {
        var service = new MockApiServerService();
        var viewModel = new MockApiServerViewModel(service) { ResponseBody = "{\"mock\":1}" };
        var changed = new List<string?>();
        viewModel.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        await service.StartAsync();
        Assert.True(viewModel.IsServerRunning);
        Assert.StartsWith("http://localhost:", viewModel.ServerUrl);
        var body = await new HttpClient().GetStringAsync(viewModel.ServerUrl + "/any/path");
        await service.StopAsync();

        Assert.Equal("{\"mock\":1}", body);
        Assert.False(viewModel.IsServerRunning);
        Assert.Equal(API_Inspector.Properties.Strings.MockApiServerUrlNotRunning, viewModel.ServerUrl);
        Assert.Contains(nameof(MockApiServerViewModel.ToggleServerLabel), changed);
    }

    [Fact]
    public void QueryParams_RowsTurnIntoTheSuiteParametersAndUrl()
    {
        var suite = new TestSuite(new TestRunner(), new FileTestRepository());
        suite.Settings("http://127.0.0.1:9/items", "", HttpAction.GET, log4net.LogManager.GetLogger("q"));
        var viewModel = new QueryParamsViewModel(suite, new NoPopOut());

        var page = viewModel.ParamItems.Last();
        page.Name = "page";
        page.Value = "2";
        var off = viewModel.ParamItems.Last();
        off.Name = "off";
        off.Enabled = false;

        Assert.Contains((true, "page", "2"), suite.QueryParams);
        Assert.Equal("http://127.0.0.1:9/items?page=2", viewModel.GetBuiltUrl());
        Assert.Equal("http://127.0.0.1:9/items?page=2", viewModel.PreviewUrl);

        viewModel.RemoveParam(page);
        Assert.DoesNotContain(suite.QueryParams, q => q.Key == "page");
    }
}
