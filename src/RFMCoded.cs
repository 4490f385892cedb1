/*
 * Builds an RFM model on a table the user picks and reports how its score is spread. Run shows the
 * RFMSetup dialog and registers a job. On a worker thread it then sends six server requests in a
 * fixed order, and each request creates a field that the next one reads. When all six succeed, it
 * queues a profile of the final quantile field on the dispatcher, summed over the value field. The
 * profile grid becomes a cumulative table that goes to the caller's callback. The success path and
 * each failure path close the job through Job.CloseTask.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using BCCL;
using Newtonsoft.Json.Linq;

using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MelvaVex.Proxy;

namespace MelvaVex
{
    public class RFMCoded
    {
        /// <summary>
        /// Project identifier sent with every server request and with the profile call.
        /// </summary>
        private string project;
        private string buildScript = @"[
  {
    ""frequency_key"": 1,
    ""name"": ""purchase_score"",
    ""method"": ""AddDerivedField"",
    ""table"": ""customer"",
    ""type"": ""banded"",
    ""bandedField"": {
      ""name"": ""name_of_frequency_field"",
      ""labelMode"": ""ascending"",
      ""bands"": 8
    }
  },
  {
    ""value_key"": 1,
    ""name"": ""total_profit_score"",
    ""method"": ""AddDerivedField"",
    ""table"": ""customer"",
    ""type"": ""banded"",
    ""bandedField"": {
      ""name"": ""name_of_value_field"",
      ""labelMode"": ""ascending"",
      ""bands"": 8
    }
  },
  {
    ""recency_key"": 1,
    ""name"": ""recency"",
    ""method"": ""BuildBakedField"",
    ""targetTable"": ""customer"",
    ""function"": ""daysdiff"",
    ""p1"": ""name_of_recency_field"",
    ""p2"": ""#2014-12-31""
  },
  {
    ""name"": ""recency_score"",
    ""method"": ""AddDerivedField"",
    ""table"": ""customer"",
    ""type"": ""banded"",
    ""bandedField"": {
      ""name"": ""recency"",
      ""labelMode"": ""descending"",
      ""bands"": 8
    }
  },
  {
    ""name"": ""rfm_bin"",
    ""method"": ""BuildBakedField"",
    ""targetTable"": ""customer"",
    ""function"": ""dmath"",
    ""p1"": ""A*B*C"",
    ""p2"": ""recency_score"",
    ""p3"": ""purchase_score"",
    ""p4"": ""total_profit_score""
  },
  {
    ""name"": ""rfm_score"",
    ""method"": ""BuildBakedField"",
    ""targetTable"": ""customer"",
    ""function"": ""score"",
    ""p1"": ""rfm_bin"",
    ""p2"": ""sum"",
    ""p3"": ""sumProfit""
  },
  {
    ""name"": ""rfm_score_quantile"",
    ""method"": ""BuildBakedField"",
    ""targetTable"": ""customer"",
    ""function"": ""quantile"",
    ""p1"": ""rfm_score"",
    ""p2"": ""10""
  },
  {
    ""method"": ""DeleteField"",
    ""name"": ""purchase_score"",
    ""table"": ""customer"",
    ""user"": ""analyst""
  },
  {
    ""method"": ""DeleteField"",
    ""name"": ""total_profit_score"",
    ""table"": ""customer"",
    ""user"": ""analyst""
  },
  {
    ""method"": ""DeleteField"",
    ""name"": ""recency"",
    ""table"": ""customer"",
    ""user"": ""analyst""
  },
  {
    ""method"": ""DeleteField"",
    ""name"": ""recency_score"",
    ""table"": ""customer"",
    ""user"": ""analyst""
  }

]
";

        private string cleanOnErrorScript = @"[
  {
    ""method"": ""DeleteField"",
    ""name"": ""rfm_score"",
    ""table"": ""customer"",
    ""user"": ""analyst""
  },
  {
    ""method"": ""DeleteField"",
    ""name"": ""rfm_bin"",
    ""table"": ""customer"",
    ""user"": ""analyst""
  },
  {
    ""method"": ""DeleteField"",
    ""name"": ""rfm_score_quantile"",
    ""table"": ""customer"",
    ""user"": ""analyst""
  },
  {
    ""method"": ""DeleteField"",
    ""name"": ""purchase_score"",
    ""table"": ""customer"",
    ""user"": ""analyst""
  },
  {
    ""method"": ""DeleteField"",
    ""name"": ""total_profit_score"",
    ""table"": ""customer"",
    ""user"": ""analyst""
  },
  {
    ""method"": ""DeleteField"",
    ""name"": ""recency"",
    ""table"": ""customer"",
    ""user"": ""analyst""
  },
  {
    ""method"": ""DeleteField"",
    ""name"": ""recency_score"",
    ""table"": ""customer"",
    ""user"": ""analyst""
  }

]
";

        public RFMCoded(string _project)
        {

            this.project = _project;

        }

        /// <summary>
        /// Called only when the profile step succeeds, with the title RFM-SCORE, the cumulative
        /// table and the plot value 3.
        /// </summary>
        public delegate void ModelCompleteFunction(string title, DataTable dataTable, int plot);

        /// <summary>
        /// Returns null, not a Task, when the dialog leaves any of the four selections empty, so
        /// callers must check before awaiting. The returned Task finishes when the field requests
        /// finish, not when the profile result arrives.
        /// </summary>
        public Task Run(Window sourceWindow, Dispatcher dispatcher, ModelCompleteFunction cfunc)
        {
            
            RFMSetup rs = new RFMSetup();
            rs.Owner = Window.GetWindow(sourceWindow);
            rs.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // ShowDialog blocks until the dialog closes. The fields read below therefore hold
            // either the user's choices or the empty strings the dialog keeps on bad input.
            rs.ShowDialog();

            if ( (rs.table == "") || ( rs.frequency == "" ) || (rs.value == "") || (rs.recency == "") )
                return null;
                    
            // The model name prefixes every field created below, so two runs with the same name
            // target the same field names.
            string modelId = rs.modelName;

            // The job is registered before any work starts, and every later path closes it by this
            // id.
            int job = Job.SubmitTask("RFM", modelId);

            // The server requests run on a worker thread so the caller is not blocked; work for
            // the UI is sent back through dispatcher.
            Task wt = Task.Factory.StartNew(() =>
            {

                try
                {
                    
                    // Bands the chosen frequency field into 8 ascending bands as
                    // <model>_frequency_score, which the bin step below reads.
                    MelvaVex.Proxy.ARaw createFrequency = new MelvaVex.Proxy.ARaw(
                  new BsonDocument
            {
                { "project", project },
                { "method", "AddDerivedField" },
                { "name", modelId + "_frequency_score" },
                { "table", rs.table },
                { "type", "banded" },
                { "bandedField", new BsonDocument
                {
                { "name", rs.frequency},
                            { "labelMode", "ascending" },
                            { "bands", 8 },

                        } },


             });
                    // Each step checks success and throws on failure, so a failed step skips all
                    // later steps and lands in the outer catch.
                    ThreadResult trs = createFrequency.Execute();
                    if (trs.success == false)
                        throw new Exception("failed to create frequency score");

                    
                    MelvaVex.Proxy.ARaw createValue = new MelvaVex.Proxy.ARaw(
                  new BsonDocument
            {
                { "project", project },
                { "method", "AddDerivedField" },
                { "name", modelId + "_value_score" },
                { "table", rs.table },
                { "type", "banded" },
                { "bandedField", new BsonDocument
                {
                { "name", rs.value},
                            { "labelMode", "ascending" },
                            { "bands", 8 },

                        } },


             });

                    trs = createValue.Execute();
                    if (trs.success == false)
                        throw new Exception("failed to create value score");

                    

                    // Recency is banded the same way as the other two, in ascending label order.
                    MelvaVex.Proxy.ARaw createRecency = new MelvaVex.Proxy.ARaw(
                 new BsonDocument
            {
                { "project", project },
                { "method", "AddDerivedField" },
                { "name", modelId + "_recency_score" },
                { "table",rs.table },
                { "type", "banded" },
                { "bandedField", new BsonDocument
                {
                { "name", rs.recency },
                            { "labelMode", "ascending" },
                            { "bands", 8 },

                        } },


             });                    
                    trs = createRecency.Execute();
                    if (trs.success == false)
                        throw new Exception("failed to create recency score");

                    // Combines the three scores into one code. p2 to p7 supply A to F, so recency
                    // is weighted by 1, frequency by 10 and value by 100. For example, recency 3,
                    // frequency 5 and value 7 give 3 + 50 + 700 = 753, which keeps each score in
                    // its own decimal digit while band labels stay below 10.
                    MelvaVex.Proxy.ARaw createRfmBin = new MelvaVex.Proxy.ARaw(
                  new BsonDocument
            {
                { "project", project },
                { "method", "BuildBakedField" },
                { "name", modelId + "_rfm_bin" },
                { "targetTable", rs.table },
                { "function", "dmath" },
                            { "p1", "(A*B)+(C*D)+(E*F)"  },
                            { "p2", modelId + "_recency_score"  },
                            { "p3", "#1"  },
                            { "p4", modelId + "_frequency_score"  },
                            { "p5", "#10"  },
                            { "p6", modelId + "_value_score"  },
                            { "p7", "#100"  },


             });
                    trs = createRfmBin.Execute();
                    if (trs.success == false)
                        throw new Exception("failed to create rfm bin");

                    // Scores each bin by the sum of the raw value field, using the bin field built
                    // just above.
                    MelvaVex.Proxy.ARaw createRfmScore = new MelvaVex.Proxy.ARaw(
                  new BsonDocument
            {
                { "project", project },
                { "method", "BuildBakedField" },
                { "name", modelId + "_rfm_score" },
                { "targetTable", rs.table },
                { "function", "score" },
                            { "p1", modelId + "_rfm_bin"  },
                            { "p2", "sum"  },
                            { "p3", rs.value  }

             });
                    trs = createRfmScore.Execute();
                    if (trs.success == false)
                        throw new Exception("failed to create rfm score");

                    // Splits the score into 16 quantiles; the profile below groups by this field.
                    MelvaVex.Proxy.ARaw createRfmScoreQuantile = new MelvaVex.Proxy.ARaw(
                  new BsonDocument
            {
                { "project", project },
                { "method", "BuildBakedField" },
                { "name", modelId + "_rfm_score_quantile" },
                { "targetTable", rs.table },
                { "function", "quantile" },
                            { "p1", modelId + "_rfm_score"  },
                            { "p2", "16"  }

             });
                    trs = createRfmScoreQuantile.Execute();
                    if (trs.success == false)
                        throw new Exception("failed to create rfm_score_quantile");


                    // The profile request is queued on the dispatcher rather than run on this
                    // worker thread. BeginInvoke returns at once, so the worker Task completes
                    // before any result exists.
                    dispatcher.BeginInvoke(new Action(() =>
                    {
                        // Groups by table.<model>_rfm_score_quantile and sums table.<value field>;
                        // the callback receives the resulting grid.
                        API.FProfile(project, rs.table+"."+modelId + "_rfm_score_quantile", "sum", "", rs.table + "." + rs.value, null, "", true, true, 0, "", 0, false, false, _call =>
                    {
                        try
                        {
                            AGenProfile mp = (AGenProfile)_call;
                            if (mp.Succeeded())
                            {
                                // Row 0 of the grid holds the quantile labels and row 1 holds the
                                // summed values, matched by index.
                                List<string> columns = mp.model.grid[0];
                                List<string> measures = mp.model.grid[1];

                                DataTable _dataTable = new DataTable();
                                _dataTable.Columns.Add("quantile", typeof(int));
                                _dataTable.Columns.Add("sum", typeof(double));
                                _dataTable.Columns.Add("cumm", typeof(double));
                                _dataTable.Columns.Add("cumm%", typeof(double));

                                List<long> quantile = new List<long>();
                                List<double> sum = new List<double>();


                                // When the result has a total row, that row is taken to be the
                                // last entry and left out, so it is neither listed nor added into
                                // the total.
                                int lastRow = measures.Count;
                                if (mp.model.hasTotalRow)
                                    lastRow--;

                                for (int n = 0; n < lastRow; n++)
                                {
                                    // Entries with the null label are skipped, so the table holds
                                    // only numbered quantiles. A label or value that does not
                                    // parse throws and closes the job as failed.
                                    if (columns[n] != SystemMetadata.STDNULL)
                                    {
                                        quantile.Add(long.Parse(columns[n]));
                                        sum.Add(double.Parse(measures[n]));
                                    }
                                }

                                // Swaps whenever a later quantile is larger and moves its sum
                                // along with it, which leaves both lists in descending quantile
                                // order. For example, labels 2, 16, 9 become 16, 9, 2.
                                for (int n = 0; n < quantile.Count; n++)
                                {
                                    for (int m = n; m < quantile.Count; m++)
                                    {
                                        if (quantile[m] > quantile[n])
                                        {
                                            long temp = quantile[m];
                                            quantile[m] = quantile[n];
                                            quantile[n] = temp;

                                            double dtemp = sum[m];
                                            sum[m] = sum[n];
                                            sum[n] = dtemp;
                                        }
                                    }
                                }


                                // The grand total covers only the kept rows, so the last cumm% is
                                // 100 for a non-zero total. A zero total makes every cumm%
                                // non-finite.
                                double total = 0;
                                for (int n = 0; n < quantile.Count; n++)
                                {
                                    total += sum[n];
                                }

                                // Each row adds its sum to the running total. For example, sums
                                // 50, 30, 20 give cumm 50, 80, 100 and cumm% 50, 80, 100.
                                double cume = 0;
                                for (int n = 0; n < quantile.Count; n++)
                                {
                                    cume += sum[n];
                                    _dataTable.Rows.Add(quantile[n], sum[n], cume, cume * 100 / total);
                                }

                                
                                // The caller's callback runs before the job is closed, and if it
                                // throws, the catch below marks the job failed instead.
                                cfunc.Invoke("RFM-SCORE", _dataTable, 3);

                                Job.CloseTask(job, true, new FGenGrid("RFM-SCORE", _dataTable, 3));
                            }
                            else
                                Job.CloseTask(job, false, null);
                        }
                        catch
                        {
                            // Any error while building the table, including a failed cast of the
                            // result, closes the job as failed without passing the exception.
                            Job.CloseTask(job, false, null);
                        }
                    });
                    }));
                }
                catch (Exception e)
                {

                    // The failing step's exception, whose message names the step, is passed to
                    // CloseTask on the dispatcher.
                    dispatcher.BeginInvoke(new Action(() =>
                    {
                        Job.CloseTask(job, false, e);
                    }));

                }


            });



            return wt;
        }


    }
}
