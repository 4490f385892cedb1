using MelvaVex.CustomControls;
using MelvaVex.Proxy;
using MongoDB.Bson;
using System;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Input;

namespace MelvaVex
{
    /// <summary>
    /// The modeling (second) process of a result form: one of the project's programmed data models,
    /// picked in the form's combo, that the server applies to the form's result. "None" applies no
    /// model. Choosing another model recalculates the form. The model's result shows in the form's
    /// own result control, so the control and options grid handed to Create are not kept.
    /// </summary>
    public class ModelingControlHelperClass
    {
        private const string NONE = "None";
        private ComboBox cboProcess;
        private Action<bool> calculate;
        private string selectedModel = null;
        private bool filling = false;

        public static ModelingControlHelperClass Create(DataGridGraphControl _resultControl, Grid _optionsGrid, ComboBox _cboProcess, Action<bool> _calculate)
        {
            ModelingControlHelperClass helper = new ModelingControlHelperClass();
            helper.cboProcess = _cboProcess;
            helper.calculate = _calculate;
            return helper;
        }

        /// <summary>
        /// Lists the project's programmed data models in the combo, off the UI thread; the chosen
        /// model stays selected when it is still listed.
        /// </summary>
        public void UpdateSnippets()
        {
            string project = UISystem.activeproject;
            Task.Factory.StartNew(() =>
            {
                ARaw cmd = new ARaw(new BsonDocument
                {
                    { "method", "ListDataTableModels" },
                    { "project", project }
                });
                try
                {
                    cmd.Execute();
                }
                catch { }
                cboProcess.Dispatcher.BeginInvoke(new Action(() =>
                {
                    filling = true;
                    try
                    {
                        cboProcess.Items.Clear();
                        cboProcess.Items.Add(NONE);
                        foreach (BsonDocument m in cmd.response["models"].AsBsonArray)
                            cboProcess.Items.Add(m["name"].AsString);
                    }
                    catch { }
                    cboProcess.SelectedItem = selectedModel != null && cboProcess.Items.Contains(selectedModel) ? selectedModel : NONE;
                    filling = false;
                }));
            });
        }

        public void ProgrammedDataModelChanged()
        {
            UpdateSnippets();
        }

        public void cboPostProcess_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (filling)
                return;
            string name = cboProcess.SelectedItem as string;
            string model = (name == null || name == NONE) ? null : name;
            if (model == selectedModel)
                return;
            selectedModel = model;
            if (calculate != null)
                calculate(false);
        }

        /// <summary>
        /// Opens the chosen model in the model viewer.
        /// </summary>
        public void lblConfigureSecondProcess_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (selectedModel != null)
                MainWindow.OpenWindowOrTab(selectedModel, new FDataTableModels(selectedModel));
        }

        /// <summary>
        /// The process as the request sends it; null when no model is chosen.
        /// </summary>
        public BsonDocument SerializeModelProcess()
        {
            if (selectedModel == null)
                return null;
            return new BsonDocument { { "model", selectedModel } };
        }

        public void SerializeReport(BsonDocument def)
        {
            if (selectedModel != null)
                def["modelProcess"] = SerializeModelProcess();
            else
                def.Remove("modelProcess");
        }

        public void ReportLoaded(BsonDocument def)
        {
            selectedModel = null;
            if (def != null && def.Contains("modelProcess") && def["modelProcess"].IsBsonDocument && def["modelProcess"].AsBsonDocument.Contains("model"))
                selectedModel = def["modelProcess"]["model"].AsString;
            filling = true;
            if (selectedModel != null && !cboProcess.Items.Contains(selectedModel))
                cboProcess.Items.Add(selectedModel);
            cboProcess.SelectedItem = selectedModel ?? (cboProcess.Items.Contains(NONE) ? NONE : null);
            filling = false;
        }
    }
}
