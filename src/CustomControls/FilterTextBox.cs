/*
 * Holds one filter (a TargetSet) in a WPF control and shows its state: "Filtered" with the
 * filter's text form as tooltip, or "[No Filter]". A filter arrives by drag and drop, from a
 * BsonDocument, or through SetDataSet. A right-click menu can refine an existing filter by
 * prompting for parameters and adding an intrinsic joined with "or". Most change paths refresh the
 * text and tooltip, flash the box and then call changed_callback. That callback is a no-op until
 * SetBaseFilterChanged supplies one. A drop onto a non-empty box is deferred: it is parked in
 * droppedTargetset until the user picks how to combine it from dropMenu.
 */
namespace MelvaVex.CustomControls;

using System;
using System.Globalization;
using MongoDB.Bson;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Input;
using MelvaVex.BCommon;

/// <summary>
/// Interaction logic for FilterTextBox.xaml
/// </summary>
public partial class FilterTextBox : UserControl
{
    /// <summary>
    /// The current filter. SetDataSet and a drop onto an empty box replace this reference outright.
    /// AddIntrinsic and AddTargetSet mutate it, so they also change an object a caller passed in.
    /// </summary>
    public TargetSet targetSet = new TargetSet();
    public BsonDocument defaultFilter;

    /// <summary>
    /// Hover brushes for the icons; their colours are set at the end of the constructor.
    /// </summary>
    private SolidColorBrush whiteBrush = new SolidColorBrush();
    private SolidColorBrush lightGrayBrush = new SolidColorBrush();
    private ContextMenu showFilterMenu;
    /// <summary>
    /// Invoked after user-visible filter changes. The constructor sets it to voidFunction, so it
    /// can be called before any owner registers.
    /// </summary>
    private Action changed_callback;
    /// <summary>
    /// Holds the result of the last drop between txtFilter_Drop and the user's choice in dropMenu,
    /// which DropTargetset consumes.
    /// </summary>
    private TargetSet droppedTargetset;
    /// <summary>
    /// Built on the first drop onto a non-empty filter and reused for later drops.
    /// </summary>
    private ContextMenu dropMenu;

    public FilterTextBox()
    {
        InitializeComponent();

        UISystem.Style(this);

        // A preview handler is needed because the menu is opened by hand, and only when a filter
        // exists.
        txtFilter.PreviewMouseRightButtonDown +=TxtFilter_PreviewMouseRightButtonDown;

        showFilterMenu = new ContextMenu();

        // Each item's tag is the key ApplyFunction switches on. Labels and tags differ, for
        // example "Top By" carries "TOPBY".
        var fn = MenuHelper.CreateMenu("Function");
        fn.Items.Add(MenuHelper.CreateMenu("Invert", FunctionToolbarItem, "INVERT"));
        fn.Items.Add(MenuHelper.CreateMenu("Random", FunctionToolbarItem, "RANDOM"));
        fn.Items.Add(MenuHelper.CreateMenu("Random%", FunctionToolbarItem, "RANDOM%"));
        fn.Items.Add(MenuHelper.CreateMenu("Sample", FunctionToolbarItem, "SAMPLE"));
        fn.Items.Add(MenuHelper.CreateMenu("Top", FunctionToolbarItem, "TOP"));
        fn.Items.Add(MenuHelper.CreateMenu("Bottom", FunctionToolbarItem, "BOTTOM"));
        fn.Items.Add(MenuHelper.CreateMenu("First Discrete", FunctionToolbarItem, "FIRSTDISCRETE"));
        fn.Items.Add(MenuHelper.CreateMenu("Last Discrete", FunctionToolbarItem, "LASTDISCRETE"));
        fn.Items.Add(MenuHelper.CreateMenu("Low Discrete", FunctionToolbarItem, "LOWDISCRETE"));
        fn.Items.Add(MenuHelper.CreateMenu("High Discrete", FunctionToolbarItem, "HIGHDISCRETE"));

        fn.Items.Add(MenuHelper.CreateMenu("Top By", FunctionToolbarItem, "TOPBY"));
        fn.Items.Add(MenuHelper.CreateMenu("Bottom By", FunctionToolbarItem, "BOTTOMBY"));
        showFilterMenu.Items.Add(fn);

        showFilterMenu.Items.Add(MenuHelper.CreateMenu("Open Copy", ShowCopyOfFilter_Click));
        showFilterMenu.Items.Add(MenuHelper.CreateMenu("Reset", ResetFilter_Click));

        Login.Scale(showFilterMenu);

        // Removing the text box's own menu keeps it from appearing; showFilterMenu is shown only
        // by TxtFilter_PreviewMouseRightButtonDown.
        txtFilter.ContextMenu = null;
        this.changed_callback = voidFunction;

        whiteBrush.Color = Colors.White;
        lightGrayBrush.Color = Colors.LightGray;
    }
    /// <summary>
    /// Forwards the clicked item's tag to ApplyFunction and ignores items without a tag.
    /// </summary>
    private void FunctionToolbarItem(object sender, RoutedEventArgs e)
    {
        var mnu = sender as MenuItem;
        if (mnu != null && mnu.Tag != null)
        {
            ApplyFunction(mnu.Tag.ToString());
        }
    }

