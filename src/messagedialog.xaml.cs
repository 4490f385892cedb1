/*
 * Shows a modal, topmost message window and returns the button that closed it, in the style of the
 * standard MessageBox. Each public entry point builds a new dialog, sets the message and caption,
 * and picks the visible buttons. It can also set button labels, colour and icon, then blocks in
 * ShowDialog. The shared Button_Click handler stores the answer in _result and closes the window,
 * and the static method then returns that field. The short overloads all lead into the
 * four-argument Show, which also trims the text, sets an owner window and turns any exception into
 * Cancel.
 */
#region Using directives

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

#endregion

namespace MelvaVex
{
	public partial class MessageDialog
	{
		/// <summary>
		/// Stays No when the window is closed without a button, for example from the title bar, so
		/// callers see No in that case.
		/// </summary>
		MessageBoxResult _result = MessageBoxResult.No;

		/// <summary>
		/// Private, so dialogs are only created through the static methods. Styling and scaling run
		/// right after the XAML loads, before any caller sets the text.
		/// </summary>
		MessageDialog()
		{
			InitializeComponent();
			UISystem.Style(this);
			Login.Scale(this,gmain);

			this.Loaded += new RoutedEventHandler(MessageDialog_Loaded);
			this.Topmost = true;
		}

		void MessageDialog_Loaded(object sender, RoutedEventArgs e)
		{
			if (txtMsg.Text != null)
			{
				// Measuring with unlimited space gives the text block its unwrapped width, which
				// is then fixed as its Width.
				Size size = new Size(Double.PositiveInfinity, Double.PositiveInfinity);
				txtMsg.Measure(size);
				txtMsg.Width = txtMsg.DesiredSize.Width;
			}
		}

