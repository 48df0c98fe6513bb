using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Net;
using System.Windows.Threading;
using System.Reflection;
using System.Threading;

using FENVALIN.AQDSUpdateService;
using FENVALIN.Controllers;
using FENVALIN.Data;
using FENVALIN.Lib;
using FENVALIN.UI;
using FENVALIN.Validation;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Customization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;

using AcAp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Color = Autodesk.AutoCAD.Colors.Color;

using System.Windows;
using System.Windows.Interop;

using Shared.Cad;

namespace FENVALIN.Commands
{
    public sealed partial class Commands : IExtensionApplication, IDisposable
    {
        private const int HANDSHAKE_EXPIRATION_MILLISECONDS = 43200000; // 12 hrs     

        internal string BackupPath
        {
            get
            {
                if (string.IsNullOrWhiteSpace(__backupPath))
                {
                    __backupPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FenviVia", "Drawing Backups");
                }
                Directory.CreateDirectory(__backupPath);
                return __backupPath;
            }
        }
        #region Fields
        private string __backupPath;        
        private bool __ribbonInitialized;
        private ProgressWaitingOverlayWindow pwow;
        private DispatcherTimer _initTimer;
        private const string UPDATE_FILENAME = "AQDSUpdate.msi";
        #endregion

        #region Private Methods
        private static void DelayKillProgram()
        {
            DebugAQDLogging.Instance.Log($"KillProgram requested.");
            lock (__handshakeComplete_lock)
            {
                __reset_handshakeTimer = new Timer(
                            KillProgram
                            , null
                            , 500
                            , 500); // KillProgram after 500 milliseconds, .5 second buffer to ensure the update exe is open
            }
        }
        private static void KillProgram(object a)
        {
            try
            {
                Process.GetCurrentProcess().Kill();
            }
            finally
            {
                System.Diagnostics.Process.GetCurrentProcess().Kill();
            }
        }
        private static void ResetHandshake(object a)
        {
            lock (__handshakeComplete_lock)
            {
                Validation.Validation.Instance.ResetValidation();
                __isUserLoginValidated = null;
                __KILL_PROGRAM = false;
                __handshakeComplete = false;
                __validHost = false;
                __reset_handshakeTimer = null;
                __sessionIDFromAQ8 = Guid.Empty;
                AQ8.ToAQ8IPC.GetInstance().SetSessionID(Guid.Empty);
                CheckPluginHandshake();
            }
        }
        public static System.Tuple<bool, bool> CheckExpiredNeedsUpdate()
        {
            string programName = FENVALIN.Validation.Validation.Instance.GetProgramNameForUpdate();
            bool killProgram = false;
            bool updateVersion = false;
            bool listUpdates = false;
            if (__sessionIDFromAQ8 != Guid.Empty)
            {
                var currentVersion = FENVALIN.Validation.Validation.GetCurrentVersion();
                var daysUntilExpiration = FENVALIN.Validation.Validation.Instance.GetDaysUntilExpiration(currentVersion);
                var (required, beta, qa) = FENVALIN.Validation.Validation.Instance.AreUpdatesAvailable(currentVersion);
                var (required_obj, optional_obj) = FENVALIN.Validation.Validation.Instance.GetRequiredLiveOrBetaVersion();
                var version = required_obj.Version;
                FENVALIN.UI.AQDMessageBoxButton OK = new FENVALIN.UI.AQDMessageBoxButton("OK");
                FENVALIN.UI.AQDMessageBoxButton Later = new FENVALIN.UI.AQDMessageBoxButton("Later");
                var sb = new System.Text.StringBuilder();
                sb.Append("https://updates.example/UpdateNotes/");
                sb.Append($"{version}.html");
                var UpdateNotes = new FENVALIN.UI.AQDMessageBoxButton(sb.ToString(), true);

                if (!daysUntilExpiration.HasValue)
                {
                    listUpdates = beta || qa;
                }
                else if (daysUntilExpiration.Value == int.MaxValue)
                {
                    // new version available: ask to install
                    var result = FENVALIN.UI.AQDMessageBox.Show($"A newer version of {programName} is available. Would you like to install?", "Update Available", new List<FENVALIN.UI.AQDMessageBoxButton> { UpdateNotes, OK, Later }, System.Windows.MessageBoxImage.Question, defaultButton: OK);
                    updateVersion = result == OK;
                }
                else if (daysUntilExpiration.Value == int.MinValue)
                {
                    // no valid days detected, kill
                    killProgram = true;
                }
                else if (daysUntilExpiration.Value <= -1)
                {
                    if (Validation.Validation.Instance.IsQAUser())
                    {
                        FENVALIN.UI.AQDMessageBox.Show($"This version of {programName} has expired, but you can continue to test on it. The update window will be opened", "QA User - Expired Version");
                        updateVersion = true;

                    }
                    else
                    {
                        // required version, kill
                        FENVALIN.UI.AQDMessageBox.Show($"A newer version of {programName} is available and update is required.", "Update Required", new List<FENVALIN.UI.AQDMessageBoxButton> { UpdateNotes, OK }, System.Windows.MessageBoxImage.Error, OK);
                        killProgram = true;
                    }
                }
                else if (daysUntilExpiration.Value < 14)
                {
                    // expire in days < 14: ask to install
                    var expiringDate = DateTime.Today.AddDays(daysUntilExpiration.Value);
                    updateVersion = FENVALIN.UI.AQDMessageBox.Show($"A newer version of {programName} is available. The current version will expire on {expiringDate.ToShortDateString()}. Would you like to install?", "Update Available - current version expiring", new List<FENVALIN.UI.AQDMessageBoxButton> { UpdateNotes, OK, Later }, System.Windows.MessageBoxImage.Warning, OK) == OK;

                }

                if (listUpdates)
                {
                    // optionally list updates
                    updateVersion = FENVALIN.UI.AQDMessageBox.Show($"A newer {(qa ? "QA" : "beta")} version of {programName} is available. Would you like to install?", $"{(qa ? "QA" : "Beta")} update available.", new List<FENVALIN.UI.AQDMessageBoxButton> { OK, Later }, System.Windows.MessageBoxImage.Information, Later) == OK;

                }
            }

            return new System.Tuple<bool, bool>(killProgram, updateVersion);
        }
        public static bool UpdateVersion(Guid versionId)
        {
            bool installerStarted = false;
            var file_bytes = FENVALIN.Validation.Validation.Instance.GetNewUpdater(versionId);
            if (file_bytes != null)
            {
                var di = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenviVia"));
                di.Create();
                string fn = Path.Combine(di.FullName, UPDATE_FILENAME);
                try
                {
                    File.WriteAllBytes(fn, file_bytes);
                    installerStarted = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(fn) { UseShellExecute = true }) != null;
                    DelayKillProgram();
                }
                catch
                {
                    // failed to update program       
                }
            }