    internal void ApplyFunction(string function)
    {
        // Functions only refine an existing filter, so nothing happens while it is empty.
        if ((targetSet == null) || targetSet.IsEmpty()) { return; }

        if (function == null) { return; }

        SIntrinsic si = null;
        // Upper-casing makes the key case-insensitive. An unknown key leaves si null, so the
        // filter is not touched.
        switch (function.ToUpper())
        {
            case "INVERT":
                si = new SIntrinsic();
                si.function = "invert";
                break;

            case "RANDOM":
                // The dialog's answer is read from static fields (cancelled, fileName) after
                // ShowDialog returns. Cancelling leaves the method without any change.
                NameDialog nd = new NameDialog(true) { Title = "Random Size" };
                nd.lblName.Content = "Size:";
                nd.Owner = MainWindow.main;
                nd.ShowDialog();
                if (NameDialog.cancelled) { return; }
                // Input that does not parse as a whole number, such as "ten", leaves si null, so
                // the click has no effect and shows no message.
                if (long.TryParse(NameDialog.fileName, out long l))
                {
                    si = new SIntrinsic();
                    si.function = "random";
                    si.fparams.Add(l.ToString());
                    // The second parameter is the current time in milliseconds: DateTime ticks
                    // divided by 10,000 ticks per millisecond.
                    si.fparams.Add((DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond).ToString());
                }
                break;
            case "RANDOM%":
                NameDialog nd2 = new NameDialog(true) { Title = "Random Percent" };
                nd2.lblName.Content = "Percent:";
                nd2.Owner = MainWindow.main;
                nd2.ShowDialog();
                if (NameDialog.cancelled) { return; }
                // Parsing uses the current culture, but the value is written with the invariant
                // culture. Under a comma-decimal culture, "12,5" is stored as "12.5".
                if (double.TryParse(NameDialog.fileName, out double d))
                {
                    si = new SIntrinsic();
                    si.function = "random%";
                    si.fparams.Add(d.ToString(CultureInfo.InvariantCulture));
                    si.fparams.Add((DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond).ToString());
                }
                break;
            case "SAMPLE":
                NameDialog nd3 = new NameDialog(true) { Title = "Sample" };
                nd3.lblName.Content = "N:";
                nd3.Owner = MainWindow.main;
                nd3.ShowDialog();
                if (NameDialog.cancelled) { return; }
                if (long.TryParse(NameDialog.fileName, out long ll))
                {
                    si = new SIntrinsic();
                    si.function = "sample";
                    si.fparams.Add(ll.ToString());
                }
                break;
            case "TOP":
                NameDialog nd4 = new NameDialog(true) { Title = "Top Size" };
                nd4.lblName.Content = "Size:";
                nd4.Owner = MainWindow.main;
                nd4.ShowDialog();
                if (NameDialog.cancelled) { return; }
                if (long.TryParse(NameDialog.fileName, out long lll))
                {
                    si = new SIntrinsic();
                    si.function = "top";
                    si.fparams.Add(lll.ToString());
                }
                break;
            case "BOTTOM":
                NameDialog nd5 = new NameDialog(true) { Title = "Bottom Size" };
                nd5.lblName.Content = "Size:";
                nd5.Owner = MainWindow.main;
                nd5.ShowDialog();
                if (NameDialog.cancelled) { return; }
                if (long.TryParse(NameDialog.fileName, out long llll))
                {
                    si = new SIntrinsic();
                    si.function = "bottom";
                    si.fparams.Add(llll.ToString());
                }
                break;
            case "FIRSTDISCRETE":
                // All discrete dialogs get the target set's resolve table plus four flags. The
                // variants differ in which flag is true and which static results they read: first
                // and last take fieldName only, high and low take tableName then fieldName, and
                // top-by and bottom-by take fieldName and sizen.
                FirstDiscreteDialog fdd = new FirstDiscreteDialog(targetSet.GetResoveTable(), false, false, false, false);
                fdd.Owner = MainWindow.main;
                fdd.ShowDialog();
                // Unlike the numeric cases, the dialog's values are used as they are, with no
                // parse check.
                if (FirstDiscreteDialog.cancelled) { return; }
                si = new SIntrinsic();
                si.function = "firstdiscrete";
                si.fparams.Add(FirstDiscreteDialog.fieldName);
                break;
            case "LASTDISCRETE":
                FirstDiscreteDialog ldd = new FirstDiscreteDialog(targetSet.GetResoveTable(), false, false, false, false) { Title = "Last Discrete" };
                ldd.Owner = MainWindow.main;
                ldd.ShowDialog();
                if (FirstDiscreteDialog.cancelled) { return; }
                si = new SIntrinsic();
                si.function = "lastdiscrete";
                si.fparams.Add(FirstDiscreteDialog.fieldName);
                break;
            case "HIGHDISCRETE":
                FirstDiscreteDialog hdd = new FirstDiscreteDialog(targetSet.GetResoveTable(), false, true, false, false) { Title = "High Discrete" };
                hdd.Owner = MainWindow.main;
                hdd.ShowDialog();
                if (FirstDiscreteDialog.cancelled) { return; }
                si = new SIntrinsic();
                si.function = "highdiscrete";
                si.fparams.Add(FirstDiscreteDialog.tableName);
                si.fparams.Add(FirstDiscreteDialog.fieldName);
                break;
            case "LOWDISCRETE":
                FirstDiscreteDialog ldd2 = new FirstDiscreteDialog(targetSet.GetResoveTable(), false, false, true, false) { Title = "Low Discrete" };
                ldd2.Owner = MainWindow.main;
                ldd2.ShowDialog();
                if (FirstDiscreteDialog.cancelled) { return; }
                si = new SIntrinsic();
                si.function = "lowdiscrete";
                si.fparams.Add(FirstDiscreteDialog.tableName);
                si.fparams.Add(FirstDiscreteDialog.fieldName);
                break;
            case "TOPBY":
                FirstDiscreteDialog tdd = new FirstDiscreteDialog(targetSet.GetResoveTable(), false, false, false, true) { Title = "Top By" };
                tdd.Owner = MainWindow.main;
                tdd.ShowDialog();
                if (FirstDiscreteDialog.cancelled) { return; }
                si = new SIntrinsic();
                si.function = "topby";
                si.fparams.Add(FirstDiscreteDialog.fieldName);
                si.fparams.Add(FirstDiscreteDialog.sizen.ToString());
                break;
            case "BOTTOMBY":
                FirstDiscreteDialog bdd = new FirstDiscreteDialog(targetSet.GetResoveTable(), false, false, false, true) { Title = "Bottom By" };
                bdd.Owner = MainWindow.main;
                bdd.ShowDialog();
                if (FirstDiscreteDialog.cancelled) { return; }
                si = new SIntrinsic();
                si.function = "bottomby";
                si.fparams.Add(FirstDiscreteDialog.fieldName);
                si.fparams.Add(FirstDiscreteDialog.sizen.ToString());
                break;
        }

        if (si != null)
        {
            // Every function result is combined with the existing filter using "or", and the
            // display and listeners are then updated.
            targetSet.AddIntrinsic("or", si);
            txtFilter.Text = "Filtered";
            txtFilter.ToolTip = targetSet.GetAsString(0);
            global::BCommon.BTools.FlashFilterBox(this.Dispatcher, txtFilter);
            changed_callback();
        }
    }

