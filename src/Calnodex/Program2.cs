/*
 * Turns a request for a shared folder into JSON listings or an M3U playlist. GetFiles and
 * GetFileM3us both call GetFileFilters, which combines root and relative url, refuses paths
 * outside the root, then narrows by extension, date window and name text before sorting.
 * GetFolders does the same for subfolders through GetFolderFilters. A refused or missing path
 * yields an empty string rather than JSON. Listing files also fills the shared icon cache, and
 * Runment joins an object array into one string.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using Calnodex;
using System.Globalization;

namespace Calnodex
{
	/**
	 * web server json
	 */
	public static class AppJSON
	{
		/// <summary>
		/// Uses the current culture's calendar with Monday-start weeks, where week 1 is the first
		/// week with at least four days in the new year.
		/// </summary>
		public static int GetWeekNumber(DateTime dt){
			 CultureInfo ciCurr = CultureInfo.CurrentCulture;
			 int weekNum = ciCurr.Calendar.GetWeekOfYear(dt,CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday);
			 return weekNum;
		}
				
		/// <summary>
		/// Returns null when the path escapes the root or is not an existing folder. Otherwise the
		/// filters run in order extension, date window, name text, then sort, each replacing the
		/// list with a narrowed copy.
		/// </summary>
		static List<FileInfo> GetFileFilters(string folder, string url, string filter, string sort,
		    bool child, string ext, string when)
		{
			string path=System.IO.Path.Combine(folder,url);
			if (!IsInsideFolder(folder, path))
			{
				return null;
			}
			var dir = new DirectoryInfo(path);

			var files= new List<FileInfo>();
			if (dir.Exists)
			{
				path=dir.FullName;
				if (child)
				{
					files.AddRange(dir.GetFiles("*",SearchOption.AllDirectories));
				}
				else
				{
					files.AddRange(dir.GetFiles("*"));
				}
			}
			else
			{
				return null;
			}
			
			//match extension
			if (ext.Length>0)
			{
				List<FileInfo> sublist = new List<FileInfo>();
				// A comma list such as "mp3,mp4" goes to FS.ContainsOneWord. A single value uses a
				// case-sensitive EndsWith on the dotted extension, so "mp3" and ".mp3" both keep
				// "song.mp3".
				if (ext.IndexOf(',')>=0)
				{
					string[] splitter = ext.Split(',');
					foreach(FileInfo v in files)
						if (FS.ContainsOneWord(v.Extension, splitter))
						{
							sublist.Add(v);
						}
				}
				else
				{
					foreach(FileInfo v in files)
						if (v.Extension.EndsWith( ext))
						{
							sublist.Add(v);
						}
				}
				files = sublist;
			}

			if (when.Length>0)
			{
				List<FileInfo> sublist = new List<FileInfo>();
				when = when.ToLower();
				// Local write dates are compared with today. An unrecognised word matches no case,
				// so the list becomes empty rather than unfiltered.
				switch(when){
				case "today":
				    foreach(FileInfo v in files)
				    {
				        if (v.LastWriteTime.Date==DateTime.Today)
				        {
				            sublist.Add(v);
				        }
				    }
				    break;
				case "month":
				    foreach(FileInfo v in files)
				    {
				        if (v.LastWriteTime.Date.Year==DateTime.Today.Year
				            && v.LastWriteTime.Date.Month==DateTime.Today.Month)
				        {
				            sublist.Add(v);
				        }
				    }
				    break;
				case "year":
				    foreach(FileInfo v in files)
				    {
				        if (v.LastWriteTime.Date.Year==DateTime.Today.Year)
				        {
				            sublist.Add(v);
				        }
				    }
				    break;
				case "week":
				    foreach(FileInfo v in files){
				        int weekNum=GetWeekNumber(DateTime.Today);
				        if (v.LastWriteTime.Date.Year==DateTime.Today.Year
					        && weekNum == GetWeekNumber(v.LastWriteTime.Date))
				        {
				            sublist.Add(v);
				        }
				    }
				    break;
				}
				files = sublist;
			}

			if (filter.Length>0)
			{
				var sublist = new List<FileInfo>();
				// Case-insensitive substring test: "live" keeps "Live_Set.mp3".
				filter = filter.ToLower();
				foreach(FileInfo v in files)
					if (v.Name.ToLower().Contains(filter))
					{
						sublist.Add(v);
					}
				files = sublist;
			}		
			
			//sort
			if (sort != null && sort.Length>0)
			{
				// As implemented: dest sorts names A to Z, asc sorts Z to A, old puts the oldest
				// first and big the largest first. small and size put the smallest first, type
				// sorts by extension, and anything else puts the newest first. A null or blank
				// sort keeps enumeration order.
				switch(sort.Trim().ToLower())
				{
				case "dest":
					files.Sort( (FileInfo a,FileInfo b) => {return a.Name.CompareTo(b.Name);} );
					break;
				case "asc":
					files.Sort( (FileInfo a,FileInfo b) => {return -a.Name.CompareTo(b.Name);} );
					break;
				case "old":
					files.Sort( (a,b) => {return a.LastWriteTime.CompareTo(b.LastWriteTime);} );
					break;
				case "big":
					files.Sort( (a,b) => {return b.Length.CompareTo(a.Length);} );
					break;
				case "small":
				case "size":
					files.Sort( (a,b) => {return a.Length.CompareTo(b.Length);} );
					break;
				case "type":
					files.Sort( (a,b) => {return a.Extension.CompareTo(b.Extension);} );
					break;
				default:
					files.Sort( (a,b) => {return b.LastWriteTime.CompareTo(a.LastWriteTime);} );
					break;
				}				
			}

			return files;
		}
		
		static List<DirectoryInfo> GetFolderFilters(string folder, string url, string filter, 
		    string sort, bool child)
		{
			string path=System.IO.Path.Combine(folder,url);
			// Same guard and null results as the file variant. Only the name filter and the dest,
			// asc, old and newest-first sorts apply.
			if (!IsInsideFolder(folder, path))
			{
				return null;
			}

			var dir = new DirectoryInfo(path);

			var files= new List<DirectoryInfo>();
			if (dir.Exists)
			{
				if (child)
				{
					files.AddRange(dir.GetDirectories("*",SearchOption.AllDirectories));
				}
				else
				{
					files.AddRange(dir.GetDirectories("*"));
				}
			}
			else
			{
				return null;
			}
			

			if (filter.Length>0)
			{
				var sublist = new List<DirectoryInfo>();
				filter = filter.ToLower();
				foreach(DirectoryInfo v in files)
					if (v.Name.ToLower().Contains(filter))
					{
						sublist.Add(v);
					}
				files = sublist;
			}		
			
			//sort
			if (sort != null && sort.Length>0)
			{
				switch(sort.Trim().ToLower())
				{
				case "dest":
					files.Sort( (DirectoryInfo a,DirectoryInfo b) => {return a.Name.CompareTo(b.Name);} );
					break;
				case "asc":
					files.Sort( (DirectoryInfo a,DirectoryInfo b) => {return -a.Name.CompareTo(b.Name);} );
					break;
				case "old":
					files.Sort( (a,b) => {return a.LastWriteTime.CompareTo(b.LastWriteTime);} );
					break;
				default:
					files.Sort( (a,b) => {return b.LastWriteTime.CompareTo(a.LastWriteTime);} );
					break;
				}				
			}

			return files;
		}
		
		public static string GetFiles(string folder, string url, string filter, string sort, bool child
		                              ,string ext, string when)
		{
			
			// Null (refused or missing path) is reported as an empty string, not as an empty
			// array.
			List<FileInfo> files = GetFileFilters(folder, url,  filter,  sort,  child, ext, when);
			if (files==null)
			{
				return "";				
			}

			StringBuilder json = new StringBuilder();
			json.Append("[\r\n");
			
			if (child)
			{
				// The relative folder is cut at the root's character length, so the root text must
				// prefix the file's directory path. For root D:\share and a file in
				// D:\share\music, the folder is \music. Root-level files get no folder field.
				int n = folder.Length;
				for(int i=0;i <files.Count;i++)
				{
					var fi=files[i];
					json.Append("{");
					json.Append("\"name\":\""+fi.Name.Decode()+"\"");
					json.Append(",\"size\":\""+F.BytesToSize(fi.Length)+"\"");
					json.Append(",\"last\":\""+fi.LastWriteTime.FromNow()+"\"");
					if (fi.Directory.ToString().Length>n)
						json.Append (",\"folder\":\""+fi.Directory.ToString().Substring(n).Encode()+"\"");
					if (File.Exists(fi.FullName+".txt"))
					{
						json.Append(",\"note\":\""+new FileInfo(fi.FullName+".txt").LastWriteTime.FromNow()+"\"");
					}
					json.Append("},\r\n");
				}
			}
			else
			{
			    for(int i=0;i <files.Count;i++)
			    {
			        var v=files[i];
			        json.Append("{");
			        json.Append("\"name\":\""+v.Name.Decode()+"\"");
			        json.Append(",\"size\":\""+F.BytesToSize(v.Length)+"\"");
			        json.Append(",\"last\":\""+v.LastWriteTime.FromNow()+"\"");
			        // Here the note is the line count of the sidecar .txt read through Cache,
			        // while the recursive branch reports its age.
			        if (File.Exists(v.FullName+".txt"))
			        {
			            string txtPath=v.FullName+".txt";
			            json.Append(",\"note\":\""+(Cache.GetFile(txtPath).Text().Split('\n').Length)+"\"");
			        }
			        json.Append("},\r\n");
			    }
			}
			
			// Runs after the JSON is built, so every listed type gets a cache entry unless
			// extraction fails.
			foreach(FileInfo fi2 in files)
			{
				UpdateIcon(fi2);
			}
			
			// Drops the last comma and line break. An empty listing becomes "[", a line break,
			// then "]".
			return json.ToString().TrimEnd(new char[]{',','\r','\n'})+"\r\n]";
		}
		
		public static string GetFileM3us(string folder, string url, string filter, string sort, bool child
		                              ,string ext, string when, string http)
		{
			
			List<FileInfo> files = GetFileFilters(folder, url,  filter,  sort,  child, ext, when);
			if (files==null)
			{
				return "";				
			}

			StringBuilder M3us = new StringBuilder();
			int n = folder.Length;
			M3us.Append("#EXTM3U\r\n");
			// Extensions are compared after dropping the dot and lowercasing, so ".MP4" qualifies.
			var exts= new string[]{"mp4","mp3","avi","mkv","webm"};
			
			for(int i=0;i <files.Count;i++)
			{
				var fi=files[i];
				string fx = fi.Extension.Replace(".","").ToLower();
				if (FS.ContainsOneWord(fx, exts))
				{
					// Each entry has an EXTINF line with duration 0 and a title of name, size
					// (commas turned into dots) and age, followed by its URL line.
					M3us.Append("#EXTINF:0,");
					M3us.Append(fi.Name.Decode());
					M3us.Append(" "+ F.BytesToSize(fi.Length).Replace(',','.'));
					M3us.Append(" "+fi.LastWriteTime.FromNow());
					M3us.Append("\r\n");
					// Worked case: with root D:\share, "a b.mp3" in D:\share\music yields \music,
					// then /music, so the URL is http + "/music/a%20b.mp3".
					if (fi.Directory.ToString().Length>n)
					{
						string url1=http + UrlDecode( fi.Directory.ToString().Substring(n).Replace('\\','/') ) +
						    "/"+ UrlDecode( fi.Name );
						M3us.Append(url1);
					}
					else
					{
						M3us.Append(http+"/"+UrlDecode( fi.Name ));
					}
					M3us.Append("\r\n");
				}

			}
			
			return M3us.ToString();
		}

		/// <summary>
		/// GetFullPath resolves ".." and trailing separators are dropped before an ordinal,
		/// case-insensitive prefix test. Requiring a separator after the root stops C:\share from
		/// accepting C:\shared. An empty root means the current directory.
		/// </summary>
		internal static bool IsInsideFolder(string folder, string path)
		{
			char[] seps = new char[]{Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar};
			string root = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder).TrimEnd(seps);
			string full = Path.GetFullPath(path).TrimEnd(seps);
			return full.Equals(root, StringComparison.OrdinalIgnoreCase)
				|| full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Escapes each slash-separated segment with Uri.EscapeDataString and rejoins them, so
		/// slashes survive and spaces become %20.
		/// </summary>
		private static string UrlDecode(string url)
		{
			if (url.Length == 0)
				return url;
			string[] arr = url.Split('/');
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			foreach (var v in arr)
			{
				sb.Append(System.Uri.EscapeDataString(v) + "/");
			}
			string url2 = sb.ToString();
			return url2.Substring(0, url2.Length - 1);
		}

		public static void UpdateIcon(FileInfo fi)
		{
		    try{
		        // Executables and shortcuts have their own icons and are keyed by file name. Other
		        // files share one entry per extension, such as ".pdf.png". The test is
		        // case-sensitive, so ".EXE" files are keyed by extension.
		        if (fi.Extension==".exe" || fi.Extension==".lnk")
		        {
		            string fn=fi.Name+".png";
		            if (!Cache.Res.ContainsKey(fn))
		            {

		                using (Icon ico = Icon.ExtractAssociatedIcon(fi.FullName))
		                using (Bitmap bmp = ico.ToBitmap())
		                {
		                    byte[] bytes = (byte[])(new ImageConverter()).ConvertTo(bmp, typeof(byte[]));
		                    Cache.Res.Add(fn, bytes);
		                }
		            }		            
		        }else{
		            string fn=fi.Extension+".png";
		            if (!Cache.Res.ContainsKey(fn))
		            {
		                using (Icon ico = Icon.ExtractAssociatedIcon(fi.FullName))
		                using (Bitmap bmp = ico.ToBitmap())
		                {
		                    byte[] bytes = (byte[])(new ImageConverter()).ConvertTo(bmp, typeof(byte[]));
		                    Cache.Res.Add(fn, bytes);
		                }
		            }
		        }
		    }catch(Exception ex){
		        // Failures are only logged, and with no entry added, later listings try again.
		        System.Console.WriteLine("UpdateIcon " + fi.Name + ex.Message);		        
		    }
		}

		public static string GetFolders(string folder, string url, string filter, string sort, bool child)
		{
			
			List<DirectoryInfo> files = GetFolderFilters(folder, url,  filter,  sort,  child);
			if (files==null)
			{
				return "";				
			}

			StringBuilder json = new StringBuilder();
			json.Append("[\r\n");
			
			if (child)
			{
				// Gives the parent path relative to the root. For root D:\share and D:\share\a\b,
				// FullName from the root is \a\b, and dropping the separator and the name leaves
				// \a.
				int n = folder.Length;
				for(int i=0;i <files.Count;i++)
				{
					DirectoryInfo fi=files[i];
					json.Append("{");
					json.Append("\"name\":\""+fi.Name.Decode()+"\"");
					try{
						// Counts files directly inside the folder. -1 marks a folder that could
						// not be read.
						json.Append(",\"count\":"+fi.GetFiles().Length);
					}catch{
						json.Append(",\"count\":-1");
					}
					json.Append(",\"last\":\""+fi.LastWriteTime.FromNow()+"\"");
					if (fi.FullName.Length - fi.Name.Length - 1>n)
					{
						string d1 = fi.FullName.Substring(n);
						d1 = d1.Substring(0, d1.Length - 1 - fi.Name.Length);
						json.Append (",\"folder\":\""+ d1.Encode()+"\"");
					}
					json.Append("},\r\n");
				}
			}
			else
			{
			    for(int i=0;i <files.Count;i++)
			    {
			        DirectoryInfo v=files[i];
			        json.Append("{");
			        json.Append("\"name\":\""+v.Name.Decode()+"\"");
			        try{
			            json.Append(",\"count\":"+v.GetFiles().Length);
			        }catch{
			            json.Append(",\"count\":-1");
			        }
			        json.Append(",\"last\":\""+v.LastWriteTime.FromNow()+"\"");
			        json.Append("},\r\n");
			    }
			}			
			return json.ToString().TrimEnd(new char[]{',','\r','\n'})+"\r\n]";
		}
	}


    public class Runment
     {
        public Object[] Cmd = null;
        public Runment(object[] value)
        {
            Cmd = value;
        }

        /// <summary>
        /// Joins element strings with no separator. A null array gives "" and null elements add
        /// nothing.
        /// </summary>
        public override string ToString()
        {
            if (Cmd != null)
            {
                StringBuilder cmdb = new StringBuilder();
                foreach (Object o in Cmd)
                {
                    cmdb.Append(o);
                }
                return cmdb.ToString();
            }
            return "";
        }
    }
}
