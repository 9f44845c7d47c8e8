/*
 * Talks POP3 through a PopConnection and pulls header fields out of raw reply bytes by searching
 * for fixed byte patterns. Connect logs in and lists messages; Fetch builds one Obj per listed
 * message from TOP headers; ReadMessage retrieves a full message and shows its body. Multipart
 * handling relies on shared fields: ReadContentType sets keybo, and ReadBoundary refills
 * ContentData, attachment and qcontent, which GetAttachment and GetAllAttachment later read. Those
 * two therefore act on whichever multipart message was read last. ListenLoop polls the connection
 * while IsRun is true.
 */
using System;
using System.Drawing;
using System.Data;
using System.Text;
using System.Net.Sockets;
using System.Windows.Forms;
using System.Windows;
using System.Management;
using System.Threading;
using System.Collections.Generic;
using System.IO;


namespace Calnodex
{
	public class PopClient : MyJob
	{
		PopConnection con = null;
SenderHandle gg;
		public event SenderHandle OnRecieve
		{
		    add { lock (this) { gg += value; } }
		    remove { lock (this) { gg -= value; } }
		}

		public override void Stop()
		{
		    // Only a running job disposes its connection, so calling Stop twice has no further
		    // effect.
		    if ( IsRun )
		    {
			IsRun = false;
			con.Disposing();
			GC.SuppressFinalize(this);
		    }
		}

		private string _Host = CF.POPHost;
		public string Host
		{ set { _Host = value; } get {return _Host; } }

		private int _Port = CF.POPPort;
		public int Port
		{ set { _Port = value; } get {return _Port; } }

		private bool _EnableSsl = true;
		public bool EnableSsl
		{ set { _EnableSsl = value; } get {return _EnableSsl; } }

		private string _UserName = "";
		public string UserName
		{ set { _UserName = value; } get {return _UserName; } }

		private string _Password = "";
		public string Password
		{ set { _Password = value; } get {return _Password; } }

		public string Log = "";

		byte[] endpara = {13,10,46,13,10};
		byte[] endline = {13,10};
		byte[] end2line = {13,10,13,10};
		byte[] end1 = new byte[2];
		byte[] su = Encoding.ASCII.GetBytes("Subject: ");
		byte[] re = Encoding.ASCII.GetBytes("Received: ");
		byte[] de = Encoding.ASCII.GetBytes("Delivered-To: ");
		byte[] fr = Encoding.ASCII.GetBytes("\nFrom: ");
		byte[] too = Encoding.ASCII.GetBytes("\nTo: ");
		byte[] coty = Encoding.ASCII.GetBytes("Content-Type: ");
		byte[] bo = Encoding.ASCII.GetBytes("boundary=");
		byte[] cte = Encoding.ASCII.GetBytes("Content-Transfer-Encoding: ");
		string keybo = "";
		string qcontent = "";
		string attachment = "";
		Dictionary<string,byte[]> ContentData = new Dictionary<string,byte[]>();

		public PopClient(string host,int port,bool enableSsl,string user,string pass)
		{
			_Host = host;
			_Port = port;
			_EnableSsl = enableSsl;
			_UserName = user;
			_Password = pass;

			Register();
		}

		public void Connect()
		{
			con = new PopConnection(_Host,_Port,_EnableSsl);

			Send("USER "+_UserName);
			Send("PASS "+_Password);
			// The USER and PASS replies are read by Send; this extra read consumes any reply still
			// waiting before LIST is sent.
			con.TryRead();

			Send("LIST");
		}

		public void Send(string command)
		{
			StringBuilder sb = new StringBuilder();
// Appends the CRLF that ends a POP3 command, then reads one reply; both the send result and the
// reply are printed.
string s = con.Send(command + "\r\n");
sb.Append(s);

			byte[] rcv = con.Read();
			sb.Append( Encoding.ASCII.GetString(rcv) );

Console.WriteLine(sb.ToString());
		}