    /// <summary>
    /// Acts only when key names a subdocument; a missing key or other value type leaves the box as
    /// it is. An exception from building the TargetSet is swallowed and also leaves the box
    /// unchanged.
    /// </summary>
    internal void SetDataSetFromDocAndKey(BsonDocument def, string key)
    {
        if ((def != null) && (key != null) && def.Contains(key) && def[key].IsBsonDocument)
        {
            try
            {
                SetDataSet(new TargetSet(def[key].AsBsonDocument));
            }
            catch{ }
        }
    }

    private void voidFunction() { }

    /// <summary>
    /// Returns null instead of an empty filter, so callers can treat null as "no filter".
    /// </summary>
    public TargetSet GetTargetSetOrNull()
    {
        if ((targetSet != null) && !targetSet.IsEmpty())
        {
            return targetSet;
        }
        return null;
    }

    private void ResetFilter_Click(object sender, RoutedEventArgs e)
    {
        btnResetFilter_Click(null, null);
    }

    /// <summary>
    /// Opens a scratch window or tab on the serialized filter; with no filter it does nothing.
    /// </summary>
    private void ShowCopyOfFilter_Click(object sender, RoutedEventArgs e)
    {
        if ((targetSet != null) && !targetSet.IsEmpty())
        {
            Scratch3Control sc3 = new Scratch3Control(targetSet.Serialize(), false);
            MainWindow.OpenWindowOrTab("Scratch", sc3, false, null, false);
        }
    }

