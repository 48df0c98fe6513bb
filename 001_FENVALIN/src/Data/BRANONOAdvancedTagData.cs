using FENVALIN.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FENVALIN.Data
{
    /// <summary>
    /// The utility connections the advanced tagger tagged for one block, and the symbol inserted
    /// for each.
    /// </summary>
    [Serializable]
    public class BRANONOAdvancedTagData : BRANONORecordBase
    {
        public Guid SublineItemId { get; set; }
        public List<BRANONOAdvancedConnectionTagData> ConnectionSettings { get; set; } = new List<BRANONOAdvancedConnectionTagData>();

        public BRANONOAdvancedTagData() : base()
        { }

        public BRANONOAdvancedTagData(long handle) : base(handle)
        { }

        /// <summary>
        /// The connections tagged for the plan type: this record itself when it holds no other,
        /// so what the tagger adds to it is kept, else a copy holding only those (the entries are
        /// shared with this record).
        /// </summary>
        public BRANONOAdvancedTagData GetFiltered(LeaderPlanTypes planType)
        {
            if (ConnectionSettings.All(p => p.TagType == planType))
                return this;

            return new BRANONOAdvancedTagData(Handle)
            {
                BRANONODrawingId = BRANONODrawingId,
                FileName = FileName,
                IsDeleted = IsDeleted,
                SublineItemId = SublineItemId,
                ConnectionSettings = ConnectionSettings.Where(p => p.TagType == planType).ToList()
            };
        }

        public override bool Clone(DrawingDataBase copy)
        {
            var result = false;

            if (copy is BRANONOAdvancedTagData bCopy)
            {
                base.Clone(bCopy);
                Handle = bCopy.Handle;
                SublineItemId = bCopy.SublineItemId;
                ConnectionSettings = new List<BRANONOAdvancedConnectionTagData>(bCopy.ConnectionSettings);

                result = true;
            }

            return result;
        }
    }

    /// <summary>
    /// One tagged connection. SymbolHandle is -1 when no symbol was inserted for it.
    /// </summary>
    [Serializable]
    public class BRANONOAdvancedConnectionTagData
    {
        public string ConnectionType { get; set; }
        public long SymbolHandle { get; set; } = -1;
        public LeaderPlanTypes TagType { get; set; }

        public BRANONOAdvancedConnectionTagData() { }
    }
}
