/*
 * Keeps an editable grid of query parameters, the suite's QueryParams list and the request URL in
 * step. Loading from the suite rebuilds the rows and appends one blank row for typing. After that,
 * each row edit, addition or removal rewrites the suite list from the rows and recomputes the
 * preview from the suite URL with its query string stripped. When a RequestViewModel is given, the
 * rebuilt URL is also pushed to it, and _isUpdatingRequest makes the suite notices raised during
 * that push be ignored. _isSyncingFromSuite likewise mutes the row handlers while the rows are
 * being rebuilt.
 */
using Engine;
using NetSparkleUpdater.UI.WPF.Helpers;
using Prism.Mvvm;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;

namespace API_Inspector.ViewModels
{
	class QueryParamsViewModel : BindableBase
	{
		/// <summary>
		/// One grid row; a new one is enabled with a blank name and value, which is exactly how the
		/// trailing blank row looks.
		/// </summary>
		public class QueryParamItem : BindableBase
		{
			private bool _enabled = true;
			private string _name = string.Empty;
			private string _value = string.Empty;

			public bool Enabled
			{
				get => _enabled;
				set => SetProperty(ref _enabled, value);
			}

			public string Name
			{
				get => _name;
				set => SetProperty(ref _name, value);
			}

			public string Value
			{
				get => _value;
				set => SetProperty(ref _value, value);
			}
		}

		private readonly ITestSuite _testSuite;
		private readonly RequestViewModel? _requestViewModel;
		/// <summary>
		/// True while rows are rebuilt from the suite; the row and collection handlers return early
		/// so that half-built rows are not written back.
		/// </summary>
		private bool _isSyncingFromSuite;
		/// <summary>
		/// True while the built URL is pushed to the request view model; suite property notices
		/// raised during that push are skipped.
		/// </summary>
		private bool _isUpdatingRequest;
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(QueryParamsViewModel));

		public ICommand PopOutCommand { get; }
		public ObservableCollection<QueryParamItem> ParamItems { get; }

		private string _previewUrl = string.Empty;
		public string PreviewUrl
		{
			get => _previewUrl;
			set => SetProperty(ref _previewUrl, value);
		}

		public string GetBuiltUrl()
		{
			// The suite URL's own query string is dropped, because the table already holds it.
			var baseUrl = GetBaseUrl(_testSuite.RequestUrl);
			return TestSuite.BuildUrlWithQueryParams(baseUrl, ParamItems.Select(p => (p.Enabled, p.Name, p.Value)));
		}

		public QueryParamsViewModel(ITestSuite testSuite, IPopOutService popOutService, RequestViewModel? requestViewModel = null)
		{
			_testSuite = testSuite ?? throw new ArgumentNullException(nameof(testSuite));
			_requestViewModel = requestViewModel;
			ParamItems = new ObservableCollection<QueryParamItem>();
			PopOutCommand = new RelayCommand(() =>
			{
				popOutService.PopOut(this);
			});

			// Subscribed before the first sync, but that sync sets _isSyncingFromSuite, so the
			// handler ignores its Clear and Add calls.
			ParamItems.CollectionChanged += ParamItems_CollectionChanged;

			if (_testSuite is INotifyPropertyChanged npc)
			{
				npc.PropertyChanged += (s, e) =>
				{
					try
					{
						// Skip suite property updates while we're updating the suite ourselves to avoid reentrancy
						if (_isUpdatingRequest)
						{
							return;
						}

						if (e.PropertyName == nameof(TestSuite.RequestUrl))
						{
							// Update preview when URL changes, but don't auto-add params or rewrite the URL
							UpdatePreview(updateRequest: false);
						}
						else if (e.PropertyName == nameof(TestSuite.QueryParams))
						{
							SyncItemsFromSuite();
						}
					}
					catch (Exception ex)
					{
						log.Error("Failed handling suite property change in QueryParamsViewModel.", ex);
						throw;
					}
				};
			}

			// Initial load: builds the rows from the suite's list, adds the blank row and computes
			// the preview.
			SyncItemsFromSuite();
		}

		public void RemoveParam(QueryParamItem? item)
		{
			try
			{
				// Removals requested during a rebuild are ignored.
				if (item == null || _isSyncingFromSuite)
				{
					return;
				}

				// Remove raises CollectionChanged first, so the handler has already unsubscribed
				// the row and resynced the suite before this branch runs.
				if (ParamItems.Remove(item))
				{
					// Ensure there's always an empty row at the end
					if (!ParamItems.Any(p => string.IsNullOrWhiteSpace(p.Name) && string.IsNullOrWhiteSpace(p.Value)))
					{
						ParamItems.Add(new QueryParamItem());
					}

					SyncModelFromItems();
					UpdatePreview();
				}
			}
			catch (Exception ex)
			{
				log.Error("Failed removing query parameter.", ex);
				throw;
			}
		}

