/*
 * Produces the text and HTML fragments that callers request by name. GetContent looks up a public
 * method of this class by reflection and calls it with the connection and the session, and the
 * handlers take (ConThread, MySession) and return a string. Handlers read the request URL and
 * query values from the session and resolve them against ss.Root.Path. From these they render
 * notes, folder listings, breadcrumbs, media lists, user details and data tables. File contents
 * come through Cache, and FileFilter and GetData do the filtering before Files, Table and Item
 * format the result.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Globalization;
using System.Management.Instrumentation;
namespace Calnodex
{
	public static class AppGet
	{
		#region instance request
		
		/// <summary>
		/// Renders Note.txt from the requested folder as a yellow preformatted block, or returns an
		/// empty string when the file is absent.
		/// </summary>
		public static string Note(ConThread sender, MySession ss)
		{
			var url = ss.Request.Url;
			
			// A separator is appended only for a non-empty URL, so the site root resolves to
			// Root\Note.txt without a doubled backslash.
			if(url.Length > 0)
				url += "\\";
			
			string path = ss.Root.Path + "\\" + url + "Note.txt";
			
			if(File.Exists(path))
			{
				var content = Cache.GetFile(path).Text();
				
				if(content.Length > 0){
					var list = content.Split('\n');
					var sb = new StringBuilder();
					
					foreach(var li in list){
						// A stamped line has twelve digits, then '@' at index 12, then a name and
						// a colon, and the length check guarantees room for these before indexing.
						// Such a line is rewritten as FromNow(time)@name: text, e.g. the twelve
						// digits followed by "@ann:hi" give the relative time, then "@ann: hi".
						if(li.Length > 16 && li[12] == '@'){
							var i = li.IndexOf(':');
							// i > 13 requires at least one character between '@' and the first
							// colon.
							if(i > 13){
								// A stamp that fails to parse drops the line's text, but the
								// newline below is still added, so the line count is kept.
								try{

									DateTime time = DateTime.ParseExact(li.Substring(0, 12), "yyMMddHHmmss", CultureInfo.InvariantCulture);

									sb.Append(F.FromNow(time) + "@" + li.Substring(13, i-13) + ": " + li.Substring(i+1));
								}catch{}
							}
						}else{
							sb.Append(li);
						}
						sb.Append('\n');
					}
					content = sb.ToString();
				}
				
				// HTML-encoding happens after the rewrite, so the note is shown as literal text
				// rather than as markup, and white-space: pre keeps its line breaks.
				return "<div class=\"w3-container w3-yellow\" id=\"note\" style=\"white-space: pre\" >" + F.HtmlEncode(content) + "</div>";
			}
			
			return "";
		}
		
		
		/// <summary>
		/// Renders each non-empty trimmed line of group.txt in the requested folder as a list link
		/// whose href and text are the line itself. Trimming also removes the '\r' left by CRLF
		/// files.
		/// </summary>
		public static string Group(ConThread sender, MySession ss)
		{
			var url = ss.Request.Url;
			
			if(url.Length > 0)
				url += "\\";
			
			string path = ss.Root.Path + "\\" + url + "group.txt";
			
			if(File.Exists(path))
			{				
				string content = Cache.GetFile(path).Text();
			
				var list = content.Split('\n');
				
				StringBuilder sb=new StringBuilder();
				
				sb.Append("<ul>\r\n");
				
				for(int i = 0; i < list.Length; i++)
				{
					
					var s = list[i].Trim();
					
					if(s.Length > 0)
					{
						sb.Append("<li><a href=\"" + s + "\">" + s + "</a></li>\r\n");
					}
				
				}
				
				sb.Append("</ul>");
				
				return sb.ToString();
			}
			else
			{
			
			return "";
			
			}
		}
		
		public static string Contact(ConThread sender, MySession ss)
		{
			return F.ReadResource("contact").ToString();
		}
		
		#endregion
		
		
		
		#region user info
		
		/// <summary>
		/// Resolves the session from the 'session' cookie through Session.SessionPool when ss.Event
		/// is not yet set. It then builds the welcome text, the root path, the contact resource and
		/// the logout link.
		/// </summary>
		public static string MyInfo(ConThread sender, MySession ss)
		{			
			var sb=new StringBuilder();
			if(ss.Event == null){
				var k = ss.Request.Cookie["session"];
				if(k != null && Session.SessionPool.ContainsKey(k))
					ss.Event = Session.SessionPool[k];
			}

			sb.Append("Welcome " + ss.Event.UserName);
			sb.Append("<br/>");
			
			sb.Append("Root at " + ss.Root.Path);
			sb.Append("<br/>");
			
			sb.Append(F.ReadResource("contact").ToString());
			sb.Append("<br/>");
			
			sb.Append("<a href=\"/logout\">Logout</a>");

			return sb.ToString();
		}
		
		public static string UserName(ConThread sender, MySession ss)
		{
			// Reads ss.Event directly, without the cookie lookup that MyInfo and Role perform.
			return ss.Event.UserName;
		}
		
		public static string Role(ConThread sender, MySession ss)
		{
			if(ss.Event == null){
				var k = ss.Request.Cookie["session"];
				if(k != null && Session.SessionPool.ContainsKey(k))
					ss.Event = Session.SessionPool[k];
			}
			
			// Roles are joined with newlines, one per line.
			return string.Join("\n", ss.Event.Roles.ToArray());
		}
		
		public static string Email(ConThread sender, MySession ss)
		{
			var ct = ss.Request.Get["ct"];
			
			var sb=new StringBuilder();
			
			// Lists the 'email' value of every user record that has one, one per line, with the
			// trailing newline trimmed.
			var users = F.UserIO.Data;
			foreach(Obj u in users)
			{
				var em = u.GetValue("email");
				if( em != null){
					sb.Append(em);
					sb.Append("\n");
				}
			}
			
			return sb.ToString().TrimEnd('\n');
		}
		
		#endregion
		
		#region app funcs



		/// <summary>
		/// Lists the files in the requested folder, narrowed by the 'ct' query value of the form
		/// text-option-option. For example, "report-all-.pdf" searches recursively for names
		/// matching "report" with extension .pdf. Returns null when the folder does not exist, and
		/// the unfiltered top-level files when ct is empty.
		/// </summary>
		private static List<FileInfo> FileFilter(ConThread sender, MySession ss)
		{
			
			var url = ss.Request.Url;
			
			var path = url;
			path = Path.Combine(ss.Root.Path, path);
			var contain_string = ss.Request.Get["ct"];
			
			string filter_string = contain_string;
			
			DirectoryInfo d = new DirectoryInfo (path);
			
			if(d.Exists){
			
				List<FileInfo> fs=new List<FileInfo>();
			
				fs.AddRange( d.GetFiles() );
				
				
				if(contain_string != null && contain_string.Length > 0){
					
					// Without a '-', the whole value is the match text and no options apply.
					string[] ck=contain_string.Split('-');
					
					List<string> type = new List<string>();
					
					if(ck.Length > 1)
					{
						for(int j = 1; j < ck.Length; j++)
						{
							type.Add(ck[j]);
						}
						
						filter_string = ck[0];
					}
					
		
					// 'all' replaces the top-level listing with a recursive one, and it must run
					// before the text match so that the match sees every file.
					if(type.Contains("all")){
						fs.Clear();
						fs.AddRange( d.GetFiles("*", SearchOption.AllDirectories) );
						type.Remove("all");
					}
					

					// 'content' matches the ASCII bytes of the text inside each file instead of
					// its name. Each file is closed in the cache right after its test.
					if(type.Contains("content")){
						
						var cb = Encoding.ASCII.GetBytes(filter_string);
						
						List<FileInfo> result1 = new List<FileInfo>();
						
						for(int j = 0; j < fs.Count; j++){
							
							var fi = Cache.GetFile(fs[j].FullName);
							
							if(fi.IsContainsBytes(cb, 0)){
								result1.Add(fs[j]);
							}
							Cache.CloseFile(fs[j].FullName);
							
						}
						
						fs = result1;
						type.Remove("content");
					}
					else{
						
						// By default, files are kept when their name matches the text by
						// FS.Contains.
						List<FileInfo> result1 = new List<FileInfo>();
						
						for(int j = 0; j < fs.Count; j++){
							if( FS.Contains(fs[j].Name, filter_string).Equals(true) ){
								result1.Add(fs[j]);
							}
						}
						
						fs = result1;
						
					}
					
					if(type.Contains("today")){
						// Removing while walking backwards keeps the indices of the items not yet
						// visited valid.
						for(int j = fs.Count - 1; j >= 0; j--){
							if(fs[j].LastWriteTime.Date != DateTime.Today){
								fs.RemoveAt(j);
							}
						}
						type.Remove("today");
					}
					
					if(type.Contains("image")){
						for(int j = fs.Count - 1; j >= 0; j--){
							if(! F.IsImageExtention(fs[j].Name)){
								fs.RemoveAt(j);
							}
						}
						type.Remove("image");
					}
					
												
					// Only the first remaining option is examined, and only if it starts with '.'.
					// It is compared exactly, case included, with FileInfo.Extension.
					if(type.Count > 0){
						var tp = type[0];
						
						if(tp.StartsWith(".")){
							for(int j = fs.Count - 1; j >= 0; j--){
								if(fs[j].Extension != tp){
									fs.RemoveAt(j);
								}
							}
						}
					}
					
				}
				
				
				return fs;
			}
			
			return null;
		}
		

		
		/// <summary>
		/// Returns the filtered file names separated by CRLF, or an empty string for a missing
		/// folder.
		/// </summary>
		public static string Files(ConThread sender, MySession ss)
		{
			
			var fs = FileFilter(sender, ss);
			
			if(fs == null)
				return "";

			string sortAs = ss.Request.Get["s"];			
			

				// Sorting applies only when 's' is given; otherwise the file system's listing
				// order is kept. 'dest' sorts by name ascending, 'old' oldest first, 'big' and
				// 'small' by length, 'type' by extension, and any other value newest first.
				if(sortAs != null && sortAs.Length > 0)
				switch(sortAs.Trim().ToLower()){
						
					case "dest":
						fs.Sort(
							delegate(FileInfo a, FileInfo b){
								return a.Name.CompareTo(b.Name);
							}
						);
						break;
						

						
					case "old":
						fs.Sort(
							delegate(FileInfo a, FileInfo b){
								return a.LastWriteTime.CompareTo(b.LastWriteTime);
							}
						);
						break;
					
					case "big":
						fs.Sort(
							delegate(FileInfo a, FileInfo b){
								return (b.Length.CompareTo(a.Length));
							}
						);
						break;
					
					case "small":
						fs.Sort(
							delegate(FileInfo a, FileInfo b){
								return (a.Length.CompareTo(b.Length));
							}
						);
						break;
					
					case "type":
						fs.Sort(
							delegate(FileInfo a, FileInfo b){
								return (a.Extension.CompareTo(b.Extension));
							}
						);
						break;
						
					default:

						fs.Sort(
							delegate(FileInfo a, FileInfo b){
								return b.LastWriteTime.CompareTo(a.LastWriteTime);
							}
						);
						break;
				}
			
			
			StringBuilder sb=new StringBuilder();
			foreach(FileInfo fr in fs)
				sb.Append( fr.Name + "\r\n");

			return sb.ToString().TrimEnd('\r', '\n');
		}
		
		
		/// <summary>
		/// Lists every image below the requested folder, recursively, as URL paths relative to the
		/// root, with path segments escaped.
		/// </summary>
		public static string ImageList(ConThread sender, MySession ss)
		{
			
			var url = ss.Request.Url.TrimEnd('/');
			
			var path = url;
			path = Path.Combine(ss.Root.Path, path);
			
			string path_last = "";
			DirectoryInfo d = new DirectoryInfo (path);
			
			string folder = "";
			
			if(d.Exists){
			
				path_last = d.ToString();
				
				List<FileInfo> fs=new List<FileInfo>();
			
				fs.AddRange( d.GetFiles("*", SearchOption.AllDirectories) );
				
				
				var u = UrlDecode(url);
			
				StringBuilder sb=new StringBuilder();
				foreach(FileInfo fr in fs){
					if(F.IsImageExtention(fr.Name)){
						
						// Files directly in the folder get url/name, and the separator is left out
						// at the root.
						var right = u + (url.Length > 0 ? "/" : "") + Uri.EscapeDataString(fr.Name);
						
						var pu = "";
						
						// For a subfolder, the part of its path after the requested folder becomes
						// extra segments. E.g. folder C:\r\pics and a file in C:\r\pics\a b give
						// \a b, then /a b, then /a%20b after UrlDecode.
						if(fr.Directory + "" != path_last){
							folder = fr.Directory+"";
							folder = folder.Substring(path_last.Length);
							folder = folder.Replace('\\', '/');
							pu = UrlDecode(folder);
							right = u + pu + "/" + Uri.EscapeDataString(fr.Name);
						}else{
							folder = "";
						}
						
						sb.Append( right + "\n");
					}
				}

				return sb.ToString().TrimEnd('\n');
			}
			
			return "";
		}
		
		
		/// <summary>
		/// Works the same as ImageList but selects names ending in .mp3 or .wav, matched
		/// case-sensitively.
		/// </summary>
		public static string SoundList(ConThread sender, MySession ss)
		{
			
			var url = ss.Request.Url.TrimEnd('/');
			
			var path = url;
			path = Path.Combine(ss.Root.Path, path);
			
			string path_last = "";
			DirectoryInfo d = new DirectoryInfo (path);
			
			string folder = "";
			
			if(d.Exists){
			
				path_last = d.ToString();
				
				List<FileInfo> fs=new List<FileInfo>();
			
				fs.AddRange( d.GetFiles("*", SearchOption.AllDirectories) );
				
				
				var u = UrlDecode(url);

				StringBuilder sb=new StringBuilder();
				foreach(FileInfo fr in fs){
					if( (fr.Name.EndsWith(".mp3") || fr.Name.EndsWith(".wav"))){
						
						var right = u + (url.Length > 0 ? "/" : "") + Uri.EscapeDataString(fr.Name);
						
						var pu = "";
						
						if(fr.Directory + "" != path_last){
							folder = fr.Directory+"";
							folder = folder.Substring(path_last.Length);
							folder = folder.Replace('\\', '/');
							pu = UrlDecode(folder);
							right = u + pu + "/" + Uri.EscapeDataString(fr.Name);
						}else{
							folder = "";
						}
						
						sb.Append( right + "\n");
					}
				}

				return sb.ToString().TrimEnd('\n');
			}
			
			return "";
		}
		
		
		/// <summary>
		/// Escapes each '/'-separated segment with Uri.EscapeDataString and rejoins them, e.g. "a
		/// b/c" becomes "a%20b/c". A string with no '/' is returned unchanged, not escaped.
		/// </summary>
		static string UrlDecode(string url){
			
			if(url.Length == 0 || url.IndexOf('/') == -1)
				return url;

			var list = url.Split('/');
			
			var sb = new StringBuilder();
			
			foreach(var li in list)
			{
				sb.Append( Uri.EscapeDataString(li) + "/" );
			}
			
			var u = sb.ToString();			

			// Drops the '/' appended after the last segment.
			return u.Substring(0, u.Length - 1);
		}
		
		
		/// <summary>
		/// Lists all subfolders below the requested folder, recursively, as paths relative to it,
		/// one per line. When 'ct' is set, only those whose relative path contains it
		/// case-insensitively are kept.
		/// </summary>
		public static string FolderList1(ConThread sender, MySession ss)
		{
			
			var url = ss.Request.Url;
			
			var path = url;
			path = ss.Root.Path + "\\" + path;
			
			StringBuilder sb=new StringBuilder();
			
			DirectoryInfo d = new DirectoryInfo (path);
			
			string last = d.ToString().TrimEnd('/', '\\');
			
			string contain_string = ss.Request.Get["ct"];
			string leftRight = ss.Request.Get["s"];
			
			
			
			if(url.Length > 0)
				url = "/" + url + "/";
			
			if(d.Exists){
						
				List<DirectoryInfo> fs = new List<DirectoryInfo>();
				
				fs.AddRange( d.GetDirectories("*", SearchOption.AllDirectories) );
				
				
				if(contain_string != null && contain_string.Length > 0){
					contain_string = contain_string.ToLower();
					for(int i = 0; i < fs.Count; i++){
						var fr = fs[i];
						
						// last has its trailing separator removed, so skipping one more character
						// drops the separator between the root and the relative path.
						var k = fr.FullName.Substring(last.Length + 1);
						if( k.ToLower().Contains(contain_string))
							sb.Append( k + "\n");
					}
				}else{
					for(int i = 0; i < fs.Count; i++){
						var fr = fs[i];
						
						var k = fr.FullName.Substring(last.Length + 1);
						sb.Append( k + "\n");
					}
					
				}

			}
			
			return sb.ToString().TrimEnd('\r', '\n');
		}
		
		
		
		/// <summary>
		/// Renders the subfolders of the requested folder as nested lists of links built by
		/// liaFolder, or an empty string when there are none.
		/// </summary>
		public static string FolderTree(ConThread sender, MySession ss)
		{
			
			var url = ss.Request.Url;
			
			var path = url;
			path = ss.Root.Path + "\\" + path;
			
			
			string contain_string = ss.Request.Get["ct"];
			string leftRight = ss.Request.Get["s"];
			
			
			StringBuilder sb=new StringBuilder();
			
			DirectoryInfo d = new DirectoryInfo (path);
			
			string last = d.ToString().TrimEnd('/', '\\');
			
			if(url.Length > 0)
				url = "/" + url + "/";
			
			if(d.Exists){
			
				var subdirs = d.GetDirectories();
				
				if(subdirs.Length > 0){
				
					sb.Append("<ul>\r\n");
					for(int i = 0; i < subdirs.Length; i++){
						sb.Append(liaFolder(last, subdirs[i]));
					}
				
					sb.Append("</ul>\r\n");
				
				}
			}

			return sb.ToString().TrimEnd('\r', '\n');
		}
		
		
		/// <summary>
		/// Builds the same nested list as liaFolder, but with folder names only and no links.
		/// </summary>
		static string liFolder(DirectoryInfo di){
			
			StringBuilder sb=new StringBuilder();
			
			sb.Append("<li>" + di.Name + "</li>\r\n");
			
			var subdirs = di.GetDirectories();
				
			if(subdirs.Length > 0){
				sb.Append("<ul>\r\n");
			
				for(int i = 0; i < subdirs.Length; i++){
					sb.Append(liFolder(subdirs[i]));
				}
			
				sb.Append("</ul>\r\n");
			}
			
			return sb.ToString();
		}
		
		/// <summary>
		/// Emits a link to di whose href is its path relative to dirroot, with '\' turned into '/'
		/// and the segments escaped. E.g. root C:\r and C:\r\x y\z give /x%20y/z. Its subfolders
		/// follow as a nested list after the item, recursing with the same root.
		/// </summary>
		static string liaFolder(string dirroot, DirectoryInfo di){
			
			StringBuilder sb=new StringBuilder();
			
			var url = Uri.EscapeDataString(di.Name);
			var up = "";
			if(di.FullName != dirroot){
				up = di.FullName.Substring(dirroot.Length);
				url = UrlDecode(up.Replace('\\', '/'));
			}
			
			sb.Append("<li><a href=\"" + url + "\">" + di.Name + "</a></li>\r\n");

			
			var subdirs = di.GetDirectories();
				
			if(subdirs.Length > 0){
				sb.Append("<ul>\r\n");
			
				for(int i = 0; i < subdirs.Length; i++){
					sb.Append(liaFolder(dirroot, subdirs[i]));
				}
			
				sb.Append("</ul>\r\n");
			}
			
			return sb.ToString();
		}
		
		/// <summary>
		/// Builds a breadcrumb of Home followed by one link per URL segment, each href being the
		/// escaped path up to that segment. E.g. "a/b c" yields links /a and /a/b%20c with the
		/// texts a and b c.
		/// </summary>
		public static string FolderLink(ConThread sender, MySession ss)
		{
			var url = ss.Request.Url;
			
			StringBuilder sb = new StringBuilder();
			sb.Append("<a href=\"/\">Home</a>");

			if(url.Length > 0){
				var dirs = url.Split('\\', '/');
				url = "";
				for(int i= 0; i < dirs.Length; i++)
				{
					var dir = dirs[i];
					url = url + "/" + Uri.EscapeDataString(dir);
					sb.Append("&nbsp;/&nbsp;<a href=\"" + url + "\" >"+F.HtmlEncode(dir)+"</a>");
				}
			}
			
			return sb.ToString();
			
		}
		
		/// <summary>
		/// Lists the direct subfolders of the requested folder with their file counts. A folder
		/// whose files cannot be listed shows (?) instead of failing the whole list.
		/// </summary>
		public static string FolderListUL(ConThread sender, MySession ss)
		{
			var url = ss.Request.Url;
			
			var path = url;
			path = Path.Combine(ss.Root.Path, path);
			
			
			StringBuilder sb=new StringBuilder();
			
			DirectoryInfo d = new DirectoryInfo (path);
			int n =1;
			
			sb.Append("<ul class=\"w3-ul\">\r\n");
			
			// Wrapping the URL in slashes makes each link an absolute path, while at the root the
			// href is just the escaped name.
			if(url.Length > 0)
				url = "/" + url + "/";
			
			if(d.Exists){
				
				var idirs = d.GetDirectories();

				for(int j = 0; j < idirs.Length; j++){
				
					var idir = idirs[j];

					string r_url = url + Uri.EscapeDataString(idir.Name);
					try{
						sb.Append("<li><a href=\""+r_url+"\">"
						 + F.HtmlEncode(idir.Name) + "</a>("+idir.GetFiles().Length+")</li>\r\n");
					}catch{
						sb.Append("<li><a href=\""+r_url+"\">" + F.HtmlEncode(idir.Name) + "</a>(?)</li>\r\n");
					}
					
					n++;
					
				}
				
			}
			
			sb.Append("</ul>");
			return sb.ToString().TrimEnd('\r', '\n');

		}

		/// <summary>
		/// Renders the data from GetData as an HTML table, limited to the columns in 'col' when
		/// given, and otherwise showing all fields with the key.
		/// </summary>
		public static string Table(ConThread sender, MySession ss)
		{
			var objs = GetData(ss);
			
			var c = Decode(ss.Request.Get["col"]);
			
			if(c != null && c.Length > 0)
			{
				var cols = F.ToColumns(objs, c);
				return F.ToHtmlTable(cols, " class=\"datatable\"");
			}
			else
			{
				return F.ToHtmlTableWithKey(objs, " class=\"datatable\"");
			}
			
		}
		
		/// <summary>
		/// Shows the record named by the 'key' query value as label/input pairs: the ID first, then
		/// each non-empty field with a non-null value, all HTML-encoded. Without 'key' the result
		/// is empty.
		/// </summary>
		public static string Item(ConThread sender, MySession ss)
		{
			var objs = GetData(ss);
			
			var c = Decode(ss.Request.Get["col"]);
			var k = ss.Request.Get["key"];
			
			
			StringBuilder sb=new StringBuilder();
			if(k != null){
				var obj = objs.Key[k];
				if(obj != null){
					sb.Append("<div class=\"item\">");
					sb.Append("<span class=\"label\">Key</span>");
					sb.Append("<input type=\"text\" class=\"value\" value=\"" + F.HtmlEncode(obj.ID) + "\"/>");
					sb.Append("</div>");
					
					for(int j = 0; j < obj.Field.Keys.Count; j++ ){
						var fkey = obj.Field.Keys[j];
						if(fkey.Length > 0){
							
							var va = obj.GetValue(fkey);
							if(va != null){
								sb.Append("<div class=\"item\">");
								sb.Append("<span class=\"label\">" + F.HtmlEncode(fkey)+ "</span>");
								sb.Append("<input type=\"text\" class=\"value\""+ " value=\""+F.HtmlEncode(va.ToString())+"\"/>");
								sb.Append("</div>");
							}
						}
					}
					
				}else{
					sb.Append("<div class=\"item\">"+"no item"+"</div>");
				}
			}
			
			return sb.ToString();
		}
		
		/// <summary>
		/// Loads the record file named by the 'path' query value if its extension passes
		/// F.IsTataExtention and it lies inside the root, and otherwise returns null. Filter, sort
		/// and top are then applied in that order, so top takes the first N of the filtered, sorted
		/// records.
		/// </summary>
		static Objs GetData(MySession ss){
			Webmo r = ss.Request;
			string path = ss.Root.Path + "\\" + r.Get["path"];
			
			if(F.IsTataExtention(path) && AppJSON.IsInsideFolder(ss.Root.Path, path)){
				var ft = r.Get["filter"];
				var tp = r.Get["top"];
				
				var srt = r.Get["sort"];
				
				if(srt == null)
					srt = "";
				if(tp == null)
					tp = "";
				
				Objs data = Cache.GetFile(path).Data;
				
				// The cached parsed data is used, and it is loaded on first use.
				if(data == null)
					data = Cache.GetFile(path).LoadData();
				
				if(ft != null && ft.Length > 0)
					data = data.Filter(Decode(ft));
				
				
				if(srt != null && srt.Length > 0){
					srt = Decode(srt);
					F.SortAuto(data, srt);
				}
				if(tp.Length > 0)
					data = data.Top(int.Parse(tp));
				
				
				return data;
			}
			else
				return null;
		}
		
		/// <summary>
		/// Returns the list unchanged for a null or empty column spec, and otherwise projects it
		/// through F.ToColumns.
		/// </summary>
		static Objs GetDataWithColumn(Objs list, string col)
		{
			if(col == null)
				col = "";
			
			if(col == "")
				return list;
			else
				return F.ToColumns(list, col);
		}
		
		/// <summary>
		/// Turns word operators from the query into symbols, e.g. "a and b" becomes "a&amp;&amp;b".
		/// Each word needs a space on both sides to match.
		/// </summary>
		static string Decode(string content){
			if(content == null)
				return null;
			
			return content
				.Replace(" and ", "&&")
				.Replace(" or ", "||")
				.Replace(" like ", "%%")
				.Replace(" que ", "?")
				.Replace(" mod ", "%")
				.Replace(" add ", "+");
		}
		
		#endregion

		#region 静态请求
		
		/// <summary>
		/// Looks up a public method of AppGet by name and calls it with sender and session, and a
		/// null result becomes an empty string. A missing name, a method with other parameters, or
		/// any exception inside the handler all yield an empty string.
		/// </summary>
		public static string GetContent(string name, object sender, object session)
		{
			try{
				var mi = typeof(AppGet).GetMethod(name);
				
				if(mi != null){
					return mi.Invoke(null, new object[]{sender, session}) +"";
				}
			}catch{
			}
			
			return "";
		}
		
		public static string Onlines(ConThread sender, MySession ss)
		{
			return "";
		}
		
		#endregion
		
		
		public static string LiveStreams(ConThread sender, MySession ss)
		{
			return null;
		}
		
		
		
	}
	
	
	
}
