/*
 * Shows a modal, branded message dialog and returns the result tied to the button the user
 * clicked. Each public Show overload picks an owner and position, and sets the message text, icon
 * and buttons before blocking in ShowDialog. Error dialogs, and any dialog given an exception,
 * build a redacted diagnostics text, show it in a details section and write the error to the
 * application log. When such a dialog has no exception, a short call stack is captured first.
 * Buttons are built in code: result buttons go in the right panel, and Error and Warning dialogs
 * also get a Copy Message button on the left. Clicking a result button stores its result and
 * closes the window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Threading;
using Boost.App.Core.Logging;
using Boost.App.Core.Services;
using MaterialDesignThemes.Wpf;

namespace Boost.App.UI.Windows
{
    public partial class BoostMessageBox : BrandWindow
    {
        /// <summary>
        /// Holds the redacted diagnostics text. It stays empty unless ConfigureDiagnostics ran, and
        /// when it is set, Copy Message copies it instead of the plain message.
        /// </summary>
        private string _detailsContent = string.Empty;
        /// <summary>
        /// The raw message, which Copy Message falls back to when no diagnostics were built.
        /// </summary>
        private string _messageContent = string.Empty;
        /// <summary>
        /// Set by ConfigureContent and read by both button builders to decide on the Copy Message
        /// button, so content must be configured before buttons are created.
        /// </summary>
        private BoostMessageBoxType _messageType;

        #region 初期化とウィンドウ設定

        /// <summary>
        /// Private, so instances are only created through the static Show overloads.
        /// </summary>
        private BoostMessageBox()
        {
            InitializeComponent();
        }

        /// <summary>
        /// If the window closes without Button_Click running, this keeps the enum's default value,
        /// and that is what Show returns.
        /// </summary>
        private BoostMessageBoxResult Result { get; set; }

        private void SetFocusToDefaultButton()
        {
            // Queued at Loaded priority so the focus call runs once ShowDialog has loaded the
            // window and the buttons just added to the panel are in place. It is called from the
            // button builders, before ShowDialog starts.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
            {
                // 右ボタングループを取得
                var rightGroup = ButtonPanel.Children.OfType<StackPanel>().FirstOrDefault(p => p.Name == "RightButtonPanel");

                if (rightGroup != null)
                {
                    // デフォルトボタンにフォーカスを設定
                    var defaultButton = rightGroup.Children.OfType<System.Windows.Controls.Button>().FirstOrDefault(b => b.IsDefault);
                    // Focuses the first button marked IsDefault. AddButton sets that flag only on
                    // primary buttons.
                    defaultButton?.Focus();
                }
            }));
        }
        #endregion

        #region 静的ファクトリーメソッド
        /// <summary>
        /// BoostMessageBoxを表示します
        /// </summary>
        /// <param name="message">表示するメッセージ</param>
        /// <param name="title">ウィンドウのタイトル</param>
        /// <param name="messageType">メッセージの種類</param>
        /// <param name="buttons">表示するボタン</param>
        /// <param name="owner">親ウィンドウ</param>
        /// <param name="exception">エラーログに記録する例外（省略時はエラーメッセージのみ記録）</param>
        /// <returns>ユーザーが選択した結果</returns>
        public static BoostMessageBoxResult Show(
            string message,
            string title = "Message",
            BoostMessageBoxType messageType = BoostMessageBoxType.Information,
            BoostMessageBoxButtons buttons = BoostMessageBoxButtons.OK,
            Window? owner = null,
            Exception? exception = null)
        {
            // The stack is captured here in Show so the caller's frames are still on it. It is
            // taken only when the dialog will log and no exception is supplied, because an
            // exception already carries its own stack trace.
            var callSite = ShouldLog(messageType, exception) && exception == null ? CaptureCallSite() : null;
            var messageBox = new BoostMessageBox();
            ConfigureOwnerAndPosition(messageBox, owner);
            messageBox.SetupMessageBox(message, title, messageType, buttons, exception, callSite);
            // Blocks until the window closes. Result is then read from the closed instance.
            messageBox.ShowDialog();
            return messageBox.Result;
        }

        private static void ConfigureOwnerAndPosition(BoostMessageBox messageBox, Window? owner)
        {
            // An explicit owner wins. Otherwise DialogOwner.Resolve supplies one, which may be
            // null.
            messageBox.Owner = owner ?? DialogOwner.Resolve();
            if (messageBox.Owner != null)
            {
                messageBox.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                // With no owner, the dialog is set to center on screen and then placed on the
                // launch monitor by WindowPositionManager.
                messageBox.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                WindowPositionManager.CenterOnLaunchMonitor(messageBox);
            }
        }

        /// <summary>
        /// カスタムボタンでBoostMessageBoxを表示します
        /// </summary>
        /// <param name="message">表示するメッセージ</param>
        /// <param name="title">ウィンドウのタイトル</param>
        /// <param name="messageType">メッセージの種類</param>
        /// <param name="customButtons">カスタムボタンの定義（ボタンテキストとBoostMessageBoxResultのマッピング）</param>
        /// <param name="owner">親ウィンドウ</param>
        /// <param name="exception">エラーログに記録する例外（省略時はエラーメッセージのみ記録）</param>
        /// <returns>ユーザーが選択した結果</returns>
        public static BoostMessageBoxResult Show(
            string message,
            string title,
            BoostMessageBoxType messageType,
            Dictionary<BoostMessageBoxResult, string> customButtons,
            Window? owner = null,
            Exception? exception = null)
        {
            // Rejected before any window is created, so an empty set can never produce a dialog
            // with no way to close it through a result button.
            if (customButtons == null || customButtons.Count == 0)
            {
                throw new ArgumentException("Custom buttons dictionary cannot be null or empty.", nameof(customButtons));
            }

            // Uses the same rule as the other overload. The call site is captured only when
            // logging will happen without an exception.
            var callSite = ShouldLog(messageType, exception) && exception == null ? CaptureCallSite() : null;
            var messageBox = new BoostMessageBox();
            ConfigureOwnerAndPosition(messageBox, owner);
            messageBox.SetupMessageBox(message, title, messageType, customButtons, exception, callSite);
            messageBox.ShowDialog();
            return messageBox.Result;
        }

        #endregion

        #region プライベートメソッド
        /// <summary>
        /// BoostMessageBoxのセットアップを行います
        /// </summary>
        private void SetupMessageBox(string message, string title, BoostMessageBoxType messageType, BoostMessageBoxButtons buttons, Exception? exception = null, string? callSite = null)
        {
            // Content is configured first because CreateButtons reads _messageType, which
            // ConfigureContent assigns.
            ConfigureContent(message, title, messageType, exception, callSite);
            // ボタンを作成
            CreateButtons(buttons);
        }

        /// <summary>
        /// BoostMessageBoxのセットアップを行います（カスタムボタン版）
        /// </summary>
        private void SetupMessageBox(string message, string title, BoostMessageBoxType messageType, Dictionary<BoostMessageBoxResult, string> customButtons, Exception? exception = null, string? callSite = null)
        {
            // Same order as the standard overload, for the same reason.
            ConfigureContent(message, title, messageType, exception, callSite);
            // カスタムボタンを作成
            CreateCustomButtons(customButtons);
        }

        /// <summary>
        /// ダイアログのコンテンツを設定します
        /// </summary>
        private void ConfigureContent(string message, string title, BoostMessageBoxType messageType, Exception? exception = null, string? callSite = null)
        {
            // メッセージとタイトルを設定
            MessageTextBlock.Text = message;
            // The title appears both in the in-window text block and as the Window's own Title.
            TitleTextBlock.Text = title;
            Title = title;
            _messageContent = message;
            _messageType = messageType;

            // アイコンを設定
            SetMessageTypeIcon(messageType);

            // エラー関連ダイアログは編集可能な詳細を表示し、エラーログにも記録する。
            if (ShouldLog(messageType, exception))
            {
                // ShouldLog is true for the Error type or for any supplied exception. A Warning
                // dialog with an exception therefore still shows details and writes to the log.
                ConfigureDiagnostics(message, title, exception, callSite);
            }
        }

        /// <summary>
        /// An exception alone is enough to trigger logging, whatever the message type.
        /// </summary>
        private static bool ShouldLog(BoostMessageBoxType messageType, Exception? exception)
            => messageType == BoostMessageBoxType.Error || exception != null;

        /// <summary>
        /// 詳細情報とエラーログ記録を構成します
        /// </summary>
        /// <param name="message">表示メッセージ</param>
        /// <param name="title">ダイアログのタイトル</param>
        /// <param name="exception">記録する例外</param>
        /// <param name="callSite">発生元のスタック抜粋（例外が無いときに記録する）</param>
        private void ConfigureDiagnostics(string message, string title, Exception? exception, string? callSite)
        {
            var diagnostics = new StringBuilder();
            // Reports the version of the assembly that contains this dialog class.
            diagnostics.AppendLine($"Boost {Assembly.GetExecutingAssembly().GetName().Version}");
            // Uses local time, not UTC.
            diagnostics.AppendLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            diagnostics.AppendLine();
            diagnostics.AppendLine(message);

            // Exception.ToString includes the type, the message, the stack trace and any inner
            // exceptions. The captured call site is used only when no exception is present.
            if (exception != null)
            {
                diagnostics.AppendLine();
                diagnostics.AppendLine(exception.ToString());
            }
            else if (!string.IsNullOrEmpty(callSite))
            {
                diagnostics.AppendLine();
                diagnostics.AppendLine("Raised at:");
                diagnostics.AppendLine(callSite);
            }

            // The redacted text is both displayed and kept for Copy Message, so the copied text
            // matches what the user sees. TrimEnd drops the newline left by the last AppendLine.
            _detailsContent = LogRedactor.Redact(diagnostics.ToString().TrimEnd());
            DetailsTextBox.Text = _detailsContent;

            // The log entry is built separately from the raw message, not from the redacted
            // display text. The exception goes to AppLog.Error as its own argument, so it is not
            // embedded in the message string.
            var logMessage = message;
            if (exception == null && !string.IsNullOrEmpty(callSite))
            {
                logMessage += Environment.NewLine + "Raised at:" + Environment.NewLine + callSite;
            }
            AppLog.Error($"[Dialog: {title}] {logMessage}", exception);

            // The text depends on whether the log is initialized, and it shows the log path only
            // when there is one.
            LogPathTextBlock.Text = AppLog.IsInitialized
                ? $"Error written to the log at {AppLog.FilePath}"
                : "No log file is available for this error.";
            // The details section becomes visible only on this path, so non-logging dialogs never
            // show it.
            DetailsSection.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// 現在の呼び出し位置からメッセージボックスの発生元を特定できる最小限のスタック情報を取得します
        /// </summary>
        private static string? CaptureCallSite()
        {
            try
            {
                // StackTrace(1, true) skips CaptureCallSite's own frame and asks for file and line
                // information. Frames declared in BoostMessageBox, such as Show, are dropped, and
                // at most the next 8 frames are kept.
                var frames = new StackTrace(1, true).GetFrames()
                    .Where(f => f.GetMethod()?.DeclaringType != typeof(BoostMessageBox))
                    .Take(8)
                    .Select(f =>
                    {
                        var method = f.GetMethod();
                        // A file and line are added only when the frame has a file name. The path
                        // is cut down to the bare file name, for example "in Foo.cs:42".
                        var line = f.GetFileName() != null
                            ? $" in {System.IO.Path.GetFileName(f.GetFileName())}:{f.GetFileLineNumber()}"
                            : string.Empty;
                        return $"   at {method?.DeclaringType?.FullName}.{method?.Name}{line}";
                    })
                    .ToList();
                // Returns null rather than an empty string when no frames remain, so
                // ConfigureDiagnostics then leaves out the "Raised at:" block.
                return frames.Count == 0 ? null : string.Join(Environment.NewLine, frames);
            }
            catch (Exception)
            {
                // Any failure while walking the stack yields null, so the dialog still opens, just
                // without a call site.
                return null;
            }
        }

        /// <summary>
        /// メッセージタイプに応じたアイコン・色のマッピング。
        /// </summary>
        private static readonly Dictionary<BoostMessageBoxType, (PackIconKind Kind, Color Color)> MessageTypeStyles = new()
        {
            { BoostMessageBoxType.Information, (PackIconKind.Information, Color.FromRgb(0x33, 0x93, 0xdf)) },
            { BoostMessageBoxType.Warning, (PackIconKind.Alert, Color.FromRgb(0xff, 0xc1, 0x07)) },
            { BoostMessageBoxType.Error, (PackIconKind.AlertCircle, Color.FromRgb(0xdc, 0x35, 0x45)) },
            { BoostMessageBoxType.Question, (PackIconKind.QuestionMarkCircle, Color.FromRgb(0x33, 0x93, 0xdf)) },
            { BoostMessageBoxType.Success, (PackIconKind.Check, Color.FromRgb(0x28, 0xa7, 0x45)) }
        };

        /// <summary>
        /// メッセージタイプに応じたアイコンを設定します
        /// </summary>
        private void SetMessageTypeIcon(BoostMessageBoxType messageType)
        {
            // A type missing from MessageTypeStyles leaves the icon exactly as the XAML defines
            // it.
            if (!MessageTypeStyles.TryGetValue(messageType, out var style))
            {
                return;
            }

            MessageIcon.Kind = style.Kind;
            // A new brush is created from the mapped color on each call.
            MessageIcon.Foreground = new SolidColorBrush(style.Color);
        }

        /// <summary>
        /// ボタンを作成します
        /// </summary>
        private void CreateButtons(BoostMessageBoxButtons buttons)
        {
            // 左右のボタングループを取得
            var leftGroup = ButtonPanel.Children.OfType<StackPanel>().FirstOrDefault(p => p.Name == "LeftButtonPanel");
            // Both panels are looked up by Name among ButtonPanel's StackPanel children. If a
            // panel is missing, the buttons meant for it are silently skipped.
            var rightGroup = ButtonPanel.Children.OfType<StackPanel>().FirstOrDefault(p => p.Name == "RightButtonPanel");

            // Both panels are cleared so they hold only the buttons created below.
            leftGroup?.Children.Clear();
            rightGroup?.Children.Clear();

            // Error / Warning ダイアログには常に Copy Message ボタンを追加
            if (_messageType == BoostMessageBoxType.Error || _messageType == BoostMessageBoxType.Warning)
            {
                // Copy Message is added to the left panel before any result buttons are added to
                // the right.
                AddCopyMessageButton();
            }

            // ボタンタイプに応じてボタンを追加
            var buttonConfigs = buttons switch
            {
                BoostMessageBoxButtons.OK => new[] { ("OK", BoostMessageBoxResult.OK, true) },
                BoostMessageBoxButtons.OKCancel => new[] { ("Cancel", BoostMessageBoxResult.Cancel, false), ("OK", BoostMessageBoxResult.OK, true) },
                BoostMessageBoxButtons.YesNo => new[] { ("No", BoostMessageBoxResult.No, false), ("Yes", BoostMessageBoxResult.Yes, true) },
                BoostMessageBoxButtons.YesNoCancel => new[] { ("Cancel", BoostMessageBoxResult.Cancel, false), ("No", BoostMessageBoxResult.No, false), ("Yes", BoostMessageBoxResult.Yes, true) },
                BoostMessageBoxButtons.RetryCancel => new[] { ("Cancel", BoostMessageBoxResult.Cancel, false), ("Retry", BoostMessageBoxResult.Retry, true) },
                BoostMessageBoxButtons.ExitReturn => new[] { ("Never Mind", BoostMessageBoxResult.Cancel, false), ("Exit", BoostMessageBoxResult.OK, true) },
                BoostMessageBoxButtons.ContinueReturn => new[] { ("Never Mind", BoostMessageBoxResult.Cancel, false), ("Continue", BoostMessageBoxResult.OK, true) },
                _ => new[] { ("OK", BoostMessageBoxResult.OK, true) }
            };

            // Each tuple is (label, result, isPrimary). In every set the primary entry comes last,
            // so it is added last, and it is the only one marked default. Unknown enum values fall
            // back to a single OK button. ExitReturn and ContinueReturn reuse the OK and Cancel
            // results, so callers distinguish them only through the button set they asked for.
            foreach (var (text, result, isPrimary) in buttonConfigs)
            {
                AddButton(text, result, isPrimary);
            }

            // Focus is queued after all buttons are added, so the default button exists when the
            // queued action runs.
            SetFocusToDefaultButton();
        }

        /// <summary>
        /// カスタムボタンを作成します
        /// </summary>
        private void CreateCustomButtons(Dictionary<BoostMessageBoxResult, string> customButtons)
        {
            // 左右のボタングループを取得
            var leftGroup = ButtonPanel.Children.OfType<StackPanel>().FirstOrDefault(p => p.Name == "LeftButtonPanel");
            var rightGroup = ButtonPanel.Children.OfType<StackPanel>().FirstOrDefault(p => p.Name == "RightButtonPanel");

            leftGroup?.Children.Clear();
            rightGroup?.Children.Clear();

            // Error / Warning ダイアログには常に Copy Message ボタンを追加
            if (_messageType == BoostMessageBoxType.Error || _messageType == BoostMessageBoxType.Warning)
            {
                AddCopyMessageButton();
            }

            // カスタムボタンを逆順で追加
            var reversedCustomButtons = customButtons.Reverse().ToList();
            // The entries are walked in reverse of the dictionary's enumeration order, so the last
            // entry is added first and becomes the single primary, default button. For example,
            // {Cancel: "Keep", OK: "Discard"} yields "Discard" first as primary and default, then
            // "Keep" with an outline style and IsCancel set.
            var isFirstButton = true; // 最後の要素が最初に追加されるので、それを最初とする

            foreach (var kvp in reversedCustomButtons)
            {
                // 最後のボタン（実際には最初に処理されるボタン）をプライマリーに設定
                AddButton(kvp.Value, kvp.Key, isFirstButton);
                // Only the first button processed is primary, and every later one gets the outline
                // style.
                isFirstButton = false;
            }

            SetFocusToDefaultButton();
        }

        /// <summary>
        /// Copy Messageボタンを左側に追加します
        /// </summary>
        private void AddCopyMessageButton()
        {
            // 左側のパネルを取得
            var leftGroup = ButtonPanel.Children.OfType<StackPanel>().FirstOrDefault(p => p.Name == "LeftButtonPanel");
            // With no left panel, no Copy Message button is shown and the dialog still works.
            if (leftGroup == null)
            {
                return;
            }

            // FindResource throws if the "Brand.Button.Outline" style is not found in the
            // resources in scope. The string Tag does not match Button_Click's result test, and
            // this button uses its own handler.
            var button = new System.Windows.Controls.Button
            {
                Content = "Copy Message",
                Tag = "CopyMessage",
                Style = (Style)FindResource("Brand.Button.Outline"),
                Margin = new Thickness(5),
                HorizontalAlignment = HorizontalAlignment.Left
            };

            button.Click += CopyMessageButton_Click;
            leftGroup.Children.Add(button);
        }

        /// <summary>
        /// Copy Messageボタンのクリックハンドラ
        /// </summary>
        private void CopyMessageButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Copies the diagnostics when they were built, and otherwise the raw message, for
                // example for a Warning with no exception. If the clipboard call throws, the
                // exception is caught and the button stays unchanged.
                Clipboard.SetText(string.IsNullOrEmpty(_detailsContent) ? _messageContent : _detailsContent);

                if (sender is System.Windows.Controls.Button copyButton)
                {
                    var originalContent = copyButton.Content;
                    // Shows confirmation and disables the button, so it cannot be clicked again
                    // until the timer restores it.
                    copyButton.Content = "✓ Copied";
                    copyButton.IsEnabled = false;

                    // A DispatcherTimer raises Tick on the UI thread, so the handler can change
                    // the button directly.
                    var timer = new System.Windows.Threading.DispatcherTimer
                    {
                        Interval = TimeSpan.FromSeconds(1.5)
                    };

                    timer.Tick += (_, _) =>
                    {
                        // Stopping first makes the restore run only once, 1.5 seconds after the
                        // click.
                        timer.Stop();
                        copyButton.Content = originalContent;
                        copyButton.IsEnabled = true;
                    };

                    timer.Start();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// ボタンを追加します
        /// </summary>
        private void AddButton(string text, BoostMessageBoxResult result, bool isPrimary)
        {
            // 右側のパネルを取得
            var rightGroup = ButtonPanel.Children.OfType<StackPanel>().FirstOrDefault(p => p.Name == "RightButtonPanel");
            // Without the right panel no result button is added, so the dialog can then only be
            // closed through the window itself.
            if (rightGroup == null)
            {
                return;
            }

            // The result is stored in Tag and read back in Button_Click. Primary buttons get the
            // Primary style and all others get the Outline style.
            var button = new System.Windows.Controls.Button
            {
                Content = text,
                Tag = result,
                Style = isPrimary ? (Style)FindResource("Brand.Button.Primary") : (Style)FindResource("Brand.Button.Outline"),
                MinWidth = 100,
                Margin = new Thickness(5)
            };

            // プライマリーボタンをデフォルトに設定
            if (isPrimary)
            {
                // IsDefault lets Enter activate this button and is what SetFocusToDefaultButton
                // searches for.
                button.IsDefault = true;
            }

            // Cancelボタンの場合は対応する標準キー動作を自動設定
            if (result == BoostMessageBoxResult.Cancel)
            {
                // IsCancel lets Escape activate this button. Dictionary keys are unique, so a
                // custom set has at most one Cancel button.
                button.IsCancel = true;
            }

            // Every result button shares this handler, which tells them apart only through Tag.
            button.Click += Button_Click;

            rightGroup.Children.Add(button);
        }

        /// <summary>
        /// ボタンクリックイベントハンドラ
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Only buttons whose Tag is a BoostMessageBoxResult act here. Other senders are
            // ignored.
            if (sender is System.Windows.Controls.Button button && button.Tag is BoostMessageBoxResult result)
            {
                Result = result;
                // Setting DialogResult ends the modal loop in ShowDialog. Show returns Result
                // rather than the dialog's boolean result, so every result button reports its own
                // result.
                DialogResult = true;
                Close();
            }
        }
        #endregion
    }
}