            return installerStarted;
        }
        public static void RequiredUpdateCheck()
        {
            if (__sessionIDFromAQ8 != Guid.Empty)
            {
                var (shouldKillProgram, updateVersion) = CheckExpiredNeedsUpdate();  
                if (shouldKillProgram)
                {
                    var (required_obj, optional_obj) = FENVALIN.Validation.Validation.Instance.GetRequiredLiveOrBetaVersion();
                    var version = required_obj.VersionId;
                    if (version != Guid.Empty)
                    {
                        if (UpdateVersion(version))
                        {
                            KillProgram(null);
                        }
                        else
                        {
                            // failed to update
                            lock (__handshakeComplete_lock)
                            {
                                __validHost = false;
                            }
                        }
                    }
                    else
                    {
                        lock (__handshakeComplete_lock)
                        {
                            __validHost = false;
                        }
                    }
                }
                else
                {
                    if (updateVersion)
                    {
                        ListUpdates();
                    }
                }
            }
        }
        #endregion

        #region Public Methods
        public bool CheckRunProgram()
        {
            bool launch = false;
            // license check, handshake check
            if (!launch)
            {
                var (shouldKillProgram, updateVersion) = CheckExpiredNeedsUpdate();
                if (shouldKillProgram)
                {
                    // required version
                    var (required_obj, optional_obj) = FENVALIN.Validation.Validation.Instance.GetRequiredLiveOrBetaVersion();
                    if (!launch)
                    {
                        if (required_obj.VersionId == Guid.Empty)
                        {
                            lock (__handshakeComplete_lock)
                            {
                                __validHost = false;
                            }
                        }
                        else if (UpdateVersion(required_obj.VersionId))
                        {
                            KillProgram(null);
                        }
                        else
                        {
                            lock (__handshakeComplete_lock)
                            {
                                __validHost = false;
                            }
                        }
                    }
                }
                else
                {
                    launch = CheckPluginHandshake();
                    if (launch && updateVersion && ListUpdates())
                    {
                        DebugAQDLogging.Instance.Log("Update called from optional update.");
                    }
                }
            }
            return launch;

        }
        public void Initialize()
        {
            lock (__handshakeComplete_lock)
            {
                __validHost = true;
            }

            string[] cmdlineargs = System.Environment.GetCommandLineArgs();
            try
            {
                AQ8.ToAQ8IPC.GetInstance().Init();
            }
            catch (System.Exception ex)
            {
                DebugAQDLogging.Instance.Log(ex.Message);
            }

            try
            {
                InitializeListener();
            }
            catch
            {
                // no need to stop initialization
            }
            DebugAQDLogging.Instance.Log("Initialize 1");
            if (cmdlineargs != null && cmdlineargs.Any(p => p.ToLower().Trim().Equals("-pl")) && cmdlineargs.Any(p => p.ToLower().Trim().Equals("-b")))
            {

                DebugAQDLogging.Instance.Log($"Exiting: Background plot (command args: {string.Join(",", cmdlineargs)})");
                return;
            }

            AppDomain.CurrentDomain.AssemblyResolve += (s, ea) =>
            {
                // resolve dependencies from the plugin's folder
                var location = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                var comma = ea.Name.IndexOf(",");
                var name = (comma < 0 ? ea.Name : ea.Name.Substring(0, comma)) + ".dll";
                var placename = System.IO.Path.Combine(location, name);
                if (!System.IO.File.Exists(placename))
                {
                    return null;
                }
                return System.Reflection.Assembly.LoadFrom(placename);
            };
            DebugAQDLogging.Instance.Log("Initialize()");
            AppDomain.CurrentDomain.FirstChanceException += (s, ea) =>
            {
                string log = $"First chance exception on {s} => {ea?.Exception?.ToString() ?? "NULL EXCEPTION??"}";
                if (!log.ToLower().Contains("debuglogger")) DebugAQDLogging.Instance.Log(log);
            };
            AppDomain.CurrentDomain.UnhandledException += (s, ea) =>
            {
                DebugAQDLogging.Instance.Log($"Unhandled exception on {s} => {ea?.ExceptionObject?.ToString() ?? "NULL EXCEPTION OBJECT"}");
            };
            bool launchProgram = true;
            // check if we're able to run the program 
            if (!CheckRunProgram())
            {
                lock (__handshakeComplete_lock)
                {
                    if (!__validHost)
                    {
                        launchProgram = false;
                    }
                }
            }
            if (launchProgram)
            {
                InitAQ8UpdateTimer();
                PostInitializationCommand(HandleActiveDocument);

                // subscribe to events so we can track when commands are coming through
                FENVALIN.Lib.ACadCommandEvents.StartTracking();
                FENVALIN.Lib.ACadCommandEvents.CommandStarted += cmdEvents_CommandStarted;
                FENVALIN.Lib.ACadCommandEvents.CommandEnded += cmdEvents_CommandEnded;

                AcAp.DocumentManager.DocumentCreateStarted += DocumentManager_DocumentCreateStarted;
                AcAp.DocumentManager.DocumentCreated += DocumentManager_DocumentCreated;

                AcAp.DocumentManager.DocumentToBeDestroyed += DocumentManager_DocumentToBeDestroyed;
            }             
            _initTimer = new System.Windows.Threading.DispatcherTimer();
            _initTimer.Interval = new TimeSpan(0, 0, 2);
            _initTimer.Tick += (s, ea) =>
            {
                CUIRibbon.Instance.Init();
                _initTimer.Stop();
            };
            _initTimer.Start();

        }

