/*
 * Keeps a text file as a list of records, one per CR LF terminated line, with StartAt holding the
 * byte offset where each line begins. The constructor resolves the path, opens or creates the file
 * and runs Scan to build the offsets. Add appends a record and extends the offsets, while Update
 * and ClearAt overwrite a line in place with text no longer than before, so every later offset
 * stays valid. Encode escapes line breaks, backslashes and out-of-range characters so a record
 * never spans lines, and Get, GetFrom and GetAll undo that through Decode. All access goes through
 * one shared stream, which Open reuses while Status is "Write" and Close releases.
 */
using System;
using System.Data;
using System.Text;
using System.IO;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Globalization;

namespace Calnodex.Data
{
    public class AData
    {
        /// <summary>
        /// Shared by every method; Close sets it to null, so the next Open builds a new stream.
        /// </summary>
        FileStream fs;
        public string Status { get { return _Status; } }
        private string _Status = "";
        private string _FileName = "";
        BinaryReader br;
        BinaryWriter bw;
        /// <summary>
        /// Byte length of the file as last measured; Scan, GetBase and the bulk reads stop at it,
        /// so each write that grows the file must refresh it.
        /// </summary>
        int fileLength;
        public List<int> StartAt = new List<int>();

        public AData(string fileName)
        {
            _FileName = Calnodex.Cache.ToFullFileName(fileName);
            Inial(_FileName);
            Scan();
        }

        private void Open()
        {
            // While Status is "Write" the reader and writer already exist, so repeated calls do
            // nothing; reads leave the stream open this way and the next write reuses it.
            if (_Status != "Write")
            {
                if (fs == null)
                {
                    fs = new FileStream(_FileName, FileMode.OpenOrCreate, FileAccess.ReadWrite);
                }
                br = new BinaryReader(fs);
                bw = new BinaryWriter(fs);
                _Status = "Write";
            }
        }

        /// <summary>
        /// FileMode.Create starts an empty file; Inial uses this only when no file exists.
        /// </summary>
        private void OpenCreate()
        {
            if (fs == null)
            {
                fs = new FileStream(_FileName, FileMode.Create, FileAccess.ReadWrite);
            }
            br = new BinaryReader(fs);
            bw = new BinaryWriter(fs);
            _Status = "Write";
        }


        /// <summary>
        /// Releases the file handle and clears Status; Add, Update, ClearAt and ClearAll call it so
        /// the file is not held open after a write.
        /// </summary>
        private void Close()
        {
            br.Close();
            if (bw != null) bw.Close();
            if (fs != null) fs.Close();
            fs = null;
            _Status = "";
        }

        // initial
        private void Inial(string fileName)
        {
            _FileName = fileName;
            // Either branch leaves the stream open and fileLength set; a newly created file has
            // length 0.
            if (File.Exists(_FileName))
            {
                Open();
                fileLength = (int)br.BaseStream.Length;
                return;
            }
            else
            {
                // create new one
                OpenCreate();
                fileLength = (int)fs.Length;
            }
        }

        /// <summary>
        /// Rebuilds StartAt by reading every byte as a char, which lines up because Encode keeps
        /// records to single-byte text. Example: "ab\r\ncd\r\n" (length 8) adds 4 and 8 after the
        /// two line feeds, then drops 8 because no record starts at the end, leaving [0, 4].
        /// </summary>
        private void Scan()
        {
            Open();
            br.BaseStream.Seek(0, SeekOrigin.Begin);
            StartAt.Clear();
            // Offset 0 is always present, so an empty file counts one slot, which the first Add
            // fills without adding an offset.
            StartAt.Add(0);
            
            if (fileLength == 0) return;

            for (int i = 0; i < fileLength; i++)
            {
                char c = br.ReadChar();

                if (c == '\n')
                {
                    StartAt.Add(i + 1);
                }
            }

            // A trailing line feed would otherwise add a start at end of file with no record
            // behind it.
            if (StartAt[StartAt.Count-1] == fileLength)
                StartAt.RemoveAt(StartAt.Count-1);
        }


        // add
        public int Add(string content)
        {
            // Escaping first guarantees the record holds no CR or LF of its own, which the line
            // scan depends on.
            content = Encode(content);

            Open();

            bw.Seek(0, SeekOrigin.End);
            
            // The first record reuses the preset offset 0; later ones record where the append
            // begins.
            if (fileLength > 0)
            {
                StartAt.Add((int)bw.BaseStream.Position);
            }
            
            // Each record ends with CR LF; GetBase stops at either one, and Scan counts the LF.
            bw.Write(Encoding.ASCII.GetBytes(content));
            bw.Write((byte) 13);
            bw.Write((byte) 10);
            fileLength = (int)fs.Length;
            Close();
            // Index of the new record, e.g. 2 after appending to a file that held two records.
            return StartAt.Count - 1;
        }

        // count
        public int Count()
        {
            return (StartAt.Count);
        }

        // get
        public string GetBase(int index)
        {
            Open();

            // Negative indexes count from the end: -1 becomes the last record.
            if (index < 0) index += Count();
            
            if (index >= 0 && index < StartAt.Count)
            {
                int at = StartAt[index];

                br.BaseStream.Seek(at, SeekOrigin.Begin);
                char c = at < fileLength ? br.ReadChar() : '\n';
                string s = "";
                // Reads up to the first CR or LF and returns the stored text still escaped; Get
                // decodes it.
                while (at < fileLength && c != '\r' && c != '\n')
                {
                    s = s + c;
                    c = ++at < fileLength ? br.ReadChar() : '\n';
                }
                return s;
            }

            // Out-of-range indexes give an empty string.
            return "";
        }

