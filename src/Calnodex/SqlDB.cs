/*
 * A database node that lists its base tables as SqlTable children, each sharing the same
 * SqlClient.
 */
using System;

namespace Calnodex
{
    public class SqlDB:Obj
    {
        public SqlClient SQL;
        public override Objs LoadChilds()
        {
            if (_Childs == null)
            {
                // The USE statement in the same batch switches the session's database, so
                // INFORMATION_SCHEMA describes this database whatever the connection string names.
                Objs list = SQL.Query(@"use [" + (this.ID ?? "").Replace("]", "]]") + @"]
SELECT * FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_TYPE='BASE TABLE'");
                F.Notify(SQL.Status);
                _Childs = new Objs();
                SqlTable table;
                foreach (Obj o in list)
                {
                    table = new SqlTable();
                    table.ID = o.GetValue("TABLE_NAME").ToString();
                    table.Field = o.Field;
                    table.SQL = SQL;
                    table.Parent = this;
                    _Childs.AddObj(table);
                }
            }
            return _Childs;
        }
    }
}
