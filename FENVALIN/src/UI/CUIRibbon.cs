/*
 * Installs the ribbon tab of an embedded .cuix file as a partial menu of AutoCAD's main
 * customization, then drives the state of that tab's panels and buttons from the active drawing's
 * data and from license and update status. The singleton constructor subscribes to document
 * activation and starts a 250 ms timer. Each tick posts a pass to a UI dispatcher that advances
 * through stages gated by static flags: create a fresh working folder, write the .cuix there,
 * remove earlier copies of the partial menu, add the new one, and resolve panels and buttons. Once
 * resolution succeeds the timer stops and the buttons are refreshed with the last drawing data
 * seen. Document activation refreshes the buttons after that, and Terminate removes the partial
 * menus again.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Customization;
using Autodesk.AutoCAD.DatabaseServices;

using Autodesk.Windows;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Threading;

using FENVALIN.AQ8;
using FENVALIN.Controllers;
using FENVALIN.Data;
using FENVALIN.Lib;
using FENVALIN.Validation;

using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace FENVALIN.UI
{
	/// <summary>
	/// Holds cached references to ribbon panels and buttons; those references are valid only
	/// between a successful LoadPanelsButtons and the next UnloadCUI, which nulls them all.
	/// </summary>
	public class CUIRibbon
	{

		#region fields
		private const string UPGRADE_MESSAGE = "Upgrade to access this feature.";
		/// <summary>
		/// Serves three purposes: it ends the embedded resource name, it names the file written to
		/// disk, and its name without extension, upper-cased, identifies the partial menu when
		/// checking, loading or removing it.
		/// </summary>
		private static readonly string __cuixFileName = "AQD.cuix";
		private static readonly string __AQCompanyName = "FenviVia";
		/// <summary>
		/// Root folder under the roaming application data folder; each instance writes its .cuix
		/// into its own tick-named subfolder below it.
		/// </summary>
		private string __folderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), __AQCompanyName, Validation.Validation.Instance.GetProgramName(), "CUI");
		/// <summary>
		/// Stage flags read by every timer tick; a stage runs only while its own flag is false and
		/// every earlier stage's flag is true.
		/// </summary>
		private static bool __directoryCreated = false;
		private static bool __cuiCreated = false;
		private static bool __oldCuiUnloaded = false;
		private static bool __newCuiLoaded = false;
		/// <summary>
		/// Set while a dispatcher pass is queued or running, so that ticks fired in the meantime do
		/// not queue a second pass.
		/// </summary>
		private static bool __ribbonInitializing = false;
		private static bool __ribbonInitialized = false;
		/// <summary>
		/// Guards the initializing and initialized flags, because timer ticks run on thread pool
		/// threads while the queued pass runs on the dispatcher thread.
		/// </summary>
		private static object __initialize_lock = new object();

		private static System.Threading.Timer __initializationTimer = null;

		/// <summary>
		/// Most recent non-null drawing data given to UpdateChangeableButtons, replayed once the
		/// ribbon is resolved so that a drawing activated earlier is still reflected.
		/// </summary>
		private static BRANONODrawingData __initialDrawingData = null;

		#endregion

		#region variables
		#region ribbons
		private RibbonPanel __panelAQ;
		private RibbonPanel __panelBlockCreation;
		private RibbonPanel __panelCustomTagging;
		private RibbonPanel __panelElevation;
		private RibbonPanel __panelLayers;
		private RibbonPanel __panelLinking;
		private RibbonPanel __panelSchedules;
		private RibbonPanel __panelSettings;
		private RibbonPanel __panelTagging;
		private RibbonPanel __panel3d;
		private RibbonButton __buttonAQ;
		private RibbonButton __buttonUnlinkProject;
		private RibbonButton __buttonAddTag;
		private RibbonButton __buttonAddConditionsTag;
		private RibbonButton __buttonAddElectricalTag;
		private RibbonButton __buttonAddElevationTag;
		private RibbonButton __buttonAddPlumbingTag;
		private RibbonButton __buttonRenumber;
		private RibbonButton __buttonClearBlockTags;
		private RibbonButton __buttonFlipTags;
		private RibbonButton __buttonClearAllTags;
		private RibbonButton __buttonLayerDetails;
		private RibbonButton __buttonLayerPlan;
		private RibbonButton __buttonLayerElectrical;
		private RibbonButton __buttonLayerPlumbing;
		private RibbonButton __buttonLayerConditions;
		private RibbonButton __buttonLayerElevation;
		private RibbonButton __buttonLayerSideView;
		private RibbonButton __buttonLayerAll;
		private RibbonButton __buttonScheduleElectrical;
		private RibbonButton __buttonSchedulePlumbing;
		private RibbonButton __buttonScheduleConditions;
		private RibbonButton __buttonScheduleEquipment;
		private RibbonButton __buttonScheduleUtility;
		private RibbonButton __buttonElevations;
		private RibbonButton __buttonSideViews;
		private RibbonButton __buttonBlockCreation;
		private RibbonButton __button3DGetBlocks;
		private RibbonButton __button3DGetSelected;
		private RibbonButton __button3DHideSelected;
		private RibbonButton __button3dHideAll;
		private RibbonButton __button3DZAxis;
		private RibbonButton __buttonLinkingGetMissing;
		private RibbonButton __buttonLinkingSyncProject;
		private RibbonButton __buttonLinkingListMissing;
		private RibbonButton __buttonLinkingAttachToProject;
		private RibbonButton __buttonLinkingListChangedDynamic;
		private RibbonButton __buttonLinkingLinkBlockToItem;
		private RibbonButton __buttonLinkingUnlinkBlockFromItem;
		private RibbonButton __buttonLayerRetag;
		private RibbonButton __buttonSettingsReportError;
		private RibbonButton __buttonSettingsSettings;
		private RibbonButton __buttonSettingsUpdate;
		#endregion
		#region properties
		/// <summary>
		/// Unique per instance; the timer pass picks a name that does not exist yet, so files from
		/// earlier runs are never overwritten.
		/// </summary>
		private string __workingFolderPath;
		/// <summary>
		/// Path of the written .cuix; LoadCUI registers this exact path as the partial menu.
		/// </summary>
		private string __fullFilePath;
		#endregion

		#endregion

		private static CUIRibbon __instance = null;
		/// <summary>
		/// The first access runs the constructor, which is what starts initialization.
		/// </summary>
		public static CUIRibbon Instance => __instance ??= new CUIRibbon();
		private CUIRibbon()
		{
			Application.DocumentManager.DocumentActivated += DocumentManager_DocumentActivated;
			// A due time of 0 fires the first tick at once; ticks then repeat every 250 ms until
			// the pass stops the timer after the ribbon is resolved.
			__initializationTimer = new System.Threading.Timer(__initializationTimer_Tick, null, 0, 250);
		}
		#region methods
		/// <summary>
		/// Has no body; calling it through Instance is enough to construct the singleton and start
		/// the timer.
		/// </summary>
		public void Init()
		{
		}

		/// <summary>
		/// Deletes each subdirectory of the root folder recursively. A folder that fails to delete
		/// is logged and skipped, so one failure does not stop the rest.
		/// </summary>
		private void __CleanDirectory()
		{
			DirectoryInfo parentDirectory = new DirectoryInfo(__folderPath);
			var directories = parentDirectory.GetDirectories();
			// Treats a null array as empty.
			for (int i = 0; i < (directories?.Length ?? 0); i++)
			{
				try
				{
					directories[i].Delete(true);
				}
				catch (Exception ex)
				{
					DebugAQDLogging.Instance.Log($"Error cleaning directory {directories[i]?.FullName ?? "NULL DIRECTORY"} :  {ex}");
				}
			}
		}

		#region timer
		/// <summary>
		/// Runs on a thread pool thread. It only decides whether to queue a pass; all file,
		/// customization and ribbon work runs on the dispatcher.
		/// </summary>
		private void __initializationTimer_Tick(object? state)
		{
			bool bcanceled = false;
			lock (__initialize_lock)
			{
				// Skips the tick when the ribbon is already resolved or an earlier pass has not
				// finished.
				if (__ribbonInitialized || __ribbonInitializing)
				{
					//  already initialzienzd, should not be here
					bcanceled = true;
				}
				__ribbonInitializing = true;
			}

			if (!bcanceled)
			{
				// Queues the pass at Loaded priority on the dispatcher of the shared control from
				// ToAQ8IPC, so the ribbon and customization objects are used from that thread.
				ToAQ8IPC.__syncControl.Dispatcher.BeginInvoke(() =>
				{
					// Runs once per instance. Cleaning happens before the new working folder is
					// created, so it removes only folders left by earlier runs.
					if (!__directoryCreated)
					{
						Directory.CreateDirectory(__folderPath);
						//  try to clean old directories
						__CleanDirectory();

						// Starts from null and keeps taking the current tick count until a folder
						// with that name does not exist. For example, if a folder named by one
						// tick value already exists, the loop repeats and a later value is tried.
						while (__workingFolderPath == null ||
							Directory.Exists(__workingFolderPath))
						{
							// this approach is a way to make sure that the new random isn't collisioning with a folder that exists
							__workingFolderPath = Path.Combine(__folderPath, System.DateTime.Now.Ticks.ToString());
						}
						Directory.CreateDirectory(__workingFolderPath);
						__directoryCreated = true;
					}
					if (__directoryCreated && !__cuiCreated)
					{
						try
						{
							// Reads the embedded .cuix into a buffer sized to the stream length
							// and writes it to the working folder. If the resource is absent the
							// stream is null, the exception is logged, and the stage is retried on
							// the next tick.
							__fullFilePath = Path.Combine(__workingFolderPath, __cuixFileName);
							//  make a new cui file
							string resourceName = $"GARVEDOR.Media.{__cuixFileName}";
							System.IO.Stream resourceStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);

							byte[] bytes = new byte[resourceStream.Length];

							resourceStream.Read(bytes, 0, bytes.Length);
							File.WriteAllBytes(__fullFilePath, bytes);
							__cuiCreated = true;
						}
						catch (Exception ex)
						{
							DebugAQDLogging.Instance.Log($"Error creating cui file: {ex}");
							__cuiCreated = false;
						}
					}

					// A failure to open or save a customization file leaves the stage's flag
					// false, so the next tick tries that stage again.
					try
					{
						// Earlier copies of the partial menu, including ones registered from a
						// different working folder, are removed before the new file is added.
						if (__cuiCreated && !__oldCuiUnloaded)
						{
							//  old cui not unloaded
							__oldCuiUnloaded = UnloadCUI();
						}
						if (__oldCuiUnloaded &&
							!__newCuiLoaded)
						{
							__newCuiLoaded = LoadCUI();
						}
					}
					catch (Exception ex)
					{
						DebugAQDLogging.Instance.Log($"Error loading cui file: {ex}");
					}
					// The initialized flag is read under the lock because timer ticks test it from
					// other threads.
					bool bInitialized = false;
					lock (__initialize_lock)
					{
						bInitialized = __ribbonInitialized;
					}
					if (__newCuiLoaded && !bInitialized)
					{
						// Succeeds only when the tab, the main panel and the settings button are
						// all found in the live ribbon.
						bInitialized = LoadPanelsButtons();
						lock (__initialize_lock)
						{
							__ribbonInitialized = bInitialized;
						}
					}
					// A failed pass clears the initializing flag, so the next tick queues another
					// attempt. The stage flags keep finished stages from running again.
					if (!bInitialized)
					{
						lock (__initialize_lock)
						{
							__ribbonInitializing = false;
						}
					}
					else
					{
						// Stops all further ticks. If no drawing data has been seen yet, the
						// update runs with null, which leaves every project-dependent button
						// disabled.
						__initializationTimer.Change(Timeout.Infinite, Timeout.Infinite);
						UpdateChangeableButtons(__initialDrawingData);
					}
				}, DispatcherPriority.Loaded);

			}
		}
		#endregion

		#region events
		/// <summary>
		/// Ignores events that have no document or database. Drawing data is looked up by the
		/// document's name.
		/// </summary>
		private void DocumentManager_DocumentActivated(object sender, DocumentCollectionEventArgs e)
		{
			if (e is not null &&
				e.Document is not null &&
				e.Document.Database is not null)
			{
				var data = BRANONODrawingDataController.Instance.GetDrawingDataByFileName(e.Document.Name);
				UpdateChangeableButtons(data);
			}
		}
		#endregion
		#region load
		/// <summary>
		/// Opens the main customization file named by the MENUNAME system variable. Any exception
		/// is turned into null, and callers treat null as "not available yet".
		/// </summary>
		private CustomizationSection? GetMainCUI()
		{
			try
			{
				return new CustomizationSection($"{Application.GetSystemVariable("MENUNAME")}.cuix");
			}
			catch
			{
				return null;
			}
		}
		/// <summary>
		/// Returns true when the main customization section could be opened, whether or not anything
		/// was removed. It returns false when the main section cannot be opened. It always clears
		/// every cached panel and button, so they must be resolved again after the menu is reloaded.
		/// </summary>
		private bool UnloadCUI()
		{
			bool bret = false;
			var currentCustSec = GetMainCUI();
			if (currentCustSec is not null)
			{
				bret = true;
				//  candidates for removal
				List<string> partialToRemove = new List<string>();
				// The partial menu's own name is compared case-insensitively, while the second
				// name "CQ" must match exactly as written.
				string toMatch = Path.GetFileNameWithoutExtension(__cuixFileName).ToUpper();
				string otherCuiName = "CQ";
				foreach (string partialCuiFile in currentCustSec.PartialCuiFiles)
				{
					var fn = Path.GetFileNameWithoutExtension(partialCuiFile);
					if (fn is not null)
					{
						if (fn.ToUpper() == toMatch ||
							(!string.IsNullOrWhiteSpace(otherCuiName) && fn == otherCuiName))
						{
							partialToRemove.Add(partialCuiFile);
						}
					}
				}
				// Matches are gathered first and removed in a separate loop, so the collection is
				// not changed while it is being enumerated. The same group name is passed for
				// every match.
				foreach (string part in partialToRemove)
				{
					currentCustSec.RemovePartialMenu(part, toMatch);
				}
				// Saves only when something was removed, so an unchanged main customization is not
				// rewritten.
				if (partialToRemove.Any())
				{
					//  if we removed anything, save the cui changes
					currentCustSec.Save();
				}
			}

			// These references point into the tab that was just removed, so they are cleared.
			// UpdateChangeableButtons then sees a null main panel and resolves them again.
			__panelAQ = null;
			__panelBlockCreation = null;
			__panelCustomTagging = null;
			__panelElevation = null;
			__panelLayers = null;
			__panelLinking = null;
			__panelSchedules = null;
			__panelSettings = null;
			__panelTagging = null;
			__panel3d = null;
			__buttonAQ = null;
			__buttonUnlinkProject = null;
			__buttonAddTag = null;
			__buttonAddConditionsTag = null;
			__buttonAddElectricalTag = null;
			__buttonAddElevationTag = null;
			__buttonAddPlumbingTag = null;
			__buttonRenumber = null;
			__buttonClearBlockTags = null;
			__buttonFlipTags = null;
			__buttonClearAllTags = null;
			__buttonLayerDetails = null;
			__buttonLayerPlan = null;
			__buttonLayerElectrical = null;
			__buttonLayerPlumbing = null;
			__buttonLayerConditions = null;
			__buttonLayerElevation = null;
			__buttonLayerSideView = null;
			__buttonLayerAll = null;
			__buttonLayerRetag = null;
			__buttonScheduleElectrical = null;
			__buttonSchedulePlumbing = null;
			__buttonScheduleConditions = null;
			__buttonScheduleEquipment = null;
			__buttonScheduleUtility = null;
			__buttonElevations = null;
			__buttonSideViews = null;
			__buttonBlockCreation = null;
			__button3DGetBlocks = null;
			__button3DGetSelected = null;
			__button3DHideSelected = null;
			__button3dHideAll = null;
			__button3DZAxis = null;
			__buttonLinkingGetMissing = null;
			__buttonLinkingSyncProject = null;
			__buttonLinkingListMissing = null;
			__buttonLinkingAttachToProject = null;
			__buttonLinkingListChangedDynamic = null;
			__buttonLinkingLinkBlockToItem = null;
			__buttonLinkingUnlinkBlockFromItem = null;
			__buttonSettingsReportError = null;
			__buttonSettingsSettings = null;
			__buttonSettingsUpdate = null;
			return bret;
		}
		/// <summary>
		/// while loading the cui ribbons is not showing up
		/// </summary>
		private bool LoadCUI()
		{
			bool bret = false;
			string toMatch = Path.GetFileNameWithoutExtension(__cuixFileName).ToUpper();

			var currentCustSec = GetMainCUI();
			if (currentCustSec is not null)
			{
				// Counts as loaded only when the tab is present in the live ribbon and a partial
				// file with a matching name is registered. Either one alone triggers a new add.
				bool bLoaded = GetAQRibbonTab() != null &&
					(currentCustSec.PartialCuiFiles?.OfType<string>().Any(p => Path.GetFileNameWithoutExtension(p.ToUpper()) == toMatch) ?? false);
				// If AddPartialMenu returns false, nothing is saved and false is returned, so the
				// timer pass retries on its next tick.
				if (!bLoaded &&
					currentCustSec.AddPartialMenu(__fullFilePath))
				{
					currentCustSec.Save();
					LoadRibbons();
					bLoaded = true;
				}
				bret = bLoaded;
			}
			return bret;
		}
		/// <summary>
		/// loads the ribbons after loading the cui menu into the main cui
		/// </summary>
		public void LoadRibbons()
		{
			// WSCURRENT names the active workspace; the tab is merged into that workspace only.
			string currentWorkspace = (string)Application.GetSystemVariable("WSCURRENT");
			CustomizationSection cs = new CustomizationSection($"{Application.GetSystemVariable("MENUNAME")}.cuix");
			var partialCuiFiles = cs.PartialCuiFiles;
			string matchFileName = null;
			string toMatch = __cuixFileName.ToLower();
			// Matches any registered partial whose path contains the file name, ignoring case. If
			// several match, the last one wins.
			foreach (string partial in partialCuiFiles)
			{
				if (partial.ToLower().Contains(toMatch))
				{
					matchFileName = partial;
				}
			}
			// Without a matching partial that exists on disk, the merge and the reload are skipped
			// entirely.
			if (File.Exists(matchFileName ?? "JUNK"))
			{
				CustomizationSection csg = new CustomizationSection(matchFileName);
				// Uses the same tab id that GetAQRibbonTab looks for in the live ribbon.
				var src = csg.MenuGroup.RibbonRoot.FindTab("RBNU_210_C1CD5");
				var workspace = cs.getWorkspace(currentWorkspace);
				// Merges the tab from the partial file into the workspace, saves the main file and
				// reloads the menus. After that, panels and buttons are resolved again; that
				// result is ignored here.
				cs.MergeOrAddTabToWorkspace(workspace, src);
				cs.Save();
				//  not sure this is needed
				Autodesk.AutoCAD.ApplicationServices.Application.ReloadAllMenus();
				LoadPanelsButtons();
			}

		}
		/// <summary>
		/// Runs the whole cycle outside the timer. When LoadCUI adds the menu it already merges the
		/// tab and resolves the buttons, so in that case the last two calls repeat that work.
		/// </summary>
		public void ReloadRibbons()
		{
			UnloadCUI();
			LoadCUI();
			LoadRibbons();
			LoadPanelsButtons();
		}
		/// <summary>
		/// Panels are matched on their source id and buttons on their item id within each panel's
		/// source. Only the main panel and the settings button decide success; any other lookup may
		/// leave its field null.
		/// </summary>
		private bool LoadPanelsButtons()
		{
			bool bret = false;
			var tab = GetAQRibbonTab();
			if (tab is not null)
			{
				try
				{
					// If the main panel is missing, no field is assigned and false is returned.
					var panel = GetRibbonPanel(tab, "RBNU_210_C4ABE");
					if (panel is not null)
					{
						__panelAQ = panel;
						__buttonAQ = GetRibbonButton(__panelAQ, "btnAQ");
						__buttonUnlinkProject = GetRibbonButton(__panelAQ, "btnUnlink");
						//  tag customization
						__panelCustomTagging = GetRibbonPanel(tab, "RBNU_210_841D1");
						__buttonAddTag = GetRibbonButton(__panelCustomTagging, "btnCustomPlan");
						__buttonAddElectricalTag = GetRibbonButton(__panelCustomTagging, "btnCustomElectical");
						__buttonAddPlumbingTag = GetRibbonButton(__panelCustomTagging, "btnCustomPlumbing");
						__buttonAddConditionsTag = GetRibbonButton(__panelCustomTagging, "btnCustomConditions");
						__buttonAddElevationTag = GetRibbonButton(__panelCustomTagging, "btnCustomElevation");
						//  tagging
						__panelTagging = GetRibbonPanel(tab, "RBNU_210_5F8EC");
						__buttonRenumber = GetRibbonButton(__panelTagging, "btnRenumber");
						__buttonClearBlockTags = GetRibbonButton(__panelTagging, "btnClearBlockTags");
						__buttonFlipTags = GetRibbonButton(__panelTagging, "btnFlipTags");
						__buttonClearAllTags = GetRibbonButton(__panelTagging, "btnClearAllTags");
						//  layers
						__panelLayers = GetRibbonPanel(tab, "RBNU_210_B4CF8");
						__buttonLayerDetails = GetRibbonButton(__panelLayers, "btnLayerDetails");
						__buttonLayerPlan = GetRibbonButton(__panelLayers, "btnLayerPlan");
						__buttonLayerElectrical = GetRibbonButton(__panelLayers, "btnLayerElectrical");
						__buttonLayerPlumbing = GetRibbonButton(__panelLayers, "btnLayerPlumbing");
						__buttonLayerConditions = GetRibbonButton(__panelLayers, "btnLayerConditions");
						__buttonLayerElevation = GetRibbonButton(__panelLayers, "btnLayerElevation");
						__buttonLayerSideView = GetRibbonButton(__panelLayers, "btnLayerSideView");
						__buttonLayerAll = GetRibbonButton(__panelLayers, "btnLayerAll");
						__buttonLayerRetag = GetRibbonButton(__panelLayers, "btnLayerTag");
						//  schedules
						__panelSchedules = GetRibbonPanel(tab, "RBNU_210_F4AFB");
						__buttonScheduleElectrical = GetRibbonButton(__panelSchedules, "btnScheduleElectrical");
						__buttonSchedulePlumbing = GetRibbonButton(__panelSchedules, "btnSchedulePlumbing");
						__buttonScheduleConditions = GetRibbonButton(__panelSchedules, "btnScheduleConditions");
						__buttonScheduleEquipment = GetRibbonButton(__panelSchedules, "btnScheduleEquipment");
						__buttonScheduleUtility = GetRibbonButton(__panelSchedules, "btnScheduleUtility");
						//  elevation
						__panelElevation = GetRibbonPanel(tab, "RBNU_210_1F6D1");
						__buttonElevations = GetRibbonButton(__panelElevation, "btnGetElevations");
						__buttonSideViews = GetRibbonButton(__panelElevation, "btnGetSideViews");
						//  block creation
						__panelBlockCreation = GetRibbonPanel(tab, "RBNU_210_EBB24");
						__buttonBlockCreation = GetRibbonButton(__panelBlockCreation, "btnCreateBlock");
						//  3d
						__panel3d = GetRibbonPanel(tab, "RBNU_210_0F2EB");
						__button3DGetBlocks = GetRibbonButton(__panel3d, "btnGet3d");
						__button3DGetSelected = GetRibbonButton(__panel3d, "btnGetSelected3d");
						__button3DHideSelected = GetRibbonButton(__panel3d, "btnHideSelected3d");
						__button3dHideAll = GetRibbonButton(__panel3d, "btnToggleAll3d");
						__button3DZAxis = GetRibbonButton(__panel3d, "btnZAxis");
						//  linking
						__panelLinking = GetRibbonPanel(tab, "RBNU_210_9493C");
						__buttonLinkingGetMissing = GetRibbonButton(__panelLinking, "btnGetMissing");
						__buttonLinkingSyncProject = GetRibbonButton(__panelLinking, "btnSyncProject");
						__buttonLinkingListMissing = GetRibbonButton(__panelLinking, "btnListMissing");
						__buttonLinkingAttachToProject = GetRibbonButton(__panelLinking, "btnAttachToProject");
						__buttonLinkingListChangedDynamic = GetRibbonButton(__panelLinking, "btnListChangedDynamic");
						__buttonLinkingLinkBlockToItem = GetRibbonButton(__panelLinking, "btnLinkBlock");
						__buttonLinkingUnlinkBlockFromItem = GetRibbonButton(__panelLinking, "btnUnlinkBlock");
						//  settings
						__panelSettings = GetRibbonPanel(tab, "RBNU_210_6A7ED");
						__buttonSettingsReportError = GetRibbonButton(__panelSettings, "btnReportError");
						__buttonSettingsSettings = GetRibbonButton(__panelSettings, "btnSettings");
						__buttonSettingsUpdate = GetRibbonButton(__panelSettings, "btnUpdate");

						bret = __panelAQ is not null &&
							__buttonSettingsSettings is not null;
					}
				}
				catch (Exception ex)
				{
					DebugAQDLogging.Instance.Log($"Error loading ribbon buttons: {ex}");
					bret = false;
				}
			}

			return bret;
		}
		#endregion


		/// <summary>
		/// Returns true only when every assignment completes. Any exception, such as one from a
		/// panel or button that did not resolve, is logged and false is returned. The license and
		/// update checks are queried again on every call.
		/// </summary>
		internal bool UpdateChangeableButtons(BRANONODrawingData data)
		{
			bool bret = false;
			try
			{
				if (data is not null) { __initialDrawingData = data; }
				// Resolves the panels and buttons lazily after UnloadCUI has cleared them, or when
				// the timer has not finished yet.
				if (__panelAQ is null) { LoadPanelsButtons(); }
				if (__panelAQ is not null)
				{
					// With null data every data-derived flag below is false, so only buttons that
					// do not depend on a project stay enabled.
					var projectName = data?.BRANONOProjectName;
					BRANONOPlanVisibilityState state = data?.PlanVisibility;

					//  drawing is linked
					bool bHasProject = data?.BRANONOProjectId != null;
					// A drawing counts as attached only when its cloud id is set and is not the
					// empty Guid.
					bool bHasAttachment = (data?.BRANONOCloudId ?? Guid.Empty) != Guid.Empty;
					//  this will be true if the drawing sync was done previously
					bool bHasChanges = data?.HasDynamicChanges() ?? false;
					bool pluginActive = FENVALIN.Validation.Validation.Instance.PluginActive;
					bool bIs3dLayerVisible = data?.Is3dLayerVisible ?? false;
					bool bAre3DBlocksHidden = data?.AreAny3dBlocksHidden ?? false;
					var updateAvailable = Validation.Validation.Instance.AreUpdatesAvailable(Validation.Validation.GetCurrentVersion());
					var showSettings = Validation.Validation.Instance.ShowSettingsMigration;
					var validLicense = Validation.Validation.Instance.HasValidLicense;
					//  always displayed without consideration for license validity
					__panelAQ.IsVisible = true;
					//  requires a valid license
					__panelBlockCreation.IsVisible = validLicense;
					__panelCustomTagging.IsVisible = validLicense;
					__panelElevation.IsVisible = validLicense;
					__panelLayers.IsVisible = validLicense;
					__panelLinking.IsVisible = validLicense;
					__panelSchedules.IsVisible = validLicense;
					__panelSettings.IsVisible = validLicense;
					__panelTagging.IsVisible = validLicense;
					__panel3d.IsVisible = validLicense;


					// Example: a licensed drawing linked to a project shows "Open Project", a
					// licensed unlinked one shows "New Project", and an unlicensed one shows "Open
					// FenviVia".
					__buttonAQ.Text = validLicense ? (bHasProject ? "Open Project" : "New Project") : $"Open {__AQCompanyName}";
					string tooltip = string.Empty;
					// Example: a licensed drawing linked to a project named "Site A" gets the
					// tooltip "Open Project (Site A)". A blank project name leaves just "Open
					// Project".
					if (!validLicense)
					{
						tooltip = $"Open {__AQCompanyName} to activate features";
					}
					else if (bHasProject)
					{
						tooltip = "Open Project";
						if (!string.IsNullOrWhiteSpace(projectName))
						{
							tooltip += $" ({projectName})";
						}
					}
					else
					{
						tooltip = "Create New Project";
					}
					__buttonAQ.ToolTip = tooltip;


					__buttonUnlinkProject.IsEnabled = validLicense && bHasProject;
					__buttonUnlinkProject.IsVisible = validLicense;

					//  tagging
					__buttonFlipTags.IsEnabled = validLicense;
					__buttonFlipTags.IsVisible = validLicense;
					__buttonClearAllTags.IsEnabled = validLicense;
					__buttonClearAllTags.IsVisible = validLicense;
					//  layers
					__buttonLayerAll.IsEnabled = validLicense;
					__buttonLayerAll.IsVisible = validLicense;

					__buttonSettingsSettings.IsEnabled = validLicense;
					__buttonSettingsSettings.IsVisible = validLicense;



					// Most buttons follow one rule: they are visible with a valid license and
					// enabled only when the drawing is also linked to a project.
					__buttonAddTag.IsEnabled = validLicense && bHasProject;
					__buttonAddTag.IsVisible = validLicense;
					__buttonAddConditionsTag.IsEnabled = validLicense && bHasProject;
					__buttonAddConditionsTag.IsVisible = validLicense;
					__buttonAddElectricalTag.IsEnabled = validLicense && bHasProject;
					__buttonAddElectricalTag.IsVisible = validLicense;
					__buttonAddElevationTag.IsEnabled = validLicense && bHasProject;
					__buttonAddElevationTag.IsVisible = validLicense;
					__buttonAddPlumbingTag.IsEnabled = validLicense && bHasProject;
					__buttonAddPlumbingTag.IsVisible = validLicense;
					__buttonLayerDetails.IsEnabled = validLicense && bHasProject;
					__buttonLayerDetails.IsVisible = validLicense;
					__buttonLayerPlan.IsEnabled = validLicense && bHasProject;
					__buttonLayerPlan.IsVisible = validLicense;
					__buttonLayerConditions.IsEnabled = validLicense && bHasProject;
					__buttonLayerConditions.IsVisible = validLicense;
					__buttonLayerElectrical.IsEnabled = validLicense && bHasProject;
					__buttonLayerElectrical.IsVisible = validLicense;
					__buttonLayerPlumbing.IsEnabled = validLicense && bHasProject;
					__buttonLayerPlumbing.IsVisible = validLicense;
					__buttonLayerElevation.IsEnabled = validLicense && bHasProject;
					__buttonLayerElevation.IsVisible = validLicense;
					__buttonLayerSideView.IsVisible = validLicense;
					__buttonLayerSideView.IsEnabled = validLicense && bHasProject;
					//  schedules
					__buttonScheduleElectrical.IsEnabled = validLicense && bHasProject;
					__buttonScheduleElectrical.IsVisible = validLicense;
					__buttonScheduleConditions.IsEnabled = validLicense && bHasProject;
					__buttonScheduleConditions.IsVisible = validLicense;
					__buttonScheduleEquipment.IsEnabled = validLicense && bHasProject;
					__buttonScheduleEquipment.IsVisible = validLicense;
					__buttonSchedulePlumbing.IsEnabled = validLicense && bHasProject;
					__buttonSchedulePlumbing.IsVisible = validLicense;
					__buttonScheduleUtility.IsEnabled = validLicense && bHasProject;
					__buttonScheduleUtility.IsVisible = validLicense;
					//  linking
					__buttonLinkingGetMissing.IsEnabled = validLicense && bHasProject;
					__buttonLinkingGetMissing.IsVisible = validLicense;
					__buttonRenumber.IsEnabled = validLicense && bHasProject;
					__buttonRenumber.IsVisible = validLicense;
					// Each layer button's checked state mirrors the plan visibility toggle for its
					// plan type. With no visibility state, all of them stay unchecked.
					bool planLayerToggle = state?.GetToggleState(LeaderPlanTypes.Structural) ?? false;
					bool electricalLayerToggle = state?.GetToggleState(LeaderPlanTypes.Electrical) ?? false;
					bool plumbingLayerToggle = state?.GetToggleState(LeaderPlanTypes.PlumbingMechanical) ?? false;
					bool conditionsLayerToggle = state?.GetToggleState(LeaderPlanTypes.Conditions) ?? false;
					bool detailsLayerToggle = state?.GetToggleState(LeaderPlanTypes.Details) ?? false;
					bool elevationLayerToggle = state?.GetToggleState(LeaderPlanTypes.Elevation) ?? false;
					bool sideviewLayerToggle = state?.GetToggleState(LeaderPlanTypes.SideView) ?? false;
					bool allLayerToggle = state?.AllLayerToggle ?? false;
					__buttonLayerDetails.IsChecked = detailsLayerToggle;
					__buttonLayerConditions.IsChecked = conditionsLayerToggle;
					__buttonLayerElectrical.IsChecked = electricalLayerToggle;
					__buttonLayerElevation.IsChecked = elevationLayerToggle;
					__buttonLayerPlan.IsChecked = planLayerToggle;
					__buttonLayerPlumbing.IsChecked = plumbingLayerToggle;
					__buttonLayerSideView.IsChecked = sideviewLayerToggle;

					__buttonLayerAll.IsChecked = allLayerToggle;
					// From here, several buttons are enabled on the project link alone, without
					// the license, and their visibility still follows the license.
					__buttonLinkingSyncProject.IsVisible = validLicense;
					__buttonLinkingSyncProject.IsEnabled = bHasProject;
					__buttonLinkingListMissing.IsVisible = validLicense;
					__buttonLinkingListMissing.IsEnabled = bHasProject ;
					__buttonLinkingListChangedDynamic.IsVisible = validLicense;
					// Enabled only when the drawing data reports dynamic changes; with no data it
					// is false.
					__buttonLinkingListChangedDynamic.IsEnabled = bHasChanges ;
					__buttonClearBlockTags.IsVisible = validLicense;
					__buttonClearBlockTags.IsEnabled = true;
					__buttonLinkingLinkBlockToItem.IsVisible = validLicense;
					__buttonLinkingLinkBlockToItem.IsEnabled = bHasProject;
					__buttonLinkingUnlinkBlockFromItem.IsEnabled = validLicense;
					__buttonLinkingUnlinkBlockFromItem.IsVisible = true;
					//  block creation
					__buttonBlockCreation.IsEnabled = true;
					__buttonBlockCreation.IsVisible = validLicense;
					//  elevation
					__buttonElevations.IsVisible = validLicense;
					__buttonElevations.IsEnabled = bHasProject;
					__buttonSideViews.IsVisible = validLicense;
					__buttonSideViews.IsEnabled = bHasProject;
					__buttonLinkingAttachToProject.IsEnabled = bHasProject;
					__buttonLinkingAttachToProject.IsVisible = true;
					// The text switches between updating an attached drawing and attaching a new
					// one, based on the cloud id check above.
					__buttonLinkingAttachToProject.Text = (bHasAttachment ? "Update Attached\nDrawing" : "Attach to\nProject");
					//  retag
					__buttonLayerRetag.IsVisible = validLicense;
					// The && short-circuits, so the visibility state is read only when a project
					// is linked. The button is enabled when that state reports at least one active
					// entry.
					__buttonLayerRetag.IsEnabled = bHasProject && state.GetActive().Any();

					__button3DGetBlocks.IsVisible = validLicense;
					__button3DGetBlocks.IsEnabled = bHasProject;
					__button3DGetBlocks.Text = "3D";
					__button3DGetBlocks.IsChecked = bIs3dLayerVisible;
					__button3DHideSelected.IsVisible = validLicense;
					__button3DHideSelected.IsEnabled = true;
					__button3dHideAll.IsVisible = validLicense;
					// The label offers to restore blocks when any 3D block is hidden, and to hide
					// all of them otherwise.
					__button3dHideAll.Text = bAre3DBlocksHidden ? "Restore hidden" : "Hide all";
					__button3dHideAll.IsEnabled = true;
					__button3DGetSelected.IsEnabled = bHasProject;
					__button3DGetSelected.IsVisible = validLicense;
					__button3DZAxis.IsEnabled = true;
					__button3DZAxis.IsVisible = validLicense;
					__buttonSettingsUpdate.IsChecked = true;
					// The chained assignment sets IsEnabled first, then IsVisible to the same
					// value, so the update button appears when any of the three update checks is
					// true.
					__buttonSettingsUpdate.IsVisible = __buttonSettingsUpdate.IsEnabled = updateAvailable.Item1 || updateAvailable.Item2 || updateAvailable.Item3;

					bret = true;
				}

			}
			catch (Exception ex)
			{
				DebugAQDLogging.Instance.Log($"update changeable button exception {ex}");
			}
			return bret;
		}

		#region local methods
		/// <summary>
		/// Returns null while the ribbon component does not exist yet or has no tabs. The id is
		/// upper-cased and matched by suffix; DefaultIfEmpty(null).First() yields the first match
		/// or null.
		/// </summary>
		private RibbonTab? GetAQRibbonTab()
		{
			var rc = Autodesk.Windows.ComponentManager.Ribbon;
			if (rc?.Tabs is not null &&
				rc.Tabs.Any())
			{
				RibbonTab tab = rc.Tabs.Where(p => p.Id.ToUpper().EndsWith("RBNU_210_C1CD5")).DefaultIfEmpty(null).First();
				if (tab is not null)
				{
					return tab;
				}
			}
			return null;
		}
		/// <summary>
		/// Matches on the panel source's id exactly, including case, and returns null when no panel
		/// matches.
		/// </summary>
		private RibbonPanel? GetRibbonPanel(RibbonTab tab, string sourceId)
		{
			if (tab is null) { return null; }
			if (tab.Panels is null) { return null; }
			return tab.Panels.Where(p => sourceId == p?.Source?.Id).DefaultIfEmpty(null).First();
		}
		/// <summary>
		/// Looks at the items of the panel's source rather than of the panel itself. Cast throws if
		/// a matching item is not a RibbonButton, and no match gives null.
		/// </summary>
		private RibbonButton? GetRibbonButton(RibbonPanel panel, string buttonId)
		{
			if (panel is null) { return null; }
			if (panel.Source is null) { return null; }
			if (panel.Source.Items is null) { return null; }
			return panel.Source.Items.Where(p => buttonId == p?.Id).Cast<RibbonButton>().DefaultIfEmpty(null).First();

		}
		#endregion
		#endregion

		#region disposal 
		/// <summary>
		/// Removes the partial menus so they do not stay registered in the main customization file,
		/// and logs whether the main file could be opened.
		/// </summary>
		public void Terminate()
		{
			bool unloaded = UnloadCUI();
			DebugAQDLogging.Instance.Log($"Unload CUI at dispose: {unloaded}");
		}
		#endregion

	}
}