        public string Get(int index)
        {
            string s = GetBase(index);

            return (Decode(s));
        }

        // get some from
        public string GetFrom(int index)
        {
            Open();

            if (index < 0) index += Count();

            if (index >= 0 && index < StartAt.Count)
            {
                int at = StartAt[index];

                br.BaseStream.Seek(at, SeekOrigin.Begin);

                // Reads from this record's start to end of file, so the result holds this record
                // and all later ones, with their CR LF separators passed through Decode unchanged.
                byte[] buffer = new byte[fileLength - at];
                br.BaseStream.Read(buffer, 0, buffer.Length);
                string s = Encoding.ASCII.GetString(buffer);

                return (Decode(s));
            }
            return "";
        }

        // get All
        public string GetAll()
        {
            Open();

            br.BaseStream.Seek(0, SeekOrigin.Begin);

            // Decodes the whole file at once, so the raw CR LF between records stays in the
            // result.
            byte[] buffer = new byte[fileLength];
            br.BaseStream.Read(buffer, 0, fileLength);
            string s = Encoding.ASCII.GetString(buffer);

            return (Decode(s));
        }


        // update
        public bool Update(int index, string content)
        {
            if (index < 0) index += Count();
            if (index < 0 || index >= StartAt.Count) return false;
            string ss = GetBase(index);
            content = Encode(content);
            // Only an encoded value no longer than the stored one fits in place; padding with
            // spaces keeps the line length, so StartAt offsets stay correct. Example: stored
            // "hello" and new "hi" writes "hi   ", and Get then returns those trailing spaces. A
            // longer value returns false and changes nothing.
            if (ss.Length >= content.Length)
            {
                content = content.PadRight(ss.Length, ' ');

                Open();
                bw.Seek(StartAt[index], SeekOrigin.Begin);
                bw.Write(Encoding.ASCII.GetBytes(content));
                Close();
                return true;
            }
            
            return false;
        }

        // Clear
        public bool ClearAt(int index)
        {
            if (index < 0) index += Count();
            if (index < 0 || index >= StartAt.Count) return false;
            string ss = GetBase(index);
            // Blanks the record with spaces of the same length instead of removing it, so Count
            // and later indexes are unchanged.
            string content = "".PadRight(ss.Length, ' ');
            Open();
            bw.Seek(StartAt[index], SeekOrigin.Begin);
            bw.Write(Encoding.ASCII.GetBytes(content));
            
            Close();
            return true;
        }

        // Clear
        public bool ClearAll()
        {
            // The handle must be released before the file can be deleted; Inial then creates an
            // empty file and Scan resets StartAt to [0]. If the file is already gone, nothing is
            // recreated.
            Close();
            if (System.IO.File.Exists(_FileName))
            {
                System.IO.File.Delete(_FileName);
                Inial(_FileName);
                Scan();
            }

            return true;
        }

        string Encode(string content)
        {
            StringBuilder s = new StringBuilder();
            for (int i = 0; i < content.Length; i++)
            {
                // Escape "\r"
                if (content[i] == '\r')
                {
                    s.Append("\\r");
                }
                else
                {
                    // Escape "\n"
                    if (content[i] == '\n')
                    {
                        s.Append("\\n");
                    }
                    else
                    {
                        // Escape "\"
                        if (content[i] == '\\')
                        {
                            // Doubling the backslash lets Decode tell a literal backslash from the
                            // start of an escape.
                            s.Append("\\\\");
                        }
                        else
                        {
                            // Escape unicode
                            if (content[i] > 127 || content[i] < 0x0E)
                            {
                                s.Append("\\u" + ((int)content[i]).ToString("X").PadLeft(4, '0'));
                            }
                            else
                            {
                                s.Append(content[i]);
                            }
                        }
                    }
                }
            }

            return s.ToString();
        }

        string Decode(string content)
        {
            StringBuilder s = new StringBuilder();
            for (int i = 0; i < content.Length; i++)
            {
                // Decode Escape
                if (content[i] == '\\')
                {
                    // With fewer than four chars after the backslash, only the two-char escapes in
                    // the else branch are tried.
                    if (i < content.Length - 4)
                    {
                        if (content[i + 1] == 'u')
                        {
                            string us = content.Substring(i + 2, 4);
                            int t = Int32.Parse(us, NumberStyles.HexNumber);
                            s.Append((char)t);
                            // Skips the u and the four digits; the loop's own increment passes the
                            // last one.
                            i += 5;
                        }
                        else
                        {
                            if (content[i + 1] == 'r')
                            {
                                s.Append('\r');
                                i++;
                            } else
                                if (content[i + 1] == 'n')
                                {
                                    s.Append('\n');
                                    i++;
                                }
                                else
                                    if (content[i + 1] == '\\')
                                    {
                                        s.Append('\\');
                                        i++;
                                    }
                        }
                    }
                    else
                    {
                        if (i < content.Length - 1 && content[i + 1] == 'n')
                        {
                            s.Append('\n');
                            i++;
                        }
                        else
                            if (i < content.Length - 1 && content[i + 1] == '\\')
                            {
                                s.Append('\\');
                                i++;
                            }
                            else
                                if (i < content.Length - 1 && content[i + 1] == 'r')
                                {
                                    s.Append('\r');
                                    i++;
                                }
                    }
                }
                else
                {
                    s.Append(content[i]);
                }
            }

            return s.ToString();
        }
    }
}