        public void Terminate()
        {
            try
            {
                CUIRibbon.Instance.Terminate();
                DebugAQDLogging.Instance.Log($"Terminate() called.");
                ACadCommandEvents.StopTracking();
            }
            catch { } // no code / can't do anything about a failure
            lock (__mutex_lock)
            {
                if (__onlyOneInstanceMutex != null)
                {
                    try
                    {
                        __onlyOneInstanceMutex.ReleaseMutex();
                    }
                    catch
                    {
                        __onlyOneInstanceMutex = null;
                    }

                }
            }
        }
        public void InitAQ8UpdateTimer()
        {
            // link the timer
            __updateTimer = new DispatcherTimer();
            __updateTimer.Interval = new TimeSpan(0, 0, 15);
            __updateTimer.Tick += (s, ea) => { AQ8.ToAQ8IPC.GetInstance().UpdateAQ8(); };
            __updateTimer.Start();
        }
        private void InitializeListener()
        {
            var instance = AQ8.ToAQ8IPC.GetInstance();
            instance.AddDrawing += ipc_AddDrawing;
            instance.OpenDrawing += ipc_OpenDrawing;
            instance.ActivateDrawing += ipc_ActivateDrawing;
            instance.SetDrawingDetails += ipc_SetDrawingDetails;
            instance.RequestDrawingDetails += ipc_RequestDrawingDetails;
            instance.ProjectOpened += ipc_ProjectOpened;
            instance.UnlinkProject += ipc_UnlinkProject;
            instance.LinkProject += ipc_LinkProject;
            instance.ZoomToSelectedItems += ipc_ZoomToSelectedItems;
            instance.LinkLineItemToBlock += ipc_LinkLineItemToBlock;
            instance.LinkCloudMedia += ipc_LinkCloudMedia;
            instance.GetProjectName += ipc_GetProjectName;
            instance.SaveDrawing += ipc_SaveDrawing;
            instance.RequestAQ8Update += ipc_RequestAQ8Update;
            instance.DrawSchedule += ipc_DrawNewSchedule;
            instance.Get3dReply += ipc_Get3dReply;
            instance.GetAQDSessionInfo += ipc_GetAQDSessionInfo;
            instance.ZoomToSchedule += ipc_ZoomToSchedule;
            if (instance.IsAq8Open())
            {
                instance.RegisterWithAQ8();
            }
        }
        public static void CheckLinkStatus()
        {
            Document doc = AcAp.DocumentManager.MdiActiveDocument;
            if (doc != null && doc.__ValidDoc())
            {
                var currentDrawingData = BRANONODrawingDataController.Instance.GetDrawingDataByFileName(doc.Name);
                CUIRibbon.Instance.UpdateChangeableButtons(currentDrawingData);
            }
        }
        #endregion
        #region Commands
        [CommandMethod("AQSL-CS-Started")]
        public void CS_Started()
        {
        }
        [CommandMethod("AQSL-CS-Completed")]
        public void CS_Completed()
        {
        }
        [CommandMethod("AQSL-LoadGui")]
        public void LoadGui()
        {
            __LoadGui();
        }
        [CommandMethod("AQSL-AQ")]
        public void LoadAQ8()
        {
            __LoadAQ8();
        }
        [CommandMethod("AQSL-Options")]
        public void Options()
        {
            __Options();
        }
        [CommandMethod("AQSL-CreateBlock")]
        public void CreateBlock()
        {
            __CreateBlock();
        }
        [CommandMethod("AQSL-NotifyAQ")]
        public void NotifyAQ()
        {
            __NotifyAQ();
        }
        [CommandMethod("AQSL-Upgrade")]
        public void Upgrade()
        {
            __Upgrade();
        }

