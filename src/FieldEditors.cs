using BCommon;
using MelvaVex.CustomControls;
using MelvaVex.Proxy;
using MongoDB.Bson;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace MelvaVex
{
    /// <summary>
    /// What the field editors (AddAggregate, DInline, AddRank ...) share. Each editor works on a
    /// creator document: opened on a field's creator or on a new one it builds the field; opened on
    /// a script step it writes its settings back into the step.
    /// </summary>
    internal static class FieldEditors
    {
        internal static void FillTables(ComboBox c)
        {
            c.Items.Clear();
            if (UIStructure.database != null)
            {
                foreach (RTable t in UIStructure.database.GetSortedTables(false))
                    c.Items.Add(t.name);
            }
        }

        internal static void FillFields(ComboBox c, string table)
        {
            c.Items.Clear();
            RTable t = UIStructure.database != null && table != null ? UIStructure.database.FindTable(table) : null;
            if (t != null)
            {
                foreach (RField f in t.GetSortedFields())
                    c.Items.Add(f.name);
            }
        }

        internal static void LoadFilter(FilterTextBox box, BsonDocument creator)
        {
            if (creator != null && creator.Contains("dataSet") && creator["dataSet"].IsBsonDocument)
                box.SetDataSet(new TargetSet(creator["dataSet"].AsBsonDocument), true);
        }

        internal static TargetSet FilterOrNull(FilterTextBox box)
        {
            return box.IsEmpty() ? null : box.targetSet;
        }

        /// <summary>
        /// One entry a line, blank lines left out.
        /// </summary>
        internal static List<string> Lines(TextBox box)
        {
            return box.Text.Split('\n').Select(s => s.TrimEnd('\r')).Where(s => s.Trim() != "").ToList();
        }

        internal static void SetLines(TextBox box, BsonDocument doc, string key)
        {
            List<string> l = doc != null ? doc.BsonAnyArrayToStringList(key) : null;
            box.Text = l != null ? string.Join(Environment.NewLine, l) : "";
        }

        /// <summary>
        /// The parameters p1, p2 ... of a step, one a line.
        /// </summary>
        internal static void SetParameters(TextBox box, BsonDocument doc, int first = 1)
        {
            List<string> l = new List<string>();
            for (int i = first; doc.Contains("p" + i); i++)
                l.Add(doc.GetAsString("p" + i));
            box.Text = string.Join(Environment.NewLine, l);
        }

        /// <summary>
        /// Parameters that the previous settings had past the new ones are cleared.
        /// </summary>
        internal static void AddParameters(BsonDocument settings, TextBox box, BsonDocument previous, int first = 1)
        {
            int i = first;
            foreach (string s in Lines(box))
                settings["p" + i++] = s.Trim();
            for (; previous != null && previous.Contains("p" + i); i++)
                settings["p" + i] = BsonNull.Value;
        }

        /// <summary>
        /// Builds the field: a field of that name on the table is replaced only when the user
        /// agrees. The job list shows the build; when it succeeds the explorer is refreshed and the
        /// editor's window or tab closes, otherwise the editor stays open (a failed post has shown its errors).
        /// </summary>
        internal static void Build(FrameworkElement w, string title, string table, string name, Func<bool, ABase> makeCall)
        {
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(table))
            {
                MessageDialog.Show(title, "A table and a name are needed");
                return;
            }
            bool overwrite = false;
            if (API.FieldExists(UISystem.activeproject, table, name))
            {
                if (MessageDialog.Show("", "Are you sure you want to replace field?", "Replace") != MessageBoxResult.OK)
                    return;
                overwrite = true;
            }
            ABase call = makeCall(overwrite);
            int id = Job.SubmitTask(title, name);
            w.IsEnabled = false;
            call.ExecuteOnThread((_call) =>
            {
                w.IsEnabled = true;
                if (_call.Succeeded())
                {
                    Job.CloseTask(id, true, null);
                    MainWindow.RefreshTreeAndSets();
                    (w as Window)?.Close();
                    (w as HostedFormControl)?.CloseOwner();
                }
                else
                {
                    Job.CloseTask(id, false, _call.errors);
                }
            });
        }

        /// <summary>
        /// Writes the settings into the script step (a null value removes its key) and hands the
        /// step back to the script runner.
        /// </summary>
        internal static void SaveToScript(ScriptRunnerControl src, ScriptRunnerControl.ScriptEntry entry, BsonDocument settings)
        {
            foreach (BsonElement e in settings)
            {
                if (e.Value.IsBsonNull)
                    entry.bson.Remove(e.Name);
                else
                    entry.bson[e.Name] = e.Value;
            }
            src.ExternalUpdate(entry);
        }

        /// <summary>
        /// The build request of a field that has no request class of its own: the method and the
        /// settings (those with a value) for the open project.
        /// </summary>
        internal static ARaw RawBuild(string method, BsonDocument settings, bool overwrite)
        {
            BsonDocument request = new BsonDocument { { "method", method }, { "project", UISystem.activeproject }, { "overwrite", overwrite } };
            foreach (BsonElement e in settings)
            {
                if (!e.Value.IsBsonNull)
                    request[e.Name] = e.Value;
            }
            return new ARaw(request);
        }

        internal static BsonValue SetValue(TargetSet ts)
        {
            return ts != null ? ts.Serialize() : BsonNull.Value;
        }
    }

    /// <summary>
    /// The window of a field editor: opened on a creator it builds the field; opened on a script
    /// step (OpenOnStep) its Build button saves the settings into the step.
    /// </summary>
    public class FieldEditorWindow : Window
    {
        protected ScriptRunnerControl scriptRunnerControl;
        protected ScriptRunnerControl.ScriptEntry referencedScript;

        /// <summary>
        /// Styles and scales the window, turns spaces typed into the name into underscores and
        /// lists the tables in each table box.
        /// </summary>
        protected void Setup(Grid gmain, TextBox txtName, params ComboBox[] tables)
        {
            UISystem.Style(this);
            Login.Scale(this, gmain);
            BTools.TranslateSpaceOn(txtName);
            foreach (ComboBox c in tables)
                FieldEditors.FillTables(c);
        }

        protected void OpenOnStep(ScriptRunnerControl _scriptRunnerControl, ScriptRunnerControl.ScriptEntry _referencedScript, Button btnBuild)
        {
            scriptRunnerControl = _scriptRunnerControl;
            referencedScript = _referencedScript;
            btnBuild.Content = "Save";
        }

        /// <summary>
        /// Saves the settings into the step, or builds the field.
        /// </summary>
        protected void SaveOrBuild(string title, string table, string name, BsonDocument settings, Func<bool, ABase> makeCall)
        {
            if (referencedScript != null)
            {
                FieldEditors.SaveToScript(scriptRunnerControl, referencedScript, settings);
                Close();
                return;
            }
            FieldEditors.Build(this, title, table, name, makeCall);
        }
    }

    /// <summary>
    /// Lays out a window built in code (AddJoin, MakeTimeSeriesTable, ChangePassword): a label
    /// and a box a row, and under them the window's default button.
    /// </summary>
    internal static class FormLayout
    {
        internal static void Build(Window w, string title, double width, string button, RoutedEventHandler click, params (string label, Control box)[] rows)
        {
            w.Title = title;
            w.Width = width;
            w.SizeToContent = SizeToContent.Height;
            w.ResizeMode = ResizeMode.NoResize;
            Grid grid = new Grid() { Margin = new Thickness(8) };
            grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            Button btn = new Button() { Content = button, Width = 90, Margin = new Thickness(4), HorizontalAlignment = HorizontalAlignment.Right, IsDefault = true };
            btn.Click += click;
            for (int row = 0; row <= rows.Length; row++)
            {
                grid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
                if (row < rows.Length)
                {
                    Label l = new Label() { Content = rows[row].label, Margin = new Thickness(4) };
                    Grid.SetRow(l, row);
                    grid.Children.Add(l);
                }
                Control box = row < rows.Length ? rows[row].box : btn;
                Grid.SetRow(box, row);
                Grid.SetColumn(box, 1);
                grid.Children.Add(box);
            }
            w.Content = grid;
        }
    }
}
