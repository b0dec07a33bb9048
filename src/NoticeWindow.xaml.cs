/*
 * Three small modal dialogs: a notice or confirmation box, a refresh prompt, and a download
 * progress window. UpdateWindow exposes a cancellation token that is cancelled when the window
 * closes, so work using it stops when the user cancels.
 */
using System;
using System.Windows;

namespace DraleNia {
    public partial class NoticeWindow : Window {
        private NoticeWindow(string title, string message, bool confirm) {
            InitializeComponent();
            Title = title;
            TitleText.Text = title;
            MessageText.Text = message;
            if (confirm) {
                CancelButton.Visibility = Visibility.Visible;
                ConfirmButton.Content = "تأیید";
            }
        }

        private void ConfirmClick(object sender, RoutedEventArgs e) => DialogResult = true;

        /// <summary>
        /// Returns true only when ConfirmClick set DialogResult; any other close gives false or
        /// null, and both become false.
        /// </summary>
        internal static bool Show(Window owner, string title, string message, bool confirm = false) {
            var w = new NoticeWindow(title, message, confirm) { Owner = owner };
            return w.ShowDialog() == true;
        }
    }
    public partial class RefreshWindow : Window {
        public RefreshWindow() => InitializeComponent();
        private void ConfirmClick(object sender, RoutedEventArgs e) => DialogResult = true;
    }
    public partial class UpdateWindow : Window {
        readonly System.Threading.CancellationTokenSource cancellation = new System.Threading.CancellationTokenSource();
        internal System.Threading.CancellationToken Token => cancellation.Token;
        public UpdateWindow() {
            InitializeComponent();
            // Any close, whether from Cancel or the title bar, cancels the token.
            Closing += (_, _) => cancellation.Cancel();
        }
        void CancelClick(object sender, RoutedEventArgs e) => Close();
        internal void SetProgress(long done, long? total) {
            // Drops progress reports that arrive after the window is hidden.
            if (!IsVisible) return;
            // With a positive total, shows a percent capped at 100, so 50 of 200 shows 25.
            // Otherwise it shows megabytes received, so 3145728 shows 3.0.
            if (total is > 0) {
                Progress.IsIndeterminate = false;
                Progress.Value = Math.Min(100, done * 100.0 / total.Value);
                ProgressText.Text = $"در حال دریافت نسخه جدید… {Progress.Value:0}٪";
            } else ProgressText.Text = $"در حال دریافت نسخه جدید… {done / 1048576.0:0.0} مگابایت";
        }
    }

}
