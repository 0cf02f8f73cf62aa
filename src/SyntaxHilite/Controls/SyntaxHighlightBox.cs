/*
 * Displays text in a WPF RichTextBox with JSON coloring, a dotted underline at the first parse
 * error, and a line-number gutter drawn by an adorner. The Text dependency property and the
 * document are kept in step in both directions. Setting Text rebuilds the whole FlowDocument from
 * JsonTokenizer tokens. User edits are read back as plain text in a Background-priority dispatcher
 * callback and then highlighted again. The shared _isUpdating flag stops each direction from
 * setting off the other. The gutter width becomes the left Padding so text starts to its right,
 * and default colors are derived from Background and Foreground whenever a brush property is null.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using API_Inspector.Properties;

namespace SyntaxHilite.Controls
{
    public class SyntaxHighlightBox : RichTextBox
    {
        /// <summary>
        /// Text holds the plain-text content. It binds two-way by default, so edits typed into the
        /// box flow back to a bound source, and OnTextChanged rebuilds the document whenever the
        /// value is set from outside.
        /// </summary>
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register(
                nameof(Text),
                typeof(string),
                typeof(SyntaxHighlightBox),
                new FrameworkPropertyMetadata(
                    string.Empty,
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    OnTextChanged));

        /// <summary>
        /// The six Json brush properties default to null, and a null brush makes GetBrushForToken
        /// or CreateErrorTextDecorations pick a theme-derived color. Their changes are handled in
        /// OnPropertyChanged rather than by per-property callbacks.
        /// </summary>
        public static readonly DependencyProperty JsonKeyBrushProperty =
            DependencyProperty.Register(nameof(JsonKeyBrush), typeof(Brush), typeof(SyntaxHighlightBox), new PropertyMetadata(null));

        public static readonly DependencyProperty JsonStringBrushProperty =
            DependencyProperty.Register(nameof(JsonStringBrush), typeof(Brush), typeof(SyntaxHighlightBox), new PropertyMetadata(null));

        public static readonly DependencyProperty JsonNumberBrushProperty =
            DependencyProperty.Register(nameof(JsonNumberBrush), typeof(Brush), typeof(SyntaxHighlightBox), new PropertyMetadata(null));

        public static readonly DependencyProperty JsonKeywordBrushProperty =
            DependencyProperty.Register(nameof(JsonKeywordBrush), typeof(Brush), typeof(SyntaxHighlightBox), new PropertyMetadata(null));

        public static readonly DependencyProperty JsonPunctuationBrushProperty =
            DependencyProperty.Register(nameof(JsonPunctuationBrush), typeof(Brush), typeof(SyntaxHighlightBox), new PropertyMetadata(null));

        public static readonly DependencyProperty JsonErrorUnderlineBrushProperty =
            DependencyProperty.Register(nameof(JsonErrorUnderlineBrush), typeof(Brush), typeof(SyntaxHighlightBox), new PropertyMetadata(null));

        /// <summary>
        /// With Highlight off, the text is kept but drawn in a single foreground color and the
        /// parse-error underline is skipped. Toggling it causes a full rebuild through
        /// OnHighlightPropertyChanged.
        /// </summary>
        public static readonly DependencyProperty HighlightProperty =
            DependencyProperty.Register(
                nameof(Highlight),
                typeof(bool),
                typeof(SyntaxHighlightBox),
                new PropertyMetadata(true, OnHighlightPropertyChanged));

        /// <summary>
        /// Every line-number property shares OnLineNumberVisualPropertyChanged, which recomputes
        /// the left padding and redraws the gutter without rebuilding the document.
        /// </summary>
        public static readonly DependencyProperty ShowLineNumbersProperty =
            DependencyProperty.Register(
                nameof(ShowLineNumbers),
                typeof(bool),
                typeof(SyntaxHighlightBox),
                new PropertyMetadata(true, OnLineNumberVisualPropertyChanged));

        public static readonly DependencyProperty LineNumberBrushProperty =
            DependencyProperty.Register(
                nameof(LineNumberBrush),
                typeof(Brush),
                typeof(SyntaxHighlightBox),
                new PropertyMetadata(null, OnLineNumberVisualPropertyChanged));

        public static readonly DependencyProperty LineNumberBackgroundBrushProperty =
            DependencyProperty.Register(
                nameof(LineNumberBackgroundBrush),
                typeof(Brush),
                typeof(SyntaxHighlightBox),
                new PropertyMetadata(null, OnLineNumberVisualPropertyChanged));

        public static readonly DependencyProperty LineNumberSeparatorBrushProperty =
            DependencyProperty.Register(
                nameof(LineNumberSeparatorBrush),
                typeof(Brush),
                typeof(SyntaxHighlightBox),
                new PropertyMetadata(null, OnLineNumberVisualPropertyChanged));

        public static readonly DependencyProperty HighlightCurrentLineNumberProperty =
            DependencyProperty.Register(
                nameof(HighlightCurrentLineNumber),
                typeof(bool),
                typeof(SyntaxHighlightBox),
                new PropertyMetadata(true, OnLineNumberVisualPropertyChanged));

        public static readonly DependencyProperty CurrentLineNumberBrushProperty =
            DependencyProperty.Register(
                nameof(CurrentLineNumberBrush),
                typeof(Brush),
                typeof(SyntaxHighlightBox),
                new PropertyMetadata(null, OnLineNumberVisualPropertyChanged));

        public static readonly DependencyProperty CurrentLineNumberBackgroundBrushProperty =
            DependencyProperty.Register(
                nameof(CurrentLineNumberBackgroundBrush),
                typeof(Brush),
                typeof(SyntaxHighlightBox),
                new PropertyMetadata(null, OnLineNumberVisualPropertyChanged));

        /// <summary>
        /// Reentrancy guard that is true while the document is being rebuilt or while Text is being
        /// written back after an edit. The change handlers return early while it is set, so the two
        /// directions do not feed each other.
        /// </summary>
        [SuppressMessage("Usage", "CA2227:Collection properties should be read only", Justification = "<Pending>")]
        private bool _isUpdating;

        /// <summary>
        /// The template's ScrollViewer, looked up once on load. Its ScrollChanged event redraws the
        /// gutter so the numbers follow the scrolled text.
        /// </summary>
        [SuppressMessage("Usage", "CA2227:Collection properties should be read only", Justification = "<Pending>")]
        private ScrollViewer? _scrollViewer;

        /// <summary>
        /// Null until the control is loaded and an adorner layer exists, and reset to null on
        /// unload. InvalidateLineNumberVisual does nothing while it is null.
        /// </summary>
        private LineNumberAdorner? _lineNumberAdorner;

        public string? Text
        {
            get => (string?)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        public Brush? JsonKeyBrush
        {
            get => (Brush?)GetValue(JsonKeyBrushProperty);
            set => SetValue(JsonKeyBrushProperty, value);
        }

        public Brush? JsonStringBrush
        {
            get => (Brush?)GetValue(JsonStringBrushProperty);
            set => SetValue(JsonStringBrushProperty, value);
        }

        public Brush? JsonNumberBrush
        {
            get => (Brush?)GetValue(JsonNumberBrushProperty);
            set => SetValue(JsonNumberBrushProperty, value);
        }

        public Brush? JsonKeywordBrush
        {
            get => (Brush?)GetValue(JsonKeywordBrushProperty);
            set => SetValue(JsonKeywordBrushProperty, value);
        }

        public Brush? JsonPunctuationBrush
        {
            get => (Brush?)GetValue(JsonPunctuationBrushProperty);
            set => SetValue(JsonPunctuationBrushProperty, value);
        }

        public Brush? JsonErrorUnderlineBrush
        {
            get => (Brush?)GetValue(JsonErrorUnderlineBrushProperty);
            set => SetValue(JsonErrorUnderlineBrushProperty, value);
        }

        public bool Highlight
        {
            get => (bool)GetValue(HighlightProperty);
            set => SetValue(HighlightProperty, value);
        }

        public bool ShowLineNumbers
        {
            get => (bool)GetValue(ShowLineNumbersProperty);
            set => SetValue(ShowLineNumbersProperty, value);
        }

        public Brush? LineNumberBrush
        {
            get => (Brush?)GetValue(LineNumberBrushProperty);
            set => SetValue(LineNumberBrushProperty, value);
        }

        public Brush? LineNumberBackgroundBrush
        {
            get => (Brush?)GetValue(LineNumberBackgroundBrushProperty);
            set => SetValue(LineNumberBackgroundBrushProperty, value);
        }

        public Brush? LineNumberSeparatorBrush
        {
            get => (Brush?)GetValue(LineNumberSeparatorBrushProperty);
            set => SetValue(LineNumberSeparatorBrushProperty, value);
        }

        public bool HighlightCurrentLineNumber
        {
            get => (bool)GetValue(HighlightCurrentLineNumberProperty);
            set => SetValue(HighlightCurrentLineNumberProperty, value);
        }

        public Brush? CurrentLineNumberBrush
        {
            get => (Brush?)GetValue(CurrentLineNumberBrushProperty);
            set => SetValue(CurrentLineNumberBrushProperty, value);
        }

        public Brush? CurrentLineNumberBackgroundBrush
        {
            get => (Brush?)GetValue(CurrentLineNumberBackgroundBrushProperty);
            set => SetValue(CurrentLineNumberBackgroundBrushProperty, value);
        }

        public SyntaxHighlightBox()
        {
            // Line numbers are measured and drawn with this same typeface and size through
            // CreateLineNumberText, so the gutter follows a later FontFamily or FontSize change on
            // the next padding update.
            FontFamily = new FontFamily("Cascadia Code, Consolas, Courier New");
            FontSize = 13;
            AcceptsReturn = true;
            AcceptsTab = true;
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;

            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
            // Resizing and caret moves can change which rows are visible and which number is
            // current, so both only redraw the gutter.
            SizeChanged += (_, _) => InvalidateLineNumberVisual();
            TextChanged += OnRichTextChanged;
            SelectionChanged += (_, _) => InvalidateLineNumberVisual();
            // Reserves gutter space before the first layout. With empty Text, CountLines returns
            // 1, which still sizes the gutter for two digits.
            UpdateGutterPadding(Text ?? string.Empty);
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);

            // Background and Foreground feed the default token colors through IsDarkTheme,
            // GetForegroundColor and GetBackgroundColor, so changing them or any Json brush
            // rebuilds the colored document.
            if (ReferenceEquals(e.Property, Control.BackgroundProperty) ||
                ReferenceEquals(e.Property, Control.ForegroundProperty) ||
                ReferenceEquals(e.Property, JsonKeyBrushProperty) ||
                ReferenceEquals(e.Property, JsonStringBrushProperty) ||
                ReferenceEquals(e.Property, JsonNumberBrushProperty) ||
                ReferenceEquals(e.Property, JsonKeywordBrushProperty) ||
                ReferenceEquals(e.Property, JsonPunctuationBrushProperty) ||
                ReferenceEquals(e.Property, JsonErrorUnderlineBrushProperty))
            {
                RefreshThemeAwareVisuals(reapplyHighlighting: true);
            }
            else if (
                ReferenceEquals(e.Property, LineNumberBrushProperty) ||
                ReferenceEquals(e.Property, LineNumberBackgroundBrushProperty) ||
                ReferenceEquals(e.Property, LineNumberSeparatorBrushProperty) ||
                ReferenceEquals(e.Property, CurrentLineNumberBrushProperty) ||
                ReferenceEquals(e.Property, CurrentLineNumberBackgroundBrushProperty))
            {
                // Line-number brushes only affect the gutter, so changing them skips the document
                // rebuild.
                RefreshThemeAwareVisuals(reapplyHighlighting: false);
            }
        }

        private void OnLoaded(object? sender, RoutedEventArgs e)
        {
            // The ScrollViewer and the adorner layer are looked up here, once the control is in a
            // visual tree. The adorner is attached before the refresh so the refresh's
            // invalidation reaches it.
            HookScrollViewer();
            AttachLineNumberAdorner();
            RefreshThemeAwareVisuals(reapplyHighlighting: true);
        }

        private void OnUnloaded(object? sender, RoutedEventArgs e)
        {
            // Removes the adorner so that a reloaded control attaches a fresh one. The
            // ScrollChanged hook and the _scrollViewer field are left in place.
            DetachLineNumberAdorner();
        }

        private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Skips values written back by OnRichTextChanged, which rebuilds the document itself.
            // This way an edit is highlighted once rather than twice.
            if (d is not SyntaxHighlightBox box || box._isUpdating)
            {
                return;
            }

            box.ApplyHighlighting(e.NewValue as string ?? string.Empty);
        }

        private static void OnHighlightPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not SyntaxHighlightBox box || box._isUpdating)
            {
                return;
            }

            box.ApplyHighlighting(box.Text ?? string.Empty);
            // The rebuild changes the line layout, so the gutter is refreshed now and again from a
            // later dispatcher callback.
            box.RefreshLineNumberVisualAfterLayout();
        }

        private static void OnLineNumberVisualPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not SyntaxHighlightBox box)
            {
                return;
            }

            // A hidden gutter gives zero padding. A shown gutter needs a width for the current
            // line count before it is redrawn.
            box.UpdateGutterPadding(box.Text ?? string.Empty);
            box.InvalidateLineNumberVisual();
        }

        private void OnRichTextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isUpdating)
            {
                return;
            }

            // Deferred to Background priority, below input, so a burst of keystrokes is processed
            // before the rebuild. Each queued callback re-reads the whole document rather than
            // using the event's change list.
            Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
            {
                // Checked again because a rebuild may have started between the moment the callback
                // was queued and the moment it runs.
                if (_isUpdating)
                {
                    return;
                }

                _isUpdating = true;
                try
                {
                    var plainText = GetPlainText();
                    // SetCurrentValue updates Text without replacing a binding on it.
                    // OnTextChanged sees _isUpdating and returns, so the ApplyHighlighting call
                    // below is the only rebuild.
                    SetCurrentValue(TextProperty, plainText);
                    ApplyHighlighting(plainText);
                }
                finally
                {
                    _isUpdating = false;
                }
            });
        }

        /// <summary>
        /// Returns an empty string for null or empty input. The "\r\n" pair is replaced before a
        /// lone '\r'; in the other order, "a\r\nb" would become "a\n\nb" and gain a line.
        /// </summary>
        private static string NormalizeLineEndings(string? text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }

            return text.Replace("\r\n", "\n").Replace('\r', '\n');
        }

        /// <summary>
        /// Counts line feeds after normalizing, plus one. For example, "a\r\nb\n" becomes "a\nb\n"
        /// and gives 3, while null or empty text gives 1 so the gutter always shows at least one
        /// line.
        /// </summary>
        private static int CountLines(string? text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return 1;
            }

            var normalizedText = NormalizeLineEndings(text);
            var lineCount = 1;

            for (var i = 0; i < normalizedText.Length; i++)
            {
                if (normalizedText[i] == '\n')
                {
                    lineCount++;
                }
            }

            return lineCount;
        }

        /// <summary>
        /// Replaces the whole document on every call, so any formatting in the old document is
        /// lost. The steps are: remember the caret offset, build one zero-margin Paragraph of Runs,
        /// assign Document, underline the parse error, resize the gutter, restore the caret and
        /// redraw. _isUpdating is held throughout, so change notifications caused by the rebuild
        /// are ignored.
        /// </summary>
        private void ApplyHighlighting(string text)
        {
            _isUpdating = true;
            try
            {
                // The caret is captured as a character count because a TextPointer belongs to a
                // single document and cannot be carried into the new one.
                var caretOffset = GetCaretOffset();

                var doc = new FlowDocument();
                var paragraph = new Paragraph
                {
                    Margin = new Thickness(0)
                };

                if (Highlight)
                {
                    // Each token's Value is added with the brush for its Kind, so the document
                    // text is the token values joined in order.
                    foreach (var token in JsonTokenizer.Tokenize(text))
                    {
                        AddTextRun(paragraph, token.Value, GetBrushForToken(token.Kind));
                    }
                }
                else
                {
                    // Unhighlighted text uses Foreground, or a theme default when Foreground is
                    // null.
                    AddTextRun(paragraph, text, Foreground ?? CreateBrush(GetForegroundColor()));
                }

                doc.Blocks.Add(paragraph);
                Document = doc;

                // The error range is resolved only after Document is assigned, because
                // ApplyErrorHighlight maps offsets against the new document.
                if (Highlight && TryGetJsonErrorRange(text, out var errorStart, out var errorLength))
                {
                    ApplyErrorHighlight(errorStart, errorLength);
                }

                UpdateGutterPadding(text);
                RestoreCaretOffset(caretOffset);
                InvalidateLineNumberVisual();
            }
            finally
            {
                _isUpdating = false;
            }
        }

        /// <summary>
        /// Turns multi-line text into Runs separated by LineBreak elements, and empty segments
        /// produce no Run. For example, "a\r\n\nb" splits into "a", "", "b" and adds Run a,
        /// LineBreak, LineBreak, Run b. AdvanceTextPointerByCharacters counts the element
        /// boundaries around these LineBreaks when it maps offsets.
        /// </summary>
        private static void AddTextRun(Paragraph paragraph, string text, Brush foreground)
        {
            if (text.Contains('\n') || text.Contains('\r'))
            {
                var lines = NormalizeLineEndings(text).Split('\n');

                for (var i = 0; i < lines.Length; i++)
                {
                    if (i > 0)
                    {
                        paragraph.Inlines.Add(new LineBreak());
                    }

                    if (!string.IsNullOrEmpty(lines[i]))
                    {
                        var run = new Run(lines[i])
                        {
                            Foreground = foreground
                        };
                        paragraph.Inlines.Add(run);
                    }
                }

                return;
            }

            var inline = new Run(text)
            {
                Foreground = foreground
            };

            paragraph.Inlines.Add(inline);
        }

        /// <summary>
        /// Called on each adorner render. It paints the gutter background and a one-pixel separator
        /// at the gutter's right edge, clips to the gutter, and then walks the document's layout
        /// lines from the top, numbering each row that has a finite position near the visible area.
        /// </summary>
        private void DrawLineNumberGutter(DrawingContext drawingContext)
        {
            if (!ShowLineNumbers)
            {
                return;
            }

            var text = Text ?? string.Empty;
            var gutterWidth = GetGutterWidth(text);
            if (gutterWidth <= 0)
            {
                return;
            }

            var gutterBackgroundBrush = GetLineNumberBackgroundBrush();
            var separatorBrush = GetLineNumberSeparatorBrush();
            var lineNumberBrush = GetLineNumberBrush();
            var currentLineNumberBrush = GetCurrentLineNumberBrush();
            var currentLineBackgroundBrush = GetCurrentLineNumberBackgroundBrush();
            drawingContext.DrawRectangle(gutterBackgroundBrush, null, new Rect(0, 0, gutterWidth, ActualHeight));
            // Drawing at the gutter width minus 0.5 places the one-pixel line inside the gutter's
            // last pixel column.
            drawingContext.DrawLine(new Pen(separatorBrush, 1), new Point(gutterWidth - 0.5, 0), new Point(gutterWidth - 0.5, ActualHeight));

            // The clip keeps wide numbers out of the text area. The matching Pop at the end of the
            // method removes it.
            drawingContext.PushClip(new RectangleGeometry(new Rect(0, 0, gutterWidth, ActualHeight)));

            var currentLineNumber = GetCurrentCaretLineNumber();
            var lineCount = CountLines(text);
            var lineStart = Document.ContentStart.GetLineStartPosition(0) ?? Document.ContentStart;
            // Steps one layout line at a time with GetLineStartPosition(1). The loop stops after
            // CountLines numbers or when no further line exists.
            for (var lineNumber = 1; lineNumber <= lineCount && lineStart != null; lineStart = lineStart.GetLineStartPosition(1), lineNumber++)
            {
                var rect = lineStart.GetCharacterRect(LogicalDirection.Forward);
                // Rows without a finite Top are skipped but still counted, so the numbers after
                // them keep their values.
                if (double.IsNaN(rect.Top) || double.IsInfinity(rect.Top))
                {
                    continue;
                }

                // Rows entirely above or below the view are skipped. The 20-pixel margin keeps
                // partly visible rows at the edges numbered.
                if (rect.Bottom < -20 || rect.Top > ActualHeight + 20)
                {
                    continue;
                }

                var isCurrentLine = HighlightCurrentLineNumber && lineNumber == currentLineNumber;
                var renderBrush = isCurrentLine ? currentLineNumberBrush : lineNumberBrush;
                var formatted = CreateLineNumberText((lineNumber).ToString(CultureInfo.InvariantCulture), renderBrush);
                if (isCurrentLine)
                {
                    // The highlight row is at least as tall as the number text and at least one
                    // pixel high. It stops one pixel short of the gutter width so it does not
                    // cover the separator.
                    var rowHeight = Math.Max(formatted.Height, Math.Max(1, rect.Height));
                    drawingContext.DrawRectangle(currentLineBackgroundBrush, null, new Rect(0, rect.Top, gutterWidth - 1, rowHeight));
                }

                // Right-aligns the number 8 pixels left of the separator and never closer than 2
                // pixels to the left edge. For example, with a gutter width of 40 and a number 14
                // wide, left is 18.
                var left = Math.Max(2, gutterWidth - formatted.Width - 8);
                drawingContext.DrawText(formatted, new Point(left, rect.Top));
            }

            drawingContext.Pop();
        }

        /// <summary>
        /// Uses the matching Json brush property when it is set. Otherwise keys, strings, numbers
        /// and keywords get a fixed color picked by IsDarkTheme. Punctuation defaults to the
        /// foreground pulled toward the background: white on RGB(32,32,32) at 0.35 gives about 177
        /// per channel. Any other kind uses Foreground.
        /// </summary>
        private Brush GetBrushForToken(JsonTokenKind kind)
        {
            var isDarkTheme = IsDarkTheme();
            var foreground = GetForegroundColor();
            var background = GetBackgroundColor();

            return kind switch
            {
                JsonTokenKind.Key => JsonKeyBrush ?? CreateBrush(isDarkTheme
                    ? Color.FromRgb(156, 220, 254)
                    : Color.FromRgb(4, 81, 165)),
                JsonTokenKind.String => JsonStringBrush ?? CreateBrush(isDarkTheme
                    ? Color.FromRgb(206, 145, 120)
                    : Color.FromRgb(163, 21, 21)),
                JsonTokenKind.Number => JsonNumberBrush ?? CreateBrush(isDarkTheme
                    ? Color.FromRgb(181, 206, 168)
                    : Color.FromRgb(9, 134, 88)),
                JsonTokenKind.Keyword => JsonKeywordBrush ?? CreateBrush(isDarkTheme
                    ? Color.FromRgb(86, 156, 214)
                    : Color.FromRgb(0, 0, 255)),
                JsonTokenKind.Punctuation => JsonPunctuationBrush ?? CreateBrush(BlendColors(foreground, background, isDarkTheme ? 0.35 : 0.2)),
                _ => Foreground ?? CreateBrush(foreground)
            };
        }

        /// <summary>
        /// Returns false for blank text or text that JsonDocument parses. When parsing fails, it
        /// maps the exception's position to a character offset and narrows the result to one
        /// character to underline.
        /// </summary>
        private bool TryGetJsonErrorRange(string text, out int start, out int length)
        {
            start = 0;
            length = 0;

            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            try
            {
                JsonDocument.Parse(text).Dispose();
                return false;
            }
            catch (JsonException ex)
            {
                // JsonException.LineNumber and BytePositionInLine are reported by .NET's JSON parser as
                // 0-based UTF-8 byte coordinates. Convert those back to a 0-based UTF-16 char offset and
                // then collapse the token to one character so ApplyPropertyValue has a valid non-empty range.
                var lineNumber = (int)(ex.LineNumber ?? 0);
                var bytePositionInLine = (int)(ex.BytePositionInLine ?? 0);

                start = GetCharOffsetFromLineAndUtf8BytePosition(text, lineNumber, bytePositionInLine);

                // A position at or past the end is clamped to the last character, which keeps the
                // indexing below in range.
                if (start >= text.Length && text.Length > 0)
                {
                    start = text.Length - 1;
                }

                // Steps back off whitespace so the underline lands on a visible character.
                while (start > 0 && char.IsWhiteSpace(text[start]))
                {
                    start--;
                }

                var lineStart = start;
                while (lineStart > 0 && text[lineStart - 1] != '\n' && text[lineStart - 1] != '\r')
                {
                    lineStart--;
                }

                // Checks whether only whitespace comes before start on its line.
                var isFirstTokenOnLine = true;
                for (var i = lineStart; i < start; i++)
                {
                    if (!char.IsWhiteSpace(text[i]))
                    {
                        isFirstTokenOnLine = false;
                        break;
                    }
                }

                // When the error token starts its line, underline the last token before it instead.
                if (isFirstTokenOnLine && start > 0)
                {
                    // In "{\n\"a\": 1\n\"b\": 2}", with start on the quote that opens the third
                    // line, start steps back over the '\n' to the 1 that ends the second line,
                    // which is where the missing comma belongs.
                    start--;
                    while (start > 0 && char.IsWhiteSpace(text[start]))
                    {
                        start--;
                    }
                }

                // Always one character, because only a position is known, not the length of the
                // token.
                length = text.Length > 0 ? 1 : 0;
                return length > 0;
            }
        }

        [SuppressMessage("Design", "MA0051:Method is too long", Justification = "<Pending>")]
        [SuppressMessage("Maintainability", "CA1502:Avoid excessive complexity", Justification = "<Pending>")]
        private static int GetCharOffsetFromLineAndUtf8BytePosition(string text, int lineNumber, int bytePositionInLine)
        {
            // Negative inputs are treated as zero.
            lineNumber = Math.Max(0, lineNumber);
            bytePositionInLine = Math.Max(0, bytePositionInLine);

            var index = 0;
            var currentLineNumber = 0;

            while (index < text.Length && currentLineNumber < lineNumber)
            {
                if (text[index] == '\r')
                {
                    index++;
                    if (index < text.Length && text[index] == '\n')
                    {
                        index++;
                    }
                    currentLineNumber++;
                }
                else if (text[index] == '\n')
                {
                    index++;
                    currentLineNumber++;
                }
                else
                {
                    index++;
                }
            }

            var lineStart = index;
            var lineEnd = lineStart;
            while (lineEnd < text.Length && text[lineEnd] != '\r' && text[lineEnd] != '\n')
            {
                lineEnd++;
            }

            var currentByte = 0;
            var offset = lineStart;

            while (offset < lineEnd)
            {
                int byteCount;
                // A surrogate pair always encodes a code point above 0xFFFF, so it counts four
                // bytes and advances two chars. A lone surrogate falls to the else branch and
                // counts three.
                if (offset + 1 < lineEnd && char.IsSurrogatePair(text[offset], text[offset + 1]))
                {
                    var codePoint = char.ConvertToUtf32(text[offset], text[offset + 1]);
                    byteCount = codePoint <= 0x7F ? 1 : codePoint <= 0x7FF ? 2 : codePoint <= 0xFFFF ? 3 : 4;

                    // The strict greater-than means a position pointing exactly at the first byte
                    // of a character selects that character.
                    if (currentByte + byteCount > bytePositionInLine)
                    {
                        break;
                    }

                    currentByte += byteCount;
                    offset += 2;
                }
                else
                {
                    var codePoint = text[offset];
                    byteCount = codePoint <= 0x7F ? 1 : codePoint <= 0x7FF ? 2 : 3;

                    if (currentByte + byteCount > bytePositionInLine)
                    {
                        break;
                    }

                    currentByte += byteCount;
                    offset++;
                }
            }

            return Math.Min(offset, text.Length);
        }

        /// <summary>
        /// Takes plain-text offsets and maps them with AdvanceTextPointerByCharacters. An empty or
        /// reversed range is ignored.
        /// </summary>
        private void ApplyErrorHighlight(int start, int length)
        {
            if (length <= 0)
            {
                return;
            }

            var tokenStart = GetTextPointerAtCharOffset(start);
            var tokenEnd = GetTextPointerAtCharOffset(start + length);

            if (tokenStart == null || tokenEnd == null || tokenStart.CompareTo(tokenEnd) >= 0)
            {
                return;
            }

            var range = new TextRange(tokenStart, tokenEnd);
            range.ApplyPropertyValue(Inline.TextDecorationsProperty, CreateErrorTextDecorations());
        }

        [SuppressMessage("Design", "MA0051:Method is too long", Justification = "<Pending>")]
        private TextDecorationCollection CreateErrorTextDecorations()
        {
            // When JsonErrorUnderlineBrush is null, a fixed color is used regardless of theme.
            var underlineBrush = JsonErrorUnderlineBrush ?? CreateBrush(Color.FromRgb(209, 52, 56));
            // A dotted 1.5-pixel pen with round caps, drawn 2 pixels below the underline position.
            // Pixel units keep the thickness and offset independent of font size.
            var underline = new TextDecoration
            {
                Location = TextDecorationLocation.Underline,
                Pen = new Pen(underlineBrush, 1.5)
                {
                    DashStyle = new DashStyle(new[] { 1.0, 1.0 }, 0),
                    StartLineCap = PenLineCap.Round,
                    EndLineCap = PenLineCap.Round
                },
                PenThicknessUnit = TextDecorationUnit.Pixel,
                PenOffset = 2,
                PenOffsetUnit = TextDecorationUnit.Pixel
            };

            return [underline];
        }

        private TextPointer? GetTextPointerAtCharOffset(int offset)
        {
            // Negative offsets are clamped to the start of the document.
            offset = Math.Max(0, offset);

            return AdvanceTextPointerByCharacters(Document.ContentStart, offset);
        }

        /// <summary>
        /// Maps a plain-text character offset to a TextPointer. Text runs count by their length.
        /// Each element boundary between two siblings where one is a LineBreak (closing Run, then
        /// opening LineBreak, or the reverse) counts as one character, which matches the LineBreak
        /// layout built by AddTextRun. A boundary between two Runs counts as none. An offset past
        /// the end returns ContentEnd.
        /// </summary>
        [SuppressMessage("Design", "MA0051:Method is too long", Justification = "<Pending>")]
        private TextPointer AdvanceTextPointerByCharacters(TextPointer startPointer, int characterCount)
        {
            if (characterCount <= 0)
            {
                return startPointer;
            }

            var current = startPointer;
            var remaining = characterCount;

            while (current != null && remaining > 0)
            {
                // Text counts one per character, and element edges are handled in the next branch.
                // Other contexts, such as element starts or embedded objects, count nothing and
                // the pointer just moves on.
                var pointerContext = current.GetPointerContext(LogicalDirection.Forward);
                if (pointerContext == TextPointerContext.Text)
                {
                    var textRunLength = current.GetTextRunLength(LogicalDirection.Forward);
                    if (remaining <= textRunLength)
                    {
                        // An offset that ends inside a run, or exactly at its end, returns a
                        // position within that run.
                        return current.GetPositionAtOffset(remaining, LogicalDirection.Forward) ?? current;
                    }

                    remaining -= textRunLength;
                }
                else if (pointerContext == TextPointerContext.ElementEnd)
                {
                    // Only a closing tag directly followed by an opening tag is counted, and only
                    // when one of the two is a LineBreak; a single Paragraph wraps all inlines, so
                    // adjacent Runs on one line add nothing.
                    var nextContext = current.GetNextContextPosition(LogicalDirection.Forward);
                    if (nextContext != null && nextContext.GetPointerContext(LogicalDirection.Forward) == TextPointerContext.ElementStart
                        && (current.GetAdjacentElement(LogicalDirection.Forward) is LineBreak || nextContext.GetAdjacentElement(LogicalDirection.Forward) is LineBreak))
                    {
                        // When this boundary is the last character to skip, the result is placed
                        // just past the following element's opening tag rather than between the
                        // two elements.
                        if (remaining == 1)
                        {
                            return nextContext.GetNextContextPosition(LogicalDirection.Forward) ?? nextContext;
                        }

                        remaining--;
                    }
                }

                current = current.GetNextContextPosition(LogicalDirection.Forward);
            }

            // Characters left over mean the offset was beyond the content, so ContentEnd is
            // returned. A null pointer also falls back to ContentEnd.
            return remaining > 0 ? Document.ContentEnd : current ?? Document.ContentEnd;
        }

        /// <summary>
        /// The gutter padding and redraw always happen. The rebuild is skipped when it was not
        /// asked for or while one is already running, which prevents recursion if a property
        /// changes during ApplyHighlighting.
        /// </summary>
        private void RefreshThemeAwareVisuals(bool reapplyHighlighting)
        {
            UpdateGutterPadding(Text ?? string.Empty);
            InvalidateLineNumberVisual();

            if (!reapplyHighlighting || _isUpdating)
            {
                return;
            }

            ApplyHighlighting(Text ?? string.Empty);
        }

        private bool IsDarkTheme()
        {
            // Weighs a solid Background's channels into a brightness score, and a score below 140
            // counts as dark. RGB(32,32,32) scores 32 and is dark, while white scores 255 and is
            // light. Any other or null Background falls back to the application's
            // IsSystemDarkTheme setting.
            if (Background is SolidColorBrush brush)
            {
                var color = brush.Color;
                return ((0.299 * color.R) + (0.587 * color.G) + (0.114 * color.B)) < 140;
            }

            return Settings.Default.IsSystemDarkTheme;
        }

        private Color GetBackgroundColor()
        {
            if (Background is SolidColorBrush brush)
            {
                return brush.Color;
            }

            // Backgrounds that are not a SolidColorBrush, including null, fall back to a fixed
            // dark or white color chosen by IsDarkTheme.
            return IsDarkTheme() ? Color.FromRgb(32, 32, 32) : Colors.White;
        }

        private Color GetForegroundColor()
        {
            if (Foreground is SolidColorBrush brush)
            {
                return brush.Color;
            }

            return IsDarkTheme() ? Colors.White : Color.FromRgb(31, 31, 31);
        }

        private Brush GetLineNumberBackgroundBrush()
        {
            // Gutter shades blend the background a small fraction toward the foreground, so the
            // gutter stays close to the editor color, and dark themes use larger fractions. For
            // example, black text on white at 0.04 gives 245 per channel.
            return LineNumberBackgroundBrush ?? CreateBrush(BlendColors(GetBackgroundColor(), GetForegroundColor(), IsDarkTheme() ? 0.08 : 0.04));
        }

        private Brush GetLineNumberSeparatorBrush()
        {
            return LineNumberSeparatorBrush ?? CreateBrush(BlendColors(GetBackgroundColor(), GetForegroundColor(), IsDarkTheme() ? 0.18 : 0.12));
        }

        private Brush GetLineNumberBrush()
        {
            // Line numbers blend the other way, from foreground toward background, so they are
            // dimmer than the text. Black on white at 0.35 gives about 89 per channel.
            return LineNumberBrush ?? CreateBrush(BlendColors(GetForegroundColor(), GetBackgroundColor(), IsDarkTheme() ? 0.45 : 0.35));
        }

        private Brush GetCurrentLineNumberBrush()
        {
            // The current number falls back to the full text color so it stands out from the
            // dimmed numbers.
            return CurrentLineNumberBrush ?? Foreground ?? CreateBrush(GetForegroundColor());
        }

        private Brush GetCurrentLineNumberBackgroundBrush()
        {
            return CurrentLineNumberBackgroundBrush ?? CreateBrush(BlendColors(GetBackgroundColor(), GetForegroundColor(), IsDarkTheme() ? 0.14 : 0.08));
        }

        private static Color BlendColors(Color baseColor, Color overlayColor, double amount)
        {
            // Interpolates each channel linearly, alpha included. After clamping, an amount of 0
            // returns baseColor and 1 returns overlayColor, and since both ends are bytes the
            // rounded result stays within 0–255.
            amount = Math.Max(0, Math.Min(1, amount));

            return Color.FromArgb(
                (byte)Math.Round(baseColor.A + ((overlayColor.A - baseColor.A) * amount)),
                (byte)Math.Round(baseColor.R + ((overlayColor.R - baseColor.R) * amount)),
                (byte)Math.Round(baseColor.G + ((overlayColor.G - baseColor.G) * amount)),
                (byte)Math.Round(baseColor.B + ((overlayColor.B - baseColor.B) * amount)));
        }

        private static SolidColorBrush CreateBrush(Color color)
        {
            var brush = new SolidColorBrush(color);
            // A frozen brush is immutable and can be shared by every Run that uses it.
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Reads the text back from the document and removes one trailing "\r\n" or "\n", so a
        /// paragraph-end line ending does not build up in Text across edits.
        /// </summary>
        private string GetPlainText()
        {
            var range = new TextRange(Document.ContentStart, Document.ContentEnd);
            var text = range.Text;

            if (text.EndsWith("\r\n"))
            {
                return text.Substring(0, text.Length - 2);
            }

            return text.EndsWith("\n")
                   ? text.Substring(0, text.Length - 1)
                   : text;
        }

        /// <summary>
        /// Measures the caret as the length of the text from the document start to the caret. Any
        /// exception gives 0, which puts the caret at the start when it is restored.
        /// </summary>
        private int GetCaretOffset()
        {
            try
            {
                var range = new TextRange(Document.ContentStart, CaretPosition);
                return range.Text.Length;
            }
            catch
            {
                return 0;
            }
        }

        private void RestoreCaretOffset(int offset)
        {
            // Failures are swallowed so restoring the caret cannot abort a rebuild. The caret then
            // stays wherever assigning the new document left it.
            try
            {
                var pointer = AdvanceTextPointerByCharacters(Document.ContentStart, offset);

                if (pointer != null)
                {
                    CaretPosition = pointer;
                }
                else
                {
                    CaretPosition = Document.ContentEnd;
                }
            }
            catch
            {
                // Ignore
            }
        }

        private void HookScrollViewer()
        {
            // Guarded by the field so repeated loads add only one ScrollChanged handler.
            if (_scrollViewer != null)
            {
                return;
            }

            _scrollViewer = FindDescendant<ScrollViewer>(this);
            if (_scrollViewer != null)
            {
                _scrollViewer.ScrollChanged += (_, _) => InvalidateLineNumberVisual();
            }
        }

        [SuppressMessage("Design", "MA0051:Method is too long", Justification = "<Pending>")]
        private void AttachLineNumberAdorner()
        {
            if (_lineNumberAdorner != null)
            {
                return;
            }

            var layer = AdornerLayer.GetAdornerLayer(this);
            // When no adorner layer is found, no gutter is drawn, but its padding is still
            // reserved.
            if (layer == null)
            {
                return;
            }

            _lineNumberAdorner = new LineNumberAdorner(this);
            layer.Add(_lineNumberAdorner);
        }

        private void DetachLineNumberAdorner()
        {
            if (_lineNumberAdorner == null)
            {
                return;
            }

            var layer = AdornerLayer.GetAdornerLayer(this);
            layer?.Remove(_lineNumberAdorner);
            // Clearing the field lets the next load attach a new adorner.
            _lineNumberAdorner = null;
        }

        private void InvalidateLineNumberVisual()
        {
            _lineNumberAdorner?.InvalidateVisual();
        }

        private void RefreshLineNumberVisualAfterLayout()
        {
            InvalidateLineNumberVisual();
            // The second update runs from a Render-priority dispatcher callback, recomputing
            // padding for the current Text and redrawing once that queued work is reached.
            Dispatcher.BeginInvoke(DispatcherPriority.Render, () =>
            {
                UpdateGutterPadding(Text ?? string.Empty);
                InvalidateLineNumberVisual();
            });
        }

        /// <summary>
        /// Searches depth-first, testing each child before its own subtree, and returns the first
        /// match or null.
        /// </summary>
        private static T? FindDescendant<T>(DependencyObject root) where T : DependencyObject
        {
            var childCount = VisualTreeHelper.GetChildrenCount(root);
            for (var index = 0; index < childCount; index++)
            {
                var child = VisualTreeHelper.GetChild(root, index);
                if (child is T match)
                {
                    return match;
                }

                var descendant = FindDescendant<T>(child);
                if (descendant != null)
                {
                    return descendant;
                }
            }

            return null;
        }

        private void UpdateGutterPadding(string? text)
        {
            var gutterWidth = ShowLineNumbers ? GetGutterWidth(text) : 0;
            // Only the left padding changes; top, right and bottom keep their current values.
            Padding = new Thickness(gutterWidth, Padding.Top, Padding.Right, Padding.Bottom);
        }

        private double GetGutterWidth(string? text)
        {
            if (!ShowLineNumbers)
            {
                return 0;
            }

            var lineCount = CountLines(text);
            // Sizes for the widest number at the current line count, with at least two digits,
            // plus 16 pixels. For example, 5 lines measures "99" and 1234 lines measures "9999".
            var digitCount = Math.Max(2, lineCount.ToString(CultureInfo.InvariantCulture).Length);
            var formatted = CreateLineNumberText(new string('9', digitCount));
            return formatted.Width + 16;
        }

        /// <summary>
        /// This overload uses the line-number brush and serves measurement in GetGutterWidth, while
        /// drawing uses the overload that takes a brush. Both shape the text with the control's
        /// font and the current DPI scale.
        /// </summary>
        private FormattedText CreateLineNumberText(string value)
        {
            return new FormattedText(
                value,
                CultureInfo.CurrentUICulture,
                FlowDirection,
                new Typeface(FontFamily, FontStyle, FontWeight, FontStretch),
                FontSize,
                GetLineNumberBrush(),
                VisualTreeHelper.GetDpi(this).PixelsPerDip);
        }

        /// <summary>
        /// Counts layout lines from the top until the next line would start after the caret; a
        /// caret on the first line gives 1. Because these are layout lines, a wrapped line counts
        /// once per visual row, the same way DrawLineNumberGutter numbers rows.
        /// </summary>
        private int GetCurrentCaretLineNumber()
        {
            var caret = CaretPosition;
            var currentLineStart = Document.ContentStart.GetLineStartPosition(0) ?? Document.ContentStart;
            var lineNumber = 1;

            while (currentLineStart != null)
            {
                var nextLineStart = currentLineStart.GetLineStartPosition(1);
                if (nextLineStart == null || nextLineStart.CompareTo(caret) > 0)
                {
                    return lineNumber;
                }

                currentLineStart = nextLineStart;
                lineNumber++;
            }

            return 1;
        }

        private FormattedText CreateLineNumberText(string value, Brush brush)
        {
            return new FormattedText(
                value,
                CultureInfo.CurrentUICulture,
                FlowDirection,
                new Typeface(FontFamily, FontStyle, FontWeight, FontStretch),
                FontSize,
                brush,
                VisualTreeHelper.GetDpi(this).PixelsPerDip);
        }

        /// <summary>
        /// Draws on the owner's surface by calling back into the owner, and holds no state besides
        /// that reference.
        /// </summary>
        private sealed class LineNumberAdorner : Adorner
        {
            private readonly SyntaxHighlightBox _owner;

            public LineNumberAdorner(SyntaxHighlightBox owner) : base(owner)
            {
                _owner = owner;
                // Not hit-testable, so clicks and selection over the gutter reach the RichTextBox
                // beneath it.
                IsHitTestVisible = false;
            }

            protected override void OnRender(DrawingContext drawingContext)
            {
                _owner.DrawLineNumberGutter(drawingContext);
            }
        }
    }
}
