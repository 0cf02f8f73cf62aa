using System.Windows;
using Prism.Commands;
using Prism.Mvvm;

namespace API_Inspector.ViewModels
{
    /// <summary>
    /// The HMAC generator: every change of the settings in State recomputes Result through
    /// HmacEngine; a key in a bad format gives a failed result with its error.
    /// </summary>
    public class HmacViewModel : BindableBase
    {
        private readonly HmacEngine _engine = new();
        private HmacResult _result;

        public HmacViewModel()
        {
            CopySignatureCommand = new DelegateCommand(CopySignature);
            State.PropertyChanged += (_, _) => Result = _engine.Compute(State);
            _result = _engine.Compute(State);
        }

        public HmacState State { get; } = new();

        public IEnumerable<HmacAlgorithm> Algorithms => Enum.GetValues<HmacAlgorithm>();
        public IEnumerable<KeyFormat> KeyFormats => Enum.GetValues<KeyFormat>();
        public IEnumerable<OutputFormat> OutputFormats => Enum.GetValues<OutputFormat>();

        public HmacResult Result
        {
            get => _result;
            private set => SetProperty(ref _result, value);
        }

        public DelegateCommand CopySignatureCommand { get; }

        private void CopySignature()
        {
            if (!string.IsNullOrEmpty(Result.Signature))
                Clipboard.SetText(Result.Signature);
        }
    }
}
