/*
 * Switches a control between normal and zoomed layout by collapsing and restoring the top row, and
 * optionally the second row, of a WPF Grid. The constructor records the original row heights, and
 * Set applies either zero or those recorded heights. ToggleZoom flips the current state. Freeze
 * collapses the top row and locks the state, so later Set and ToggleZoom calls change no rows.
 */
using MelvaVex.CustomControls;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MelvaVex.BCommon
{
	class ZoomWindow
	{
		private Window window;
		private UserControl control;
		private Grid gmain;
		private bool zfull;
		private GridLength hnormal;
		private GridLength hnormal1;
		private GridLength hzero = new GridLength(0);
		private bool frozen;

		public ZoomWindow(UserControl window, Grid gmain)
		{
			control = window;
			this.gmain = gmain;
			// Heights are captured once here. Restoring always uses these values, even if the rows
			// are resized elsewhere later.
			hnormal = gmain.RowDefinitions[0].Height;
			// The second row's height is only recorded when the grid already has more than one
			// row.
			if (gmain.RowDefinitions.Count > 1)
			{
				hnormal1 = gmain.RowDefinitions[1].Height;
			}
			window.MouseDown += MouseDown;
		}

		public void Freeze()
		{
			frozen = true;
			gmain.RowDefinitions[0].Height = hzero;
		}

		private void MouseDown(object sender, MouseButtonEventArgs e)
		{
		}

		public void ToggleZoom(bool checkKeyboard)
		{
			if (!frozen)
			{
				// With checkKeyboard true, the toggle only happens while F7 or F8 is held down;
				// otherwise the state is left unchanged.
				if (checkKeyboard && !Keyboard.IsKeyDown(Key.F7) && !Keyboard.IsKeyDown(Key.F8))
				{
					return;
				}
				zfull = !zfull;
				Set(zfull);
			}
		}

		public void Set(bool state, int rows = 1)
		{
			// Basic users are forced into the zoomed state whatever was requested, though a frozen
			// window still ignores the call.
			if (Login.IsBasicUser())
			{
				state = true;
			}
			if (!frozen)
			{
				zfull = state;
				if (zfull)
				{
					gmain.RowDefinitions[0].Height = hzero;
					// The second row is only touched when rows is 2 and the grid has that row. For
					// example, Set(false, 2) on a two-row grid restores both recorded heights.
					if (rows == 2 && gmain.RowDefinitions.Count > 1)
					{
						gmain.RowDefinitions[1].Height = hzero;
					}
				}
				else
				{
					gmain.RowDefinitions[0].Height = hnormal;
					if (rows == 2 && gmain.RowDefinitions.Count > 1)
					{
						gmain.RowDefinitions[1].Height = hnormal1;
					}
				}
			}
		}
		public bool Get() { return zfull; }

		/// <summary>
		/// Helper that does nothing when zoomWindow is null.
		/// </summary>
		internal static void Set(ZoomWindow zoomWindow, bool v, int rows = 1)
		{
			zoomWindow?.Set(v, rows);
		}
	}
}
