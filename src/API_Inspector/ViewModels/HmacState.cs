/*
 * Holds the HMAC tool's inputs as bindable properties; each setter goes through Prism's
 * SetProperty, which stores the value and raises PropertyChanged only when it differs from the
 * current one.
 */
using Prism.Mvvm;

namespace API_Inspector.ViewModels;

public sealed class HmacState : BindableBase
{
    /// <summary>
    /// Starts on HmacSha256, while the two format fields below start at their enum's zero value.
    /// </summary>
    private HmacAlgorithm _algorithm = HmacAlgorithm.HmacSha256;
    private KeyFormat _keyFormat;
    private OutputFormat _outputFormat;

    private string _secretKey = string.Empty;
    private string _message = string.Empty;
    private string _messageTemplate = string.Empty;

    public HmacAlgorithm Algorithm
    {
        get => _algorithm;
        set => SetProperty(ref _algorithm, value);
    }

    public KeyFormat KeyFormat
    {
        get => _keyFormat;
        set => SetProperty(ref _keyFormat, value);
    }

    public OutputFormat OutputFormat
    {
        get => _outputFormat;
        set => SetProperty(ref _outputFormat, value);
    }

    public string SecretKey
    {
        get => _secretKey;
        // Null is stored as an empty string, so the string getters never return null.
        set => SetProperty(ref _secretKey, value ?? string.Empty);
    }

    public string Message
    {
        get => _message;
        set => SetProperty(ref _message, value ?? string.Empty);
    }

    public string MessageTemplate
    {
        get => _messageTemplate;
        set => SetProperty(ref _messageTemplate, value ?? string.Empty);
    }
}
