/*
 * Reads the same chunked delimited files, but also turns each body line into an Obj, numbered from
 * 1, whose fields are set under the header names. It adds each Obj to Data, which the caller must
 * assign before loading. Fields are split by a quote-aware Split, and both header and body are
 * decoded with fencoding. ReadHead leaves Index on the newline before the body. The ReadBody
 * variants then read chunks cut back to their last newline byte, and ReadBody reports progress
 * through F.PercentBar for files larger than the buffer. Only the column-filtered Load adds rows
 * to Rows, and Finish may replace Data with Data.Auto().
 */
using System;
using System.Text;
using System.Threading;
using System.Collections.Generic;
using System.IO;

namespace Calnodex
{
	public class CsvO
	{
		
		public List<string> Head = new List<string>();
		public List<Type> DataType = new List<Type>();
		
		public char Sep = ',';
		public char SepLn = '\n';
		public StringComparison Comparison = StringComparison.Ordinal;
		/// <summary>
		/// Set only by LoadSynAll. While it is true, the last chunk of each ReadBody variant sets
		/// Done and calls Finish.
		/// </summary>
		public bool Syn;
		public bool Done;
		
		/// <summary>
		/// Byte offset of the next chunk read. Between chunks it sits on a newline byte, which
		/// starts the next chunk's text.
		/// </summary>
		private long Index;
		private Thread thread;
		private FileStream _fs;
		public List<object[]> Rows = new List<object[]>();
		/// <summary>
		/// Scratch buffer shared by every chunk read. Its length also sets the size limit that
		/// LoadSynAll and the progress bar check.
		/// </summary>
		private byte[] buffer = new byte[1000000];
		private DateTime begin = DateTime.Now;
		
		/// <summary>
		/// Because chunks are cut at newline bytes, and a newline byte never appears inside a
		/// multi-byte UTF-8 sequence, no character is split across two chunks.
		/// </summary>
		private Encoding fencoding = Encoding.UTF8;
		
		/// <summary>
		/// Must be assigned before loading: HeadLine sets its Names and ToLine adds each row to it.
		/// </summary>
		public Objs Data;
		/// <summary>
		/// Id for the next Obj. It starts at 1, rises once per line passed to ToLine, and is never
		/// reset between loads.
		/// </summary>
		private int ii = 1;
		private StringBuilder sb = new StringBuilder();
		/// <summary>
		/// Last percentage sent to F.PercentBar, so the bar is updated only when the rounded value
		/// changes.
		/// </summary>
		private int per;
		
		public void Open(FileStream fs)
		{
			_fs = fs;
		}
		private void HeadLine(string line) {
			Head.AddRange(line.Split(Sep));
			for(int i = 0; i < Head.Count; i++) {
				// Removes a byte-order mark and replaces spaces with underscores, so a header
				// "unit price" becomes the field name unit_price.
				Head[i] = Head[i].TrimStart('\uFEFF').Replace(' ','_');
			}
			// Data.Names refers to the same list as Head, so a later Head.Clear and reload also
			// change Data's names.
			Data.Names = Head;
			DataType.Clear();
			foreach(string o in Head) {
				DataType.Add(typeof(string));
			}
		}
		private object[] ToLine(string line) {
			string[] tks = Split(line, Sep);
			Obj obj = new Obj(ii.ToString());
			// Tokens beyond the header count are not set on the Obj, but they are still returned
			// in the array.
			int total = Math.Min(tks.Length,Head.Count);
			for(int i = 0; i < total; i ++) {
				obj.Set(Head[i],tks[i]);
			}
			Data.Add(obj);
			ii++;
			return Array.ConvertAll<string, object>(tks, t => t);
		}
		
