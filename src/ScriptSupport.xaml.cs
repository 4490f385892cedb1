/*
 * Shows a script, which is a BsonArray of JSON documents, as ScriptRunnerControl.ScriptEntry rows
 * in a Telerik RadGridView, with a syntax editor pane that shows the pretty-printed JSON of the
 * selected row. Scripts arrive from local files, the recent-file and recent-pull menus, server
 * pulls (realm and version in GITLIKE mode, otherwise project and script), or from an owning
 * ScriptRunnerControl through SetResolvedScript and UpdateFoldData. Most of these paths run
 * through Parse and MakeGrid, which rebuild the shared scriptEntries list and rebind it as the
 * grid's ItemsSource. The knownGrids list records nested grids found through selection events, so
 * copying and the JSON pane can follow whichever grid holds the selection. Background pulls and
 * pushes disable the control until their callback runs, and the IFormControl members let a host
 * window or tab set the title and owner.
 */
using BCommon;
using MelvaVex.BCommon;
using MelvaVex.Proxy;
using MongoDB.Bson;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Telerik.Windows.Controls;
using static MelvaVex.ScriptRunnerControl;

namespace MelvaVex
  {
  /// <summary>
  /// Interaction logic for ScriptSupport.xaml
  /// </summary>
  public partial class ScriptSupport : UserControl, IFormControl
    {
    /// <summary>
    /// Built from the "cmGrid" resource in the constructor, scaled, and attached as the main grid's
    /// context menu.
    /// </summary>
    private ContextMenu cmGrid;
    private Window ownerWindow;
    private CustomControls.TabItemTool ownerTab;
    /// <summary>
    /// The two requested sizes are applied to the owner window only when both are non-zero.
    /// </summary>
    double requestedWidth;
    double requestedHeight;
    private JsonTagger tagger;
    /// <summary>
    /// State of ToggleJson only; the Ctrl+J handler tracks its own width in lastWidth instead.
    /// </summary>
    bool jsonIsVisable=true;
    /// <summary>
    /// Column widths captured just before ToggleJson collapses them, so they can be restored as
    /// fixed pixel widths.
    /// </summary>
    private double jsonWidthd;
    private double splitWidthd;
    /// <summary>
    /// The array the entries were last parsed from; the pull paths proceed only when it is not
    /// null.
    /// </summary>
    BsonArray script = null;
    /// <summary>
    /// Bound as the grid's ItemsSource; SetResolvedScript replaces this reference, which is why
    /// MakeGrid must reassign ItemsSource afterwards.
    /// </summary>
    public List<ScriptRunnerControl.ScriptEntry> scriptEntries = new List<ScriptRunnerControl.ScriptEntry>();
    private SolidColorBrush red=new SolidColorBrush(Colors.DarkRed);
    private SolidColorBrush darkgreen=new SolidColorBrush(Colors.DarkGreen);
    private SolidColorBrush darkmagenta=new SolidColorBrush(Colors.DarkMagenta);
    private SolidColorBrush black=new SolidColorBrush(Colors.Black);
    private static ScriptSupport self=null;
    /// <summary>
    /// Nested grids that raised a selection change; ReDisplay empties it, so grids register again
    /// on their next selection.
    /// </summary>
    private List<RadGridView> knownGrids=new List<RadGridView>();
    private GridLength lastWidth;
    string resolvedName=null;
    /// <summary>
    /// Set by SetFoldedMode; passed to row colouring and used to give the owner window a minimum
    /// width of 800.
    /// </summary>
    bool foldedMode=false;
    ScriptRunnerControl ownerScriptEditor=null;
    /// <summary>
    /// Filled only by a successful local pull; pulledProject becomes the default project offered
    /// when pushing.
    /// </summary>
    private string pulledProject=null;
    private string pulledScript=null;

    /// <summary>
    /// The lastPulled values let a push pre-fill the script name, but only when the push targets
    /// the same project.
    /// </summary>
    private string lastPulledProject=null;
    private string lastPulledScript=null;
    private string lastPulledDescription=null;

    /// <summary>
    /// Parse runs before MakeGrid so the grid binds an already filled list. Without an owning tab,
    /// the top row is fixed at 50 pixels, and a null array becomes an empty script.
    /// </summary>
    public ScriptSupport( bool isInTab, BsonArray s=null)
      {
      InitializeComponent();
      UISystem.Style( this );
      self=this;
      if ( !isInTab )
        {
        this.Row0.Height=new GridLength( 50 );
        }
      if ( s==null )
        script=new BsonArray();
      else
        script=s;
      Parse(script,scriptEntries);

      MakeGrid();

      ReDisplay( null ); //force deferred elements to exist because we have scriptEntries

      this.SetupRecentMenu();
      this.SetupRecentPullMenu();

      // The recent-pulls menu item is shown only when script storage runs in GITLIKE mode.
      if (UISystem.scriptStorageOperatingMode== "GITLIKE")
        this.miPullRecent.Visibility=Visibility.Visible;
        

      cmGrid=FindResource("cmGrid") as ContextMenu;
      Login.Scale( cmGrid );
      dtgScriptRad.ContextMenu=cmGrid;
      // The tagger is registered on the JSON editor's taggers registry, so it works on the text
      // that SetText puts there.
      tagger=new JsonTagger( txtJson );
      this.txtJson.TaggersRegistry.RegisterTagger(tagger);
      this.KeyDown+=ScriptSupport_KeyDown;
      }


    /// <summary>
    /// Only the left Ctrl key counts. Ctrl+J saves the JSON column width and collapses it while it
    /// is visible, and restores the saved width once it is collapsed. Ctrl+R forwards to
    /// mnuOpenInRunner_Click with null arguments.
    /// </summary>
    private void ScriptSupport_KeyDown( object sender, KeyEventArgs e )
      {
      if ( e.Key==Key.J && Keyboard.IsKeyDown( Key.LeftCtrl ) )
        {
        if ( this.jsonWidth.ActualWidth!=0 )
          {
          lastWidth=this.jsonWidth.Width;
          this.jsonWidth.Width=new GridLength(0);
          }
        else
          {
          this.jsonWidth.Width=lastWidth;
          }
        }

      if ( e.Key==Key.R && Keyboard.IsKeyDown( Key.LeftCtrl ) )
        {
        this.mnuOpenInRunner_Click( null, null );
        }

      }
    /// <summary>
    /// Rebuilds the recent-scripts menu from the "recent_scripts" user section. The display name
    /// drops everything up to the last backslash or slash and then everything from the first dot:
    /// "C:\s\login.test.json" becomes "login.test.json" and then "login". The full path is kept as
    /// the item's tag for Recent_Clicked, and an empty list disables the menu.
    /// </summary>
    private void SetupRecentMenu()
      {
      this.miOpenRecent.Items.Clear();
        {
        List<string> recent=new List<string>();
        BTools.LoadFromUserSection( "recent_scripts", ref recent );
        if ( recent.Count!=0 )
          {
          foreach ( var s in recent )
            {
            string n=s;
            if ( n.Contains( "\\" ) )
              n=n.Substring( n.LastIndexOf( "\\" )+1 );
            if ( n.Contains( "/" ) )
              n=n.Substring( n.LastIndexOf( "/" )+1 );
            if ( n.Contains( "." ) )
              n=n.Substring( 0, n.IndexOf(".")  );
            this.miOpenRecent.Items.Add( MenuHelper.CreateTextBoxMenu( n, Recent_Clicked, s, s ) );
            }
          this.miOpenRecent.IsEnabled=true;
          }
        else
          this.miOpenRecent.IsEnabled=false;
        }
      }
    /// <summary>
    /// Each stored document is cleaned before "name" is read, and documents with an empty name get
    /// no menu item. Enabling is based on the stored count, not on how many items were added. Every
    /// element is cast to BsonDocument in the foreach.
    /// </summary>
    private void SetupRecentPullMenu()
      {
      this.miPullRecent.Items.Clear();
        {
        BsonArray recent=new BsonArray();
        BTools.LoadFromUserSection( "recent_pulled_scripts", ref recent );
        if ( recent.Count!=0 )
          {
          foreach ( BsonDocument doc in recent )
            {
            BTools.CleanJSON( doc );
            string n=BMongoTools.GetString( doc, "name" );
            if ( n!="" )
              this.miPullRecent.Items.Add( MenuHelper.CreateTextBoxMenu( n, PullRecent_Clicked, doc ) );
            }

          }
        this.miPullRecent.IsEnabled=recent.Count>0;
        }
      }

    /// <summary>
    /// The tag document supplies realm and name. Missing keys or a wrong tag type throw, and the
    /// catch swallows the exception. The version is passed through as -1 with no description.
    /// </summary>
    private void PullRecent_Clicked( object sender, RoutedEventArgs e )
      {
      try
        {
        BsonDocument doc=(sender as MenuItem).Tag as BsonDocument;
        if ( doc!=null )
          PullGitScript( doc["realm"].AsString, doc["name"].AsString, -1, null );
        }
      catch { }
      }
    /// <summary>
    /// The tag holds the full path stored by SetupRecentMenu.
    /// </summary>
    private void Recent_Clicked( object sender, RoutedEventArgs e )
      {
      try
        {
        string s=((sender as MenuItem).Tag).ToString();
        LoadFile( s );
        }
      catch { }
      }
    /// <summary>
    /// Reassigning ItemsSource is required whenever scriptEntries may point to a new list object.
    /// </summary>
    private void MakeGrid()
      {
      dtgScriptRad.ItemsSource=scriptEntries;
      ReDisplay( null );
      }

    /// <summary>
    /// The parameter is ignored. Rebinding creates fresh nested grids, so the stale references in
    /// knownGrids are dropped here.
    /// </summary>
    private void ReDisplay( object p )
      {
      dtgScriptRad.Rebind();
      knownGrids.Clear();
      }

    /// <summary>
    /// With a selection present, scrolls to the last item, forces a layout pass, then scrolls back
    /// to the selection so it lands in view once the rows are realised.
    /// </summary>
    private void dataGrid_Loaded( object sender, RoutedEventArgs e )
      {
      object t=dtgScriptRad.SelectedItem;
      if ( t!=null )
        {
        dtgScriptRad.ScrollIntoView( dtgScriptRad.Items[dtgScriptRad.Items.Count-1] );
        dtgScriptRad.UpdateLayout();
        dtgScriptRad.ScrollIntoView( t );
        }
      }

    private void AddEntry( List<ScriptRunnerControl.ScriptEntry> scriptEntries, ScriptRunnerControl.ScriptEntry scriptEntry )
      {
      scriptEntries.Add( scriptEntry );
      }

    /// <summary>
    /// Only BsonDocument elements become entries, and loadIndex counts documents only: [doc, 5,
    /// doc] gives loadIndex 0 and 1. Each entry starts with lastpersistedScript equal to
    /// originalScript, so it counts as unchanged. An exception stops parsing and leaves the entries
    /// added so far.
    /// </summary>
    private void Parse( BsonArray script, List<ScriptRunnerControl.ScriptEntry> scriptEntries )
      {
      try
        {
        int index=0;
        for ( int i=0; i<script.Count; i++ )
          {
          BsonValue e=script[i];
          if ( e!=null && e is BsonDocument )
            {
            ScriptRunnerControl.ScriptEntry scriptEntry=new ScriptRunnerControl.ScriptEntry( e as BsonDocument );
            scriptEntry.lastpersistedScript=scriptEntry.originalScript;
            scriptEntry.loadIndex=index;
            index++;
            AddEntry( scriptEntries, scriptEntry );
            }
          }
        }
      catch { }
      }
    /// <summary>
    /// A null array is ignored. Unlike the constructor and UpdateFoldData, this also marks all
    /// entries as persisted, passing no grid.
    /// </summary>
    private void Load( BsonArray s )
      {
      if ( s!=null )
        {
        script=s;
        scriptEntries.Clear();
        Parse( script, scriptEntries );
        ScriptRunnerControl.SetAllLastPersistedEntries( scriptEntries, null );
        MakeGrid();
        ReDisplay( null );
        }
      }

    private void btnLoad_Click( object sender, RoutedEventArgs e )
      {
      // An empty filename means the dialog was cancelled.
      string filename=BTools.OpenLocatedFile( "Load Script", "Script_Path", "script|*.json", "json" );
      if ( filename!="" )
        {
        LoadFile( filename );
        }
      }
    /// <summary>
    /// The directory is remembered before the file is checked. A missing file does nothing, files
    /// over 10,000,000 bytes are refused, and one non-document element rejects the whole array. On
    /// success the title becomes the file name with its extension.
    /// </summary>
    private void LoadFile(string filename)
      {
      BTools.SetPersistedDirectory( filename, "Script_Path" );
      try
        {
        if ( File.Exists( filename ) )
          {
          FileInfo fi=new FileInfo( filename );
          if ( fi.Length>10000000 ) // constructing an array might not work with excessive size
            {
            MessageDialog.Show( "", "File too long" );
            return;
            }
          BsonArray a=BMongoTools.SerializeArray( File.ReadAllText( filename ) );
          if ( a!=null )
            {
            for ( int i=0; i<a.Count; i++ )
              {
              if ( a[i].GetType()!=typeof(BsonDocument))
                {
                MessageDialog.Show( "", "Script must be a clean array of JSON objects" ); return;
                }
              }
            this.Load( a );
            this.IFCSetTitle(new FileInfo(filename).Name);
            }
          else
            {
            MessageDialog.Show( "", "Failed to parse JSON file" );
            }
          }
        }
      catch { }
      }

    /// <summary>
    /// Clears filters and the search panel so the reloaded rows are all visible, disables the
    /// control, and runs the pull on a background thread. The callback re-enables the control and
    /// loads the result; the description argument is not used here.
    /// </summary>
    private void PullGitScript( string realm, string scriptName, int version, string description )
      {
      try
        {
        if ( realm!=null && script!=null )
          {
          IsEnabled=false;
          dtgScriptRad.FilterDescriptors.Clear();
          dtgScriptRad.ShowSearchPanel=false;
          var puller=new AScriptPull( "", scriptName, false )
            {
            realm=realm,
            getVersion=version
            };
          puller.ExecuteOnThread(( _call ) =>
          {
          IsEnabled=true;
          if ( puller.Succeeded() )
            {
            // Called for its effect before loading; its return value is not used.
            puller.GetReturnedProject();
            Load( puller.script );
            }
          else
            MessageDialog.Show( "Cannot pull script" );
          } );
          }
        }
      catch { };
      }

    /// <summary>
    /// Collects each entry's bson into one array and opens it in a Notepad window adopted by the
    /// main window.
    /// </summary>
    private void btnViewJson_Click( object sender, RoutedEventArgs e )
      {
      try
        {
        BsonArray scr=new BsonArray();
        foreach ( ScriptRunnerControl.ScriptEntry ent in scriptEntries ) scr.Add( ent.bson );
        Notepad np=new Notepad(scr);
        MainWindow.Adopt(np);
        np.Show();
        }
      catch { }
      }

    /// <summary>
    /// Builds one [request, response] pair per entry that has raw data, and skips entries with
    /// neither. The omitted fields are removed in place from the entries' raw documents, so later
    /// views and saves no longer contain them.
    /// </summary>
    private void btnViewResults_Click( object sender, RoutedEventArgs e )
      {
      try
        {
        string[] omit={ "lockerId", "currentInstanceId","user","threadId","password", "oldPassword","newPassword", "authToken" }; // we DO want timings
        BsonArray scr=new BsonArray();
        foreach ( ScriptRunnerControl.ScriptEntry ent in scriptEntries )
          {
          BsonArray pair=new BsonArray();
          if ( ent.raw!=null )
            {
            if ( ent.raw.request!=null )
              {
              BMongoTools.RemoveIfPresent( ent.raw.request, ref omit );
              pair.Add( ent.raw.request );
              }
            if ( ent.raw.response!=null )
              {
              BMongoTools.RemoveIfPresent( ent.raw.response, ref omit );
              pair.Add( ent.raw.response );
              }
            }
          if ( pair.Count!=0 )
            scr.Add( pair );
          }
        Notepad np=new Notepad(scr);
        MainWindow.Adopt(np);
        np.Show();
        }
      catch { }
      }
    /// <summary>
    /// Writes a JSON array by hand, one document per line and each followed by a comma, with
    /// requests and responses as flat items rather than pairs. noTimings also strips "millis" from
    /// responses. Like the viewer, it removes fields from the stored raw documents.
    /// </summary>
    private void SaveResults( bool noTimings )
      {
      try
        {
        string filename=BTools.SaveLocatedFile("Export Result To", "Script_Path", "JSON documents (.json)|*.json",".json");
        if ( filename=="" )
          return;

        string[] omit={ "lockerId", "currentInstanceId","user","threadId","password", "oldPassword","newPassword", "authToken" };
        string[] omitIncTime={ "lockerId", "currentInstanceId","user","threadId","password", "oldPassword","newPassword", "millis","authToken" };

        List<string> scr=new List<string>(); // one line per entry
        scr.Add( "[" );
        foreach ( ScriptRunnerControl.ScriptEntry ent in scriptEntries )
          {
          BsonArray pair=new BsonArray();
          if ( ent.raw!=null )
            {
            if ( ent.raw.request!=null )
              {
              BMongoTools.RemoveIfPresent( ent.raw.request, ref omit );
              scr.Add( ent.raw.request.ToString()+"," );
              }
            if ( ent.raw.response!=null )
              {
              if ( noTimings )
                BMongoTools.RemoveIfPresent( ent.raw.response, ref omitIncTime );
              else
                BMongoTools.RemoveIfPresent( ent.raw.response, ref omit );
              scr.Add( ent.raw.response.ToString()+"," );
              }
            }
          }
        // Strips the trailing comma from the last document line. The lines "[", "R,", "S," become
        // "[", "R,", "S" before "]" is added. With no documents only "[" is present and nothing is
        // cut.
        if ( scr.Count>1 )
          scr[scr.Count-1]=scr[scr.Count-1].Substring(0,scr[scr.Count-1].Length-1);
        scr.Add( "]" );
        File.WriteAllLines( filename, scr );
        }
      catch { }
      }
    private void mnuLoad_Click( object sender, RoutedEventArgs e )
      {
      btnLoad_Click( sender, e );
      }

    public void IFCRedrawControl()
      {
      }

    public void IFCSetDescription( string d )
      {
      }

    /// <summary>
    /// The stored size is applied only when both dimensions are non-zero. The minimum width depends
    /// on foldedMode, so SetFoldedMode must run before the owner is set for it to take effect.
    /// </summary>
    public void IFCSetOwner( Window w )
      {
      ownerWindow=w;
      if ( ownerWindow!=null )
        {
        if ( this.requestedWidth!=0 && this.requestedHeight!=0 )
          {
          w.Width=this.requestedWidth;
          w.Height=this.requestedHeight;
          }

        if ( foldedMode )
          ownerWindow.MinWidth=800;
        }
      }

    public void IFCSetOwner( CustomControls.TabItemTool t )
      {
      ownerTab=t;
      }

    public bool AnswersWhatsThis()
      {
      return false;
      }

    public string WhatsThis()
      {
      return "";
      }

    /// <summary>
    /// Returns focus to the main window and, in folded mode, tells the owning script editor that
    /// the viewer is closing.
    /// </summary>
    public void IFCWindowClosing()
      {
      MainWindow.SetFocus();
      if ( ownerScriptEditor!=null )
        ownerScriptEditor.FoldViewerClosing();
      }

    public int GetMinWidth()
      {
      return 0;
      }

    public int GetMinHeight()
      {
      return 0;
      }

    /// <summary>
    /// Saves the actual widths before zeroing both columns and restores them as pixel GridLengths,
    /// so any star sizing comes back as fixed pixels.
    /// </summary>
    private void ToggleJson()
      {


      if ( this.jsonIsVisable )
        {
        jsonWidthd=this.jsonWidth.ActualWidth;
        splitWidthd=this.splitWidth.ActualWidth;
        this.splitWidth.Width=new GridLength( 0 );
        this.jsonWidth.Width=new GridLength( 0 );
        }
      else
        {
        this.splitWidth.Width=new GridLength( this.splitWidthd );
        this.jsonWidth.Width=new GridLength( this.jsonWidthd );
        }
      this.jsonIsVisable=!this.jsonIsVisable;
      }
    /// <summary>
    /// The owner window takes precedence over the tab; with neither set, the title is dropped.
    /// </summary>
    public void IFCSetTitle( string t )
      {
      if ( this.ownerWindow!=null )
        this.ownerWindow.Title=t;
      else
        if (ownerTab!=null)
        this.ownerTab.SetLabel( t );

      }

    public string IFCGetDescription()
      {
      return "no description";
      }

    /// <summary>
    /// Same precedence as IFCSetTitle, and an empty string when there is no owner.
    /// </summary>
    public string IFCGetTitle()
      {
      if ( this.ownerWindow!=null )
        return this.ownerWindow.Title;
      else
        if ( ownerTab!=null )
          return ownerTab.GetLabel();

      return "";
      }

    public string IFCGetDatasetAsText()
      {
      return "";
      }

    public void IFCMouseMove( object sender, MouseEventArgs e )
      {
      }

    private void dtgScript_AutoGeneratingColumn( object sender, DataGridAutoGeneratingColumnEventArgs e )
      {
      if ( e.PropertyName=="TextColor" || e.PropertyName=="Selected" || e.PropertyName=="When" || e.PropertyName=="State" || e.PropertyName=="Time" )
        e.Cancel=true;

      if ( e.PropertyName=="Id" )
        e.Cancel=true;
      }
    /// <summary>
    /// The main grid's selection wins; otherwise the first known nested grid with a selection is
    /// used. Entries are gathered by walking Items and checking selection, so the copy follows
    /// display order rather than click order. The clipboard gets the pretty-printed originalScript
    /// of each entry.
    /// </summary>
    private void CopyCommand( object sender, ExecutedRoutedEventArgs e )
      {
      RadGridView target=null;
      if ( dtgScriptRad.SelectedItems.Count!=0 )
        target=dtgScriptRad;

      else
        {
        foreach ( var d in this.knownGrids )
          {
          if ( d.SelectedItems.Count!=0 )
            {
            target=d;
            break;
            }
          }
        }

      if ( target==null ) return;
      List<ScriptRunnerControl.ScriptEntry> selected=new List<ScriptRunnerControl.ScriptEntry>();
      try
        {
        foreach ( var i in target.Items )
          {
          ScriptRunnerControl.ScriptEntry ent=i as ScriptRunnerControl.ScriptEntry;
          if ( ent!=null && target.SelectedItems.Contains( ent ) )
            selected.Add( ent );
          }
        BsonArray bs=new BsonArray();
        foreach ( var v in selected )
          bs.Add( v.originalScript );
        ClipboardNative.CopyTextToClipboard( BTools.PrettyPrint(bs.ToString()) );
        }
      catch { };
      }

    /// <summary>
    /// The storage mode chosen in UISystem decides which pull dialog and protocol are used.
    /// </summary>
    private void mnuPull_Click( object sender, RoutedEventArgs e )
      {
      if (UISystem.scriptStorageOperatingMode== "GITLIKE")
        {
        this.NewPull();
        }
      else
        {
        this.OldPull();
        }
      }

    /// <summary>
    /// The modal dialog returns realm, name and version, and nothing happens when no realm comes
    /// back. The pull then runs like PullGitScript, with the control disabled until the callback.
    /// </summary>
    private void NewPull()
      {
      PullScriptGIT ps=new PullScriptGIT(false);
      ps.WindowStartupLocation=WindowStartupLocation.CenterOwner;
      MainWindow.Adopt(ps);
      ps.ShowDialog();
      string selectedRealm=ps.GetRealm();
      string selectedScript=ps.GetName();
      int version = ps.GetVersion();
      if ( selectedRealm!=null && script!=null )
        {
        this.IsEnabled=false;
        dtgScriptRad.FilterDescriptors.Clear();
        dtgScriptRad.ShowSearchPanel=false;
        var puller=new AScriptPull( "", selectedScript, false )
        {
          realm = selectedRealm,
          getVersion = version
        };
        puller.ExecuteOnThread(( _call ) =>
        {
        IsEnabled=true;
        if ( puller.Succeeded() )
          {
          puller.GetReturnedProject();
          Load( puller.script );
          }
        else
          MessageDialog.Show( "Cannot pull script" );
        } );
        }
      }
    /// <summary>
    /// Project and script must both be non-empty. The pull executes synchronously on the UI thread,
    /// unlike the other pull paths.
    /// </summary>
    private void OldPull()
      {
      PullScript ps=new PullScript( "" );
        ps.WindowStartupLocation=WindowStartupLocation.CenterOwner;
        MainWindow.Adopt( ps );
        ps.ShowDialog();
        string selectedProject=ps.selectedProject;
        string selectedScript=ps.selectedScript;
        if ( selectedProject!="" && selectedScript!="" )
          {
          AScriptPull apull=new AScriptPull( selectedProject, selectedScript,true );
          apull.Execute();
          if ( apull.Succeeded() )
            {
            Load( apull.script );
            }
          else
            MessageDialog.Show( "Cannot pull script" );
          }
        }

    private void miCopyRows_Click( object sender, RoutedEventArgs e )
      {
      CopyCommand( sender, null );
      }

    #region interface
    void IFormControl.PaletteUpdating()
      {
      }

    PropPanelBase IFormControl.GetPropertyPanel()
      {
      return null;
      }
    #endregion

    #region OutputPane

    /// <summary>
    /// Replaces the whole document instead of editing text, so the editor's undo history and caret
    /// do not carry over.
    /// </summary>
    private void SetText( RadSyntaxEditor rtb, string v )
      {
      rtb.Document=new Telerik.Windows.SyntaxEditor.Core.Text.TextDocument( v );
      }
    #endregion
    /// <summary>
    /// Colouring is delegated to ScriptRunnerControl, which also receives foldedMode.
    /// </summary>
    private void dtgScriptRad_RowLoaded( object sender, Telerik.Windows.Controls.GridView.RowLoadedEventArgs e )
      {
      ScriptRunnerControl.ColorizeRow( dtgScriptRad, sender, e, foldedMode );
      }

    /// <summary>
    /// Walks up the visual tree from the event source to the nearest RadGridView. For a nested
    /// grid, it registers the grid, shows that grid's entry, clears the main grid and every other
    /// nested grid, and returns. Otherwise, including the null call from GotoLine, it shows the
    /// main grid's entry and clears all nested selections.
    /// </summary>
    private void dtgScript_SelectionChanged( object sender, Telerik.Windows.Controls.SelectionChangeEventArgs e )
      {
      if ( e!=null )
        {
        DependencyObject dep=e.OriginalSource as DependencyObject;
        RadGridView grid=dep as RadGridView;
        while ( dep!=null && grid==null )
          {
          dep=VisualTreeHelper.GetParent( dep );
          if ( grid==null )
            grid=dep as RadGridView;
          }
        if ( grid!=null && !grid.Equals( dtgScriptRad ) )
          {
          if ( !knownGrids.Contains( grid ) )
            knownGrids.Add( grid );
          var sel=grid.SelectedItem;
          ScriptRunnerControl.ScriptEntry ent=sel as ScriptRunnerControl.ScriptEntry;
          if ( ent!=null )
            {
            SetText( txtJson, BTools.PrettyPrint(ent.originalScript) );
            dtgScriptRad.SelectedItems.Clear();
            foreach ( var g in knownGrids )
              {
              if ( !g.Equals( grid ) )
                g.SelectedItems.Clear();
              }
            }
          return;
          }
        }
      var sela=dtgScriptRad.SelectedItem;
      ScriptRunnerControl.ScriptEntry entb=sela as ScriptRunnerControl.ScriptEntry;
      if ( entb!=null )
        {
        foreach ( var g in knownGrids )
          {
          g.SelectedItems.Clear();
          }
        SetText( txtJson, BTools.PrettyPrint(entb.originalScript) );
        }

      }

    /// <summary>
    /// Replaces the grid's built-in copy with CopyCommand, and cancelling stops the default
    /// clipboard content.
    /// </summary>
    private void dtgScriptRad_Copying( object sender, Telerik.Windows.Controls.GridViewClipboardEventArgs e )
      {
      CopyCommand( null, null );
      e.Cancel=true;
      }

    private void mnuToggleJson_Click( object sender, RoutedEventArgs e )
      {
      ToggleJson();
      }

    #region GUI Events
    /// <summary>
    /// The current list is cleared before the reference is replaced, so resolved must be a
    /// different list object or it would end up empty. A null name is stored as "", and Save As
    /// becomes visible.
    /// </summary>
    internal void SetResolvedScript( string nm, List<ScriptEntry> resolved )
      {
      resolvedName=nm==null?"":nm;
      this.scriptEntries.Clear();
      scriptEntries=resolved;
      MakeGrid();
      ReDisplay( null );
      this.mnuSaveAs.Visibility=Visibility.Visible;
      }

    /// <summary>
    /// The suggested name is "resolved_" plus the file name of resolvedName; an empty name makes
    /// FileInfo throw, which leaves no suggestion. An existing target is first copied to path_bak,
    /// replacing an older backup. The target is then deleted, and the file is written only if the
    /// deletion succeeded.
    /// </summary>
    private void mnuSaveAs_Click( object sender, RoutedEventArgs e )
      {
      string suggest="";
      try
        {
        FileInfo fi=new FileInfo( resolvedName );
        suggest="resolved_"+fi.Name;
        }
      catch { };
      string path;
      if (BTools.SaveFileWithSuggestion(out path, "JSON file|*.json","json",suggest ))
        {
        try
          {
          if ( path!=null && path!="" )
            {
            string bak=path+"_bak";
            try
              {
              if ( File.Exists( bak ) )
                File.Delete( bak );
              if ( !File.Exists( bak ) && File.Exists( path ) )
                File.Copy( path, bak );
              }
            catch { };
            }
          try
            {
            File.Delete( path );
            }
          catch { };
          if (!File.Exists(path))
            {
            // This local shadows the script field, which Save As leaves unchanged.
            BsonArray script=SerializeWholeScript( ref scriptEntries );
            File.WriteAllText( path, script.ToString());
            SetAllLastPersistedEntries(scriptEntries,dtgScriptRad);
            }
          else
            MessageDialog.Show( "", "Cannot Overwrite File" );
          }
        catch { };
        }
      }
    #endregion

    /// <summary>
    /// Collapses the top row, which removes the global menu, and remembers the owning editor for
    /// IFCWindowClosing.
    /// </summary>
    public void SetFoldedMode(ScriptRunnerControl scriptRunnerControl )
      {
      foldedMode = true;
      ownerScriptEditor = scriptRunnerControl;
      // reduce global menu to nothing

      if ( this.Row0 != null )
        this.Row0.Height=new GridLength( 0 );
      }

    /// <summary>
    /// Rebuilds the entries the same way the constructor does, without marking them persisted, then
    /// sets the title to v.
    /// </summary>
    internal void UpdateFoldData( string v, BsonArray s )
      {
      try
        {
        this.scriptEntries.Clear();
        if ( s==null )
          script=new BsonArray();
        else
          script=s;
        Parse( script, scriptEntries );

        MakeGrid();

        ReDisplay( null ); //force deferred elements to exist because we have scriptEntries
        this.IFCSetTitle( v );
        }
      catch { }
      }

    /// <summary>
    /// Opens the local pull dialog and pulls on a background thread. Only a successful pull records
    /// project, script and description; the description is read from the dialog's text box after
    /// the dialog has closed.
    /// </summary>
    private void mnuLocalPull_Click( object sender, RoutedEventArgs e )
      {
      PullScript ps=new PullScript( "test" );
      ps.WindowStartupLocation=WindowStartupLocation.CenterOwner;
      MainWindow.Adopt( ps );
      ps.ShowDialog();
      string project=ps.selectedProject;
      // This local shadows the script field, so this pull does not check the field for null.
      string script=ps.selectedScript;
      if ( project!="" && script!="" )
        {
        this.IsEnabled=false;
        dtgScriptRad.FilterDescriptors.Clear();
        dtgScriptRad.ShowSearchPanel=false;

        var puller=new AScriptPull( project,script, true );
        puller.ExecuteOnThread(( _call ) =>
        {
        IsEnabled=true;
        if ( puller.Succeeded() )
          {
          Load( puller.script );
          pulledProject=project;
          lastPulledProject=project;
          pulledScript=script;
          lastPulledScript=script;
          lastPulledDescription=ps.txtDescription.Text;
          }
        else
          MessageDialog.Show( "Cannot pull script" );
        } );
        }
      }

    /// <summary>
    /// Shows PushScriptEx and reads its results from static fields and its controls, returning on
    /// an empty name or cancel. The existence check is skipped only when overwrite is ticked and no
    /// version was recorded as last pulled. If the server holds a different version than the one
    /// pulled, for example pulled 3 and stored 5, the user must confirm. Otherwise an existing
    /// script needs an "Update" confirmation unless overwrite is ticked.
    /// </summary>
    private void mnuLocalPush_Click( object sender, RoutedEventArgs e )
      {
      try
        {
      string projectToUse=pulledProject;
      string realm=UserProfile.companyName;

      string description="";
      string name="";
      string commitcomments="";
      string initialDescription="";

      string settleOnName="";
      int lastPulled=0;

      if ( lastPulledProject==projectToUse )
        settleOnName=lastPulledScript;
      bool override_=false;

      PushScriptEx awin=new PushScriptEx(projectToUse,settleOnName,null);
      awin.Owner=MainWindow.main;
      awin.txtDescription.Text=initialDescription;
      awin.ShowDialog();
      projectToUse=awin.txtProject.Text.Trim();
      if (PushScriptEx.fileName==null || PushScriptEx.fileName=="") return;
      name = PushScriptEx.fileName.Trim();
      description = PushScriptEx.description;
      commitcomments = PushScriptEx.commitcomments;
      override_ = awin.cbOverwrite.IsChecked.Value;
      realm=awin.cbStorage.SelectedItem.ToString();

      if ( name==""||PushScriptEx.cancelled)
        return; // to the outer message loop please!
      else
        {
        lastPulled=ScriptRunnerControl.GetLastPulledVersion(realm, name);
        if (!override_ || lastPulled!=0)
          {
          AScriptPull apull=new AScriptPull( projectToUse, name,false);
          apull.realm=realm;
          apull.JustCheckExists();
          apull.Execute();
          if ( apull.Succeeded() )
            {
            bool wantOverwrite=false;
            if ( apull.pulledVersion!=0 && lastPulled !=0 && apull.pulledVersion!=lastPulled)
              {
              MessageBoxResult r=MessageDialog.Show( "", "You pulled version '"+lastPulled.ToString()+"' - do you want to push over current version '"+apull.pulledVersion.ToString()+"' ?", "Yes" );
              if ( r!=MessageBoxResult.Yes ) return;
              wantOverwrite=true;
              }
            if ( !wantOverwrite && !override_ && MessageDialog.Show( "", "A script with that name already exists", "Update" )!=MessageBoxResult.Yes )
              return;
            }
          }
        }
      // SetSaveAsName has an empty body.
      SetSaveAsName("");


      // The whole current entry list is serialized for the push.
      var pusher=new AScriptPush( false, projectToUse.Trim(),name,description,ScriptRunnerControl.SerializeWholeScript(ref scriptEntries), realm,true );
      pusher.commit=commitcomments;
      pusher.status=awin.cboStatus.SelectedItem.ToString();
      pusher.visibility=awin.cbVisibility.SelectedItem.ToString();

      // Choosing the custom status sentinel means the free-text status box supplies the value.
      if (pusher.status==PushScriptEx.CustomStatusString)
        pusher.status=awin.txtStatus.Text.Trim();

      // The control stays disabled until the background callback runs or an exception reaches one
      // of the catch blocks below.
      this.IsEnabled=false;

        try
          {
          pusher.ExecuteOnThread(( _call ) =>
            {
            IsEnabled=true;
            if ( pusher.Succeeded() )
              {
          // re-read the stored version of the script just pushed

                try
                  {
                  // Looks up the stored version without loading it, and assigns it to the
                  // lastPulled local captured by this closure.
                  AScriptPull apull=new AScriptPull(projectToUse,name,false);
                  apull.realm=realm;
                  apull.JustCheckExists();
                  apull.Execute();
                  if ( apull.Succeeded() )
                    {
                    lastPulled=apull.pulledVersion;
                    }
                  }
                catch
                  {
                  }

              // Records the pushed script's name, realm, status and visibility.
              BTools.RememberScript( new PullScriptGIT.GListEntry
                {
                Name=name,
                realm=realm,
                Status=pusher.status,
                visibility=pusher.visibility
                } );

              MessageDialog.Show( "Script pushed to server" );
              }
            else
              MessageDialog.Show( "Cannot push script to server: "+pusher.ReportErrors("") );
            } );
          }
        catch
          {
          this.IsEnabled=true;
          }
        }
      catch
        {
        this.IsEnabled=true;
        }
      }

    private void SetSaveAsName( string s )
      {

      }

    private void mnuClearFilters_Click( object sender, RoutedEventArgs e )
      {
      dtgScriptRad.FilterDescriptors.Clear();
      dtgScriptRad.ShowSearchPanel=false;
      }

    internal void OpenScript( string v )
      {
      if (File.Exists( v ))
        LoadFile(v);
      }

    /// <summary>
    /// row is 1-based, so row 1 selects scriptEntries[0], and an out-of-range row throws. The
    /// scroll is repeated after UpdateLayout, and the null selection call then refreshes the JSON
    /// pane.
    /// </summary>
    internal void GotoLine( int row )
      {
      dtgScriptRad.SelectedItems.Clear();
      dtgScriptRad.SelectedItems.Add( scriptEntries[row-1] );
      dtgScriptRad.ScrollIntoView( dtgScriptRad.SelectedItems[0] );
// in case the layout has been updated...
      dtgScriptRad.UpdateLayout();
      dtgScriptRad.ScrollIntoView( dtgScriptRad.SelectedItems[0] );
      this.dtgScript_SelectionChanged( null, null );
      }

    /// <summary>
    /// Sends the JSON editor's current text to the runner, with a flag for whether left Ctrl is
    /// held; exceptions are swallowed.
    /// </summary>
    private void mnuOpenInRunner_Click( object sender, RoutedEventArgs e )
      {
      try
        {
        MainWindow.OpenInRunner( txtJson.Document.CurrentSnapshot.GetText(), Keyboard.IsKeyDown(Key.LeftCtrl) );
        }
      catch { }
      }
    }
  }