		public void ReadMessage(int i)
		{
			StringBuilder sb = new StringBuilder();
string s = con.Send(string.Format("RETR {0}\r\n",i));
sb.Append(s);
			byte[] rcv = con.Read();


			string subject = ReadSubject(rcv);
			DateTime receivedate = ReadReceivedDate(rcv);
			string from = ReadFrom(rcv);
			string to = ReadTo(rcv);
			// Must run before the keybo test below, since it resets or sets keybo from this
			// message's Content-Type header.
			string contentType = ReadContentType(rcv);

Console.WriteLine(subject);
Console.WriteLine(receivedate);
Console.WriteLine(from);
Console.WriteLine(to);
Console.WriteLine(contentType);

			string content = "";
			string attach = "";

			if ( keybo.Length > 0 )
			{
ReadBoundary(rcv);
				if ( ContentData.ContainsKey("content") )
				{
content = Encoding.ASCII.GetString(ContentData["content"]);
				}
                   		foreach ( KeyValuePair<string,byte[]> kv in ContentData )
				{
if ( kv.Key != "content" )
	attach += kv.Key +" ("+ kv.Value.Length +");";
				}

			}
			else
			{
				// A plain message keeps no decoded body or attachment list of the one read before.
				qcontent = "";
				attachment = "";
				// The body of a plain message starts after the first blank line; p+4 skips the
				// CRLF CRLF.
				int p = Bytes.IndexOf(rcv,end2line,0);
				if ( p > 0 )
				{
	byte[] b = Bytes.SubBytes(rcv,p+4);
	content = Encoding.ASCII.GetString( b );
				}
			}

// A quoted-printable part decoded by Boundary replaces the body text.
if ( qcontent.Length > 0 ) content = qcontent;

Console.WriteLine(content);
			// A match for "html" at index 0 does not count; a body beginning with "<div" is also
			// treated as HTML and shown in a browser form.
			if ( content.IndexOf("html") > 0 || content.StartsWith("<div") )
			{
				TestWebBrowser f = new TestWebBrowser();
				f.Show();
				f.Title(subject);
				f.HTML(content);
			}

if (attach.Length>0)
	Console.WriteLine(attach);

Console.WriteLine("------------------------");
		}

		public void GetAttachment(int no)
		{
// Numbers are 1-based: 1 selects the first name in attachment, for example "a.pdf" from
// "a.pdf;b.png;".
no--;

			if ( attachment.Length > 0 )
			{
				string atc = attachment.TrimEnd(';');
				string[] a = atc.Split(';');
				if ( no >= 0 && no < a.Length )
				{
					string fn = a[no];
					string file = AttachmentFileName(fn);
					if ( file.Length > 0 )
						F.DumpFile( ContentData[fn], file );
				}
			}
		}

		public void GetAllAttachment()
		{
			if ( attachment.Length > 0 )
			{
				string atc = attachment.TrimEnd(';');
				foreach( string fn in atc.Split(';'))
				{
					string file = AttachmentFileName(fn);
					if ( file.Length > 0 )
						F.DumpFile( ContentData[fn], file );
				}
			}
		}

		private static string AttachmentFileName(string name)
		{
			// Keeps only the text after the last '/', '\\' or ':', so "dir\\x.txt" becomes
			// "x.txt"; names of only dots or spaces, or still rooted, give "" and are not written.
			string n = name.Substring(name.LastIndexOfAny(new char[] { '/', '\\', ':' }) + 1).Trim();
			if ( n.Trim('.', ' ').Length == 0 ) return "";
			if ( Path.IsPathRooted(n) ) return "";
			return n;
		}