		/// <summary>
		/// A quote toggles flag b, which marks being outside quotes, and the quote itself is not
		/// kept; separators split only while b is true. For example, "a""b",c gives a"b and c. A
		/// token whose kept text starts with a quote loses its first and last characters.
		/// </summary>
		private string[] Split(string content, char Sep) {
			sb = new StringBuilder();
			bool b = true;
			List<string> toks = new List<string>();
			for(int i = 0; i < content.Length;i++) {
				char c = content[i];
				if(c == '"') {
					if(b && i > 0 && content[i - 1] == '"') sb.Append(c);	// "" inside quotes is one quote
					b = !b;
				} else {
					if( b && c == Sep) {
						string o = sb.ToString();
						if(o.Length > 0 && o[0] == '"')
							toks.Add(o.Substring(1,o.Length-2));
						else
							toks.Add(o);
						sb = new StringBuilder();
					} else {
						sb.Append(c);
					}
				}
			}
			// The last token is added as-is, without the leading-quote trimming.
			toks.Add(sb.ToString());
			return toks.ToArray();
		}
		
		public void LoadAll() {
			begin = DateTime.Now;
			ReadHead();
			ReadBody();
			DateTime end = DateTime.Now;
			Console.WriteLine("Time for read " + end.Subtract(begin).TotalSeconds + " total rows = " + Rows.Count);
		}
		
		public void LoadSynAll() {
			begin = DateTime.Now;
			Syn = true;
			Done = false;
			ReadHead();
			// A file shorter than the buffer is read in one call on the calling thread. Otherwise
			// the first chunk is read here and the rest on a new thread.
			if(_fs.Length < buffer.Length) {
				ReadBody();
			} else {
				ReadBody0();
				thread = new Thread(ThreadReadBody);
				thread.Start();
			}
		}
		
		/// <summary>
		/// Running count and total shared with ParserRowsSum and reset by each CalSum.
		/// </summary>
		private decimal dd;
		private int cc;
		/// <summary>
		/// Streams the body and returns a text summary; no Obj is created and Data is not changed.
		/// </summary>
		public object CalSum(string sumColumn) {
			begin = DateTime.Now;
			ReadHead();
			int ic = IndexOfColumn(sumColumn);
			dd = 0;
			cc = 0;
			ReadBodySum(ic);
			return "Total rows = " + cc + " Sum " + sumColumn + " = " + dd;
		}
		
		public object CalSum(string sumColumn, string column, string contain) {
			begin = DateTime.Now;
			ReadHead();
			int ic0 = IndexOfColumn(sumColumn);
			int ic = IndexOfColumn(column);
			dd = 0;
			cc = 0;
			ReadBodySum(ic0, ic, contain);
			return "Total rows = " + cc + " Sum " + sumColumn + " = " + dd;
		}
		
		/// <summary>
		/// The text is matched against the whole raw line, so a hit in any column adds the line to
		/// Data.
		/// </summary>
		public void Load(string contain) {
			begin = DateTime.Now;
			ReadHead();
			ReadBody(contain);
			DateTime end = DateTime.Now;
			Console.WriteLine("Time for read " + end.Subtract(begin).TotalSeconds + " total rows = " + Rows.Count);
		}
		
		public void Load(string column, string contain) {
			begin = DateTime.Now;
			ReadHead();
			int ic = IndexOfColumn(column);
			if(ic >= 0)
				ReadBody(ic, contain);
			DateTime end = DateTime.Now;
			Console.WriteLine("Time for read " + end.Subtract(begin).TotalSeconds + " total rows = " + Rows.Count);
		}
		
		/// <summary>
		/// Rows go into Data through ToLine; this overload does not add them to Rows.
		/// </summary>
		private void ParserRows(string text) {
			string[] ss = text.Split(SepLn);
			for(int i = 1; i < ss.Length; i++) {
				string line = ss[i].TrimEnd();
				if(line.Length > 0) {
					ToLine(line);
				}
			}
		}
		
		private void ParserRows(string text, string contain) {
			string[] ss = text.Split(SepLn);
			for(int i = 1; i < ss.Length; i++) {
				string line = ss[i].TrimEnd();
				if(line.Length > 0 && line.IndexOf(contain,Comparison) >= 0) {
					ToLine(line);
				}
			}
		}
		
		private void ParserRows(string text, int columnIndex, string contain) {
			string[] ss = text.Split(SepLn);
			for(int i = 1; i < ss.Length; i++) {
				string line = ss[i].TrimEnd();
				if(line.Length > 0) {
					// ToLine has already added this line to Data before the filter runs; only
					// matching lines are also added to Rows.
					object[] row = ToLine(line);
					if(columnIndex < row.Length && row[columnIndex].ToString().IndexOf(contain,Comparison) >= 0)
						Rows.Add(row);
				}
			}
		}
		
