/*
 * Resolves a named value through a link: the current record's YourKey field gives a key, which
 * selects a record in MyObjIO's data, and that record's named field is returned.
 */
using System;

namespace Calnodex
{
    public class ObjLink : Obj
    {
        public string MyKey = "Key";
        public string YourKey = "";
        public override object GetValue(string name)
        {
            if (F.Current != null && F.Current is Obj)
            {
                Obj current = (Obj)F.Current;
                object o = current.GetValue(YourKey);
                if (o != null)
                {
                  // The lookup runs only when MyKey is empty or "Key"; any other MyKey gives null.
                  if (MyKey == "" || MyKey == "Key")
                  {
                    MyObj = MyObjIO.Data.Key.ContainsKey(o.ToString()) ? MyObjIO.Data.Key[o.ToString()] : null;
                    if (MyObj != null)
                    {
                        return MyObj.GetValue(name);
                    }
                  }
                }
            }
            return null;
        }
        public ObjIO MyObjIO;
        public Obj MyObj;
        public void LoadField(Objs list)
        {
            Field.Clear();
            var ks = list.GetNames(list.Count);
            foreach (var k in ks)
            {
                // Every name becomes a field with value 0.
                Field.SetValue(k, 0);
            }
        }
    }//class End
}//