		public Objs Fetch()
		{
string s = con.Send("LIST \r\n");
			byte[] rcv = con.Read();

			string ss = Encoding.ASCII.GetString(rcv).Trim();
			string[] mds = ss.Split('\n');
			Objs objs = new Objs();
			// Index 0 is the status line of the LIST reply; each later line is "number size", and
			// TOP number 0 asks for headers only.
			for ( int i = 1; i < mds.Length; i++ )
			{
				string md = mds[i].Trim();
				string[] mds2 = md.Split(' ');
				s = con.Send("TOP " + mds2[0] + " 0\r\n");
				rcv = con.Read();
				Obj obj = new Obj("Mail "+i);

				string subject = ReadSubject(rcv);
				DateTime receivedate = ReadReceivedDate(rcv);
				string from = ReadFrom(rcv);
				string to = ReadTo(rcv);
				string contentType = ReadContentType(rcv);

				obj.SetValue("Subject",subject);
				obj.SetValue("Date",receivedate);
				obj.SetValue("From",from);
				obj.SetValue("To",to);
				obj.SetValue("Size",int.Parse(mds2[1]));

				objs.AddObj(obj);
			}
			objs.ClearMode();

			return objs;
		}

		void ListenLoop()
		{
			try
			{
				while ( IsRun )
				{
					if ( !con.Lock )
					{
						string s = con.ReadResponseString();
						// Replies are drained only while a handler is attached; any exception ends
						// the loop.
						while ( s.Length > 0 && gg != null )
						{
							if ( s.Length > 200 ) Console.WriteLine("mail "+s.Length);
							else Console.WriteLine(s);
							s = con.ReadResponseString();
						}
					}
					Thread.Sleep(1000);
				}
			}
			catch {}
		}

		#region Analyze
		string ReadSubject(byte[] b)
		{
int s = Bytes.IndexOf(b,su,0);
// A match at offset 0 counts as not found here and in the other readers that test s > 0.
if ( s > 0 )
{
	int e = EndLine(b,s+9);
	if ( e > 0 )
	{
		byte[] ss = Bytes.SubBytes(b,s+9,e-s-9);
		string sss = Encoding.UTF8.GetString(ss).Trim();
		return Decode(sss);
	}
}
return "";
		}

		string ReadFrom(byte[] b)
		{
int s = Bytes.IndexOf(b,fr,0);
if ( s > 0 )
{
	// The pattern begins with "\n", so it only matches at a line start; offset 6 lands on the
	// space after the colon, which Trim removes.
	int e = EndLine(b,s+6);
	if ( e > 0 )
	{
		byte[] ss = Bytes.SubBytes(b,s+6,e-s-6);
		string sss = Encoding.UTF8.GetString(ss).Trim();

		sss =  Decode(sss);

		return sss;
	}
}
return "";
		}

		string ReadTo(byte[] b)
		{
int s = Bytes.IndexOf(b,too,0);
if ( s > 0 )
{
	int e = EndLine(b,s+4);
	if ( e > 0 )
	{
		byte[] ss = Bytes.SubBytes(b,s+4,e-s-4);
		string sss = Encoding.UTF8.GetString(ss).Trim();

		sss =  Decode(sss);

		return sss;
	}
}
return "";
		}

		string ReadContentType(byte[] b)
		{
int s = Bytes.IndexOf(b,coty,0);
if ( s >= 0 )
{
	int e = EndLine(b,s+14);
	if ( e > 0 )
	{
		byte[] ss = Bytes.SubBytes(b,s+14,e-s-14);
		keybo = "";
		string sss = Encoding.UTF8.GetString(ss).Trim();
		sss = Decode(sss);

		int q = sss.IndexOf("boundary=");
		if ( q > 0 )
		{
			// Takes everything after "boundary=" and strips one pair of surrounding quotes:
			// boundary="abc" gives abc.
			keybo = sss.Substring(q + 9).Trim();
			if ( keybo.Length > 2 && keybo[0] == '"' && keybo[keybo.Length-1] == '"' )
			{
				keybo = keybo.Substring(1,keybo.Length-2);
			}
		}
		return sss;
	}
}
return "";
		}

