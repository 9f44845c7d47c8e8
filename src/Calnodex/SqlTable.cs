/*
 * A table node in the browsing tree that loads its rows on first request. It gets the primary key
 * columns from AllPK, then reads every row of [database].[dbo].[table], with the database taken
 * from Parent.ID, and names each row by its joined key values.
 */
using System;

namespace Calnodex
{
    public class SqlTable:Obj
    {
        public SqlClient SQL;
        public override Objs LoadChilds()
        {
            if (_Childs == null)
            {
                Objs pks = SQL.AllPK(ID);
                string keys = "";
                foreach (Obj o in pks)
                {
                    keys += o.GetValue("Name").ToString() + ",";
                }
                _Childs = SQL.RunKey("SELECT * From [" + (Parent.ID ?? "").Replace("]", "]]") + "].[dbo].[" + (ID ?? "").Replace("]", "]]") + "]", keys);
                foreach (Obj o in _Childs)
                {
                    o.Parent = this;
                }
                _Childs.UpdateKey();
                F.Notify(SQL.Status);
            }
            return _Childs;
        }
    }
}
