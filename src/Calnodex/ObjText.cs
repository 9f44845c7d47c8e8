/*
 * Object carrying one text string, printed by ToString as ID, colon, text.
 */
namespace Calnodex
{
	public class ObjText:Obj
    {
    	string _Text="";
    	public string Text
    	{
    		get {return _Text;}
    		set {_Text=value;}
    	}
        public override string ToString()
        {
        	return ID+":"+Text;
        }
	}
}
