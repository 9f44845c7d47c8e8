/*
 * The main window. It holds the markup document Doc (a Docu), which does all the painting and
 * input handling: the form only passes its paint, mouse, wheel, key, double-click and drag-drop
 * events and the ticks of _Timer on to it. Before any markup loads it sets what the document
 * reads: F.F11, CF.Path (the program's folder, where the window images live), the tag defaults
 * Cache.Theme (theme.txt in CF.PathResource) and the id table F.Hash. Given a file, it opens it
 * through Cache.GetFile as io and runs it as a script, whose Window/Message/… calls fill the
 * window, or shows it as the document when it is markup (no .t script, begins with '<'); Cache
 * runs a .t script again when the file changes on disk, which the timer checks once a
 * second. Without a file the document is blank. F11 toggles full screen, F12 the developer
 * view (the script or markup and the element tree in a window).
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace Calnodex
{
    public class F21 : Form
    {
        public Docu Doc;
        public System.Windows.Forms.Timer _Timer;
        public ObjIO io;
        // Client position of the last mouse press, where position='mouse' menus open.
        public Point MouseDownPointer;

        bool _FullScreen;
        FormBorderStyle normalBorder;
        FormWindowState normalState;
        DOM devWindow;
        DateTime lastFileCheck = DateTime.Now;

        public F21(string file)
        {
            F.F11 = this;
            CF.Path = Path.GetDirectoryName(new Uri(typeof(F21).Assembly.CodeBase).LocalPath);
            Cache.Theme = LoadTheme(Path.Combine(CF.PathResource.Replace('\\', Path.DirectorySeparatorChar), "theme.txt"));

            Text = file.Length > 0 ? Path.GetFileName(file) + " - Calnodex" : "Calnodex";
            ClientSize = new Size(1000, 700);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.White;
            DoubleBuffered = true;
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            AllowDrop = true;

            Doc = new Docu();
            Doc.F11 = this;
            F.Hash = Doc.Ctrs;
            _Timer = new System.Windows.Forms.Timer();
            Doc.FPS = 25;

            Paint += Doc._Paint;
            MouseDown += F21_MouseDown;
            MouseUp += Doc._OnMouseUp;
            MouseMove += Doc._OnMouseMove;
            MouseWheel += Doc._OnMouseWheel;
            DoubleClick += Doc._DoubleClick;
            KeyDown += Doc._OnKeyDown;
            KeyPress += Doc._OnKeyPress;
            DragEnter += Doc._OnDragEnter;
            DragDrop += Doc._OnDragDrop;
            Resize += F21_Resize;
            _Timer.Tick += Doc._Tick;
            _Timer.Tick += CheckFile;
            FormClosed += F21_FormClosed;

            Doc.Blank();
            if (file.Length > 0)
                Open(file);
            _Timer.Start();
        }

        // Runs the script file in the document, or shows a markup file (one that is no .t script and
        // begins with '<'); Cache's change handler runs a .t script again on edits.
        void Open(string file)
        {
            io = Cache.GetFile(CachePath(file));
            if (!io.IsExists())
            {
                F.Message("File not found: " + file);
                return;
            }
            try
            {
                if (!F.IsSellanexLangExtention(file) && io.Text().TrimStart().StartsWith("<"))
                    Doc.Show(io.Text(), io.Value);
                else
                    Fi.RunAll(io.Text(), io.Value);
            }
            catch (Exception ex)
            {
                Exception inner = ex.InnerException ?? ex;
                Console.WriteLine(inner);
                F.Message(file + ": " + inner.Message);
            }
        }

        /// <summary>
        /// Cache.GetFile puts CF.Path in front of any name that is not a Windows drive path, so a
        /// file elsewhere is named by its path from CF.Path ("..\..\tmp\demo.fi").
        /// </summary>
        internal static string CachePath(string file)
        {
            string full = Path.GetFullPath(file);
            if ((full.Length > 2 && full[1] == ':') || full.StartsWith("\\\\"))
                return full;
            Uri root = new Uri("file://" + CF.Path.TrimEnd('/', '\\') + "/");
            Uri target = new Uri("file://" + full);
            string relative = Uri.UnescapeDataString(root.MakeRelativeUri(target).ToString());
            return relative.Replace('/', '\\');
        }

        // "tag: attr=value …" lines; "disable" must exist, DrObj reads it without a check.
        static ObjDic LoadTheme(string fileName)
        {
            ObjDic theme = new ObjDic();
            if (File.Exists(fileName))
                theme.Load(File.ReadAllText(fileName, Encoding.UTF8));
            else
                Console.WriteLine("Theme not found: " + fileName);
            if (!theme.ContainsKey("disable"))
                theme.Add("disable", new Obj("disable"));
            return theme;
        }

        void CheckFile(object sender, EventArgs e)
        {
            if (io == null || (DateTime.Now - lastFileCheck).TotalMilliseconds < 1000)
                return;
            lastFileCheck = DateTime.Now;
            if (io.CheckChanged())
            {
                // Open notices the change and raises io.Change, which Cache answers.
                io.Open();
                io.Close();
            }
        }

        void F21_MouseDown(object sender, MouseEventArgs e)
        {
            MouseDownPointer = e.Location;
            Doc._OnMouseDown(sender, e);
        }

        void F21_Resize(object sender, EventArgs e)
        {
            Invalidate();
        }

        void F21_FormClosed(object sender, FormClosedEventArgs e)
        {
            _Timer.Stop();
            if (F.F11 == this)
                F.F11 = null;
        }

        public bool IsCtrl
        {
            get { return (ModifierKeys & Keys.Control) == Keys.Control; }
        }

        public bool IsShift
        {
            get { return (ModifierKeys & Keys.Shift) == Keys.Shift; }
        }

        // Borderless and maximised, or back to the window it was.
        public bool FullScreen
        {
            get { return _FullScreen; }
            set
            {
                if (value == _FullScreen)
                    return;
                _FullScreen = value;
                if (value)
                {
                    normalBorder = FormBorderStyle;
                    normalState = WindowState;
                    WindowState = FormWindowState.Normal;
                    FormBorderStyle = FormBorderStyle.None;
                    WindowState = FormWindowState.Maximized;
                }
                else
                {
                    FormBorderStyle = normalBorder;
                    WindowState = normalState;
                }
                Invalidate();
            }
        }

        /// <summary>
        /// Opens or closes the developer view: a window with the running script (or the markup)
        /// and the element tree with each element's place, size and padding.
        /// </summary>
        public void SwitchDev()
        {
            if (devWindow != null && Doc.dom.Childs.Contains(devWindow))
            {
                devWindow.Delete();
                devWindow = null;
                return;
            }
            StringBuilder sb = new StringBuilder();
            string source = io != null && io.IsExists() ? io.Text() : Doc.HTML;
            if (source.Length > 0)
            {
                sb.Append(source.Replace("\r\n", "\n").TrimEnd());
                sb.Append("\n\n");
            }
            Tree(sb, Doc.dom, 0);
            devWindow = F.Window("Developer", "<tabox dock='fill' color='code' padding=8 borderradius=0 container=true mousewheel='scroll' />");
            if (devWindow == null)
                return;
            Objs boxes = devWindow.GetByTag("tabox");
            if (boxes.Count > 0)
                ((DOM)boxes[0]).SetValue("text", sb.ToString());
        }

        void Tree(StringBuilder sb, DOM d, int level)
        {
            foreach (Obj o in d.Childs)
            {
                DOM child = o as DOM;
                if (child == null || child.Equals(devWindow))
                    continue;
                if (child.Draw != null && child.Draw.dom != null)
                {
                    sb.Append(new string(' ', level * 2));
                    sb.Append(child.Draw.ToString().Replace("\n", " "));
                    sb.Append('\n');
                }
                Tree(sb, child, level + 1);
            }
        }

        // Tab, arrows, Enter and Escape go to KeyDown (Docu moves focus and the caret with them)
        // instead of the form's dialog keys.
        protected override bool IsInputKey(Keys keyData)
        {
            switch (keyData & Keys.KeyCode)
            {
                case Keys.Tab:
                case Keys.Left:
                case Keys.Right:
                case Keys.Up:
                case Keys.Down:
                case Keys.Enter:
                case Keys.Escape:
                    return true;
            }
            return base.IsInputKey(keyData);
        }
    }
}
