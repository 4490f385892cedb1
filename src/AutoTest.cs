/*
 * Replays recorded server calls and checks their responses against results saved with them. Load
 * splits a file into parallel testCalls and previousResults arrays, and Run executes every call
 * through ARaw on a background task. Each call adds one line to testResult, where an empty check
 * result is stored as "No Error". When all calls are done, the callback set by
 * SetCompletionCallback runs on the application dispatcher. MakeCopy gives a second runner that
 * shares the loaded arrays and callback but keeps its own results.
 */
using BCommon;
using MelvaVex;
using MelvaVex.Proxy;
using MongoDB.Bson;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;

namespace MelvaVex
{
    public class AutoTest
    {
        /// <summary>
        /// Index i of testCalls pairs with index i of previousResults; Load fills both together so
        /// they always have the same count.
        /// </summary>
        public BsonArray testCalls;
        private BsonArray previousResults;
        public List<string> testResult;


        /// <summary>
        /// Invoked on the dispatcher thread after a run; exceptions it throws are ignored.
        /// </summary>
        private Action<AutoTest> onTestComplete;

        /// <summary>
        /// The file is one array that alternates call and result, so pairs are taken from even and
        /// odd positions. For example, 5 elements give x = 2, with calls at 0 and 2 and results at
        /// 1 and 3, and element 4 is ignored. Fewer than two elements, or a read or parse error,
        /// leaves both arrays null and returns false.
        /// </summary>
        public bool Load(string filename)
        {
            try
            {
                BsonArray a = BMongoTools.SerializeArray(System.IO.File.ReadAllText(filename));
                int x = a.Count / 2;
                if (x > 0)
                {
                    testCalls = new BsonArray();
                    previousResults = new BsonArray();
                    for (int i = 0; i < x; i++)
                    {
                        testCalls.Add(a[i * 2]);
                        previousResults .Add(a[(i * 2) + 1]);
                    }
                    return true;
                }
            }
            catch
            {
            }
            this.testCalls = null;
            previousResults = null;
            return false;
        }