		private void ParserRowsSum(string text, int columnIndex) {
			string[] ss = text.Split(SepLn);
			for(int i = 1; i < ss.Length; i++) {
				string line = ss[i].TrimEnd();
				if(line.Length > 0) {
					// Uses the plain String.Split, not the quote-aware Split, so a separator
					// inside quotes still cuts the field.
					string[] row = line.Split(Sep);
					cc++;
					if(columnIndex < row.Length){
						string s = row[columnIndex];
						dd += F.StringToDecimal(s);
						
					}
				}
			}
		}
		private void ParserRowsSum(string text, int columnSumIndex, int columnIndex, string contain) {
			string[] ss = text.Split(SepLn);
			for(int i = 1; i < ss.Length; i++) {
				string line = ss[i].TrimEnd();
				if(line.Length > 0) {
					string[] row = line.Split(Sep);
					if(columnIndex < row.Length && row[columnIndex].ToString().IndexOf(contain,Comparison) >= 0) {
						cc++;
						if(columnSumIndex < row.Length){
							string s = row[columnSumIndex];
							dd += F.StringToDecimal(s);
						}
					}
				}
			}
		}
		
		/// <summary>
		/// Same header scan as the row loader, but decoded with fencoding. The byte-order mark is
		/// removed later, in HeadLine.
		/// </summary>
		private void ReadHead() {
			_fs.Seek(0, SeekOrigin.Begin);
			int l = (int)Math.Min(4000, _fs.Length);
			byte[] b = new byte[l];
			_fs.Read(b, 0, l);
			int p = 0;
			while (p < l && !(b[p] == 10 || b[p] == 13))	// for read try on \n or \r mark
				p++;
			
			string line = fencoding.GetString(b, 0, p).TrimEnd();
			Head.Clear();
			if(line.IndexOf(',') == -1) {
				if(line.IndexOf(';') >= 0) {
					this.Sep = ';';
				} else if (line.IndexOf('\t') >= 0) {
					this.Sep = '\t';
				}
			}
			HeadLine(line);
			
			while (p < l && (b[p] == 10 || b[p] == 13))	// for read try on \n or \r mark
				p++;
			
			// Leaves Index on the header's last newline byte, where the first body chunk starts.
			Index = p - 1;
		}
		
		/// <summary>
		/// Reads one chunk. Done becomes true only when this chunk reaches the end of the file.
		/// </summary>
		private void ReadBody0() {
			_fs.Seek(Index, SeekOrigin.Begin);
			int l = (int)Math.Min(buffer.Length, _fs.Length - _fs.Position);
			_fs.Read(buffer, 0, l);
			
			if(Index + l < _fs.Length) {
				int p = l - 1;
				while(p > 0 && !(buffer[p] == 10 || buffer[p] == 13))	// for read try on \n or \r mark
					p--;
				Index += p;
				string bb = fencoding.GetString(buffer,0,p+1).TrimEnd();
				ParserRows(bb);
				bb = null;
				Done = false;
			} else {
				string bb = fencoding.GetString(buffer,0,l);
				ParserRows(bb);
				bb = null;
				Done = true;
				Finish();
			}
		}
		
		/// <summary>
		/// Calls itself once per full chunk, and on files larger than the buffer reports the share
		/// read so far.
		/// </summary>
		private void ReadBody() {
			_fs.Seek(Index, SeekOrigin.Begin);
			int l = (int)Math.Min(buffer.Length, _fs.Length - _fs.Position);
			_fs.Read(buffer, 0, l);
			
			if(Index + l < _fs.Length) {
				int p = l - 1;
				while(p > 0 && !(buffer[p] == 10 || buffer[p] == 13))	// for read try on \n or \r mark
					p--;
				Index += p;
				string bb = fencoding.GetString(buffer,0,p+1).TrimEnd();
				ParserRows(bb);
				bb = null;
				
				if(_fs.Length > buffer.Length) {
					// For example, Index 2,500,000 in a 10,000,000-byte file rounds to 25.
					int per = (int)Math.Round((Index*100.0)/_fs.Length);
					if(per != this.per) {
						this.per = per;
						F.PercentBar("csv",this.per);
					}
				}
				
				ReadBody();
			} else {
				string bb = fencoding.GetString(buffer,0,l);
				ParserRows(bb);
				bb = null;
				if(Syn) {
					Done = true;
					// The final 100 is sent only in Syn mode and only for files larger than the
					// buffer.
					if(_fs.Length > buffer.Length)
						F.PercentBar("csv",100);
					Finish();
				}
			}
		}
		
