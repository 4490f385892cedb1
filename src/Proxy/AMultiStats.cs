/*
 * Holds a grid of named statistics, sends its definition to the server and shows the returned
 * values as Telerik tiles. MMStats owns the definition (rows, columns, entries, data filter,
 * optional generator profile and global thresholds) and reads or writes it as BSON; MStatEntry
 * holds one statistic, its thresholds and the tile built for it. MMStats.Calculate wraps the
 * definition in an AMultiStats proxy, whose Execute builds the request with Build, posts it and
 * replaces the entries and model from the response. Render then clears the tile view and adds one
 * tile per entry through GetAsPanel, whose ratio arrows appear only after LoadStoredImages has
 * run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.IO;
using MongoDB.Bson;
using MelvaVex;
using BCommon;
using MelvaVex.BCommon;
using MelvaVex.Proxy;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media;
using Telerik.Windows.Controls;
using System.Windows.Documents;
using DJServer.BCommon;
using Telerik.Windows.SyntaxEditor;
using MelvaVex.CustomControls;
using System.Runtime.ConstrainedExecution;
using MaterialDesignThemes.Wpf;
using System.Net.Http;
using Parquet.Serialization;
using Parquet.Schema;

namespace MelvaVex.Proxy
{
    /// <summary>
    /// Proxy request for a multi-statistics definition; it keeps the project name, the definition
    /// and an extra filter that is combined into the request only when Build runs.
    /// </summary>
    public class AMultiStats : ABase, IDataModelProvider, ICanSerializeAPI, IDataTableModelAPI
    {

        
        /// <summary>
        /// One statistic: the request fields, the display text and ratio returned by the server,
        /// the thresholds that pick its arrow and the tile last built for it.
        /// </summary>
        public class MStatEntry
        {
            public string field;
            public string value;
            public string format;
            public string label;
            /// <summary>
            /// Shown as "?" until a value is loaded from a response or a model.
            /// </summary>
            public string data = "?";
            /// <summary>
            /// An empty ratio means GetAsPanel draws no percentage or arrow row.
            /// </summary>
            public string ratio = "";

            public BsonDocument response;

            public TargetSet dataSet;
            public TargetSet targetSet;

            public UIElement uiPanel;
            public int gaugeType;

            /// <summary>
            /// With the defaults the ratio bands are below 0.9, 0.9 up to 0.95, 0.95 to 1.05, above
            /// 1.05 up to 1.1, and above 1.1; the bands only make sense while lowest is not above
            /// low and high is not above highest.
            /// </summary>
            public double lowest = 0.9;
            public double low = 0.95;

            public double highest =1.1;
            public double high = 1.05;

            /// <summary>
            /// Round-tripped through the BSON constructor and Serialize, defaulting to 0 when a
            /// document lacks them.
            /// </summary>
            public double min;
            public double max;
            public double avg;
            public double tmin;
            public double tmax;
            public double tavg;

            /// <summary>
            /// Shared by all entries; it becomes true once any image has been created in
            /// LoadStoredImages, and until then GetAsPanel draws no ratio row.
            /// </summary>
            private static bool imagesAvailable = false;

            /// <summary>
            /// Order matters: GetAsPanel picks arrows by position 0 to 4 in the list built from
            /// this array.
            /// </summary>
            private static string[] imageFiles = new string[] { "0_Down", "1_Red", "0_Yellow", "1_Green", "4_Up" };
            /// <summary>
            /// Loads each named image from the application's pack resources into the shared
            /// arrowImages list; a file that fails to load is skipped by the empty catch and the
            /// loop carries on. Calling it again appends the images a second time, leaving the
            /// first five positions as they were.
            /// </summary>
            public static void LoadStoredImages()
            {
                foreach (var imageFile in imageFiles)
                {

                    try
                    {
                        BitmapImage bitmapImage = new BitmapImage(new Uri("pack://application:,,,/Images/" + imageFile + ".png"));
                        if (bitmapImage != null)
                        {
                            arrowImages.Add(new StoredArrowImages()
                            {
                                name = imageFile,
                                image = bitmapImage,
                            });
                        }
                        imagesAvailable = true;
                    }
                    catch { };
                }
            }

            static private List<StoredArrowImages> arrowImages = new List<StoredArrowImages>();
            public class StoredArrowImages
            {
                public BitmapImage image;
                public string name;

            }

            /// <summary>
            /// Blank entry, filled in field by field by SetFromModel.
            /// </summary>
            public MStatEntry()
            {
            }
            /// <summary>
            /// Reads one entry from a definition entry or a server result. field, value, format and
            /// label must be present as strings or the indexer or AsString throws; every other key
            /// is optional, with thresholds falling back to the field initializers and the
            /// statistics to 0.
            /// </summary>
            public MStatEntry(BsonDocument doc)
            {
                response = doc;
                field = doc["field"].AsString;
                value = doc["value"].AsString;
                format = doc["format"].AsString;
                label = doc["label"].AsString;
                data = doc.GetStringOrDefault("data", "?");
                ratio = doc.GetStringOrDefault("ratio", "");
                if (doc.Contains("dataSet"))
                {
                    dataSet = new TargetSet(doc["dataSet"].AsBsonDocument);
                }
                if (doc.Contains("targetSet"))
                {
                    targetSet = new TargetSet(doc["targetSet"].AsBsonDocument);
                }
                low = doc.GetDoubleOrDefault("low", low);
                lowest = doc.GetDoubleOrDefault("lowest", lowest);
                high = doc.GetDoubleOrDefault("high", high);
                highest = doc.GetDoubleOrDefault("highest", highest);

                min = doc.GetDoubleOrDefault("min", 0);
                max = doc.GetDoubleOrDefault("max", 0);
                avg = doc.GetDoubleOrDefault("avg", 0);
                tmin = doc.GetDoubleOrDefault("tmin", 0);
                tmax = doc.GetDoubleOrDefault("tmax", 0);
                tavg = doc.GetDoubleOrDefault("tavg", 0);
                gaugeType = doc.GetIntegerOrDefault("gaugeType", 0);
            }


            /// <summary>
            /// Builds a tile with the label above the data text and, when a numeric ratio is
            /// present and images are loaded, a percentage with an arrow; a bottom row of zero
            /// height holds settings and trash icons. Colours come from msp.styling when it is set,
            /// otherwise from the MMStats brushes, and the finished tile is tagged with this entry
            /// and kept in uiPanel.
            /// </summary>
            public UIElement GetAsPanel(DataGridMStatsPanel msp, bool USINGTILES, int r, int c)
            {
                var rtvi = MakeNewTile();
                rtvi.AllowDrop = true;
                rtvi.Drop += Rtvi_Drop;

                // Text is 24 points, or 18 when Login.SCALE is exactly 1.
                double fontSize = 24;
                if (Login.SCALE == 1)
                {
                    fontSize = 18;
                }

                StackPanel innerPanel = new StackPanel();
                innerPanel.Orientation = Orientation.Vertical;

                Label lab = new Label();
                lab.FontSize = fontSize;
                lab.Content = label;
                lab.HorizontalAlignment = HorizontalAlignment.Center;
                innerPanel.Children.Add(lab);

                lab.Foreground = msp.styling != null ? msp.styling.foreground : MMStats.blackBrush;
                // Each text label is collected on the tile so its colours can be reached together
                // through the tile.
                rtvi.labels.Add(lab);

                StackPanel subpanel = new StackPanel();
                subpanel.Orientation = Orientation.Horizontal;

                Label datalab = new Label();
                datalab.Content = data;
                datalab.FontSize = fontSize;
                subpanel.Children.Add(datalab);
                subpanel.HorizontalAlignment = HorizontalAlignment.Center;
                innerPanel.Children.Add(subpanel);

                datalab.Foreground = msp.styling != null ? msp.styling.foreground : MMStats.blackBrush;
                rtvi.labels.Add(datalab);

                if (imagesAvailable && ratio != "")
                {
                    double rx;
                    // A ratio that does not parse as a number gets no ratio row at all.
                    if (double.TryParse(ratio, out rx))
                    {
                        StackPanel subpanel2 = new StackPanel();
                        subpanel2.Orientation = Orientation.Horizontal;

                        Label datalabRatio = new Label();
                        // Rounds to a whole percent: a ratio of 0.934 gives 93.4 + 0.5 = 93.9,
                        // truncated to 93 and shown as "93%".
                        datalabRatio.Content = ((int)(rx * 100 + 0.5)).ToString() + "%";
                        datalabRatio.FontSize = fontSize;
                        subpanel2.Children.Add(datalabRatio);
                        datalabRatio.Foreground = msp.styling != null ? msp.styling.foreground : MMStats.blackBrush;
                        rtvi.labels.Add(datalabRatio);
                        
                        
                        Image img = new Image();
                        img.Width = 32;
                        img.Height = 32;
                        img.HorizontalAlignment = HorizontalAlignment.Center;
                        // Checks run lowest, low, highest, high in that order, so with the
                        // defaults 0.85 takes image 0, 0.93 image 1, 1.2 image 4, 1.07 image 3 and
                        // 1.0 image 2.
                        if (rx < lowest)
                        {
                            img.Source = arrowImages[0].image;
                        }
                        else if (rx < low)
                        {
                            img.Source = arrowImages[1].image;
                        }
                        else if (rx > highest)
                        {
                            img.Source = arrowImages[4].image;
                        }
                        else if (rx > high)
                        {
                            img.Source = arrowImages[3].image;
                        }
                        else
                        {
                            img.Source = arrowImages[2].image;
                        }
                        subpanel2.Children.Add(img);

                        subpanel2.HorizontalAlignment = HorizontalAlignment.Center;

                        innerPanel.Children.Add(subpanel2);
                    }
                }

                innerPanel.HorizontalAlignment = HorizontalAlignment.Center;
                innerPanel.VerticalAlignment = VerticalAlignment.Center;
                PackIcon pi = new PackIcon();
                pi.Kind = PackIconKind.CogSync;
                Label settionsLabel = new Label();
                settionsLabel.Width = 40;
                settionsLabel.Height = 40;
                settionsLabel.Content = pi;
                settionsLabel.HorizontalAlignment = HorizontalAlignment.Left;
                settionsLabel.VerticalAlignment = VerticalAlignment.Bottom;
                settionsLabel.Foreground = msp.styling != null ? msp.styling.foreground : MMStats.blackBrush;

                PackIcon pi2 = new PackIcon();
                pi2.Kind = PackIconKind.TrashCan;
                Label trashLabel = new Label();
                trashLabel.Width = 40;
                trashLabel.Height = 40;
                trashLabel.Content = pi2;
                trashLabel.HorizontalAlignment = HorizontalAlignment.Left;
                trashLabel.VerticalAlignment = VerticalAlignment.Bottom;
                trashLabel.Margin = new Thickness(20, 0, 0, 0);
                
                trashLabel.Foreground = msp.styling != null ? msp.styling.foreground : MMStats.blackBrush;

                Grid grid = new Grid();
                grid.RowDefinitions.Add(new RowDefinition());
                grid.RowDefinitions.Add(new RowDefinition());
                // Zero height hides the settings and trash icons; the row is stored on the tile so
                // its height can be changed to reveal them.
                grid.RowDefinitions[1].Height = new GridLength(0);
                grid.Children.Add(innerPanel);
                Grid.SetRow(settionsLabel, 1);
                Grid.SetRow(trashLabel, 1);
                grid.Children.Add(settionsLabel);
                grid.Children.Add(trashLabel);
                rtvi.settingsLabel = settionsLabel;
                rtvi.settingsRow = grid.RowDefinitions[1];
                rtvi.trashLabel = trashLabel;

                Border b = new Border();
                b.BorderThickness = new Thickness(2d);
                b.BorderBrush = MMStats.darkGrayBrush;
                b.Child = grid;
                b.Background = msp.styling != null ? msp.styling.background : MMStats.whiteBrush;
                // With styling, the tile itself takes the border and background and the inner
                // border uses the styling thickness.
                if (msp.styling != null)
                {
                    b.BorderThickness = DashBoardExControl.FormStyling.T0;
                    rtvi.BorderThickness = DashBoardExControl.FormStyling.T2;
                    b.BorderBrush = msp.styling.foreground;
                    rtvi.BorderBrush = msp.styling.foreground;
                    rtvi.Background = msp.styling.background;
                }
                rtvi.Content = b;
                // Tag links the tile back to this entry so code holding only the tile can find its
                // statistic.
                rtvi.Tag = this;
                uiPanel = rtvi;
                return rtvi;
            }
            #region dropActions
            /// <summary>
            /// Tile subclass that keeps references to its settings row, icon labels and text labels
            /// so they can be reached from the tile.
            /// </summary>
            public class RadTileViewItemEx : RadTileViewItem
            {

                internal RowDefinition settingsRow;
                internal Label settingsLabel;
                internal Label trashLabel;
                internal bool actionsSet;

                public List<Label> labels = new List<Label>();
            }

            /// <summary>
            /// FindResource throws if the style key is not among the application's resources.
            /// </summary>
            private RadTileViewItemEx MakeNewTile()
            {
                //to handle drops we need a subtype rather than what is made in generic code
                var x = new RadTileViewItemEx();
                x.Style = Application.Current.FindResource("NoHeadeRadTileViewItemStyle") as System.Windows.Style;
                return x;
            }

            private void Rtvi_Drop(object sender, DragEventArgs e)
            {
                TileDropForwarder(sender, e);
            }

            /// <summary>
            /// Walks from the sender up to the root of the visual tree, keeping the nearest
            /// ancestor of each of four control types, then hands the drop to one of them: a stats
            /// panel inside a DashBoardExControl first, otherwise a DashBoardTilesControl,
            /// otherwise a stats panel inside a DynamicReportFormControl. If none match, the drop
            /// is ignored; sender must be a DependencyObject or the cast throws.
            /// </summary>
            public static void TileDropForwarder(Object sender, DragEventArgs e)
            {
                DependencyObject p = (DependencyObject)sender;
                DataGridMStatsPanel msp = null;
                DashBoardExControl dbex = null;
                DashBoardTilesControl dbti = null;
                DynamicReportFormControl drf = null;

                while (p != null)
                {
                    // The loop ends only after GetParent returns null, so every ancestor up to the
                    // root is checked, and each null-check keeps the nearest match of its type.
                    p = VisualTreeHelper.GetParent(p);
                    if (msp == null)
                    {
                        msp = p as DataGridMStatsPanel;
                    }
                    if (dbex == null)
                    {
                        dbex = p as DashBoardExControl;
                    }
                    if (dbti == null)
                    {
                        dbti = p as DashBoardTilesControl;
                    }
                    if (drf == null)
                    {
                        drf = p as DynamicReportFormControl;
                    }
                }
                if (msp != null && dbex != null)
                {
                    dbex.TileDropWorkAround(msp, e);
                    return;
                }
                else
                if (dbti != null)
                {
                    dbti.TileDropWorkAround(sender, e);
                    return;
                }

                if (msp != null && drf != null)
                {
                    drf.TileDropWorkAround(msp, e);
                }
            }
            #endregion


            /// <summary>
            /// Writes the entry back in the shape the BSON constructor reads; null field and value
            /// become empty strings, while format and label are written as they are and data and
            /// ratio are left out. Any exception yields null.
            /// </summary>
            internal BsonDocument Serialize()
            {
                try
                {
                    BsonDocument doc = new BsonDocument();
                    doc["field"] = field != null ? field: "";
                    doc["value"] = value != null ? value : "";
                    doc["format"] = format;
                    doc["label"] = label;

                    if (dataSet != null)
                    {
                        doc["dataSet"] = dataSet.Serialize();
                    }
                    if (targetSet != null)
                    {
                        doc["targetSet"] = targetSet.Serialize();
                    }
                    doc["low"] = low;
                    doc["lowest"] = lowest;
                    doc["high"] = high;
                    doc["highest"] = highest;
                    doc["min"] = min;
                    doc["max"] = max;
                    doc["avg"] = avg;
                    doc["tmin"] = tmin;
                    doc["tmax"] = tmax;
                    doc["tavg"] = tavg;
                    doc["gaugeType"] = gaugeType;
                    return doc;
                }
                catch { }
                return null;
            }
        }

        /// <summary>
        /// Definition of a statistics grid together with its latest server results; it serializes
        /// itself as a request, rebuilds from saved definitions or a DataTableModel, and renders
        /// its entries as tiles.
        /// </summary>
        public class MMStats
        {
            public int rows;
            public int columns;
            public TargetSet dataSet;

            public List<MStatEntry> entries = new List<MStatEntry>();

            public AGenProfile genProfile;

            /// <summary>
            /// Shared brushes used by GetAsPanel as default colours when a panel has no styling.
            /// </summary>
            public static SolidColorBrush darkGrayBrush = new SolidColorBrush(Colors.DarkGray);
            public static SolidColorBrush whiteBrush = new SolidColorBrush(Colors.White);
            public static SolidColorBrush lightGrayBrush = new SolidColorBrush(Colors.LightGray);
            public static SolidColorBrush blackBrush = new SolidColorBrush(Colors.Black);


            /// <summary>
            /// Extra report document, sent with the request only when a genProfile is set.
            /// </summary>
            public BsonDocument report;

            //for the model results
            public DataTableModel model;



            #region globalFormat
            /// <summary>
            /// Global formatting and thresholds, sent only in the genProfile shape of the request;
            /// the thresholds match the MStatEntry defaults.
            /// </summary>
            public string globalFormat = "F0";
            public double globalLowest = 0.90d;
            public double globalLow = 0.95d;
            public double globalHigh = 1.05d;
            public double globalHighest = 1.10d;

            public int globalMode = 0;

            #endregion



            public MMStats()
            {
            }

            /// <summary>
            /// Empties the tile view and sets its column count from columns; rows is not applied to
            /// the view here.
            /// </summary>
            internal void MakeGrid(DataGridMStatsPanel uc, Grid grid)
            {
               

                uc.rtv.Items.Clear();
                if (uc.rtv!=null)
                {
                    (uc.rtv as RadTileView).ColumnsCount = columns;
                }
            }

            /// <summary>
            /// Combines two filters with "and" by adding b into a, so a itself is changed and
            /// returned; if either is null the other is returned, and two nulls give null. Callers
            /// pass a copy when the original must stay intact.
            /// </summary>
            private TargetSet AndTargetSets(TargetSet a, TargetSet b)
            {
                if (a == null)
                    return b;
                if (b == null)
                    return a;

                a.AddTargetSet("and", b);
                return a;
            }

            /// <summary>
            /// Same combination for a filter held as BSON: a null document returns b, a null b
            /// returns a TargetSet built from the document, otherwise a new TargetSet is built from
            /// the document before b is added.
            /// </summary>
            private TargetSet AndTargetSets(BsonDocument a, TargetSet b)
            {
                if (a == null)
                {
                    return b;
                }

                if (b == null)
                    return new TargetSet(a);

                TargetSet tsA = new TargetSet(a);
                tsA.AddTargetSet("and", b);
                return tsA;
            }


            /// <summary>
            /// Runs the definition on the server for the active project; model is cleared first so
            /// a run whose response has no model leaves none behind, and a successful Execute
            /// refills entries and model on this object.
            /// </summary>
            internal void Calculate(TargetSet secondaryFilter)
            {
                model = null;
                AMultiStats am = new AMultiStats(UISystem.activeproject, this, secondaryFilter);
                am.Execute();
                am.Succeeded();
            }

            private BsonArray SerializeEntries()
            {
                BsonArray a = new BsonArray();
                for (int i = 0; i < entries.Count; i++)
                {
                    a.Add(entries[i].Serialize());
                }
                return a;
            }

            /// <summary>
            /// Clears the tile view, then adds one tile per entry in list order; nothing is added
            /// when the view is not a RadTileView.
            /// </summary>
            internal void Render(DataGridMStatsPanel uc, Grid grid)
            {
                MakeGrid(uc, grid);

                int r = 0; int c = 0;

                var rtv = uc.rtv as RadTileView;
                for (int i = 0; i < entries.Count; i++)
                {
                    var y = entries[i];
                    if (rtv != null)
                    {
                        UIElement uI = y.GetAsPanel(uc,true, r, c);
                        // GetAsPanel returns a RadTileViewItemEx, so this cast yields the tile
                        // itself.
                        rtv.Items.Add(uI as RadTileViewItem);
                    }
                }
            }

            internal void Add(MStatEntry mStatEntry)
            {
                entries.Add(mStatEntry);
            }

            /// <summary>
            /// Builds the MultiStats request in one of two shapes. With a genProfile, the profile
            /// is copied through Serialize and Create so the stored one is untouched, its target
            /// set is and-combined with a copy of dataSet and then with secondaryFilter, and the
            /// report and global settings are sent instead of the entries. Without one, the entries
            /// are sent and dataSet, secondaryFilter or both combined become the request's dataSet.
            /// </summary>
            internal BsonDocument Serialize(TargetSet secondaryFilter)
            {
                BsonDocument doc = new BsonDocument();
                doc["method"] = "MultiStats";
                doc["rows"] = rows;
                doc["columns"] = columns;

                if (genProfile != null)
                {
                    var d = AGenProfile.Create(genProfile.Serialize());

                    // Example: profile filter P, dataSet D and secondary filter F give P and D and
                    // F; with only F present the result is F itself.
                    var tsNew = AndTargetSets(d.targetSet, dataSet != null ? new TargetSet(dataSet.Serialize()) : null);
                    tsNew = AndTargetSets(tsNew, secondaryFilter);
                    // SerializeOrNull leaves the profile without a target set when all three
                    // filters were null.
                    d.targetSet = TargetSet.SerializeOrNull(tsNew);
                    
                    doc["genProfile"] = d.Serialize();

                    if (report != null)
                    {
                        doc["report"] = report;
                    }

                    doc["globalFormat"] = globalFormat;

                    doc["globalLowest"] = globalLowest;
                    doc["globalLow"] = globalLow;
                    doc["globalHigh"] = globalHigh;
                    doc["globalHighest"] = globalHighest;

                    doc["globalFormat"] = globalFormat;

                    doc["globalMode"] = globalMode;


                }
                else
                {
                    doc["entries"] = SerializeEntries();
                    if (dataSet != null)
                    {
                        if (secondaryFilter == null)
                        {
                            //this filter is used to filter the input document
                            doc["dataSet"] = dataSet.Serialize();
                        }
                        else
                        {                                                   
                            //lets use a copy 
                            TargetSet ts = new TargetSet(dataSet.Serialize());
                            //no short cut here - we take the already serialized set and then add in 
                            ts.AddTargetSet("and", secondaryFilter);
                            doc["dataSet"] = ts.Serialize();
                        }
                    }
                    else if (secondaryFilter != null)
                    {
                        // With no dataSet defined, the secondary filter alone filters the input.
                        doc["dataSet"] = secondaryFilter.Serialize();
                    }
                }

                return doc;
            }

            /// <summary>
            /// Wraps the definition in a proxy for the active project without running it; the
            /// caller decides when to Execute.
            /// </summary>
            internal ABase GetProxyObject(TargetSet secondaryFilter)
            {
                AMultiStats aS = new AMultiStats(UISystem.activeproject, this, secondaryFilter);

                return aS;
            }

            /// <summary>
            /// Reads a saved report's definition; if def or its definition key is missing or not a
            /// document, the exception is swallowed and the object keeps its defaults.
            /// </summary>
            public MMStats(Report report)
            {
                try
                {
                    var definition = report.def["definition"].AsBsonDocument;
                    Deserialize(definition);
                }
                catch { }
            }

            /// <summary>
            /// Loads a definition in place. The entry list is replaced only when entries holds an
            /// array, and each element must be a document or the foreach cast throws; dataSet,
            /// genProfile and the globals keep their current values when their keys are absent.
            /// </summary>
            public void Deserialize(BsonDocument defintion)
            {

                rows = defintion.GetAsInt("rows");
                columns = defintion.GetAsInt("columns");
                if (defintion.Contains("entries"))
                {
                    if (defintion["entries"].IsBsonArray)
                    {
                        var entryArray = defintion["entries"].AsBsonArray;
                        entries.Clear();
                        foreach (BsonDocument entry in entryArray)
                        {
                            entries.Add(new MStatEntry(entry));
                        }
                    }
                }

                if (defintion.Contains("dataSet"))
                {
                    dataSet = new TargetSet(defintion["dataSet"].AsBsonDocument);
                }

                if (defintion.Contains("genProfile"))
                {
                    genProfile = AGenProfile.Create(defintion["genProfile"].AsBsonDocument);
                }


                report = defintion.GetDocumentOrNull("report");

                globalFormat = defintion.GetStringOrDefault("globalFormat", globalFormat);

                globalLowest = defintion.GetDoubleOrDefault("globalLowest", globalLowest);
                globalLow = defintion.GetDoubleOrDefault("globalLow", globalLow);
                globalHigh = defintion.GetDoubleOrDefault("globalHigh", globalHigh);
                globalHighest = defintion.GetDoubleOrDefault("globalHighest", globalHighest);

                globalMode = defintion.GetIntegerOrDefault("globalMode", globalMode);
            }

            /// <summary>
            /// Rebuilds entries from a model grid whose rows 0, 1 and 2 hold labels, data text and
            /// ratios, one column per entry; the count comes from row 1, so a row of 3 data cells
            /// gives 3 entries. If a row is missing or shorter, the exception is caught and the
            /// entries filled so far remain, with model already assigned.
            /// </summary>
            internal void SetFromModel(DataTableModel _model)
            {

                model = _model;
                try
                {
                    entries.Clear();
                    for (int i = 0; i < model.grid[1].Count; i++)
                    {
                        entries.Add(new MStatEntry());
                    }
                    var data = model.grid[1];
                    var ratio = model.grid[2];
                    var label = model.grid[0];

                    for (int i = 0; i < entries.Count; i++)
                    {
                        entries[i].data = data[i];
                        entries[i].ratio = ratio[i];
                        entries[i].label = label[i];
                    }
                }
                catch { };
            }
        }

        public string project;

        MMStats mmstats;
        TargetSet secondaryFilter;
        /// <summary>
        /// Used by MMStats to run a live definition; results are written into the same MMStats
        /// instance the caller holds.
        /// </summary>
        public AMultiStats(string _project, MMStats _mmstats, TargetSet _secondaryFilter)
        {
            project = _project;
            mmstats = _mmstats;

            secondaryFilter = _secondaryFilter;
        }

        /// <summary>
        /// Rebuilds a proxy from a stored request document; secondaryFilter stays null, since a
        /// filter combined earlier is read back as part of dataSet or of the profile.
        /// </summary>
        public AMultiStats(BsonDocument doc)
        {
            mmstats = new MMStats();
            mmstats.Deserialize(doc);
            if (doc.Contains("project"))
            {
                project = doc["project"].AsString;
            }
        }

        /// <summary>
        /// Serializes the definition with the secondary filter and adds the project when known;
        /// returns null if serialization throws.
        /// </summary>
        public BsonDocument Build()
        {
            try
            {
                var doc = mmstats.Serialize(secondaryFilter);
                if (project != null)
                {
                    doc["project"] = project;
                }
                return doc;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Posts the request built by Build; after a successful post, a results array replaces the
        /// entries and a model document becomes the model, stamped with rows and columns in
        /// associatedData. success is set only after both steps, any exception is swallowed, and
        /// the proxy is returned either way, so callers check Succeeded.
        /// </summary>
        public override ABase Execute()
        {
            try
            {
                request = Build();

                if (PostToServer())
                {
                    if (response.Contains("results"))
                    {
                        if (response["results"].IsBsonArray)
                        {
                            var mstatsResultArray = response["results"].AsBsonArray;
                            // Entries are replaced wholesale, so earlier entries and their tiles
                            // are dropped; each result must be a document carrying the four
                            // required strings.
                            mmstats.entries.Clear();
                            foreach (BsonDocument mstatResult in mstatsResultArray)
                            {
                                MStatEntry e = new MStatEntry(mstatResult);
                                mmstats.entries.Add(e);
                            }
                        }
                    }

                    if (response.Contains("model"))
                    {
                        if (response["model"].IsBsonDocument)
                        {
                            mmstats.model = new DataTableModel(response["model"].AsBsonDocument, false);
                            if (mmstats.model != null)
                            {
                                mmstats.model.associatedData["rows"] = mmstats.rows;
                                mmstats.model.associatedData["columns"] = mmstats.columns;
                            }
                        }
                    }

                    success = true;
                }
            }
            catch { }
            return this;
        }

        /// <summary>
        /// Exposes the latest model; null before a run or when the response had no model.
        /// </summary>
        DataTableModel IDataModelProvider.GetModel()
        {
            try
            {
                if (mmstats != null)
                    return mmstats.model;
            }
            catch
            { }
            return null;
        }

        /// <summary>
        /// The given target set is ignored.
        /// </summary>
        void IDataModelProvider.SetTargetSet(BsonDocument ts)
        {

        }

        BsonDocument ICanSerializeAPI.Serialize()
        {
            return Build();
        }

        /// <summary>
        /// No target set is exposed to callers.
        /// </summary>
        BsonDocument IDataModelProvider.GetTargetSet()
        {
            return null;
        }

        /// <summary>
        /// Returns null when construction throws, for example when a stored entry lacks a required
        /// key.
        /// </summary>
        internal static ABase Create(BsonDocument doc)
        {
            try
            {
                return new AMultiStats(doc);
            }
            catch
            {
            }
            return null;
        }

        DataTableModel IDataTableModelAPI.GetDataTableModel()
        {
            if (mmstats != null)
                return mmstats.model;
            return null;
        }
    }
}
