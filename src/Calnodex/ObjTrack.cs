/*
 * Wraps the base object's SetValue so each write is first offered to Changing subscribers, which
 * may veto it, and then reported to Changed subscribers after the value is stored.
 */
using System.Windows.Forms;

namespace Calnodex
{
    public class ObjTrack: Obj
    {
        //Chaned事件与其它对象不同的是，此提示的是刚修改过，可做后继处理。
        ChangeHandle _Changing;
        ChangeHandle _Changed;
        public event ChangeHandle Changing
        {
            add { _Changing += value; }
            remove { _Changing -= value; }
        }
        public event ChangeHandle Changed
        {
            add { _Changed += value; }
            remove { _Changed -= value; }
        }


        public ObjTrack(string key)
        {
            ID = key;
        }


        public override void SetValue(string name, object value)
        {
            //先判断有没有设定跟踪事件
            if (  _Changing != null)
            {
                //如果返回false表示可以设定值,返回true不设值
                if (_Changing(this, name, value) == false) {
                    // Reached only when Changing returns false; with several subscribers, only the
                    // last handler's result decides.
                    base.SetValue(name, value);
                    if (_Changed != null) _Changed(this, name, value);
                }
            }
            else
            {
                // With no Changing subscriber, every write is stored.
                base.SetValue(name, value);
                if (_Changed != null) _Changed(this, name, value);
            }
        }
 
    }
}
