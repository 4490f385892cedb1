/*
 * Shows a modal message box that closes itself after ten seconds and returns a MessageBoxResult
 * like the standard WPF box. The Show overloads create a window through the private constructor,
 * fill in the message and title, set up the buttons, then block in ShowDialog; the ones that pick
 * a button set by enum also set the icon and translate the result. The constructor starts a timer
 * whose tick closes the window. Button_Click records OK or Cancel in _result before closing, so a
 * window closed by the timer keeps its initial No.
 */
using System;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows;

namespace MelvaVex
{
    /// <summary>
    /// Interaction logic for TimedMessageDialog.xaml
    /// </summary>
    public partial class TimedMessageDialog : Window
    {
        /// <summary>
        /// Fires ten seconds after construction to close the dialog, and is stopped in the Closed
        /// handler.
        /// </summary>
        private DispatcherTimer myTimer;
        /// <summary>
        /// Starts as No, so a dialog closed by the timer or by the window's close box, with no
        /// button clicked, reports No.
        /// </summary>
        private MessageBoxResult _result = MessageBoxResult.No;
        /// <summary>
        /// Private, so windows are only created through Show; the timer starts here, before
        /// ShowDialog, so the ten seconds count from construction rather than from display.
        /// </summary>
        private TimedMessageDialog()
        {
            InitializeComponent();
            UISystem.Style(this);
            Login.Scale(this, gmain);
            this.Loaded += MessageDialog_Loaded;
            myTimer = new DispatcherTimer();
            myTimer.Tick += closeOnTimer;
            // Stopping on Closed covers every way out (button, timer or close box), so the
            // dispatcher does not keep ticking against this window.
            this.Closed += (s, e) => myTimer.Stop();
            myTimer.Interval = new TimeSpan(0, 0, 10);
            myTimer.Start();
        }

        private void closeOnTimer(object sender, EventArgs e)
        {
            this.Close();
        }