		/// <summary>
		/// Same chunk walk, adding into cc and dd without creating Obj rows.
		/// </summary>
		private void ReadBodySum(int columnSumIndex) {
			_fs.Seek(Index, SeekOrigin.Begin);
			int l = (int)Math.Min(buffer.Length, _fs.Length - _fs.Position);
			_fs.Read(buffer, 0, l);
			
			if(Index + l < _fs.Length) {
				int p = l - 1;
				while(p > 0 && !(buffer[p] == 10 || buffer[p] == 13))	// for read try on \n or \r mark
					p--;
				Index += p;
				string bb = fencoding.GetString(buffer,0,p+1).TrimEnd();
				ParserRowsSum(bb, columnSumIndex);
				bb = null;
				ReadBodySum(columnSumIndex);
			} else {
				string bb = fencoding.GetString(buffer,0,l);
				ParserRowsSum(bb, columnSumIndex);
				bb = null;
				if(Syn) {
					Done = true;
					Finish();
				}
			}
		}
		private void ReadBodySum(int columnSumIndex, int columnIndex, string contain) {
			_fs.Seek(Index, SeekOrigin.Begin);
			int l = (int)Math.Min(buffer.Length, _fs.Length - _fs.Position);
			_fs.Read(buffer, 0, l);
			
			if(Index + l < _fs.Length) {
				int p = l - 1;
				while(p > 0 && !(buffer[p] == 10 || buffer[p] == 13))	// for read try on \n or \r mark
					p--;
				Index += p;
				string bb = fencoding.GetString(buffer,0,p+1).TrimEnd();
				ParserRowsSum(bb, columnSumIndex, columnIndex, contain);
				bb = null;
				ReadBodySum(columnSumIndex, columnIndex, contain);
			} else {
				string bb = fencoding.GetString(buffer,0,l);
				ParserRowsSum(bb, columnSumIndex, columnIndex, contain);
				bb = null;
				if(Syn) {
					Done = true;
					Finish();
				}
			}
		}
		
		private void ReadBody(string contain) {
			_fs.Seek(Index, SeekOrigin.Begin);
			int l = (int)Math.Min(buffer.Length, _fs.Length - _fs.Position);
			_fs.Read(buffer, 0, l);
			
			if(Index + l < _fs.Length) {
				int p = l - 1;
				while(p > 0 && !(buffer[p] == 10 || buffer[p] == 13))	// for read try on \n or \r mark
					p--;
				Index += p;
				string bb = fencoding.GetString(buffer,0,p+1).TrimEnd();
				ParserRows(bb, contain);
				bb = null;
				ReadBody(contain);
			} else {
				string bb = fencoding.GetString(buffer,0,l);
				ParserRows(bb, contain);
				bb = null;
				if(Syn) {
					Done = true;
					Finish();
				}
			}
		}
		
		private void ReadBody(int columnIndex, string contain) {
			_fs.Seek(Index, SeekOrigin.Begin);
			int l = (int)Math.Min(buffer.Length, _fs.Length - _fs.Position);
			_fs.Read(buffer, 0, l);
			
			if(Index + l < _fs.Length) {
				int p = l - 1;
				while(p > 0 && !(buffer[p] == 10 || buffer[p] == 13))	// for read try on \n or \r mark
					p--;
				Index += p;
				string bb = fencoding.GetString(buffer,0,p+1).TrimEnd();
				ParserRows(bb, columnIndex, contain);
				bb = null;
				ReadBody(columnIndex, contain);
			} else {
				string bb = fencoding.GetString(buffer,0,l);
				ParserRows(bb, columnIndex, contain);
				bb = null;
				if(Syn) {
					Done = true;
					Finish();
				}
			}
		}
		
