/*
 * A mock API server with change notification that can be started and stopped, exposing its URL,
 * whether it is running, and a settable response body.
 */
using System.ComponentModel;

namespace API_Inspector;

public interface IMockApiServerService : INotifyPropertyChanged
{
    bool IsRunning { get; }

    string ServerUrl { get; }

    string ResponseBody { get; set; }

    Task StartAsync(CancellationToken cancellationToken = default);

    Task StopAsync(CancellationToken cancellationToken = default);
}