        /// <summary>
        /// Returns at once. _Run works on a pool thread, and BeginInvoke sends the callback back to
        /// the UI thread, where window code can use the results.
        /// </summary>
        internal void Run(string project)
        {
            Task.Factory.StartNew(() =>
            {
                this._Run(project);
                App.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        if (onTestComplete != null)
                            onTestComplete(this);

                    }
                    catch
                    {
                    }
                }));
            });
        }

        /// <summary>
        /// Does nothing when no file is loaded, leaving testResult as it was. For each call, a
        /// failed call gives "call failed" and a non-empty "errors" array gives "had errors";
        /// otherwise the method name picks the comparer. A successful call with a null response
        /// records "No Error".
        /// </summary>
        internal void _Run(string project)
        {
            
            if (testCalls != null && previousResults != null)
            {
                this .testResult =new List<string>();
                for (int i = 0; i < this.testCalls.Count; i++)
                {
                    string rs = "";
                    try
                    {
                        BsonDocument bson = BMongoTools.Serialize(this.testCalls[i].ToString());
                        // The call's "project" value goes through ReplaceIfPresent with the
                        // project passed in before the call is executed.
                        BMongoTools.ReplaceIfPresent(bson, "project", project);
                        ARaw raw = new ARaw(bson);
                        raw.Execute();
                        if (raw.Succeeded())
                        {
                            BsonDocument response = raw.response;
                            if (response != null)
                            {
                                if (response.Contains("errors") && response["errors"].IsBsonArray && response["errors"].AsBsonArray.Count > 0)
                                    rs = "had errors";
                                if (rs == "")
                                {
                                    string method = BMongoTools.GetString(bson,"method");
                                    switch (method)
                                    {
                                        case "GenProfile":
                                        case "MultiStats":
                                        case "IProfile":
                                        case "MultiGenProfile":
                                            // A recorded result that is not a document becomes
                                            // null through the as cast; the checker then throws
                                            // and returns its own error text.
                                            rs = CheckGenProfile(response, this.previousResults[i] as BsonDocument);
                                            break;
                                        case "CountDataSet":
                                            rs = CheckCountDataSet(response, this.previousResults[i] as BsonDocument);
                                            break;
                                        case "TransposeView":
                                            rs = CheckTransposeView(response, this.previousResults[i] as BsonDocument);
                                            break;
                                        case "Stats":
                                            rs = CheckStats(response, this.previousResults[i] as BsonDocument);
                                            break;
                                        default:
                                            rs = method + " has no test";
                                            break;

                                    }
                                }
                            }
                        }
                        else
                            rs = "call failed";
                    }
                    catch (Exception ex)
                    {
                        // An exception while parsing or executing becomes that call's result text,
                        // so one bad call does not stop the rest.
                        rs = ex.Message;
                    }

                    if (rs == "")
                        rs = "No Error";
                    this.testResult.Add(rs);
                }
            }
        }

        /// <summary>
        /// Fails on the first length difference or unequal string. Errors are returned as the
        /// exception message rather than thrown.
        /// </summary>
        private string CheckStats(BsonDocument response, BsonDocument org)
        {
            try
            {
                List<string> values = BMongoTools.BsonStringArrayToList(response, "values");
                List<string> org_values = BMongoTools.BsonStringArrayToList(org, "values");

                if (values.Count != org_values.Count)
                    return "values are not the same size";

                for (int i = 0; i < values.Count; i++)
                {
                    if(values[i]!=org_values[i])
                        return "values do not match";
                }
                return "";

            }
            catch(Exception ex)
            {
                return ex.Message;
            }

        }

        /// <summary>
        /// Compares element by element over the response's data. When the recorded data is shorter,
        /// indexing throws and the exception message becomes the result.
        /// </summary>
        private string CheckTransposeView(BsonDocument response, BsonDocument oeg)
        {
            try
            {
                List<string> data = BMongoTools.BsonStringArrayToList(response, "data");
                List<string> org_data = BMongoTools.BsonStringArrayToList(oeg, "data");
                
                    for (int i = 0; i < data.Count; i++)
                    {
                        if (data[i] != org_data[i])
                            return "data does not match";
                    }
                
                return "";

            }
            catch(Exception ex )
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// The copy holds the same array instances and callback but has no testResult until it runs
        /// itself.
        /// </summary>
        internal AutoTest MakeCopy()
        {
            AutoTest at = new AutoTest();
            at.testCalls = this.testCalls;
            at.previousResults = this.previousResults;
            at.onTestComplete = onTestComplete;

            return at;
        }

        /// <summary>
        /// The grid at model.grid is compared cell by cell over the response's rows and cells. Any
        /// exception, such as a missing model or grid, gives the fixed text "GenProfile does not
        /// compare" instead of the exception message.
        /// </summary>
        private string CheckGenProfile(BsonDocument response, BsonDocument org)
        {
            try
            {
                List<List<string>> grid = BMongoTools.BsonStringArrayToListList(
                    response["model"].AsBsonDocument["grid"].AsBsonArray);

                List<List<string>> org_grid = BMongoTools.BsonStringArrayToListList(
                    org["model"].AsBsonDocument["grid"].AsBsonArray);
                //compare grids

                for (int i = 0; i < grid.Count; i++)
                {
                    List<string> l = grid[i];
                    List<string> l_org = org_grid[i];

                    for (int j = 0; j < l.Count; j++)
                    {
                        if (l[j] != l_org[j])
                            return "grids do not match";

                    }

                }

                
                return "";

            }
            catch
            {

            }
            return "GenProfile does not compare";
        }
        /// <summary>
        /// Compares the "outerTotalCounts" values position by position over the response's array.
        /// Any exception gives the fixed text "CountDataSet does not compare".
        /// </summary>
        private string CheckCountDataSet(BsonDocument response, BsonDocument org)
        {
            //compare outer total count arrays
            try
            {
                List<Int64> outerTotalCount = BMongoTools.BsonLongArrayToList(response,"outerTotalCounts");
                List<Int64> org_outerTotalCount = BMongoTools.BsonLongArrayToList(org, "outerTotalCounts");

                for(int i=0;i<outerTotalCount.Count;i++){
                    if(outerTotalCount[i]!=org_outerTotalCount[i]){
                        return "outerTotalCounts do not match";
                    }
                }
                return "";
            }
            catch
            {

            }
            return "CountDataSet does not compare";
        }

        internal void SetCompletionCallback(Action<AutoTest> _onTestComplete)
        {
            this.onTestComplete = _onTestComplete;
        }

        /// <summary>
        /// Null until a run with loaded calls; afterwards it holds one entry per test call, in call
        /// order.
        /// </summary>
        internal List<string> GetResults()
        {
            return this.testResult;
        }
    }
}
