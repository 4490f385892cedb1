/*
 * Holds static state shared by every MainWindow instance and its nested types. This covers
 * registered system message receivers, the per-table tree nodes that Set objects attach to, script
 * runner controls and a history of field lists. It also holds brushes and a styling mode used for
 * drawing. The brush fields read application resources in their initializers, so
 * Application.Current must exist and hold those keys before any static member of MainWindow is
 * first used.
 */
using MongoDB.Bson;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Forms;
using System.Windows.Media;
using System.Windows.Media.Effects;
using BCommon;
using DocumentFormat.OpenXml.Wordprocessing;
using DJServer.BCommon;
using MaterialDesignThemes.Wpf;
using Newtonsoft.Json;
using Parquet;
using Parquet.Data;
using Parquet.Schema;
using Parquet.Serialization;
using Telerik.Windows.Controls;
using Application = System.Windows.Application;
using Binding = System.Windows.Data.Binding;
using Brush = System.Windows.Media.Brush;
using Clipboard = System.Windows.Clipboard;
using DataFormats = System.Windows.DataFormats;
using DataGrid = System.Windows.Controls.DataGrid;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using Grid = System.Windows.Controls.Grid;
using Image = System.Windows.Controls.Image;
using Panel = System.Windows.Controls.Panel;
using Window = System.Windows.Window;
using MessageBox = System.Windows.MessageBox;
using Newtonsoft.Json.Linq;


namespace MelvaVex
{
    public partial class MainWindow
    {

        private static bool delayed = false;
        private static List<BCommon.ISystemMessageReceiver> systemMessageReceivers = new List<BCommon.ISystemMessageReceiver>();

        #region DnDDataSet

        public static List<Set> storedTargesets = new List<Set>();

        /// <summary>
        /// Top-level tree nodes, one per table name. The Set constructor finds the node whose
        /// Header text equals its table and adds itself to it, or creates and appends a new node.
        /// </summary>
        private static List<TreeViewItem> userNodes = new List<TreeViewItem>();
        /// <summary>
        /// Earlier table nodes, read only for their IsExpanded value: a newly created table node
        /// copies the expansion state of the first node here with the same header.
        /// </summary>
        private static List<TreeViewItem> olduserNodes = new List<TreeViewItem>();
        private static List<ScriptRunnerControl> scriptRunnerControls = new List<ScriptRunnerControl>();

        private static List<List<string>> fieldlist = new List<List<string>>();	// history of where we are in the lorritor hierarchy

        private static RField mnuField = null;

        /// <summary>
        /// Created without a color, so both stay at the default Color until something assigns one.
        /// </summary>
        private static SolidColorBrush whiteBrush = new System.Windows.Media.SolidColorBrush();
        private static SolidColorBrush lightGrayBrush = new System.Windows.Media.SolidColorBrush();
        private static string lastAGetCollection_Reponse = "";

        #endregion

        internal static GlobalStylingMode globalFormStylingMode = GlobalStylingMode.OFF;

        /// <summary>
        /// FindResource throws if the key is missing, and the as cast yields null if the resource
        /// is not a SolidColorBrush.
        /// </summary>
        private static Brush titleBrush = Application.Current.FindResource("WindowButtonColor") as SolidColorBrush;
        private static Brush titleFBrush = new System.Windows.Media.SolidColorBrush(Colors.Black);
        private static Brush titleLFBrush = Application.Current.FindResource("WindowButtonOverColor") as SolidColorBrush;

        /// <summary>
        /// Eight separate brush instances, so changing the Color of one leaves the others dark
        /// gray.
        /// </summary>
        private static Brush pt0 = new SolidColorBrush(Colors.DarkGray);
        private static Brush pt1 = new SolidColorBrush(Colors.DarkGray);
        private static Brush pt2 = new SolidColorBrush(Colors.DarkGray);
        private static Brush pt3 = new SolidColorBrush(Colors.DarkGray);
        private static Brush pt4 = new SolidColorBrush(Colors.DarkGray);
        private static Brush pt5 = new SolidColorBrush(Colors.DarkGray);
        private static Brush pt6 = new SolidColorBrush(Colors.DarkGray);
        private static Brush pt7 = new SolidColorBrush(Colors.DarkGray);


        public static List<string> recentProjects = new List<string>();

    }
}