    /// <summary>
    /// With a filter present, the menu opens and the event continues. Otherwise the event is marked
    /// handled so no menu appears.
    /// </summary>
    private void TxtFilter_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if ((targetSet != null) && !targetSet.IsEmpty())
        {
            showFilterMenu.PlacementTarget = sender as UIElement;
            showFilterMenu.IsOpen = true;
            return;
        }
        e.Handled = true;
    }

    /// <summary>
    /// Replaces the no-op callback; ResetBox, SetDataSet, drops and functions call it afterwards.
    /// </summary>
    internal void SetBaseFilterChanged(Action callback)
    {
        changed_callback = callback;
    }
    /// <summary>
    /// Handling drag-over here keeps the text box's built-in text drag handling from processing it.
    /// </summary>
    private void txtFilter_PreviewDragOver(object sender, DragEventArgs e)
    {
        e.Handled = true;
    }

    private void txtFilter_DragOver(object sender, DragEventArgs e)
    {
        e.Handled = true;
    }

    /// <summary>
    /// Applies the operation chosen in dropMenu to the parked drop. "and", "or" and "remove" merge
    /// it into the current filter after turning strict off. "replace" rebuilds a new TargetSet from
    /// the drop's serialized form.
    /// </summary>
    private void DropTargetset(object sender, RoutedEventArgs e)
    {
        var mnu = sender as MenuItem;
        if (mnu != null && (droppedTargetset != null) && (targetSet != null))
        {
            string op = mnu.Tag.ToString();
            switch (op)
            {
                case "and":
                case "or":
                case "remove":
                    targetSet.strict = false;
                    targetSet.AddTargetSet(op, droppedTargetset, false);
                    break;
                case "replace":
                    targetSet = new TargetSet(droppedTargetset.Serialize());
                    break;
            }
            // Reached for every menu choice, including an unknown tag, so the box is refreshed and
            // listeners are notified each time.
            txtFilter.Text = "Filtered";
            txtFilter.ToolTip = targetSet.GetAsString(0);
            global::BCommon.BTools.FlashFilterBox(this.Dispatcher, txtFilter);
            changed_callback();
        }
    }

    /// <summary>
    /// The drop data is built by BTools.MakeTargetSetFromDropOrNull rather than from e. Clearing
    /// droppedTargetset first keeps an earlier drop from being applied by a stale menu.
    /// </summary>
    private void txtFilter_Drop(object sender, DragEventArgs e)
    {
        e.Handled = true;
        droppedTargetset = null;
        try
        {
            droppedTargetset = global::BCommon.BTools.MakeTargetSetFromDropOrNull();
            if (droppedTargetset != null)
            {
                var ts = GetTargetSetOrNull();
                // An empty box simply adopts the dropped filter, with no menu shown.
                if ((ts == null) || ts.IsEmpty())
                {
                    targetSet = droppedTargetset;
                    txtFilter.Text = "Filtered";
                    txtFilter.ToolTip = targetSet.GetAsString(0);
                    global::BCommon.BTools.FlashFilterBox(this.Dispatcher, txtFilter);
                    changed_callback();
                    e.Handled = true;
                    return;
                }

                if (dropMenu == null)
                {
                    dropMenu = new ContextMenu();

                    dropMenu.Items.Add(MenuHelper.CreateMenu("And", DropTargetset, "and"));
                    dropMenu.Items.Add(MenuHelper.CreateMenu("Or", DropTargetset, "or"));
                    dropMenu.Items.Add(MenuHelper.CreateMenu("Remove", DropTargetset, "remove"));
                    dropMenu.Items.Add(MenuHelper.CreateMenu("Replace", DropTargetset, "replace"));

                    Login.Scale(dropMenu);
                }

                dropMenu.PlacementTarget = txtFilter;
                // Relative placement opens the menu at the text box rather than at the mouse.
                dropMenu.Placement = PlacementMode.Relative;
                dropMenu.IsOpen = true;

                e.Handled = true;
            }
        }
        catch (Exception)
        {
            targetSet.Reset();
            txtFilter.ToolTip = "";
            txtFilter.Text = "[No Filter]";
            changed_callback();
        }
    }

    private void btnResetFilter_Click(object sender, RoutedEventArgs e)
    {
        ResetBox();
    }

    /// <summary>
    /// Clears the filter in place, so the same TargetSet object stays referenced, and always
    /// notifies listeners.
    /// </summary>
    public void ResetBox()
    {
        targetSet.Reset();
        txtFilter.Text = "[No Filter]";
        txtFilter.ToolTip = null;
        changed_callback();
    }

    /// <summary>
    /// A null or empty argument resets the box. ResetBox calls the callback even when noCallback is
    /// true.
    /// </summary>
    internal void SetDataSet(TargetSet _targetSet, bool noCallback = false)
    {
        if ((_targetSet == null) || _targetSet.IsEmpty())
        {
            ResetBox();
            return;
        }

        try
        {
            targetSet = _targetSet;
            txtFilter.Text = "Filtered";
            txtFilter.ToolTip = targetSet.GetAsString(0);
            global::BCommon.BTools.FlashFilterBox(this.Dispatcher, txtFilter);
            if (!noCallback) { changed_callback(); }
        }
        catch
        {
            ResetBox();
        }
    }

    /// <summary>
    /// Highlights an icon while the pointer is over it; MouseLeave restores white.
    /// </summary>
    private void icon_MouseEnter(object sender, MouseEventArgs e)
    {
        var pi = sender as MaterialDesignThemes.Wpf.PackIcon;
        if (pi != null)
        {
            pi.Background = this.lightGrayBrush;
        }
    }
    private void icon_MouseLeave(object sender, MouseEventArgs e)
    {
        var pi = sender as MaterialDesignThemes.Wpf.PackIcon;
        if (pi != null)
        {
            pi.Background = this.whiteBrush;
        }
    }

    private void lblReset_Click(object sender, MouseButtonEventArgs e)
    {
        ResetBox();
    }

    /// <summary>
    /// A null filter counts as empty as well.
    /// </summary>
    internal bool IsEmpty()
    {
        return (targetSet == null) || targetSet.IsEmpty();
    }

    internal BsonDocument GetDocumentOrNull()
    {
        if (!IsEmpty())
        {
            return targetSet.Serialize();
        }
        return null;
    }

    /// <summary>
    /// Writes only a non-empty filter. When the box is empty, any value already stored under key is
    /// left unchanged.
    /// </summary>
    internal void SeriaizeIfNotNull(BsonDocument def, string key)
    {
        if (!IsEmpty() && (def != null) && (key != null))
        {
            def[key] = targetSet.Serialize();
        }
    }

    /// <summary>
    /// Mirrors SeriaizeIfNotNull, loading the filter back through SetDataSetFromDocAndKey.
    /// </summary>
    internal void DeSeriaizeIfNotNull(BsonDocument def, string key)
    {
        SetDataSetFromDocAndKey(def, key);
    }
}
