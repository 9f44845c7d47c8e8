/*
 * Keeps one Obj per distinct TrackField value, holding a use count and last-use time, in a data
 * file. Open loads the file, creating it if absent. UpdateTable indexes the loaded objects,
 * AddTrackCount updates or adds entries, and Save writes them back.
 */
using System;
using System.Collections.Generic;
namespace Calnodex
{
	public class ObjTrackCount:Obj
	{
	    ObjIO io;
		public string TrackField="";
		public string FileName="";
		int count=0;
		Dictionary<string,Obj> TrackTable=new Dictionary<string, Obj>();
		
		public void Open(string fileName)
		{
			FileName=fileName;
			io=Cache.GetFile(FileName);
			if(io.ST=="NotExists")
		    {
		        io.OpenCreate();
		    }
		    io.LoadData();
		    _Childs=io.Data;
		    if(_Childs==null)
		    {
		    	count=0;
		    	return;
		    }
		    count=_Childs.Count;
	    }
		/// <summary>
		/// Call this after Open and before AddTrackCount, or values already in the file get a
		/// second entry. If two objects share a value, the first one indexed wins.
		/// </summary>
		public void UpdateTable()
		{
			TrackTable.Clear();
			for(int i=0;i<io.Data.Count;i++)
			{
				Obj obj=io.Data[i];
				string str=obj.GetValue(TrackField).ToString();
				if(!TrackTable.ContainsKey(str))
				{
					TrackTable.Add(str,obj);
				}
			}
		}
		/// <summary>
		/// New values start at Count 1. Seen values add one to their stored int Count.
		/// </summary>
		public void AddTrackCount(string content)
		{
		    Obj obj;
		    if(!TrackTable.ContainsKey(content))
			{
		    	obj=new Obj("T"+F.Unique());
		    	count++;
		    	obj.SetValue(TrackField,content);
		    	obj.SetValue("Count",1);
		    	obj.SetValue("Last",DateTime.Now);
		    	io.Data.AddObj(obj);
		    	TrackTable.Add(content,obj);
		    	return;
		    }
		    obj=TrackTable[content];
		    int num=(int)obj.GetValue("Count");
		    obj.SetValue("Last",DateTime.Now);
		    obj.SetValue("Count",num+1);
		}
		/// <summary>
		/// Values come back in the order of io.Data after the Count sort.
		/// </summary>
		public string[] List()
		{
			F.SortAscending(Childs,"Count");
			List<string> list=new List<string>();
			for(int i=0;i<io.Data.Count;i++)
			{
				list.Add(io.Data[i].GetValue(TrackField).ToString());
			}
			return list.ToArray();
		}
	    public void Save()
	    {
	        io=Cache.GetFile(FileName);
	        io.Data=Childs;
	        io.Save();
	    }
	}
}