        [CommandMethod("AQSL-Update")]
        public void Update()
        {
            ListUpdates();
        }
        [CommandMethod("AQSL-Migrate")]
        public void Migrate()
        {
            __Migrate();
        }
        #endregion
        #region internal methods
        private void __LoadAQ8()
        {
            if (FENVALIN.Validation.Validation.Instance.HasValidated)
            {

                __LaunchAQ(allowNewProject: true);
            }
            else
            {
                AQ8.ToAQ8IPC.GetInstance().WaitForSessionID();
                CheckPluginHandshake();
                CheckLinkStatus();
            }
        }
        private void __LoadGui()
        {
            CUIRibbon.Instance.Init();
            CheckPluginHandshake();
            CheckLinkStatus();
        }
        private void __LaunchAQ(bool allowNewProject)
        {
            Document doc = AcAp.DocumentManager.MdiActiveDocument;
            if (doc != null && doc.__ValidDoc()) // addtl layer of safety in case document is destroyed
            {
                var ipc = AQ8.ToAQ8IPC.GetInstance();
                var drawingId = GetDrawingIdFromCommandContext(doc, "_LaunchAQ");
                if (BRANONODrawingDataController.Instance.HasKey(drawingId))
                {
                    var dd = BRANONODrawingDataController.DrawingData[drawingId];
                    var settings = BRANONODrawingDataController.SettingsData[drawingId];
                    var projectId = dd?.BRANONOProjectId;

                    CheckLinkStatus();

                    try
                    {
                        if (doc == null)
                        {
                            ipc.AQ8IsReady += (s, ea) => { ipc.SendAQ8Link(); };
                            ipc.StartAQ8(false);
                        }
                        else if (projectId == null)
                        {
                            if (allowNewProject)
                            {
                                projectId = Guid.NewGuid();
                                // update the xrecord data
                                doc.LockAndDoTransaction("_LaunchAQ", tr =>
                                {
                                    dd.BRANONOProjectId = projectId;
                                    return true;
                                });

                                ipc.StartAQ8WithNewProject(projectId.Value);
                            }
                            else
                            {
                                // no project linked, so open AQ8 without linking.
                                ipc.AQ8IsReady += (s, ea) => { ipc.SendViewAqProjectRequest(); };
                                ipc.StartAQ8(false);
                            }

                        }
                        else // project linked, wait for it to open
                        {
                            ipc.WaitForProjectToOpen(projectId.Value);
                        }
                        CheckLinkStatus();
                    }
                    catch
                    {
                        // no action to take/no way for AQDS to handle any issues that are caused by AQ8
                    }
                }
            }
        }
        private void __Options()
        {
            if (!Validation.Validation.Instance.HasValidLicense)
            {
                return;
            }
            CheckPluginHandshake();
            Document doc = AcAp.DocumentManager.MdiActiveDocument;
            if (doc != null && doc.__ValidDoc()) // addtl layer of safety in case document is destroyed
            {
                var drawingId = GetDrawingIdFromCommandContext(doc, "_Options");
                var settings = BRANONODrawingDataController.SettingsData[drawingId];
                var data = BRANONODrawingDataController.DrawingData[drawingId];
                if (settings != null && data != null)
                {
                    var ipc = AQ8.ToAQ8IPC.GetInstance();
                    ipc.LinkProject -= ipc_LinkProject;
                    var oldSettings = settings.Bytes();
#if OTHER_VERSION // left out of the build: this window body is from another version (README)
                    doc.LockAndDoTransaction("_Options", tr =>
                    {
                        var win = new OptionsWindow(settings, data);
                        win.SupportLink += (senderSupport, e) => { ipc.OpenSupportLink(settings.SportId); };
                        var result = win.ShowDialog();

                        if (result ?? false)
                        {
                            for (int i = 0; i < win.MaterialList.EntityParams.Count; i++)
                            {
                                var m = win.MaterialList.EntityParams[i];
                                settings.BRANONOProjectItems[i].IsSelected = m.IsSelected;
                                settings.BRANONOProjectItems[i].SortValue = m.SortValue;
                            }
                            foreach (var kvp in win.LayerColors)
                            {
                                settings.LayerColors[kvp.Key] = kvp.Value;
                            }
                            settings.LinkCloudMedia = win.LinkCloudMedia;
                            settings.ShowWorksheetView = win.LDV.ShowWorksheetView;
                            settings.WorksheetView = win.LDV.WorksheetView;
                            settings.SelectedWSScheduleName = win.LDV.SelectedWSScheduleName;
                            settings.SelectedTable = win.LDV.SelectedTable;
                            settings.ShowContractView = win.LDV.ShowContractView;
                            settings.ContractView = win.LDV.ContractView;
                            settings.SelectedSSScheduleName = win.LDV.SelectedSSScheduleName;
                            settings.LinkKey = win.LinkKey;
                            settings.BackupDrawing = win.SaveBackup;
                            settings.SaveAttachmentsRelativeTo = win.SaveRelativeTo;
                            settings.SaveAttachmentsTo = win.SaveTo;
                            settings.IncludeContingency = win.IncludeContingency;
                            settings.FenceID = win.FenceID;


                            // only unlink if there's a key and it changed
                            Guid? projectid = null;
                            var unlinkProj = settings.BRANONOProjectId != null && data.UnlinkProject(settings, out projectid);
                            if (unlinkProj)
                            {
                                ipc.SendUnlinkProject(projectid ?? Guid.Empty);
                                settings.BRANONOProjectId = null; // unlink the project id
                            }
                            var newSettings = settings.Bytes();
                            var hasChanged = false;
                            if (oldSettings.Length == newSettings.Length)
                            {
                                for (int i = 0; i < oldSettings.Length; i++)
                                {
                                    if (oldSettings[i] != newSettings[i])
                                    {
                                        hasChanged = true;
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                // they are different 
                                hasChanged = true;
                            }

                            if (hasChanged)
                            {
                                var writeSuccess = BRANONODrawingDataController.Instance.WriteSettingsData(DrawingLibrary.Instance.GetDrawingInfo(doc.Name), settings, "_Options");
                            }
                        }
                        else
                        {
                            switch (win.RefreshMode)
                            {
                                case RefreshMode.Reset:
                                    if (settings.BRANONOProjectItems != null)
                                    {
                                        var grp = settings.BRANONOProjectItems.GroupBy(p => p.EntityParam.LayerName);
                                        foreach (var gr in grp)
                                        {
                                            int i = 0;
                                            foreach (var item in gr)
                                            {
                                                item.SortValue = i;
                                                i++;
                                            }
                                        }
                                    }
                                    break;
                                case RefreshMode.UpdateValues:
                                    if (settings.BRANONOProjectItems != null)
                                    {
                                        foreach (var grp in settings.BRANONOProjectItems.GroupBy(p => p.EntityParam.GroupName))
                                        {
                                            var rHandle = grp.First().EntityParam.Handle;
                                            if (rHandle.HasValue)
                                            {
                                                var values = BRANONODrawingDataController.Instance.__UpdateMaterialValueFilter(doc, rHandle.Value, grp);
                                                var grpList = grp.ToList();
                                                for (int i = 0; i < values.Count && i < grpList.Count; i++)
                                                {
                                                    grpList[i].EntityParam.Value[0] = values[i];
                                                }
                                            }
                                        }
                                    }
                                    break;
                                default: // cancel, or match rule and screen (no changes, just reset to show outside of hide)
                                    break;
                            }
                            if (!settings.BRANONOProjectId.HasValue)
                            {
                                BRANONODrawingDataController.Instance.WriteSettingsData(DrawingLibrary.Instance.GetDrawingInfo(doc.Name), settings, "_Options");
                            }
                        }
                        return result;
                    });
#else
                    // the settings window of this version: DisplayOptions reads these
                    this.doc = doc;
                    this.drawingId = drawingId;
                    this.drawingData = data;
                    this.settings = settings;
                    this.oldSettings = oldSettings;
                    this.ipc = ipc;
                    DisplayOptions();
#endif
                }
                else
                {
                    if (doc.LockAndDoOpenCloseTransaction("CheckDrawing", tr => doc.__CheckDrawingData(drawingId, tr)))
                    {
                        string param = settings != null ? "drawing data" : (data != null ? "settings" : "settings and drawing data");
                        AQDMessageBox.Show($"Error with {param}", $"Unable to load the {param} for the current drawing.");
                    }    
                }

            }
        }
        public void __CreateBlock()
        {
            if (!Validation.Validation.Instance.HasValidLicense)
            {
                return;
            }
            CheckPluginHandshake();
            Document doc = AcAp.DocumentManager.MdiActiveDocument;
            var drawingId = GetDrawingIdFromCommandContext(doc, "_CreateBlock");
            if (BRANONODrawingDataController.Instance.HasKey(drawingId))
            {
                Database db = doc.Database;
                Editor ed = doc.Editor;
                var dd = BRANONODrawingDataController.DrawingData[drawingId];

                string blockName = doc.LockAndDoTransaction("_CreateBlock", tr =>
               {
                   return BlockNameScreen(db, tr, "Block");
               });

                if (!string.IsNullOrWhiteSpace(blockName))
                {
                    var blocks = ed.GetBlocksFromSelection(true, $"{Environment.NewLine}Choose items to insert into new block", "Pick objects!");
                    if (blocks != null && blocks.Any())
                    {
                        // track the new block

                        var aqCadEvents = AQCadEvents.GetAQCadEvents(doc, drawingId);
                        aqCadEvents.IsCreatingBlock = true;


                        __nestedProjectData = blocks.Select(p => p.ToHandle() ?? -1)
                            .Distinct()
                            .Where(p => p != -1)
                            .Select(p =>
                            {
                                var obj = new BRANONONestedItemData()
                                {
                                    ProjectData = dd.BRANONOProjectId == null ? null : BRANONODrawingDataController.Instance.GetNestedProject(blockName, p),
                                    BlockUid = dd.GetUidByHandle(p)
                                };
                                return obj;
                            })
                            .Where(p => p.ProjectData != null)
                            .ToList();

#if OTHER_VERSION // left out of the build: an empty block and a block-editor hook from another version (README)
                        ObjectId addedBlockTableRecordID = ObjectId.Null;
                        ObjectId addedBlockReferenceId = ObjectId.Null;
                        Guid blockDefinitionId = Guid.NewGuid();
                        BlockTableRecord btr = null;
                        doc.LockAndDoTransaction("CreateNestedBlock", tr =>
                        {
                            // Get the block table from the drawing	
                            BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                            if (!bt.Has(blockName))
                            {
                                btr = new BlockTableRecord();
                                btr.Name = blockName;
                                bt.UpgradeOpen();
                                addedBlockTableRecordID = bt.Add(btr);
                                tr.AddNewlyCreatedDBObject(btr, true);
                            }
                            tr.Commit();
                            return true;
                        });

                        CommandEventHandler onBlockEdited = null;
                        onBlockEdited = (s, ea) =>
                        {
                            if (ea.GlobalCommandName == "_BEDIT")
                            {
                                doc.CommandEnded -= onBlockEdited;
                                foreach (var nData in __nestedProjectData)
                                {
                                    if (nData.ProjectData != null)
                                    {
                                        doc.LockAndDoTransaction("_Options", tr =>
                                        {
                                            BlockTable bt = tr.GetObject(doc.Database.BlockTableId, OpenMode.ForWrite) as BlockTable;
                                            if (bt.Has(blockName))
                                            {
                                                var block = bt[blockName];
                                                var blockDef = tr.GetObject(block, OpenMode.ForWrite) as BlockTableRecord;
                                                // update xrecord number there
                                                doc.UpdateXRecordDataOnBlockTableRecord(blockDef, blockDefinitionId, tr);

                                                // save the project data to the block
                                                var bg = new BackupManager(doc.Name, false);
                                                bg.SetupFile(nData.ProjectData);
                                                bg.DrawingBackup();
                                                bg.Dispose();

                                                ObjectId entId = nData.ProjectData.Handle.ToObjectId(doc.Database);
                                                if (entId != ObjectId.Null)
                                                {
                                                    var ent = tr.GetObject(entId, OpenMode.ForWrite);
                                                    ent.__SetStringXRecord(tr, Constants.BRANONONestedProjectID_XRecord, nData.ProjectData.BRANONOProjectId.ToString());
                                                }

                                                tr.Commit();
                                            }
                                            return true;
                                        });
                                    }
                                }
                                doc.DeleteDrawingData();
                            }


                        };
                        doc.CommandEnded += onBlockEdited;
                        ed.Command("-bedit", blockName, "\\");
#else
                        // the block of this version: CreateNestedBlock reads these
                        this.doc = doc;
                        this.drawingData = dd;
                        this.aqCadEvents = aqCadEvents;
                        CreateNestedBlock(blockName, blocks);
#endif
                    }
                }
            }
        }
        private void __NotifyAQ()
        {
            var notify = new NotifyAQWindow();
            new System.Windows.Interop.WindowInteropHelper(notify).Owner = AcAp.MainWindow.Handle;
            notify.ShowDialog();
        }
        private void __Upgrade()
        {
            using (WebClient client = new WebClient())
            {
                string link = client.DownloadString("https://updates.example/AQDSbuilds/upgradeURL.txt");
                if (Uri.TryCreate(link?.Trim(), UriKind.Absolute, out Uri uri)
                    && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp))
                {
                    Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
                }
            }
        }
        private static bool ListUpdates()
        {
            bool accepted = false;
            var window = new UpdateWindow(FENVALIN.Validation.Validation.Instance.GetNewVersionInfo());
            new System.Windows.Interop.WindowInteropHelper(window).Owner = AcAp.MainWindow.Handle;
            try
            {
                if (window.ShowDialog() ?? false)
                {
                    accepted = true;
                    if (window.Selected is AQDSVersion v)
                    {
                        UpdateVersion(v.VersionId);
                    }

                }
            }
            catch { } // ignored for now.
            return accepted;
        }
        private void __Migrate()
        {
            string programName = FENVALIN.Validation.Validation.Instance.GetProgramNameNoYear();
            byte[] resource = FENVALIN.Validation.Validation.Instance.GetSettingsMigrator(FENVALIN.Validation.Validation.Instance.ProgramType);
            if (resource != null)
            {
                var di = new DirectoryInfo(FileUtils.Instance.GetFolder(FoldersForAQDS.Local));
                di.Create();
                string fn = Path.Combine(di.FullName, $"CadSettingsMigration.exe");

                var fi = new FileInfo(fn);
                try
                {
                    if (fi.Exists)
                    {
                        fi.Delete();
                    }
                    File.WriteAllBytes(fn, resource);
                    if (AQDMessageBox.Show($"Migrating settings from the previous version of {programName} will require closing the program. Continue with settings migration? ", $"Close {programName} and update?", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                    {

                        if (System.Diagnostics.Process.Start(fn) != null)
                        {
                            DelayKillProgram();
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    DebugAQDLogging.Instance.Log($"{ex}");
                    AQDMessageBox.Show($"Error migrating settings.{Environment.NewLine}{Environment.NewLine}{ex}");
                }
            }
        }
        #endregion

        #region private methods
        private Guid GetDrawingIdFromCommandContext(Document doc, string logText)
        {
            if (!doc.__ValidDoc())
            {
                return Guid.Empty;
            }
            else
            {
                return doc.LockAndDoOpenCloseTransaction($"{logText}: GetDrawingId", tr =>
                 {
                     return doc.GetBRANONODrawingID(tr); // get newest data
                 });

            }
        }
        

        private void SendFailureConfirmation(AddDrawingEventArgs e)
        {
            if (FENVALIN.Validation.Validation.Instance.HasValidLicense)
            {
                var ipc = AQ8.ToAQ8IPC.GetInstance();
                var confirmation = new DrawingAddedConfirmation()
                {
                    LineItemId = e.Message.LineItemId,
                    SubLineItemId = e.Message.SubLineItemId,
                    IsAccessory = e.Message.IsAccessory,
                    LineItemNumber = "$&$FAILURE$&$",
                    ProdPkey = e.Message.ProdPkey,
                    ProjectId = e.Message.ProjectId
                };
                confirmation.IPCGuid = e.IPCGuid;
                ipc.SendDrawingAddedConfirmation(confirmation);
            }
        }
        #endregion
    }
}
