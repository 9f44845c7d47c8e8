/*
 * Parses markup into a tree of XmlNode objects that share one content string and keep only
 * character offsets into it. Parser(index) finds the next '<' and uses F1 helpers to locate the
 * end of the opening tag and the start of the matching close tag. It then parses the children
 * between them recursively, linking them through Parent and Childs. OpenTag, CloseTag,
 * InnerContent and ToString slice the shared string with those offsets and return "" until
 * IsParser is set.
 */
using System;
using System.Collections.Generic;

namespace Calnodex
{
    public class XmlNode
    {
        public string Tag = "";
        public int Start = 0;
        public int End = 0;
        /// <summary>
        /// EndOpen and EndClose are exclusive ends: OpenTag runs from StartOpen to just past
        /// '&gt;', and the inner content from EndOpen to StartClose.
        /// </summary>
        public int StartOpen;
        public int EndOpen;
        public int StartClose;
        public int EndClose;
        //已解析
        public bool IsParser = false;
        //单行
        public bool IsSingle = false;
        private string Content;
        public XmlNode Parent = null;
        public List<XmlNode> Childs = new List<XmlNode>();
        public XmlNode(string content)
        {
            Content = content;
        }
        /// <summary>
        /// 获取打开标记的文本内容
        /// </summary>
        public string OpenTag
        {
            get
            {
                if (IsParser && Content != null)
                {
                    return Content.Substring(StartOpen, EndOpen - StartOpen);
                }
                return "";
            }
        }
        /// <summary>
        /// 获取关闭标记的文本内容
        /// </summary>
        public string CloseTag
        {
            get
            {
                if (IsParser && Content != null && !IsSingle)
                {
                    return Content.Substring(StartClose, EndClose - StartClose);
                }
                return "";
            }
        }
        /// <summary>
        /// 获取内部内容
        /// </summary>
        public string InnerContent
        {
            get
            {
                if (IsParser && Content != null && !IsSingle)
                {
                    int Len = Content.Length - EndOpen - 1;
                    if (Len >= StartClose - EndOpen && StartClose != -1)
                        return Content.Substring(EndOpen, StartClose - EndOpen);
                }
                return "";
            }
        }

        public int Parser(int index)
        {
            StartOpen = Content.IndexOf('<', index);
            //字符串没有开始标记
            if (StartOpen < 0) return -1;
            Start = StartOpen;
            EndOpen = F1.FindEndTagHtmlIndex(Content, StartOpen + 1) + 1;
            // Tag first holds everything between '<' and '>', e.g. "div id='a'" for "<div
            // id='a'>", and is cut to "div" at the first space.
            Tag = Content.Substring(StartOpen + 1, EndOpen - StartOpen - 2);
            // Self-closing tags such as "<br/>" and closing tags such as "</p>" produce a node
            // whose offsets all end at EndOpen, so the parent's loop moves past them.
            if (Tag.EndsWith("/")||Tag.StartsWith("/"))
            {
                IsParser = true;

                End = StartClose = EndClose = EndOpen;
                return EndOpen;
            }
            int s3 = Tag.IndexOf(' ');
            if (s3 > 0)
            {
                Tag = Tag.Substring(0, s3);
            }
            else
            {
                s3 = Tag.IndexOf('/');
            }
            StartClose = F1.FindStartCloseTagHtmlIndex(Content, EndOpen, Tag.ToLower());
            // Without a matching close the node returns -1, which also ends the parent's child
            // loop because that loop continues only while the index is positive.
            if (StartClose == -1)
            {
                IsParser = true;
                End = StartClose = EndClose = EndOpen;
                return -1;
            }
            // Adds the length of "</", the name and ">", e.g. 6 for "div".
            EndClose = StartClose + Tag.Length + 3;

            if (StartClose - EndOpen > 2)
            {
                //寻找内部标记
                int si2 = EndOpen;
                while (si2 > 0 && si2 < StartClose)
                {
                    XmlNode node = new XmlNode(Content);
                    si2 = node.Parser(si2);
                    if (si2 > 0 && node.StartOpen < StartClose)
                    {
                        node.Parent = this;
                        Childs.Add(node);
                    }
                }
            }
            IsParser = true;
            End = EndClose;
            return EndClose;
        }


        public override string ToString()
        {
            if (IsParser && Content != null)
            {
                int len = End - Start;
                // With IsSingle false, a node longer than 100 characters is shown as its open tag,
                // "..", and close tag, and shorter nodes return their full text.
                if (len > 100 != IsSingle)
                {
                    return OpenTag + ".." + CloseTag;
                }
                return Content.Substring(Start, End - Start);
            }
            return "";
        }
    }
}
