/*
 * Binds one named public property of the target through reflection, looking the property up by
 * name on every read and write. A missing target or property reads as null and ignores writes.
 */
using System;

namespace Calnodex.Control
{
	public class BindField:Bind
	{
		public BindField(DataSource source)
		{
			Source = source;
		}
		
		public BindField(DataSource source, string name)
		{
			Source = source;
			Name = name;
		}
		
		public override object GetValue() {
			
			if(Source.Target!=null) {
				System.Reflection.PropertyInfo prop = Source.Target.GetType().GetProperty(Name);
				if(prop != null) {
					return prop.GetValue(Source.Target, null);
				}
			}
			return null;
		}
		
		public override void SetValue(object value) {
			if(Source.Target != null) {
				System.Reflection.PropertyInfo prop = Source.Target.GetType().GetProperty(Name);
				if(prop != null) {
					// Text bound for a non-string property is converted first: "42" to an int
					// property gives 42, while "abc" throws, the error is swallowed, and the
					// property is left unchanged.
					if(value is string && prop.PropertyType.Name != "String") {
						try {
							prop.SetValue(Source.Target, Convert.ChangeType(value, prop.PropertyType), null);
						} catch { }
					}
					else if(prop.CanWrite){
						prop.SetValue(Source.Target, value, null);
					}
				}	
			}
		}
		
		public override string ToString()
		{
			if(Source.Target!=null) {
				object prop = GetValue();
				if(prop != null)  return Source.Target.ToString() + ": " + Name + "=" + prop.ToString();
				else  return Source.Target.ToString() + ": " + Name + "=null";
			}
			else {
				return "null";
			}
		}
	}
}
