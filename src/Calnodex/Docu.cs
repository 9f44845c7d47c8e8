/*
 * Turns markup into a tree of drawn nodes, paints that tree onto a host form and routes the form's
 * mouse, keyboard, wheel and file-drop input to the node under the pointer or the focused node.
 * Input reaches handlers through hit testing on drRoot. Attributes found on a node or one of its
 * ancestors, such as onclick, drag, scroll or menu, pick the reaction, and handler values go
 * through Command with Target as context before a repaint. Focus moves along a pre-order walk of
 * enabled, visible nodes with Tab >= 0, and the focused node's StringEdit takes text input. A
 * periodic _Tick handles caret blink, press and autoscroll repeats, timed Tasks, Animations and
 * the queued voice and drop events, and several helpers build popups, notices and window markup.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Calnodex.Code;
using System.Windows.Forms.VisualStyles;
using System.Drawing.Drawing2D;
namespace Calnodex
{
    /// <summary>
    /// Holds all interaction state for one drawn surface: the current DOM, the draw-tree root, the
    /// nodes last hovered, pressed, released and focused, and the anchors that drag and text
    /// selection measure from.
    /// </summary>
    public class Docu
    {
        /// <summary>
        /// Replaced by a new instance each time HTML is set or Blank runs, so Notify, Status,
        /// Message and the Win helpers append to whichever instance is current at the time of the
        /// call.
        /// </summary>
        public DOM dom = new DOM();
        /// <summary>
        /// The same root object is passed to every LoadHtml call. _Paint pins it to the client
        /// area, and every hit test starts from it.
        /// </summary>
        DrObj drRoot = new DrObj();
        /// <summary>
        /// Node last found under the pointer while not dragging; a change of node fires onmoveout
        /// on the old one and onhover on the new one, and the wheel handler starts from it.
        /// </summary>
        DrObj drHover;
        /// <summary>
        /// Node hit at mouse down; _OnMouseUp fires a click handler only when the handler node
        /// found at release is this same node.
        /// </summary>
        DrObj drDown;
        /// <summary>
        /// Node that a drag moves or resizes: the node carrying the drag attribute, or its parent
        /// when the attribute value starts with a dot.
        /// </summary>
        DrObj drDownTarget;
        DrObj drUp;
        /// <summary>
        /// Focused node; keyboard input, caret blink, popups from ShowMenu, ShowLookup, Tip and
        /// Host all go through it, so those helpers need it to be non-null.
        /// </summary>
        DrObj drCurrent;
        /// <summary>
        /// Dom of the node whose handler ran or was pressed most recently; Command sets it before
        /// each call, and the voice event reads it.
        /// </summary>
        public DOM CuCtr;

        /// <summary>
        /// Rect of the drag target at press time; resize cases add the total pointer offset to
        /// this, so each move recomputes from the start rather than adding up small steps.
        /// </summary>
        RectangleF rectDown;
        /// <summary>
        /// Drag attribute value with any leading dot removed; it selects the case in _OnMouseDrag,
        /// and unknown values such as move fall to the default free move.
        /// </summary>
        string dragType = "";
        /// <summary>
        /// Client point of the press; drag offsets are the current point minus this one.
        /// </summary>
        public Point pDown;
        /// <summary>
        /// Last pointer position seen while not dragging; _Tick replays press and move events at
        /// this point.
        /// </summary>
        public Point pMove;
        /// <summary>
        /// Start position of the drag target on each axis: Left or Top when the node is anchored
        /// that way, otherwise AnchorX or AnchorY. Example: Left 100, press at x 50, pointer now at
        /// 80, so the default case sets XX to 130.
        /// </summary>
        PointF pDownLT;

        /// <summary>
        /// Context object handed to Fi along with every command and template; Show replaces it.
        /// </summary>
        public object Target = new Obj();
        public ListDic Ctrs = new ListDic();

        /// <summary>
        /// Token list taken from a Tiken passed to Show.
        /// </summary>
        List<Tiken> tem;

        List<DrObj> track = new List<DrObj>();
        /// <summary>
        /// Timed jobs scanned by _Tick; each is removed once DateTime.Now passes its When.
        /// </summary>
        public List<Task> Tasks = new List<Task>();
        /// <summary>
        /// Active animations; _Tick applies one frame per tick and drops those that ended or were
        /// stopped.
        /// </summary>
        public List<Animation> Animations = new List<Animation>();
        System.Windows.Forms.Timer tick = new System.Windows.Forms.Timer();
        /// <summary>
        /// Events queued by OnEvent; _Tick consumes only voice and drop entries, and entries with
        /// other names stay in the list.
        /// </summary>
        public List<TiEvent> EventQ = new List<TiEvent>();
        /// <summary>
        /// True from a press on a node with a drag attribute until release; while true, moves go to
        /// _OnMouseDrag and hover tracking is suspended.
        /// </summary>
        bool isDragging;
        /// <summary>
        /// Set after an onmousedown handler runs and cleared on release; while set, _Tick replays
        /// the press every tick so the handler repeats.
        /// </summary>
        bool isMouseDowning;
        /// <summary>
        /// Set when a text-selection drag nears an edge of the focused node; _Tick then replays the
        /// last move so scrolling continues while the pointer is still.
        /// </summary>
        bool isMouseScrolling;
        bool isMouseDown;
        /// <summary>
        /// Text index under the pointer at press; drag selection extends from this anchor.
        /// </summary>
        int TextCurrDown;
        private string _HTML = "";
        /// <summary>
        /// Applied to the Graphics object at the start of every paint.
        /// </summary>
        public SmoothingMode Smoothing;
        /// <summary>
        /// Host form whose timer, client size, cursor and repaint this class drives.
        /// </summary>
        public F21 F11;
        /// <summary>
        /// Window markup shared by Win0 to Win3, which replace {title} and {content}. The edge
        /// strips carry drag values starting with a dot, so dragging one resizes the enclosing
        /// win1, and the head's '.move' falls to the default drag case and moves the window.
        /// </summary>
        string ss = @"<win1 width=500 height=400 minwidth=200 minheight=40  left=150 top=150 fill='#dddddd' round=6 borderbound=4 isclip=true border='gray' full=false zindex=100 noscroll=true shadow='gray 8'>
<head top=0 left=0 right=0 height=40  drag='.move' fill='white' border='gray' isbox=true cursor='move' paddingleft=6 onclick='ctr.Parent.Front()'><h5 top=6 fontstyle='b' canhit=false>{title}</h5>
<close width=40 height=40 right=0 top=0 fill='white' hover={fill='red'} onclick='ctr.Parent.Parent.Delete()' cursor='hand' img='close.png' padding=8 />
<full width=40 height=40 right=40 top=0 fill='white' hover={fill='#D3D3D3'} onclick='ctr.Parent.Parent.full=!ctr.Parent.Parent.full ctr.index++' cursor='hand'  imgs='full.png,normal.png' padding=8 />
<full width=40 height=40 right=80 top=0 fill='white' hover={fill='#D3D3D3'} onclick='ctr.Parent.Parent.full=false' cursor='hand'  img='min.png' padding=8 />
</head>
<body top=41 left=0 right=0 bottom=0 isbox=true layout='line' fill='white' isclip=true>{content}</body>
<rewidth top=0 bottom=4 left=-4 width=8 drag='.width0'  cursor='width'/>
<rewidth top=0 bottom=4 right=-4 width=8 drag='.width'    cursor='width'/>
<reheight left=0 top=-4 right=4 height=8 drag='.height0'     cursor='height'/>
<reheight left=0 bottom=-4 right=4 height=8 drag='.height'    cursor='height'/>
<reize  bottom=-4 right=-4 width=8 height=8 drag='.resize'   cursor='nwse'/>
</win1>";

        int _FPS;
        /// <summary>
        /// Setting this also sets the form timer interval in whole milliseconds: 30 gives 1000 / 30
        /// = 33. The value must be positive, since 0 throws DivideByZeroException, and F11 must
        /// already be assigned.
        /// </summary>
        public int FPS
        {
            get
            {
                return _FPS;
            }
            set
            {
                _FPS = value;
                F11._Timer.Interval = 1000 / _FPS;
            }
        }

        /// <summary>
        /// Every repaint request in this class goes through here.
        /// </summary>
        void Refresh()
        {
            F11.Refresh();
        }
        /// <summary>
        /// Replaces the document with a single empty line-layout element; unlike the HTML setter it
        /// leaves _HTML unchanged and does not move focus.
        /// </summary>
        public void Blank()
        {
            dom = new DOM();
            dom.LoadHtml(Target, drRoot, "<blank  layout='line' />");
        }
        /// <summary>
        /// Queues rather than handles the event, so the reaction happens on a later _Tick after the
        /// current input handler has returned.
        /// </summary>
        public void OnEvent(object sender, string evt, object ctr, object value) {
            TiEvent te = new TiEvent();
            te.Sender = sender;
            te.EventName = evt;
            te.Ctr = ctr;
            te.Value = value;
            EventQ.Add(te);
        }
        /// <summary>
        /// The getter returns the last text assigned, not markup rebuilt from the DOM after later
        /// changes. The setter rebuilds the DOM against Target and drRoot and then focuses the
        /// first tab stop when nothing is focused yet, or the next one.
        /// </summary>
        public string HTML
        {
            get
            {
                return _HTML;
            }
            set
            {
                _HTML = value;
                dom = new DOM();
                dom.LoadHtml(Target,drRoot, _HTML);
                NextCtr();
            }
        }
        /// <summary>
        /// The root takes the current client size before the expression, size and location passes
        /// run, so the layout starts from the present window size; drawing comes last.
        /// </summary>
        public void _Paint(System.Object sender, System.Windows.Forms.PaintEventArgs e)
        {
            e.Graphics.SmoothingMode = Smoothing;
            

            drRoot.X = 0;
            drRoot.Y = 0;
            drRoot.Width = F11.ClientSize.Width;
            drRoot.Height = F11.ClientSize.Height;

            drRoot.CalculateExpression();
            drRoot.CalculateChildSize();
            drRoot.CalculateLocation();
            drRoot.DrawMode(e.Graphics);
        }

        /// <summary>
        /// Draws the tree onto a white bitmap as positioned by the last _Paint, since no layout
        /// pass runs here. An empty filename skips saving, and the caller owns the returned bitmap.
        /// Before the first paint the root size may be zero, and Bitmap throws ArgumentException
        /// for that.
        /// </summary>
        public Bitmap Capture(string filename)
        {
            Bitmap map = new Bitmap((int)drRoot.Width, (int)drRoot.Height);
            Graphics g = Graphics.FromImage(map);
            g.FillRectangle(new SolidBrush(Color.White), new Rectangle(0, 0, map.Width, map.Height));
            drRoot.DrawMode(g);
            if (filename.Length > 0) map.Save(filename);
            g.Dispose();
            return map;
        }
      
        
        /// <summary>
        /// Runs in this order: input replays, caret blink, due tasks, animation frames, then queued
        /// events, with a single repaint at the end if anything changed.
        /// </summary>
        public void _Tick(object sender, EventArgs e)
        {
            bool IsRefresh = false;
            // Replays the press with MouseButtons.None, so the left and right button branches in
            // _OnMouseDown skip and only the onmousedown, toggle and drag steps repeat.
            if (isMouseDowning)
            {
                MouseEventArgs ex = new MouseEventArgs(MouseButtons.None, 0, pMove.X, pMove.Y, 0);
                _OnMouseDown(sender, ex);
            }
            // Replaying the move keeps selection autoscroll running even when the pointer does not
            // move.
            if (isMouseScrolling)
            {
                MouseEventArgs ex = new MouseEventArgs(MouseButtons.None , 0, pMove.X, pMove.Y, 0);
                _OnMouseMove(sender, ex);
            }
            // wait counts down ticks between caret toggles. After a toggle it resets to 12; after
            // typing or focusing it is set to 36, so the caret stays steady three times longer
            // before blinking resumes.
            if (drCurrent != null && drCurrent.TextPointer)
            {
                if (wait > 0) wait--;
                if (wait <= 0)
                {   
                    drCurrent.IsShowPointer =! drCurrent.IsShowPointer;
                    IsRefresh = true;
                    wait = 12;
                }
            }
            // Removing the current task and stepping i back keeps the next task at the same index.
            // A DeleteCtr task whose target is not a DOM is removed without deleting anything.
            for (int i = 0; i < Tasks.Count; i++)
            {
                Task t = Tasks[i];
                switch (t.Type)
                {
                    case TaskType.DeleteCtr:
                        if (DateTime.Now> t.When)
                        {
                            if (t.Target is DOM)
                            {
                                DOM d = (DOM)t.Target;
                                d.Delete();
                            }
                            Tasks.Remove(t);
                            i--;
                            IsRefresh = true;
                        }
                        break;
                    case TaskType.DelayRun:
                        if (DateTime.Now > t.When)
                        {
                            F.Run(t.Command);
                            Tasks.Remove(t);
                            i--;
                            IsRefresh = true;
                        }
                        break;
                    default:
                        break;
                }
            }
            // Each target must be a DOM or the cast throws. A frame of null changes nothing that
            // tick, and an animation no longer running is removed without a final frame.
            for (int i = 0; i < Animations.Count; i++)
            {
                Animation ani = Animations[i];
                if (ani.IsRun)
                {
                    DOM dom = (DOM)ani.Target;
                    Obj nv = ani.GetFrame();
                    if (nv != null)
                    {
                        dom.Update(nv);
                        IsRefresh = true;
                    }
                    if (ani.IsEnd)
                    {
                        ani.IsRun = false;
                        Animations.Remove(ani);
                        i--;
                    }
                }
                else
                {
                    Animations.Remove(ani);
                    i--;
                }
            }
            // Consumed entries are removed with the same index step-back as the task loop.
            for (int i = 0; i < EventQ.Count; i++)
            {
                TiEvent evt = EventQ[i];
                switch (evt.EventName)
                {
                    case "voice":
                        // Looks the handler up from CuCtr, while the handler itself is given
                        // drCurrent.
                        object onvoice = CuCtr.GetValue3("onvoice");
                        if (onvoice != null)
                        {
                            CuCtr.Evt = evt.Value;
                            Command(onvoice, drCurrent, evt.Value);
                        }
                        EventQ.Remove(evt);
                        i--;
                        break;
                    case "drop":
                        // The drop entry carries the target dom, and its handler is given that
                        // dom's own draw node.
                        DOM ctr = (DOM)evt.Ctr;
                        object ondrop = ctr.GetValue3("ondrop");
                        if (ondrop != null)
                        {
                            ctr.Evt = evt.Value;
                            Command(ondrop, ctr.Draw, evt.Value);
                        }
                        EventQ.Remove(evt);
                        i--;
                        break;
                    default:
                        break;
                }
            }
            if (IsRefresh)
            {
                Refresh();
            }
        }
        /// <summary>
        /// Editor of the focused node, shared with _OnKeyPress and _DoubleClick. Setting its flag
        /// makes _OnKeyPress ignore characters, which stops the key that triggered navigation or a
        /// handler from also being typed.
        /// </summary>
        StringEdit sedit = null;
        /// <summary>
        /// Works in three stages: the focused node's editor, then the built-in navigation keys,
        /// then a per-node handler named after the key chord. All three can act on the same
        /// keystroke.
        /// </summary>
        public void _OnKeyDown(System.Object sender, System.Windows.Forms.KeyEventArgs e)
        {
            // After the editor takes a key the caret is forced visible, and onchange runs only
            // when the editor reports a change.
            if (drCurrent != null && drCurrent.sedit != null) {
                sedit = drCurrent.sedit;
                sedit.OnKeyDown(e);
                drCurrent.IsShowPointer = true;
                if (sedit.isChange)
                {
                    object onchange = drCurrent.dom.GetValue("onchange");
                    if (onchange != null) {
                        Command(onchange, drCurrent, e);
                    }
                    drCurrent.CheckMode();
                }
                // The editor's command decides the follow-up. home resets horizontal scroll,
                // movement and edit commands recompute both scroll offsets and delay the blink,
                // and lookup opens the suggestion list. The lookup and close commands are cleared
                // so they are not acted on again.
                switch (sedit.Command) {
                    case "home":
                        drCurrent.ScrollH = 0;
                        break;
                    case "end":
                    case "right":
                    case "left":
                    case "delete":
                    case "back":
                    case "up":
                    case "down":
                    case "paste":
                    case "clear":
                        CheckScrollH();
                        CheckScrollV();
                        wait = 36;
                        break;
                    case "lookup":
                        sedit.Command = "";
                        ShowLookup();
                        CheckScrollH();
                        CheckScrollV();
                        wait = 36;
                        break;
                    case "closehost":
                        drCurrent.dom.SetHost("");
                        sedit.Command = "";
                        break;
                    case "closeclient":
                        drCurrent.dom.SetClient("");
                        sedit.Command = "";
                        break;
                }
                Refresh();
            }
            // Tab cycles focus forward, or backward with Shift. Enter runs the node's onclick and
            // then toggles toggle nodes, and marks the editor only when onclick ran.
            switch (e.KeyCode) {
                case Keys.Tab:
                    if (e.Shift)
                    {
                        PreviousCtr();
                    }
                    else
                    {
                        NextCtr();
                    }
                    if (sedit != null)
                    {
                        sedit.flag = true;
                    }
                    Refresh();
                    break;
                case Keys.Enter:
                    if (drCurrent == null) break;
                    bool b = true;
                    if (drCurrent.dom != null && drCurrent.dom.GetValue("onclick") != null) {
                        Command(drCurrent.dom.GetValue("onclick"), drCurrent, e);
                        b = false;
                    }
                    if (drCurrent.IsTougle) {
                        drCurrent.Tougle();
                        Refresh();
                    }
                    if (!b && sedit!=null) {
                        sedit.flag = true;
                    }
                    break;
                case Keys.Space:
                    if (drCurrent == null) break;
                    if (drCurrent.IsTougle)
                    {
                        drCurrent.Tougle();
                        Refresh();
                    }
                    break;
                // Escape deletes a host popup of the focused node when one is open.
                case Keys.Escape:
                    if (drCurrent == null) break;
                    if (drCurrent.Host != null)
                    {
                        drCurrent.Host.dom.Delete();
                        drCurrent.Host = null;
                        Refresh();
                    }
                    if (sedit != null)
                    {
                        sedit.flag = true;
                    }
                    break;
                case Keys.F11:
                    F.F11.FullScreen = !F.F11.FullScreen;
                    break;
                case Keys.F12:
                    F.F11.SwitchDev();
                    Refresh();
                    break;
            }
            // Builds the handler name with alt, ctrl and shift in that order, then the lower-cased
            // key name: Ctrl+Shift+S becomes onctrlshifts. The Replace turns return into enter, so
            // the Enter key is looked up as onenter.
            string keyOn = "on";
            if (e.Alt) keyOn += "alt";
            if (e.Control) keyOn += "ctrl";
            if (e.Shift) keyOn += "shift";
            keyOn += e.KeyCode.ToString().ToLower().Replace("return", "enter");
            if (drCurrent != null && drCurrent.dom != null && drCurrent.dom.GetValue3(keyOn) != null)
            {
                if (sedit != null)
                {
                    sedit.flag = true;
                }
                Command(drCurrent.dom.GetValue3(keyOn), drCurrent, e); 
                
            }
        }
      
        /// <summary>
        /// Keeps the caret inside the visible width, measured on the parent when the focused node
        /// is a body. Example: InnerWidth 200, ScrollH 0 and text left of the caret 250 wide: 200 +
        /// 0 - 20 &lt; 250, so ScrollH becomes 250 - 200 + 20 = 70, leaving a 20-pixel margin. Only
        /// unaligned or left-top text scrolls forward. If ScrollH passes the caret, it is pulled
        /// back to the caret position.
        /// </summary>
        private void CheckScrollH() {
            DrObj h = drCurrent.IsBody ? drCurrent.Parent : drCurrent;
            if (h.ScrollHAuto) {
                int t_R = 20;
                float w_tDuan = DrawEx.MeasureStringLine(sedit.LeftText(), drCurrent.TextStyle.TextFont).Width;
                if (h.InnerWidth + drCurrent.ScrollH - t_R < w_tDuan) {
                    if (drCurrent.TextAlign == TextAlignType.None || drCurrent.TextAlign == TextAlignType.LT) {
                        drCurrent.ScrollH = w_tDuan - h.InnerWidth + t_R;
                    }
                }
                if (drCurrent.ScrollH > w_tDuan) {
                    drCurrent.ScrollH = Math.Max(0, w_tDuan);
                }
            }
        }
        private void CheckScrollV() {
            DrObj h = drCurrent.IsBody ? drCurrent.Parent : drCurrent;
            if (h.ScrollVAuto) {
                float h_tDuan = drCurrent.LineHeight;
                DrString t = (DrString)drCurrent.Childs[0];
                float h_wayz = t.GetLineIndex(drCurrent.Start) * drCurrent.LineHeight;
                if (drCurrent.Text.Length > 0 && drCurrent.Start > 0 && drCurrent.Text[drCurrent.Start - 1] == '\n') {
                    h_wayz += drCurrent.LineHeight;
                }
                if (h.InnerHeight + drCurrent.ScrollV < h_wayz) {
                    drCurrent.ScrollV = h_wayz - h.InnerHeight + drCurrent.PaddingBottom;
                }
                if (drCurrent.ScrollV + h_tDuan + drCurrent.PaddingTop > h_wayz) {
                    drCurrent.ScrollV = Math.Max(0, h_wayz - h_tDuan - drCurrent.PaddingTop);
                }

            }
        }
        /// <summary>
        /// Typed characters reach the editor only when an editor exists, its flag is clear and the
        /// focused node is not ReadOnly. Each accepted character rechecks scrolling, may open the
        /// lookup list, and runs onchange.
        /// </summary>
        public void _OnKeyPress(System.Object sender, System.Windows.Forms.KeyPressEventArgs e)
        {
            if (sedit == null || sedit.flag)
            {
                return;
            }
            if (drCurrent != null && drCurrent.sedit != null && !drCurrent.ReadOnly)
            {
                sedit = drCurrent.sedit;
                sedit.OnKeyPress(e);
                CheckScrollH();
                CheckScrollV();
                if (sedit.Command == "lookup")
                {
                    sedit.Command = "";
                    ShowLookup();
                }
                object onchange = drCurrent.dom.GetValue("onchange");
                if (onchange != null)
                {
                    Command(onchange, drCurrent, e);
                }
                drCurrent.CheckMode();
                Refresh();
            }
        }

        /// <summary>
        /// The hit node takes focus when it has a tab stop; otherwise its parent does when the
        /// parent has one. Focus is not re-fired when the node is already focused.
        /// </summary>
        public void _OnMouseDown(System.Object sender, System.Windows.Forms.MouseEventArgs e)
        {
            isMouseDown = true;
            drDown = drRoot.HitObj(e.X, e.Y);
            if (drDown != null)
            {
                if (drDown.Tab>=0)
                {
                    if (!drDown.Equals(drCurrent))
                    {
                        SetFocus(drDown);
                    }
                }
                else if (drDown.Parent != null && drDown.Parent.Tab >= 0)
                {
                    if (!drDown.Parent.Equals(drCurrent))
                    {
                        SetFocus(drDown.Parent);
                    }
                }
                CuCtr = drDown.dom;
                
            }
            // A press inside the focused editable node, or one of its children, handles the text.
            // A left press first closes any client popup, then places the caret or, with Shift
            // held, extends the selection. Example: Curr 10 and a Shift click at 4 give diff -6,
            // so Start and Curr become 4, End 10 and _Length 6. A right press shows the edit menu
            // and ends handling.
            if (drCurrent != null && drCurrent.Edit.Length > 0 && drDown != null)
            {
                if (drDown.Equals(drCurrent) || (drDown.Parent != null && drDown.Parent.Equals(drCurrent)))
                {
                    if (e.Button == MouseButtons.Left)
                    {
                        if (drCurrent.Client != null)
                        {
                            drCurrent.Client.dom.Delete();
                            drCurrent.Client = null;
                            Refresh();
                        }
                        int index = drDown.HitAtText(e.X, e.Y);
                        
                        if (drCurrent != null)
                        {
                            if (F.F11.IsShift)
                            {
                                int diffIndex = index - drCurrent.Curr;
                                drCurrent.Start = index;
                                drCurrent.Curr = index;
                                drCurrent.End = index - diffIndex;
                                sedit._Length = -diffIndex;
                            }
                            else
                            {
                                drCurrent.Start = index;
                                drCurrent.Curr = index;
                                drCurrent.End = index;
                                sedit._Length = 0;
                            }
                            sedit.Start = drCurrent.Curr;
                            TextCurrDown = index;
                        }
                        if (drCurrent != null)
                        {
                            drCurrent.IsFocus = true;
                            drCurrent.IsShowPointer = true;
                        }
                        Refresh();
                    }
                    if (e.Button == MouseButtons.Right)
                    {
                        ShowMenu("All:ctr.Host.Editor.All();Copy:ctr.Host.Editor.Copy();Paste:ctr.Host.Editor.Paste();Cut:ctr.Host.Editor.Cut();Clear:ctr.Host.Editor.Clear()");
                        Refresh();
                        return;
                    }
                }
            }
            if (drDown == null) return;
            // A right press anywhere under a node with a menu attribute makes that node current
            // without firing onleave or onfocus, so the popup attaches to it, and then ends
            // handling before any drag or toggle.
            DrObj menu = drDown.GetValue3("menu");
            if (e.Button == MouseButtons.Right && menu != null)
            {
                object oMenu = menu.dom.GetValue("menu");
                drCurrent = menu;
                ShowMenu(oMenu.ToString());
                Refresh();
                return;
            }
            pDown = new Point(e.X, e.Y);
            if (drDown == null) return;
            // For a radio, every other enabled, visible radio in the whole tree that shares this
            // dom Name gets index 0, so one per name stays selected.
            if (drDown.IsTougle)
            {
                drDown.Tougle();
                if (drDown.IsRadio)
                {
                    List<DrObj> list = new List<DrObj>();
                    LiTougle(list, drRoot.Childs, drDown.dom.Name);
                    foreach (DrObj d in list)
                    {
                        if (d.IsRadio && !d.Equals(drDown))
                        {
                            d.Update("index", 0);
                        }
                    }
                }
                Refresh();
            }
            // The handler runs now; isMouseDowning then lets _Tick repeat it until release.
            DrObj onmousedown = drDown.GetValue3("onmousedown");
            
            if (onmousedown != null)
            {

                object o = onmousedown.dom.GetValue("onmousedown");
                Command(o, onmousedown, e);
                if (!isMouseDowning)
                {
                    isMouseDowning = true;
                }
            }
            // Example: a resize strip with drag '.width' gives dragType width and targets the
            // strip's parent. The start rect and position are stored here so _OnMouseDrag can
            // apply the total offset.
            DrObj drag = drDown.GetValue3("drag");
            if (drag != null)
            {
                object o = drag.dom.GetValue("drag");
                dragType = o.ToString();
                drDownTarget = drag;
                if (dragType.StartsWith("."))
                {
                    dragType = dragType.Substring(1);
                    drDownTarget = drDownTarget.Parent;
                }
                rectDown = drDownTarget.Rect;
                pDownLT = new PointF(drDownTarget.IsLeft ? drDownTarget.Left : drDownTarget.AnchorX, drDownTarget.IsTop ? drDownTarget.Top : drDownTarget.AnchorY);
                isDragging = true;
            }
        }
        /// <summary>
        /// Passes a double click to the shared editor when the focused node has one, then repaints.
        /// </summary>
        public void _DoubleClick(System.Object sender, System.EventArgs e)
        {
            if (drCurrent != null && drCurrent.sedit!=null)
            {
                sedit.DB();
                Refresh();
            }
        }
        /// <summary>
        /// Release always ends dragging, pressing and autoscroll. Each button fires only when the
        /// handler node found at the release point equals the pressed node, so pressing one button
        /// and releasing over another fires nothing. Only the left click skips disabled nodes.
        /// </summary>
        public void _OnMouseUp(System.Object sender, System.Windows.Forms.MouseEventArgs e)
        {
            drUp = drRoot.HitObj(e.X, e.Y);
            isDragging = false;
            isMouseDown = false;
            isMouseScrolling = false;
            if (isMouseDowning)
            {
                isMouseDowning = false;
            }
            if (drUp == null) return;
            if (e.Button== MouseButtons.Left)
            {
                DrObj onclick = drUp.GetValue3("onclick");
                if (onclick != null && onclick.Equals(drDown) && !onclick.IsDisable)
                {
                    object o = onclick.dom.GetValue("onclick");
                    Command(o, onclick, e);
                    return;
                }
            }else if (e.Button == MouseButtons.Right) {
                DrObj onrclick = drUp.GetValue3("onrclick");
               
                if (onrclick != null && onrclick.Equals(drDown))
                {
                    object o = onrclick.dom.GetValue("onrclick");
                    System.Console.WriteLine("MouseUp" + o);
                    Command(o, onrclick, e);
                    return;
                }
            }else if (e.Button == MouseButtons.Middle)
            {

                DrObj onmclick = drUp.GetValue3("onmclick");
                if (onmclick != null && onmclick.Equals(drDown))
                {
                    object o = onmclick.dom.GetValue("onmclick");
                    System.Console.WriteLine("MouseUp" + o);
                    Command(o, onmclick, e);
                }
            }
        }
        /// <summary>
        /// Outside a drag it tracks hover, sets the cursor and, with the button held, extends the
        /// text selection. During a drag, hover stays frozen and the move goes to _OnMouseDrag. In
        /// both cases the hovered node's onmousemove runs.
        /// </summary>
        public void _OnMouseMove(System.Object sender, System.Windows.Forms.MouseEventArgs e)
        {
            bool IsRefresh = false;
            if (!isDragging)
            {
                DrObj dr = drRoot.HitObj(e.X, e.Y);
                pMove = new Point(e.X, e.Y);
                if (dr == null)
                {
                    if (drHover != null)
                    {
                        HandleEvent(drHover, "onmoveout", e);
                        drHover = null;
                    }
                    F11.Cursor = Cursors.Default;
                    return;
                }

                // A change of node fires onmoveout on the old node before onhover on the new one;
                // moving within the same node fires neither.
                if (dr != null && !dr.Equals(drHover))
                {
                    if (drHover != null) HandleEvent(drHover, "onmoveout", e);
                    drHover = dr;
                    HandleEvent(drHover, "onhover", e);
                }
                drHover = dr;
                if (drHover == null) return;
                if (drHover.DefaultCursor != F11.Cursor)
                {
                    F11.Cursor = drHover.DefaultCursor;
                }
                if (isMouseDown)
                {
                    if (drCurrent != null && drCurrent.TextPointer)
                    {
                        if (drHover.Equals(drCurrent) || (drHover.Parent != null && drHover.Parent.Equals(drCurrent)))
                        {
                            DrObj tobj = drHover;
                            int ix = tobj.HitAtText(e.X, e.Y);
                            // Extends from the press anchor in either direction. Example: anchor
                            // 5, pointer at 9 gives Start 5, End 9, Curr 9 and _Length -4; pointer
                            // at 2 gives Start 2, End 5 and _Length 3.
                            if (ix != TextCurrDown && ix >= 0)
                            {
                                int factoryIndex = ix - TextCurrDown;
                                drCurrent.Curr = ix;
                                if (factoryIndex > 0)
                                {
                                    drCurrent.End = ix;
                                    drCurrent.Start = ix - factoryIndex;
                                }
                                else
                                {
                                    drCurrent.Start = ix;
                                    drCurrent.End = ix - factoryIndex;
                                }
                                if (sedit != null)
                                {
                                    sedit._Length = -factoryIndex;
                                    sedit.Start = ix;
                                }
                                IsRefresh = true;
                                // The edge zone is the smaller of 30 and a quarter of the node
                                // height: height 40 gives 10, and a pointer within 10 pixels of an
                                // edge scrolls 5 that way. The edges are checked left, right, top,
                                // bottom, and only the first match scrolls.
                                float amv = Math.Min(30, drCurrent.Height / 4);
                                if (drCurrent.X + amv > e.X)
                                {
                                    drCurrent.DoScrollH(-amv / 2);
                                    isMouseScrolling = true;
                                }
                                else if (drCurrent.X+drCurrent.Width - amv < e.X)
                                {
                                    drCurrent.DoScrollH(amv / 2);
                                    isMouseScrolling = true;
                                }
                                else if (drCurrent.Y + amv > e.Y)
                                {
                                    drCurrent.DoScrollV(-amv / 2);
                                    isMouseScrolling = true;
                                }
                                else if (drCurrent.Y + drCurrent.Height - amv < e.Y)
                                {
                                    drCurrent.DoScrollV(amv / 2);
                                    isMouseScrolling = true;
                                }
                                else
                                {
                                    isMouseScrolling = false;
                                }

                            }
                        }
                    }
                }
            }
            if (isDragging)
            {
                IsRefresh = true;
                _OnMouseDrag(sender, e);
            }
            if (drHover != null && drHover.dom != null)
            {
                object onmousemove = drHover.dom.GetValue("onmousemove");
                if (onmousemove != null)
                {
                    Command(onmousemove, drHover, e);
                }
            }
            if (IsRefresh)
            {
                Refresh();
            }
        }
        /// <summary>
        /// Every case computes from the press-time position and size plus the total offset since
        /// the press. width0 and height0 move the near edge and shrink by the same amount, so the
        /// far edge stays put: width 300 dragged right by 20 gives XX +20 and Width 280.
        /// </summary>
        public void _OnMouseDrag(System.Object sender, System.Windows.Forms.MouseEventArgs e)
        {
            float xv = e.X - pDown.X;
            float yv = e.Y - pDown.Y;
            switch (dragType) {
                case "width0":
                    drDownTarget.XX = pDownLT.X + xv;
                    drDownTarget.Width = rectDown.Width - xv;
                    break;
                case "width":
                    drDownTarget.Width = rectDown.Width + xv;
                    break;
                case "columnwidth":
                    drDownTarget.Width = rectDown.Width + xv;
                    break;
                case "columnmove":
                    drDownTarget.XX = pDownLT.X + xv;
                    drDownTarget.YY = pDownLT.Y + yv;
                    break;
                case "height0":
                    drDownTarget.YY = pDownLT.Y + yv;
                    drDownTarget.Height = rectDown.Height - yv;
                    break;
                case "height":
                    drDownTarget.Height = rectDown.Height + yv;
                    break;
                case "resize":
                    drDownTarget.Width = rectDown.Width + xv;
                    drDownTarget.Height = rectDown.Height + yv;
                    break;
                case "v":
                    drDownTarget.YY = pDownLT.Y + yv;
                    break;
                // Clamps the knob inside its parent and reports its position as a 0 to 1 fraction
                // to the grandparent. Example: InnerHeight 200, knob height 40, YY 80 gives 80 /
                // 160 = 0.5.
                case "vm":
                    drDownTarget.YY = Math.Min(Math.Max(0, pDownLT.Y + yv), drDownTarget.Parent.InnerHeight - drDownTarget.Height);
                    drDownTarget.Parent.Parent.OnEvent(dragType, drDownTarget, drDownTarget.YY/ (drDownTarget.Parent.InnerHeight - drDownTarget.Height));
                    break;
              case "scrollv":
                    drDownTarget.YY = pDownLT.Y + yv;
                    break;
                case "scrollv1":
                    drDownTarget.YY = Math.Min(drDownTarget.Parent.Height - drDownTarget.Height, Math.Max(0, pDownLT.Y + yv));
                    break;
                case "h":
                    drDownTarget.XX = pDownLT.X + xv;
                    break;
                case "hm":
                    drDownTarget.XX = Math.Min(Math.Max(0, pDownLT.X + xv), drDownTarget.Parent.InnerWidth - drDownTarget.Width);
                    drDownTarget.Parent.Parent.OnEvent(dragType, drDownTarget, drDownTarget.XX / (drDownTarget.Parent.InnerWidth - drDownTarget.Width));
                    break;
                // Moves the thumb freely, sets the parent's horizontal scroll from the thumb's
                // fraction of the free width, and records the thumb as the parent's scrH.
                case "scrollh":
                    drDownTarget.XX = pDownLT.X + xv;
                    drDownTarget.Parent.SetScrollH(drDownTarget.AnchorX / (drDownTarget.Parent.Width - drDownTarget.Width));
                    drDownTarget.Parent.scrH = drDownTarget;
                    break;
                // Clamps the thumb to its parent and applies the fraction to the grandparent
                // instead of the parent.
                case "scrollh1":
                    drDownTarget.XX = Math.Min(drDownTarget.Parent.Width - drDownTarget.Width, Math.Max(0, pDownLT.X + xv));
                    drDownTarget.Parent.Parent.SetScrollH(drDownTarget.AnchorX / (drDownTarget.Parent.Width - drDownTarget.Width));
                    drDownTarget.Parent.Parent.scrH = drDownTarget;
                    break;
                // scrollx and scrolly do not move the target; they only pass its current fraction
                // to the node's onscrollx or onscrolly handler.
                case "scrollx":
                   if(drDownTarget.dom.GetValue("onscrollx") != null)
                    {
                        Command(drDownTarget.dom.GetValue("onscrollx"), drDownTarget, drDownTarget.AnchorX / (drDownTarget.Parent.Width - drDownTarget.Width));
                    }
                    break;
                case "scrolly":
                    if (drDownTarget.dom.GetValue("onscrolly") != null)
                    {
                        Command(drDownTarget.dom.GetValue("onscrolly"), drDownTarget, drDownTarget.AnchorY/ (drDownTarget.Parent.Height - drDownTarget.Height));
                    }
                    break;
                // Moves the whole window. Subtracting the press point from the pointer's screen
                // position keeps the grab offset inside the window constant.
                case "moveform":
                    Point p = F.F11.PointToScreen(e.Location);
                    F.F11.Location =new Point(p.X - pDown.X,p.Y - pDown.Y);
                    break;
                // Moves like the default case and also brings the node's dom to the front on every
                // move.
                case "movefront":
                    drDownTarget.XX = pDownLT.X + xv;
                    drDownTarget.YY = pDownLT.Y + yv;
                    drDownTarget.dom.Front();
                    break;
                default:
                    drDownTarget.XX = pDownLT.X + xv;
                    drDownTarget.YY = pDownLT.Y + yv;
                    break;
            }
            
        }

            
        /// <summary>
        /// Uses the nearest scroll attribute at or above the hovered node. A value such as 'y|x'
        /// picks the second part when Ctrl is held, otherwise the first. x and y step by Delta / 20
        /// in integer math, so a delta of 120 moves 6; xm and ym pass the full negated delta to
        /// DoScroll; table does nothing.
        /// </summary>
        public void _OnMouseWheel(System.Object sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (drHover != null)
            {
                DrObj onscroll = drHover.GetValue3("scroll");
                if (onscroll != null)
                {
                    object o = onscroll.dom.GetValue("scroll");
                    if (o != null)
                    {
                        string s = o.ToString().ToLower();
                        if (s.IndexOf("|") >= 0)
                        {
                            string[] p = s.Split('|');
                            if (F.F11.IsCtrl && p.Length > 1)
                            {
                                s = p[1];
                            }
                            else
                            {
                                s = p[0];
                            }
                        }
                        switch (s) {
                            case "table":
                                break;
                            case "x":
                                onscroll.ScrollH -= e.Delta / 20;
                                Refresh();
                                break;
                            case "xm":
                                onscroll.DoScrollH(-e.Delta);
                                Refresh();
                                break;
                            case "y":
                                onscroll.ScrollV -= e.Delta / 20;
                                Refresh();
                                break;
                            case "ym":
                                onscroll.DoScrollV(-e.Delta );
                                Refresh();
                                break;
                        }
                    }
                }
                // A separate mousewheel attribute forwards the raw delta as an event to the node's
                // container parent when it has one, otherwise to the node itself.
                onscroll = drHover.GetValue3("mousewheel");
                if (onscroll != null)
                {
                    if (onscroll.Parent != null && onscroll.Parent.IsContainer)
                    {
                        onscroll.Parent.OnEvent("mousewheel", onscroll, e.Delta);
                    }
                    else
                    {
                        onscroll.OnEvent("mousewheel", onscroll, e.Delta);
                    }
                    Refresh();
                }
            }

        }
        /// <summary>
        /// Only the first dropped file's full path is queued, as a drop event on the dom of the
        /// node under the drop point; its ondrop handler runs on a later _Tick. A drop without file
        /// data is ignored.
        /// </summary>
        public void _OnDragDrop(object sender, System.Windows.Forms.DragEventArgs e)
        {
            e.Effect = DragDropEffects.None;
            Point cp = F.F11.PointToClient(new Point(e.X, e.Y));
            // 当前所在控件对象
            DrObj target = drRoot.HitObj(cp.X, cp.Y);
            // 鼠标下没有控件，则未坐标0点
            if (target == null) target = drRoot;
            System.Array files = e.Data.GetData(DataFormats.FileDrop) as System.Array;
            if (files == null || files.Length == 0) return;
            List<string> cols = new List<string>();
            foreach(var item in files)
            {
                System.IO.FileInfo fi = new System.IO.FileInfo(item.ToString());
                cols.Add(fi.FullName);
            }
            OnEvent(null,"drop", target.dom, cols[0]);
        }
        /// <summary>
        /// Accepting with Copy is what lets a later drop arrive with file data.
        /// </summary>
        public void _OnDragEnter(object sender, System.Windows.Forms.DragEventArgs e)
        {
            if (!F.F11.Capture)
            {
                F.F11.Capture = true;
            }
            e.Effect = DragDropEffects.Copy;
        }

        /// <summary>
        /// Target is stored on both this object and drRoot before HTML is assigned, because the
        /// HTML setter loads markup against Target. A Tiken is expected to hold a token list in
        /// Value, and the markup comes from Fi.Template over those tokens and obj; any other value
        /// is used through ToString.
        /// </summary>
        public void Show(Object html, object obj)
        {
            F.Hash = Ctrs;
            if (html is Tiken)
            {
                tem = (List<Tiken>)((Tiken)html).Value;
                Target = obj;
                drRoot.Target = Target;


                HTML = Fi.Template(tem, obj);
            }
            else
            {
                Target = obj;
                drRoot.Target = obj;
                HTML = html.ToString();
            }
        }
        public void Render()
        {

            Fi.Template(tem, Target);
            new DOM();
        }
        /// <summary>
        /// Collects every descendant of d in depth-first pre-order; d itself is not added.
        /// </summary>
        void DomFlat(List<DOM> list, DOM d)
        {
            foreach (DOM item in d.Childs)
            {
                list.Add(item);
                DomFlat(list, item);
            }
        }
       
        /// <summary>
        /// Tab order is the pre-order position in the tree, not the Tab value. The index wraps to
        /// the start, and a current node missing from the list has IndexOf -1, which gives 0.
        /// </summary>
        void NextCtr()
        {
            List<DrObj> drs = new List<DrObj>();
            Li(drs, drRoot.Childs);
            if (drs.Count == 0) return;
            if (drCurrent == null)
            {
                SetFocus(drs[0]);
                return;
            }
            int index = drs.IndexOf(drCurrent);
            index = (index + 1) % drs.Count;
            drCurrent.IsFocus = false;
            SetFocus(drs[index]);
        }
        /// <summary>
        /// Adding Count - 1 before the modulo steps back without going negative: with 5 stops and
        /// current index 0, (0 + 4) % 5 = 4 wraps to the last.
        /// </summary>
        void PreviousCtr()
        {
            List<DrObj> drs = new List<DrObj>();
            Li(drs, drRoot.Childs);
            if (drs.Count == 0) return;
            if (drCurrent == null)
            {
                SetFocus(drs[0]);
                return;
            }
            int index = drs.IndexOf(drCurrent);
            index =( index + drs.Count-1) % drs.Count;
            drCurrent.IsFocus = false;
            SetFocus(drs[index]);
        }
        /// <summary>
        /// Fires onleave on the previous node, then on any other node still marked focused. The
        /// previous node's own onleave has already cleared its IsFocus, so the loop does not repeat
        /// it. Nodes outside the tab walk are not found by the loop. onfocus on the new node runs
        /// last.
        /// </summary>
        public void SetFocus(DrObj dr) {
            if (drCurrent != null && !drCurrent.Equals(dr))
                HandleEvent(drCurrent, "onleave", null);
         
            List<DrObj> drs = new List<DrObj>();
            Li(drs, drRoot.Childs);
            foreach (DrObj d in drs)
            {
                if (d.IsFocus)
                {
                    HandleEvent(d, "onleave", null);
                }
            }
            drCurrent = dr;
            sedit = drCurrent.sedit;
            HandleEvent(drCurrent, "onfocus", null);
        }
        /// <summary>
        /// A disabled or hidden node excludes its whole subtree, not just itself.
        /// </summary>
        void Li(List<DrObj> drs, List<DrObj> list)
        {
            foreach (var item in list)
            {
                if (item.IsDisable) continue;
                if (!item.IsVisible) continue;
                if (item.Tab >= 0 ) drs.Add(item);
                Li(drs, item.Childs);
            }
        }
        /// <summary>
        /// Same walk as Li, collecting nodes with a non-empty BindName.
        /// </summary>
        void LiBind(List<DrObj> drs, List<DrObj> list)
        {
            foreach (var item in list)
            {
                if (item.IsDisable) continue;
                if (!item.IsVisible) continue;
                if (item.BindName.Length>0 ) drs.Add(item);
                LiBind(drs, item.Childs);
            }
        }
        /// <summary>
        /// Same walk as Li, collecting toggle nodes whose dom Name matches name.
        /// </summary>
        void LiTougle(List<DrObj> drs, List<DrObj> list, string name)
        {
            foreach (var item in list)
            {
                if (item.IsDisable) continue;
                if (!item.IsVisible) continue;
                if (item.IsTougle && item.dom.Name == name) drs.Add(item);
                LiTougle(drs,item.Childs, name);
            }
        }
        /// <summary>
        /// The node's markup handler for the event runs first; the built-in state change follows.
        /// onfocus loads the editor into an editable node and delays the blink, onleave ends
        /// editing, resets horizontal scroll and deletes any client popup, and the hover events set
        /// IsHover and repaint only when CheckMode reports a change.
        /// </summary>
        void HandleEvent(DrObj dr, string evt,object e)
        {
            if (dr.dom != null)
            {
                object onclick = dr.dom.GetValue3(evt);
                if (onclick != null)
                {
                    Command(onclick, dr, e);
                }
            }

            switch (evt)
            {
                case "onfocus":
                    dr.IsFocus = true;
                    if (dr.Edit.Length > 0)
                    {
                        if (dr.sedit != null) {
                            dr.IsEditing = true;
                            dr.IsShowPointer = true;
                            wait = 36;
                            sedit = dr.sedit;
                            sedit.Load(dr);
                        }
                    }
                    dr.ScrollAuto();
                    CheckStatus(dr);
                    dr.CheckMode();
                    break;
                case "onleave":
                    dr.IsEditing = false;
                    dr.IsFocus = false;
                    dr.ScrollH = 0;
                    if (dr.CheckMode()) {
                        Refresh();
                    }
                    CheckStatus(dr);
                    if (dr.Client != null)
                    {
                        dr.Client.dom.Delete();
                        dr.Client = null;
                        Refresh();
                    }
                    break;
                case "onmoveout":
                    dr.IsHover = false;
                    CheckStatus(dr);
                    if (dr.CheckMode()) {
                        Refresh();
                    }
                    break;
                case "onhover":
                    dr.IsHover = true;
                    CheckStatus(dr);
                    if (dr.CheckMode()) {
                        Refresh();
                    }
                    break;
            }
            
        }

        void CheckStatus(DrObj dr)
        {
        }
        /// <summary>
        /// CuCtr is set before anything runs, so commands see the node that triggered them. A
        /// string goes to Fi.RunAll, and a function token goes to Fi.RunFunction1 with the event
        /// object as its only argument; other tokens and values run nothing. Every path repaints.
        /// </summary>
        void Command(object cmd, DrObj ctr, object e)
        {
            CuCtr = ctr.dom;
            if (cmd is string) {
                Fi.RunAll(cmd.ToString(), Target);
                Refresh();
            }
            else if (cmd is Tiken) {
                Tiken tk = (Tiken)cmd;
                if (tk.Type == TikenType.Function) Fi.RunFunction1(tk, new object[] { e }, Target);
                Refresh();
            }
            else
            {
                Refresh();
            }
        }
        /// <summary>
        /// Lists at most 11 suggestions starting five before the selected one: SelectedIndex 8
        /// shows items 3 through 13 when they exist. The selected row gets a different fill, and
        /// clicking a row calls LookupSelect with its index on the host and deletes the list. With
        /// no rows, the client popup is cleared.
        /// </summary>
        void ShowLookup()
        {
            string ss = "";
            int ii = 0;
            for(int i= Math.Max(0,sedit.SelectedIndex-5); i < sedit.FilterList.Count; i++)
            {
                ss += "<box fill='white' canselecttext=false cursor='hand' padding='4 12' isbox=true istextsize=true width=250 height=27  " + (i == sedit.SelectedIndex ? " fill='#B5DEFF' " : " fill='white' ") + " onclick='ctr.Parent.Host.LookupSelect(" + i + ") ctr.Parent.Delete()' >" + sedit.FilterList[i] + "</box>";
                ii++;
                if (ii > 10) break;
            }
            if (ss.Length == 0)
            {
                drCurrent.dom.SetClient("");
                return;
            }
            drCurrent.dom.SetClient("<r width='auto' border='gray' height='auto' fill='white' position='lookup' layout='column' shadow='gray 4' zindex=4>" + ss + "</r>");
        }
        /// <summary>
        /// Takes entries in the form Label:command separated by semicolons; entries without a
        /// colon, or starting with one, are skipped, and at most 11 are kept. Each command gets
        /// ctr.Parent.Delete() appended so choosing an item closes the menu. The popup attaches to
        /// drRoot.dom at the mouse position.
        /// </summary>
        public void ShowMenu(string menuContent)
        {
            string[] ss = menuContent.Split(';');
            string s = "";
            int i = 0;
            foreach (string ssss in ss)
            {
                int n = ssss.IndexOf(':');
                if (n > 0)
                {
                    string key = ssss.Substring(0, n);
                    string value = ssss.Substring(n + 1);
                    s += "<box fill='white' canselecttext=false cursor='hand' padding='4 12' istextsize=true isbox=true minwidth=100 height=27  fill='white' hover={fill='#B5DEFF'}  onclick='" + value + " ctr.Parent.Delete()' >" + key + "</box>";
                    i++;
                    if (i > 10) break;
                }
            }
            if (s.Length == 0)
            {
                drCurrent.dom.SetClient("" ,drRoot.dom);
                return;
            }
            drCurrent.dom.SetClient("<r width='auto' border='gray' height='auto' fill='white'  position='mouse' layout='column' shadow='gray 4' zindex=4>" + s + "</r>",drRoot.dom);
        }
        /// <summary>
        /// Shows the content in a popup at the pointer position, attached to drRoot.dom through the
        /// focused node.
        /// </summary>
        public void Tip(string content)
        {
            drCurrent.dom.SetClient("<r width='auto' border='gray' height='auto' fill='white' position='pointer' layout='line' shadow='gray ' padding=8 exist=1000>" + content + "</r>", drRoot.dom);
        }
        /// <summary>
        /// Does nothing when no node has focus.
        /// </summary>
        public void Host(string content)
        {
           if(drCurrent!=null) drCurrent.dom.SetHost(content);
            
        }
        /// <summary>
        /// Appends a small notice box at the bottom right of the current DOM; clicking it deletes
        /// it.
        /// </summary>
        public void Notify(string content)
        {
            dom.Append("<r padding=4 fill='#E3E3E3' width='auto' height='auto' right=4 bottom=4 onclick='ctr.Delete()' exist=1000  >" + content + "</r>");
        }
        /// <summary>
        /// Same as Notify, but at the bottom left and with a larger exist value.
        /// </summary>
        public void Status(string content)
        {
            dom.Append("<r padding=4 fill='#E3E3E3' width='auto' height='auto' left=4 bottom=4 onclick='ctr.Delete()' exist=4000  >" + content + "</r>");
        }
        /// <summary>
        /// Appends a bordered message box centred on both axes with a high zindex; clicking it
        /// deletes it.
        /// </summary>
        public void Message(string content)
        {
            dom.Append("<r padding=10 fill='white' border='gray' fill='white' width='auto' height='auto' istextsize=true center=0 middle=0 onclick='ctr.Delete()' exist=4000 zindex=1000 >" + content + "</r>");
        }
        /// <summary>
        /// The title is inserted as raw markup. Win2 wraps the content in a padded paragraph, Win3
        /// in a fill-docked tabox, Win1 in a tabox marked color and edit 'code', and Win0 inserts
        /// it unchanged.
        /// </summary>
        public void Win2(string title ,string content)
        {
            string o_s = ss.Replace("{title}",title).Replace("{content}", "<p padding=8 isclip=false>" + content + "</p>");
            dom.Append(o_s);
        }
        public void Win3(string title, string content)
        {
            string o_s = ss.Replace("{title}", title).Replace("{content}", "<tabox padding=8 dock='fill' round=0>" + content + "</tabox>");
            dom.Append(o_s);
        }
        public void Win1(string title, string content)
        {
            string o_s = ss.Replace("{title}",title).Replace("{content}",  "<tabox color='code' edit='code' padding=8 dock='fill'  round=0>" + content + "</tabox>" );
             dom.Append(o_s);
        }
        public void Win0(string title, string content)
        {
            string o_s = ss.Replace("{title}", title).Replace("{content}", content);
            dom.Append(o_s);
        }
        /// <summary>
        /// Tick countdown for the caret blink, described under _Tick.
        /// </summary>
        int wait = 0;
    }
}
