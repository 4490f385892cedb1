/*
 * Defines the data types nested in MainWindow. Set is a tree item for one named data set: its
 * constructor registers the set with the current database structure and hangs it under a per-table
 * node in the shared userNodes list, creating that node on first use. ModelEntry pairs a
 * DataTableModel with an optional data-set document and a name, and converts to and from BSON.
 * ExcelDataTableSet groups ModelEntry objects with an optional report document; it reads either a
 * single legacy model or a dataModels array but writes only the array.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Controls;
using BCommon;
using MongoDB.Bson;
using Telerik.Windows.Controls;

namespace MelvaVex
{
    public partial class MainWindow
    {
        #region Class defs
        public class Set : TreeViewItem
        {
            public string table;
            public BsonDocument definition;
            public new static bool IsDelayed = false;
            public string user;
            public string Name;
            public int records;
            public int flags; // 1=persistent 2=proxy	
            public string package;
            public List<string> template;

            /// <summary>
            /// Fields are assigned before the database call and the tree lookup, since both use
            /// table and Name. Registration is skipped when UIStructure.database is null.
            /// </summary>
            public Set(string _table, string _name, string _user, BsonDocument _definition, int _flags, string _package, List<string> _template)
            {
                BTools.DJTreeviewItem(this);

                package = _package;
                flags = _flags;
                Name = _name;
                table = _table;
                definition = _definition;
                user = _user;
                Header = Name;     

                ContextMenu = setPopup;
                template = _template;

                if (UIStructure.database != null)
                {
                    UIStructure.database.AddDataSet(table, Name, definition);
                }
                
                this.Style = System.Windows.Application.Current.FindResource("MaterialDesignTreeViewItem") as System.Windows.Style;

                // Only bit 1 is tested. For example, flags 3 gives 3 & 1 = 1 and a dark green
                // label, while flags 2 gives 0 and keeps the style's foreground.
                if ((flags & 1) == 1)
        		{
                	this.Foreground = MelvaVex.BCommon.MenuHelper.darkGreenColor;
        		}
                
                // look for table node under userNodes
                // if found attach there, if not create
                
                bool found = false;
                // Matching is an exact, case-sensitive comparison of the header text with the
                // table name, and the first match wins.
                foreach (TreeViewItem chk in userNodes)
                {
                    if (chk.Header.ToString() == table)
                    {
                        chk.Items.Add(this);
                        found = true;
                        break;
                    }
                }
                // The new node goes into userNodes so that later sets with the same table join it
                // instead of creating another node.
                if (found == false)
                {
                    TreeViewItem tvi = BTools.DJTreeviewItem();
                    tvi.Header = table;
                    userNodes.Add(tvi);
                    tvi.Items.Add(this);

                    foreach (TreeViewItem chk in olduserNodes)
                    {
                        if (chk.Header.ToString() == table)
                        {
                            tvi.IsExpanded = chk.IsExpanded;
                            break;
                        }
                    }
                }

            }

            /// <summary>
            /// Returns Name, the same text used for Header.
            /// </summary>
            public override string ToString()
            {
                return Name;
            }

        }
        
       public class ModelEntry
		    {
		        public DJServer.BCommon.DataTableModel model;
		        public BsonDocument dataSet;
		        private BsonDocument asBsonDocument;

				public override string ToString()
				{
					return name;
				}

		        public string name = "No Name";

		        public ModelEntry(DJServer.BCommon.DataTableModel _model, BsonDocument _dataSet, string _name)
		        {
		            model = _model;
		            dataSet = _dataSet;
		            name = _name;
		        }

		        public ModelEntry()
		        {

		        }

		        /// <summary>
		        /// Builds an entry from a bare model document, as found in the legacy format.
		        /// dataSet stays null and the name stays the default.
		        /// </summary>
		        internal static ModelEntry CreateModelOnly(BsonDocument modelOnly)
		        {
		            ModelEntry me = new ModelEntry();
			
					me.model = new DJServer.BCommon.DataTableModel(modelOnly, false);
					me.dataSet = null;
					me.name = "No Name";

		            return me;
		        }

		        /// <summary>
		        /// Expects a model subdocument and a modelName string, and the BsonDocument indexer
		        /// throws when either key is missing. dataSet is optional.
		        /// </summary>
		        internal static ModelEntry CreateFull(MongoDB.Bson.BsonDocument bmodel)
		        {
		            ModelEntry me = new ModelEntry();
			
					me.model = new DJServer.BCommon.DataTableModel(bmodel["model"].AsBsonDocument, false);
					if (bmodel.Contains("dataSet"))
					{
						me.dataSet = bmodel["dataSet"].AsBsonDocument;
					}
					me.name = bmodel["modelName"].AsString;

		            return me;
		        }

		        /// <summary>
		        /// Writes model and dataSet only when they are non-null, but always writes
		        /// modelName; these are the same keys CreateFull reads back.
		        /// </summary>
		        internal MongoDB.Bson.BsonDocument Serialize()
		        {
		            BsonDocument dm = new BsonDocument();
                    if (model != null)
                    {
                        dm["model"] = model.Serialize();
                    }
                    if (dataSet != null)
                    {
                        dm["dataSet"] = dataSet;
                    }
                    dm["modelName"] = name;
		            return dm;
		        }

		        /// <summary>
		        /// Returns null when no model is set, so callers must handle a missing table.
		        /// </summary>
		        internal System.Data.DataTable GetDataTableExcel()
		        {
		            if (model != null)
		            {
		                return model.GetDataTableExcel();
		            }
		            return null;
		        }
		    }

        public class ExcelDataTableSet
        {
            public List<ModelEntry> dataModels = new List<ModelEntry>();
            public BsonDocument report;
            public string name = "";
            public string description = "";

            public ExcelDataTableSet()
            {

            }

            /// <summary>
            /// name must be present or the indexer throws. When both a legacy model document and a
            /// dataModels array exist, the legacy entry is added first and the array entries
            /// follow. Each array element is cast to BsonDocument, so a non-document element
            /// throws.
            /// </summary>
            public ExcelDataTableSet(BsonDocument doc)
            {
                name = doc["name"].AsString;
                description = BMongoTools.GetString(doc, "description"); 

                if (doc.Contains("model") && doc["model"].IsBsonDocument)
                {
                    // save the occassional need to support an older format
                    dataModels.Add(ModelEntry.CreateModelOnly(doc["model"].AsBsonDocument));
                }

                if (doc.Contains("dataModels") && doc["dataModels"].IsBsonArray)
                {
                    foreach(BsonDocument bmodel in doc["dataModels"].AsBsonArray)
                    {
                        dataModels.Add(ModelEntry.CreateFull(bmodel));
                    }
                }

                // A report value that is not a document makes AsBsonDocument throw.
                if (doc.Contains("report"))
                {
                    this.report = doc["report"].AsBsonDocument;
                }
            }

            /// <summary>
            /// Always writes dataModels, even as an empty array, and never the legacy model key, so
            /// a saved set reloads through CreateFull. Any exception makes it return null, so
            /// callers must check the result.
            /// </summary>
            internal BsonDocument Serialize()
            {
                try
                {
                    BsonDocument dr = new BsonDocument();
                    BsonArray amodels = new BsonArray();
                    foreach(ModelEntry me in dataModels)
                    {
                        amodels.Add(me.Serialize());
                        
                    }
                    dr["dataModels"] = amodels;
                    
                    if (report != null)
                    {
                        dr["report"] = report;
                    }
                    dr["name"] = name;
                    dr["description"] = description;
                    return dr;
                }
                catch
                {
                }
                return null;
            }
        }

        public enum GlobalStylingMode
        {
            OFF,
            ON
        }
    }//^^
    #endregion

}
