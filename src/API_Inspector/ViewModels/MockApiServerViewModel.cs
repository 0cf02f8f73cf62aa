/*
 * Connects a start/stop toggle and an editable response body to the mock API server service. Edits
 * to ResponseBody are pushed to the service. The running state, URL and toggle label are read from
 * the service on every get, and they are re-announced when the service reports IsRunning or
 * ServerUrl changing and after each toggle. IsBusy blocks a second toggle while a start or stop is
 * awaited.
 */
using Prism.Commands;
using Prism.Mvvm;
using API_Inspector.Properties;
using System;
using System.ComponentModel;
using System.Windows;

namespace API_Inspector.ViewModels
{
	public sealed class MockApiServerViewModel : BindableBase
	{
		private readonly IMockApiServerService _mockApiServerService;
		private bool _isBusy;
		private readonly DelegateCommand _toggleServerCommand;

		public MockApiServerViewModel(IMockApiServerService mockApiServerService)
		{
			_mockApiServerService = mockApiServerService ?? throw new ArgumentNullException(nameof(mockApiServerService));
			// Seeds the field directly from the service so the first value shown is the service's,
			// and nothing is written back through the setter.
			_responseBody = _mockApiServerService.ResponseBody;

			_toggleServerCommand = new DelegateCommand(ExecuteToggleServer, CanToggleServer);

			_mockApiServerService.PropertyChanged += MockApiServerServiceOnPropertyChanged;
		}

		public DelegateCommand ToggleServerCommand => _toggleServerCommand;

		private string _responseBody = "{}";
		public string ResponseBody
		{
			get => _responseBody;
			set
			{
				// Null is stored as an empty string, and the service is only updated when the
				// value actually changed.
				if (SetProperty(ref _responseBody, value ?? string.Empty))
				{
					_mockApiServerService.ResponseBody = _responseBody;
				}
			}
		}
		public bool IsServerRunning => _mockApiServerService.IsRunning;

		public string ServerUrl
		{
			get
			{
				if (!string.IsNullOrWhiteSpace(_mockApiServerService.ServerUrl))
				{
					return _mockApiServerService.ServerUrl;
				}

				// A null or blank service URL shows the localized not-running text instead.
				return Strings.MockApiServerUrlNotRunning;
			}
		}

		public bool IsBusy
		{
			get => _isBusy;
			private set
			{
				if (SetProperty(ref _isBusy, value))
				{
					// Makes Prism re-query CanToggleServer so bound controls disable while a start
					// or stop is in progress.
					_toggleServerCommand.RaiseCanExecuteChanged();
				}
			}
		}

		public bool IsServerRunningToggle => IsServerRunning;

		public string ToggleServerLabel => IsServerRunning
			? Strings.MockApiServerToggleOn
			: Strings.MockApiServerToggleOff;

		private bool CanToggleServer()
		{
			return !IsBusy;
		}

		/// <summary>
		/// async void, so failures from start or stop are caught here and shown in a message box;
		/// the finally block clears IsBusy and re-raises the state properties even after a failure.
		/// </summary>
		private async void ExecuteToggleServer()
		{
			// Returns early on a call made while a toggle is still awaited, even one that bypasses
			// CanExecute.
			if (IsBusy)
			{
				return;
			}

			try
			{
				IsBusy = true;

				if (IsServerRunning)
				{
					await _mockApiServerService.StopAsync();
				}
				else
				{
					await _mockApiServerService.StartAsync();
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, Strings.ExceptionNavigation, MessageBoxButton.OK, MessageBoxImage.Error);
			}
			finally
			{
				IsBusy = false;
				RaiseServerStateProperties();
			}
		}

		private void MockApiServerServiceOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == nameof(IMockApiServerService.IsRunning) ||
			    e.PropertyName == nameof(IMockApiServerService.ServerUrl))
			{
				RaiseServerStateProperties();
			}
		}

		private void RaiseServerStateProperties()
		{
			RaisePropertyChanged(nameof(IsServerRunning));
			RaisePropertyChanged(nameof(IsServerRunningToggle));
			RaisePropertyChanged(nameof(ServerUrl));
			RaisePropertyChanged(nameof(ToggleServerLabel));
		}
	}
}
