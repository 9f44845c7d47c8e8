/*
 * Links a data target to editable fields. A base bind reads and replaces the whole target, while
 * AutoBind and ListBind build one bind per field over the same Source, using Obj keys or public
 * properties. Commit then turns typed text into a value shaped like LastValue.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Calnodex.Control
{
	public class Bind
	{
		protected DataSource Source;
		public string Name;
		public bool ReadOnly = false;
		/// <summary>
		/// Type hint for Commit; while it is null, committed text is stored as a plain string.
		/// </summary>
		public object LastValue;
		public bool ValueUpdated = false;
		
		public Bind() {
			
		}
		
		public Bind(DataSource source) {
			Source = source;
		}
		
		// change the data directly w/o reflection
		public void ChangeSource(Object data) {
			Source.Target = data;
		}
		
		public virtual object GetValue() {
			return Source.Target; 
		}
		
		public virtual void SetValue(object value) {
			Source.Target = value;
		}
		
		// set the value based on the last value as type hint and return textbox parse result
		public bool Commit(string Text) {
			if(LastValue == null) {
				SetValue(Text);
				return true;
			}
			else {
				if(LastValue is DateTime) {
					SetValue(Cache.CC.FromTextDate(Text));
					return Cache.CC.ParserOK;
				}
				else if(LastValue is decimal) {
					SetValue(Cache.CC.FromTextDecimal(Text));
					return Cache.CC.ParserOK;
				}
				else if(LastValue is float) {
					SetValue(Cache.CC.FromTextFloat(Text));
					return Cache.CC.ParserOK;
				}
				else if(LastValue is int) {
					SetValue(Cache.CC.FromTextInt(Text));
					return Cache.CC.ParserOK;
				}
				else if(LastValue is double) {
					SetValue(Cache.CC.FromTextDouble(Text));
					return Cache.CC.ParserOK;
				}
				else if(LastValue is bool)   {
					// Any T or t anywhere in the text means true: "true" and "Totally" give true,
					// while "False" and "1" give false. This branch always reports success.
					SetValue((Text.IndexOf('T')>=0 || Text.IndexOf('t')>=0));
					return true;
				}
				else {
					SetValue(Text);
					return true;
				}
			}
		}
					
		// discover which fields exist within the present context
		public List<Bind> AutoBind() {
			List<Bind> fields = new List<Bind>();
			if(Source.Target is Obj) {
				Obj obj0 = (Obj)Source.Target;
				// Iterates a snapshot of the keys, so each key present at call time gives one
				// field bind.
				foreach(string k in obj0.Field.Keys.ToArray()) {
					fields.Add(new BindItemField(Source,k));
				}
			}
			else {
				System.Reflection.PropertyInfo[] properties = Source.Target.GetType().GetProperties();
				foreach(System.Reflection.PropertyInfo property in properties) {
					BindField bind = new BindField(Source, property.Name);
					// Properties without a setter are marked ReadOnly, but GetValue can still read
					// them.
					bind.ReadOnly = !(property.CanWrite);
					fields.Add(bind);
				}
			}
			return fields;
		}
		
		// discover a list of fields that are within the context
		// given a string array of keys
		public List<Bind> ListBind(string[] keys) {
			List<Bind> fields = new List<Bind>();
			if(Source.Target is Obj) {
				// Keys are not checked against the Obj's fields here, so every key gets a bind,
				// whether it is unknown or repeated.
				foreach(string k in keys) {
					fields.Add(new BindItemField(Source,k));
				}
			}
			else {
				System.Reflection.PropertyInfo[] properties = Source.Target.GetType().GetProperties();
				foreach(string s in keys) {
					// The result follows the order of keys, not of properties, and keys that match
					// no public property are dropped.
					foreach(System.Reflection.PropertyInfo property in properties) {
						if(s == property.Name) {
							BindField bind = new BindField(Source, property.Name);
							bind.ReadOnly = !(property.CanWrite);
							fields.Add(bind);
						}
					}
				}
			}
			return fields;
		}
		
	}
}
