using System.Collections.Generic;
using System.Data;
using System.Linq;
using CylaLia.Connection;

namespace CylaLia.WebAPI.Model
{
    /// Reads a storage unit's stored rows for the SU document API: its content as a collection of items, its header and content
    /// rows as tables, and the rows of the units related to it.
    public class StorageUnloadingHandler
    {
        public enum RelatedDocumentsQueryMode
        {
            qmContainer,
            qmLicensePlate
        }

        /// Fields only formatted for display, left out of the items given to the client (none are kept in the units' tables).
        public List<string> FormattedDisplayFields { get; } = new List<string>();

        /// Where a unit's content lines were read from.
        public class StorageUnit
        {
            private readonly string source;

            public StorageUnit(string suCode, string source)
            {
                SUCode = suCode;
                this.source = source;
            }

            public string SUCode { get; }

            public string GetSourceDBDataSourceName() => source;
        }

        /// Stored rows of a table.
        public class JoinedCollection
        {
            public string Name { get; set; }
            public DataTable Source { get; set; }
        }

        /// The stored rows of the units related to one: qmLicensePlate the plates inside it, qmContainer its own row.
        public class RelatedDocuments
        {
            public string RelatedContainerCode { get; set; }
            public RelatedDocumentsQueryMode QueryMode { get; set; }
            public bool IsQueryExecuted { get; private set; }
            public DataTable Rows { get; private set; }

            public void Query(string code)
            {
                Rows = Table(QueryMode == RelatedDocumentsQueryMode.qmLicensePlate ? "SELECT * FROM \"@CT_WMS_OSTU\" WHERE \"U_Parent\" = @p0"
                    : "SELECT * FROM \"@CT_WMS_OSTU\" WHERE \"U_Code\" = @p0", code);
                IsQueryExecuted = true;
            }
        }

        public class Splitter
        {
            public RelatedDocuments Database { get; } = new RelatedDocuments();
        }

        /// The rows of a query with one value as a table.
        internal static DataTable Table(string sql, object value)
        {
            var table = new DataTable();
            foreach (var row in BOManager.Instance.Connection.ExecuteList(sql, WMSConnection.Args(value), out int count))
            {
                foreach (var p in row.Header.Where(p => !table.Columns.Contains(p.Name))) table.Columns.Add(p.Name);
                table.Rows.Add(table.Columns.Cast<DataColumn>().Select(c => (object)row.Header.GetValueObject(c.ColumnName)).ToArray());
            }
            return table;
        }

        /// A unit's content lines as items (their WMSLineNums, ';'-joined, in the unit's value "<source>.WMSLineNum") with its stored rows.
        public class StorageUnitCollection : List<BusinessItem.BusinessItem>
        {
            private readonly List<StorageUnit> units = new List<StorageUnit>();
            private readonly List<JoinedCollection> joined = new List<JoinedCollection>();

            public StorageUnloadingHandler Handler { get; } = new StorageUnloadingHandler();
            public Splitter SplitterConnection { get; } = new Splitter();

            public void Load(Model.StorageUnit.StorageUnit su, string source)
            {
                string code = (string)su["Code"] ?? su.SUCode;
                units.Add(new StorageUnit(su.SUCode, source));
                AddRange(su.Lines.Select(l => new BusinessItem.BusinessItem(l)));
                su.General[source + ".WMSLineNum"] = string.Join(";", su.Lines.Select(l => l.GetValue<string>("WMSLineNum")));
                SplitterConnection.Database.RelatedContainerCode = su.GetValue<string>("Parent");
                joined.Add(new JoinedCollection { Name = "@" + CylaLia.Base.SU.SUManager.Table, Source = Table("SELECT * FROM \"@CT_WMS_OSTU\" WHERE \"Code\" = @p0", code) });
                joined.Add(new JoinedCollection { Name = source, Source = Table("SELECT * FROM \"@CT_WMS_STU1\" WHERE \"Code\" = @p0 ORDER BY \"LineId\"", code) });
            }

            public List<T> Find<T>(Model.StorageUnit.StorageUnit su) where T : StorageUnit => units.Where(u => u.SUCode == su.SUCode).OfType<T>().ToList();

            public List<JoinedCollection> GetJoinedCollections() => joined;
        }
    }
}
