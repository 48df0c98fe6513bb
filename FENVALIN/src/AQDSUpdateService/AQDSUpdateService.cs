using System;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace FENVALIN.AQDSUpdateService
{
    /// <summary>
    /// The update and licence service the plug-in reports to and takes its versions from.
    /// </summary>
    [ServiceContract(ConfigurationName = "AQDSUpdateService.IAQDSUpdateService")]
    public interface IAQDSUpdateService
    {
        [OperationContract]
        void Activate(byte programType, Guid sessionId, string pluginVersion, string acadVersion, string osType);

        [OperationContract]
        void NotifyAQ(byte programType, string version, Guid sessionId, string comment);

        /// <summary>
        /// The versions of the program this session may install.
        /// </summary>
        [OperationContract]
        AQDSVersion[] GetVersions(byte programType, Guid sessionId);

        /// <summary>
        /// The installer of a version.
        /// </summary>
        [OperationContract]
        byte[] GetVersion(Guid versionId);

        /// <summary>
        /// The program that moves settings over from an earlier version.
        /// </summary>
        [OperationContract]
        byte[] GetAQDSettingsMigration(short programType);

        [OperationContract]
        bool CheckReattachUnlinkedDrawings(Guid sessionId);
    }

    public interface IAQDSUpdateServiceChannel : IAQDSUpdateService, IClientChannel
    {
    }

    /// <summary>
    /// A released version. BuildType: 1 live, 2 beta, 4 QA. An expiring version must be replaced by
    /// RequiredDate.
    /// </summary>
    [DataContract]
    public struct AQDSVersion
    {
        [DataMember]
        public Guid VersionId { get; set; }

        [DataMember]
        public SerializableVersion Version { get; set; }

        [DataMember]
        public byte ProgramType { get; set; }

        [DataMember]
        public byte BuildType { get; set; }

        [DataMember]
        public bool IsExpiring { get; set; }

        [DataMember]
        public DateTime RequiredDate { get; set; }

        /// <summary>
        /// Where the version's change log is read from.
        /// </summary>
        [DataMember]
        public string UpdateNotesURL { get; set; }
    }

    [DataContract]
    public struct SerializableVersion
    {
        [DataMember]
        public int Major { get; set; }

        [DataMember]
        public int Minor { get; set; }

        [DataMember]
        public int Build { get; set; }

        [DataMember]
        public int Revision { get; set; }
    }
}
