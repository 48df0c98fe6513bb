using FENVALIN.Serialization;
using System;
using System.Collections.Generic;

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
        /// The record the tagger works on for the plan type: this record itself, with every plan's
        /// connections, as the tagger writes it back whole and a copy holding only this plan's
        /// would drop the other plans' entries. The tagger reuses entries by connection type, and
        /// a connection type is one plan's (a connection's name, or an electrical value).
        /// </summary>
        public BRANONOAdvancedTagData GetFiltered(LeaderPlanTypes planType) => this;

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