		/// <summary>
		/// Maps a message kind to buttons and an icon. Confirmations get Yes/No, Yes/No/Cancel, or
		/// a custom OK label with Cancel; the other kinds get a single OK with a matching icon. The
		/// Yes/No and custom confirmations drop the caption, and an unknown kind returns No without
		/// showing anything.
		/// </summary>
		public static MessageBoxResult Show(string caption, string msg, MessageBoxType type, string btnText="OK")
		{
			switch (type)
			{
				case MessageBoxType.ConfirmationWithYesNo:
					return MessageDialog.Show("", msg, MessageBoxButton.YesNo, MessageBoxImage.Question);
				case MessageBoxType.ConfirmationCustom:
					return MessageDialog.Show("", msg, btnText);
				case MessageBoxType.ConfirmationWithYesNoCancel:
					return MessageDialog.Show(caption, msg, MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
				case MessageBoxType.Information:
					return MessageDialog.Show(caption, msg, MessageBoxButton.OK, MessageBoxImage.Information);
				case MessageBoxType.Error:
					return MessageDialog.Show(caption, msg, MessageBoxButton.OK, MessageBoxImage.Error);
				case MessageBoxType.Warning:
					return MessageDialog.Show(caption, msg, MessageBoxButton.OK, MessageBoxImage.Warning);
				default:
					return MessageBoxResult.No;
			}
		}

		public static MessageBoxResult Show(string msg, MessageBoxType type)
		{
			return Show(String.Empty, msg, type);
		}

		public static MessageBoxResult Show(string msg)
		{
			return Show(String.Empty, msg, MessageBoxButton.OK, MessageBoxImage.None);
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
			try
			{
				// Strips trailing control characters, so "Saved\r\n" is shown as "Saved". A null
				// text throws here, and the outer catch returns Cancel without showing a window.
				while (text.Length > 0 && text[text.Length - 1] < 32)
					text = text.Substring(0, text.Length - 1);

				MessageDialog _messageBox = new MessageDialog() { txtMsg = { Text = text }, MessageTitle = { Text = caption } };
				try
				{
					// The owner is the main window if there is one, otherwise the current user
					// profile window; with neither, the dialog has no owner.
					if (MainWindow.main != null)
					{
						_messageBox.Owner = MainWindow.main;
					}
					else if (UserProfile.current != null)
					{
						_messageBox.Owner = UserProfile.current;
					}

				}
				catch // sometimes this gives an error and we do not really mind, if the owner cannot be set.
				{
				}
				_messageBox.SetSize();
				SetVisibilityOfButtons(_messageBox, button);
				SetImageOfMessageBox(_messageBox, image);

				// Blocks until a button click or another close ends the dialog; only then is
				// _result final.
				_messageBox.ShowDialog();

				return _messageBox._result;
			}
			catch
			{
				return MessageBoxResult.Cancel;
			}
		}

		private void SetSize()
		{
		}

		/// <summary>
		/// Unlike the four-argument Show, this custom-label variant and those below it do not trim
		/// the text, set an owner or catch exceptions. Here the OK button shows btnText, and the
		/// answer is OK or Cancel.
		/// </summary>
		public static MessageBoxResult Show(string caption, string text, string btnText)
		{
			MessageDialog _messageBox = new MessageDialog() { txtMsg = { Text = text }, MessageTitle = { Text = caption } };
			_messageBox.btnOk.Content = btnText;
			_messageBox.SetSize();
			SetVisibilityOfButtons(_messageBox, MessageBoxButton.OKCancel);

			_messageBox.ShowDialog();

			return _messageBox._result;
		}

		/// <summary>
		/// Same as the custom-label Show, except that the OK button is painted red.
		/// </summary>
		public static MessageBoxResult ShowRed(string caption, string text, string btnText)
		{
			MessageDialog _messageBox = new MessageDialog() { txtMsg = { Text = text }, MessageTitle = { Text = caption } };
			_messageBox.btnOk.Content = btnText;
			_messageBox.SetSize();
			SetVisibilityOfButtons(_messageBox, MessageBoxButton.OKCancel);
			_messageBox.btnOk.Background = new SolidColorBrush(Colors.Red);

			_messageBox.ShowDialog();
			return _messageBox._result;
		}

		/// <summary>
		/// Both OK and Cancel get the caller's labels, and the answer is OK or Cancel.
		/// </summary>
		public static MessageBoxResult Show(string caption, string text, string btnText, string cancelText)
		{
			MessageDialog _messageBox = new MessageDialog() { txtMsg = { Text = text }, MessageTitle = { Text = caption } };
			_messageBox.btnOk.Content = btnText;
			_messageBox.btnCancel.Content = cancelText;
			_messageBox.SetSize();
			SetVisibilityOfButtons(_messageBox, MessageBoxButton.OKCancel);

			_messageBox.ShowDialog();
			_messageBox.btnCancel.Content = "Cancel";
			return _messageBox._result;
		}

		/// <summary>
		/// Yes and No show the given labels, while Cancel keeps its standard label; the answer is
		/// Yes, No or Cancel.
		/// </summary>
		public static MessageBoxResult ShowYesNoCancel(string caption, string text, string yesText, string noText)
		{
			MessageDialog _messageBox = new MessageDialog() { txtMsg = { Text = text }, MessageTitle = { Text = caption } };
			_messageBox.btnYes.Content = yesText;
			_messageBox.btnNo.Content = noText;
			_messageBox.btnCancel.Content = "Cancel";
			_messageBox.SetSize();
			SetVisibilityOfButtons(_messageBox, MessageBoxButton.YesNoCancel);

			_messageBox.ShowDialog();
			return _messageBox._result;
		}

		private static void SetVisibilityOfButtons(MessageDialog _messageBox, MessageBoxButton button)
		{
			// All buttons are collapsed first, so only the requested set becomes visible. For
			// OKCancel the focus goes to Cancel, and for both Yes/No sets it goes to No rather
			// than Yes.
			_messageBox.btnCancel.Visibility = Visibility.Collapsed;
			_messageBox.btnNo.Visibility = Visibility.Collapsed;
			_messageBox.btnYes.Visibility = Visibility.Collapsed;
			_messageBox.btnOk.Visibility = Visibility.Collapsed;

			switch (button)
			{
				case MessageBoxButton.OK:
					_messageBox.btnOk.Visibility = Visibility.Visible;
					_messageBox.btnOk.Focus();
					break;

				case MessageBoxButton.OKCancel:
					_messageBox.btnOk.Visibility = Visibility.Visible;
					_messageBox.btnCancel.Visibility = Visibility.Visible;
					_messageBox.btnCancel.Focus();
					break;

				case MessageBoxButton.YesNo:
					_messageBox.btnNo.Visibility = Visibility.Visible;
					_messageBox.btnYes.Visibility = Visibility.Visible;
					_messageBox.btnNo.Focus();
					break;

				case MessageBoxButton.YesNoCancel:
					_messageBox.btnNo.Visibility = Visibility.Visible;
					_messageBox.btnYes.Visibility = Visibility.Visible;
					_messageBox.btnCancel.Visibility = Visibility.Visible;
					_messageBox.btnNo.Focus();
					break;
			}
		}

		private static void SetImageOfMessageBox(MessageDialog _messageBox, MessageBoxImage image)
		{
			// Enum aliases share values, so Exclamation picks the warning image, Asterisk the
			// information image, and Hand or Stop the error image. None makes no SetImage call.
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

		private void Button_Click(object sender, RoutedEventArgs e)
		{
			// The result must be stored before Close, because closing ends ShowDialog and the
			// static caller reads _result right after. A sender that is none of the four buttons
			// yields None.
			if (sender == btnOk)
			{
				_result = MessageBoxResult.OK;
			}
			else if (sender == btnYes)
			{
				_result = MessageBoxResult.Yes;
			}
			else if (sender == btnNo)
			{
				_result = MessageBoxResult.No;
			}
			else if (sender == btnCancel)
			{
				_result = MessageBoxResult.Cancel;
			}
			else
			{
				_result = MessageBoxResult.None;
			}

			Close();
		}

		private void SetImage(string imageName)
		{
			var uri = new Uri(String.Format("/Resources/images/{0}", imageName), UriKind.RelativeOrAbsolute);
		}

		/// <summary>
		/// Shows v under the caption "Error" with a single OK button and discards the result.
		/// </summary>
		internal static void Error(string v)
		{
			MessageDialog.Show("Error", v);
		}
	}
}
