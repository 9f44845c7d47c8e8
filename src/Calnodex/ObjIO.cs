/*
 * Reads and writes one file on disk and keeps an in-memory Objs model of it. Reads go through
 * Open, which opens a read-only shared stream and compares the recorded length and last-write time
 * with the disk; a change made outside raises Change with "outside" and drops the Cache.FilePools
 * entry, and ReadAllByte serves whole-file bytes from that pool while the length still matches.
 * For names F.IsTataExtention accepts, ScanTata parses the text into top-level records and stores
 * each record's byte offset and length in Map, so Save, Update and DeleteObj can rewrite or blank
 * single records in place, while JSON and CSV files are rewritten whole. The fmode field tracks
 * which stream is open, and most writers call OpenAndWrite or OpenCreate first and Close after.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.CompilerServices;

namespace Calnodex {
    /// <summary>
    /// Signature of the Change event: the sender is the ObjIO, and args is the string "outside"
    /// when the file changed on disk since the last recorded state, or "inside" after WriteAllByte.
    /// </summary>
    public delegate void SenderHandle(Object sender, Object args);
    /// <summary>
    /// Each instance is bound to the one path in FileName; its stream, position map, parsed Data
    /// and change baseline all refer to that path, and instances share state only through
    /// Cache.FilePools, which is keyed by the path.
    /// </summary>
    public class ObjIO {

        /// <summary>
        /// Handlers are combined into ih, and both accessors are synchronized on the instance, so
        /// adding and removing from several threads does not lose a handler.
        /// </summary>
        public event SenderHandle Change {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add {
                ih += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove {
                ih -= value;
            }
        }
        /// <summary>
        /// Holds the message of the last CSV or JSON load error; LoadData clears it at the start of
        /// each call.
        /// </summary>
        public string Error { get { return _Error; } }

        /// <summary>
        /// Status text: "NotExists" or "NotExist" for a missing path, depending on which method
        /// found it missing, "Folder" for a directory, "Write" after OpenCreate, and empty after
        /// Close.
        /// </summary>
        public string ST { get { return _Status; } }

        /// <summary>
        /// Stays -1 until the file has been opened or read once; after that it is the byte length
        /// last seen, which ReadAllByte and CheckChanged use as the baseline for change checks.
        /// </summary>
        public long Length { get { return _Length; } }

        /// <summary>
        /// The getter loads lazily: the first read calls LoadData, which picks a parser by file
        /// name; assigning null makes the next read load again.
        /// </summary>
        public Objs Data {
            get {
                if (_Data == null) {
                    LoadData();
                }
                return _Data;
            }
            set {
                _Data = value;
            }
        }
        /// <summary>
        /// fi is set only by Open, OpenAndWrite, IsExists, IsChange and similar calls, so an
        /// instance that never touched the file reports an empty name.
        /// </summary>
        public string Name {
            get {
                if (fi != null) {
                    return fi.Name;
                }
                return "";
            }
        }

        public bool AutoSave {
            get {
                return _AutoSave;
            }
            set {
               _AutoSave=value;
            }
        }
        /// <summary>
        /// Decodes the whole file by its byte-order mark and records the mark in HeaderByte so
        /// SetText can write it back. FF FE followed by 0 is read as UTF-32 with a 4-byte header,
        /// FF FE otherwise as UTF-16 with a 2-byte header, and EF BB BF as UTF-8 with 3 bytes.
        /// Files of three bytes or fewer, or without a mark, are decoded as UTF-8, and HeaderByte
        /// keeps its earlier value.
        /// </summary>
        public string Text() {            
            buffer = ReadAllByte();
            // ReadAllByte returns null when the file can't be opened or read, which gives an empty
            // string here.
            if (buffer == null) { return ""; }
            if (buffer.Length > 2) {
                if (buffer[0] == 0xFF && buffer[1] == 0xFE) {
                    if (buffer[2] == 0) {
                        HeaderByte = Bytes.SubBytes(buffer, 0, 4);
                        return Encoding.UTF32.GetString(Bytes.SubBytes(buffer, 4));
                    } else {
                        HeaderByte = Bytes.SubBytes(buffer, 0, 2);
                        return Encoding.Unicode.GetString(Bytes.SubBytes(buffer, 2));
                    }
                } else if (buffer[0] == 239 && buffer[1] == 187 && buffer[2] == 191) {
                    HeaderByte = Bytes.SubBytes(buffer, 0, 3);
                    return Encoding.UTF8.GetString(Bytes.SubBytes(buffer, 3));
                }
            }
            return Encoding.UTF8.GetString(buffer);
        }
        /// <summary>
        /// Unlike Text, no mark is detected, and any byte above 127 decodes to a question mark
        /// under the ASCII decoder.
        /// </summary>
        public string TextASCII() {
            return Encoding.ASCII.GetString(ReadAllByte());
        }
        /// <summary>
        /// Builds a hex dump with two uppercase digits per byte and ten bytes to a line. For 12
        /// bytes the result is one line of ten pairs, a CRLF, and then a line of two pairs, with
        /// trailing spaces trimmed.
        /// </summary>
        public string TextHex() {

            string r = "";
            byte[] bs = ReadAllByte();
            int c = 0;
            foreach (byte b in bs) {
                r = r + String.Format("{0:X2}", b) + " ";
                if (c % 10 == 9) {
                    r = r.TrimEnd();
                    r += "\r\n";
                }
                c++;
            }
            return r.TrimEnd();
        }

        /// <summary>
        /// Read fresh from the file system on each access. A file that exists but can't be queried
        /// reports the current time, and a path that is neither a file nor a folder reports
        /// DateTime.MinValue.
        /// </summary>
        public DateTime LastModify {
            get {
                if (File.Exists(FileName)) {
                    DateTime d;
                    try {
                        d = File.GetLastWriteTime(FileName);
                    } catch {
                        d = DateTime.Now;
                    }
                    return d;
                } else if (Directory.Exists(FileName)) {
                    return Directory.GetLastWriteTime(FileName);
                } else {
                    return DateTime.MinValue;
                }
            }
        }
        /// <summary>
        /// Maps each top-level record ID to the byte offset and byte length of its text in the
        /// file. ScanTata fills it, and Update, UpdateTi and DeleteObj keep it current, so records
        /// can be rewritten without reparsing the file.
        /// </summary>
        private Dictionary<string, PointerM> Map = new Dictionary<string, PointerM>();
        public FileStream fs;
        public bool IsModify;
        private FileInfo fi;
        private byte[] buffer;
        private FileMode fm = FileMode.Open;
        /// <summary>
        /// Methods that need a different stream mode close the current stream and reset this to 0
        /// before opening; Close also resets it.
        /// </summary>
        public int fmode;
        /// <summary>
        /// Names of the fmode values: 0 closed, 1 open to read, 2 open to write, 3 created.
        /// </summary>
        public static class FMode {
            public const int Close = 0;
        }
        public bool Streaming;
        /// <summary>
        /// 用来判断是否设置了自动存储的开关
        /// </summary>
        public bool CheckAuto;
        /// <summary>
        /// Minimum byte width a record gets when Update appends it at the end of the file, so it
        /// has room to grow before it must move again.
        /// </summary>
        public int BlockSize = 248;
        /// <summary>
        /// IDs queued by RemoveObj and RemoveObjs; Save blanks them in the file, takes them out of
        /// Data and then empties the list.
        /// </summary>
        private List<string> RemoveKeys = new List<string>();
        private string _Error = "";
        private string _Status = "";
        private long _Length = -1;

        private SenderHandle ih;
        private Objs _Data;
        public Obj Value = new Obj();//这个内容只用于访问变量使用，它是连接程序和动态内容的桥梁
        public string FileName = "";
        public string ID;
        private bool _AutoSave;
        /// <summary>
        /// Byte-order mark found by the last Text call, or null if none has been seen; SetText
        /// writes it in front of the new content.
        /// </summary>
        public byte[] HeaderByte;

        /// <summary>
        /// Last-write time as last recorded; IsChange compares it with the file system to detect
        /// changes made outside.
        /// </summary>
        private DateTime


            _LastModify;
        /// <summary>
        /// Set to the current time by each open and each ReadAllByte call.
        /// </summary>
        public DateTime Last = DateTime.MinValue;
        public int Lock;
        /// <summary>
        /// Object last passed to SaveLazy with a non-null value, compared by ID to decide when to
        /// save.
        /// </summary>
        private Obj _current;
        /// <summary>
        /// Byte arrays met by ToSaveString while serializing, in order; UpdateBK pairs them with
        /// the {[n] placeholders in the same order and then empties the list.
        /// </summary>
        private List<byte[]> binarySave = new List<byte[]>();
        /// <summary>
        /// Records the file's ID, length and last-write time by opening and closing it once. For a
        /// folder or a missing path it only sets the status, and _Length stays -1.
        /// </summary>
        public ObjIO(string fileName) {
            FileName = fileName;
            if (File.Exists(FileName)) {
                ID = new FileInfo(fileName).Name;
                Open();
                Close();
            } else if (Directory.Exists(FileName)) {
                _Status = "Folder";
                _LastModify = Directory.GetLastWriteTime(FileName);
            } else {
                _Status = "NotExists";
            }
        }
        /// <summary>
        /// 如果扫描tata文件会作用skey进去
        /// </summary>
        /// <param name="fileName"></param>
        public ObjIO(string fileName, bool scan) {
            FileName = fileName;
            if (File.Exists(FileName)) {
                _LastModify = File.GetLastWriteTime(FileName);
                ID = new FileInfo(fileName).Name;
                if (scan && F.IsTataExtention(fileName)) {
                    ScanTata();
                    LoadData();
                }
                if (scan && F.IsDicExtention(fileName)) {
                    LoadData();
                }
            } else if (Directory.Exists(FileName)) {
                _Status = "Folder";
                _LastModify = Directory.GetLastWriteTime(FileName);
            } else {
                _Status = "NotExists";
            }
        }
        /// <summary>
        /// 检查文件是否存在，只访问文件系统一次
        /// </summary>
        /// <returns></returns>
        public bool IsExists() {
            if (fi == null) {
                fi = new FileInfo(FileName);
            }
            return fi != null && fi.Exists;
        }
        /// <summary>
        /// True when the last-write time or the length differs from the recorded values. The file
        /// must exist, because FileInfo.Length throws for a missing file; CheckChanged checks for
        /// that first.
        /// </summary>
        private bool IsChange() {
            if (fi == null) {
                fi = new FileInfo(FileName);
            }
            if (_LastModify != File.GetLastWriteTime(FileName) || _Length != fi.Length) {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Accepts the file's present state as the new baseline so later checks don't report it. fi
        /// must already be set by an earlier open or check.
        /// </summary>
        public void ComfirmChange() {
            _LastModify = File.GetLastWriteTime(FileName);
            _Length = fi.Length;
        }
        /// <summary>
        /// Returns false without comparing anything when the path is missing or the file was never
        /// opened or read, which is when _Length is still -1.
        /// </summary>
        public bool CheckChanged() {
            if (File.Exists(FileName)) {
                if (fi == null) {
                    fi = new FileInfo(FileName);
                }
                if (_Length >= 0) {
                    return IsChange();
                }
            }
            return false;
        }
        /// <summary>
        /// 检查文件是否变更，如果没有打开，会尝试打开，如果文件不存在返回假
        /// </summary>
        /// <returns></returns>
        public bool Open() {
            try {
                // A file system error during the existence check also returns false, but leaves
                // the status unchanged.
                if (!File.Exists(FileName)) { _Status = "NotExist"; return false; }
            } catch { return false; }

            fi = new FileInfo(FileName);
            // A baseline exists only after an earlier open. On a detected change the pooled bytes
            // are dropped and handlers get "outside" before the new state is recorded below.
            if (_Length >= 0) {
                if (IsChange()) {
                    _Length = fi.Length;
                    _LastModify = LastModify;
                    if (Cache.FilePools.ContainsKey(FileName)) {
                        Cache.FilePools.Remove(FileName);
                    }
                    if (ih != null) {
                        ih(this, "outside");
                    }
                    Console.WriteLine(FileName + " change outside");
                }
            }
            // An existing stream is reused whatever its mode, and fmode is set to 1 below in
            // either case. A new stream is read-only but shares read and write access, so other
            // writers can still open the file.
            if (fmode == 0 || fs == null) {
                fm = FileMode.Open;
                fs = new FileStream(FileName, fm, FileAccess.Read, FileShare.ReadWrite);
            }
            _Length = fi.Length;
            _LastModify = LastModify;
            Last = DateTime.Now;
            fmode = 1;
            return true;
        }

        /// <summary>
        /// Opens the existing file for reading and writing and returns false when it is missing.
        /// Change detection works as in Open. A read-only or create stream is closed first, while a
        /// stream already in write mode is kept.
        /// </summary>
        public bool OpenAndWrite() {
            try {
                if (!File.Exists(FileName)) {
                    _Status = "NotExist"; return false;
                }
            } catch { return false; }

            fi = new FileInfo(FileName);
            if (_Length >= 0) {
                if (IsChange()) {
                    _Length = fi.Length;
                    _LastModify = LastModify;
                    if (Cache.FilePools.ContainsKey(FileName)) {
                        Cache.FilePools.Remove(FileName);
                    }
                    if (ih != null) {
                        ih(this, "outside");
                    }
                    Console.WriteLine(FileName + " change outside");

                }
            }
            if (fmode == 1 || fmode == 3) {
                if (fs != null) {
                    fs.Close();
                }
                fmode = 0;
            }
            if (fmode == 0) {
                fm = FileMode.Open;
                fs = new FileStream(FileName, fm, FileAccess.ReadWrite, FileShare.ReadWrite);
                _Length = fi.Length;
                _LastModify = fi.LastWriteTime;
                fmode = 2;
            }
            Cache.FilePools.Remove(FileName);//the pooled bytes are old once the file is written
            Last = DateTime.Now;
            return true;
        }
        /// <summary>
        /// FileMode.Create truncates an existing file to zero length or creates a new one. If the
        /// first attempt throws, the parent folder is created and the stream is opened again
        /// without the sharing flag; an error on that second try is not caught.
        /// </summary>
        public void OpenCreate() {
            if (fmode == 1 || fmode == 2) {
                if (fs != null) {
                    fs.Close();
                }
                fmode = 0;
            }
            try {
                fm = FileMode.Create;
                fs = new FileStream(FileName, fm, FileAccess.ReadWrite, FileShare.ReadWrite);
            } catch {
                fi = new FileInfo(FileName);

                if (!Directory.Exists(fi.Directory.FullName)) {
                    Directory.CreateDirectory(fi.Directory.FullName);
                }

                fm = FileMode.Create;
                fs = new FileStream(FileName, fm, FileAccess.ReadWrite);
            }
            fmode = 3;
            Last = DateTime.Now;
            _Status = "Write";
        }
        /// <summary>
        /// Drops the parsed data and the decoded buffer and calls Cache.CloseFile for this path. It
        /// then forces a full garbage collection and waits for finalizers, so released streams and
        /// arrays are finalized before it returns.
        /// </summary>
        public void Clear() {
            Data = new Objs();
            buffer = null;
            Cache.CloseFile(FileName);
            GC.Collect();
            GC.WaitForPendingFinalizers();

        }
        /// <summary>
        /// 使用后请关闭文件
        /// </summary>
        public void Close() {
            // Errors while closing are swallowed. Clearing _Status here means a later SetAllByte
            // calls OpenAndWrite again instead of reusing a create stream.
            try {
                _Status = "";
                if (fs != null) {
                    fs.Close();
                }
                fs = null;
                fmode = 0;
            } catch {

            }

        }

        /// <summary>
        /// Rebuilds Data and Map from the file text. A new top-level record starts at a line that
        /// does not begin with a tab and has a colon outside any brace or bracket span. The text
        /// from the previous start through the end of the line before it is handed to Add. Spans
        /// starting with { or [ are skipped by jumping to the index F1.FindEndBraceIndex or
        /// F1.FindEndBracketIndex returns when positive, so colons and newlines inside them don't
        /// split records.
        /// </summary>
        private void ScanTata() {
            Map.Clear();
            RemoveKeys.Clear();
            if (_Data == null) {
                _Data = new Objs();
            } else {
                _Data.Clear();
            }
            if (!Open()) { return; }
            if (fs.Length == 0) { return; }

            // Links Data and its key index back to this instance before any record is added.
            _Data.Source = this;
            _Data.Key.Source = _Data;
            string buff = Text();
            // Example: for a UTF-8 file with a 3-byte mark, Text returns the text after the mark,
            // so scanByte starts at 3 and the first record's offset is 3, not 0.
            scanChar = 0; scanByte = buffer == null ? 0 : buffer.Length - Encoding.UTF8.GetByteCount(buff);//Map holds byte offsets: the BOM and multi-byte chars count
            int start = 0;
            int i = 0;
            int lastEnter = -1;//上一行的回车符号位置，开始值为-1
            int enterIndex = 0;
            // Example: for the text "a:1\r\nb:2" after a 3-byte mark, the colon at index 6 begins
            // a new record line, so Add gets characters 0 to 4, "a:1\r\n", mapped to offset 3 with
            // length 5. After the loop the rest, "b:2", is added at offset 8 with length 3.
            for (; i < buff.Length; i++) {
                char ch = buff[i];
                if (ch == '\n') {
                    lastEnter = i;
                } else if (ch == '{') {
                    int endbrace = F1.FindEndBraceIndex(buff, i + 1);
                    if (endbrace > 0) {
                        i = endbrace;
                    }
                } else if (ch == '[') {
                    int endbracket = F1.FindEndBracketIndex(buff, i + 1);
                    if (endbracket > 0) {
                        i = endbracket;
                    }
                } else if (ch == ':') {
                    enterIndex = i;
                    string currentline = buff.Substring(lastEnter + 1, enterIndex - lastEnter - 1);
                    // The condition start < lastEnter keeps the first record from being cut off at
                    // its own colon line. A colon on a tab-indented line stays part of the current
                    // record.
                    if (currentline.Length > 0 && currentline[0] != '\t' && start < lastEnter) {//去掉空行
                        string context = buff.Substring(start, lastEnter - start);
                        if (context.Trim().Length > 0) {
                            Add(buff, start, lastEnter - start + 1);
                        }
                        start = lastEnter + 1;
                    }
                }
            }
            // Text after the last split belongs to the final record, which is added only if a
            // colon was seen past its start.
            if (enterIndex > start) {
                string context = buff.Substring(start);
                if (context.Trim().Length > 0) {
                    Add(buff, start, buff.Length - start);
                }
            }
            // Called once after all records are added rather than once per record.
            _Data.Key.UpdateDicKey();
            _Data.ClearMode();
        }
        /// <summary>
        /// Splits a record's text into non-blank lines at newlines. A newline inside a [ or { span,
        /// whose end F1 returns, stays inside the line, so multi-line values are kept whole. Each
        /// line keeps its trailing carriage return.
        /// </summary>
        private String[] BreakLine(string content) {

            List<string> lines = new List<string>();

            int start = 0;
            for (int i = 0; i < content.Length; i++) {
                char ch = content[i];
                if (ch == '\n') {
                    string line = content.Substring(start, i - start);
                    if (line.Trim().Length > 0) {
                        lines.Add(line);
                    }
                    start = i + 1;
                } else if (ch == '[') {
                    int endbracket = F1.FindEndBracketIndex(content, i + 1);
                    if (endbracket > 0) {
                        i = endbracket;
                    }
                } else if (ch == '{') {
                    int endbrace = F1.FindEndBraceIndex(content, i + 1);
                    if (endbrace > 0) {
                        i = endbrace;
                    }
                }
            }
            if (start < content.Length) {
                string line = content.Substring(start);
                if (line.Trim().Length > 0) {
                    lines.Add(line);
                }
            }

            return lines.ToArray();
        }

        /// <summary>
        /// Running positions that let Add turn character indexes into byte offsets: scanChar is the
        /// last record's start in characters, and scanByte is the matching byte offset in the file,
        /// with the mark counted.
        /// </summary>
        private int scanChar, scanByte;
        /// <summary>
        /// Records the byte position of one record in Map and then builds its Obj tree. The byte
        /// offset grows by the UTF-8 size of the text between the previous record and this one, so
        /// records must be added in ascending order of start. A later record with the same ID
        /// replaces the earlier Map entry.
        /// </summary>
        private void Add(string content, int start, int length) {
            string line = content.Substring(start, length);
            int index = line.IndexOf(':');
            scanByte += Encoding.UTF8.GetByteCount(content.Substring(scanChar, start - scanChar)); scanChar = start;
            if (index > 0) {
                string id = line.Substring(0, index);
                PointerM pointer = new PointerM(scanByte, Encoding.UTF8.GetByteCount(line));
                if (Map.ContainsKey(id)) {
                    Map.Remove(id);
                }
                Map.Add(id, pointer);
            }

            string[] lines = BreakLine(line);
            Obj r = null;
            Obj parent = null;
            for (int i = 0; i < lines.Length; i++) {

                // Lines starting with a tab become nested objects, and the tab count gives the
                // depth; a line without a tab starts a new top-level Obj added to Data. Example:
                // under a, the lines \tb, \t\tc and then \td give d depth 1. Its previous object c
                // has depth 2, so the walk climbs from b, at depth 1 and not below 1, to a, and d
                // becomes a child of a.
                string ty = lines[i].Trim(new char[] { '\r', ' ' });
                if (ty.Length > 0) {
                    index = ty.IndexOf(':');
                    if (index > 0) {
                        string id = ty.Substring(0, index);
                        if (id.StartsWith("\t")) {
                            Obj obj = new Obj(id.TrimStart(new char[] { '\t' }));
                            obj._Level = CountTab(id);
                            // Requires a line without a tab earlier in the same record, since
                            // parent starts as null.
                            if (obj._Level > parent._Level) {
                                if (parent.Childs == null) {
                                    parent.Childs = new Objs();
                                }
                                parent.Childs.AddObj(obj);
                                obj.Parent = parent;
                            } else if (obj._Level == parent._Level) {
                                Obj to = parent.Parent;
                                obj.Parent = to;
                                to.Childs.Add(obj);
                            } else {//如果缩进回来
                                Obj to = parent.Parent;
                                while (to._Level >= obj._Level) { to = to.Parent; }
                                obj.Parent = to;
                                to.Childs.Add(obj);
                            }
                            Fi.RunAll(ty.Substring(index + 1), obj);
                            parent = obj;
                        } else {
                            r = new Obj(id);
                            parent = r;
                            Fi.RunAll(ty.Substring(index + 1), r);
                            _Data.AddObj(r);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Counts leading tabs only: "\t\tx" gives 2 and "x\t" gives 0.
        /// </summary>
        private int CountTab(string content) {
            int i = 0;
            for (int j = 0; j < content.Length; j++) {
                if (content[j] != '\t') {
                    return i;
                }
                i++;
            }

            return i;
        }




        /// <summary>
        /// 读取文本文件里的所有字符,同时关闭文件。这个方法是带缓存的
        /// </summary>
        /// <returns></returns>
        public byte[] ReadAllByte() {
            Last = DateTime.Now;
            try {
                //检查有没缓存
                if (_Length != -1 && !IsChange() && Cache.FilePools.ContainsKey(FileName)) {
                    if (Cache.FilePools[FileName].Length == _Length)
                        return Cache.FilePools[FileName];
                    else
                        Cache.FilePools.Remove(FileName);
                }

                if (Open()) {
                    if (fs == null) { return null; };
                    // The whole file is read into an array sized from the stream. Arrays smaller
                    // than Cache.CacheSize are pooled under the path for later calls.
                    byte[] bs = new byte[fs.Length];
                    fs.Seek(0, SeekOrigin.Begin);
                    fs.Read(bs, 0, bs.Length);
                    _Length = bs.Length;

                    if (Cache.FilePools.ContainsKey(FileName)) {
                        Cache.FilePools.Remove(FileName);
                    }

                    //小于缓存上限直接缓存
                    if (bs.Length < Cache.CacheSize)
                        Cache.FilePools.Add(FileName, bs);
                    Close();
                    return bs;
                }
            } catch {
            }
            return null;
        }
        /// <summary>
        /// 写文件,同时关闭文件
        /// </summary>
        /// <param name="data"></param>
        public void WriteAllByte(byte[] data) {
            if (OpenAndWrite()) {

                fs.Seek(0, SeekOrigin.Begin);
                fs.Write(data, 0, data.Length);
                fs.SetLength(data.Length);
                _Length = data.Length;

                if (Cache.FilePools.ContainsKey(FileName)) {
                    Cache.FilePools.Remove(FileName);
                }

                Close();
                if (ih != null) {
                    ih(this, "inside");
                }

            }

        }
        /// <summary>
        /// 追加文件
        /// </summary>
        /// <param name="data"></param>
        public void AppendByte(byte[] data, int start, int length) {


            try {
                if (fmode != 2) {
                    if (!File.Exists(FileName)) {
                        OpenCreate();
                        Close();
                    }

                    if (!OpenAndWrite()) {
                        return;
                    }
                }
                fs.Position = fs.Length;
                fs.Write(data, start, length);
                _Length = fs.Length;
            } catch (Exception e) {
                Console.WriteLine(e);
            }
        }
        /// <summary>
        /// 直接获取文件流
        /// </summary>
        public FileStream GetFs() {
            if (fmode == 0) {
                Open();
            }
            return fs;
        }

        /// <summary>
        /// 写文件,同时关闭文件
        /// </summary>
        /// <param name="data"></param>
        public void SetAllByte(byte[] data, bool scan) {
            if (_Status != "Write" && !OpenAndWrite()) {
                OpenCreate();
            }

            fs.Seek(0, SeekOrigin.Begin);
            fs.Write(data, 0, data.Length);
            fs.SetLength(data.Length);
            _Length = data.Length;

            Close();
            if (scan || F.IsTataExtention(FileName)) {
                ScanTata();
            }
        }

        /// <summary>
        /// 如果原文件是以编码打开存储的会自动加入文件头
        /// </summary>
        /// <param name="content"></param>
        public void SetText(string content) {
            if (HeaderByte != null) {
                if (Bytes.Equal(HeaderByte, 0, new byte[] { 0xFF, 0xFE })) {//unicode
                    if (HeaderByte.Length == 2) {
                        SetAllByte(Bytes.AddBytes(HeaderByte, Encoding.Unicode.GetBytes(content)), false);
                    } else {
                        SetAllByte(Bytes.AddBytes(HeaderByte, Encoding.UTF32.GetBytes(content)), false);
                    }
                } else if (Bytes.Equal(HeaderByte, 0, new byte[] { 0xEF, 0xBB, 0xBF })) {
                    SetAllByte(Bytes.AddBytes(HeaderByte, Encoding.UTF8.GetBytes(content)), false);
                }
            } else {
                byte[] UTF8Header = new byte[] { 0xEF, 0xBB, 0xBF };
                SetAllByte(Bytes.AddBytes(UTF8Header, Encoding.UTF8.GetBytes(content)), false);
            }
        }

        /// <summary>
        /// 判断文件是否包含某些字节指令
        /// </summary>
        /// <param name="sp"></param>
        /// <param name="start"></param>
        /// <returns></returns>
        public bool IsContainsBytes(byte[] sp, int start) {
            byte[] bs = ReadAllByte();

            int index = Bytes.IndexOf(bs, sp, start);

            return index >= 0;
        }

        
        /// <summary>
        /// Walks the serialized bytes for the {[n] placeholders written by ToSaveString and copies
        /// the queued arrays from binarySave into the space after each ], one array per placeholder
        /// in order, then empties the queue. Example: a 3-byte array was written as {[3] followed
        /// by three spaces and }, and its bytes go into those three spaces.
        /// </summary>
        private void UpdateBK(string key, string content) {
            byte[] bs = ToBytes(content);
            if (binarySave.Count > 0) {
                int m = 0;
                for (int i = 0, n = bs.Length - 1; i < n; i++) {
                    if (bs[i] == '{' && bs[i + 1] == '[') {
                        i += 2;
                        while (bs[i] != ']') {
                            i++;
                        }
                        i++;//skipt ]
                        if (i >= n) {
                            return;
                        }
                        if (m < binarySave.Count) {
                            Buffer.BlockCopy(binarySave[m], 0, bs, i, binarySave[m].Length);
                            i = i + binarySave[m].Length + 1;
                            m++;
                        }
                    }
                }
                binarySave.Clear();
            }
        }
        private void Update(string id, string content) {
            content = Encoding.ASCII.GetString(ToBytes(content));//lengths below count the written bytes
            if (!File.Exists(FileName)) { OpenCreate(); Close(); }
            if (!OpenAndWrite()) {
                return;
            }
            if (Map.ContainsKey(id)) {
                PointerM p = Map[id];
                // The record fits when its text plus CRLF is no longer than the slot. For example,
                // a 40-byte slot takes up to 38 characters, padded to 38 and then CRLF, so exactly
                // 40 bytes are written and later records keep their offsets.
                if (content.Length + 2 <= p.Length) {
                    content = content.PadRight(p.Length - 2, ' ') + "\r\n";
                    fs.Seek(p.Index, SeekOrigin.Begin);
                    byte[] bs = ToBytes(content);
                    fs.Write(bs, 0, bs.Length);
                } else {
                    //重新定位并增加长度。删除原来的内容
                    fs.Seek(p.Index, SeekOrigin.Begin);
                    byte[] bs = ToBytes("".PadRight(p.Length - 2, ' ') + "\r\n");
                    fs.Write(bs, 0, bs.Length);
                    fs.Seek(0, SeekOrigin.End);
                    long d = fs.Position;
                    content = content.PadRight(System.Math.Max(BlockSize, content.Length), ' ') + "\r\n";
                    byte[] cs = ToBytes(content);
                    fs.Write(cs, 0, cs.Length);
                    Map.Remove(id);
                    Map.Add(id, new PointerM((int)d, cs.Length));
                }
            } else {
                fs.Seek(0, SeekOrigin.End);
                long d = fs.Position;
                content = content.PadRight(BlockSize, ' ') + "\r\n";
                byte[] bs = ToBytes(content);
                fs.Write(bs, 0, bs.Length);
                Map.Add(id, new PointerM((int)d, bs.Length));
            }
        }


        /// <summary>
        /// Variant of Update for short values whose Map offsets exclude a header of headerbyte
        /// bytes, so headerbyte is added on each seek. An in-place write starts one byte after the
        /// slot start and is padded with no line end. An outgrown slot is blanked and the value
        /// appended as [value] padded to five characters. A new ID is appended padded to five
        /// characters plus CRLF.
        /// </summary>
        private void UpdateTi(string id, string content, int headerbyte) {

            if (!OpenAndWrite()) {
                return;
            }
            if (Map.ContainsKey(id)) {
                PointerM p = Map[id];
                if (content.Length + 2 <= p.Length) {
                    content = content.PadRight(p.Length - 2, ' ') + "";
                    fs.Seek(p.Index + 1 + headerbyte, SeekOrigin.Begin);
                    byte[] bs = ToBytes(content);
                    fs.Write(bs, 0, bs.Length);
                } else {
                    //重新定位并增加长度。删除原来的内容
                    fs.Seek(p.Index + headerbyte, SeekOrigin.Begin);
                    byte[] bs = ToBytes("".PadRight(p.Length, ' '));
                    fs.Write(bs, 0, bs.Length);
                    fs.Seek(0, SeekOrigin.End);
                    long d = fs.Position;
                    content = "[" + content.PadRight(5, ' ') + "]\r\n";
                    byte[] cs = ToBytes(content);
                    fs.Write(cs, 0, cs.Length);
                    Map.Remove(id);
                    Map.Add(id, new PointerM((int)d - headerbyte, content.Length - 2));
                }
            } else {
                fs.Seek(0, SeekOrigin.End);
                long d = fs.Position;
                content = content.PadRight(5, ' ') + "\r\n";
                byte[] bs = ToBytes(content);
                fs.Write(bs, 0, bs.Length);
                Map.Add(id, new PointerM((int)d - headerbyte, content.Length));
            }
        }


        /// <summary>
        /// 修改文件中一个确定位置，用于提升修改短文本文件的效率
        /// </summary>
        /// <param name="position"></param>
        /// <param name="content"></param>
        public void Modify(int position, string content) {
            if (!OpenAndWrite()) {
                return;
            }
            if (position < _Length) {
                fs.Seek(position, SeekOrigin.Begin);
                byte[] bs = ToBytes(content);
                fs.Write(bs, 0, bs.Length);
            }
        }

        /// <summary>
        /// 删除某个对象
        /// </summary>
        /// <param name="id"></param>
        public void DeleteObj(string id) {
            if (!OpenAndWrite()) {
                return;
            }
            if (Map.ContainsKey(id)) {
                PointerM p = Map[id];
                fs.Seek(p.Index, SeekOrigin.Begin);
                byte[] bs = ToBytes("".PadRight(p.Length - 2, ' ') + "\r\n");
                fs.Write(bs, 0, bs.Length);
                Map.Remove(id);
            }
        }

        private byte[] ToBytes(string content) {
            bool needTranslate = false;
            for (int i = 0; i < content.Length; i++) {
                if (content[i] > 127) {
                    needTranslate = true;
                    break;
                }
            }
            if (needTranslate) {
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < content.Length; i++) {
                    if (content[i] > 127) {
                        int c = content[i];
                        sb.Append("\\u" + c.ToString("X").PadLeft(4, '0'));
                    } else {
                        sb.Append(content[i]);
                    }
                }
                return Encoding.ASCII.GetBytes(sb.ToString());
            }
            return Encoding.ASCII.GetBytes(content);
        }

        /// <summary>
        /// 放入到一个队列中，再等待批量删除,全部删除完成后清空RemoveKeys队列
        /// </summary>
        /// <param name="key"></param>
        public void RemoveObj(string key) {
            RemoveKeys.Add(key);
        }
        /// <summary>
        /// 可批量删除
        /// </summary>
        /// <param name="keys"></param>
        public void RemoveObjs(string[] keys) {
            RemoveKeys.AddRange(keys);
        }
        /// <summary>
        /// 在发生current对象变化时，如果上一次有过变化
        /// </summary>
        public void SaveLazy(Obj current) {
            if (F.IsTataExtention(FileName)) {
                Save();
            } else {
                if (current != null) {
                    if (_current != null && _current.ID != current.ID) {
                        Save();
                    }
                    _current = current;
                }
            }
        }
        /// <summary>
        /// 指导文件中存储对象，速度比较慢，但优点是不关闭文件。这个操作可以不用锁定。
        /// </summary>
        /// <param name="obj"></param>
        public void Save(Obj obj) {
            if (F.IsTataExtention(FileName)) {
                Update(obj.ID, F.ToObjAndChildString(obj, 0));
                obj.ChangeMode = 0;
                Close();
            }
        }


        /// <summary>
        /// 保存文件，如果是tata文件可以不用重新解析。
        /// </summary>
        public bool Save() {
            bool changed = false;
            if (F.IsTataExtention(FileName)) {
                if (_Data != null) {
                    // Removals run before the loop over Data, and removed objects leave Data here,
                    // so the loop below does not rewrite them.
                    foreach (string key in RemoveKeys) {
                        DeleteObj(key);
                        if (Data != null && Data.Key.ContainsKey(key)) {
                            Obj toDelete = Data.Key[key];
                            Data.Key.Remove(key);
                            Data.Remove(toDelete);
                        }
                    }
                    RemoveKeys.Clear();
                    foreach (Obj obj in _Data) {
                        if (obj.ChangeMode > 0 || IsChildChanged(obj)) {
                            Update(obj.ID, F.ToObjAndChildString(obj, 0));
                            obj.ChangeMode = 0;
                            changed = true;
                        }
                        // A negative ChangeMode marks an object for blanking in the file, but the
                        // object stays in Data.
                        if (obj.ChangeMode < 0) {
                            DeleteObj(obj.ID);
                            changed = true;
                        }
                    }
                }
                Close();
                IsModify = false;
                return changed;
            } else {
                if (FileName.EndsWith("json")) {
                    String id = F.ToJSONId(Data);
                    SetAllByte(Encoding.UTF8.GetBytes(id), false);
                    Close();
                    IsModify = false;
                    return true;
                } else if (FileName.EndsWith("csv")) {
                    String c = F.ToCSV(Data, ",");
                    SetAllByte(Encoding.UTF8.GetBytes(c), false);
                    Close();
                    IsModify = false;
                    return true;
                }
            }
            return changed;

        }


        /// <summary>
        /// Reports whether any descendant has ChangeMode above 0 and resets the flag on each one it
        /// finds. Once a change has been found at this level, the || skips recursing into the
        /// subtrees of later children, so flags deeper in those subtrees keep their values.
        /// </summary>
        private bool IsChildChanged(Obj o) {
            if (o.Childs != null) {
                int size = o.Childs.Count;
                bool changed = false;
                for (var i = 0; i < size; i++) {
                    Obj o1 = o.Childs[i];
                    if (o1.ChangeMode > 0) {
                        changed = true;
                        o1.ChangeMode = 0;
                    }
                    if (o1.Childs != null) {
                        changed = changed || IsChildChanged(o1);
                    }
                }
                return changed;
            } else {
                return false;
            }
        }
        /// <summary>
        /// 返回bo的文本值，不存储类型
        /// </summary>
        private string ToObjString(Obj obj) {
            string r = obj._ID + ":";
            for (var i = 0; i < obj.Field.Keys.Count; i++) {
                var k = obj.Field.Keys[i];
                if (k.Length > 0 && k[0] == '_') {
                    continue;
                }
                var va = obj.GetValue(k);
                if (F.IsLetterNumberUnderCore(k)) {
                    r = r + " " + k + "=" + ToSaveString(va);
                } else {
                    r = r + " _\"" + F.Encode(k) + "\"=" + ToSaveString(va);//把键值当成纯文本进行编码转换
                }
            }
            return r;
        }

        /// <summary>
        /// 将一个值(文本数值或对象)序列化成的文本,用于存储对象
        /// </summary>
        /// <param name="value"></param>
        private String ToSaveString(object value) {

            if (value == null) { return "null"; }
            if (value is decimal || value is float) {
                return value.ToString().Replace(',', '.');
            }
            if (value is DateTime) {
                DateTime d = (DateTime)value;
                if (d.Hour + d.Minute + d.Second == 0) {
                    return "Date(" + d.ToString("yyyy,M,d") + ")";
                } else {
                    return "DateTime(" + d.ToString("yyyy,M,d,H,m,s") + ")";
                }
            }
            if (value is string) {
                string s = (string)value;
                // A string with a backslash but no newline is written as @"..." without going
                // through F.Encode; every other string is encoded inside plain quotes.
                if ((s.IndexOf('\\') >= 0) && (s.IndexOf('\n') == -1)) {
                    return "@\"" + s + "\"";
                } else {
                    return "\"" + F.Encode(value.ToString()) + "\"";
                }
            }
            if (value is bool) {
                if (value.Equals(true)) {
                    return "true";
                } else {
                    return "false";
                }
            }
            if (value is Font) {
                Font f = (Font)value;
                if (f.Style == FontStyle.Regular) {
                    return "\"" + f.Name + "," + f.Size + "\"";
                } else {
                    return "\"" + f.Name + "," + f.Size + "," + f.Style + "\"";
                }
            }
            if (value is Color) {
                return F.ToColorString((Color)value);
            }
            // Byte arrays are queued in binarySave and written as a placeholder holding as many
            // spaces as the array has bytes: 3 bytes give {[3]   }, and UpdateBK fills those
            // spaces later.
            if (value is byte[]) {
                byte[] bs = (byte[])value;
                binarySave.Add(bs);
                return "{[" + bs.Length + "]" + "".PadLeft((int)bs.Length) + "}";
            }
            return value.ToString();
        }


        /// <summary>
        /// 将这个文件重写，减少冗余数据和空括号
        /// </summary>
        public void Pack() {
            if (F.IsTataExtention(FileName)) {
                string tempFile = FileName+".temp";
                if(File.Exists(tempFile)){
                    File.Delete(tempFile);
                }
                FileStream fs = new FileStream(tempFile,FileMode.Create,FileAccess.Write);
                BinaryWriter bw = new BinaryWriter(fs);
                Open();
                if (_Data == null) {
                    LoadData();
                }
                Data.SortKey();
                for (int i = 0, n = Data.Count; i < n; i++) {
                    Obj bo = Data[i];
                    String text = F.ToObjTreeString(bo) + "\r\n";
                    bw.Write(ToBytes(text));
                }
                bw.Close();
                fs.Close();
                Close();
                File.Delete(FileName);
                File.Move(tempFile,FileName);
                ScanTata();
            }
        }

        /// <summary>
        /// 返回Data,修改Data后需要调用save写入文件
        /// </summary>
        public Objs LoadData() {
            _Error = "";
            if (F.IsTataExtention(FileName)) {
                if (_Data == null) {
                    if (_Status != "NotExists") {
                        ReLoad();
                    } else {
                        _Data = new Objs();
                    }
                }


            } else if (F.IsDicExtention(FileName)) {//字典文件
                if (_Data == null) {
                    if (!Open()) {
                        return null;
                    }
                    // Each key: text line becomes an ObjText whose key is trimmed and lower-cased
                    // and whose text is trimmed. Lines with no colon after the first character are
                    // skipped, and for a repeated key the earlier entry is removed from the key
                    // index before the new one is added.
                    string[] lines = Text().Split(new char[] { '\n' });
                    _Data = new Objs();
                    foreach (string line in lines) {

                        int index = line.IndexOf(':');
                        if (index > 0) {
                            string key = line.Substring(0, index).Trim().ToLower();
                            string text = line.Substring(index + 1).Trim();
                            ObjText objText = new ObjText();
                            objText.ID = key;
                            objText.Text = text;
                            if (_Data.Key.ContainsKey(key)) {
                                _Data.Key.Remove(key);
                            }
                            _Data.AddObj(objText);
                        }
                    }

                }

            } else if (FileName.EndsWith(".csv")) {//CSV
                if (_Data == null) {
                    _Data = new Objs();
                    try {
                        CsvO r = new CsvO();
                        CheckAuto = true;
                        r.Open(GetFs());
                        r.Data = _Data;
                        _Data.Source = this;
                        r.LoadSynAll();

                    } catch (Exception r1) {
                        _Error = r1.Message;
                    }

                }

            } else if (FileName.EndsWith(".json")) {

                //JSON的返回类型是对象
                string jsonText = Text();
                // Unlike the other branches this one has no null check, so each call parses the
                // file again and replaces Data.
                _Data = new Objs();
                try {
                    object o = F.ParserJSON(jsonText);
                    if (o is LObj) {
                        LObj objs = (LObj)o;
                        foreach (var o1 in objs) {
                            if (o1 is Obj) {
                                _Data.Add((Obj)o1);
                            }

                        }
                    }
                } catch (Exception e) {
                    _Error = e.Message;
                }

            } else {
                _Data = new Objs();

            }
            return _Data;
        }


        /// <summary>
        /// 获取一个用户对象，此对象可以自动修正键值的索引位置。我的键是你的键的「 n」对应。因此实际使用的时候对方的键可能变化，但是这个对象自动检查变化并关连。正如父子关系可能变化。
        /// </summary>
        public ObjLink Link(string name,string myKey, string yourKey) {
            ObjLink link = new ObjLink();
            link.MyObjIO = this;
            link.MyKey = myKey;
            link.YourKey = yourKey;
            if (Data != null) {
                link.LoadField(Data);
            }
            F.Local.SetValue(name,link);
            return link;
        }

        /// <summary>
        /// 强制刷新文件,会扫描全文件，建议仅加载几百k的文件扫描
        /// </summary>
        public void ReLoad() {
            ScanTata();
            _LastModify = LastModify;
        }

        /// <summary>
        /// Starts a process for the file with the Print verb, hidden and without a window, and does
        /// not wait for it to finish.
        /// </summary>
        public void SendToPrinter() {
            ProcessStartInfo info = new ProcessStartInfo(FileName);
            info.Verb = "Print";
            info.CreateNoWindow = true;
            info.WindowStyle = ProcessWindowStyle.Hidden;
            Process.Start(info);
        }
    }
}
