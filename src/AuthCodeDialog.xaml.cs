/*
 * Modal dialog that takes an authorization code, checks it with AuthService against the machine
 * code, and reports the outcome through IsAuthorized, ResultAuthCode and DialogResult. Escape and
 * Enter go to the close and verify handlers. Another button opens the authorization URL in a
 * browser.
 */
using System.Windows;
using System.Windows.Input;
using CadConverter.Services;

namespace CadConverter
{
    public partial class AuthCodeDialog : Window
    {
        /// <summary>
        /// Both fields are set only in the constructor; the URL is used only for the browser button
        /// and the machine code only for verification.
        /// </summary>
        private string _authUrl;
        private string _machineCode;
        public bool IsAuthorized { get; private set; } = false;
        public string ResultAuthCode { get; private set; } = string.Empty;

        public AuthCodeDialog(string authUrl, string machineCode, string initialCode = "")
        {
            InitializeComponent();
            _authUrl = authUrl;
            _machineCode = machineCode;
            // Lets the caller prefill the box.
            AuthCodeTextBox.Text = initialCode;
        }

        private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            // The text is copied even on cancel, so ResultAuthCode holds what was typed while
            // IsAuthorized stays false.
            ResultAuthCode = AuthCodeTextBox.Text;
            // Assigning DialogResult closes a window shown with ShowDialog.
            DialogResult = false;
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                CloseBtn_Click(sender, e);
            }
            else if (e.Key == Key.Enter)
            {
                VerifyBtn_Click(sender, e);
            }
        }

        private async void VerifyBtn_Click(object sender, RoutedEventArgs e)
        {
            string code = AuthCodeTextBox.Text;
            // Blank or whitespace input shows a warning and returns without calling the service.
            if (string.IsNullOrWhiteSpace(code))
            {
                ModernMessageBox.Show(this, "请输入授权码", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The button is disabled across the await so it cannot be clicked again mid-request,
            // and finally re-enables it on every path.
            VerifyBtn.IsEnabled = false;
            try
            {
                bool result = await AuthService.VerifyAuthCodeAsync(_machineCode, code);
                if (result)
                {
                    // On success the code is recorded and the dialog closes with true; a false
                    // result only warns and leaves the dialog open for another try.
                    ResultAuthCode = code;
                    IsAuthorized = true;
                    DialogResult = true;
                }
                else
                {
                    ModernMessageBox.Show(this, "授权码无效或已过期", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (System.Exception ex)
            {
                // Exceptions thrown by the verification call are shown with their message, and the
                // dialog stays open.
                ModernMessageBox.Show(this, "验证失败: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                VerifyBtn.IsEnabled = true;
            }
        }

        private void GetAuthCode_Click(object sender, RoutedEventArgs e)
        {
            AuthService.OpenBrowser(_authUrl);
        }
    }
}
