using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace GallaRio.BCommon
{
    /// <summary>
    /// Sample patterns for busy cursors and thread use with the Dispatcher.
    /// </summary>
    internal class Snippets : Window
    {
        private void UITASK()
        {
            // Set the mouse cursor to busy
            Mouse.OverrideCursor = Cursors.Wait;

            // task that clears the busy state (and hence the cursor back to default)
            Task.Factory.StartNew(() =>
            {
                // busy for at least the next 500ms
                Thread.Sleep(500);
                Dispatcher.BeginInvoke(new Action(() => { Mouse.OverrideCursor = null; }));
            });

            // disable the screen
            IsEnabled = false;

            // wait for the display, plus one full frame
            global::BCommon.BTools.BusyThenWaitForRendered();

            // Do something that takes abit
            Task.Factory.StartNew(() =>
            {
                Thread.Sleep(100);
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // show rows
                    IsEnabled = true;
                    // should be last
                    global::BCommon.BTools.WaitForRenderedThenDone();

                }));

            });
        }

        private void TASK()
        {
            // this will make things worse because we can not usually TOUCH the UI
            Task.Factory.StartNew(() =>
            {
               
            });
        }

        private void DISPATCH()
        {
            // this allows UI updates only
            Dispatcher.BeginInvoke(new Action(() =>
            {
                    // set rows

            }));

        }
    }
}
