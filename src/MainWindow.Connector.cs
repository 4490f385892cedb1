using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using MelvaVex.CustomControls;

namespace MelvaVex   // interaction logic
{
    public partial class MainWindow : Window, IComponentConnector, IStyleConnector
    {
        #region Methods

        [DebuggerNonUserCode]
        [GeneratedCode("PresentationBuildTasks", "9.0.16.0"), EditorBrowsable(EditorBrowsableState.Never)]
        void IComponentConnector.Connect(int connectionId, object target)
        {
            switch (connectionId)
            {
                case 1:
                    this.mainWindow = (MainWindow)target;
                    this.mainWindow.Activated += Window_Activated;
                    this.mainWindow.Closed += Window_Closed;
                    break;
                case 2:
                    ((MenuItem)target).Click += miView_Click;
                    break;
                case 3:
                    ((MenuItem)target).Click += miDelete_Click;
                    break;
                case 4:
                    ((MenuItem)target).Click += miView_Click;
                    break;
                case 5:
                    ((MenuItem)target).Click += miDelete_Click;
                    break;
                case 6:
                    ((MenuItem)target).Click += miDelete_Click;
                    break;
                case 7:
                    ((MenuItem)target).Click += miDelete_Click;
                    break;
                case 8:
                    ((MenuItem)target).Click += miCreateKeyTable_Click;
                    break;
                case 9:
                    ((MenuItem)target).Click += miView_Click;
                    break;
                case 10:
                    ((MenuItem)target).Click += miDelete_Click;
                    break;
                case 11:
                    ((MenuItem)target).Click += miStats_Click;
                    break;
                case 12:
                    ((MenuItem)target).Click += miEditSet_Click;
                    break;
                case 13:
                    ((MenuItem)target).Click += miDeleteSet_Click;
                    break;
                case 14:
                    ((MenuItem)target).Click += miRenameSet_Click;
                    break;
                case 15:
                    ((MenuItem)target).Click += miImportList_Click;
                    break;
                case 16:
                    ((MenuItem)target).Click += miSaveAsField_Click;
                    break;
                case 17:
                    ((MenuItem)target).Click += miEditSetTemplate_Click;
                    break;
                case 18:
                    ((MenuItem)target).Click += miViewTemplate_Cick;
                    break;
                case 19:
                    ((MenuItem)target).Click += MiEditTemplate_Click;
                    break;
                case 20:
                    ((MenuItem)target).Click += MiCreateTemplate_Click;
                    break;
                case 21:
                    ((MenuItem)target).Click += MiCreateTemplateFromFile_Click;
                    break;
                case 22:
                    ((MenuItem)target).Click += MiDeleteTemplate_Click;
                    break;
                case 23:
                    ((MenuItem)target).Click += miCopyUpTemplate_Click;
                    break;
                case 24:
                    ((MenuItem)target).Click += miCopyDownTemplate_Click;
                    break;
                case 25:
                    ((MenuItem)target).Click += miViewTemplate_Cick;
                    break;
                case 26:
                    ((MenuItem)target).Click += MiEditTemplate_Click;
                    break;
                case 27:
                    ((MenuItem)target).Click += MiDeleteTemplate_Click;
                    break;
                case 28:
                    ((MenuItem)target).Click += MiCreateTemplate_Click;
                    break;
                case 29:
                    ((MenuItem)target).Click += MiCreateTemplateFromFile_Click;
                    break;
                case 30:
                    ((MenuItem)target).Click += miTranslateTemplate_Click;
                    break;
                case 31:
                    ((MenuItem)target).Click += miSaveTemplateToFile_Click;
                    break;
                case 32:
                    ((MenuItem)target).Click += miCopyUpTemplate_Click;
                    break;
                case 33:
                    ((MenuItem)target).Click += miCopyDownTemplate_Click;
                    break;
                case 34:
                    ((MenuItem)target).Click += MiCreateTemplate_Click;
                    break;
                case 35:
                    ((MenuItem)target).Click += MiCreateTemplateFromFile_Click;
                    break;
                case 36:
                    ((MenuItem)target).Click += miImportList_Click;
                    break;
                case 37:
                    ((MenuItem)target).Click += mnuProfile_Click;
                    break;
                case 38:
                    ((MenuItem)target).Click += MnuIProfile_Click;
                    break;
                case 39:
                    ((MenuItem)target).Click += mnuScratch_Click;
                    break;
                case 40:
                    ((MenuItem)target).Click += mnuVenn_Click;
                    break;
                case 41:
                    ((MenuItem)target).Click += mnuStats_Click;
                    break;
                case 42:
                    ((MenuItem)target).Click += mnuProcessTextCommend_Click;
                    break;
                case 43:
                    ((MenuItem)target).Click += mnuDataViewer_Click;
                    break;
                case 44:
                    ((MenuItem)target).Click += dropProfile_Click;
                    break;
                case 45:
                    ((MenuItem)target).Click += dropIProfile_Click;
                    break;
                case 46:
                    ((MenuItem)target).Click += dropDataSet_Click;
                    break;
                case 47:
                    ((MenuItem)target).Click += miGetDetails_Click;
                    break;
                case 48:
                    ((MenuItem)target).Click += mnuStats_Click;
                    break;
                case 49:
                    ((MenuItem)target).Click += dropView_Click;
                    break;
                case 50:
                    this.MainGrid = (Grid)target;
                    break;
                case 51:
                    this.mainMenu = (Menu)target;
                    break;
                case 52:
                    this.lblRefresh = (Label)target;
                    this.lblRefresh.MouseDown += mnuRefresh_Click;
                    break;
                case 53:
                    this.lblRefreshIcon = (MaterialDesignThemes.Wpf.PackIcon)target;
                    break;
                case 54:
                    this.miFile = (MenuItem)target;
                    break;
                case 55:
                    this.mnuNew = (MenuItem)target;
                    this.mnuNew.Click += mnuNew_Click;
                    break;
                case 56:
                    this.mnuOpen = (MenuItem)target;
                    this.mnuOpen.Click += mnuOpen_Click;
                    break;
                case 57:
                    this.mnuOpenRecent = (MenuItem)target;
                    break;
                case 58:
                    this.mnuOpenDiscovery = (MenuItem)target;
                    this.mnuOpenDiscovery.Click += mnuOpenDiscovery_Click;
                    break;
                case 59:
                    this.mnuLocks = (MenuItem)target;
                    break;
                case 60:
                    this.mnuLock = (MenuItem)target;
                    this.mnuLock.Click += mnuLock_Click;
                    break;
                case 61:
                    this.mnuUnlock = (MenuItem)target;
                    this.mnuUnlock.Click += mnuUnlock_Click;
                    break;
                case 62:
                    this.mnuUnlockNewInstance = (MenuItem)target;
                    this.mnuUnlockNewInstance.Click += mnuUnlockNewInstance_Click;
                    break;
                case 63:
                    this.mnuManageProjects = (MenuItem)target;
                    this.mnuManageProjects.Click += mnuManageProjects_Click;
                    break;
                case 64:
                    this.mnuOrderTables = (MenuItem)target;
                    this.mnuOrderTables.Click += mnuOrderTables_Click;
                    break;
                case 65:
                    this.mnuShowHideTables = (MenuItem)target;
                    this.mnuShowHideTables.Click += mnuShowHideTables_Click;
                    break;
                case 66:
                    this.HiddenFieldSeparator = (Separator)target;
                    break;
                case 67:
                    this.mnuToggleHidden = (MenuItem)target;
                    this.mnuToggleHidden.Click += mnuToggleHidden_Click;
                    break;
                case 68:
                    this.QuickLoadSeparator = (Separator)target;
                    break;
                case 69:
                    this.mnuQuickLoad = (MenuItem)target;
                    break;
                case 70:
                    ((MenuItem)target).Click += mnuCreateProjectFromFile_Click;
                    break;
                case 71:
                    this.mnuAddTableFromFile = (MenuItem)target;
                    this.mnuAddTableFromFile.Click += mnuAddTableFromFile_Click;
                    break;
                case 72:
                    this.mnuCloseProject = (MenuItem)target;
                    this.mnuCloseProject.Click += mnuCloseProject_Click;
                    break;
                case 73:
                    this.MnuClose = (MenuItem)target;
                    this.MnuClose.Click += MnuClose_Click;
                    break;
                case 74:
                    this.CreatePackageSeparator = (Separator)target;
                    break;
                case 75:
                    this.mnuLittleCreatePackage = (MenuItem)target;
                    this.mnuLittleCreatePackage.Click += mnuLittleCreatePackage_Click;
                    break;
                case 76:
                    this.mnuAnalyse = (MenuItem)target;
                    break;
                case 77:
                    this.mnuProfile = (MenuItem)target;
                    this.mnuProfile.Click += mnuProfile_Click;
                    break;
                case 78:
                    this.mnuIProfile = (MenuItem)target;
                    this.mnuIProfile.Click += MnuIProfile_Click;
                    break;
                case 79:
                    this.mnuFProfile = (MenuItem)target;
                    this.mnuFProfile.Click += mnuFProfile_Click;
                    break;
                case 80:
                    this.mnuMFProfile = (MenuItem)target;
                    this.mnuMFProfile.Click += mnuMFProfile_Click;
                    break;
                case 81:
                    ((MenuItem)target).Click += mnuCombinedProfile_Click;
                    break;
                case 82:
                    ((MenuItem)target).Click += mnuQueryMatrix_Click;
                    break;
                case 83:
                    this.mnuScratch = (MenuItem)target;
                    this.mnuScratch.Click += mnuScratch_Click;
                    break;
                case 84:
                    this.mnuSelector2 = (MenuItem)target;
                    this.mnuSelector2.Click += mnuSelector2_Click;
                    break;
                case 85:
                    this.mnuRecordFormatters = (MenuItem)target;
                    break;
                case 86:
                    ((MenuItem)target).Click += mnuRecordViewer_Click;
                    break;
                case 87:
                    ((MenuItem)target).Click += mnuRecordViewerFunnel_Click;
                    break;
                case 88:
                    this.mnuSelector3 = (MenuItem)target;
                    this.mnuSelector3.Click += mnuSelector3_Click;
                    break;
                case 89:
                    this.mnuVenn = (MenuItem)target;
                    this.mnuVenn.Click += mnuVenn_Click;
                    break;
                case 90:
                    this.mnuFunnel = (MenuItem)target;
                    this.mnuFunnel.Click += mnuFunnel_Click;
                    break;
                case 91:
                    this.mnuOverlap = (MenuItem)target;
                    this.mnuOverlap.Click += mnuOverlap_Click;
                    break;
                case 92:
                    this.mnuAnalyseSegments = (MenuItem)target;
                    this.mnuAnalyseSegments.Click += mnuAnalyseSegments_Click;
                    break;
                case 93:
                    this.mnuStats = (MenuItem)target;
                    this.mnuStats.Click += mnuStats_Click;
                    break;
                case 94:
                    ((MenuItem)target).Click += mnuMultiStats_Click;
                    break;
                case 95:
                    this.mnuCorrelation = (MenuItem)target;
                    this.mnuCorrelation.Click += mnuCorrelation_Click;
                    break;
                case 96:
                    this.mnuAnalysisPluginsSep = (Separator)target;
                    break;
                case 97:
                    this.mnuAnalysisPlugins = (MenuItem)target;
                    break;
                case 98:
                    this.mnuGetDetails = (MenuItem)target;
                    this.mnuGetDetails.Click += mnuGetDetails_Click;
                    break;
                case 99:
                    this.mnuDataAudit = (MenuItem)target;
                    this.mnuDataAudit.Click += mnuDataAudit_Click;
                    break;
                case 100:
                    this.mnuAnalyzeField = (MenuItem)target;
                    this.mnuAnalyzeField.Click += mnuAnalyzeField_Click;
                    break;
                case 101:
                    this.sepAnalyze = (Separator)target;
                    break;
                case 102:
                    ((MenuItem)target).Click += mnuDashBoardm_Click;
                    break;
                case 103:
                    ((MenuItem)target).Click += mnuDashBoard_Click;
                    break;
                case 104:
                    ((MenuItem)target).Click += mnuDashBoards_Click;
                    break;
                case 105:
                    ((MenuItem)target).Click += mnuDashBoardss_Click;
                    break;
                case 106:
                    ((MenuItem)target).Click += mnuConnectedReport_Click;
                    break;
                case 107:
                    ((MenuItem)target).Click += OpenWorkbook_Click;
                    break;
                case 108:
                    this.mnuSpreadSheet = (MenuItem)target;
                    this.mnuSpreadSheet.Click += OpenSpreadSheet_Click;
                    break;
                case 109:
                    this.mnuModelling = (MenuItem)target;
                    break;
                case 110:
                    this.mnuReporting = (MenuItem)target;
                    this.mnuReporting.MouseEnter += mnuReporting_MouseEnter;
                    this.mnuReporting.PreviewMouseLeftButtonDown += mnuReporting_PreviewMouseLeftButtonDown;
                    break;
                case 111:
                    this.mnuCreate = (MenuItem)target;
                    break;
                case 112:
                    ((MenuItem)target).Click += mnuDecode_Click;
                    break;
                case 113:
                    ((MenuItem)target).Click += mnuWDecode_Click;
                    break;
                case 114:
                    this.mnuBanded = (MenuItem)target;
                    this.mnuBanded.Click += mnuBanded_Click;
                    break;
                case 115:
                    this.mnuAutoBanded = (MenuItem)target;
                    this.mnuAutoBanded.Click += mnuAutoBanded_Click;
                    break;
                case 116:
                    this.mnuFunction = (MenuItem)target;
                    break;
                case 117:
                    ((MenuItem)target).Click += mnuExpression_Click;
                    break;
                case 118:
                    ((MenuItem)target).Click += mnuFunctionSearch_Click;
                    break;
                case 119:
                    ((MenuItem)target).Click += mnuCoreExpression_Click;
                    break;
                case 120:
                    ((MenuItem)target).Click += mnuFieldFromValue_Click;
                    break;
                case 121:
                    ((MenuItem)target).Click += mnuDiscreteProcessorPython_Click;
                    break;
                case 122:
                    ((MenuItem)target).Click += mnuDiscreteProcessorR_Click;
                    break;
                case 123:
                    ((MenuItem)target).Click += mnuDiscreteProcessorStored_Click;
                    break;
                case 124:
                    ((MenuItem)target).Click += mnuDiscreteModelProcessorPython_Click;
                    break;
                case 125:
                    ((MenuItem)target).Click += mnuDiscreteModelProcessorR_Click;
                    break;
                case 126:
                    this.mnuEngineeringPluginsSep = (Separator)target;
                    break;
                case 127:
                    this.mnuEngineeringPlugins = (MenuItem)target;
                    break;
                case 128:
                    this.mnuWaterfall = (MenuItem)target;
                    this.mnuWaterfall.Click += mnuWaterfall_Click;
                    break;
                case 129:
                    this.mnuCopyUp = (MenuItem)target;
                    this.mnuCopyUp.Click += mnuCopyUp_Click;
                    break;
                case 130:
                    this.mnuCopyDown = (MenuItem)target;
                    this.mnuCopyDown.Click += mnuCopyDown_Click;
                    break;
                case 131:
                    this.mnuCreateAggregate = (MenuItem)target;
                    this.mnuCreateAggregate.Click += mnuCreateAggregate_Click;
                    break;
                case 132:
                    this.mnuProcessFields = (MenuItem)target;
                    this.mnuProcessFields.Click += mnuProcessFields_Click;
                    break;
                case 133:
                    this.mnuCreateRank = (MenuItem)target;
                    this.mnuCreateRank.Click += mnuCreateRank_Click;
                    break;
                case 134:
                    this.mnuJoins = (MenuItem)target;
                    this.mnuJoins.Click += mnuJoins_Click;
                    break;
                case 135:
                    this.mnuMakeKeyTable = (MenuItem)target;
                    this.mnuMakeKeyTable.Click += mnuMakeKeyTable_Click;
                    break;
                case 136:
                    this.mnuMakeTimeSeriesTable = (MenuItem)target;
                    this.mnuMakeTimeSeriesTable.Click += mnuMakeTimeSeriesTable_Click;
                    break;
                case 137:
                    this.mnuEhance = (MenuItem)target;
                    this.mnuEhance.Click += mnuEnhance_Click;
                    break;
                case 138:
                    this.mnuImportList = (MenuItem)target;
                    this.mnuImportList.Click += mnuImportList_Click;
                    break;
                case 139:
                    this.mnuDataSetCollection = (MenuItem)target;
                    this.mnuDataSetCollection.Click += mnuDataSetCollection_Click;
                    break;
                case 140:
                    ((MenuItem)target).Click += ManualPanel_Click;
                    break;
                case 141:
                    ((MenuItem)target).Click += CrosstabPanel_Click;
                    break;
                case 142:
                    ((MenuItem)target).Click += menuTestHTMLNotepad_click;
                    break;
                case 143:
                    this.mnuVariables = (MenuItem)target;
                    this.mnuVariables.Click += mnuVariables_Click;
                    break;
                case 144:
                    this.mnuTools = (MenuItem)target;
                    break;
                case 145:
                    this.mnuEntityViewer = (MenuItem)target;
                    this.mnuEntityViewer.Click += mnuEntityViewer_Click;
                    break;
                case 146:
                    this.mnuDataSetViewer = (MenuItem)target;
                    this.mnuDataSetViewer.Click += mnuDataSetViewer_Click;
                    break;
                case 147:
                    this.mnuSearch = (MenuItem)target;
                    this.mnuSearch.Click += mnuSearch_Click;
                    break;
                case 148:
                    this.mnuToolsSep1 = (Separator)target;
                    break;
                case 149:
                    this.mnuJobs = (MenuItem)target;
                    this.mnuJobs.Click += mnuJobs_Click;
                    break;
                case 150:
                    this.miChangePassword = (MenuItem)target;
                    this.miChangePassword.Click += ChangePassword_Click;
                    break;
                case 151:
                    this.mnuImportReport = (MenuItem)target;
                    this.mnuImportReport.Click += ImportReport_Click;
                    break;
                case 152:
                    this.sepCompoundResultset = (Separator)target;
                    break;
                case 153:
                    this.miCompoundResultSet = (MenuItem)target;
                    break;
                case 154:
                    this.mnuLoadResults = (MenuItem)target;
                    this.mnuLoadResults.Click += ImportCompoundResultSet_Click;
                    break;
                case 155:
                    this.mnuPullResults = (MenuItem)target;
                    this.mnuPullResults.Click += PullCompoundResultSet_Click;
                    break;
                case 156:
                    this.miWorkbook = (MenuItem)target;
                    this.miWorkbook.Click += OpenWorkbook_Click;
                    break;
                case 157:
                    this.mnuHideExplorer = (MenuItem)target;
                    this.mnuHideExplorer.Click += mnuHideExplorer_Click;
                    break;
                case 158:
                    ((MenuItem)target).Click += SetGlobalStyle_Click;
                    break;
                case 159:
                    ((MenuItem)target).Click += ClearGlobalStyle_Click;
                    break;
                case 160:
                    this.mnuAllGlobalStyle = (MenuItem)target;
                    this.mnuAllGlobalStyle.Click += mmnuAllGlobalStyle_Click;
                    break;
                case 161:
                    this.mnuPalettes = (MenuItem)target;
                    break;
                case 162:
                    this.mnuPalettesystemWide = (MenuItem)target;
                    this.mnuPalettesystemWide.Click += mnuPalettesystemWide_Click;
                    break;
                case 163:
                    this.mnuPaletteSchemes = (MenuItem)target;
                    break;
                case 164:
                    ((MenuItem)target).Click += mnu_SetPalette;
                    break;
                case 165:
                    ((MenuItem)target).Click += mnu_SetPalette;
                    break;
                case 166:
                    ((MenuItem)target).Click += mnu_SetPalette;
                    break;
                case 167:
                    ((MenuItem)target).Click += mnu_SetPalette;
                    break;
                case 168:
                    ((MenuItem)target).Click += mnu_SetPalette;
                    break;
                case 169:
                    ((MenuItem)target).Click += mnu_SetPalette;
                    break;
                case 170:
                    ((MenuItem)target).Click += mnu_SetPalette;
                    break;
                case 171:
                    ((MenuItem)target).Click += mnu_SetPalette;
                    break;
                case 172:
                    ((MenuItem)target).Click += mnu_SetPalette;
                    break;
                case 173:
                    ((MenuItem)target).Click += mnu_SetPalette;
                    break;
                case 174:
                    ((MenuItem)target).Click += mnu_SetPalette;
                    break;
                case 175:
                    ((MenuItem)target).Click += mnu_SetPalette;
                    break;
                case 176:
                    ((MenuItem)target).Click += mnu_SetPalette;
                    break;
                case 177:
                    ((MenuItem)target).Click += mnu_SetPalette;
                    break;
                case 178:
                    ((MenuItem)target).Click += mnuPanel_Enable;
                    break;
                case 179:
                    ((MenuItem)target).Click += mnuPanel_Disable;
                    break;
                case 180:
                    this.mnuAutoTest = (MenuItem)target;
                    this.mnuAutoTest.Click += mnuAutoTest_Click;
                    break;
                case 181:
                    this.mnuHelp = (MenuItem)target;
                    this.mnuHelp.Click += mnuHelp_Click;
                    break;
                case 182:
                    this.mnuScaling = (MenuItem)target;
                    this.mnuScaling.Click += mnuScaling_Click;
                    break;
                case 183:
                    this.mnuTips = (MenuItem)target;
                    this.mnuTips.Click += ToolTips_changeCheckable;
                    break;
                case 184:
                    this.mnuTabTruncation = (MenuItem)target;
                    this.mnuTabTruncation.Click += ToggleTabTruncate_changeCheckable;
                    break;
                case 185:
                    this.mnuTreeShortcuts = (MenuItem)target;
                    this.mnuTreeShortcuts.Click += ToggleTreeShortcutsOnShift_changeCheckable;
                    break;
                case 186:
                    this.mnuNewScript = (MenuItem)target;
                    this.mnuNewScript.SubmenuOpened += mnuNewScript_SubmenuOpened;
                    this.mnuNewScript.PreviewMouseLeftButtonDown += mnuNewScript_PreviewMouseLeftButtonDown;
                    break;
                case 187:
                    this.mnuScriptEditor = (MenuItem)target;
                    this.mnuScriptEditor.Click += mnuOpenScript_Click;
                    break;
                case 188:
                    this.mnuScriptEditorRoot = (MenuItem)target;
                    this.mnuScriptEditorRoot.Click += mnuNewScript_Click;
                    break;
                case 189:
                    ((MenuItem)target).Click += mnuRunScript_Click;
                    break;
                case 190:
                    this.mnuScriptScheduler = (MenuItem)target;
                    this.mnuScriptScheduler.Click += mnuScheduler_Click;
                    break;
                case 191:
                    ((MenuItem)target).Click += mnuScriptHistory_Click;
                    break;
                case 192:
                    this.mnuLocalHistory = (MenuItem)target;
                    this.mnuLocalHistory.Click += mnuScriptLocalHistory_Click;
                    break;
                case 193:
                    ((MenuItem)target).Click += mnuLoadLogs_Click;
                    break;
                case 194:
                    this.miWindow = (MenuItem)target;
                    this.miWindow.DragOver += MiWindow_DragOver;
                    break;
                case 195:
                    this.miAdmin = (MenuItem)target;
                    break;
                case 196:
                    this.mnuProcessTextCommend = (MenuItem)target;
                    this.mnuProcessTextCommend.Click += mnuProcessTextCommend_Click;
                    break;
                case 197:
                    this.mnuFlushTemplates = (MenuItem)target;
                    this.mnuFlushTemplates.Click += mnuFlushTemplates_Click;
                    break;
                case 198:
                    this.mnuListener = (MenuItem)target;
                    this.mnuListener.Click += mnuListener_Click;
                    break;
                case 199:
                    this.mnuRunner = (MenuItem)target;
                    this.mnuRunner.Click += mnuRunner_Click;
                    break;
                case 200:
                    this.mnuThreads = (MenuItem)target;
                    this.mnuThreads.Click += mnuThreads_Click;
                    break;
                case 201:
                    this.mnuUserManagement = (MenuItem)target;
                    this.mnuUserManagement.Click += mnuUserManagement_Click;
                    break;
                case 202:
                    this.mnuDataManagement = (MenuItem)target;
                    this.mnuDataManagement.Click += mnuDataManagement_Click;
                    break;
                case 203:
                    ((MenuItem)target).Click += mnuDownload_Click;
                    break;
                case 204:
                    ((MenuItem)target).Click += mnuPackages_Click;
                    break;
                case 205:
                    this.miCampaign = (MenuItem)target;
                    break;
                case 206:
                    ((MenuItem)target).Click += mnuCampaignSelection_Remote_Click;
                    break;
                case 207:
                    ((MenuItem)target).Click += mnuCampaignOpenFloatingSelector_Click;
                    break;
                case 208:
                    this.miDebug = (MenuItem)target;
                    break;
                case 209:
                    ((MenuItem)target).Click += mnuRefreshMetaData_Click;
                    break;
                case 210:
                    this.mnuAllFunctions = (MenuItem)target;
                    this.mnuAllFunctions.Click += mnuProcessAllFunctions_Click;
                    break;
                case 211:
                    ((MenuItem)target).Click += menuTestFrom_click;
                    break;
                case 212:
                    ((MenuItem)target).Click += menuTestSegmentSelector_click;
                    break;
                case 213:
                    ((MenuItem)target).Click += mnuProcessTextCommend_Click;
                    break;
                case 214:
                    ((MenuItem)target).Click += mnuFlushTemplates_Click;
                    break;
                case 215:
                    ((MenuItem)target).Click += mnuListener_Click;
                    break;
                case 216:
                    ((MenuItem)target).Click += mnuRunner_Click;
                    break;
                case 217:
                    this.txtUserName = (MenuItem)target;
                    break;
                case 218:
                    ((MenuItem)target).Click += OnlineHelp_Click;
                    break;
                case 219:
                    ((MenuItem)target).Click += InlineHelp_Click;
                    break;
                case 220:
                    ((Button)target).Click += btnRefreshStructure_Click;
                    break;
                case 221:
                    ((Button)target).Click += mnuOpen_Click;
                    break;
                case 222:
                    this.btnCloseProject = (Button)target;
                    this.btnCloseProject.Click += mnuCloseProject_Click;
                    break;
                case 223:
                    this.btnGetDetails = (Button)target;
                    this.btnGetDetails.Click += mnuGetDetails_Click;
                    break;
                case 224:
                    ((Button)target).Click += mnuJobs_Click;
                    break;
                case 225:
                    this.btnVenn = (Button)target;
                    this.btnVenn.Click += mnuVenn_Click;
                    break;
                case 226:
                    this.btnDataViewer = (Button)target;
                    this.btnDataViewer.Click += mnuDataViewer_Click;
                    break;
                case 227:
                    this.btnScratchPad = (Button)target;
                    this.btnScratchPad.Click += mnuScratch_Click;
                    break;
                case 228:
                    this.btnImportDataSet = (Button)target;
                    this.btnImportDataSet.Click += miImportList_Click;
                    break;
                case 229:
                    ((Button)target).Click += MnuClose_Click;
                    break;
                case 230:
                    ((System.Windows.Controls.Primitives.ToggleButton)target).Checked += TglTheme_Checked;
                    ((System.Windows.Controls.Primitives.ToggleButton)target).Unchecked += TglTheme_Unchecked;
                    break;
                case 231:
                    ((Button)target).Click += btnShutDown_Click;
                    break;
                case 232:
                    ((Button)target).Click += mnuProcessTextCommend_Click;
                    break;
                case 233:
                    this.bCacheOff = (TextBlock)target;
                    break;
                case 234:
                    this.tglCache = (System.Windows.Controls.Primitives.ToggleButton)target;
                    this.tglCache.Checked += tglCache_Checked;
                    this.tglCache.Unchecked += tglCache_Unchecked;
                    break;
                case 235:
                    this.bCacheOn = (TextBlock)target;
                    break;
                case 236:
                    this.Grid1 = (Grid)target;
                    break;
                case 237:
                    this.rowExpander = (RowDefinition)target;
                    break;
                case 238:
                    this.colExplorer = (ColumnDefinition)target;
                    break;
                case 239:
                    this.colExpander = (ColumnDefinition)target;
                    break;
                case 240:
                    this.MainRectangle = (System.Windows.Shapes.Rectangle)target;
                    this.MainRectangle.PreviewMouseRightButtonDown += Rectangle_PreviewMouseRightButtonDown;
                    this.MainRectangle.AddHandler(System.Windows.DragDrop.DropEvent, new DragEventHandler(this.Rectangle_Drop));
                    this.MainRectangle.AddHandler(System.Windows.DragDrop.DragOverEvent, new DragEventHandler(this.Rectangle_DragOver));
                    break;
                case 241:
                    this.ProjectError = (MaterialDesignThemes.Wpf.PackIcon)target;
                    this.ProjectError.PreviewMouseLeftButtonDown += ProjectError_PreviewMouseButtonDown;
                    this.ProjectError.PreviewMouseRightButtonDown += ProjectError_PreviewMouseButtonDown;
                    break;
                case 242:
                    this.txtProjectName = (TextBlock)target;
                    break;
                case 243:
                    this.lblProjectName = (Label)target;
                    break;
                case 244:
                    this.tcTHS = (TabControl)target;
                    break;
                case 246:
                    this.DataTab = (TabItem)target;
                    this.DataTab.AddHandler(System.Windows.Controls.Primitives.Selector.SelectedEvent, new RoutedEventHandler(this.tcTHS_SelectionChanged));
                    break;
                case 247:
                    this.fieldSelectorControl = (FieldSelectorControl)target;
                    break;
                case 248:
                    this.tiTargetsets = (TabItem)target;
                    this.tiTargetsets.AddHandler(System.Windows.Controls.Primitives.Selector.SelectedEvent, new RoutedEventHandler(this.tcTHS_SelectionChanged));
                    break;
                case 249:
                    this.tiDataSets = (TabItem)target;
                    this.tiDataSets.AddHandler(System.Windows.Controls.Primitives.Selector.SelectedEvent, new RoutedEventHandler(this.DatasetsSubtabChanged));
                    break;
                case 250:
                    this.rdSearch = (RowDefinition)target;
                    break;
                case 251:
                    this.datasetTreeGrid = (Grid)target;
                    break;
                case 252:
                    this.trTargetSets = (System.Windows.Controls.TreeView)target;
                    this.trTargetSets.MouseMove += this.TrTargetSets_MouseMove;
                    this.trTargetSets.PreviewMouseRightButtonDown += TrTargetSets_PreviewMouseRightButtonDown;
                    this.trTargetSets.SelectedItemChanged += new RoutedPropertyChangedEventHandler<object>(this.trTargetSets_SelectedItemChanged);
                    break;
                case 253:
                    this.dsSearchclose = (Label)target;
                    this.dsSearchclose.MouseDown += dsSearchclose_MouseDown;
                    break;
                case 254:
                    // this is a PackIcon
                    ((MaterialDesignThemes.Wpf.PackIcon)target).MouseEnter += icon_MouseEnter;
                    ((MaterialDesignThemes.Wpf.PackIcon)target).MouseLeave += icon_MouseLeave;
                    break;
                case 255:
                    this.txtdstreeSearch = (TextBox)target;
                    this.txtdstreeSearch.KeyUp += dstreeSearchChanged;
                    break;
                case 256:
                    // label
                    ((Label)target).MouseDown += dsSearchLabel_MouseDown;
                    break;
                case 257:
                    //icon
                    ((MaterialDesignThemes.Wpf.PackIcon)target).MouseEnter += icon_MouseEnter;
                    ((MaterialDesignThemes.Wpf.PackIcon)target).MouseLeave += icon_MouseLeave;
                    break;
                case 258:
                    this.TSEARCH = (Label)target;
                    this.TSEARCH.MouseDown += dsSearch_MouseDown;
                    break;
                case 259:
                    ((MaterialDesignThemes.Wpf.PackIcon)target).MouseEnter += icon_MouseEnter;
                    ((MaterialDesignThemes.Wpf.PackIcon)target).MouseLeave += icon_MouseLeave;
                    break;
                case 260:
                    this.LaunchSelector = (Label)target;
                    this.LaunchSelector.MouseDown += mnuDataSetViewer_Click;
                    break;
                case 261:
                    ((MaterialDesignThemes.Wpf.PackIcon)target).MouseEnter += icon_MouseEnter;
                    ((MaterialDesignThemes.Wpf.PackIcon)target).MouseLeave += icon_MouseLeave;
                    break;
                case 262:
                    this.tiCollections = (TabItem)target;
                    this.tiCollections.AddHandler(System.Windows.Controls.Primitives.Selector.SelectedEvent, new RoutedEventHandler(this.DatasetsSubtabChanged));
                    break;
                case 263:
                    this.rdSearchcol = (RowDefinition)target;
                    break;
                case 264:
                    this.datasetcolTreeGrid = (Grid)target;
                    break;
                case 265:
                    this.trCollections = (System.Windows.Controls.TreeView)target;
                    this.trCollections.MouseMove += this.TrCollections_MouseMove;
                    this.trCollections.SelectedItemChanged += new RoutedPropertyChangedEventHandler<object>(this.trCollections_SelectedItemChanged);
                    this.trCollections.PreviewMouseRightButtonDown += TrCollections_PreviewMouseRightButtonDown;
                    this.trCollections.Drop += new DragEventHandler(this.trCollections_Drop);
                    break;
                case 266:
                    this.dsSearchcolclose = (Label)target;
                    this.dsSearchcolclose.MouseDown += dscolSearchclose_MouseDown;
                    break;
                case 267:
                    // icon
                    ((MaterialDesignThemes.Wpf.PackIcon)target).MouseEnter += icon_MouseEnter;
                    ((MaterialDesignThemes.Wpf.PackIcon)target).MouseLeave += icon_MouseLeave;
                    break;
                case 268:
                    this.txtdscoltreeSearch = (TextBox)target;
                    this.txtdscoltreeSearch.KeyUp += dscoltreeSearchChanged;
                    break;
                case 269:
                    // label
                    ((Label)target).MouseDown += dscolSearchLabel_MouseDown;
                    break;
                case 270:
                    // icon
                    ((MaterialDesignThemes.Wpf.PackIcon)target).MouseEnter += icon_MouseEnter;
                    ((MaterialDesignThemes.Wpf.PackIcon)target).MouseLeave += icon_MouseLeave;
                    break;
                case 271:
                    this.TcolSEARCH = (Label)target;
                    this.TcolSEARCH.MouseDown += dscolSearch_MouseDown;
                    break;
                case 272:
                    ((MaterialDesignThemes.Wpf.PackIcon)target).MouseEnter += icon_MouseEnter;
                    ((MaterialDesignThemes.Wpf.PackIcon)target).MouseLeave += icon_MouseLeave;
                    break;
                case 273:
                    this.tiSegmentss = (TabItem)target;
                    this.tiSegmentss.AddHandler(System.Windows.Controls.Primitives.Selector.SelectedEvent, new RoutedEventHandler(this.DatasetsSubtabChanged));
                    break;
                case 274:
                    this.MainSegments = (SegmentSelectorControl)target;
                    break;
                case 275:
                    this.lblCollections = (Label)target;
                    this.lblCollections.MouseDown += lblCollections_MouseDown;
                    break;
                case 276:
                    ((MaterialDesignThemes.Wpf.PackIcon)target).MouseEnter += icon_MouseEnter;
                    ((MaterialDesignThemes.Wpf.PackIcon)target).MouseLeave += icon_MouseLeave;
                    break;
                case 277:
                    this.lblDataSets = (Label)target;
                    this.lblDataSets.MouseDown += lblDataSets_MouseDown;
                    break;
                case 278:
                    ((MaterialDesignThemes.Wpf.PackIcon)target).MouseEnter += icon_MouseEnter;
                    ((MaterialDesignThemes.Wpf.PackIcon)target).MouseLeave += icon_MouseLeave;
                    break;
                case 279:
                    this.tiTemplates = (TabItem)target;
                    this.tiTemplates.AddHandler(System.Windows.Controls.Primitives.Selector.SelectedEvent, new RoutedEventHandler(this.tcTHS_SelectionChanged));
                    break;
                case 280:
                    this.lstTemplates = (ListBox)target;
                    this.lstTemplates.MouseDown += LstTemplates_MouseDown;
                    this.lstTemplates.SelectionChanged += lstTemplates_SelectionChanged;
                    this.lstTemplates.MouseMove += LstTemplates_MouseMove;
                    this.lstTemplates.PreviewMouseRightButtonDown += LstTemplates_PreviewMouseRightButtonDown;
                    break;
                case 281:
                    this.lblCreateTemplateFromFile = (Label)target;
                    this.lblCreateTemplateFromFile.MouseDown += lblCreateTemplateFromFile_MouseDown;
                    break;
                case 282:
                    ((MaterialDesignThemes.Wpf.PackIcon)target).MouseEnter += icon_MouseEnter;
                    ((MaterialDesignThemes.Wpf.PackIcon)target).MouseLeave += icon_MouseLeave;
                    break;
                case 283:
                    this.lblCreateTemplate = (Label)target;
                    this.lblCreateTemplate.MouseDown += lblCreateTemplate_MouseDown;
                    break;
                case 284:
                    ((MaterialDesignThemes.Wpf.PackIcon)target).MouseEnter += icon_MouseEnter;
                    ((MaterialDesignThemes.Wpf.PackIcon)target).MouseLeave += icon_MouseLeave;
                    break;
                case 285:
                    this.lblEditTemplate = (Label)target;
                    this.lblEditTemplate.MouseDown += lblEditTemplate_MouseDown;
                    break;
                case 286:
                    ((MaterialDesignThemes.Wpf.PackIcon)target).MouseEnter += icon_MouseEnter;
                    ((MaterialDesignThemes.Wpf.PackIcon)target).MouseLeave += icon_MouseLeave;
                    break;
                case 287:
                    this.lblDeleteTemplate = (Label)target;
                    this.lblDeleteTemplate.MouseDown += lblDeleteTemplate_MouseDown;
                    break;
                case 288:
                    ((MaterialDesignThemes.Wpf.PackIcon)target).MouseEnter += icon_MouseEnter;
                    ((MaterialDesignThemes.Wpf.PackIcon)target).MouseLeave += icon_MouseLeave;
                    break;
                case 289:
                    this.lblTemplateDataView = (Label)target;
                    this.lblTemplateDataView.MouseDown += lblTemplateDataView_MouseDown;
                    break;
                case 290:
                    ((MaterialDesignThemes.Wpf.PackIcon)target).MouseEnter += icon_MouseEnter;
                    ((MaterialDesignThemes.Wpf.PackIcon)target).MouseLeave += icon_MouseLeave;
                    break;
                case 291:
                    this.tiReports = (TabItem)target;
                    this.tiReports.AddHandler(System.Windows.Controls.Primitives.Selector.SelectedEvent, new RoutedEventHandler(this.tcTHS_SelectionChanged));
                    break;
                case 292:
                    this.tcReportsTabControl = (TabControl)target;
                    break;
                case 293:
                    this.reportControl = (ReportSelectorControl)target;
                    break;
                case 294:
                    this.tiModels = (TabItem)target;
                    break;
                case 295:
                    this.modelControl = (ModelSelectorControl)target;
                    break;
                case 296:
                    this.contextTabs = (TabControl)target;
                    this.contextTabs.SelectionChanged += new SelectionChangedEventHandler(this.contextTabs_SelectionChanged);
                    break;
                case 297:
                    this.countTab = (TabItem)target;
                    break;
                case 298:
                    this.fvCtrl = (FieldValueControl)target;
                    break;
                case 299:
                    this.properyTab = (TabItem)target;
                    break;
                case 300:
                    this.grdGrid = (Telerik.Windows.Controls.RadGridView)target;
                    break;
                case 301:
                    this.txtPropertyDescription = (TextBlock)target;
                    break;
                case 302:
                    this.txtDescription = (TextBox)target;
                    break;
                case 303:
                    this.txtGrid = (Telerik.Windows.Controls.RadGridView)target;
                    break;
                case 304:
                    this.datasetToolbarBorder = (Border)target;
                    this.datasetToolbarBorder.Drop += new DragEventHandler(this.toolbar_Drop);
                    this.datasetToolbarBorder.PreviewMouseRightButtonDown += toolbar_PreviewMouseRightButtonDown;
                    break;
                case 305:
                    this.toolbar = (ToolBar)target;
                    break;
                case 306:
                    this.rightPanelColumn = (ColumnDefinition)target;
                    break;
                case 307:
                    this.rightPanelControl = (Grid)target;
                    break;
                case 308:
                    this.lblOpen = (Label)target;
                    this.lblOpen.MouseDown += rightPanelOpenClose;
                    break;
                case 309:
                    this.lnlClose = (Label)target;
                    this.lnlClose.MouseDown += rightPanelOpenClose;
                    break;
                case 310:
                    this.rightPanel = (TabControl)target;
                    break;
                case 311:
                    this.rightPanelContext = (TabItem)target;
                    break;
                case 312:
                    this.rightPanelHelp = (TabItem)target;
                    break;
                case 313:
                    this.helpControl = (HelpControl)target;
                    break;
                case 314:
                    this.tabBarL = (ToolBar)target;
                    this.tabBarL.Drop += new DragEventHandler(this.tabBarL_Drop);
                    break;
                case 315:
                    this.tabLborder = (Border)target;
                    break;
                case 316:
                    this.tabL = (Grid)target;
                    break;
                case 317:
                    this.tabBarR = (ToolBar)target;
                    this.tabBarR.Drop += new DragEventHandler(this.tabBarR_Drop);
                    break;
                case 318:
                    this.tabRBorder = (Border)target;
                    break;
                case 319:
                    this.tabR = (Grid)target;
                    break;
                case 320:
                    this.lbHilite = (MaterialDesignThemes.Wpf.PackIcon)target;
                    break;
                default:
                    _contentLoaded = true;
                    break;
            }
        }
        #endregion
    }
}
