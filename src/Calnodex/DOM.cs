/*
 * Turns an HTML-like markup string into a tree of DOM nodes and mirrors that tree into DrObj draw
 * objects. The parsers scan markup left to right, make nodes for non-blank text and for tags, run
 * each start tag's head text through Fi.RunAll, and recurse into bodies. ToDr then walks the
 * nodes, fills unset keys from Cache.Theme and builds a DrObj tree in the same child order; Append
 * and Prepend add to both trees at matching positions. Edits call SetChanged so the Html getter
 * rebuilds markup lazily. The remaining members forward editing, binding, docking and host or
 * client links to the node's DrObj.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Calnodex;
using System.Drawing;
using System.Windows.Forms;
using System.Diagnostics;
namespace Calnodex
{
    public class DOM : Obj
    {

        #region[Properties]


        /// <summary>
        /// Tag name is taken from the start tag up to the first space. It stays empty for text
        /// nodes, which is how ToDr and DrChild tell text from elements.
        /// </summary>
        public string Tag = "";

        public string Name = "";
        /// <summary>
        /// Head holds the start-tag text after the tag name, without the angle brackets or a
        /// trailing slash, e.g. "x=1" for "&lt;b x=1&gt;". It is the string handed to Fi.RunAll.
        /// </summary>
        public string Head = "";
        /// <summary>
        /// Raw inner markup between the start tag and the closing tag, as cut by the parser. The
        /// Html getter replaces it with BodyText() when it rebuilds a paired tag.
        /// </summary>
        public string _Body = "";
        public string Text = "";
        public object Value = "";
        /// <summary>
        /// When this is set before the body is read, the body is kept as plain Text instead of
        /// being parsed into child nodes. ParserBody then finds the closing tag with a plain
        /// case-insensitive search.
        /// </summary>
        public bool BodyIsText = false;
        /// <summary>
        /// Stays true for self-closing tags and text nodes. The parsers set it false once they see
        /// a start tag without a trailing slash, which switches the Html getter to the paired form.
        /// </summary>
        public bool IsSingle = true;

        public bool NoHead = false;

        /// <summary>
        /// Offset of the node's first character in the string given to the parser, plus that call's
        /// start argument. Nested bodies are parsed with start 0, so for children the offset is
        /// relative to the parent's _Body, which ShowChildHead relies on.
        /// </summary>
        public int StartIndex;
        /// <summary>
        /// Offset just past the '&gt;' of a paired start tag, counted the same way as StartIndex.
        /// </summary>
        public int BodyIndex;
        /// <summary>
        /// Dirty flag. SetChanged sets it on this node and all its ancestors; the Html setter
        /// clears it, and so does the getter after rebuilding.
        /// </summary>
        public bool IsChange;
        /// <summary>
        /// Draw object this node is rendered through. ToDr sets the link in both directions, and
        /// many members below do nothing or return defaults while it is null.
        /// </summary>
        public DrObj Draw;

        /// <summary>
        /// Object that head expressions read from during ParserBody and Parser, where it becomes
        /// Inherit. The parsers hand it down to every child node they create.
        /// </summary>
        public object Target;

        public List<object> Events = new List<object>();

        /// <summary>
        /// Holds whatever F.PlayVideo returned; Stop treats it as a Process.
        /// </summary>
        public object PP;
        /// <summary>
        /// Returned by GetValue("evt").
        /// </summary>
        public object Evt;
        #endregion

        #region[Funtions]


        //Load Tag from theme cache
        public void LoadTag(string tagname)
        {
            // Copies theme values only for keys this node has not set. GetValue supplies defaults
            // for rote, index, zoom, zoomx, zoomy and check, so those keys never read as unset and
            // are never taken from the theme.
            if (Cache.Theme.ContainsKey(tagname))
            {
                Obj o = Cache.Theme[tagname];
                for (int i = 0; i < o.Field.Keys.Count; i++)
                {
                    string key = o.Field.Keys[i];
                    if (GetValue(key) == null)
                    {
                        SetValue(key, o.GetValue(key));
                    }
                }


            }
        }

        /// <summary>
        /// Assigning Body replaces the node's content. A text body goes to Text; any other body
        /// clears both the child nodes and the draw children and is reparsed. The draw tree is then
        /// rebuilt from Draw, and ToDr returns at once when Draw is null.
        /// </summary>
        public string Body{
        get { return _Body; }
        set
        {
            _Body = value;
            if (BodyIsText)
            {
                Text = _Body;
             }
             else
             {
                 this.Clear();
                 this.ParserBody(_Body);

             }
             this.ToDr(this.Draw);

        
        }
        }
        private string  _Html="";
        /// <summary>
        /// Reading Html rebuilds the markup only while IsChange is set. Writing it stores the
        /// string and clears IsChange, so later reads return exactly what was written until
        /// SetChanged runs.
        /// </summary>
        public string Html
        {
            set {
                _Html = value;
                IsChange = false;
            }
            get
            {
                if (IsChange)
                {
                    
                    // The self-closing form is rebuilt only for tagged nodes. Text nodes, whose
                    // Tag is empty, keep their stored string.
                    if (IsSingle)
                    {
                        if (Tag.Length > 0)
                        {
                            _Html = "<" + Tag + " " + Head + "/>";
                        }
                    }
                    else 
                    {
                        // The paired form re-serialises every child through its own Html getter.
                        // Tag "b", Head "x=1" and one text child "hi" give "<b x=1>hi</b>". An
                        // empty Head still leaves the space, as in "<b >".
                        _Body = BodyText();
                        _Html = "<" + Tag + " " + Head + ">" + _Body + "</" + Tag + ">";
                    
                    
                    }
                    IsChange = false;
                }
                return _Html;
            }

        }

        /// <summary>
        /// Resolves the host through the draw tree: this node's own Draw.Host first, otherwise the
        /// draw parent's Host, otherwise null. The setter writes to the DOM of the current
        /// Draw.Host, so a host must already be linked.
        /// </summary>
        public DOM Host
        {
            get
            {
                if (Draw.Host!=null)
                return Draw.Host.dom;
                else
                    if(Draw.Parent.Host!=null)
                        return Draw.Parent.Host.dom;
                    return null;
            }
            set
            {
                
                Draw.Host.dom = value;
            }
        }

        /// <summary>
        /// Text editor attached to the draw object, or null when the node is not drawn.
        /// </summary>
        public StringEdit Editor
        {
            get
            {
                if (Draw != null)
                    return Draw.sedit;
                return null;
            }
 
        }


        /// <summary>
        /// Loads markup into this node. Draw is assigned before Clear so the old draw children are
        /// removed too, and Target is set before parsing so head expressions read from it.
        /// </summary>
        public void LoadHtml(object target,DrObj draw, string html)
        {
            Draw = draw;
           
            Clear();
            Target = target;
            ParserBody(html);
            // Layout and clipping are set after parsing, so they land on this root node and are
            // not seen by the heads of its children while they run.
            SetValue("layout", "line");
            SetValue("isclip",false);            
            Draw.DefaultFont();
            ToDr(Draw);

        }

        /// <summary>
        /// Runs the content through F.RemoveComment and parses it with offsets counted from 0. New
        /// children are appended to the existing Childs, which are not cleared here.
        /// </summary>
        public void ParserBody(string content)
        {
            
            content = F.RemoveComment(content);
            ParserBody(content, 0);
        }

        /// <summary>
        /// Single left-to-right scan. Non-blank text between tags becomes a tag-less node, each
        /// start tag becomes a child whose head is run, and a paired tag's body is cut out and
        /// parsed recursively. Example: "ab&lt;b x=1&gt;hi&lt;/b&gt;c" gives a text node "ab" at 0,
        /// a b node with Head "x=1" and body "hi" at 2, and a text node "c" at 15.
        /// </summary>
        public void ParserBody(string content, int start)
        {
           
            // prev marks the first character not yet assigned to any node.
            int prev = 0;
           

            int end = 0;

            for (int index = 0; index < content.Length; index++)
            {

                char ch = content[index];
                if (ch == '<')
                {
                    // A text node is emitted only when at least one character lies between prev
                    // and this '<'.
                    if (index - 1 >= prev)
                    {
                        DOM d = new DOM();

                        d.Parent = this;
                        d.Target = Target;

                        d.Html = content.Substring(prev, index - prev);
                        d.StartIndex = prev + start;
                        if (d.Html.Trim().Length > 0)
                            Childs.Add(d);
                    }

                    // The result is used as the index of the '>' that ends this start tag. Zero or
                    // less means none was found; prev then stays put, so the '<' ends up inside
                    // the next text node.
                    end = F1.FindEndTagHtmlIndexAllowString(content, index + 1);
                    if (end > 0)
                    {

                        DOM dom = new DOM();
                        // The node is added before its head runs, so its place among its siblings
                        // follows markup order.
                        Childs.Add(dom);

                        dom.Parent = this;
                        dom.Target = Target;
                        dom.Head = content.Substring(index + 1, end - index - 1);
                        dom.StartIndex = index+start;
                        // The first space is found before the trailing slash is removed. For "<br
                        // />" the Head becomes "br ", the tag is "br" and the head is empty.
                        int ind = dom.Head.IndexOf(' ');
                        if (dom.Head.EndsWith("/"))
                        {

                            dom.Head = dom.Head.Substring(0, dom.Head.Length - 1);
                            if (ind > 0)
                            {
                                dom.Tag = dom.Head.Substring(0, ind);
                                dom.Head = dom.Head.Substring(ind + 1);

                            }
                            else
                            {

                                dom.Tag = dom.Head.Substring(0, dom.Head.Length);
                                dom.Head = "";
                            }
                            // A self-closing tag's Html is the whole start tag, and scanning
                            // resumes just past its '>'.
                            dom.Html = content.Substring(index, end - index + 1);
                            prev =  end+1;
                            index = end;

                            if (dom.Head.Length > 0)
                            {
                                // The head runs with InheritGet on, InheritSet off and Inherit set
                                // to Target. Afterwards Parent is set back to this node and
                                // InheritGet is switched off.
                                dom.InheritGet = true;
                                dom.InheritSet = false;
                                dom.Inherit = (Obj)Target;
                                Fi.RunAll(dom.Head, dom);
                                dom.Parent = this;
                                dom.InheritGet = false;
                            }
                        }
                        else
                        {
                            dom.IsSingle = false;
                            dom.BodyIndex = end + 1 + start;
                            if (ind > 0)
                            {
                                dom.Tag = dom.Head.Substring(0, ind);
                                dom.Head = dom.Head.Substring(ind + 1);

                            }
                            else
                            {
                                dom.Tag = dom.Head;
                                dom.Head = "";
                            }

                            if (dom.Head.Length > 0)
                            {
                                dom.InheritGet = true;
                                dom.InheritSet = false;
                                dom.Inherit = (Obj)Target;
                                Fi.RunAll(dom.Head, dom);
                                dom.Parent = this;
                                dom.InheritGet = false;
                            }

                            // If the head set BodyIsText, the node ends at the first matching
                            // closing tag found by a plain case-insensitive search, so '<' inside
                            // its body is not parsed. Otherwise F1.FindStartCloseTagHtmlIndex
                            // gives the index of the closing tag's '<'.
                            int endclose = dom.BodyIsText ? content.IndexOf("</" + dom.Tag + ">", end, StringComparison.InvariantCultureIgnoreCase) : F1.FindStartCloseTagHtmlIndex(content, end, dom.Tag.ToLower());
                            if (endclose > 0)
                            {
                                // closeindex is the '>' of the closing tag: for "</b>" starting at
                                // 11 it is 11 + 1 + 2 = 14.
                                int closeindex = endclose + dom.Tag.Length + 2;

                                // The body runs from just after the start tag's '>' to just before
                                // the closing '<'. With '>' at 8 and '<' at 11, it is the two
                                // characters at 9 and 10.
                                dom._Body = content.Substring(end + 1, endclose - 1 - end);

                                dom.Html = content.Substring(index, closeindex - index + 1);
                                index = closeindex;
                                char c = content[closeindex];
                                prev = closeindex + 1;

                                if (dom._Body.Length > 0)
                                {
                                    if (dom.BodyIsText)
                                    {
                                        dom.Text = dom._Body;
                                    }
                                    else
                                    {
                                        // The recursion passes no start offset, so StartIndex
                                        // values inside the body count from the body's first
                                        // character.
                                        dom.ParserBody(dom._Body);
                                    }
                                }

                            }
                            else
                            {
                                // A tag with no closing tag holds no body; the text goes on after it.
                                prev = end + 1;
                                index = end;
                            }


                        }


                    }
                }
            }
            // Text after the last tag becomes a final node unless it is blank.
            if (prev < content.Length)
            {
                DOM dom = new DOM();
                dom.Html = content.Substring(prev);
                dom.Parent = this;
                dom.Target = Target;
                dom.StartIndex = prev+start;
                if (dom.Html.Trim().Length > 0)
                    Childs.Add(dom);

            }

        }




        /// <summary>
        /// Same scan as ParserBody, with three differences: no inheritance setup around the head,
        /// no RemoveComment step, and the closing tag is always found with
        /// F1.FindStartCloseTagHtmlIndex, even when BodyIsText is set.
        /// </summary>
        public void ParserBodyNoRun(string content, int start)
        {

            int prev = 0;


            int end = 0;

            for (int index = 0; index < content.Length; index++)
            {

                char ch = content[index];
                if (ch == '<')
                {
                    if (index - 1 >= prev)
                    {
                        DOM d = new DOM();

                        d.Parent = this;
                        d.Target = Target;

                        d.Html = content.Substring(prev, index - prev);
                        d.StartIndex = prev+start;
                        if (d.Html.Trim().Length > 0)
                            Childs.Add(d);
                    }

                    end = F1.FindEndTagHtmlIndexAllowString(content, index + 1);
                    if (end > 0)
                    {

                        DOM dom = new DOM();
                        Childs.Add(dom);

                        dom.Parent = this;
                        dom.Target = Target;
                        dom.Head = content.Substring(index + 1, end - index - 1);
                        dom.StartIndex = index+start;
                        int ind = dom.Head.IndexOf(' ');
                        if (dom.Head.EndsWith("/"))
                        {

                            dom.Head = dom.Head.Substring(0, dom.Head.Length - 1);
                            if (ind > 0)
                            {
                                dom.Tag = dom.Head.Substring(0, ind);
                                dom.Head = dom.Head.Substring(ind + 1);

                            }
                            else
                            {

                                dom.Tag = dom.Head.Substring(0, dom.Head.Length);
                                dom.Head = "";
                            }
                            dom.Html = content.Substring(index, end - index + 1);
                            prev = end + 1;
                            index = end;

                            if (dom.Head.Length > 0)
                                Fi.RunAll(dom.Head, dom);

                        }
                        else
                        {
                            dom.IsSingle = false;
                            dom.BodyIndex = end +1+ start;
                            if (ind > 0)
                            {
                                dom.Tag = dom.Head.Substring(0, ind);
                                dom.Head = dom.Head.Substring(ind + 1);

                            }
                            else
                            {
                                dom.Tag = dom.Head;
                                dom.Head = "";
                            }

                            if (dom.Head.Length > 0)
                                Fi.RunAll(dom.Head, dom);
                            int endclose = F1.FindStartCloseTagHtmlIndex(content, end, dom.Tag.ToLower());
                            if (endclose > 0)
                            {
                                int closeindex = endclose + dom.Tag.Length + 2;

                                dom._Body = content.Substring(end + 1, endclose - 1 - end);

                                dom.Html = content.Substring(index, closeindex - index + 1);
                                index = closeindex;
                                char c = content[closeindex];
                                prev = closeindex + 1;
                                if (dom._Body.Length > 0)
                                    if (dom.BodyIsText)
                                    {
                                        dom.Text = dom._Body;
                                    }
                                    else
                                    {
                                        dom.ParserBodyNoRun(dom._Body, 0);
                                    }

                            }
                            else
                            {
                                prev = end + 1;
                                index = end;
                            }


                        }


                    }
                }
            }
            if (prev < content.Length)
            {
                DOM dom = new DOM();
                dom.Html = content.Substring(prev);
                dom.Parent = this;
                dom.Target = Target;
                dom.StartIndex = prev+start;
                if (dom.Html.Trim().Length > 0)
                    Childs.Add(dom);

            }


        }

        /// <summary>
        /// Expands content against list with Fi.TemplateList and parses the result into new
        /// children next to any existing ones. It redraws when a draw object is attached.
        /// </summary>
        public void Map(string content, object list)
        {
            ParserBody(Fi.TemplateList(content, list));

            if (Draw != null)
                ToDr(Draw);
        }



        /// <summary>
        /// Parses this node's own Html, which must start with '&lt;'. It fills Tag, Head and the
        /// body, runs the head against Target, trims Html to the parsed element and parses the body
        /// into children. Html that does not start with '&lt;' is treated as text, and the body and
        /// children are cleared.
        /// </summary>
        public void Parser()
        {

            int prev = 0;

            int end = 0;

            if (Html.Length > 0)
            {

                char ch = Html[0];
                if (ch == '<')
                {

                    end = F1.FindEndTagHtmlIndexAllowString(Html, prev + 1);
                    if (end > 0)
                    {

                        Head = Html.Substring(prev + 1, end - prev - 1);
                        StartIndex = prev;
                        int ind = Head.IndexOf(' ');
                        if (Head.EndsWith("/"))
                        {

                            Head = Head.Substring(0, Head.Length - 1);
                            if (ind > 0)
                            {
                                Tag = Head.Substring(0, ind);
                                Head = Head.Substring(ind + 1);

                            }
                            else
                            {

                                Tag = Head.Substring(0, Head.Length);
                                Head = "";
                            }
                            // Html is cut back to just the start tag, dropping anything after it;
                            // the setter also clears IsChange.
                            Html = Html.Substring(prev, end - prev + 1);

                            prev = end;
                            if (Head.Length > 0)
                            {
                                InheritGet = true;
                                InheritSet = false;
                                Inherit = (Obj)Target;
                                Fi.RunAll(Head, this);
                                InheritGet = false;
                            }
                        }
                        else
                        {
                            IsSingle = false;
                            BodyIndex = end + 1;
                            if (ind > 0)
                            {
                                Tag = Head.Substring(0, ind);
                                Head = Head.Substring(ind + 1);

                            }
                            else
                            {
                                Tag = Head;
                                Head = "";
                            }

                            if (Head.Length > 0)
                            {
                                InheritGet = true;
                                InheritSet = false;
                                Inherit = (Obj)Target;
                                Fi.RunAll(Head, this);
                                InheritGet = false;
                            }

                            // If no closing tag is found, the node keeps its full Html and no body
                            // or children are parsed.
                            int endclose = F1.FindStartCloseTagHtmlIndex(Html, end, Tag.ToLower());
                            if (endclose > 0)
                            {
                                int closeindex = endclose + Tag.Length + 2;

                                _Body = Html.Substring(end + 1, endclose - 1 - end);

                                // Characters after the closing '>' are dropped from Html.
                                Html = Html.Substring(prev, closeindex - prev + 1);

                                prev = closeindex;
                                char c = Html[closeindex];

                                if (_Body.Length > 0)
                                {
                                    ParserBody(_Body);

                                }
                            }


                        }


                    }
                }
                else
                {
                    _Body = "";
                    Childs.Clear();
                   
                }
            }


        }// end parser
        //--------------------------------
        public void ParserNoRun()
        {

            // Mirrors Parser, but runs the head without the inheritance setup and parses the body
            // with ParserBodyNoRun.
            int prev = 0;

            int end = 0;

            if (Html.Length > 0)
            {

                char ch = Html[0];
                if (ch == '<')
                {

                    end = F1.FindEndTagHtmlIndexAllowString(Html, prev + 1);
                    if (end > 0)
                    {

                        Head = Html.Substring(prev + 1, end - prev - 1);
                        StartIndex = prev;
                        int ind = Head.IndexOf(' ');
                        if (Head.EndsWith("/"))
                        {

                            Head = Head.Substring(0, Head.Length - 1);
                            if (ind > 0)
                            {
                                Tag = Head.Substring(0, ind);
                                Head = Head.Substring(ind + 1);

                            }
                            else
                            {

                                Tag = Head.Substring(0, Head.Length);
                                Head = "";
                            }
                            Html = Html.Substring(prev, end - prev + 1);

                            prev = end;
                            if (Head.Length > 0)
                                Fi.RunAll(Head, this);
                            
                        }
                        else
                        {
                            IsSingle = false;
                            BodyIndex = end + 1;
                            if (ind > 0)
                            {
                                Tag = Head.Substring(0, ind);
                                Head = Head.Substring(ind + 1);

                            }
                            else
                            {
                                Tag = Head;
                                Head = "";
                            }

                            if (Head.Length > 0)
                                Fi.RunAll(Head, this);

                            int endclose = F1.FindStartCloseTagHtmlIndex(Html, end, Tag.ToLower());
                            if (endclose > 0)
                            {
                                int closeindex = endclose + Tag.Length + 2;

                                _Body = Html.Substring(end + 1, endclose - 1 - end);

                                Html = Html.Substring(prev, closeindex - prev + 1);

                                prev = closeindex;
                                char c = Html[closeindex];

                                if (_Body.Length > 0)
                                {
                                    ParserBodyNoRun(_Body,0);

                                }
                            }


                        }


                    }
                }
                else
                {
                   
                    _Body = "";
                    Childs.Clear();

                }

            }


        }// end parser




        /// <summary>
        /// Clears the children and the draw children, then parses only strings that both start with
        /// '&lt;' and end with '&gt;'. Anything else is stored as plain text with no children.
        /// _Html is written directly, so IsChange keeps its value.
        /// </summary>
        public void ParserHTML(string html)
        {
            Clear();
            if (html.Length > 0)
            {
                if (html[0] == '<' && html[html.Length - 1] == '>')
                {
                    _Html = html;
                    Parser();
                    return;
                }
            }
            Childs.Clear();
            _Html = html;
            
        }
        /// <summary>
        /// Variant of ParserHTML that uses ParserNoRun.
        /// </summary>
        public void ParserHTML1(string html)
        {
            Clear();
            if (html.Length > 0)
            {
                if (html[0] == '<' && html[html.Length - 1] == '>')
                {
                    _Html = html;
                    ParserNoRun();
                    return;
                }
            }
            Childs.Clear();
            _Html = html;

        }

        /// <summary>
        /// Creates a child from content and inserts it first. When this node is drawn, a matching
        /// DrObj is built and placed at the front of Draw.Childs, so draw children keep the order
        /// of the DOM children. SetChanged then makes the ancestors rebuild their Html.
        /// </summary>
        public DOM Prepend(string content)
        {
        
            DOM d= new DOM();
            // Html is assigned first and then reparsed by ParserHTML, which calls Parser only for
            // markup wrapped in angle brackets.
            d.Html = content;

            d.Parent = this;
            d.Target = Target;
            d.ParserHTML(content);
            Childs.Insert(0,d);
            if (Draw != null)
            {
                DrObj dr = new DrObj();
                dr.Parent = Draw;
                dr.Target = Draw.Target;
                
                dr.TextStyle = Draw.TextStyle;
                ToDr(dr, d);
                Draw.Childs.Insert(0, dr);
            }

            SetChanged();
            return d;
            
        
        }

        /// <summary>
        /// Mirrors Prepend at the end of both child lists. SetHost and SetClient use it to add
        /// nodes to a root.
        /// </summary>
        public DOM Append(string content)
        {

            DOM d = new DOM();
            d.Html = content;

            d.Parent = this;
            d.Target = Target;
          
            d.ParserHTML(content);
         
            Childs.Add(d);
            if (Draw != null)
            {
                DrObj dr = new DrObj();
                dr.Parent = Draw;
                dr.Target = Draw.Target;
                dr.TextStyle = Draw.TextStyle;
                ToDr(dr, d);
                Draw.Childs.Add(dr);
            }
                
            SetChanged();
            return d;


        }


        

        //----------------




        public void AT(object oo, object li)
        {
            Console.WriteLine(oo);
            // Builds one child per item of li from the template oo. Each copy is parsed with
            // Target set to that item, so its head reads from the item; Target is then set back to
            // this node's Target. The draw object is added to Draw.Childs before ToDr fills it.
            List<object> list = Fi.ToList(li);
            foreach (object obj in list)
            {
                DOM d = new DOM();
                d._Html = oo.ToString();
                d.Parent = this;
                d.Target = obj;
                d.Parser();
               
                Childs.Add(d);
                d.Target = Target;

                if (Draw != null)
                {
                    DrObj dr = new DrObj();
                    dr.Parent = Draw;
                    dr.Target = Draw.Target;
                    Draw.Childs.Add(dr);
                    dr.TextStyle = Draw.TextStyle;
                    ToDr(dr, d);
                }

                
            }

        }

        /// <summary>
        /// Expands the template into markup and parses it into additional children. Unlike Map, it
        /// does not redraw.
        /// </summary>
        public void BT(object oo, object li)
        {
            Console.WriteLine(oo);
            string content = Fi.TemplateList(oo.ToString(), li);
            ParserBody(content);
            
        }

        /// <summary>
        /// Detaches this node's DrObj from its draw parent and this node from Parent, then marks
        /// the chain as changed.
        /// </summary>
        public override Obj Delete()
        {

            if (Draw != null && Draw.Parent != null)
            {
                Draw.Parent.Childs.Remove(Draw);
            }

            if (Parent != null)
                Parent.Childs.Remove(this);
            SetChanged();
            return this;
        }

        /// <summary>
        /// Depth-first, pre-order search that includes this node and compares tags with exact,
        /// case-sensitive equality.
        /// </summary>
        public Objs GetByTag(string tag)
        {

            Objs list = new Objs();

            if (Tag == tag)
                list.Add(this);
            GetByTag(list, Childs, tag);

            return list;
        }


        /// <summary>
        /// Every child is cast to DOM, so all nodes in the tree are expected to be DOM instances.
        /// </summary>
        private void GetByTag(Objs li, Objs list, string tag)
        {
            foreach (DOM d in list)
            {
                if (d.Tag == tag)
                    li.Add(d);

                GetByTag(li, d.Childs, tag);
            }

        }


        /// <summary>
        /// Exchanges this node and d in their parents' child lists. If they have different parents,
        /// they also swap Parent references. Draw children are not moved.
        /// </summary>
        public void Swap(DOM d)
        {

            if (d.Equals(this))
                return;


            DOM par = (DOM)d.Parent;


            // With the same parent, only the two positions swap.
            if (par.Equals(Parent))
            {
                int frist = Parent.Childs.IndexOf(this);
                int second = Parent.Childs.IndexOf(d);

                DOM temp = (DOM)Parent.Childs[frist];
                DOM temp1 = (DOM)Parent.Childs[second];

                Parent.Childs[frist] = Parent.Childs[second];
                Parent.Childs[second] = temp;
            }
            else
            {


                int frist = Parent.Childs.IndexOf(this);
                int second = par.Childs.IndexOf(d);

                DOM temp = (DOM)Parent.Childs[frist];

                Parent.Childs[frist] = d;
                par.Childs[second] = temp;

                // Order matters here. d takes this node's parent first, because the next line
                // replaces this node's Parent with par.
                Parent.Childs[frist].Parent = Parent;
                par.Childs[second].Parent = par;
                // Both nodes are marked changed, since each of the two parents now serialises a
                // different child.
                d.SetChanged();
            }


            SetChanged();

        }

        /// <summary>
        /// Inserts a node parsed from content before child d. If d is not a child, nothing is
        /// inserted, but _Body and Html are rebuilt anyway; writing Html also clears IsChange.
        /// </summary>
        public void InsertBefore(DOM d, string content)
        {

            int i = Childs.IndexOf(d);

            if (i >= 0)
            {
                DOM dd = new DOM();
                dd.Html = content;
                dd.Parser();
                Childs.Insert(i, dd);

            }
            _Body = BodyText();
            Html = "<" + Tag + " " + Head + ">" + _Body + "</" + Tag + ">";
        }

        /// <summary>
        /// Same as InsertBefore, with the new node placed right after d.
        /// </summary>
        public void InsertAfter(DOM d, string content)
        {

            int i = Childs.IndexOf(d);

            if (i >= 0)
            {
                DOM dd = new DOM();
                dd.Html = content;
                dd.Parser();
                Childs.Insert(i + 1, dd);

            }
            _Body = BodyText();
            Html = "<" + Tag + " " + Head + ">" + _Body + "</" + Tag + ">";
        }






        /// <summary>
        /// Marks this node and each ancestor as changed. The walk stops at a null Parent or at a
        /// node that is its own parent.
        /// </summary>
        private void SetChanged()
        {
            IsChange = true;
            DOM d = (DOM)Parent;
            while (d != null)
            {
                d.IsChange = true;
                DOM pp = (DOM)d.Parent;
                if (d.Equals(pp))
                    break;
                d = pp;
            }

        }

        /// <summary>
        /// Builds the draw tree for this node under dr, and does nothing when dr is null.
        /// </summary>
        public void ToDr(DrObj dr)
        {
            ToDr(dr, this);

        }

        private void ToDr(DrObj dr, DOM d)
        {
            if (dr == null)
                return;

            

            // Tag-less nodes are text: non-blank Html becomes trimmed baseline text on dr.
            if (d.Tag == "")
            {

                if (d.Html.Trim().Length > 0)
                {
                    dr.IsText = true;
                    dr.IsBaseLine = true;
                    d.Text = d.Html.Trim();
                    dr.SetText(d.Text);
                }
            }
            else
            {
                // Tagged nodes take theme values for keys they have not set, the same rule LoadTag
                // applies.
                if (Cache.Theme.ContainsKey(d.Tag))
                {
                    Obj o = Cache.Theme[d.Tag];

                    dr.dom = d;
                    d.Draw = dr;

                    for (int i = 0; i < o.Field.Keys.Count;i++ )
                    {
                        string key = o.Field.Keys[i];
                        if (dr.dom.GetValue(key) == null)
                        {
                            dr.dom.SetValue(key, o.GetValue(key));
                        }
                    }
                }
            }
            // The two-way link is set for every node, themed or not, before Inial runs. The DrObj
            // that Inial returns receives the children, and Loaded is called on it last.
            dr.dom = d;
            d.Draw = dr;
           DrObj newdr= dr.Inial();
            DrChild(newdr, d);
            newdr.Loaded();

        }

        /// <summary>
        /// If the node's only child is text, that text goes on dr itself and no child draw objects
        /// are created. Baseline is set only when dr is not a box.
        /// </summary>
        public void DrChild(DrObj dr, DOM d)
        {
            if (d.Childs.Count == 1 && ((DOM)d.Childs[0]).Tag == "")
            {
                DOM d2 = (DOM)d.Childs[0];
                d.Text = d2.Html.Trim();

                    dr.SetText(d.Text);
                    dr.IsText = true;
                    if (!dr.IsBox)
                    {
                        dr.IsBaseLine = true;
                    }
                    return;

               
            }
            
            foreach (DOM dom in d.Childs)
            {
                
                // Blank text children are skipped. Multi-line text gets one DrObj per line, each
                // starting a new line except the last, so a, newline, b gives "a" with IsNewLine
                // true and "b" with it false. Single-line text falls through and is drawn like any
                // element.
                if (dom.Tag == "")
                {
                    string b = dom.Html.Trim();
                    if (b.Length == 0)
                        continue;
                    // The text is already trimmed, so a newline can never be at index 0.
                    if (b.IndexOf('\n') > 0)
                    {
                        string[] li = b.Split(new char[] { '\n' });
                        foreach (string s in li)
                        {

                            DrObj newdr1 = new DrObj();
                            newdr1.Parent = dr;
                            newdr1.Target = dr.Target;
                            dr.Childs.Add(newdr1);
                            newdr1.TextStyle = dr.TextStyle;
                            newdr1.IsNewLine = true;
                            newdr1.SetText(s);
                            newdr1.IsText = true;
                            newdr1.IsBaseLine = true;
                        }
                        dr.Childs[dr.Childs.Count - 1].IsNewLine = false;
                        continue;

                        
                    }



                }

                DrObj newdr = DrType(dom);
                newdr.Parent = dr;
                newdr.Target = dr.Target;
                dr.Childs.Add(newdr);
                newdr.TextStyle = dr.TextStyle;
                ToDr(newdr, dom);
            }
        }


        /// <summary>
        /// Chooses the draw class. A container value takes precedence over table; next comes a
        /// table value or a table tag in any letter case; otherwise it is a plain DrObj.
        /// </summary>
        private DrObj DrType(DOM d)
        {
            if (d.GetValue("container") != null)
                return new DrCon();
            if (d.GetValue("table") != null || d.Tag.ToLower()=="table")
                return new DrTable();
            return new DrObj();

        }
        /// <summary>
        /// Concatenates the children's Html getters, so any changed child is re-serialised first.
        /// </summary>
        public string BodyText()
        {

            StringBuilder sb = new StringBuilder();
            foreach (DOM d in Childs)
            {
                sb.Append(d.Html);
            }
            return sb.ToString();

        }

        /// <summary>
        /// Selects the whole text by setting Start to 0 and both Curr and End to the text length.
        /// </summary>
        public void SelectAll()
        {
            if (Draw != null)
            {
                Draw.Start = 0;
                Draw.Curr = Draw.End = Draw.Text.Length;
            }
        }
        public void SelectLine()
        {
            if (Draw != null && Draw.sedit != null)
            {
                StringEdit s = Draw.sedit;
                s.SelectLine();

            }
        }
        public string SelectedText()
        {
            if (Draw != null && Draw.sedit != null)
            {
                StringEdit s = Draw.sedit;

               return  s.GetSelectedText();
                

            }
            return "";
        }

        /// <summary>
        /// An empty selection leaves the clipboard unchanged.
        /// </summary>
        public void CopyText()
        {
            if (Draw != null && Draw.sedit != null)
            {
                string str = Draw.sedit.GetSelectedText();
                if (str.Length > 0) System.Windows.Forms.Clipboard.SetText(str);
            }
        }
        public void PasteText()
        {
            if (Draw != null && Draw.sedit!=null)
            {
                StringEdit s = Draw.sedit ;
                s.Paste();

            }
        }
        public void CutText()
        {
            if (Draw != null && Draw.sedit != null)
            {
                StringEdit s = Draw.sedit;

                s.Cut();

            }
        }

        public void LookupSelect(int index)
        {
            if (Draw != null && Draw.sedit != null)
            {
                Draw.sedit.SelectedIndex = index;
                Draw.sedit.LookupSelect();

            }
        }

        public void ClearText()
        {
            if (Draw != null && Draw.sedit != null)
            {
                StringEdit s = Draw.sedit;

                s.Clear();

            }
        }
        public void LoadBind()
        {
            if (Draw != null)
                Draw.LoadBind();
        }

        public void PushBind()
        {
            if (Draw != null)
                Draw.PushBind();
        }

        /// <summary>
        /// Collects every draw descendant with a non-empty BindName, in pre-order and excluding
        /// Draw itself, and pushes each one. BindGet loads them in the same order.
        /// </summary>
        public void BindSet()
        {
            List<DrObj> li = new List<DrObj>();
            LiBind(li, Draw.Childs);

            foreach (DrObj d in li)
            {
                d.PushBind();

            }
        }

        public void BindGet()
        {
            List<DrObj> li = new List<DrObj>();
            LiBind(li, Draw.Childs);
            foreach (DrObj d in li)
            {
                d.LoadBind();

            }
        }


        private void LiBind(List<DrObj> drs, List<DrObj> list)
        {
            foreach (DrObj d in list)
            {

                if (d.BindName.Length > 0)
                    drs.Add(d);

                LiBind(drs, d.Childs);
            }

        }

        /// <summary>
        /// Starts playback of the video value at the draw object's position and size. Any failure,
        /// including a missing video value, is ignored.
        /// </summary>
        public void Play()
        {
            try
            {
                PP=F.PlayVideo(GetValue("video").ToString(), (int)Draw.X, (int)Draw.Y, (int)Draw.Width, (int)Draw.Height);
            }

            catch
            {
            }
        }

        /// <summary>
        /// Kills the stored process. Exceptions, for example from an already exited process or from
        /// a PP that is not a Process, are ignored.
        /// </summary>
        public void Stop()
        {
            try
            {
                if (PP != null)
                {
                    Process pp = (Process)PP;
                    pp.Kill();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Queues a Task targeting this node, due milisecond milliseconds from now, on the document
        /// held by F.F11. Nothing is queued when F.F11 is null.
        /// </summary>
        public void Exist(int milisecond)
        {
            if (F.F11 != null)
            {
                Task task = new Task();
                task.Target = this;
                task.When = DateTime.Now.AddMilliseconds(milisecond);
                F.F11.Doc.Tasks.Add(task);
            }
        }


        /// <summary>
        /// Brings the draw object forward among its siblings. If some sibling has a higher Zindex,
        /// this one gets that maximum plus one: a sibling at 5 and own value 2 give 6.
        /// </summary>
        public void Front()
        {
        
            int z=Draw.Parent.MaxZ();
            if ( z> Draw.Zindex)
            {
                Draw.Zindex = z + 1;
                Draw.Parent.Sort();
            }
            else
            {
                
                // Already at the top value: if it is not last in the list, Zindex is raised by one
                // only for the Sort call and then restored. Sort then sees it above siblings of
                // equal Zindex, but it does not keep a higher value.
                int i = Draw.Parent.Childs.IndexOf(Draw);

                if (i + 1 != Draw.Parent.Childs.Count)
                {
                    int index = Draw.Zindex;

                    Draw.Zindex++;
                    Draw.Parent.Sort();
                    Draw.Zindex = index;
                }
            }
                
               

             
        }

        /// <summary>
        /// Toggles docking by name, case-insensitively; names other than fill and min do nothing.
        /// The size before docking is saved in _OldWidth and _OldHeight, shared by both modes, and
        /// restored only if their sum is above zero.
        /// </summary>
        public void  Tougle(string name)
        {

            switch (name.ToLower())
            {

                case "fill":
                    if (Draw.Dock == Docks.Fill)
                    {
                        Draw.Dock = Docks.None;
                        if (_OldWidth+_OldHeight >0)
                        {
                            Draw.Width = _OldWidth; Draw.Height = _OldHeight;
                        }
                        
                        break;
                    }
                    _OldWidth = Draw.Width; _OldHeight = Draw.Height;
                    Draw.Dock = Docks.Fill;
                
                break;

                // Minimising hides the draw object and adds a button labelled with the text of the
                // first h5 node in this subtree. The button goes into the first winbar of the
                // document root, or onto the root itself pinned to the bottom, and its onclick
                // calls Tougle("min") on the host to restore.
                case "min":
                if (Draw.Dock == Docks.Min)
                {
                    Draw.Dock = Docks.None;
                    Draw.IsVisible = true;
                  if (_OldWidth+_OldHeight >0)
                    {
                        Draw.Width = _OldWidth; Draw.Height = _OldHeight;
                    }
                    if (dmin != null)
                        dmin.Delete();
                    break;
                }
                _OldWidth = Draw.Width; _OldHeight = Draw.Height;
                Draw.Dock = Docks.Min;
                Draw.IsVisible = false;
                DOM host = (DOM)GetByTag("h5")[0];

                Objs ol = F.F11.Doc.dom.GetByTag("winbar");
                
                DOM frame = ol.Count > 0 ? (DOM)ol[0] : null;
                if (frame != null)
                {
                    // SetClient links the button's draw Host back to this node's draw object,
                    // which is what the button's Host property then returns.
                    dmin=SetClient("<btn text='" + host.Text+"'  borderradius=0 onclick='ctr.Host.Tougle(\"min\")' />", frame);
                }
                else
                {
                    dmin = SetClient("<btn text='" + host.Text + "' bottom=0 borderradius=0 onclick='ctr.Host.Tougle(\"min\")' />", F.F11.Doc.dom);
                
                }
                break;
            }


        
        }

        /// <summary>
        /// Size saved before docking; both values at zero means nothing was saved.
        /// </summary>
        private float _OldWidth, _OldHeight;

        /// <summary>
        /// Button created on minimise and deleted again on restore.
        /// </summary>
        private DOM dmin;



        /// <summary>
        /// Replaces the host. The old host's node is deleted first, and empty content then returns
        /// null with no host. The new node is appended to the root, found by climbing Parent until
        /// it is null or points to itself, and the two draw objects are linked to each other as
        /// hosts.
        /// </summary>
        public DOM SetHost(string content)
        {
            if (Draw.Host != null)
                Draw.Host.dom.Delete();

            if (content.Length == 0)
                return null;

            DOM top = (DOM)Parent;


            while (top != null)
            {
                if (top.Parent == null)
                    break;

                if (top.Equals(top.Parent))
                    break;

                top = (DOM)top.Parent;
            }





            DOM d = top.Append(content);

            if (Draw != null)
            {
                Draw.Host = d.Draw;
                d.Draw.dom = d;
                d.Draw.Host = Draw;
            }

            return d;


        }

        /// <summary>
        /// Same as SetHost(content), except the new node is appended under root.
        /// </summary>
        public DOM SetHost(string content, DOM root)
        {
            if (Draw.Host != null)
                Draw.Host.dom.Delete();


            if (content.Length == 0)
                return null;


            DOM d = root.Append(content);

            if (Draw != null)
            {
                Draw.Host = d.Draw;
                d.Draw.dom = d;
                d.Draw.Host = Draw;
            }

            return d;


        }
        /// <summary>
        /// Like SetHost, but the new node becomes this draw object's Client, and the client's Host
        /// points back here.
        /// </summary>
        public DOM SetClient(string content)
        {
            if (Draw.Client != null)
                Draw.Client.dom.Delete();


            if (content.Length == 0)
                return null;


            DOM top = (DOM)Parent;

            while (top != null)
            {
                if (top.Parent == null)
                    break;

                if (top.Equals(top.Parent))
                    break;

               top= (DOM)top.Parent;
            }

            


            DOM d = top.Append(content);

            if (Draw != null)
            {
                Draw.Client = d.Draw;
                d.Draw.dom = d;
                d.Draw.Host = Draw;
            }

            return d;


        }
        /// <summary>
        /// SetClient variant that appends under root; Tougle uses it to place the minimise button.
        /// </summary>
        public DOM SetClient(string content, DOM root)
        {
            if (Draw.Client != null)
                Draw.Client.dom.Delete();


            if (content.Length == 0)
                return null;


            DOM d = root.Append(content);

            if (Draw != null)
            {
                Draw.Client = d.Draw;
                d.Draw.dom = d;
                d.Draw.Host = Draw;
            }

            return d;


        }

        /// <summary>
        /// Forwards the event to the draw object with itself as sender. Nothing happens when the
        /// node is not drawn.
        /// </summary>
        public void Fire(object evt, object value)
        {
            if (Draw != null)
            {
                Draw.OnEvent(evt, Draw, value);
            }

        }

        /// <summary>
        /// Empties both the child nodes and, when drawn, the draw children, keeping the two trees
        /// aligned.
        /// </summary>
        public void Clear()
        {
            if (Childs != null)
                Childs.Clear();
            if( Draw!=null)
                Draw.Childs.Clear();
        }

        public void SetFocus()
        {
            if (Draw != null)
                F.F11.Doc.SetFocus(Draw);
        }

        /// <summary>
        /// Renders the draw object into a bitmap that reaches its far edge, so absolute coordinates
        /// fit, then crops its own rectangle. X 10 and Width 50 give a bitmap 60 pixels wide,
        /// cropped from 10 for 50.
        /// </summary>
        public Image Capture()
        {
            if (Draw != null)
            {
                
                Bitmap cap= new Bitmap((int)(Draw.X+Draw.Width),(int)(Draw.Y+Draw.Height));

                Graphics g = Graphics.FromImage(cap);
                Draw.DrawMode(g);
                g.Dispose();

                Bitmap result = cap.Clone(new Rectangle((int)Draw.X, (int)Draw.Y, (int)Draw.Width, (int)Draw.Height), cap.PixelFormat);
                return result;
            }
            return null;
        }



        #endregion

        #region[Override]

        /// <summary>
        /// The special keys are matched case-insensitively. text, value, tag, obj and evt come from
        /// fields or the draw object; rote and index default to 0, zoom, zoomx and zoomy to 100,
        /// and check to false. Everything else comes from the base store.
        /// </summary>
        public override object GetValue(string name)
        {

            string lower = name.ToLower();
            switch (lower)
            {
                case "text":
                    return Text;


                case "rote":
                case "index":
                    if (base.GetValue(name) == null)
                        return 0;


                    break;
                case "zoom":
                case "zoomx":
                case "zoomy":
                    if (base.GetValue(name) == null)
                        return 100;
                    break;
                case "check":
                    if (base.GetValue(name) == null)
                        return false;
                    break;
                case "value":
                    return Value;
                case "tag":
                    return Tag;
                case "obj":
                    return Draw.Target;
                case "evt":

                    return Evt;
            }
            return base.GetValue(name);


        }
        /// <summary>
        /// Looks the name up on this node, then its parent, then its grandparent, stopping at the
        /// first non-null value. Deeper ancestors are not searched.
        /// </summary>
        public object GetValue3(string name)
        {

            object o = GetValue(name);
            if (o == null && Parent != null)
            {
                o = Parent.GetValue(name);
                if (o == null && Parent.Parent != null)
                {
                    o = Parent.Parent.GetValue(name);
                }
            }

            return o;


        }

        /// <summary>
        /// Stores every value in the base store first, then applies side effects by lowercased
        /// name. body, bodyistext and html return early, so Draw.Update is skipped for them. Any
        /// exception, such as a null value for name or id, is swallowed after the base store has
        /// already been updated.
        /// </summary>
        public override void SetValue(string name, object value)
        {
            try
            {

            
            base.SetValue(name, value);
            string lower = name.ToLower();
            switch (lower)
            {
                case "name":
                    Name = value.ToString();
                    break;

                case "id":
                    ID = value.ToString();
                    // The node is registered in F.Hash under its ID.
                    F.Hash.SetValue(ID, this);
                    break;


                case "body":
                   _Body= value.ToString();
                    Clear();
                    ParserBody(_Body);
                    IsChange = true;
                    return;
                case "bodyistext":
                    // Accepts the boolean true or the exact string "true"; any other value clears
                    // the flag.
                    BodyIsText = value.Equals(true) || value.Equals("true");
                    return;

                case "html":
                    // _Html is written before ParserHTML, which stores it again, and the draw tree
                    // is rebuilt afterwards.
                    _Html = value.ToString();
                   ParserHTML(value.ToString());
                    ToDr(Draw);
                    return;

                case "text":
                    if (value != null)
                        Text = value.ToString();
                    else
                        Text = "";


                    break;
                case "value":
                    Value = value;
                    // Text draw objects also receive the value through ValueToText.
                    if (Draw != null && Draw.IsText)
                    {
                        Draw.ValueToText(value);
                    }

                    break;

                case "target":
                    Target = value;
                    break;



            } 


            if ( Draw!=null)
                    Draw.Update(name, value);
            }
            catch
            { 
            }

        }


        #endregion

        #region[Debug]


        /// <summary>
        /// Debug listing of where the children sit in _Body; it works because child StartIndex
        /// values are relative to this node's body. For a tag child it prints from '&lt;' up to but
        /// not including the '&gt;', e.g. "&lt;b x=1".
        /// </summary>
        public string ShowChildHead()
        {
            
            StringBuilder sb = new StringBuilder();
            int p = 0;
            foreach (DOM d in Childs)
            {
                int start = d.StartIndex;
                if (_Body[start] == '<')
                {
                    int end = F1.FindEndTagHtmlIndexAllowString(_Body, start + 1);
                    if (end > 0)
                    {
                        sb.Append(_Body.Substring(start, end - start) + "\r\n");
                    }
                }
                else
                {
                    sb.Append(_Body.Substring(p, start - p).Trim() + "\r\n");
                }
                p = start;

            }
            return sb.ToString();

        }




        /// <summary>
        /// Returns Html, so a changed node is re-serialised first.
        /// </summary>
        public override string ToString()
        {
            return Html.ToString();
        }
#endregion
    }
}
