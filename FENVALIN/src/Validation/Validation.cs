/*
 * Keeps license and version state for the plugin through one lazily created Validation instance.
 * Session data reaches SetSessionInfo, which sets the active flags and HasValidated;
 * WaitForActivation polls over IPC until that happens, and HasValidLicense then reads the flag
 * that matches ProgramType. The version list comes from the update service over one shared WCF
 * channel factory and is cached for an hour; the beta, QA, update and expiry queries all read that
 * cache. ResetValidation returns everything to the unvalidated state. The extension methods
 * format, parse, compare and flatten SerializableVersion values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.Threading.Tasks;
using FENVALIN.AQ8;
using FENVALIN.AQDSUpdateService;
using FENVALIN.Lib;
using GARVEDOR.Configuration;
using Autodesk.AutoCAD.ApplicationServices.Core;

// ReSharper disable InconsistentNaming

namespace FENVALIN.Validation;

public class Validation
{
    /// <summary>
    /// Private so that callers go through Instance; HasValidated is cleared under the same lock
    /// SetSessionInfo uses.
    /// </summary>
    private Validation()
    {
        lock (__validation_lock)
        {
            HasValidated = false;
        }
    }

    /// <summary>
    /// The static __version starts with every field at -1, which fails IsValid, so the first call
    /// reads the assembly version and later calls return the cached copy.
    /// </summary>
    public static SerializableVersion GetCurrentVersion()
    {
        lock (__version_lock)
        {
            if (!__version.IsValid())
            {
                __version = Assembly.GetExecutingAssembly().GetName().Version.GetSerializableVersion();
            }
            return __version;
        }
    }
    public const bool IsOEM = false;
    private const bool IsDEBUG = false;

    public byte ProgramType = 7;
    private bool? __reattachDrawingsToProjects = null;
    private Guid? __sessionId = null;
    private bool? __showSettingsMigration = null;
    private static List<string> __aqdx18RegistryKeyList = new()
    {
        "Software",
        "FenviVia",
        "BELVIVEL Designer Deluxe",
        "R22",
        "AQDX18-1001:409"
    };

    /// <summary>
    /// Built on first use from UpdateServiceUrl, so it reflects the settings loaded at startup;
    /// every client in this class comes from this factory.
    /// </summary>
    private static ChannelFactory<IAQDSUpdateServiceChannel> __factory = null;

    private static ChannelFactory<IAQDSUpdateServiceChannel> factory
    {
        get
        {
            if (__factory == null)
            {
                var the_endpoint = new EndpointAddress(ConfigurationSettings.Settings.UpdateServiceUrl);
                // The receive limit is raised to Int32.MaxValue because GetVersion and
                // GetAQDSettingsMigration return whole byte arrays.
                var the_binding = new BasicHttpsBinding()
                {
                    MaxReceivedMessageSize = Int32.MaxValue
                };
                __factory = new ChannelFactory<IAQDSUpdateServiceChannel>(the_binding, the_endpoint);
            }
            return __factory;
        }
    }

    /// <summary>
    /// Returns null when the channel cannot be created; callers wrap the result in using and call
    /// it inside a try, so a null client ends in their catch.
    /// </summary>
    private static IAQDSUpdateServiceChannel GetValidationClient()
    {
        try
        {
            return factory.CreateChannel();
        }
        catch (Exception ex)
        {
            DebugAQDLogging.Instance.Log($"Validation: {ex}");
            return null;
        }
    }

    private static Validation __instance = null;

    public static Validation Instance => __instance ?? (__instance = new Validation());

    public bool HasNotifiedPluginInactive { get; set; }
    public bool PluginActive { get; private set; }
    public bool OldPluginActive { get; private set; }
    public bool AQDActive { get; private set; }
    public bool OldAQDActive { get; private set; }
    public bool HasValidated { get; private set; }
    public bool HasInitialized { get; private set; }
    /// <summary>
    /// Program types 2, 3 and 6 use AQDActive, types 4, 5 and 7 use PluginActive, and any other
    /// value is unlicensed; the default ProgramType of 7 therefore reads PluginActive.
    /// </summary>
    public bool HasValidLicense
    {
        get
        {
            if (ProgramType.IsIn<byte>(2, 3, 6))
            {
                return AQDActive;
            }

            if (ProgramType.IsIn<byte>(4, 5, 7))
            {
                return PluginActive;
            }

            return false;
        }
    }
    public bool Enable3d
    {
        get
        {
            return true;
        }
    }
    public bool ShowSettingsMigration
    {
        get
        {
            return false;
        }
    }
    private static readonly object __version_lock = new();
    private static readonly object __validation_lock = new();

    private static SerializableVersion __version = new SerializableVersion()
    {
        Major = -1,
        Minor = -1,
        Build = -1,
        Revision = -1
    };

    private readonly object __versionInfo_lock = new object();
    /// <summary>
    /// Set to MinValue so that the next GetNewVersionInfo call refetches whatever the list holds.
    /// </summary>
    private DateTime __lastVersionCheck = DateTime.MinValue;
    private List<AQDSVersion> __versionInfos = new();

    public static Dictionary<AQDSVersion, string> UpdateNotesDictionary = new();

    #region public methods
    public bool IsBetaUser()
    {
        return GetNewVersionInfo().Any(p => p.IsBetaBuild());
    }

    public bool IsQAUser()
    {
        return GetNewVersionInfo().Any(p => p.IsQABuild());
    }
    /// <summary>
    /// Setting __lastVersionCheck to MinValue forces the next version query to refetch with the new
    /// session. HasInitialized is set before Activate runs, so a failed Activate is not retried
    /// until ResetValidation clears the flag.
    /// </summary>
    public void InitializeCadBySession(Guid sessionId)
    {
        __sessionId = sessionId;

        lock (__versionInfo_lock)
        {
            __lastVersionCheck = DateTime.MinValue;
        }

        if(!HasValidated)
        {
            ToAQ8IPC.GetInstance().RequestSessionInfo(ProgramType);

            if (!HasInitialized)
            {
                using (var client = GetValidationClient())
                {
                    try
                    {
                        var acadVersion = Application.Version.ToString();
                        var osType = $"{Environment.OSVersion.Version} - {Environment.OSVersion.ServicePack}";
                        var pluginVersion = GetCurrentVersion().ToAQVersionString();

                        lock (__validation_lock)
                        {
                            HasInitialized = true;
                        }
                        client.Activate(ProgramType, sessionId, pluginVersion, acadVersion, osType);
                    }
                    catch { }
                }
            }
        }
    }

    public string GetProgramNameNoYear()
    {
        return "BELVIVEL Plugin for AutoCAD";
    }

    public string GetProgramName()
    {
        return "BELVIVEL Plugin for AutoCAD";
    }

    public string GetProgramNameForUpdate()
    {
        return "AQD Plugin";
    }

    /// <summary>
    /// Makes up to 300 passes, each sending an IPC request and then waiting 100 ms, so the wait
    /// lasts roughly 30 seconds plus IPC time. It returns null if SetSessionInfo never ran, and
    /// otherwise returns the license result.
    /// </summary>
    public bool? WaitForActivation()
    {
        int timeoutLimit = 300;
        while (!HasValidated && timeoutLimit > 0)
        {
            Task.Run(async () =>
            {
                ToAQ8IPC.GetInstance().RequestSessionInfo(ProgramType);
                await Task.Delay(100);
                return HasValidated;
            }).Wait();
            timeoutLimit--;
        }

        if (HasValidated)
        {
            return HasValidLicense;
        }

        return null;
    }

    /// <summary>
    /// Does nothing until a session id is known; the version sent is the static cache that
    /// GetCurrentVersion fills.
    /// </summary>
    public void NotifyAQ(string comment)
    {
        if (__sessionId.HasValue)
        {
            var sessionId = __sessionId.Value;

            using (var client = GetValidationClient())
            {
                try
                {
                    client.NotifyAQ(ProgramType, __version.ToAQVersionString(), sessionId, comment);
                }
                catch { }
            }
        }
    }

    /// <summary>
    /// Refetches when the cache is empty or at least an hour old, and only when a non-empty session
    /// id is set. The server list is filtered to this ProgramType and to versions whose four fields
    /// are all positive. The cached list object itself is returned, so a later refresh or
    /// ResetValidation changes what callers hold. An empty result is refetched on every call.
    /// </summary>
    public List<AQDSVersion> GetNewVersionInfo()
    {
        lock (__versionInfo_lock)
        {
            if (!__versionInfos.Any() || !(__lastVersionCheck.AddHours(1) > DateTime.Now))
            {
                __versionInfos.Clear();
                if ((__sessionId ?? Guid.Empty) != Guid.Empty)
                {
                    short versionFlag = ProgramType;
                    using (var client = GetValidationClient())
                    {
                        try
                        {
                            // The timestamp is stamped before the call, so a failed fetch is still
                            // counted as a check.
                            __lastVersionCheck = DateTime.Now;
                            __versionInfos.AddRange(client.GetVersions(ProgramType, __sessionId ?? Guid.Empty)?.Where(p=>p.ProgramType == versionFlag && p.Version.IsValid()));
                        }
                        catch
                        {
                        }
                    }
                }
            }
            return __versionInfos;
        }
    }

    /// <summary>
    /// Item1 is true if any cached entry is a beta build (BuildType 2), and Item2 is true if any is
    /// a QA build (BuildType 4).
    /// </summary>
    public Tuple<bool, bool> IsBetaOrQA()
    {
        var versionInfo = GetNewVersionInfo();
        if (versionInfo == null || versionInfo.Any() == false)
        {
            return new Tuple<bool, bool>(false, false);
        }

        return new Tuple<bool, bool>(
            versionInfo.Any(p => p.BuildType == 2),
            versionInfo.Any(p => p.BuildType == 4));

    }

    /// <summary>
    /// Only releases strictly newer than version by ToLongIntValue are counted; the tuple reports
    /// whether any of them is live, beta or QA.
    /// </summary>
    public Tuple<bool, bool, bool> AreUpdatesAvailable(SerializableVersion version)
    {
        long targetVersion = version.ToLongIntValue();
        var releases = GetNewVersionInfo().Where(p => targetVersion < p.Version.ToLongIntValue());

        if (!releases.Any())
        {
            return new Tuple<bool, bool, bool>(false, false, false);
        }

        return new Tuple<bool, bool, bool>(
            releases.Any(p => p.IsLiveBuild()),
            releases.Any(p => p.IsBetaBuild()),
            releases.Any(p => p.IsQABuild())
            );
    }

    /// <summary>
    /// An exact version match is preferred; otherwise the highest cached version below the target
    /// is used. If neither exists, the result is the live-type null version, whose all-zero version
    /// fails IsValid.
    /// </summary>
    public AQDSVersion GetAQDSVersion(SerializableVersion version)
    {
        var versions = GetNewVersionInfo();
        var v = versions
            .Where(p => p.Version.ToLongIntValue() == version.ToLongIntValue());
        if (!v.Any())
        {
            var targetVersion = version.ToLongIntValue();
            v = versions.Where(p => targetVersion > p.Version.ToLongIntValue()).OrderByDescending(q => q.Version.ToLongIntValue());
        }

        return v.DefaultIfEmpty(GetNULLVersion(ProgramType, 1)).First();
    }
    /// <summary>
    /// Each flag is set when the session value, minus the Framework-style hash of its GUID, equals
    /// that flag's constant. The session id is stored and HasValidated is raised in the same lock,
    /// so pollers see them together.
    /// </summary>
    public void SetSessionInfo(Shared.Cad.AQDSessionInfo session)
    {
        lock (__validation_lock)
        {
            int aqdPlusInfo = session.AQDSession - session.AQSessionId.GetFrameworkHashCode();
            int pluginPlusInfo = session.PluginSession - session.IPCGuid.GetFrameworkHashCode();
            AQDActive = aqdPlusInfo == -0x56;
            OldAQDActive = aqdPlusInfo == 0x7C;
            PluginActive = pluginPlusInfo == -0x44;
            OldPluginActive = pluginPlusInfo == 0xF8;
            __sessionId = session.AQSessionId;
            HasValidated = true;
        }
    }


    /// <summary>
    /// Returns int.MinValue when no usable version is found, int.MaxValue when the version expires
    /// with no set date, the days from today to RequiredDate when a date is set (negative once it
    /// has passed), and null when the version does not expire. For example, a RequiredDate ten days
    /// ahead gives 10.
    /// </summary>
    public int? GetDaysUntilExpiration(SerializableVersion version)
    {
        int? days = null;
        var aqdsVersion = GetAQDSVersion(version);
        if (!aqdsVersion.Version.IsValid())
        {
            days = int.MinValue;
        }
        else if (aqdsVersion.IsExpiring && aqdsVersion.RequiredDate != DateTime.MaxValue)
        {
            days = (aqdsVersion.RequiredDate - DateTime.Today).Days;
        }
        else if (aqdsVersion.IsExpiring)
        {
            days = int.MaxValue;
        }

        return days;
    }

    /// <summary>
    /// Only entries that do not expire, or that have RequiredDate at MaxValue, are considered. The
    /// live result is the lowest by version string and the beta result is the highest. A default
    /// AQDSVersion stands in when no entry matches.
    /// </summary>
    public Tuple<AQDSVersion, AQDSVersion> GetRequiredLiveOrBetaVersion()
    {
        AQDSVersion? liveVersion = null;
        AQDSVersion? betaVersion = null;

        var aqdVersions = GetNewVersionInfo();
        if (aqdVersions.Any())
        {
            var liveVersions = aqdVersions.Where(p => p.IsLiveBuild());
            if (liveVersions.Any())
            {
                var liveCurrent = liveVersions.Where(p => p.IsExpiring == false || p.RequiredDate == DateTime.MaxValue);
                if (liveCurrent.Any())
                {
                    liveVersion = liveCurrent.OrderBy(q => q.Version.ToAQVersionString()).First();
                }
            }

            var betaVersions = aqdVersions.Where(p => p.IsBetaBuild());
            if (betaVersions.Any())
            {
                var betaCurrent = betaVersions.Where(p => p.IsExpiring == false || p.RequiredDate == DateTime.MaxValue);
                if (betaCurrent.Any())
                {
                    betaVersion = betaCurrent.OrderByDescending(q => q.Version.ToAQVersionString()).First();
                }
            }
        }

        return new Tuple<AQDSVersion, AQDSVersion>(
            liveVersion == null ? new AQDSVersion() : liveVersion.Value,
            betaVersion == null ? new AQDSVersion() : betaVersion.Value);
    }

    /// <summary>
    /// Returns null if the client cannot be created or the call fails.
    /// </summary>
    public byte[] GetNewUpdater(Guid versionId)
    {
        byte[] installer = null;
        using (var client = GetValidationClient())
        {
            try
            {
                installer = client.GetVersion(versionId);
            }
            catch { }
        }
        return installer;
    }


    /// <summary>
    /// Like GetNewUpdater, this returns null on any failure.
    /// </summary>
    public byte[] GetSettingsMigrator(short programType)
    {
        byte[] migrator = null;
        using (var client = GetValidationClient())
        {
            try
            {
                migrator = client.GetAQDSettingsMigration(programType);
            }
            catch
            {
            }
        }
        return migrator;
    }

    /// <summary>
    /// A service answer is cached for the life of the instance, and a failed call caches true. With
    /// no session id nothing is cached and true is returned, so a later call asks the service
    /// again.
    /// </summary>
    public bool CheckReattachDrawingToProject()
    {
        if (!__reattachDrawingsToProjects.HasValue)
        {
            if (__sessionId is Guid sessionId)
            {
                using (var client = GetValidationClient())
                {
                    try
                    {
                        __reattachDrawingsToProjects = client.CheckReattachUnlinkedDrawings(sessionId);
                    }
                    catch (System.Exception ex)
                    {
                        __reattachDrawingsToProjects = true;
                        DebugAQDLogging.Instance.Log($"ReattachDrawing check failed: {ex}");
                    }
                }
            }
        }

        return __reattachDrawingsToProjects ?? true;
    }

    /// <summary>
    /// All-zero fields make IsValid false, and RequiredDate at MinValue together with IsExpiring
    /// marks the entry as already expired.
    /// </summary>
    public static AQDSVersion GetNULLVersion(byte programType, byte buildType)
    {
        return new AQDSVersion()
        {
            BuildType = buildType,
            IsExpiring = true,
            ProgramType = programType,
            RequiredDate = DateTime.MinValue,
            Version = new SerializableVersion()
            {
                Major = 0,
                Minor = 0,
                Build = 0,
                Revision = 0
            },
            VersionId = Guid.NewGuid()
        };
    }

    /// <summary>
    /// Clears the shared static UpdateNotesDictionary along with the instance state; the cached
    /// reattach answer is kept.
    /// </summary>
    public void ResetValidation()
    {
        lock (__validation_lock)
        {
            HasInitialized = false;
            HasValidated = false;
            UpdateNotesDictionary.Clear();
            __versionInfos.Clear();
            __lastVersionCheck = DateTime.MinValue;
            __sessionId = null;
            AQDActive = false;
            PluginActive = false;
            OldAQDActive = false;
            OldPluginActive = false;
        }
    }
    #endregion
}

public static class ValidationExtensions
{
    public static bool IsValid(this SerializableVersion version)
    {
        return version.Major > 0 && version.Minor > 0 && version.Build > 0 && version.Revision > 0;
    }

    public static Version GetVersion(this SerializableVersion version)
    {
        return new Version(version.Major, version.Minor, version.Build, version.Revision);
    }

    public static string ToAQVersionString(this SerializableVersion version)
    {
        return $"{version.Major:0}.{version.Minor:00}.{version.Build:00000}.{version.Revision:0000}";
    }

    public static bool IsLiveBuild(this AQDSVersion version)
    {
        return version.BuildType == 1;
    }

    public static bool IsBetaBuild(this AQDSVersion version)
    {
        return version.BuildType == 2;
    }

    public static bool IsQABuild(this AQDSVersion version)
    {
        return version.BuildType == 4;
    }

    /// <summary>
    /// Compares field by field in the order major, minor, build, revision, and the first field that
    /// differs decides. The two overloads below follow the same order.
    /// </summary>
    public static int CompareTo(this SerializableVersion version, Version v)
    {
        if (version.Major == v.Major)
        {
            if (version.Minor == v.Minor)
            {
                if (version.Build == v.Build)
                {
                    return version.Revision.CompareTo(v.Revision);
                }
                return version.Build.CompareTo(v.Build);
            }
            return version.Minor.CompareTo(v.Minor);
        }
        return version.Major.CompareTo(v.Major);
    }

    public static int CompareTo(this SerializableVersion version, SerializableVersion v)
    {
        if (version.Major == v.Major)
        {
            if (version.Minor == v.Minor)
            {
                if (version.Build == v.Build)
                {
                    return version.Revision.CompareTo(v.Revision);
                }
                return version.Build.CompareTo(v.Build);
            }
            return version.Minor.CompareTo(v.Minor);
        }
        return version.Major.CompareTo(v.Major);
    }

    public static int CompareTo(this Version version, SerializableVersion v)
    {
        if (version.Major == v.Major)
        {
            if (version.Minor == v.Minor)
            {
                if (version.Build == v.Build)
                {
                    return version.Revision.CompareTo(v.Revision);
                }
                return version.Build.CompareTo(v.Build);
            }
            return version.Minor.CompareTo(v.Minor);
        }
        return version.Major.CompareTo(v.Major);
    }

    public static SerializableVersion GetSerializableVersion(this string aqVersion)
    {
        var fields = aqVersion?.Split('.');
        int GetField(int index) { return (fields?.Length ?? -1) > index && int.TryParse(fields[index], out int field) ? field : 0; }

        return new SerializableVersion()
        {
            Major = GetField(0),
            Minor = GetField(1),
            Build = GetField(2),
            Revision = GetField(3)
        };
    }

    public static SerializableVersion GetSerializableVersion(this Version version)
    {
        return new SerializableVersion()
        {
            Major = version.Major,
            Minor = version.Minor,
            Build = version.Build,
            Revision = version.Revision
        };
    }

    public static long ToLongIntValue(this SerializableVersion version)
    {
        return
                   version.Major * 0x64L * 0x186A0L * 0x2710 +
                   version.Minor * 0x186A0L * 0x2710 +
                   version.Build * 0x2710L +
                   version.Revision;
    }

    public static int GetFrameworkHashCode(this Guid guid)
    {
        // Returns the hashcode the .Net Framework version of Guid would use
        byte[] guidArray = guid.ToByteArray();
        int a = BitConverter.ToInt32(guidArray, 0);
        short b = BitConverter.ToInt16(guidArray, 4);
        short c = BitConverter.ToInt16(guidArray, 6);
        byte d = guidArray[10];
        byte e = guidArray[15];

        // XORs the first four bytes as an int, the next two shorts packed into one int, and bytes
        // 10 and 15 placed at the top and bottom of an int.
        return a ^ ((b << 16) | (ushort)c) ^ ((d << 24) | e);

    }
 }
