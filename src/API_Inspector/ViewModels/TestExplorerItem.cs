/*
 * A bindable tree node. Each property setter goes through SetProperty, which raises a change
 * notification only when the value actually changes, so a bound tree updates without extra code.
 * IsFolder and IsTestCase are separate flags. Nothing here keeps the total, passed and failed
 * counts in step with Children, so whoever builds the tree must set them.
 */
using System.Collections.ObjectModel;

using Prism.Mvvm;

namespace API_Inspector.ViewModels;

/// <summary>
/// A node in the test explorer tree: either a folder, a request file or a single test case.
/// </summary>
internal class TestExplorerItem : BindableBase
{
    private TestExplorerStatus _status;
    private string _fileName = string.Empty;
    private string _filePath = string.Empty;
    private string _httpAction = string.Empty;
    private string _errorMessage = string.Empty;
    private bool _isFolder;
    private bool _isTestCase;
    private bool _isExpanded;
    private int _totalTestCount;
    private int _passedTestCount;
    private int _failedTestCount;
    /// <summary>
    /// -1 is the value an item keeps until TestIndex is assigned, and it cannot be mistaken for any
    /// non-negative index.
    /// </summary>
    private int _testIndex = -1;

    public TestExplorerStatus Status
    {
        get => _status;
        set => SetProperty(ref _status, value);
    }

    public string FileName
    {
        get => _fileName;
        set => SetProperty(ref _fileName, value);
    }

    public string FilePath
    {
        get => _filePath;
        set => SetProperty(ref _filePath, value);
    }

    public string HttpAction
    {
        get => _httpAction;
        set => SetProperty(ref _httpAction, value);
    }

    public string ErrorMessage
    {
        get => _errorMessage;
        set => SetProperty(ref _errorMessage, value);
    }

    public bool IsFolder
    {
        get => _isFolder;
        set => SetProperty(ref _isFolder, value);
    }

    public bool IsTestCase
    {
        get => _isTestCase;
        set => SetProperty(ref _isTestCase, value);
    }

    public bool IsExpanded
    {
        get => _isExpanded;
        set => SetProperty(ref _isExpanded, value);
    }

    public int TotalTestCount
    {
        get => _totalTestCount;
        set => SetProperty(ref _totalTestCount, value);
    }

    public int PassedTestCount
    {
        get => _passedTestCount;
        set => SetProperty(ref _passedTestCount, value);
    }

    public int FailedTestCount
    {
        get => _failedTestCount;
        set => SetProperty(ref _failedTestCount, value);
    }

    public int TestIndex
    {
        get => _testIndex;
        set => SetProperty(ref _testIndex, value);
    }

    /// <summary>
    /// Get-only and created once, so bindings always see the same collection instance. Add and
    /// remove children instead of replacing the collection, and the bound tree is notified through
    /// ObservableCollection.
    /// </summary>
    public ObservableCollection<TestExplorerItem> Children { get; } = [];
}
