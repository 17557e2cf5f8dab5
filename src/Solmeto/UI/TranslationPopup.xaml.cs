/*
 * Shows the translation of one piece of text in a popup window placed near a screen selection.
 * Loading clamps the window onto the monitor's working area and starts an async pipeline: quota
 * check, translation, usage count and history record, then the UI update dispatched to the
 * window's thread, an optional extended-result fetch and the auto-dismiss countdown. Two
 * cancellation sources are shared: _cts spans the whole window lifetime, and _dismissCts, linked
 * to it, spans only the current countdown. Escape, the close button, an expired countdown and loss
 * of focus while unpinned all end in DismissPopup, which cancels both before closing; OnClosed
 * then disposes them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Solmeto.Services.History;
using Solmeto.Services.Subscription;
using Solmeto.Translation;
using Wpf.Ui.Appearance;
using ManagedCommon;
using FormsScreen = System.Windows.Forms.Screen;

namespace Solmeto.UI
{
    public partial class TranslationPopup : Window
    {
        private readonly string _text;
        private readonly ITranslationService _translationService;
        private readonly ISubscriptionService? _subscriptionService;
        private readonly IHistoryService? _historyService;
        private readonly string _targetLanguage;
        /// <summary>
        /// Cancelled on dismiss and again on close; its token goes to the quota, translation and
        /// extended-fetch calls and, through the linked source, to every countdown.
        /// </summary>
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private string? _translatedText;
        /// <summary>
        /// Set after the quota check from the ExtendedTranslation feature; only decides whether
        /// extended results are fetched.
        /// </summary>
        private bool _isProUser;
        private readonly int _dismissTimeoutSeconds;
        private readonly bool _neverAutoDismiss;
        private readonly bool _autoCopyToClipboard;
        /// <summary>
        /// Vertical position of the selection in the same device-independent units as Top;
        /// ClampToScreen uses it to decide whether the popup sits above the selection.
        /// </summary>
        private readonly double _selectionTop;
        /// <summary>
        /// Once the user has really moved the window, ClampToScreen stops repositioning it, so
        /// later relayouts never pull it back.
        /// </summary>
        private bool _userDragged;
        private bool _isPinned;
        /// <summary>
        /// Null until the first countdown starts, then replaced by a new linked source on every
        /// start.
        /// </summary>
        private CancellationTokenSource? _dismissCts;

        public TranslationPopup(
            string text,
            ITranslationService translationService,
            string targetLanguage,
            ISubscriptionService? subscriptionService,
            IHistoryService? historyService,
            double left,
            double top,
            double selectionTop,
            int dismissTimeoutSeconds = 30,
            bool neverAutoDismiss = false,
            bool autoCopyToClipboard = false)
        {
            _text = text;
            _translationService = translationService;
            _subscriptionService = subscriptionService;
            _historyService = historyService;
            _targetLanguage = targetLanguage;
            _selectionTop = selectionTop;
            // Out-of-range timeouts are pinned to 5 to 60 seconds, e.g. 0 becomes 5 and 120
            // becomes 60; the value is unused when _neverAutoDismiss is true.
            _dismissTimeoutSeconds = Math.Clamp(dismissTimeoutSeconds, 5, 60);
            _neverAutoDismiss = neverAutoDismiss;
            _autoCopyToClipboard = autoCopyToClipboard;
            InitializeComponent();
            SystemThemeWatcher.Watch(this, Wpf.Ui.Controls.WindowBackdropType.None, true);
            Left = left;
            Top = top;
        }

        // ------------------------------------------------------------------
        // Lifecycle
        // ------------------------------------------------------------------

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            ClampToScreen();
            // Fire-and-forget; errors are handled inside.
            _ = RunTranslationAsync(_cts.Token);
        }

        /// <summary>
        /// Lets the user drag the window from any empty area.
        /// </summary>
        private void OnDragMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Don't hijack interactions with child controls (buttons, expanders, grips).
            for (DependencyObject? d = e.OriginalSource as DependencyObject; d != null; d = VisualTreeHelper.GetParent(d))
            {
                if (d is System.Windows.Controls.Primitives.ButtonBase ||
                    d is System.Windows.Controls.Expander ||
                    d is System.Windows.Controls.Primitives.Thumb)
                    return;
            }

            // The position is captured before DragMove, which returns only after the mouse button
            // is released, so a plain click without movement leaves auto-clamping on.
            double left = Left, top = Top;
            DragMove();
            e.Handled = true;

            if (Left != left || Top != top)
                _userDragged = true;
        }

        /// <summary>
        /// Keeps the whole window inside the working area of the monitor under its top-left corner,
        /// and flips it above the selection when the selection is low on screen.
        /// </summary>
        private void ClampToScreen()
        {
            if (_userDragged) return;
            var source = PresentationSource.FromVisual(this);
            // Before the window has a presentation source there is no DPI transform, so nothing is
            // clamped yet.
            if (source?.CompositionTarget == null) return;

            // WorkingArea from System.Windows.Forms is in physical pixels, while
            // Left/Top and ActualWidth/ActualHeight are in device-independent units.
            Matrix toDevice = source.CompositionTarget.TransformToDevice;
            // Scale factors from the device transform, e.g. 1.5 on a 144 DPI display, convert
            // between physical pixels and device-independent units.
            double scaleX = toDevice.M11;
            double scaleY = toDevice.M22;
            // The window position is converted to physical pixels to pick the monitor, e.g. Left
            // 400 at scale 1.5 gives x 600; the working area is then scaled back.
            var work = FormsScreen.FromPoint(new System.Drawing.Point((int)(Left * scaleX), (int)(Top * scaleY))).WorkingArea;
            double workLeft = work.Left / scaleX;
            double workTop = work.Top / scaleY;
            double workRight = work.Right / scaleX;
            double workBottom = work.Bottom / scaleY;

            // Keeps the right edge inside first, then the left edge wins if the window is wider
            // than the area; e.g. area 0 to 1280, width 400, Left 1000 becomes 880.
            Left = Math.Max(workLeft, Math.Min(Left, workRight - ActualWidth));
            // A selection in the lower half puts the popup above it with an 8-unit gap:
            // selectionTop 700 and height 300 give Top 392. Otherwise Top is only pulled up so the
            // bottom edge fits.
            if (_selectionTop > (workTop + workBottom) / 2.0)
                Top = Math.Max(workTop, _selectionTop - ActualHeight - 8);
            else
                Top = Math.Max(workTop, Math.Min(Top, workBottom - ActualHeight));
        }

        // ------------------------------------------------------------------
        // Translation
        // ------------------------------------------------------------------

        [SuppressMessage("Maintainability", "CA1506:Avoid excessive class coupling",
            Justification = "Single async pipeline coordinating quota, translation, history, and UI dispatch.")]
        private async Task RunTranslationAsync(CancellationToken ct)
        {
            try
            {
                // Quota check inside the try so any unexpected exception is caught
                // and Spinner is always hidden.
                if (_subscriptionService != null)
                {
                    // An over-limit user gets the quota result and nothing else: no translation
                    // call, no count, no history and no auto-dismiss countdown.
                    var summary = await _subscriptionService.GetUsageSummaryAsync(ct);
                    if (summary.IsOverLimit)
                    {
                        await Dispatcher.InvokeAsync(() => ShowResult(TranslationResult.QuotaExceeded()));
                        return;
                    }
                }

                _isProUser = _subscriptionService?.HasFeature(Feature.ExtendedTranslation) ?? false;
                // Cancellation from _cts during this call lands in the OperationCanceledException
                // handler, so a dismissed popup never updates its controls.
                TranslationResult result = await _translationService.TranslateAsync(_text, _targetLanguage, ct);

                // Only count actually-delivered translations. Failures (including quota
                // and network errors) don't consume the user's monthly allotment.
                if (result.IsSuccess && _subscriptionService != null)
                {
                    await _subscriptionService.IncrementTranslationCountAsync(ct);
                }

                if (result.IsSuccess && _historyService != null)
                {
                    // Recorded before the result is shown, so an exception from Record goes to the
                    // generic handler and the user sees a failure message instead of the
                    // translation.
                    _historyService.Record(new TranslationHistoryEntry
                    {
                        SourceText = _text,
                        TranslatedText = result.TranslatedText!,
                        SourceLanguage = result.DetectedSourceLanguage,
                        TargetLanguage = result.TargetLanguage,
                        Timestamp = DateTimeOffset.UtcNow,
                    });
                }

                // Awaiting the dispatched ShowResult keeps the extended fetch and the countdown
                // from starting before the basic result is on screen.
                await Dispatcher.InvokeAsync(() => ShowResult(result));

                if (result.IsSuccess && _isProUser)
                {
                    // Extended results (alternatives, examples, definitions) are only
                    // available from the Google Translate provider.
                    if (_translationService is GoogleTransService gts)
                    {
                        // The task is discarded; FetchAndShowExtendedAsync catches its own
                        // exceptions and shares _cts, so closing the popup stops it.
                        _ = FetchAndShowExtendedAsync(gts, ct);
                    }
                }

                if (!_neverAutoDismiss)
                {
                    // Reached for failed translations too, so error popups also close themselves
                    // after the timeout.
                    _ = StartDismissTimerAsync();
                }
            }
            catch (OperationCanceledException)
            {
                // Popup closed before translation finished — no UI update needed.
            }
            catch (Exception ex)
            {
                // Only the exception type is logged; the message reaches the user through the
                // failure result.
                Logger.LogError("TranslationPopup unexpected error: " + ex.GetType().Name);
                await Dispatcher.InvokeAsync(() => ShowResult(TranslationResult.Failure(string.Format(Properties.Resources.Popup_TranslationFailed, ex.Message))));
            }
        }

        [SuppressMessage("Usage", "CA2254:Template should be a static expression",
            Justification = "Per-instance badge string from Properties.Resources.")]
        private void ShowResult(TranslationResult result)
        {
            // The spinner is hidden on every path, success or failure.
            Spinner.Visibility = Visibility.Collapsed;

            // A success with blank text is shown as a failure, using the generic message when
            // ErrorMessage is null.
            if (result.IsSuccess && !string.IsNullOrWhiteSpace(result.TranslatedText))
            {
                // Set only here, so the copy button has nothing to copy until a non-blank
                // translation arrives.
                _translatedText = result.TranslatedText;
                TranslationText.Text = result.TranslatedText;
                TranslationText.Visibility = Visibility.Visible;
                CopyButton.Visibility = Visibility.Visible;

                if (!string.IsNullOrEmpty(result.DetectedSourceLanguage))
                {
                    SourceBadge.Text = string.Format(
                        Properties.Resources.Popup_TranslatedFrom,
                        result.DetectedSourceLanguage);
                    SourceBadge.Visibility = Visibility.Visible;
                }

                if (_autoCopyToClipboard)
                {
                    // Clipboard access can throw when another process holds the clipboard; the
                    // failure is only logged and the popup stays open.
                    try { Clipboard.SetText(result.TranslatedText!); }
                    catch (Exception ex) { Logger.LogError("TranslationPopup auto-copy failed: " + ex.Message); }
                }
            }
            else
            {
                ErrorText.Text = result.ErrorMessage ?? "Translation failed.";
                ErrorText.Visibility = Visibility.Visible;

                // Only offer the upgrade when monetization is enabled.
                if (result.IsQuotaExceeded && ((App)Application.Current).MonetizationEnabled)
                    UpgradeButton.Visibility = Visibility.Visible;
            }

            // Forces a measure so ActualWidth and ActualHeight reflect the new content before
            // ClampToScreen uses them.
            UpdateLayout();
            ClampToScreen();
        }

        [SuppressMessage("Design", "CA1031:Do not catch general exception types",
            Justification = "Extended-fetch failures must be swallowed so the basic translation still displays.")]
        private async Task FetchAndShowExtendedAsync(GoogleTransService gts, CancellationToken ct)
        {
            try
            {
                (System.Collections.Generic.IReadOnlyList<string>? alternatives,
                    System.Collections.Generic.IReadOnlyList<ContextExample>? examples,
                    System.Collections.Generic.IReadOnlyList<Definition>? definitions) = await gts.FetchExtendedAsync(_text, _targetLanguage, ct);

                // All three null means there is nothing to show and no dispatch happens; any
                // non-null list, even an empty one, goes on to ShowExtendedResult, which skips
                // empty sections.
                if (alternatives == null && examples == null && definitions == null)
                    return;

                await Dispatcher.InvokeAsync(() => ShowExtendedResult(alternatives, examples, definitions));
            }
            catch (OperationCanceledException)
            {
                // Popup closed — nothing to update.
            }
            catch (Exception ex)
            {
                Logger.LogError("TranslationPopup extended fetch error: " + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>
        /// Fills one expander per non-empty list, clearing its panel first, and leaves expanders
        /// for null or empty lists untouched.
        /// </summary>
        private void ShowExtendedResult(
            System.Collections.Generic.IReadOnlyList<string>? alternatives,
            System.Collections.Generic.IReadOnlyList<ContextExample>? examples,
            System.Collections.Generic.IReadOnlyList<Definition>? definitions)
        {
            // --- Alternatives ---
            if (alternatives != null && alternatives.Count > 0)
            {
                // The header embeds the count, e.g. three alternatives give the resource text
                // formatted with 3.
                AlternativesHeader.Text = string.Format(Properties.Resources.Popup_AlternativesHeader, alternatives.Count);
                AlternativesPanel.Children.Clear();

                foreach (var alt in alternatives)
                {
                    var rowPanel = new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Margin = new Thickness(0, 2, 0, 0),
                    };

                    var tb = new TextBlock
                    {
                        Text = alt,
                        FontSize = 13,
                        VerticalAlignment = VerticalAlignment.Center,
                        TextWrapping = TextWrapping.Wrap,
                        MaxWidth = 320,
                    };
                    // A resource reference rather than a fixed brush, so the text follows theme
                    // changes.
                    tb.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");

                    // NaN width and height size the button to its content; Tag carries this row's
                    // alternative for the click handler.
                    var copyBtn = new Button
                    {
                        Content = "Copy",
                        FontSize = 11,
                        Padding = new Thickness(6, 2, 6, 2),
                        Margin = new Thickness(6, 0, 0, 0),
                        Width = double.NaN,
                        Height = double.NaN,
                        Tag = alt,
                    };

                    // Reads the text back from Tag, so each button copies only its own
                    // alternative.
                    copyBtn.Click += (_, _) =>
                    {
                        try { Clipboard.SetText((string)copyBtn.Tag); }
                        catch (Exception ex) { Logger.LogError("TranslationPopup alt copy failed: " + ex.Message); }
                    };

                    rowPanel.Children.Add(tb);
                    rowPanel.Children.Add(copyBtn);
                    AlternativesPanel.Children.Add(rowPanel);
                }

                AlternativesExpander.Visibility = Visibility.Visible;
            }

            // --- Examples ---
            if (examples != null && examples.Count > 0)
            {
                ExamplesPanel.Children.Clear();

                foreach (var ex in examples)
                {
                    var sourceTb = new TextBlock
                    {
                        Text = ex.SourceSnippet,
                        FontSize = 12,
                        FontStyle = FontStyles.Italic,
                        TextWrapping = TextWrapping.Wrap,
                        MaxWidth = 360,
                        Margin = new Thickness(0, 4, 0, 0),
                    };
                    sourceTb.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");
                    ExamplesPanel.Children.Add(sourceTb);

                    // The translated line is added only when non-blank, so an example may show
                    // just its source snippet.
                    if (!string.IsNullOrWhiteSpace(ex.TranslatedSnippet))
                    {
                        var translatedTb = new TextBlock
                        {
                            Text = ex.TranslatedSnippet,
                            FontSize = 12,
                            TextWrapping = TextWrapping.Wrap,
                            MaxWidth = 360,
                            Margin = new Thickness(0, 1, 0, 0),
                        };
                        translatedTb.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
                        ExamplesPanel.Children.Add(translatedTb);
                    }
                }

                ExamplesExpander.Visibility = Visibility.Visible;
            }

            // --- Definitions ---
            if (definitions != null && definitions.Count > 0)
            {
                // The target is compared case-insensitively, so "EN" also selects the first
                // header; every other target gets the second one.
                DefinitionsHeader.Text = string.Equals(_targetLanguage, "en", StringComparison.OrdinalIgnoreCase)
                    ? Properties.Resources.Popup_DefinitionsHeader
                    : Properties.Resources.Popup_DefinitionsEnHeader;
                DefinitionsPanel.Children.Clear();

                // Definitions are grouped by runs of equal PartOfSpeech: a heading appears each
                // time the value changes, so noun, noun, verb, noun yields headings noun, verb,
                // noun.
                string? currentPos = null;
                foreach (var def in definitions)
                {
                    if (def.PartOfSpeech != currentPos)
                    {
                        currentPos = def.PartOfSpeech;
                        // A change to a blank part of speech starts a new run without a heading.
                        if (!string.IsNullOrWhiteSpace(currentPos))
                        {
                            var posTb = new TextBlock
                            {
                                Text = currentPos,
                                FontSize = 11,
                                FontWeight = FontWeights.SemiBold,
                                Margin = new Thickness(0, 6, 0, 2),
                            };
                            posTb.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
                            DefinitionsPanel.Children.Add(posTb);
                        }
                    }

                    var defTb = new TextBlock
                    {
                        Text = "• " + def.Text,
                        FontSize = 12,
                        TextWrapping = TextWrapping.Wrap,
                        MaxWidth = 360,
                        Margin = new Thickness(0, 1, 0, 0),
                    };
                    defTb.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");
                    DefinitionsPanel.Children.Add(defTb);
                }

                DefinitionsExpander.Visibility = Visibility.Visible;
            }

            // Re-measure after new content is added, then re-clamp so expanders
            // that grew the element beyond the screen are pulled back in view.
            UpdateLayout();
            ClampToScreen();
        }

        private void UpgradeButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Shell execution opens the page with the system's default handler; a failure is
                // only logged.
                Process.Start(new ProcessStartInfo(Constants.PricingPageUrl) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Logger.LogError("TranslationPopup: failed to open pricing page: " + ex.Message);
            }
        }

        // ------------------------------------------------------------------
        // Copy + dismiss
        // ------------------------------------------------------------------

        private void CopyButton_Click(object sender, RoutedEventArgs e)
        {
            // Null until ShowResult has shown a non-blank translation, so an early click does
            // nothing.
            if (_translatedText == null) return;
            try { Clipboard.SetText(_translatedText); }
            catch (Exception ex) { Logger.LogError("TranslationPopup clipboard copy failed: " + ex.Message); }
        }

        private void OnDeactivated(object? sender, EventArgs e)
        {
            // Losing focus closes the popup unless it is pinned.
            if (!_isPinned)
                DismissPopup();
        }

        private void PinButton_Checked(object sender, RoutedEventArgs e)
        {
            _isPinned = true;
            // Cancels the running countdown; the pin flag also guards a countdown that already
            // elapsed but whose callback has not yet run.
            _dismissCts?.Cancel();
        }

        private void PinButton_Unchecked(object sender, RoutedEventArgs e)
        {
            _isPinned = false;
            // Unpinning starts a fresh full countdown rather than resuming the old one.
            if (!_neverAutoDismiss) _ = StartDismissTimerAsync();
        }

        private async Task StartDismissTimerAsync()
        {
            // The previous countdown is cancelled and disposed so only the newest can dismiss the
            // window; linking to _cts makes closing the window cancel it too.
            _dismissCts?.Cancel();
            _dismissCts?.Dispose();
            _dismissCts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(_dismissTimeoutSeconds), _dismissCts.Token);
                // _isPinned is rechecked on the window's thread because the user may pin between
                // the delay ending and this callback running.
                await Dispatcher.InvokeAsync(() => { if (!_isPinned) DismissPopup(); });
            }
            catch (OperationCanceledException)
            {
                // Window closed or pinned — no action needed.
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) => DismissPopup();

        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
                DismissPopup();
        }

        private void DismissPopup()
        {
            // Unsubscribing first keeps a Deactivated event raised while the window closes from
            // calling DismissPopup again.
            Deactivated -= OnDeactivated;
            _dismissCts?.Cancel();
            _cts.Cancel();   // stop any in-flight translation task
            Close();
        }

        protected override void OnClosed(EventArgs e)
        {
            // _cts is cancelled first: disposing the linked source unlinks it, and its countdown
            // would then run on.
            _cts.Cancel();
            _dismissCts?.Dispose();
            _cts.Dispose();
            base.OnClosed(e);
        }
    }
}