        void MessageDialog_Loaded(object sender, RoutedEventArgs e)
        {
            // Measuring against infinite space gives the message's natural unwrapped width, which
            // is then fixed as the text block's width, so a short message keeps the block as
            // narrow as its text.
            if (txtMsg.Text != null)
            {

                Size messageSize = new Size(double.PositiveInfinity, double.PositiveInfinity);
                txtMsg.Measure(messageSize);

                txtMsg.Width = txtMsg.DesiredSize.Width;
            }
        }
        /// <summary>
        /// Maps a MessageBoxType to a button set and icon; ConfirmationCustom goes to the
        /// custom-button overload, whose OK button shows btnText, and any type not listed shows
        /// nothing and returns No.
        /// </summary>
        public static MessageBoxResult Show(string caption, string msg, MessageBoxType type, string btnText = "OK")
        {
            switch (type)
            {
                case MessageBoxType.ConfirmationWithYesNo:
                    return Show("", msg, MessageBoxButton.YesNo, MessageBoxImage.Question);
                case MessageBoxType.ConfirmationCustom:
                    return Show("", msg, btnText);
                case MessageBoxType.ConfirmationWithYesNoCancel:
                    return Show(caption, msg, MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                case MessageBoxType.Information:
                    return Show(caption, msg, MessageBoxButton.OK, MessageBoxImage.Information);
                case MessageBoxType.Error:
                    return Show(caption, msg, MessageBoxButton.OK, MessageBoxImage.Error);
                case MessageBoxType.Warning:
                    return Show(caption, msg, MessageBoxButton.OK, MessageBoxImage.Warning);
                default:
                    return MessageBoxResult.No;
            }
        }
        public static MessageBoxResult Show(string msg, MessageBoxType type)
        {
            return Show("", msg, type);
        }
        public static MessageBoxResult Show(string msg)
        {
            return Show("", msg, MessageBoxButton.OK, MessageBoxImage.None);
        }
        public static MessageBoxResult Show(string caption, string text)
        {
            return Show(caption, text, MessageBoxButton.OK, MessageBoxImage.None);
        }
        public static MessageBoxResult Show(string caption, string text, MessageBoxButton button)
        {
            return Show(caption, text, button, MessageBoxImage.None);
        }
        public static MessageBoxResult Show(string caption, string text, MessageBoxButton button, MessageBoxImage image)
        {
            // Trailing characters below code 32 are stripped, so "Done\r\n" is shown as "Done"; an
            // empty string stays empty.
            while (text.Length > 0 && (int)text[text.Length - 1] < 32)
                text = text.Substring(0, text.Length - 1);

            TimedMessageDialog _messageBox = new TimedMessageDialog()
            {
                txtMsg = { Text = text },
                MessageTitle = { Text = caption }
            };
            // Any exception from assigning Owner is swallowed so the dialog still appears, only
            // without an owner; MainWindow.main is preferred over UserProfile.current.
            try
            {
                if (MainWindow.main != null)
                    _messageBox.Owner = MainWindow.main;
                else
                    if (UserProfile.current != null)
                    _messageBox.Owner = UserProfile.current;
            }
            catch { }

            _messageBox.SetSize();
            SetVisibilityOfButtons(_messageBox, button);
            SetImageOfMessageBox(_messageBox, image);
            // Blocks until a button, the close box or the timer closes the window, so _result is
            // final when it is read below.
            _messageBox.ShowDialog();

            // The dialog has only OK and Cancel buttons: for a Yes/No question they answer Yes and
            // No, and for Yes/No/Cancel the confirming button answers Yes.
            if (button == MessageBoxButton.YesNo)
                return _messageBox._result == MessageBoxResult.OK ? MessageBoxResult.Yes : MessageBoxResult.No;
            // For YesNoCancel only OK is translated to Yes; Cancel passes through, and a timeout
            // comes back as No.
            if (button == MessageBoxButton.YesNoCancel && _messageBox._result == MessageBoxResult.OK)
                return MessageBoxResult.Yes;
            return _messageBox._result;
        }
        private void SetSize()
        {
        }
        /// <summary>
        /// Shows OK, labelled btnText, and Cancel, with Cancel focused, and returns the raw
        /// _result: OK, Cancel, or No on timeout. Unlike the image overload, the text is not
        /// trimmed and no owner is set.
        /// </summary>
        public static MessageBoxResult Show(string caption, string text, string btnText)
        {
            TimedMessageDialog messageBox = new TimedMessageDialog() { txtMsg = { Text = text }, MessageTitle = { Text = caption } };
            messageBox.btnOk.Content = btnText;
            messageBox.SetSize();
            SetVisibilityOfButtons(messageBox, MessageBoxButton.OKCancel);
            messageBox.ShowDialog();

            return messageBox._result;
        }
        /// <summary>
        /// Works like the single-label overload but also relabels the Cancel button with
        /// cancelText.
        /// </summary>
        public static MessageBoxResult Show(string caption, string text, string btnText, string cancelText)
        {
            TimedMessageDialog messageBox = new TimedMessageDialog() { txtMsg = { Text = text }, MessageTitle = { Text = caption } };
            messageBox.btnOk.Content = btnText;
            messageBox.btnCancel.Content = cancelText;
            messageBox.SetSize();
            SetVisibilityOfButtons(messageBox, MessageBoxButton.OKCancel);
            messageBox.ShowDialog();
            messageBox.btnCancel.Content = "Cancel";
            return messageBox._result;
        }
        /// <summary>
        /// For OK, Cancel is collapsed and OK gets focus. For OKCancel, Cancel gets the focus, so
        /// Enter does not confirm by default. Other button sets keep both buttons visible with no
        /// focus set, OK labelled Yes (and Cancel No for YesNo).
        /// </summary>
        private static void SetVisibilityOfButtons(TimedMessageDialog _messageBox, MessageBoxButton button)
        {
            switch (button)
            {
                case MessageBoxButton.OK:
                    _messageBox.btnCancel.Visibility = Visibility.Collapsed;
                    _messageBox.btnOk.Focus();
                    break;
                case MessageBoxButton.OKCancel:
                    _messageBox.btnCancel.Focus();
                    break;
                case MessageBoxButton.YesNo:
                    _messageBox.btnOk.Content = "Yes";
                    _messageBox.btnCancel.Content = "No";
                    break;
                case MessageBoxButton.YesNoCancel:
                    _messageBox.btnOk.Content = "Yes";
                    break;
            }
        }

        /// <summary>
        /// Only the four listed images call SetImage; None and any other value leave the dialog
        /// without a SetImage call.
        /// </summary>
        private static void SetImageOfMessageBox(TimedMessageDialog _messageBox, MessageBoxImage image)
        {
            switch (image)
            {
                case MessageBoxImage.Warning:
                    _messageBox.SetImage("Warning.png");
                    break;
                case MessageBoxImage.Question:
                    _messageBox.SetImage("Question.png");
                    break;
                case MessageBoxImage.Information:
                    _messageBox.SetImage("Information.png");
                    break;
                case MessageBoxImage.Error:
                    _messageBox.SetImage("Error.png");
                    break;
            }
        }

        /// <summary>
        /// Both buttons share this handler, and the sender decides which result is recorded before
        /// the window closes.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            if (sender == btnOk)
                _result = MessageBoxResult.OK;
            else if (sender == btnCancel)
                _result = MessageBoxResult.Cancel;
            else
                _result = MessageBoxResult.None;

            this.Close();
        }

        private void SetImage(string imageName)
        {
            Uri uri = new Uri(string.Format("/Resources/images/{0}", imageName), UriKind.RelativeOrAbsolute);

        }
    }
}