		string ReadContentTransferEncoding(byte[] b)
		{
int s = Bytes.IndexOf(b,cte,0);
if ( s >= 0 )
{
	int e = EndLine(b,s+cte.Length);
	if ( e > 0 )
	{
		byte[] ss = Bytes.SubBytes(b,s+cte.Length,e-s-cte.Length);
		string sss = Encoding.UTF8.GetString(ss).Trim();
		sss = Decode(sss);

		return sss;
	}
}
return "";
		}


		void ReadBoundary(byte[] b)
		{
byte[] key = Encoding.ASCII.GetBytes("--" + keybo);
int p = Bytes.IndexOf(b,key,0);
List<byte[]> list = new List<byte[]>();
			if ( p > 0 )
			{
				// Skips the delimiter and its CRLF; each part then runs up to the next delimiter,
				// and the closing "--key--" delimiter also matches and ends the last part.
				int v = p+key.Length+2;
				int now = Bytes.IndexOf(b,key,v);
				while ( now > 0 )
				{
					now = Bytes.IndexOf(b,key,v);
					if ( now > 0 )
					{
						byte[] c = Bytes.SubBytes(b,v,now-v-1);
						list.Add(c);
					}
					v = now+key.Length+2;
				}
			}

			// Cleared here so the shared fields hold only this message's parts.
			qcontent = "";
			attachment = "";
			ContentData.Clear();
			for ( int i = 0; i < list.Count; i++ )
			{
				Boundary(list[i]);
			}
		}

		void Boundary(byte[] b)
		{
string contentType = ReadContentType(b);
string[] sq = contentType.Split(';');
string name = "";
string charset = "";
string trans = ReadContentTransferEncoding(b);

int p = 0;
// Parameters after the first ';' of the part's Content-Type are scanned; only name and charset are
// kept, with quotes trimmed.
for ( int i = 1; i < sq.Length; i++ )
{
	string ss = sq[i];
	p = ss.IndexOf('=');
	if ( p > 0 )
	{
		string a = ss.Substring(0,p).TrimStart();
		string v = ss.Substring(p+1);
		switch ( a )
		{
		case "name": name = v.Trim('"'); break;
		case "charset": charset = v.Trim('"'); break;
		}
	}
}

p = Bytes.IndexOf(b,end2line,0);

if ( p > 0 )
{
	byte[] c = Bytes.SubBytes(b,p+4);
	byte[] dd = Bytes.SubBytes(b,0,p);
	Console.WriteLine( Encoding.ASCII.GetString(dd) );

	switch ( trans )
	{
	case "base64": c = F.FromBase64( Encoding.ASCII.GetString(c) ); break;
	case "7bit":
		c = Encoding.UTF8.GetBytes(Encoding.ASCII.GetString(c));
	break;
	// Quoted-printable text goes to qcontent, while ContentData still receives the undecoded
	// bytes.
	case "quoted-printable": qcontent = DecodeQP( Encoding.ASCII.GetString(c), charset); break;
	}

	if ( name.Length > 0 )
	{
		// Dictionary.Add throws if a second part has the same name, or if a second unnamed part is
		// stored under "content".
		ContentData.Add(name,c);
		attachment += name +";";
	}
	else
	{
		ContentData.Add("content",c);
	}
}
		}

		string DecodeQP(string input, string bodycharset)
		{
			int i = 0;
			List<byte> bytes = new List<byte>();
			while (i < input.Length)
			{
				// A soft break, or an '=' too near the end to hold two hex digits, is dropped.
				if (input[i] == '=' && (i + 2 >= input.Length || input[i + 1] == '\r' && input[i + 2] == '\n'))
				{
					i += 3;
				}
				else if (input[i] == '=')
				{
					var hex = input;
					hex = hex.Substring(i + 1, 2);
					var hexVal = Convert.ToInt32(hex, 16);
					var b = Convert.ToByte(hexVal);
					bytes.Add(b);
					i += 3;
				}
				else
				{
					bytes.Add((byte)input[i]);
					i++;
				}
			}
			if (string.IsNullOrEmpty(bodycharset))
			{
				return Encoding.UTF8.GetString(bytes.ToArray());
			}
			// ISO-2022-JP bytes are decoded with Shift_JIS.
			if (string.Compare(bodycharset, "ISO-2022-JP", true) == 0)
			{
				return Encoding.GetEncoding("Shift_JIS").GetString(bytes.ToArray());
			}
			else
			{
				return Encoding.GetEncoding(bodycharset).GetString(bytes.ToArray());
			}
		}

