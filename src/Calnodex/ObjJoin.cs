/*
 * Acts as a view that forwards reads and writes to the Obj that BList.GetMatch returns for BKey
 * and AObj's value under AKey. Each call repeats the lookup, so changes to AObj or BList apply at
 * once. If AObj, its key value or the match is null, GetValue returns null and SetValue does
 * nothing.
 */
namespace Calnodex
{
    public class ObjJoin : Obj
    {
        public Objs BList;
        public string AKey;
        public string BKey;
        public Obj AObj;

        public override object GetValue(string name)
        {
            if (this.AObj == null)
                return null;
            object value = this.AObj.GetValue(AKey);
            if (value == null)
                return null;
            Obj mlist = this.BList.GetMatch(BKey, value);
            if (mlist == null)
                return null;
            return mlist.GetValue(name);
        }

        public override void SetValue(string name, object value)
        {
            if (this.AObj == null)
                return;
            object avalue = this.AObj.GetValue(AKey);
            if (avalue == null)
                return;
            Obj mlist = this.BList.GetMatch(BKey, avalue);
            if (mlist == null)
                return;
            mlist.SetValue(name, value);
        }
    }
}