		/// <summary>
		/// Continues from the Index that ReadBody0 left behind.
		/// </summary>
		private void ThreadReadBody() {
			ReadBody();
		}
		
		/// <summary>
		/// A header name is checked first, then numeric text is used as an index. A failed TryParse
		/// leaves 0, so ix is reset to -1.
		/// </summary>
		public int IndexOfColumn(string columnName) {
			int ix = Head.IndexOf(columnName);
			if(ix == -1 && !int.TryParse(columnName, out ix))
				ix = -1;
			return ix;
		}
		
		/// <summary>
		/// Works on Rows, which in this class only Load(column, contain) fills. Non-empty string
		/// cells become decimals in place.
		/// </summary>
		private void CastDecimal(string columnName) {
			int columnIndex = IndexOfColumn(columnName);
			if(columnIndex >= 0) {
				foreach(object[] part in Rows) {
					object o = part[columnIndex];
					if(o is string) {
						string s = o as string;
						if(s.Length > 0) {
							part[columnIndex] = F.StringToDecimal(s);
						}
					}
				}
				DataType[columnIndex] = typeof(decimal);
			}
		}
		
		private void CastLong(string columnName) {
			int columnIndex = IndexOfColumn(columnName);
			if(columnIndex >= 0) {
				foreach(object[] part in Rows) {
					object o = part[columnIndex];
					if(o is string) {
						string s = o as string;
						if(s.Length > 0) {
							long ll = 0;
							if(Int64.TryParse(s, out ll)) {
								part[columnIndex] = ll;
							}
						}
					}
				}
				DataType[columnIndex] = typeof(long);
			}
		}
		
		/// <summary>
		/// Sums over Rows, not Data. The first call on a string column converts it to decimal
		/// permanently. A missing column or an unhandled type gives a boxed int 0.
		/// </summary>
		public object Sum(string columnName) {
			int columnIndex = IndexOfColumn(columnName);
			if(columnIndex == -1)
				return 0;
			if(DataType[columnIndex] == typeof(string))
				CastDecimal(columnName);
			if(DataType[columnIndex] == typeof(decimal)) {
				decimal dd = 0.0M;
				foreach(object[] part in Rows) {
					object o = part[columnIndex];
					if(o is decimal)
						dd += (decimal)o;
				}
				return dd;
			}
			if(DataType[columnIndex] == typeof(long)) {
				long ll = 0;
				foreach(object[] part in Rows) {
					object o = part[columnIndex];
					if(o is long)
						ll += (long)o;
				}
				return ll;
			}
			// non managed
			return 0;
		}
		
		public void Finish() {
			
			DateTime now = DateTime.Now;
			// Data is replaced only when its Source is set, and the printed count comes from Data
			// rather than Rows.
			if(Data.Source != null)
				Data = Data.Auto();

			
			Console.WriteLine("Time for read " + now.Subtract(begin).TotalSeconds + " total rows = " + Data.Count);
		}
		
		/// <summary>
		/// Writes Head and Rows, not Data. Each trailing separator is trimmed and the last row has
		/// no SepLn.
		/// </summary>
		public void Export(string filename) {
			ObjIO f = Cache.GetFile(filename);
			f.OpenCreate();
			try {
			string s = "";
			foreach(string ss in Head) {
				s += ss + Sep;
			}
			s = s.TrimEnd(Sep) + SepLn;
			byte[] b = Encoding.UTF8.GetBytes(s);
			f.AppendByte(b,0, b.Length);
			int iLast = Rows.Count - 1;
			for(int i = 0; i < iLast; i++) {
				object[] ss = Rows[i];
				s = "";
				foreach(object sss in ss) {
					s = s + sss + Sep;
				}
				s = s.TrimEnd(Sep) + SepLn;
				b = Encoding.UTF8.GetBytes(s);
				f.AppendByte(b,0, b.Length);
			}
			if(iLast >= 0) {
			object[] sLast = Rows[iLast];
			s = "";
			foreach(object sss in sLast) {
				s = s + sss + Sep;
			}
			s = s.TrimEnd(Sep);
			b = Encoding.UTF8.GetBytes(s);
			f.AppendByte(b,0, b.Length);
			}
			} finally {
			f.Close();
			}
		}
	}
}
