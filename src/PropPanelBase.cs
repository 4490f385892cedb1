/*
 * Builds a fixed set of property-panel controls once, then lets callers place them in a StackPanel
 * and refresh their contents. Create makes the title, a read-only data set box inside a border, a
 * DataSet button and an error text, and does nothing on later calls. UpdateTitle, UpdateErrors and
 * UpdateDataSet use those controls directly, so Create must run first; each ends by calling
 * RightHandPanel.Update with this panel. The last non-empty target set shown is kept so the button
 * can open its serialized form in a window or tab.
 */
using MongoDB.Bson;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MelvaVex
{
    public class PropPanelBase
    {
        private TextBlock ppName;
        private TextBlock ppErrors;
        private TextBox ppDataSet;
        private Border ppDataSetBorder;
        private Button ppDataSetButton;
        public string controlName;
        /// <summary>
        /// Set only while the data set box shows a non-empty set; it drives the button's enabled
        /// state and is what the button opens.
        /// </summary>
        private TargetSet lastUpdatedTargetSet = null;

        public virtual void Create(string controlName = "")
        {
            // ppName doubles as the created flag, so on a second call the controlName passed in is
            // ignored and the help is not refreshed.
            if (ppName == null)
            {
                this.controlName = controlName;
                ppName = new TextBlock();
                ppName.Margin = new Thickness(5);
                ppName.Text = "";
                ppName.FontSize = 14;
                ppName.FontWeight = System.Windows.FontWeights.Bold;
                ppName.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;

                ppDataSet = new TextBox();
                ppDataSet.Margin = new Thickness(5);
                ppDataSet.Text = "";
                ppDataSet.MaxHeight = 800;
                ppDataSet.IsReadOnly = true;
                ppDataSet.VerticalContentAlignment = VerticalAlignment.Top;
                ppDataSet.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                ppDataSet.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
                ppDataSetButton = new Button();
                ppDataSetButton.Content = "DataSet";
                ppDataSetButton.Click += PpDataSetButton_Click;
                ppDataSetButton.Width = 100;
                ppDataSetButton.Margin = new Thickness(10);
                ppDataSetButton.HorizontalAlignment = HorizontalAlignment.Left;
                // Stays disabled until UpdateDataSet receives a non-empty set.
                ppDataSetButton.IsEnabled = false;

                ppDataSetBorder = new Border();
                ppDataSetBorder.BorderThickness = new Thickness(1);
                ppDataSetBorder.BorderBrush = new SolidColorBrush(Colors.DarkGray);
                ppDataSetBorder.Child = ppDataSet;

                ppErrors = new TextBlock();
                ppErrors.Margin = new Thickness(5);
                ppErrors.Text = "";
                ppErrors.FontSize = 14;
                ppErrors.FontWeight = System.Windows.FontWeights.Normal;
                ppErrors.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                RightHandPanel.UpdateHelp(controlName);
            }
        }

        public void UpdatePanel(StackPanel panel)
        {
            // Adds nothing before Create; the four controls go in the order title, data set,
            // button, errors.
            if (ppName != null)
            {
                panel.Children.Add(ppName);
                panel.Children.Add(ppDataSetBorder);
                panel.Children.Add(ppDataSetButton);
                panel.Children.Add(ppErrors);
            }
        }

        public void UpdateTitle(string t)
        {
            ppName.Text = t;
            RightHandPanel.Update(this);
        }

        public void UpdateErrors(List<string> errors)
        {
            string a = "";
            foreach (string e in errors)
            {
                // Each error gets its own CRLF-terminated line, so an empty list clears the text.
                a += e + "\r\n";
            }
            ppErrors.Text = a;
            RightHandPanel.Update(this);
        }

        public void UpdateDataSet(TargetSet t)
        {
            // Clears the box and the stored set first, so an empty or null set leaves both blank
            // and the button disabled.
            ppDataSet.Text = "";
            lastUpdatedTargetSet = null;
            if (!TargetSet.EmptyOrNull(t))
            {
                ppDataSet.Text = t.GetAsStringForPanel(0);
                lastUpdatedTargetSet = t;
            }
            ppDataSetButton.IsEnabled = lastUpdatedTargetSet != null;
            RightHandPanel.Update(this);
        }

        private void PpDataSetButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if(lastUpdatedTargetSet != null && !lastUpdatedTargetSet.IsEmpty())
                {
                    Scratch3Control scratch = new Scratch3Control(lastUpdatedTargetSet.Serialize(), false);
                    MainWindow.OpenWindowOrTab("Copy", scratch, false, null, false);
                }
            }
            catch
            {
            }
        }

        internal void UpdateDataSet(BsonDocument targetSet)
        {
            // Wraps the BSON document in a TargetSet and takes the same path as the overload
            // above.
            UpdateDataSet(new TargetSet(targetSet));
        }
    }
}
