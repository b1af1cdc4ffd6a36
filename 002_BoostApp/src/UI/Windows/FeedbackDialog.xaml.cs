/*
 * Sends feedback, made of a type, a feature, a message and an optional screenshot, through
 * IFeedbackApiClient. The caller supplies the feature list, and the selection starts on the
 * feature the user is in. On success the dialog thanks the user and closes. On failure it shows
 * the error and re-enables Send so the user can retry. The screenshot is of the dialog's Owner
 * window, rendered at that window's DPI, encoded as JPEG and sent as base64.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Boost.App.Core.Interfaces;
using Boost.App.Core.Models;

namespace Boost.App.UI.Windows
{
    /// <summary>
    /// Sends the user's feedback about Boost, or about the feature they are in, with an optional
    /// picture of the window it was opened from.
    /// </summary>
    public partial class FeedbackDialog : BrandWindow
    {
        private static readonly string[] FeedbackTypes = ["Problem", "Suggestion", "Question"];

        private readonly IFeedbackApiClient _feedbackApiClient;

        public FeedbackDialog(IFeedbackApiClient feedbackApiClient, IReadOnlyList<FeatureOption> features, string? currentFeatureCode)
        {
            _feedbackApiClient = feedbackApiClient;
            InitializeComponent();
            TypeComboBox.ItemsSource = FeedbackTypes;
            // Starts on "Problem", the first type.
            TypeComboBox.SelectedIndex = 0;
            FeatureComboBox.ItemsSource = features;
            // The feature the user is in is chosen, whether it is a module or one of its items.
            FeatureComboBox.SelectedItem = features.FirstOrDefault(f => currentFeatureCode != null
                    && (f.SubFeatureCode == currentFeatureCode || (f.SubFeatureCode == null && f.FeatureCode == currentFeatureCode)))
                ?? features.FirstOrDefault();
        }

        /// <summary>
        /// Send is usable only while the message has some non-whitespace text.
        /// </summary>
        private void MessageTextBox_TextChanged(object sender, TextChangedEventArgs e) =>
            SendButton.IsEnabled = !string.IsNullOrWhiteSpace(MessageTextBox.Text);

        private async void SendButton_Click(object sender, RoutedEventArgs e)
        {
            // Null when no feature is selected, and then both feature codes in the request are
            // null.
            var feature = FeatureComboBox.SelectedItem as FeatureOption;
            // A screenshot is attached only when the box is checked and the dialog has an Owner;
            // otherwise the request carries no attachment.
            var request = new FeedbackSubmitRequest
            {
                Type = (string)TypeComboBox.SelectedItem,
                Message = MessageTextBox.Text.Trim(),
                FeatureCode = feature?.FeatureCode!,
                SubFeatureCode = feature?.SubFeatureCode!,
                Attachments = ScreenshotCheckBox.IsChecked == true && Owner is { } owner ? [Screenshot(owner)] : null!,
            };

            // Disabled while the request is in flight, so a second click cannot send the feedback
            // twice.
            SendButton.IsEnabled = false;
            var (success, error, feedbackId) = await _feedbackApiClient.SubmitFeedbackAsync(request);
            if (success)
            {
                // The id is shown only when the server returned one.
                BoostMessageBox.Show(
                    feedbackId is int id ? $"Thank you. Your feedback was sent as ticket {id}." : "Thank you. Your feedback was sent.",
                    "Feedback Sent", BoostMessageBoxType.Success, BoostMessageBoxButtons.OK, this);
                // Setting DialogResult closes the dialog.
                DialogResult = true;
                return;
            }

            // The client's error text is used when present, else a generic message.
            StatusText.Text = error ?? "Your feedback could not be sent.";
            StatusText.SetResourceReference(TextBlock.ForegroundProperty, "Brand.Error.Brush");
            StatusText.Visibility = Visibility.Visible;
            SendButton.IsEnabled = true;
        }

        private static FeedbackAttachmentRequest Screenshot(Window window)
        {
            var dpi = VisualTreeHelper.GetDpi(window);
            // Sizes the bitmap in device pixels. For example, a 1000 by 700 window at 150% scaling
            // gives a 1500 by 1050 bitmap at 144 pixels per inch, so the picture matches the
            // screen.
            var bitmap = new RenderTargetBitmap((int)(window.ActualWidth * dpi.DpiScaleX), (int)(window.ActualHeight * dpi.DpiScaleY),
                dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
            bitmap.Render(window);
            // Encoded as JPEG at quality 85 before base64 encoding.
            var encoder = new JpegBitmapEncoder { QualityLevel = 85 };
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using var stream = new MemoryStream();
            encoder.Save(stream);
            return new FeedbackAttachmentRequest { Base64Data = Convert.ToBase64String(stream.ToArray()), FileName = "boost-window.jpg" };
        }
    }
}
