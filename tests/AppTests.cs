/*
 * Exercises the desktop view models and the update path without starting WPF. Each test builds
 * real services and swaps in fakes or reflection wherever a WPF-bound constructor or dialog would
 * stand in the way. It then asserts on files, HTTP traffic or the property names that were raised.
 * The mock-server test sends a real HTTP request with HttpClient, the update test serves its
 * appcast and installer through LoopbackServer, and the folder test writes temporary credential
 * files.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using API_Inspector;
using API_Inspector.ViewModels;
using Engine;
using NetSparkleUpdater;
using NetSparkleUpdater.Enums;
using NetSparkleUpdater.Events;
using NetSparkleUpdater.Interfaces;
using NetSparkleUpdater.SignatureVerifiers;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace Tests;

public class AppTests
{
    /// <summary>
    /// Pop-out stub that reports every view model as docked and ignores pop requests, so
    /// QueryParamsViewModel can be built without any window.
    /// </summary>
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
        // The view model wraps the same service instance the test drives, so its IsServerRunning
        // and ServerUrl follow the service's state.
        var service = new MockApiServerService();
        var viewModel = new MockApiServerViewModel(service) { ResponseBody = "{\"mock\":1}" };
        var changed = new List<string?>();
        // Records raised property names to show that the toggle label is re-announced when the
        // server state flips.
        viewModel.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        await service.StartAsync();
        Assert.True(viewModel.IsServerRunning);
        Assert.StartsWith("http://localhost:", viewModel.ServerUrl);
        // Any path under the server URL answers with the ResponseBody set on the view model.
        var body = await new HttpClient().GetStringAsync(viewModel.ServerUrl + "/any/path");
        await service.StopAsync();

        Assert.Equal("{\"mock\":1}", body);
        Assert.False(viewModel.IsServerRunning);
        // Once the server stops, ServerUrl falls back to the localized not-running text instead of
        // keeping the old address.
        Assert.Equal(API_Inspector.Properties.Strings.MockApiServerUrlNotRunning, viewModel.ServerUrl);
        Assert.Contains(nameof(MockApiServerViewModel.ToggleServerLabel), changed);
    }

    [Fact]
    public void QueryParams_RowsTurnIntoTheSuiteParametersAndUrl()
    {
        // Port 9 is never contacted: only the URL text is used to build the preview.
        var suite = new TestSuite(new TestRunner(), new FileTestRepository());
        suite.Settings("http://127.0.0.1:9/items", "", HttpAction.GET, log4net.LogManager.GetLogger("q"));
        var viewModel = new QueryParamsViewModel(suite, new NoPopOut());

        // The grid keeps a trailing blank row, and filling its name adds a new blank row, which is
        // why Last() is read again below and gives a different item.
        var page = viewModel.ParamItems.Last();
        page.Name = "page";
        page.Value = "2";
        var off = viewModel.ParamItems.Last();
        off.Name = "off";
        // A disabled row stays in the grid but is left out of the built URL, so both URLs below
        // carry only page=2.
        off.Enabled = false;

        Assert.Contains((true, "page", "2"), suite.QueryParams);
        Assert.Equal("http://127.0.0.1:9/items?page=2", viewModel.GetBuiltUrl());
        Assert.Equal("http://127.0.0.1:9/items?page=2", viewModel.PreviewUrl);

        // Removing a row through the view model removes its pair from the suite as well.
        viewModel.RemoveParam(page);
        Assert.DoesNotContain(suite.QueryParams, q => q.Key == "page");
    }

    [Fact]
    public void OpenFolder_LoadsTheChosenFoldersCredentials_AndSavesThem_There()
    {
        // Makes a unique temp folder holding a credentials file with the given JSON, so repeated
        // runs never share files.
        string NewFolder(string json)
        {
            var folder = Path.Combine(Path.GetTempPath(), "work-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, CredentialsLoader.FileName), json);
            return folder;
        }
        var first = NewFolder("{\"apiKey\":\"a\"}");
        var chosen = NewFolder("{\"apiKey\":\"b\"}");
        // As App.RegisterTypes joins them: both follow the work folder of the moment.
        var workFolder = first;
        // The loader and the store both take lambdas over workFolder, so reassigning the local
        // below redirects where they read and write without rebuilding them.
        var loader = new CredentialsLoader(() => workFolder);
        var store = new CredentialsStore(() => Path.Combine(workFolder, CredentialsLoader.FileName), loader.Load().Data!);
        // The shell's constructor loads WPF, so only what Open Folder's reload uses is set.
        var shell = RuntimeHelpers.GetUninitializedObject(typeof(ShellViewModel));
        // The names must match ShellViewModel's private fields: after a rename GetField returns
        // null and the null-forgiving call throws a NullReferenceException.
        typeof(ShellViewModel).GetField("_credentials", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(shell, store);
        typeof(ShellViewModel).GetField("_credentialsLoader", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(shell, loader);

        // Stands in for Open Folder choosing a different folder before the reload runs.
        workFolder = chosen;
        // ReloadCredentials takes no arguments and reloads into the existing store from the folder
        // that is now current.
        typeof(ShellViewModel).GetMethod("ReloadCredentials", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(shell, null);
        // What Settings' proxy switch does (its view model saves the culture on creation).
        store.SetValue("proxy", new ProxySettings { UseProxy = true });
        store.Save();

        // The saved file must hold the chosen folder's key and the proxy switch, while the first
        // folder's file stays exactly as written, so the reload replaced the data instead of
        // carrying the old key across.
        var saved = File.ReadAllText(Path.Combine(chosen, CredentialsLoader.FileName));
        Assert.Contains("\"b\"", saved);
        Assert.Contains("\"UseProxy\": true", saved);
        Assert.Equal("{\"apiKey\":\"a\"}", File.ReadAllText(Path.Combine(first, CredentialsLoader.FileName)));
    }

    /// <summary>
    /// Update dialog fake: Click raises UserResponded with the chosen result and the offered item,
    /// as a button press would.
    /// </summary>
    private sealed class UpdateWindow(AppCastItem item) : IUpdateAvailable
    {
        public event UserRespondedToUpdate? UserResponded;
        public void Show() { }
        public void Close() { }
        public void Click(UpdateAvailableResult result) => UserResponded?.Invoke(this, new UpdateResponseEventArgs(result, item));
    }

    /// <summary>
    /// UI factory fake that keeps the last update dialog, collects every appcast or download error
    /// message and notes whether shutdown was requested; the progress and checking windows are
    /// null.
    /// </summary>
    private sealed class UpdateUI : IUIFactory
    {
        public UpdateWindow? Window { get; private set; }
        public List<string> Errors { get; } = new();
        public bool ShutDown { get; private set; }
        /// <summary>
        /// Only the first offered update is wrapped, so the appcast must list at least one item.
        /// </summary>
        public IUpdateAvailable CreateUpdateAvailableWindow(List<AppCastItem> updates, ISignatureVerifier signatureVerifier,
            string currentVersion, string appCastUrl, bool isInitialCheck) => Window = new UpdateWindow(updates[0]);
        public IDownloadProgress CreateProgressWindow(string downloadTitle, string initialMessage) => null!;
        public ICheckingForUpdates ShowCheckingForUpdates() => null!;
        public void ShowUnknownInstallerFormatMessage(string downloadFileName) { }
        public void ShowVersionIsUpToDate() { }
        public void ShowVersionIsSkippedByUserRequest() { }
        public void ShowCannotDownloadAppcast(string errorMessage) => Errors.Add(errorMessage);
        public bool CanShowToastMessages() => false;
        public void ShowToast(Action clickHandler) { }
        public void ShowDownloadErrorMessage(string description, string message) => Errors.Add(message);
        public void Shutdown() => ShutDown = true;
    }

    [Fact]
    public async Task Update_InstallStartsTheSignedInstaller_AndRefusesAWrongSignature()
    {
        // A fresh Ed25519 key pair per run: the public half goes to the updater's checker and the
        // private half signs the installer.
        var keys = new Ed25519KeyPairGenerator();
        keys.Init(new Ed25519KeyGenerationParameters(new SecureRandom()));
        var pair = keys.GenerateKeyPair();
        // A unique file name keeps a download or marker file left by an earlier run from
        // satisfying the assertions.
        var name = $"setup-{Guid.NewGuid():N}.sh";
        // The installer is a shell script that creates a marker file beside itself, named by
        // appending .started to its own path, which shows that it was started.
        var installer = "#!/bin/sh\ntouch \"$0.started\"\n";
        var signer = new Ed25519Signer();
        signer.Init(true, pair.Private);
        // installer.Length serves as the byte count, which holds because the script is ASCII only.
        signer.BlockUpdate(Encoding.UTF8.GetBytes(installer), 0, installer.Length);
        var signature = Convert.ToBase64String(signer.GenerateSignature());
        // The lambda reads signature each time the appcast is served, so reassigning it later
        // changes what the next check sees; every path other than the appcast returns the
        // installer bytes.
        using var server = new LoopbackServer(r => r.PathAndQuery == "/appcast.xml"
            ? (200, "application/xml", $"""
                <rss xmlns:sparkle="http://www.andymatuschak.org/xml-namespaces/sparkle"><channel><item>
                <enclosure url="http://{r.Headers["Host"]}/{name}" sparkle:version="999.0" sparkle:edSignature="{signature}" />
                </item></channel></rss>
                """)
            : (200, "application/octet-stream", installer));
        var ui = new UpdateUI();
        // OnlyVerifySoftwareDownloads leaves the appcast itself unchecked and verifies the
        // downloaded installer against the encoded public key.
        var updater = new SparkleUpdater(server.Url + "/appcast.xml", new Ed25519Checker(SecurityMode.OnlyVerifySoftwareDownloads,
            Convert.ToBase64String(((Ed25519PublicKeyParameters)pair.Public).GetEncoded()), "unused.pub")) { UIFactory = ui };
        var downloaded = Path.Combine(Path.GetTempPath(), name);

        await updater.CheckForUpdatesAtUserRequest();
        ui.Window!.Click(UpdateAvailableResult.SkipUpdate);
        // From here on the appcast carries a signature that the signer did not produce, so the
        // install below must end in a download error.
        signature = Convert.ToBase64String(new byte[64]);
        await updater.CheckForUpdatesAtUserRequest();
        ui.Window!.Click(UpdateAvailableResult.InstallUpdate);
        // Polls for up to 200 × 25 ms = 5 s until an error is reported.
        for (var i = 0; i < 200 && ui.Errors.Count == 0; i++)
            await Task.Delay(25);
        // The rejected download is not left under its name, and no shutdown is requested.
        Assert.False(File.Exists(downloaded));
        Assert.False(ui.ShutDown);

        // The signer is initialized again and fed the same script to produce a signature that
        // matches.
        signer.Init(true, pair.Private);
        signer.BlockUpdate(Encoding.UTF8.GetBytes(installer), 0, installer.Length);
        signature = Convert.ToBase64String(signer.GenerateSignature());
        await updater.CheckForUpdatesAtUserRequest();
        ui.Window!.Click(UpdateAvailableResult.InstallUpdate);
        for (var i = 0; i < 200 && !File.Exists(downloaded + ".started"); i++)
            await Task.Delay(25);

        Assert.True(File.Exists(downloaded + ".started"));
        Assert.True(ui.ShutDown);
        // The installer path was fetched twice, once for the rejected install and once for the
        // accepted one, so the skip fetched nothing.
        Assert.Equal(2, server.Requests.Count(r => r.PathAndQuery == "/" + name));
    }
}