		private void SyncItemsFromSuite()
		{
			try
			{
				_isSyncingFromSuite = true;
				ParamItems.Clear();

				foreach (var (enabled, name, value) in _testSuite.QueryParams)
				{
					var item = new QueryParamItem { Enabled = enabled, Name = name, Value = value };
					ParamItems.Add(item);
				}

				// Always add an empty row at the end for new entries
				ParamItems.Add(new QueryParamItem());

				// Subscribe to property changes of new items
				foreach (var item in ParamItems)
				{
					// Rows added during the rebuild are subscribed here, because the collection
					// handler returned early for them.
					item.PropertyChanged += ParamItem_PropertyChanged;
				}

				// Writes the rows back into the suite list; a suite entry with a blank name is not
				// written back and so is dropped by this load.
				SyncModelFromItems();
				// No URL is pushed to the request here, because _isSyncingFromSuite is still set.
				UpdatePreview();
			}
			catch (Exception ex)
			{
				log.Error("Failed synchronizing query parameters from suite.", ex);
				throw;
			}
			finally
			{
				_isSyncingFromSuite = false;
			}
		}

		private void ParamItems_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
		{
			try
			{
				if (_isSyncingFromSuite)
				{
					return;
				}

				// Subscribe to new items (property changes)
				if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add && e.NewItems != null)
				{
					foreach (QueryParamItem item in e.NewItems)
					{
						item.PropertyChanged += ParamItem_PropertyChanged;
					}
				}

				// Unsubscribe removed items
				if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Remove && e.OldItems != null)
				{
					foreach (QueryParamItem item in e.OldItems)
					{
						item.PropertyChanged -= ParamItem_PropertyChanged;
					}
				}

				SyncModelFromItems();
				UpdatePreview();
			}
			catch (Exception ex)
			{
				log.Error("Failed handling query parameter collection change.", ex);
				throw;
			}
		}

		private void ParamItem_PropertyChanged(object? sender, PropertyChangedEventArgs e)
		{
			try
			{
				if (_isSyncingFromSuite)
				{
					return;
				}

				var changedItem = sender as QueryParamItem;
				if (changedItem == null)
				{
					return;
				}

				// Ignores a row that is no longer in the collection.
				var itemIndex = ParamItems.IndexOf(changedItem);
				if (itemIndex < 0)
				{
					return;
				}

				// If this is the empty row being filled in, add a new empty row at the end
				if (itemIndex == ParamItems.Count - 1)
				{
					if (!string.IsNullOrWhiteSpace(changedItem.Name) || !string.IsNullOrWhiteSpace(changedItem.Value))
					{
						if (ParamItems.Count == 0 || !IsItemEmpty(ParamItems[ParamItems.Count - 1]))
						{
							// This Add raises CollectionChanged, which subscribes the new row and
							// resyncs before the lines below run.
							ParamItems.Add(new QueryParamItem());
						}
					}
				}

				SyncModelFromItems();
				UpdatePreview();
			}
			catch (Exception ex)
			{
				log.Error("Failed handling query parameter item property change.", ex);
				throw;
			}
		}

		private bool IsItemEmpty(QueryParamItem item)
		{
			return string.IsNullOrWhiteSpace(item.Name) && string.IsNullOrWhiteSpace(item.Value);
		}

		private void SyncModelFromItems()
		{
			var suiteParams = GetMutableQueryParams();
			suiteParams.Clear();
			foreach (var item in ParamItems)
			{
				// Rows with a blank name are left out of the suite even when they hold a value, so
				// the trailing blank row never reaches it.
				if (!string.IsNullOrWhiteSpace(item.Name))
				{
					suiteParams.Add((item.Enabled, item.Name, item.Value));
				}
			}
		}

		private string GetBaseUrl(string? url)
		{
			if (string.IsNullOrWhiteSpace(url))
			{
				return string.Empty;
			}

			var queryIndex = url.IndexOf('?');
			if (queryIndex < 0)
			{
				return url; // No query string, entire URL is the base
			}

			// Only index 0 can reach this point; for example, "?a=1" gives an empty base.
			if (queryIndex <= 0)
			{
				return string.Empty; // URL starts with '?', so base URL is empty
			}

			return url.Substring(0, queryIndex);
		}

		private void UpdatePreview(bool updateRequest = true)
		{
			var baseUrl = GetBaseUrl(_testSuite.RequestUrl);
			// The preview shows the placeholder "(URL)" when there is no base, while the URL
			// pushed to the request below uses the real, possibly empty, base.
			var url = string.IsNullOrWhiteSpace(baseUrl) ? "(URL)" : baseUrl;
			PreviewUrl = TestSuite.BuildUrlWithQueryParams(url, ParamItems.Select(p => (p.Enabled, p.Name, p.Value)));

			// Keep the main URL bar in sync with the table (only when not syncing from suite)
			if (updateRequest && _requestViewModel != null && !_isSyncingFromSuite)
			{
				// Set around the push so the suite's URL-change notice does not re-enter
				// UpdatePreview; the finally block clears it even if the setter throws.
				_isUpdatingRequest = true;
				try
				{
					var builtUrl = TestSuite.BuildUrlWithQueryParams(baseUrl, ParamItems.Select(p => (p.Enabled, p.Name, p.Value)));
					_requestViewModel.RequestUrl = builtUrl;
				}
				finally
				{
					_isUpdatingRequest = false;
				}
			}
		}

		private List<(bool enabled, string name, string value)> GetMutableQueryParams()
		{
			// Only the concrete TestSuite exposes the list that SyncModelFromItems rewrites; with
			// any other ITestSuite, each call to it throws InvalidOperationException.
			if (_testSuite is TestSuite concrete)
			{
				return concrete.QueryParams;
			}

			throw new InvalidOperationException("Expected TestSuite concrete type.");
		}
	}
}