		string ReadReceived(byte[] b)
		{
int s = Bytes.IndexOf(b,re,0);
if ( s > 0 )
{
	int e = EndLine(b,s+10);
	if ( e > 0 )
	{
		byte[] ss = Bytes.SubBytes(b,s+10,e-s-10);
		string sss = Encoding.UTF8.GetString(ss).Trim();
		return Decode(sss);
	}
}
return "";
		}

		DateTime ReadReceivedDate(byte[] b)
		{
int s = Bytes.IndexOf(b,re,0);
if ( s > 0 )
{
	int e = EndLine(b,s+10);
	if ( e > 0 )
	{
		byte[] ss = Bytes.SubBytes(b,s+10,e-s-10);
		string sss = Encoding.UTF8.GetString(ss).Trim();
		sss = Decode(sss);
		// The date is the text after the first ';' of the first Received header.
		return TestDate( BreakDate(sss) );
	}
}
return DateTime.MinValue;
		}

		string BreakDate(string content)
		{
int s = content.IndexOf(";");
if ( s > 0 )
{
	return content.Substring(s+1).Trim();
}
return "";
		}

		DateTime TestDate(string content)
		{
// Only PDT dates are handled: the text before the first '-' is parsed with " GMT" appended and
// shifted 7 hours; anything else yields DateTime.MinValue.
if ( content.Contains("PDT") )
{
	content = content.Replace("PDT","").Replace("()","").Trim();
	int p = content.IndexOf('-');
	if ( p > 0 )
	{
		string s = content.Substring(0,p);
		string s2 = content.Substring(p+1);

		DateTime dt = DateTime.Parse(s+" GMT").AddHours(7);
		return dt;
	}
}
return DateTime.MinValue;
		}

		/// <summary>
		/// Decode a mail header value
		/// </summary>
		string Decode(string content)
		{
// Only an encoded word starting "=?utf-8?b?" is decoded: its base64 payload lies between index 10
// and the closing "?=", hence length ss.Length-12. Other encoded words are kept as written, and
// text after the first "?=" is decoded recursively.
if ( content.Length > 12 && content.StartsWith("=?")  )
{
	int e = content.IndexOf("?=");
	if ( e > 0 )
	{
		e += 2;
		string ss = content.Substring(0,e);
		string rest = content.Substring(e);

		string qq = ss.Substring(0,10).ToLower();
		if ( qq.StartsWith("=?utf-8?b?") )
		{
			string mm = content.Substring(10,ss.Length-12);
			ss = Encoding.UTF8.GetString(F.FromBase64(mm));
		}
	
		if ( rest.Length > 0 )
		{
			rest =  Decode(rest.TrimStart()); 
		}

		return ss + rest;
	}
}
return content;
		}

		int EndLine(byte[] b,int s)
		{
			// Returns the index of the CRLF ending a header, following folded lines: a CRLF
			// followed by space, tab or '=' continues the search. It returns s when fewer than
			// three bytes remain, and -1 when no CRLF is found.
			if ( s + 2 >= b.Length ) return s;
			int p = Bytes.IndexOf(b,endline,s );
if ( p > 0 && p + 1 < b.Length )
{
	if ( p + 2 == b.Length ) return p;
	if ( (char)b[p+2+0] == ' ' || (char)b[p+2+0] == '='
	|| (char)b[p+2+0] == '\t'
	)
	{
		return EndLine(b,p+3);
	}
	else
		return p;
}

return -1;
		}
		#endregion
	}
}
