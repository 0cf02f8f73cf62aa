/*
 * Runs a local HTTP server on a free loopback port that answers every request with the same JSON
 * body, and raises change notifications for its state, URL and body. A one-slot semaphore
 * serializes StartAsync and StopAsync. A non-null _app marks the server as running, so a second
 * start or stop does nothing. Each request reads ResponseBody when it arrives, so setting that
 * property changes later responses without a restart. Disposing stops the server first, then
 * releases the semaphore.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;

namespace API_Inspector
{
    public sealed class MockApiServerService : IMockApiServerService, INotifyPropertyChanged, IAsyncDisposable
    {
        private readonly SemaphoreSlim _gate = new(1, 1);
        private WebApplication? _app;
        private bool _isRunning;
        private string _serverUrl = string.Empty;
        private string _responseBody = "{}";

        public event PropertyChangedEventHandler? PropertyChanged;

        public bool IsRunning
        {
            get => _isRunning;
            private set { if (_isRunning == value) return; _isRunning = value; OnPropertyChanged(); }
        }

        public string ServerUrl
        {
            get => _serverUrl;
            private set { if (_serverUrl == value) return; _serverUrl = value; OnPropertyChanged(); }
        }

        public string ResponseBody
        {
            get => _responseBody;
            set
            {
                // Null is stored as an empty string, so later requests get an empty body instead
                // of failing.
                var v = value ?? string.Empty;
                if (_responseBody == v) return;
                _responseBody = v;
                OnPropertyChanged();
            }
        }

        public async Task StartAsync(CancellationToken cancellationToken = default)
        {
            await _gate.WaitAsync(cancellationToken);
            try
            {
                if (_app != null) return;

                var port = FindFreePort();
                var url = $"http://localhost:{port}";

                var builder = WebApplication.CreateBuilder();
                // Bind only to loopback. Do not expose to LAN.
                builder.WebHost.UseUrls(url);

                var app = builder.Build();

                // Catch-all route, accepts any path and any method.
                app.MapMethods(
                    "/{*path}",
                    new[] { "GET", "POST", "PUT", "DELETE", "PATCH", "HEAD", "OPTIONS" },
                    HandleWildcardAsync
                );

                // Fallback for anything that didn't match above.
                app.Run(async context =>
                {
                    // Requests that miss the catch-all route go to the same handler with an empty
                    // path. The IResult it returns is then written to the response.
                    await (await HandleWildcardAsync(context.Request, string.Empty)).ExecuteAsync(context);
                });

                // If start throws, the app is disposed and _app stays null, so a later start can
                // retry.
                try
                {
                    await app.StartAsync(cancellationToken);
                }
                catch
                {
                    await app.DisposeAsync();
                    throw;
                }

                // State is set only after a successful start, so IsRunning and ServerUrl never
                // point at a server that failed to bind.
                _app = app;
                ServerUrl = url;
                IsRunning = true;
            }
            finally
            {
                _gate.Release();
            }
        }

        public async Task StopAsync(CancellationToken cancellationToken = default)
        {
            await _gate.WaitAsync(cancellationToken);
            try
            {
                if (_app == null) return;

                // The server is stopped before it is disposed; only then are _app, IsRunning and
                // ServerUrl reset.
                await _app.StopAsync(cancellationToken);
                await _app.DisposeAsync();

                _app = null;
                IsRunning = false;
                ServerUrl = string.Empty;
            }
            finally
            {
                _gate.Release();
            }
        }

        private async Task<IResult> HandleWildcardAsync(HttpRequest req, string path)
        {
            // Read the request body, then return the configured JSON.
            try
            {
                // The request body is read to its end and discarded; the reply does not depend on
                // it.
                if (req.Body.CanRead)
                    await new StreamReader(req.Body).ReadToEndAsync();
            }
            catch
            {
                // Ignore body read errors
            }

            // The body goes out as-is with content type application/json in UTF-8.
            return Results.Content(ResponseBody, "application/json", Encoding.UTF8);
        }

        /// <summary>
        /// Port 0 asks the OS for any free loopback port. The using declaration disposes the
        /// listener when the method returns, so the port is free again for the server.
        /// </summary>
        private static int FindFreePort()
        {
            // Let the OS pick an available port, then release it.
            using var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            return port;
        }

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so the setters need not pass it.
        /// </summary>
        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        public async ValueTask DisposeAsync()
        {
            await StopAsync();
            _gate.Dispose();
        }
    }
}
