/*
 * Wraps one AQDSVersion record for display: it builds a build-type description, downloads the
 * change log when first read, and picks background and selection brushes by comparing the record's
 * version with the running program's version. Colors become brushes through
 * ColorToBrushDictionary. Building the wrapper from a record raises PropertyChanged with an empty
 * name, which WPF bindings treat as a change to every property.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Windows.Media;

using FENVALIN.AQDSUpdateService;
using FENVALIN.UI.Brushes;
using FENVALIN.Validation;


namespace FENVALIN.UI;

public class VersionInfoWrapper : INotifyPropertyChanged
{
  private static SerializableVersion CurrentVersion { get; } = Validation.Validation.GetCurrentVersion();
  /// <summary>
  /// While the cached value is not valid, each read copies __data.Version into the cache; once a
  /// valid version is cached, later changes to __data are not reflected here.
  /// </summary>
  public SerializableVersion VersionInfo => !ValidationExtensions.IsValid(__versionInfo) ? (__versionInfo = __data.Version) : __versionInfo;
  private SerializableVersion          __versionInfo = new(){Major = -1, Minor = -1, Build = -1, Revision = -1};

  public AQDSVersion __data = Validation.Validation.GetNULLVersion(Validation.Validation.Instance.ProgramType, 1);

  private string __changeLog;

  public static SolidColorBrush Brush(Color c) => ColorToBrushDictionary.Instance.Brush(c);

  public string Version => __data.Version.ToAQVersionString();
  public string ChangeLog
  {
    get
    {
      // The download is synchronous and runs at most once per successful non-blank result. A blank
      // or failed result is fetched again on the next read.
      if (string.IsNullOrWhiteSpace(__changeLog) && !string.IsNullOrWhiteSpace(__data.UpdateNotesURL))
      {
        try
        {
          using (var webClient = new WebClient())
            __changeLog = webClient.DownloadString(__data.UpdateNotesURL);
        }
        catch (WebException)
        {
        }
      }

      return __changeLog;
    }
  }
  public string Description
  {
    get
    {
      var retVal = string.Empty;
      if (__data.Version.IsValid())
      {
        // QA is checked before Beta, so a build reporting both is labelled QA.
        retVal = __data.IsQABuild() ? "QA build " : __data.IsBetaBuild() ? "Beta build " : "Live build ";
        // An expiring record with RequiredDate left at DateTime.MinValue is earlier than now, so
        // it reads "(expired)" with no date shown.
        if (__data.IsExpiring && __data.RequiredDate < DateTime.Now)
          retVal += " (expired" + (__data.RequiredDate > DateTime.MinValue ? $" {__data.RequiredDate}" : string.Empty) + ") ";
        else if (__data.IsExpiring && __data.RequiredDate > DateTime.MinValue)
          retVal += " (expiring" + (__data.RequiredDate > DateTime.MinValue ? $" {__data.RequiredDate}" : string.Empty) + ") ";
      }

      return retVal;
    }
  }
  public bool IsExpired => __data.IsExpiring && __data.RequiredDate < DateTime.Now;

  private static Color QA             = Colors.Plum;
  private static Color Beta           = Colors.LightSkyBlue;
  private static Color Live           = Colors.White;
  private static Color Installed      = Colors.PaleGreen;
  private static Color Expiring       = Colors.LightGoldenrodYellow;
  private static Color Expired        = Colors.SlateGray;
  private static Color SelectedLive   = Colors.Green;
  private static Color InvalidSelection = Colors.Red;

  /// <summary>
  /// Priority is installed, then QA, then Beta, then expired or expiring, and otherwise live.
  /// </summary>
  public SolidColorBrush Background => Brush(IsInstalled   ? Installed
                                             : __data.IsQABuild()  ? QA
                                             : __data.IsBetaBuild() ? Beta
                                             : __data.IsExpiring    ? IsExpired ? Expired : Expiring
                                             : Live);

  public bool IsInstalled => CurrentVersion.CompareTo(VersionInfo) == 0;
  /// <summary>
  /// A valid upgrade must be strictly newer than the running version, so an equal or older version
  /// shows the red selection brush.
  /// </summary>
  public bool IsValidUpgrade => !IsExpired && !IsInstalled && VersionInfo.CompareTo(CurrentVersion) > 0;

  public SolidColorBrush SelectedBrush => Brush(IsValidUpgrade ? SelectedLive : InvalidSelection);

  public VersionInfoWrapper()
  { }

  public VersionInfoWrapper(AQDSVersion info)
  {
    __data = info;

    // The empty property name asks bindings to refresh all values after __data is replaced.
    OnPropertyChanged("");
  }

  public void OnPropertyChanged(string prop)
  {
    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
  }
  
  public event PropertyChangedEventHandler PropertyChanged;
}
