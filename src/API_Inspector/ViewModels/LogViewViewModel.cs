/*
 * Shows the application's in-memory log as one block of text and keeps it current. A 500 ms
 * dispatcher timer re-runs the filter, which formats each event held by App.MemoryAppender with
 * the same pattern and keeps only lines that contain the filter text, ignoring case. An empty
 * filter falls back to formatting every event. The commands open the rolling file appender's log
 * file or its folder through the shell, copy the shown text to the clipboard, or hand this view
 * model to the pop-out service.
 */
using Microsoft.Win32;
using Prism.Commands;
using Prism.Mvvm;
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Threading;

namespace API_Inspector.ViewModels
{
	public class LogViewViewModel : BindableBase
	{
		/// <summary>
		/// Ticks on the dispatcher thread, so LogText is always set from the UI thread; nothing in
		/// this class stops it once the constructor starts it.
		/// </summary>
		private readonly DispatcherTimer _refreshTimer;
		private string _filterText = string.Empty;
		private string _logText = string.Empty;

		public LogViewViewModel(IPopOutService popOutService)
		{
			OpenLogFileCommand = new DelegateCommand(OpenLogFile);
			OpenLogFileFolderCommand = new DelegateCommand(OpenLogFileFolder);
			CopyCommand = new DelegateCommand(CopyLogText);
			PopOutCommand = new NetSparkleUpdater.UI.WPF.Helpers.RelayCommand(() =>
			{
				popOutService.PopOut(this);
			});

			_refreshTimer = new DispatcherTimer
			{
				Interval = TimeSpan.FromMilliseconds(500),
			};
			_refreshTimer.Tick += (_, _) => RefreshLogText();
			_refreshTimer.Start();

			// Fills LogText at once instead of leaving it blank until the first tick half a second
			// later.
			LoadLogEntries();
		}

		public DelegateCommand OpenLogFileCommand { get; }
		public DelegateCommand OpenLogFileFolderCommand { get; }
		public DelegateCommand CopyCommand { get; }
		public System.Windows.Input.ICommand PopOutCommand { get; }

		public string FilterText
		{
			get => _filterText;
			set
			{
				SetProperty(ref _filterText, value);
				// Rebuilds LogText straight away rather than waiting for the next tick; this runs
				// even when SetProperty reports no change.
				Filter(value);
			}
		}

		public string LogText
		{
			get => _logText;
			set => SetProperty(ref _logText, value);
		}

		private void Filter(string filter)
		{
			// Only null or empty counts as no filter; a filter of spaces is matched literally.
			if (string.IsNullOrEmpty(filter))
			{
				LoadLogEntries();
				return;
			}

			var sb = new StringBuilder();
			var layout = new CultureAwarePatternLayout
			{
				ConversionPattern = "%cdate{G} %-5level%property{activityid} %message"
			};
			layout.ActivateOptions();

			foreach (var entry in App.MemoryAppender.GetEvents())
			{
				var sw = new StringWriter();
				layout.Format(sw, entry);
				// Trailing line breaks are trimmed so that AppendLine adds the only break per
				// entry and the match tests the message text alone.
				var formatted = sw.ToString().TrimEnd('\r', '\n');
				// Example: the filter "warn" matches a line whose level is WARN, because the
				// comparison ignores case.
				if (formatted.Contains(filter, StringComparison.OrdinalIgnoreCase))
				{
					sb.AppendLine(formatted);
				}
			}

			LogText = sb.ToString();
		}

		private void RefreshLogText()
		{
			Filter(FilterText);
		}

		private void LoadLogEntries()
		{
			var sb = new StringBuilder();
			var layout = new CultureAwarePatternLayout
			{
				ConversionPattern = "%cdate{G} %-5level%property{activityid} %message"
			};
			layout.ActivateOptions();

			foreach (var entry in App.MemoryAppender.GetEvents())
			{
				var sw = new StringWriter();
				layout.Format(sw, entry);
				var formatted = sw.ToString().TrimEnd('\r', '\n');
				sb.AppendLine(formatted);
			}

			LogText = sb.ToString();
		}

		private void OpenLogFile()
		{
			var fileAppender = App.RollingFileAppender as log4net.Appender.FileAppender;
			var filepath = fileAppender?.File;

			// A missing appender, a non-file appender or a path not on disk only logs a warning,
			// and nothing is opened.
			if (string.IsNullOrWhiteSpace(filepath) || !File.Exists(filepath))
			{
				log.Warn($"Log file not found: '{filepath}'");
				return;
			}

			// UseShellExecute hands the path to the shell, which opens the file with its
			// associated program.
			Process.Start(new ProcessStartInfo(filepath) { UseShellExecute = true });
		}

		private void OpenLogFileFolder()
		{
			var fileAppender = App.RollingFileAppender as log4net.Appender.FileAppender;
			var filepath = fileAppender?.File;
			// GetDirectoryName is only called on a non-blank path; a blank path leaves folderPath
			// null, which the check below reports.
			var folderPath = string.IsNullOrWhiteSpace(filepath) ? null : Path.GetDirectoryName(filepath);

			if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
			{
				log.Warn($"Log file folder not found: '{folderPath}'");
				return;
			}

			Process.Start(new ProcessStartInfo(folderPath) { UseShellExecute = true });
		}

		private void CopyLogText()
		{
			// An empty log leaves the clipboard as it was.
			if (!string.IsNullOrEmpty(LogText))
			{
				Clipboard.SetText(LogText);
			}
		}

		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(Views.LogView));
	}
}
