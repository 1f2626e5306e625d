// Stand-in for the ERP's DI API (SAPbobsCOM), backed by PostgreSQL: a business object kept as a header row with line rows.
using System;

namespace SAPbobsCOM
{
    public abstract class BusinessObject : RowData
    {
        internal Company Company;
        internal BoObjectTypes ObjectType;

        /// <summary>Writes the object as a new record; 0 on success, else the error is kept on the company.</summary>
        public int Add() => Company.Run(() => Store.Add(this));

        public int Update() => Company.Run(() => Store.Update(this));

        public int Remove() => Company.Run(() => Store.Remove(this));

        internal bool Load(object key) => Company.Run(() => Store.Load(this, key) ? 0 : -2028, "No matching records found") == 0;

        public string GetAsXML() => Store.ToXml(this);

        public void SaveToFile(string FileName) => System.IO.File.WriteAllText(FileName, GetAsXML());

        /// <summary>Replaces the object's values with those of a file written by SaveToFile and updates it.</summary>
        public int UpdateFromXML(string FileName)
        {
            Store.FromXml(this, System.IO.File.ReadAllText(FileName));
            return Update();
        }
    }
}
