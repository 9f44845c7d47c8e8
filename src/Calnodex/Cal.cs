/*
 * Parses and evaluates a small script language: text is cut into tokens, grouped into commands,
 * and reduced with an operator-precedence stack, while names, paths and calls are resolved through
 * reflection and calls into F. The main path is Run or RunM, then ToPhaseM1 (ToBreakPhase spans,
 * MTest1 tokens, EndCom grouping into Runment objects), then CalPhase, CalAllPhase and DoPhase.
 * ToPhase and ToPhaseBase scan characters directly instead; ToPhase feeds Eval, RunExpression,
 * GetParam, CustomObj and PartValue. Path text such as "a.b[0]#c" is resolved link by link through
 * ToPart and PartValue, or piece by piece through GetValuePartA, and method calls go through
 * DoMethod with arguments from RunParam. The suggestion methods reuse this parsing to list
 * completions for partly typed text, and all state is static: Error, ErrorRight, IsCastExpression,
 * IsReflection, SaveMe and F.Current, which most run methods set and restore, are shared by every
 * caller.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Calnodex.F0;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Management;
using Application=System.Windows.Forms.Application;
using System.Media;
using System.Data.SqlClient;
using System.Data;

namespace Calnodex
{
    /// <summary>
    /// Every member is static, and nested calls share the fields below. For example, PartValue
    /// calling Run for an index expression goes through ToPhaseM1, which clears Error and replaces
    /// Map while an outer parse may still be using them.
    /// </summary>
    public static class Cal
    {
        /// <summary>
        /// Holds a message when a scanner meets an opener with no partner, such as "not )", and
        /// also holds exception messages from DoMethod and DoMethod1. ToPhase, ToPhaseBase and
        /// ToPhaseM1 reset it at the start, and Last and SuggestValue1 test whether it ends with
        /// "not )".
        /// </summary>
        public static string Error = "";
        /// <summary>
        /// Holds the rest of the input from an unclosed quote, bracket or parenthesis onward. Only
        /// some branches of ToPhase and ToPhaseBase set it, so it can be empty even when Error is
        /// set.
        /// </summary>
        public static string ErrorRight = "";
        /// <summary>
        /// When true, CastContent evaluates "_text" operands at once through RunExpression, and
        /// PartValue treats Obj string fields that begin with '=' as formulas. RunExpression sets
        /// it for the length of its run and then restores the old value.
        /// </summary>
        public static bool IsCastExpression = false;
        /// <summary>
        /// Set while the suggestion methods evaluate a path. In DoMethod's fallback over F's
        /// methods, a true value makes the call return the method's ReturnType instead of invoking
        /// it.
        /// </summary>
        public static bool IsReflection = false;
        /// <summary>
        /// Replaced by a new empty dictionary at the start of every MTest1 call; no code here adds
        /// entries to it.
        /// </summary>
        public static Dictionary<string,PointerM> Map;
        /// <summary>
        /// A pending ObjIO that CheckAutoSave saves and then clears at the end of each RunM.
        /// </summary>
        public static ObjIO SaveMe;

      
        #region ToPhase
        /// <summary>
        /// Scans characters into a list of Runment groups, each holding the operands and operators
        /// of one command, together with Syntax markers. For if/while/loop it emits a marker
        /// followed by a Runment that wraps the parenthesised condition as one Expression. An
        /// unclosed quote or bracket sets Error and ends the scan, but the text gathered before it
        /// is still emitted. The result is passed through ScanCommand.
        /// </summary>
        public static object[] ToPhase(string content)
        {
            // ss builds the current operand text; bb collects consecutive operator characters
            // until AddSymbol turns them into MathSymbols.
            string ss = "";
            string bb = "";
            Error = "";
            ErrorRight = "";
            // o is the output; command gathers the items of the Runment being built and is moved
            // into o whenever a command boundary is found.
            List<object> o = new List<object>();//阶段
            List<object> command = new List<object>();
            int index = 0;
            // mode decides the flushing order: in mode 1 an operand character first flushes bb,
            // and in mode 2 an operator character first flushes ss.
            int mode = 0;//模式 0 unknow 1 mathSymbol 2 other
            // commandI drops by one for each operand flushed by a separator and is reset to 1 by
            // an operator. Below zero, two operands met with no operator between them, so the open
            // command is closed first. Trace "a b": after "a " it is 0, and at the end "b" sees
            // commandI <= 0, so [a] is closed before [b] starts, giving two Runments. "a + b"
            // stays one.
            int commandI = 1;
            for (int i = 0; i < content.Length; i++)
            {
                char c = content[i];
                switch (c)
                {
                    // A backslash starts a path that runs to the next '#', ':' or '/'. A closing
                    // '/' is kept in the text and consumed; a '#' or ':' is left for the next
                    // iteration because i is set one before it.
                    case '\\':
                        index = F1.FindEndOneOf(content, i + 1, "#:/");
                        if (index >= 0)
                        {
                            if (content[index] == '/')
                                index++;
                            ss = content.Substring(i, index - i);
                            i = index - 1;
                        }
                        else
                        {
                            ss = content.Substring(i);
                            i = content.Length;
                        }
                        if (bb.Length > 0)
                        {
                            // If the pending operator is exactly ":" and the last item is a
                            // one-character Expression, the letter, ":\" and the path are joined
                            // into a single operand. The letter item and the colon are then
                            // dropped instead of becoming a ':' symbol.
                            if (bb == ":")
                            {
                                if( command.Count > 0 && command[command.Count - 1] is Expression )
                                {
                                    string ex = (command[command.Count - 1] as Expression).Value;
                                    if (ex.Length == 1)
                                    {
                                        ss = ex + ":\\" + ss;
                                        command.RemoveAt(command.Count - 1);
                                        bb = "";
                                    }
                                }
                            }
                            else
                            {
                                AddSymbol(command, bb);
                                bb = "";
                            }
                        }
                        // Mode 2 lets the next separator flush the path text as an operand.
                        mode = 2;
                        break;
                    case '/':
                        // "//" starts a line comment. The inner loop stops on '\n' or on the last
                        // character, and the for-loop increment then steps over that character, so
                        // the line break after a comment produces no EndLine.
                        if (i + 1 < content.Length && content[i + 1] == '/')
                        {
                            i++;
                            while (++i < content.Length)
                            {
                                c = content[i];
                                if (i < content.Length - 1)
                                {
                                    if (c == '\n') break;
                                }
                                else
                                    break;
                            }
                        }
                        else
                        {
                            // A single '/' is an operator and follows the same path as the
                            // operator group further down; it is handled here only because of the
                            // comment check.
                            if (mode == 2 && ss.Length > 0)
                            {
                                commandI--;
                                if (commandI < 0)
                                {
                                    if (command.Count > 0)
                                    {
                                        o.Add(new Runment(command.ToArray()));
                                        command = new List<object>();
                                    }
                                    commandI = 0;
                                }
                                command.Add(CastContent(ss));
                                ss = "";
                            }
                            bb += c;
                            mode = 1;
                            commandI = 1;
                        }
                        break;
                    case '"':
                        // Only pending operators are flushed before a quote, not ss, so a prefix
                        // typed just before it, such as '@' or '_', stays attached to the literal
                        // where CastContent recognises it.
                        if (mode == 1)
                        {
                            AddSymbol(command, bb);
                            bb = "";
                        }
                        // After '@' the closing position comes from F1.FindEndStringIndexBase
                        // instead of F1.FindEndStringIndex. Either result is used as the index of
                        // the closing character, since the kept text runs from i through index
                        // inclusive.
                        if (i > 0 && content[i - 1] == '@')
                        {
                            index = F1.FindEndStringIndexBase(content, i + 1, '\"');
                        }
                        else
                        {
                            index = F1.FindEndStringIndex(content, i + 1, '\"');
                        }
                        if (index >= 0)
                        {
                            ss += content.Substring(i, index - i + 1);
                            i = index;
                        }
                        else
                        {
                            // With no closing quote, Error is set and i jumps to the end, which
                            // stops the loop; text already in ss is still flushed by the tail
                            // code.
                            Error = "not \"";
                            i = content.Length;
                        }
                        mode = 2;
                        break;
                    case '\'':
                        if (mode == 1)
                        {
                            AddSymbol(command, bb);
                            bb = "";
                        }
                        if (i > 0 && content[i - 1] == '@')
                        {
                            index = F1.FindEndStringIndexBase(content, i + 1, '\"');
                        }
                        else
                        {
                            index = F1.FindEndStringIndex(content, i + 1, '\'');
                        }
                        if (index >= 0)
                        {
                            ss+= content.Substring(i, index - i + 1);
                            i = index;
                        }
                        else
                        {
                            Error = "not '";
                            ErrorRight = content.Substring(i);
                            i = content.Length;
                        }
                        mode = 2;
                        break;
                    // Pending operators are flushed before a parenthesis so that "a*(b)" keeps '*'
                    // separate from the group.
                    case '(':
                        if (mode == 1)
                        {
                            AddSymbol(command, bb);
                            bb = "";
                        }
                        index = F1.FindEndParenthesisIndex(content, i + 1);
                        if (index >= 0)
                        {
                            if (ss.Length > 0)
                            {
                                // If ss is exactly "if", "while" or "loop" just before the
                                // parenthesis, a control construct is made. The open command is
                                // closed so the condition does not join it, then the marker and a
                                // Runment holding the condition are added. "while(x<3)" yields
                                // Syntax.While and Runment(Expression("(x<3)")).
                                switch (ss)
                                {
                                    case "if" :
                                        if (command.Count > 0)
                                        {
                                            o.Add(new Runment(command.ToArray()));
                                            command = new List<object>();
                                        }
                                        o.Add( Syntax.If);
                                        o.Add(new Runment( new object[]{new Expression(content.Substring(i,index-i+1))}));
                                        ss = "";
                                        break;
                                    case "while" :
                                        if (command.Count > 0)
                                        {
                                            o.Add(new Runment(command.ToArray()));
                                            command = new List<object>();
                                        }
                                        o.Add( Syntax.While);
                                        o.Add(new Runment( new object[]{new Expression(content.Substring(i,index-i+1))}));
                                        ss = "";
                                        break;
                                    case "loop" :
                                        if (command.Count > 0)
                                        {
                                            o.Add(new Runment(command.ToArray()));
                                            command = new List<object>();
                                        }
                                        o.Add( Syntax.Loop);
                                        o.Add(new Runment( new object[]{new Expression(content.Substring(i,index-i+1))}));
                                        ss = "";
                                        break;
                                    // Any other word keeps the parenthesised text attached, so
                                    // "f(1,2)" reaches CastContent as the single operand "f(1,2)".
                                    default :
                                        ss += content.Substring(i, index - i + 1);
                                        break;
                                }
                            }
                            else
                            {
                                ss += content.Substring(i, index - i + 1);
                            }

                            // i moves onto the closing parenthesis, and the loop increment resumes
                            // after it.
                            i = index;
                        }
                        else
                        {
                            Error = "not )";
                            ErrorRight = content.Substring(i);
                            i = content.Length;
                        }
                        mode = 2;
                        break;
                    // Bracket groups are appended whole to the operand text, so "a[1]" reaches
                    // CastContent as one piece.
                    case '[':
                        if (mode == 1)
                        {
                            AddSymbol(command, bb);
                            bb = "";
                        }
                        index = F1.FindEndBracketIndex(content, i + 1);
                        if (index >= 0)
                        {
                            ss += content.Substring(i, index - i + 1);
                            i = index;
                        }
                        else
                        {
                            Error = "not ]";
                            ErrorRight = content.Substring(i);
                            i = content.Length;
                        }
                        mode = 2;
                        break;
                    // Brace groups are appended whole as well; CastContent turns "{...}" into a
                    // Statement.
                    case '{' :
                        if (mode == 1)
                        {
                            AddSymbol(command, bb);
                            bb = "";
                        }
                        index = F1.FindEndBraceIndex(content, i + 1);
                        if (index >= 0)
                        {
                            ss += content.Substring(i, index - i + 1);
                            i = index;
                        }
                        else
                        {
                            Error = "not }";
                            ErrorRight = content.Substring(i);
                            i = content.Length;
                        }
                        mode = 2;
                        break;
                    // '-' flushes a pending operand without the commandI check, so "a -b" stays
                    // one command. When the command is still empty or another operator is pending,
                    // '-' becomes '±', which CalAllPhase applies as negation of the next operand:
                    // "-3" gives ±, 3, and "2*-3" leaves bb as "*±".
                    case '-' :
                        if (ss.Length > 0)
                        {
                            command.Add(CastContent(ss));
                            ss = "";
                        }
                        if (command.Count == 0 || mode == 1)
                        {
                            c = '±';
                        }
                        bb+= c;
                        mode = 1;
                        commandI = 1;
                        break;
                    case '+':
                    case '*':
                    case '!':
                    case '=':
                    case '<':
                    case '>':
                    case '&':
                    case '|':
                    case '^':
                    case '%':
                        // An operand before the operator is flushed under the commandI rule. The
                        // operator character is appended to bb so that AddSymbol can later form
                        // two-character operators from the run.
                        if (mode == 2 && ss.Length > 0)
                        {
                            commandI--;
                            if (commandI < 0)
                            {
                                if (command.Count > 0)
                                {
                                    o.Add(new Runment(command.ToArray()));
                                    command = new List<object>();
                                }
                                commandI = 0;
                            }
                            command.Add(CastContent(ss));
                            ss = "";
                        }
                        bb+= c;
                        mode = 1;
                        commandI = 1;
                        break;

                    case ':' :
                        if( i < content.Length - 2 && content[i + 1] == '/')
                        {
                            string ss1 = ss;
                            index = F1.FindEndOneOf(content, i + 1, ") ");
                            if (index >= 0)
                            {
                                ss = content.Substring(i, index - i);
                                i = index - 1;
                            }
                            else
                            {
                                ss = content.Substring(i);
                                i = content.Length;
                            }
                            command.Add(new System.Uri(ss1 + ss));
                            ss = "";
                        }
                        else
                        {
                            // In any other position ':' is an ordinary operator.
                            if (mode == 2 && ss.Length > 0)
                            {
                                commandI--;
                                if (commandI < 0)
                                {
                                    if (command.Count > 0)
                                    {
                                        o.Add(new Runment(command.ToArray()));
                                        command = new List<object>();
                                    }
                                    commandI = 0;
                                }
                                command.Add(CastContent(ss));
                                ss = "";
                            }
                            bb+= c;
                            mode = 1;
                            commandI = 1;
                        }
                        break;
                    // A space ends an operand. CastContent may return a Syntax keyword (if, else,
                    // return, break, function), which goes straight into o instead of the command.
                    // For Function the open command is closed first, so the marker starts a new
                    // group.
                    case ' ' :
                        if (ss.Length > 0)
                        {

                            commandI--;
                            if (commandI < 0)
                            {
                                if (command.Count > 0)
                                {
                                    o.Add(new Runment(command.ToArray()));
                                    command = new List<object>();
                                }
                                commandI = 0;
                            }
                            object value = CastContent(ss);
                            if (value is Calnodex.F0.Syntax)
                            {
                                if (value.Equals(Calnodex.F0.Syntax.Function))
                                {
                                    if (command.Count > 0)
                                    {
                                        o.Add(new Runment(command.ToArray()));
                                        command = new List<object>();
                                    }
                                }
                                o.Add(value);
                                
                            }
                            else
                            {
                                command.Add(value);
                            }
                            ss = "";
                        }
                        if (bb.Length > 0)
                        {
                            AddSymbol(command, bb);
                            bb = "";
                        }
                        // Skips the whole run of spaces. If they reach the end, i becomes
                        // content.Length; otherwise i stops one before the first non-space, so the
                        // increment lands on it.
                        index = i;
                        bool hasSpace = true;
                        while (index < content.Length && hasSpace != false)
                        {
                            if (content[index] != ' ')
                            {
                                hasSpace = false;
                                break;
                            }
                            index++;
                        }
                        if (hasSpace)
                        {
                            i = index;
                        }
                        else
                        {
                            i = index - 1;
                        }
                        break;
                    // The operand and operator are flushed without the commandI check, and
                    // Syntax.Comma goes into the same Runment. A whole argument list therefore
                    // stays one command, which GetParam and CustomObj later split at these
                    // markers.
                    case ',':
                        if (ss.Length > 0)
                        {
                            command.Add(CastContent(ss));
                            ss = "";
                        }
                        if (bb.Length > 0)
                        {
                            AddSymbol(command, bb);
                            bb = "";
                        }
                        command.Add(Syntax.Comma);
                        mode = 0;
                        break;
                    // ';' only closes the command into a Runment; unlike a line break, it adds no
                    // EndLine.
                    case ';':
                        if (ss.Length > 0)
                        {
                            command.Add(CastContent(ss));
                            ss = "";
                        }
                        if (bb.Length > 0)
                        {
                            AddSymbol(command, bb);
                            bb = "";
                        }
                        mode = 0;
                        if (command.Count > 0)
                        {
                            o.Add(new Runment(command.ToArray()));
                            command = new List<object>();
                        }
  
                        break;
                    // An ordinary character ends any operator run, so "a+b" gives a, '+' and b.
                    default:
                        if (mode == 1)
                        {
                            AddSymbol(command, bb);
                            bb = "";
                        }
                        ss += c;
                        mode = 2;
                        break;
                    // A line break flushes, skips the whole run of spaces and line breaks, closes
                    // the command and adds one EndLine. "a\r\n\r\nb" gives Runment(a), EndLine,
                    // Runment(b).
                    case '\n' :
                    case '\r' :
                        if (ss.Length > 0)
                        {
                            command.Add(CastContent(ss));
                            ss = "";
                        }
                        if (bb.Length > 0)
                        {
                            AddSymbol(command, bb);
                            bb = "";
                        }
                        index = i;
                        bool hasSpace1 = true;
                        while (index < content.Length && hasSpace1 != false)
                        {
                            if ( " \r\n".IndexOf(content[index]) == -1)
                            {
                                hasSpace1 = false;
                                break;
                            }
                            index++;
                        }
                        if (hasSpace1)
                        {
                            i = index;
                        }else
                        {
                            i = index - 1;
                        }
                        if (command.Count > 0)
                        {
                            o.Add(new Runment(command.ToArray()));
                            command = new List<object>();
                        }
                        
                        o.Add(Syntax.EndLine);
                        mode = 0;
                        break;
                        

                }
            }

            // For the leftover operand, commandI <= 0 means an operand was already flushed after
            // the last operator, so the current command is closed first, the same rule as inside
            // the loop.
            if (ss.Length > 0)
            {
                if (commandI <= 0)
                {
                    if (command.Count > 0)
                    {
                        o.Add(new Runment(command.ToArray()));
                        command = new List<object>();
                    }
                    
                }
                command.Add(CastContent(ss));
            }

            if (bb.Length > 0)
            {
                AddSymbol(command, bb);
            }

            if (command.Count > 0)
            {
                o.Add(new Runment(command.ToArray()));
            }
            // ScanCommand runs only when something was produced.
            if (o.Count > 0)
            {
                o = ScanCommand(o.ToArray());
            }
            return o.ToArray();
        }

        /// <summary>
        /// Uses the same character rules as ToPhase but returns one flat list of operands,
        /// MathSymbols and Syntax markers, with Syntax.EndCommand between commands instead of
        /// Runment groups. Other differences: '/' has no comment handling, commas add nothing, and
        /// a control-word condition is added as a bare Expression.
        /// </summary>
        public static object[] ToPhaseBase(string content)
        {
            string s = "";
            string symbol = "";
            Error = "";
            ErrorRight = "";
            List<object> o = new List<object>();//阶段
            int index = 0;
            int mode = 0;//模式 0 unknow 1 mathSymbol 2 other
            // commandI works as in ToPhase, except that closing a command appends
            // Syntax.EndCommand rather than wrapping the items.
            int commandI = 1;

            for (int i = 0; i < content.Length; i++)
            {
                char c = content[i];
                switch (c)
                {
                    case '\\':
                        index = F1.FindEndOneOf(content, i + 1, "#:/");
                        if (index >= 0)
                        {
                            if (content[index] == '/')
                                index++;
                            s = content.Substring(i, index - i);
                            i = index - 1;
                        }
                        else
                        {
                            s = content.Substring(i);
                            i = content.Length;
                        }
                        if (symbol.Length > 0)
                        {
                            if (symbol == ":")
                            {
                                // The drive-letter merge looks at the last item of the flat list,
                                // since there is no separate command list here.
                                if( o.Count > 0 && o[o.Count - 1] is Expression )
                                {
                                    string ex = (o[o.Count - 1] as Expression).Value;
                                    if (ex.Length == 1)
                                    {
                                        s = ex + ":\\" + s;
                                        o.RemoveAt(o.Count - 1);
                                        symbol = "";
                                    }
                                }
                            }
                            else
                            {
                                AddSymbol(o, symbol);
                                symbol = "";
                            }
                        }
                        mode = 2;
                        break;
                    case '"':
                        if (mode == 1)
                        {
                            AddSymbol(o, symbol);
                            symbol = "";
                        }
                        if (i > 0 && content[i - 1] == '@')
                        {
                            index = F1.FindEndStringIndexBase(content, i + 1, '\"');
                        }
                        else
                        {
                            index = F1.FindEndStringIndex(content, i + 1, '\"');
                        }
                        if (index >= 0)
                        {
                            s += content.Substring(i, index - i + 1);
                            i = index;
                        }
                        else
                        {
                            
                            Error = "not \"";
                            i = content.Length;
                        }
                        mode = 2;
                        break;
                    case '\'':
                        if (mode == 1)
                        {
                            AddSymbol(o, symbol);
                            symbol = "";
                        }
                        if (i > 0 && content[i - 1] == '@')
                        {
                            index = F1.FindEndStringIndexBase(content, i + 1, '\"');
                        }
                        else
                        {
                            index = F1.FindEndStringIndex(content, i + 1, '\'');
                        }
                        if (index >= 0)
                        {
                            s += content.Substring(i, index - i + 1);
                            i = index;
                        }
                        else
                        {
                            Error = "not '";
                            ErrorRight = content.Substring(i);
                            i = content.Length;
                        }
                        mode = 2;
                        break;
                    case '(':
                        if (mode == 1)
                        {
                            AddSymbol(o, symbol);
                            symbol = "";
                        }
                        index = F1.FindEndParenthesisIndex(content, i + 1);
                        if (index >= 0)
                        {
                            if (s.Length > 0)
                            {
                                switch (s)
                                {
                                    case "if" :
                                        o.Add( Syntax.If);
                                        o.Add(new Expression(content.Substring(i,index-i+1)));
                                        s = "";
                                        break;
                                    case "while" :
                                        o.Add( Syntax.While);
                                        o.Add(new Expression(content.Substring(i,index-i+1)));
                                        s = "";
                                        break;
                                    case "loop" :
                                        o.Add( Syntax.Loop);
                                        o.Add(new Expression(content.Substring(i,index-i+1)));
                                        s = "";
                                        break;
                                    default :
                                        s += content.Substring(i, index - i + 1);
                                        break;
                                }
                            }
                            else
                            {
                                s += content.Substring(i, index - i + 1);
                            }
                             
                            i = index;
                        }
                        else
                        {
                            Error = "not )";
                            ErrorRight = content.Substring(i);
                            i = content.Length;
                        }
                        mode = 2;
                        break;
                    case '[':
                        if (mode == 1)
                        {
                            AddSymbol(o, symbol);
                            symbol = "";
                        }
                        index = F1.FindEndBracketIndex(content, i + 1);
                        if (index >= 0)
                        {
                            s += content.Substring(i, index - i + 1);
                            i = index;
                        }
                        else
                        {
                            Error = "not ]";
                            ErrorRight = content.Substring(i);
                            i = content.Length;
                        }
                        mode = 2;
                        break;
                    case '{' :
                        if (mode == 1)
                        {
                            AddSymbol(o, symbol);
                            symbol = "";
                        }
                        index = F1.FindEndBraceIndex(content, i + 1);
                        if (index >= 0)
                        {
                            s += content.Substring(i, index - i + 1);
                            i = index;
                        }
                        else
                        {
                            Error = "not }";
                            ErrorRight = content.Substring(i);
                            i = content.Length;
                        }
                        mode = 2;
                        break;
                    case '-' :
                        if (s.Length > 0)
                        {
                            o.Add(CastContent(s));
                            s = "";
                        }
                        // "Nothing before" here means the whole output is empty, not just the
                        // current command. In "a;-b" the output already holds a and EndCommand, so
                        // '-' stays binary.
                        if (o.Count == 0 || mode == 1)
                        {
                            c = '±';
                        }
                        symbol += c;
                        mode = 1;
                        commandI = 1;
                        break;
                    case '+':
                    case '*':
                    case '/':
                    case '!':
                    case '=':
                    case '<':
                    case '>':
                    case '&':
                    case '|':
                    case '^':
                    case '%':
                        // Two operands in a row with no operator between them are separated by an
                        // EndCommand marker.
                        if (mode == 2 && s.Length > 0)
                        {
                            commandI--;
                            if (commandI < 0)
                            {
                                o.Add(Syntax.EndCommand);
                                commandI = 0;
                            }
                            o.Add(CastContent(s));
                            s = "";
                        }
                        symbol += c;
                        mode = 1;
                        commandI = 1;
                        break;

                    case ':' :
                        if( i < content.Length - 2 && content[i + 1] == '/')
                        {
                            string ss1 = s;
                            index = F1.FindEndOneOf(content, i + 1, ") ");
                            if (index >= 0)
                            {
                                s = content.Substring(i, index - i);
                                i = index - 1;
                            }
                            else
                            {
                                s = content.Substring(i);
                                i = content.Length;
                            }
                            o.Add(new System.Uri(ss1 + s));
                            s = "";
                        }
                        else
                        {
                            if (mode == 2 && s.Length > 0)
                            {
                                commandI--;
                                if (commandI < 0)
                                {
                                    o.Add(Syntax.EndCommand);
                                    commandI = 0;
                                }
                                o.Add(CastContent(s));
                                s = "";
                            }
                            symbol += c;
                            mode = 1;
                            commandI = 1;
                        }
                        break;
                    case ' ' :
                        if (s.Length > 0)
                        {
                            commandI--;
                            if (commandI < 0)
                            {
                                o.Add(Syntax.EndCommand);
                                commandI = 0;
                            }
                            object value = CastContent(s);
                            // After a Syntax keyword commandI goes back to 1, so the operand that
                            // follows, as in "return x", is not split from it by an EndCommand.
                            if (value is Calnodex.F0.Syntax)
                            {
                                commandI = 1;
                            }
                            o.Add(value);
                            s = "";
                        }
                        if (symbol.Length > 0)
                        {
                            AddSymbol(o, symbol);
                            symbol = "";
                        }
                        index = i;
                        bool hasSpace = true;
                        while (index < content.Length && hasSpace != false)
                        {
                            if (content[index] != ' ')
                            {
                                hasSpace = false;
                                break;
                            }
                            index++;
                        }
                        if (hasSpace)
                        {
                            i = index;
                        }else
                        {
                            i = index - 1;
                        }
                        break;
                    // Commas only flush pending text; no marker is added, so comma-separated
                    // values end up as adjacent operands.
                    case ',':
                         if (s.Length > 0)
                        {
                            o.Add(CastContent(s));
                            s = "";
                        }
                        if (symbol.Length > 0)
                        {
                            AddSymbol(o, symbol);
                            symbol = "";
                        }
                        mode = 0;
                        break;
                    case ';':
                         if (s.Length > 0)
                        {
                            o.Add(CastContent(s));
                            s = "";
                        }
                        if (symbol.Length > 0)
                        {
                            AddSymbol(o, symbol);
                            symbol = "";
                        }
                        mode = 0;
                        // A repeated ';' does not add a second EndCommand. The continue skips the
                        // rest of this iteration, which here has the same effect as break.
                        if (o.Count > 0 && o[o.Count - 1].Equals(Syntax.EndCommand))
                        {
                            continue;
                        }
                        
                        o.Add(Syntax.EndCommand);
                        break;
                    
                    // A line break adds EndLine after skipping the whitespace run, but no
                    // EndCommand.
                    case '\n' :
                    case '\r' :
                        if (s.Length > 0)
                        {
                            o.Add(CastContent(s));
                            s = "";
                        }
                        if (symbol.Length > 0)
                        {
                            AddSymbol(o, symbol);
                            symbol = "";
                        }
                        index = i;
                        bool hasSpace1 = true;
                        while (index < content.Length && hasSpace1 != false)
                        {
                            if ( " \r\n".IndexOf(content[index]) == -1)
                            {
                                hasSpace1 = false;
                                break;
                            }
                            index++;
                        }
                        if (hasSpace1)
                        {
                            i = index;
                        }else
                        {
                            i = index - 1;
                        }
                        o.Add(Syntax.EndLine);
                        mode = 0;
                        break;
                    default:
                        if (mode == 1)
                        {
                            AddSymbol(o, symbol);
                            symbol = "";
                        }
                        s += c;
                        mode = 2;
                        break;
                        

                }
            }

            // At the end there is no commandI check: a leftover operand is appended directly.
            if (s.Length > 0)
            {
                o.Add(CastContent(s));
            }

            if (symbol.Length > 0)
            {
                AddSymbol(o, symbol);
            }
            if (o.Count > 0)
            {
                o = ScanCommand(o.ToArray());
            }
            

            return o.ToArray();
        }
        #endregion

        #region BKObj

        /// <summary>
        /// Splits text into PointerM spans (start, length) without making tokens. Quoted literals
        /// and (), [] and {} groups are one span each, runs of other characters form words,
        /// whitespace only separates, and each listed operator character is a one-character span.
        /// On an unclosed opener, Error gets the position and a message and scanning stops; the
        /// spans found so far are returned.
        /// </summary>
        public static List<PointerM> NTest(string content)
        {
            List<PointerM> ms = new List<PointerM>();
            int index = 0;
            // sss holds the current word. Its start is recovered as i - sss.Length because word
            // characters are contiguous: "ab+c" gives (0,2), (2,1) and (3,1).
            string sss = "";
            for (int i = 0; i < content.Length; i++)
            {
                char c = content[i];
                switch (c)
                {

                    case '"':
                        if (sss.Length > 0)
                        {
                            ms.Add(new PointerM(i - sss.Length, sss.Length));
                            sss = "";
                        }
                        index = F1.FindEndStringIndex(content, i + 1, '\"');
                        // The search begins at i + 1, so a found index is always at least 1 and ">
                        // 0" accepts every match.
                        if (index > 0)
                        {
                            ms.Add(new PointerM(i, index - i + 1));
                            i = index;
                        }
                        else
                        {
                            Error = i + " not \"";
                            i = content.Length;
                        }
                        break;
                    case '\'':
                        if (sss.Length > 0)
                        {
                            ms.Add(new PointerM(i - sss.Length, sss.Length));
                            sss = "";
                        }
                        index = F1.FindEndStringIndex(content, i + 1, '\'');
                        if (index > 0)
                        {
                            ms.Add(new PointerM(i, index - i + 1));
                            i = index;
                        }
                        else
                        {
                            Error = i + " not \"";
                            i = content.Length;
                        }
                        break;
                    case '[':
                        if (sss.Length > 0)
                        {
                            ms.Add(new PointerM(i - sss.Length, sss.Length));
                            sss = "";
                        }
                        index = F1.FindEndBracketIndex(content, i + 1);
                        if (index > 0)
                        {
                            ms.Add(new PointerM(i, index - i + 1));
                            i = index;
                        }
                        else
                        {
                            Error = i + " not ]";
                            i = content.Length;
                        }

                        break;
                    case '(':
                        if (sss.Length > 0)
                        {
                            ms.Add(new PointerM(i - sss.Length, sss.Length));
                            sss = "";
                        }
                        index = F1.FindEndParenthesisIndex(content, i + 1);
                        if (index > 0)
                        {
                            ms.Add(new PointerM(i, index - i + 1));
                            i = index;
                        }
                        else
                        {
                            Error = i + " not )";
                            i = content.Length;
                        }
                        break;
                    case '{':
                        if (sss.Length > 0)
                        {
                            ms.Add(new PointerM(i - sss.Length, sss.Length));
                            sss = "";
                        }
                        index = F1.FindEndBraceIndex(content, i + 1);
                        if (index > 0)
                        {
                            ms.Add(new PointerM(i, index - i + 1));
                            i = index;
                        }
                        else
                        {
                            Error = i + " not }";
                            i = content.Length;
                        }
                        break;
                    case '\t':
                    case ' ':
                    case '\r':
                    case '\n':
                        if (sss.Length > 0)
                        {
                            ms.Add(new PointerM(i - sss.Length, sss.Length));
                            sss = "";
                        }
                        break;
                    case '-':
                    case '+':
                    case '*':
                    case '/': //这的符号需要计算
                    case '!':
                    case ':':
                    case '=':
                    case '<':
                    case '>':
                    case '&':
                    case '|':
                    case '^':
                    case '~':
                    case '%':
                    case ';':
                    case ',':
                    case '?':
                        if (sss.Length > 0)
                        {
                            ms.Add(new PointerM(i - sss.Length, sss.Length));
                            sss = "";
                        }
                        ms.Add(new PointerM(i,1));
                        break;
                    default:
                        sss += c;
                        break;
                }
            }

            // The last word ends at the end of the content, so its start is counted back from
            // there.
            if (sss.Length > 0)
            {
                ms.Add(new PointerM(content.Length - sss.Length, sss.Length));
                sss = "";
            }
            return ms;
        }
        /// <summary>
        /// The span splitter behind ToPhaseM1. It differs from NTest in four ways. '\n' is kept as
        /// its own span so MTest1 can see line ends. '.', '#', '$', '@', '\\' and '_' are word
        /// characters, so "a.b#c" stays one span for BreakPartA. '|' at the start of a line opens a
        /// span up to the next ':'. "//" comments are removed.
        /// </summary>
        public static List<PointerM> ToBreakPhase(string content)
        {
            List<PointerM> ms = new List<PointerM>();
            int index = 0;
            string sss = "";
            for (int i = 0; i < content.Length; i++)
            {
                char c = content[i];
                switch (c)
                {

                    case '"':
                        if (sss.Length > 0)
                        {
                            ms.Add(new PointerM(i - sss.Length, sss.Length));
                            sss = "";
                        }
                        index = F1.FindEndStringIndex(content, i + 1, '\"');
                        if (index > 0)
                        {
                            ms.Add(new PointerM(i, index - i + 1));
                            i = index;
                        }
                        else
                        {
                            Error = i + " not \"";
                            i = content.Length;
                        }
                        break;
                    case '\'':
                        if (sss.Length > 0)
                        {
                            ms.Add(new PointerM(i - sss.Length, sss.Length));
                            sss = "";
                        }
                        index = F1.FindEndStringIndex(content, i + 1, '\'');
                        if (index > 0)
                        {
                            ms.Add(new PointerM(i, index - i + 1));
                            i = index;
                        }
                        else
                        {
                            Error = i + " not \"";
                            i = content.Length;
                        }
                        break;
                    case '[':
                        if (sss.Length > 0)
                        {
                            ms.Add(new PointerM(i - sss.Length, sss.Length));
                            sss = "";
                        }
                        index = F1.FindEndBracketIndex(content, i + 1);
                        if (index > 0)
                        {
                            ms.Add(new PointerM(i, index - i + 1));
                            i = index;
                        }
                        else
                        {
                            Error = i + " not ]";
                            i = content.Length;
                        }

                        break;
                    case '(':
                        if (sss.Length > 0)
                        {
                            ms.Add(new PointerM(i - sss.Length, sss.Length));
                            sss = "";
                        }
                        index = F1.FindEndParenthesisIndex(content, i + 1);
                        if (index > 0)
                        {
                            ms.Add(new PointerM(i, index - i + 1));
                            i = index;
                        }
                        else
                        {
                            Error = i + " not )";
                            i = content.Length;
                        }
                        break;
                    case '{':
                        if (sss.Length > 0)
                        {
                            ms.Add(new PointerM(i - sss.Length, sss.Length));
                            sss = "";
                        }
                        index = F1.FindEndBraceIndex(content, i + 1);
                        if (index > 0)
                        {
                            ms.Add(new PointerM(i, index - i + 1));
                            i = index;
                        }
                        else
                        {
                            Error = i + " not }";
                            i = content.Length;
                        }
                        break;
                    case '\t':
                    case ' ':
                    case '\r':
                        if (sss.Length > 0)
                        {
                            ms.Add(new PointerM(i - sss.Length, sss.Length));
                            sss = "";
                        }
                        break;
                    // '\n' becomes a one-character span, while '\r', tab and space only separate
                    // words.
                    case '\n' :
                        if (sss.Length > 0)
                        {
                            ms.Add(new PointerM(i - sss.Length, sss.Length));
                            sss = "";
                        }
                        ms.Add(new PointerM(i,1));
                        break;
                    case '!':
                    case '~':
                    case ':':
                    case '=':
                    case '<':
                    case '>':
                    case '&':
                    case '%':
                    case ';': //这个也是符号必须区分
                    case ',':
                    case '?':
                    case '*':
                    case '^':
                    case '+':
                    case '-':
                    
                    if (sss.Length > 0)
                        {
                            ms.Add(new PointerM(i - sss.Length, sss.Length));
                            sss = "";
                        }
                        ms.Add(new PointerM(i,1));
                        break;
                    // A '|' at the start of the text or right after a line break takes everything
                    // up to the next ':' as one span: "|name:v" gives "|name", ":" and "v". The
                    // ':' search is not limited to the current line; with no ':' after it, '|' is
                    // a single span.
                    case '|' :
                        if (sss.Length > 0)
                        {
                            ms.Add(new PointerM(i - sss.Length, sss.Length));
                            sss = "";
                        }
                        if ((i > 0 && (content[i-1] == '\n' || content[i-1] == '\r'))|| i == 0)
                        {
                            index = content.IndexOf(':',i);
                            if (index > 0)
                            {
                                ms.Add(new PointerM(i,index-i));
                                i = index -1;
                            }
                            else
                            {
                                ms.Add(new PointerM(i,1));
                            }
                        }else
                        {
                            ms.Add(new PointerM(i,1));
                        }
                        break;
                    // With a word pending, '/' emits the word and then itself. With no word
                    // pending and a '/' just before, the earlier '/' span is removed and the rest
                    // of the line skipped. i stops on the line break and the increment passes it,
                    // so a bare '\n' gets no span, while after '\r' the '\n' is still read.
                    case '/' :
                        if (sss.Length > 0)
                        {
                            ms.Add(new PointerM(i - sss.Length, sss.Length));
                            sss = "";
                            ms.Add(new PointerM(i,1));
                        }
                        else if (i > 0 && content[i-1] == '/')
                        {
                            
                            ms.RemoveAt(ms.Count - 1);
                           
                            while (i < content.Length && content[i] != '\r' && content[i] != '\n')
                            {
                                i++;
                            }
                        }else
                        {
                            ms.Add(new PointerM(i,1));
                        }
                        break;
                    default:
                        sss += c;
                        break;
                }
            }

            if (sss.Length > 0)
            {
                ms.Add(new PointerM(content.Length - sss.Length, sss.Length));
                sss = "";
            }
            return ms;
        }
        /// <summary>
        /// Returns the text of each ToBreakPhase span, for example "a+b" gives "a", "+" and "b".
        /// </summary>
        public static List<string> ToBreakString(string content)
        {
            List<PointerM> ms1 = ToBreakPhase(content);
            List<string> ss = new List<string>();
            for( int i = 0; i < ms1.Count; i++)
            {
                PointerM m = ms1[i];
                string s = content.Substring((int)m.Index, m.Length);
                ss.Add(s);
            }
            return ss;
        }
        /// <summary>
        /// Used by RunParam. Each Runment loses a trailing item whose ToString() is ",", and a
        /// Runment left with one item is replaced by that item. Cmd is reassigned on the Runment
        /// itself, so the caller's objects change. ToPhaseM1("a,b") gives [Runment(a, ","), b],
        /// which becomes [a, b].
        /// </summary>
        public static object[] RemoveCommas(object[] pp)
        {
            List<object> o = new List<object>();
            for (int i = 0; i < pp.Length; i++)
            {
                if (pp[i] is Runment)
                {
                    Runment r = (Runment)pp[i];
                    if (r.Cmd[r.Cmd.Length - 1].ToString() == ",")
                    {
                        object[]vv= new object[r.Cmd.Length -1];
                        for( int j = 0; j < r.Cmd.Length - 1; j++)
                        {
                            vv[j] = r.Cmd[j];
                        }
                        r.Cmd = vv;
                    }
                    if (r.Cmd.Length == 1)
                    {
                        o.Add(r.Cmd[0]);
                    }
                    else
                    {
                        o.Add(r);
                    }
                }else
                {
                    o.Add(pp[i]);
                }
            }

            return o.ToArray();

        }
        /// <summary>
        /// Collects the names that PartA items refer to. Only top-level items of ToPhaseM1 are
        /// examined, so PartA objects inside a Runment, as in "a+b", are not visited.
        /// </summary>
        public static List<string> GetAllPartA(string content)
        {
            List<string> rs = new List<string>();
            object[] ss = ToPhaseM1(content);
            foreach( object o1 in ss)
            {

                if (o1 == null) continue;
                if (o1 is PartA)
                {
                    PartA pa = (PartA)o1;
                    // A one-piece PartA contributes its own text.
                    if (pa.P.Count == 1)
                    {
                        rs.Add(pa.ToString());
                        continue;
                    }else if( pa.P.Count > 1)
                    {
                        // If the second piece is a parenthesis longer than "()", the method
                        // recurses into the argument text. "f(a.b)" therefore yields "a", and the
                        // function name itself is not added.
                        string s1 = pa.P[1];
                        if (s1.StartsWith("(") && s1.Length > 2)
                        {
                            rs.AddRange(GetAllPartA(s1.Substring(1,s1.Length - 2)));
                            continue;
                        }else if (s1.StartsWith(".") || s1.StartsWith("["))
                        {
                            rs.Add(pa.P[0]);
                            continue;
                        }
                    }
                }
            }

            return rs;
        }
        /// <summary>
        /// The main parser behind Run: ToBreakPhase spans become tokens in MTest1, and EndCom then
        /// cuts them into commands. A group of several tokens becomes a Runment, a one-token group
        /// stays bare, and a group holding only a line break disappears.
        /// </summary>
        public static object[] ToPhaseM1(string content)
        {
            Error = "";
            if (content.Length == 0) return new object[0];
            List<PointerM> ms = ToBreakPhase(content);
            List<object> os = MTest1(ms,content);
            // Zero or one token is returned without grouping.
            if(os.Count <= 1) return os.ToArray();
            List<object> os1 = new List<object>();
            for( int i = 0; i < os.Count; i++)
            {
                // EndCom runs once inside GetEndCom and again here. Both calls give the same end,
                // because its only change to the list, turning a leading '-' into '±', is already
                // done by the first. i is set to the group's last index, and the loop increment
                // moves to the next group.
                object[] oos = GetEndCom(os,i);
                if (oos.Length > 1)
                {
                    i = EndCom(os, i);
                    Runment r = new Runment(oos);
                    os1.Add(r);
                }else
                {
                    if (oos.Length == 1)
                    
                        os1.Add(oos[0]);
                    i = EndCom(os, i);
                }
            }
            return os1.ToArray();
        }

       

        /// <summary>
        /// Turns spans into tokens: numbers, bool and null literals, MathSymbols (merged into
        /// two-character operators through F1.ListFSymbol2), Statements for braces, PartA chains
        /// for names, paths and calls, and the structures MTest1A builds for reserved words.
        /// Touching pieces are appended to the preceding PartA.
        /// </summary>
        private static List<object> MTest1(List<PointerM> ms,string content)
        {
            List<object> os = new List<object>();
            // leftIndex is the end offset of the previous span. A span that starts exactly there
            // touches it with no space, which is how "f(1)" and "a[0]" join the preceding PartA,
            // while "f (1)" does not.
            long leftIndex = 0;
            // symbol holds the operator text since the last operand, so the next operator
            // character can be tested as a two-character pair.
            string symbol = "";
            // preCommand is the PartA that later touching pieces extend; numbers and operators
            // clear it.
            object preCommand = null;//前导命令
            string s = "";
            Map = new Dictionary<string, PointerM>();
            for( int i = 0; i < ms.Count; i++)
            {
                PointerM m = ms[i];
                s = content.Substring((int)m.Index, m.Length);

                switch (s[0])
                {
                    // A brace span becomes a Statement that keeps its braces; a span without a
                    // closing '}' is dropped.
                    case '{' :
                        if (s.Length >= 2)
                        {
                            if (s[s.Length - 1] == '}')
                            {
                                os.Add(new Statement(s));
                            }
                        }
                        break;
                    case '[':
                        // A bracket touching a preceding Statement turns it into a PartA of
                        // [statement text, index], as in "{...}[0]". A touching bracket otherwise
                        // extends preCommand, and a free-standing one starts a new PartA.
                        if (s.Length >= 2 && s[s.Length - 1] == ']' && leftIndex == m.Index && leftIndex > 0)
                        {
                            if (os.Count > 0 && os[os.Count - 1] is Statement)
                            {
                                string lll = os[os.Count - 1].ToString();
                                PartA p = new PartA();
                                p.P.Add(lll);
                                p.P.Add(s);
                                os[os.Count - 1] = p;
                                preCommand = p;
                            }
                            else
                            {
                                PartA pa = new PartA();
                                if (preCommand != null && preCommand  is PartA)
                                {
                                    pa = (PartA)preCommand;
                                }else
                                {
                                    os.Add(pa);
                                }
                                pa.P.Add(s);
                            }
                        }
                        else
                        {
                            PartA pa = new PartA();
                            pa.P.Add(s);
                            preCommand = pa;
                            os.Add(pa);
                        }
                        break;
                    // A digit-led span goes to CastNumberContent. "1.5" arrives as one span
                    // because '.' does not split words, while a word such as "2x" comes back as
                    // double.NaN when no number rule matches it.
                    case '0' :
                    case '1' :
                    case '2' :
                    case '3' :
                    case '4' :
                    case '5' :
                    case '6' :
                    case '7' :
                    case '8' :
                    case '9' :
                        object o= CastNumberContent(s);
                        os.Add(o);
                        preCommand = null;
                        symbol = "";
                        break;
                    // If the pair symbol + "-" is listed, '-' merges into the previous operator.
                    // Otherwise it becomes '±' when nothing precedes or the last token is an
                    // operator and the pending symbol is not "-". Trace "a*-b": after '*', if "*-"
                    // is not listed, '±' is emitted and CalAllPhase negates b before the product.
                    case '-' :
                        if (symbol.Length > 0)
                        {
                            if (Array.IndexOf(F1.ListFSymbol2, symbol + s) > -1)
                            {
                                symbol += s;
                                os[os.Count - 1] = new Calnodex.F0.MathSymbol(symbol);
                            }
                            else
                            {
                                if (os.Count == 0 || (os[os.Count - 1] is Calnodex.F0.MathSymbol && symbol != "-"))
                                {
                                    os.Add(new Calnodex.F0.MathSymbol("±"));
                                }
                                else
                                {
                                    os.Add(new Calnodex.F0.MathSymbol(s));
                                }
                                symbol = s;
                            }
                        }
                        else
                        {
                            // With no pending symbol, '-' at the start or after an operator token
                            // becomes '±'. s is cleared, so symbol stays empty and the next
                            // operator is not merged with '±'.
                            if (os.Count == 0 || os[os.Count - 1] is Calnodex.F0.MathSymbol)
                            {
                                os.Add(new Calnodex.F0.MathSymbol("±"));
                                s = "";
                            }
                            else
                            {
                                os.Add(new Calnodex.F0.MathSymbol(s));
                            }
                            symbol += s;
                            preCommand = null;
                        }
                        break;
                    case '+' :
                    case '*' :
                    case '/' :
                    case '!' :
                    case ':' :
                    case '=' :
                    case '<' :
                    case '>' :
                    case '&' :
                    case '|' :
                    case '^' :
                    case '%' :
                    case ';' :
                    case '~' :
                    case ',':
                    case '?':
                        
                        // A listed pair such as symbol + s replaces the last token with the merged
                        // operator; otherwise a new one-character operator starts the pending
                        // text.
                        if (symbol.Length > 0)
                        {
                            if (Array.IndexOf(F1.ListFSymbol2, symbol + s) > -1)
                            {
                                symbol += s;
                                os[os.Count - 1] = new Calnodex.F0.MathSymbol(symbol);
                            }
                            else
                            {
                                os.Add(new Calnodex.F0.MathSymbol(s));
                                symbol = s;
                            }
                        }
                        else
                        {
                            // A multi-character span that starts with an operator character comes
                            // only from ToBreakPhase's line-start '|' rule; it becomes a one-piece
                            // PartA instead of a MathSymbol.
                            if (s.Length > 1)
                            {
                                PartA p = new PartA();
                                p.P.Add(s);
                                os.Add(p);
                                preCommand = null;
                            }else 
                            {
                                os.Add(new Calnodex.F0.MathSymbol(s));
                                symbol += s;
                                preCommand = null;
                            }
                            
                            
                        }
                        break;
                    // A path span starts a new PartA.
                    case '\\' :
                        PartA p11 = new PartA();
                        os.Add(p11);
                        // A bare "\", "\@" or "\_" followed by a quoted span is joined with it
                        // into one piece. m moves to the string span so that leftIndex covers it.
                        if (s == "\\" || s == "\\@" || s == "\\_")
                        {
                            if (i + 1 < ms.Count)
                            {
                                PointerM m1 = ms[i+1];
                                string s1 = content.Substring((int)m1.Index,m1.Length);
                                if (IsStringPart(s1))
                                {
                                    p11.P.Add(s + s1);
                                    preCommand = p11;
                                    m = m1;
                                    i++;
                                }
                            }
                            else
                            {
                                p11.P.Add(s);
                                preCommand = p11;
                            }
                            // A "/" span right after the path is consumed, because it only ends
                            // the path.
                            if (i + 1 < ms.Count)
                            {
                                PointerM m1 = ms[i+1];
                                string s1 = content.Substring((int)m1.Index,m1.Length);
                                if (s1 == "/")
                                {
                                    i++;
                                }
                            }
                        }else
                        {
                            // Otherwise the path is split at its first '#': the path is one piece
                            // and the selectors after it go through BreakPartA, so "\data#a.b"
                            // gives "\data", "#a" and ".b".
                            int index1 = s.IndexOf('#');
                            if (index1 >= 0)
                            {
                                p11.P.Add(s.Substring(0,index1));
                                s = s.Substring(index1);
                                BreakPartA(s,p11);
                            }else
                            {
                                p11.P.Add(s);
                            }
                            preCommand = p11;
                            if (i + 1 < ms.Count)
                            {
                                PointerM m1 = ms[i+1];
                                string s1 = content.Substring((int)m1.Index,m1.Length);
                                if (s1 == "/")
                                {
                                    i++;
                                }
                            }
                        }
                        break;
                    default :
                        // An operand ends operator merging, so symbol is cleared.
                        symbol = "";
                        //保留语法解析
                        if (Array.IndexOf(F1.ListSyntax, s) > -1)
                        {
                            // For a reserved word, MTest1A may use up following spans and returns
                            // the index of the last one consumed.
                            i = MTest1A(ms, content, i, os);
                        }
                        else
                        {
                            switch (s)
                            {
                                case "\n" :
                                    os.Add(new Calnodex.F0.MathSymbol("\n"));
                                    preCommand = null;
                                    break;
                                case "true":
                                    os.Add(true); break;
                                case "false":
                                    os.Add(false); break;
                                case "null":
                                    os.Add(null); break;
                                default :
                                    PartA p1 = new PartA();
                                    // The word extends preCommand when it starts with '.', as in
                                    // ".x" after "f(1)", or when it touches the previous span, as
                                    // "(1)" does after "f". Otherwise a new PartA starts.
                                    // Parenthesised and quoted spans also arrive here, since '('
                                    // and '"' have no case of their own.
                                    if (preCommand != null && preCommand is PartA && (s.StartsWith(".") || leftIndex == m.Index && leftIndex > 0))
                                    {
                                        p1 = (PartA)preCommand;
                                    }else
                                    {
                                        os.Add(p1);
                                    }
                                    BreakPartA(s,p1);
                                    preCommand = p1;
                                    break;
                            }
                        
                            
                        }
                        break;
                }
                // m may have been moved to a joined string span above, so leftIndex marks the end
                // of everything folded into this token.
                leftIndex = m.Index + m.Length;
            }
            return os;
        }

        /// <summary>
        /// Builds the structure for the reserved word at ms[i], appends it to list and returns the
        /// index of the last span used, so MTest1 continues after it. If a needed span is missing,
        /// the string "Error:" plus the keyword is added instead.
        /// </summary>
        private static int MTest1A(List<PointerM> ms,string content,int i,List<object> list)
        {
            PointerM m = ms[i];
            string s = content.Substring((int)m.Index,m.Length);
            switch (s)
            {
                // break and return become markers and consume no further spans.
                case "break":
                    list.Add(Syntax.Break);
                    return i;
                case "return":
                    list.Add(Syntax.Return);
                    return i;
            }
            i++;
            if (i >= ms.Count)
            {
                list.Add("Error:"+s);
                return i;
            }
            m = ms[i];
            string s1 = content.Substring((int)m.Index,m.Length);
            switch (s)
            {
                // if builds a PartA of ["if", condition, body], plus "else" and a second body when
                // present. A body is either a brace span or the source text from its first span to
                // the span MTestEndCommand finds. Trace "if (a>1) x = 2 else y" gives ["if",
                // "(a>1)", "x = 2", "else", "y"].
                case "if":
                    
                    if (s1[0] == '(' && s1[s1.Length - 1] == ')')
                    {
                        PartA p = new PartA();
                        p.P.Add(s);
                        p.P.Add(s1);
                        i++;
                        if (i >= ms.Count)
                        {
                            list.Add("Error:" + s);
                            break;
                        }
                        m = ms[i];
                        s1 = content.Substring((int)m.Index,m.Length);
                        if (s1[0] == '{' && s1[s1.Length -1] == '}')
                        {
                            p.P.Add(s1);
                        }else
                        {
                            int index = MTestEndCommand(ms,content,i);
                            PointerM m2 = ms[Math.Min(index,ms.Count - 1)];
                            string sss1 = content.Substring((int)m.Index,(int)m2.Index + m2.Length - (int)m.Index);
                            p.P.Add(sss1);
                            i = index;
                        }

                        // else is looked for only when at least two more spans follow. If the next
                        // span is not "else", i steps back so that span is left for MTest1.
                        if (i +2 < ms.Count)
                        {
                            i++;
                            m = ms[i];
                            s1 = content.Substring((int)m.Index,m.Length);
                            if (s1 == "else")
                            {
                                i++;
                                m = ms[i];
                                s1 = content.Substring((int)m.Index,m.Length);
                                if (s1[0] == '{' && s1[s1.Length - 1] == '}')
                                {
                                    p.P.Add("else");
                                    p.P.Add(s1);
                                }else
                                {
                                    p.P.Add("else");
                                    int index2 = MTestEndCommand(ms,content,i);
                                    PointerM m2 = ms[Math.Min(index2,ms.Count - 1)];
                                    string sss2 = content.Substring((int)m.Index,(int)m2.Index + m2.Length - (int)m.Index);
                                    p.P.Add(sss2);
                                    i = index2;
                                }
                            }else
                            {
                                i--;
                            }
                        }
                        list.Add(p);
                    }
                    break;
                // for, while and switch become [keyword, header], with the body added when the
                // next span is a brace group.
                case "for":
                case "while":
                case "switch":
                    if (s1[0] == '(' && s1[s1.Length - 1] == ')')
                    {
                        PartA p = new PartA();
                        p.P.Add(s);
                        p.P.Add(s1);
                        i++;
                        if (i < ms.Count)
                        {
                            m = ms[i];
                            s1 = content.Substring((int)m.Index,m.Length);
                            if (s1[0] == '{' && s1[s1.Length - 1] == '}')
                            {
                                p.P.Add(s1);
                            }
                            list.Add(p);
                        }else
                        {
                            list.Add("Error:"+ s);
                        }
                        
                    }
                    break;
                // default must be followed directly by ':'. Scanning runs forward to "break" or to
                // the last span. The body is the trimmed text from after ':' to before the
                // character preceding "break": "default: x=1; break" gives ["default", "",
                // "x=1;"], and the break is consumed.
                case "default":
                    if (i+2 < ms.Count)
                    {
                        m = ms[i];
                        string s2 = content.Substring((int)m.Index,m.Length);
                        if (s2 == ":" )
                        {
                            PartA p = new PartA();
                            p.P.Add(s);
                            p.P.Add("");
                            i++;
                            PointerM m3 = ms[i];
                            s1 = content.Substring((int)m3.Index,m3.Length);
                            while (i + 1 < ms.Count && s1 != "break")
                            {
                                i++;
                                m3 = ms[i];
                                s1 = content.Substring((int)m3.Index,m3.Length);
                            }
                            // With no break the branch runs to the end of the block.
                            string qq = s1 == "break" ? content.Substring((int)m.Index + 1, (int)m3.Index - (int)m.Index - 2) : content.Substring((int)m.Index + 1);
                            p.P.Add(qq.Trim());
                            list.Add(p);
                        }
                        else
                        {
                            list.Add("Error:"+ s);
                        }
                        
                    }
                    break;
                // case takes a label span and then ':'. Scanning stops at "break" or at the next
                // "case". At a following case, i steps back so MTest1 handles it, and this part
                // gets no body: "case 1: case 2: x; break" gives ["case", "1"], then ["case", "2",
                // "x;"].
                case "case":
                    if (i+2 < ms.Count)
                    {
                        m = ms[i];
                        s1 = content.Substring((int)m.Index,m.Length);
                        i++;
                        m = ms[i];
                        string s2 = content.Substring((int)m.Index,m.Length);
                        if (s2 == ":" )
                        {
                            PartA p = new PartA();
                            p.P.Add(s);
                            p.P.Add(s1);
                            i++;
                            PointerM m3 = ms[i];
                            string s3 = content.Substring((int)m3.Index,m3.Length);
                            while (i + 1 < ms.Count && s3 != "break" && s3 != "case")
                            {
                                i++;
                                m3 = ms[i];
                                s3 = content.Substring((int)m3.Index,m3.Length);
                            }
                            if (s3 == "case")
                            {
                                i--;
                            }else
                            {
                                // Same slicing as default: from after ':' to before the character
                                // ahead of "break", or to the end of the content.
                                string qq = s3 == "break" ? content.Substring((int)m.Index + 1, (int)m3.Index - (int)m.Index - 2) : content.Substring((int)m.Index + 1);
                                p.P.Add(qq.Trim());
                            }
                            list.Add(p);
                        }
                        else
                        {
                            list.Add("Error:"+ s);
                        }
                    }
                    
                    break;
                // function produces a Funcment of ["function", parameters, body]. The named form
                // "function f(a){...}" is rewritten as PartA(f), "=" and the Funcment, so it runs
                // as an assignment; the anonymous form yields only the Funcment.
                case "function" :
                    string ss = "";
                    // The span is taken as a name only when it neither starts with '(' nor ends
                    // with ')'.
                    if (s1[0] != '(' && s1[s1.Length - 1] != ')')
                    {
                        ss = s1;
                        i++;
                        if (i >= ms.Count)
                        {
                            list.Add("Error:"+s);
                            return i;
                        }
                        m = ms[i];
                        s1 = content.Substring((int)m.Index,m.Length);
                        
                    }
                    if (s1[0] == '(' && s1[s1.Length - 1] == ')')
                    {
                        Funcment p = new Funcment();
                        p.P.Add(s);
                        p.P.Add(s1);
                        i++;
                        if (i < ms.Count)
                        {
                            m = ms[i];
                            s1 = content.Substring((int)m.Index,m.Length);
                            if (s1[0] == '{' && s1[s1.Length - 1] == '}')
                            {
                                p.P.Add(s1);
                            }
                            if (ss.Length > 0)
                            {
                                PartA pp = new PartA();
                                pp.P.Add(ss);
                                list.Add(pp);
                                list.Add(new Calnodex.F0.MathSymbol("="));
                            }
                            list.Add(p);
                        }else
                        {
                             list.Add("Error:"+s);
                        }
                        
                    }
                    
                    
                    break;
            }

            return i;
        }

        /// <summary>
        /// Finds the last span of an expression starting at i, where operand and operator spans
        /// alternate. hassymbol is true after an operand and false after an operator. A second
        /// operand with a gap before it ends the expression at the span before it, while touching
        /// operands such as "f" and "(x)" continue. "x = 2 else" returns the index of "2".
        /// </summary>
        private static int MTestEndCommand(List<PointerM> ms,string content,int i)
        {
            // The last span is its own end.
            if (i == ms.Count - 1) return i;
            bool hassymbol = false;
            int currentEnd = 0;
            for (; i < ms.Count; i++)
            {
                PointerM m = ms[i];
                string s = content.Substring((int)m.Index,m.Length);
                if ("+-*/^&|%!=<>".IndexOf(s[0]) >= 0)
                {
                    hassymbol = false;
                }else
                {
                    if (hassymbol && currentEnd < m.Index)
                    {
                        return Math.Min(i - 1,ms.Count - 1);
                    }
                    hassymbol = true;
                }
                currentEnd = (int)m.Index + m.Length;
            }
            // If the loop ends on an operator, i equals ms.Count, and callers clamp it when
            // reading the span.
            if (hassymbol) return Math.Min(i - 1,ms.Count - 1);
            return i;
        }
        /// <summary>
        /// True for "..." and '...' literals, optionally prefixed by '@' or '_'. Only the first one
        /// or two characters and the last are checked, so the text in between is never examined.
        /// </summary>
        private static bool IsStringPart(string content)
        {
            if (content.Length >= 2 && content[content.Length - 1] == '"' )
            {
                if (content[0] == '"')
                {
                    return true; 
                }else if (content.Length >= 3)
                {
                    if (content[0] == '@' && content[1] == '"')
                    {
                        return true; 
                    }else if (content[0] == '_' && content[1] == '"')
                    {
                        return true; 
                    }
                }
            }
            if (content.Length >= 2 && content[content.Length - 1] == '\'' )
            {
                if (content[0] == '\'')
                {
                    return true; 
                }else if (content.Length >= 3)
                {
                    if (content[0] == '@' && content[1] == '\'')
                    {
                        return true; 
                    }else if (content[0] == '_' && content[1] == '\'')
                    {
                        return true; 
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Splits a name piece into PartA parts before each '#' or '.', keeping the separator at
        /// the start of the next part: "a.b#c" gives "a", ".b" and "#c", and ".x" stays ".x". A
        /// piece wholly wrapped in (), [] or "" is added unsplit, so dots inside "(a.b)" stay.
        /// </summary>
        private static void BreakPartA(string content,PartA p)
        {
            if (content.Length >= 2)
            {
                if ((content[0] == '(' && content[content.Length - 1] == ')') || (content[0] == '[' && content[content.Length - 1] == ']') || (content[0] == '\"' && content[content.Length - 1] == '\"') )
                {
                    p.P.Add(content);
                    return;
                }
            }
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < content.Length; i++)
            {
                char c = content[i];
                if (c == '#' || c == '.')
                {
                    if (sb.Length > 0)
                    {
                        p.P.Add(sb.ToString());
                        sb = new StringBuilder();
                    }
                    sb.Append(content[i]);
                }else
                {
                    sb.Append(content[i]);
                }
            }
            if (sb.Length > 0)
            {
                p.P.Add(sb.ToString());
                
            }
        }
        /// <summary>
        /// Returns the items from index through EndCom's end, leaving out "\n" symbols (matched by
        /// text against netien), so line breaks inside a group never reach evaluation.
        /// </summary>
        private static object[] GetEndCom(List<object> list,int index)
        {
            int end = EndCom(list,index);
            if (end >= 0)
            {
                List<object> os = new List<object>();
                for (int i = index; i <= end; i++)
                {
                    if (!(list[i] is F0.MathSymbol) || list[i].ToString() != netien.ToString())
                    {
                        os.Add(list[i]);
                    }
                    

                }
                return os.ToArray();
            }
            return null;
        }
        /// <summary>
        /// mode counts the operands still expected. A leading '-' or '±' is rewritten in the
        /// caller's list to '±' and, like '!', expects one operand. A later ',', '\n' or ':' ends
        /// the group with that symbol included, and any other symbol expects an operand. An operand
        /// when none is expected, or any Syntax item, ends the group before it.
        /// </summary>
        private static int EndCom(List<object> list,int index)
        {
            if(index == list.Count - 1) return index;
            int mode = 0;
            if (list[index] is Calnodex.F0.MathSymbol)
            {
                string s = list[index].ToString();
                switch (s)
                {
                    
                    case "±" :
                    case "-" :
                        list[index] = new Calnodex.F0.MathSymbol("±");
                        mode = 1;
                        break;
                    case "!" :
                        mode = 1;
                        break;
                    case ":" :
                        mode = 0;
                        break;
                }
            }
            // Trace [a, +, b, c]: '+' sets mode 1, b drops it to 0, and c drops it to -1, so the
            // end is 2 and c starts the next group. [a, ",", b] ends at 1, which is why
            // RemoveCommas strips trailing commas.
            for (int i = index + 1; i < list.Count; i++)
            {
                object o = list[i];
                if (o is Calnodex.F0.MathSymbol)
                {
                    if (o.ToString() == "," || o.ToString() == "\n" || o.ToString() == ":")
                    {
                        return i;
                    }
                    else
                    {
                        mode = 1;
                    }
                }
                else
                {
                    mode--;
                    if (mode < 0 ||o is Syntax)
                    {
                        // Math.Max keeps the end at or after index, so every group holds at least
                        // its first item.
                        return Math.Max(index,i - 1);
                    }
                }

            }

            return list.Count - 1;
        }

        /// <summary>
        /// Maps a keyword to its Syntax marker; an unknown word gives Syntax.Error.
        /// </summary>
        private static Syntax GetSyntax(string s)
        {
            switch (s)
            {
                case "if":
                    return Syntax.If;
                case "else":
                    return Syntax.Else;
                case "function":
                    return Syntax.Function;
                case "for":
                    return Syntax.For;
                case "foreach":
                    return Syntax.ForEach;
                case "loop":
                    return Syntax.Loop;
            }
            return Syntax.Error;
        }
#endregion

        #region CastContent
        /// <summary>
        /// Converts a token like CastContent but without keyword, string or bracket handling: words
        /// starting with '#', '$', '@' or '\\' become Expression, "true", "false" and "null" become
        /// literals, and other words become FieldName. Empty text gives null.
        /// </summary>
        public static object CastContentM(string content)
        {
            
            if (content.Length > 0)
            {
                
                if (char.IsDigit(content[0]))
                {
                    // The number rules match CastNumberContent. A digit-led word that fails them
                    // and has no 0h, 0x or 0i prefix reaches the final return null.
                    if (F.IsNumberString(content))
                    {
                        if( content.IndexOf('.') > -1)
                        {
                            return F.StringToDecimal(content);
                        }
                        else if (content.Length > 19)
                        {
                            if (content.IndexOf('.') == -1)
                            {
                                return new BigInteger(content,10);
                            }else
                            {
                                return double.NaN;
                            }
                        }else if (content.Length > 9)
                        {
                            long c = 0;
                            if (!long.TryParse(content,out c)) return new BigInteger(content,10);
                            return c;
                        }
                        return int.Parse(content);
                    }
                    else if (content.Length > 2 && content[0] == '0')
                    {
                        switch (content[1])
                        {
                            case 'h' :
                                content = content.Substring(2);
                                return F.HexToBytes(content);
                            case 'x' :
                                content = content.Substring(2);
                                if (content.Length == 2)
                                {
                                    return byte.Parse(content,System.Globalization.NumberStyles.HexNumber);
                                }else if (content.Length > 8)
                                {
                                    return long.Parse(content,System.Globalization.NumberStyles.HexNumber);
                                }
                                return int.Parse(content,System.Globalization.NumberStyles.HexNumber);
                            case 'i' :
                                content = content.Substring(2);
                                if (content.IndexOf('.') == -1)
                                {
                                    return new BigInteger(content,10);
                                }else
                                {
                                    return double.NaN;
                                }
                        }
                        //计算其他进制数结果是错误信息。
                    }
                }
                else if ("#$@\\".IndexOf(content[0]) >= 0)
                {
                    return new Expression(content);
                }
                else
                {
                    switch (content)
                    {
                        case "true":
                            return true;
                        case "false":
                            return false;
                        case "null":
                            return null;
                        default:
                            return new FieldName(content);
                            
                    }

                }
            }
            return null;
        }

        /// <summary>
        /// MTest1's number converter for digit-led spans; unlike CastContentM it returns double.NaN
        /// when no rule matches.
        /// </summary>
        public static object CastNumberContent(string content)
        {
            if(F.IsNumberString(content))
            {
                // Text with a decimal point goes to F.StringToDecimal.
                if( content.IndexOf('.') > -1)
                {
                    return F.StringToDecimal(content);
                }
                else if (content.Length > 19)
                {
                    if (content.IndexOf('.') == -1)
                    {
                        return new BigInteger(content,10);
                    }else
                    {
                        return double.NaN;
                    }
                }else if (content.Length > 9)
                {
                    long c = 0;
                    if (!long.TryParse(content,out c)) return new BigInteger(content,10);
                    return c;
                }
                return int.Parse(content);
            }
            else if (content.Length > 2 && content[0] == '0')
            {
                switch (content[1])
                {
                    case 'h' :
                        content = content.Substring(2);
                        return F.HexToBytes(content);
                    // The hex digit count picks the type: exactly two gives a byte ("0xff" is
                    // 255), more than eight a long, and otherwise an int ("0x1234" is 4660). Eight
                    // digits with the top bit set read as a negative int, so "0xFFFFFFFF" gives
                    // -1.
                    case 'x' :
                        content = content.Substring(2);
                        if (content.Length == 2)
                        {
                            return byte.Parse(content,System.Globalization.NumberStyles.HexNumber);
                        }else if (content.Length > 8)
                        {
                            return long.Parse(content,System.Globalization.NumberStyles.HexNumber);
                        }
                        return int.Parse(content,System.Globalization.NumberStyles.HexNumber);
                    case 'i' :
                        content = content.Substring(2);
                        if (content.IndexOf('.') == -1)
                        {
                            return new BigInteger(content,10);
                        }else
                        {
                            return double.NaN;
                        }
                }
                        //计算其他进制数结果是错误信息。
            }
            return double.NaN;
        }

        /// <summary>
        /// Evaluates only the first item ToPhase yields: an Expression through Eval(null), a
        /// Runment through CalPhase on its items, and anything else is returned as is. In "1+2; 5"
        /// only the 1+2 command is evaluated.
        /// </summary>
        public static object Eval(string content)
        {
            object[] o = ToPhase(content);
            if (o.Length > 0)
            {
                object r = o[0];
                if (r is Expression)
                {
                    return ((Expression)r).Eval(null);
                }else
                {
                    if (r is Runment) return CalPhase(((Runment)r).Cmd);
                    return r;
                }
            }
            return null ;

        }
        /// <summary>
        /// An item whose Value is ":" and that follows an item whose text contains '#' starts a
        /// skip. The ':' and everything after it up to the next EndLine are left out of the result.
        /// </summary>
        private static List<object> ScanCommand(object[] cmd)
        {
            List<object> cmd2 = new List<object>();
            for (int i = 0; i < cmd.Length; i++)
            {
                object o = cmd[i];
                if (o is MathSymbol)
                {
                    MathSymbol m = (MathSymbol)o;
                    if (m.Value == ":" && cmd2.Count > 0 && cmd2[cmd2.Count - 1].ToString().IndexOf('#') >= 0)
                    {
                        //写到下一行的参数
                        List<object> cmd3 = new List<object>();
                        i++;
                        for (; i < cmd.Length; i++)
                        {
                            o = cmd[i];
                            if (o != null && o.Equals(Syntax.EndLine))
                                break;
                            else
                                cmd3.Add(o);
                        }
                        // The inner loop leaves i on the EndLine, and the increment passes it, so
                        // the EndLine is dropped as well.
                        continue;
                    }
                }
                cmd2.Add(o);
            }
            return cmd2;
        }

        /// <summary>
        /// Removes the first and last character (an enclosing pair) and returns the items of the
        /// inner text when it parses to exactly one Runment; otherwise it returns null.
        /// </summary>
        private static object[] BreakExpress(string content)
        {
            object[] o1 = ToPhase(content.Substring(1, content.Length - 2));
            if (o1.Length == 1 && o1[0] is Runment)
            {
                return ((Runment)o1[0]).Cmd;
                
            }
            return null;
        }
        /// <summary>
        /// Flattens Runments one level: [Runment(a, +, b), EndLine] becomes [a, +, b, EndLine].
        /// </summary>
        public static object[] BreakRunment(object[]o)
        {
            List<object> o1 = new List<object>();
            for( int i = 0; i < o.Length; i++)
            {
                if (o[i] is Runment)
                {
                    o1.AddRange(((Runment)o[i]).Cmd);
                }else
                {
                    o1.Add(o[i]);
                }
            }
            return o1.ToArray();
        }
        /// <summary>
        /// Trims the text, and a leading '-' passes the rest through CastContent and FS.Negative.
        /// Only one '-' is stripped.
        /// </summary>
        public static object CastNumber(string content)
        {
            string s1 = content.Trim();
            if (s1.StartsWith("-"))
            {
                s1 = s1.Substring(1);
                object o = FS.Negative(CastContent(s1));
                return o;
            }
            
            return CastContent(s1);
        }
        /// <summary>
        /// The literal converter used by ToPhase. It handles numbers (same rules as
        /// CastNumberContent), literals, keywords that become Syntax markers, braces, bracket
        /// lists, quoted strings, '_' field names, URLs and '.?' forms; all other text becomes an
        /// Expression. Empty text gives null.
        /// </summary>
        public static object CastContent(string content)
        {
            if (content.Length > 0)
            {
                if (char.IsDigit(content[0]))
                {
                    if (F.IsNumberString(content))
                    {
                        if( content.IndexOf('.') > -1)
                        {
                            return F.StringToDecimal(content);
                        }
                        else if (content.Length > 19)
                        {
                            if (content.IndexOf('.') == -1)
                            {
                                return new BigInteger(content,10);
                            }else
                            {
                                return double.NaN;
                            }
                        }else if (content.Length > 9)
                        {
                            long c = 0;
                            if (!long.TryParse(content,out c)) return new BigInteger(content,10);
                            return c;
                        }
                        return int.Parse(content);
                    }
                    else if (content.Length > 2 && content[0] == '0')
                    {
                        switch (content[1])
                        {
                            
                            case 'h' :
                                content = content.Substring(2);
                                return F.HexToBytes(content);
                            case 'x' :
                                content = content.Substring(2);
                                if (content.Length == 2)
                                {
                                    return byte.Parse(content,System.Globalization.NumberStyles.HexNumber);
                                }else if (content.Length > 8)
                                {
                                    return long.Parse(content,System.Globalization.NumberStyles.HexNumber);
                                }
                                return int.Parse(content,System.Globalization.NumberStyles.HexNumber);
                            case 'i' :
                                content = content.Substring(2);
                                if (content.IndexOf('.') == -1)
                                {
                                    return new BigInteger(content,10);
                                }else
                                {
                                    return double.NaN;
                                }
                        }
                        //计算其他进制数结果是错误信息。
                    }
                }else
                {
                    switch (content)
                    {
                        case "true":
                            return true;
                        case "false":
                            return false;
                        case "null":
                            return null;
                        // Keywords become markers here, and ToPhase's space handling routes them
                        // into the outer list instead of a command.
                        case "if" :
                            return Syntax.If;
                        case "else" :
                            return Syntax.Else;
                        case "return" :
                            return Syntax.Return;
                        case "break" :
                            return Syntax.Break;
                        case "function" :
                            return Syntax.Function;
                        default :
                            if (content.Length >= 2)
                            {
                                char cs = content[0];
                                char ce = content[content.Length - 1];
                                // Braces become a Statement of the inner text with the braces
                                // removed, unlike MTest1, which keeps them.
                                if (cs == '{' && ce == '}')
                                {
                                    string s = content.Substring(1, content.Length - 2);
                                    return new Statement(s);
                                }
                                else if (cs == '[' && ce == ']')
                                {
                                    // A bracket list is parsed with ToPart. If only one '[' link
                                    // follows the head, the inner text becomes an LObj. A chained
                                    // form like "[a][b]" falls through to the later checks and
                                    // ends as an Expression.
                                    Part p = ToPart(content);
                                    if (p.Child.Child == null)
                                    {
                                        string s = content.Substring(1,content.Length - 2);
                                        LObj lo = new LObj();
                                        lo.Set(s);
                                        return lo;
                                    }
                                }else if (cs == '@')
                                {
                                    if (content.Length > 2 && content[1] == '"' && ce == '"')
                                    {
                                        string s = content.Substring(2,content.Length - 3);
                                        return F.DecodeUnicode(s);
                                    }else if (content.Length > 2 && content[1] == '\'' && ce == '\'')
                                    {
                                        string s = content.Substring(2,content.Length - 3);
                                        return F.DecodeUnicode(s);
                                    }
                                }else if (cs == '"' && ce == '"')
                                {
                                    // A plain quoted literal has its quotes removed and the inner
                                    // text passed to F.Decode.
                                    string s = content.Substring(1,content.Length - 2);
                                    return F.Decode(s);
                                }else if (cs == '\'' && ce == '\'')
                                {
                                    string s = content.Substring(1,content.Length - 2);
                                    return F.Decode(s);
                                }else if (cs == '_')
                                {
                                    // "_" followed by a quoted literal becomes a FieldName of the
                                    // decoded text; content[1] exists because the length is at
                                    // least 2 here.
                                    if (content[1] == '"' && ce == '"')
                                    {
                                        string s = content.Substring(2,content.Length - 3);
                                        return new FieldName(F.Decode(s));
                                    }else if (content[1] == '\'' && ce == '\'')
                                    {
                                        string s = content.Substring(2,content.Length - 3);
                                        return new FieldName(F.Decode(s));
                                    }
                                }
                                // While IsCastExpression is set, as inside RunExpression, "_expr"
                                // is evaluated at once against F.Current instead of staying as
                                // text.
                                if (IsCastExpression && cs == '_' && content.Length > 1)
                                {
                                    return RunExpression(content.Substring(1),F.Current);
                                }
                                if (content.StartsWith("http://") || content.StartsWith("https://"))
                                {
                                    return new System.Uri(content);
                                }
                                
                            }
                            // ".?" after the first character makes an Exquestion; all remaining
                            // text, including one-character names like "x", becomes an Expression
                            // of the raw text.
                            if (content.IndexOf(".?") > 0)
                            {
                                return new Exquestion(){ Value = content };
                            }
                            return new Expression(content);
                            
                    }

                }
            }
            return null;
        }

        /// <summary>
        /// Turns an operator run into MathSymbols, taking a listed two-character pair whenever
        /// possible and single characters otherwise. For "&lt;=!", "&lt;=" is taken if listed and
        /// '!' follows alone; if not, '&lt;' is emitted and "=!" is tried next. Empty text adds
        /// nothing.
        /// </summary>
        private static void AddSymbol(List<object> o,string name)
        {
            if (name.Length == 1)
            {
                o.Add(new Calnodex.F0.MathSymbol(name));
                return;
            }
            else if (name.Length >= 2)
            {
                string bb = name;
                while(bb.Length >= 2)
                {
                    string s = bb.Substring(0,2);
                    if (Array.IndexOf(F1.ListFSymbol2,s) > -1)
                    {
                        o.Add(new Calnodex.F0.MathSymbol(s));
                        bb = bb.Substring(2);
                    }else
                    {
                        o.Add(new Calnodex.F0.MathSymbol(bb[0].ToString()));
                        bb = bb.Substring(1);
                    }
                }
                if (bb.Length == 1)
                {
                    o.Add(new Calnodex.F0.MathSymbol(bb[0].ToString()));
                }

            }
            
        }
        #endregion

        #region FindPosition

        /// <summary>
        /// Parses a path into a chain of Part links starting at a head marked First. Each link has
        /// a Type character, a Name and, for calls, a Param, and PartValue evaluates one link using
        /// the previous link's result stored in Value. An unclosed quote, bracket or parenthesis
        /// returns the chain built so far.
        /// </summary>
        public static Part ToPart(string content)
        {
            // Empty text gives null; whitespace-only text passes this check and returns an empty
            // head after trimming.
            if (content.Length == 0) return null;
            string s = "";
            content = content.Trim();
            Part first =new Part();
            first.First = true;
            Part current = first;
            // A leading '.' marks the head as type 'p' named "Parent". The loop still sees that
            // '.' and links a '.' child, so ".x" gives the head and then a '.' link named "x".
            if (content.StartsWith("."))
            {
                current.Name = "Parent";
                current.Type = 'p';
                current.Param = "";
            }
            // "this." makes a 'c' head, which PartValue answers with F.Current. The text is cut to
            // start at the dot, so "this.x" continues with a '.' link named "x".
            if (content.StartsWith("this."))
            {
                current.Name = "This";
                current.Type = 'c';
                current.Param = "";
                content = content.Substring(4);
            }
            
            int index = 0;
            for (int i = 0; i < content.Length; i++)
            {
                char c = content[i];
                switch (c)
                {
                    // '.' closes the pending name and opens a '.' link: "a.b" gives the head "a",
                    // then '.' "b".
                    case '.' :
                    if (s.Length > 0)
                    {
                        current.Name = s;
                        s = "";
                    }
                        Part pt = new Part();
                        current.Child = pt;
                        pt.Type = '.';
                        current = pt;
                        break;
                    // '(' turns the current link into a call with the inner text as Param, so in
                    // "a.f(1)" the '.' link "f" becomes a '(' link with Param "1". After a '#' or
                    // '$' link a new link is made first, so the call applies to the value that was
                    // looked up.
                    case '(' :
                        if (s.Length > 0)
                        {
                            current.Name = s;
                            s = "";
                        }
                        index = F1.FindEndParenthesisIndex(content,i+1);
                        if (index < 0) return first;
                        if (current.Type == '#' || current.Type == '$')
                        {
                            Part pt1 = new Part();
                            current.Child = pt1;
                            current = pt1;
                        }
                        current.Param = content.Substring(i+1,index-i-1);
                        current.Type = '(';
                        i = index;
                        break;
                    // '[' adds a '[' link named with the inner text: "a[0]" gives the head "a" and
                    // then '[' "0".
                    case '[' :
                        if (s.Length > 0)
                        {
                            current.Name = s;
                            s = "";
                        }
                        index = F1.FindEndBracketIndex(content,i+1);
                        if (index < 0) return first;
                        Part pt2 = new Part();
                        current.Child = pt2;
                        pt2.Type = '[';
                        pt2.Name = content.Substring(i+1,index-i-1);
                        current = pt2;
                        i = index;
                        break;
                    // A quote after a lone "_" makes the current link a '_' link with the decoded
                    // name, as in _"my field". Otherwise a pending word closes the current link,
                    // and the literal goes into a new link of type '"'.
                    case'"' :
                        if (s.Length > 0)
                        {
                            if (s == "_")
                            {
                                current.Type = '_';
                                index = F1.FindEndStringIndex(content,i+1,'"');
                                if (index < 0) return first;
                                s = content.Substring(i+1,index-i-1);
                                current.Name = F.Decode(s);
                                s = "";
                                i = index;
                                break;
                            }
                            current.Name = s;
                            Part p3 = new Part();
                            current.Child = p3;
                            current = p3;
                            s = "";
                        }
                        index = F1.FindEndStringIndex(content,i+1,'"');
                        if (index < 0) return first;
                        s = content.Substring(i+1,index-i-1);
                        current.Name = F.Decode(s);
                        s = "";
                        current.Type = '"';
                        i = index;
                        break;
                    // Single-quoted literals become '"' links the same way, without the "_" form.
                    case '\'' :
                        if (s.Length > 0)
                        {
                            current.Name = s;
                            s = "";
                            Part p0 = new Part();
                            current.Child = p0;
                            current = p0;
                        }
                        index = F1.FindEndStringIndex(content,i+1,'\'');
                        if (index < 0) return first;
                        s = content.Substring(i+1,index-i-1);
                        current.Name = F.Decode(s);
                        s = "";
                        current.Type = '"';
                        i = index;
                        break;
                    // '#' selects a child. A new link is made when a word is pending, when the
                    // head is a path ('\\'), or after a '[', '(' or ')' link; otherwise the
                    // current link is retyped. A leading "#x" therefore makes a '#' head, which
                    // PartValue reads from F._Var.
                    case '#' :
                        if (s.Length > 0 || first.Type == '\\')
                        {
                            current.Name = s;
                            s = "";
                            Part p1 = new Part();
                            current.Child = p1;
                            current = p1;
                        }
                        else if (current.Type == '[' || current.Type == '(' || current.Type == ')')
                        {
                            Part pt3 = new Part();
                            current.Child = pt3;
                            current = pt3;
                        }
                        current.Type = '#';
                        //选择名字
                        if (i + 1 < content.Length)
                        {
                            // The character after '#' picks how the name is read: a quoted name is
                            // taken without decoding, "#." opens a '.' link and skips the dot,
                            // "#_" reads a double-quoted name, and "#(...)" adds a ')' filter
                            // link.
                            char q = content[i+1];
                            if (q == '"' || q == '\'')
                            {
                                index = F1.FindEndStringIndex(content,i+2,q);
                                if (index <= 0) continue;
                                s = content.Substring(i+2,index-i-2);
                                i = index;
                                current.Name = s;
                                s = "";
                                continue;
                            }
                            else if (q == '.')
                            {
                                Part p2 = new Part();
                                p2.Type = '.';
                                current.Child = p2;
                                current = p2;
                                i++;
                                continue;
                            }
                            else if (q == '_')
                            {
                                if (content[i+2] != '"') continue;
                                index = F1.FindEndStringIndex(content,i+3,'"');
                                if (index <= 0) continue;
                                s = content.Substring(i+3,index-i-3);
                                i = index;
                                current.Name = s;
                                s = "";
                                continue;
                            }else if (q == '(')
                            {
                                // The text inside "#(...)" becomes the Name of a ')' link, which
                                // PartValue uses as a filter on the children.
                                index = F1.FindEndParenthesisIndex(content,i+2);
                                if (index > 0)
                                {
                                    s = content.Substring(i+2,index-i-2);
                                    i = index;
                                    Part pt1 = new Part();
                                    current.Child = pt1;
                                    pt1.Type = ')';
                                    pt1.Name = s;
                                    s = "";
                                    current = pt1;
                                    continue;
                                }else
                                {
                                    return first;
                                }
                                
                            }
                        }else
                        {
                            // A '#' as the last character of a named link adds an empty '#' child
                            // but keeps current; PartValue answers an empty '#' with the children.
                            if (current.Name.Length > 0)
                            {
                                Part p3 = new Part();
                                current.Child = p3;
                                p3.Type = '#';
                                continue;
                            }
                            
                        }
                        // Otherwise the name runs to the next of ": + - * / = . # [ (" and space,
                        // and i is set just before that delimiter so it is processed next.
                        index = F1.FindEndOneOf(content,i+1,":+-*/= .#[(");
                        if (index < 0) 
                        {
                            s = content.Substring(i+1);
                            i = content.Length;
                            break;
                        }
                        else
                        {
                            s = content.Substring(i+1,index-i-1);
                            i = index - 1;
                        }
                        
                        break;
                    // '$' makes a local-variable link whose name runs to the next space, '#', '.',
                    // arithmetic sign, backslash, ':' or '='.
                    case '$' :
                        if (s.Length > 0)
                        {
                            current.Name = s;
                            s = "";
                            Part pt1 = new Part();
                            current.Child = pt1;
                            current = pt1;
                        }
                        current.Type = '$';
                        index = F1.FindEndOneOf(content,i+1," # .+-*/\\:=");
                        if (index < 0) 
                        {
                            s = content.Substring(i+1);
                            i = content.Length;
                            break;
                        }
                        else
                        {
                            s = content.Substring(i+1,index-i-1);
                            i = index - 1;
                        }
                        break;
                    // '@' makes an '@' link. A quoted name right after it turns the link into a
                    // '"' literal without decoding; a bare '@' head is answered by PartValue with
                    // F.UserIO.Data.
                    case '@' :
                        if (s.Length > 0)
                        {
                            current.Name = s;
                            s = "";
                            Part pt1 = new Part();
                            current.Child = pt1;
                            current = pt1;
                        }
                        current.Type = '@';
                        //选择名字
                        if (i + 1 < content.Length)
                        {
                            char q = content[i+1];
                            if (q == '"' || q == '\'')
                            {
                                index = F1.FindEndStringIndexBase(content,i+2,'"');
                                if (index < 0) return first;
                                s = content.Substring(i + 2,index - i - 2);
                                current.Name = s;
                                s = "";
                                current.Type = '"';
                                i = index;
                                continue;
                            }
                        }
                        index = F1.FindEndOneOf(content,i+1,"# +-*/.\\:=");
                        if (index < 0) 
                        {
                            s = content.Substring(i+1);
                            i = content.Length;
                            continue;
                        }
                        else
                        {
                            s = content.Substring(i+1,index-i-1);
                            i = index - 1;
                        }
                        break;
                    // A backslash starts a path. A pending word ending in ':' (a drive such as
                    // "C:") becomes the path's prefix instead of a separate name.
                    case '\\' :
                        string prefix = "";
                        if (s.Length > 0)
                        {
                            if (s[s.Length - 1] == ':')
                            {
                                prefix = s;
                            }else
                            {
                                current.Name = s;
                                s = "";
                                Part pt1 = new Part();
                                current.Child = pt1;
                                current = pt1;
                            }  
                        }
                         
                        current.Type = '\\';
                        // The path runs to the first '/' anywhere later in the text, or else to
                        // '#', space, ':' or '/'. A '/' is consumed; other stops are left for the
                        // next iteration. "\docs\a.txt/#x" gives a '\\' head named "docs\a.txt"
                        // and a '#' link "x".
                        int index1 = content.IndexOf('/',i+1);
                        
                        if (index1 > 0)
                        {
                            index = index1;
                        }else
                        {
                            index = F1.FindEndOneOf(content,i+1,"# :/");
                        }
                        if (index < 0) 
                        {
                            s = content.Substring(i+1);
                            i = content.Length;
                            
                        }
                        else
                        {
                            s = content.Substring(i+1,index-i-1);
                            if (content[index] == '/')
                                i = index;
                            else
                                i = index - 1;
                        }
                        s = prefix + s;
                        break;
                    default:
                        s += content[i];
                        break;
                }
            }
            // A word still pending at the end names the last link.
            if (s.Length > 0)
            {
                current.Name = s;
            }
            return first;
        }

        /// <summary>
        /// Evaluates one link, with p.Value holding the previous link's result (set by callers such
        /// as SuggestNoFilter and SetPartValue). A Reflector value is unwrapped first, and an empty
        /// name on most kinds returns a Reflector used by the suggestion code.
        /// </summary>
        public static object PartValue(Part p)
        {
            object value = p.Value;
            if (value is Reflector)
            {
                Reflector r = (Reflector)value;
                value = r.GetValue();
            }
            switch (p.Type)
            {
                case 'c' :
                    return F.Current;
                // A '.' link: an empty name gives a Reflector, and "?" returns the value itself.
                // An Obj answers through GetValue and an FWrap is returned unchanged; other
                // objects have the property read by reflection, with null when it is missing.
                case '.' :
                    if( p.Name.Length == 0)
                    {
                        return new Reflector(value,p.Type);
                    }
                    else if (p.Name == "?")
                    {
                        return value;
                    }
                    if (value is Obj)
                    {
                        return ((Obj)value).GetValue(p.Name);
                    }else if (value is FWrap)
                    {
                        return value;
                    }
                    return GetPropertyValue(value,p.Name);
                // A '[' link: an empty name gives a Reflector, and a List<object> value yields a
                // new LObj built from the index text. All-digit index text goes through F.ToInt;
                // otherwise the index expression runs through Run with the container as current.
                case '[' :
                    if (p.Name.Length == 0)
                    {
                        return new Reflector(value,p.Type);
                    }
                    if (value is List<object>)
                    {
                        LObj lo = new LObj();
                        lo.Set(p.Name);
                        return lo;
                    }
                    object index = 0;
                    if (F.IsNumberString(p.Name))
                    {
                        index = F.ToInt(p.Name);
                    }
                    else
                    {
                        index = Run(p.Name,value);
                    }
                    // An int index reads string[], int[], object[] or an Obj's children by
                    // position. On an Obj any other key is looked up by its text in Childs.Key.
                    // Every remaining combination returns null.
                    if (index is int)
                    {
                        int i = (int)index;
                        if (value is string[])
                        {
                            return ((string[])value)[i];
                        }else if (value is int[])
                        {
                            return ((int[])value)[i];
                        }else if (value is object[])
                        {
                            return ((object[])value)[i];
                        }else if (value is Obj)
                        {
                            Obj o = (Obj)value;
                            return o.Childs[(int)index];
                        }
                    }
                    else if (value is Obj)
                    {
                        Obj o = (Obj)value;
                        return o.Childs.Key[index.ToString()];
                    }
                    break;
                // A '#' link with an empty name returns the value, or an Obj's children. On the
                // head it reads F._Var; later links ask Fef.GetChildByName, with a quoted name
                // first evaluated through Run and a _" prefix cut off.
                case '#':
                    if (p.Name.Length == 0)
                    {
                        if (value is Obj)
                        {
                            Obj oo = (Obj)value;
                            value = oo.Childs; 
                        }
                        return value;
                    }
                    if (p.First)
                    {
                        return F._Var.GetValue(p.Name);
                    }else
                    {
                        if (p.Name.StartsWith("\""))
                            return Fef.GetChildByName(value,(string)Run(p.Name));
                        else if (p.Name.StartsWith("_\""))
                        {
                            string s = p.Name.Substring(2,p.Name.Length - 2);
                            return Fef.GetChildByName(value,s);
                        }
                        else 
                            return Fef.GetChildByName(value,p.Name);

                    }
                // A '\\' link with an empty name gives a Reflector. A name ending in '\' lists
                // that folder through F.GetFileNameAndFolders. Quoted names lose their quotes, and
                // the stripped text is written back into p.Name, so evaluating the same Part again
                // sees the bare path.
                case '\\' :
                    if (p.Name.Length == 0)
                    {
                        return new Reflector(value,p.Type);
                    }
                    if (p.Name.EndsWith("\\"))
                    {
                        return F.GetFileNameAndFolders("\\" + p.Name);
                    }
                    if (p.Name.StartsWith("_\""))
                    {
                        string s = p.Name.Substring(2,p.Name.Length - 3);
                        p.Name = s;
                        return Cache.GetFile(p.Name);
                    }
                    else if (p.Name.StartsWith("\""))
                    {
                        string s = p.Name.Substring(1,p.Name.Length - 2);
                        p.Name = s;
                        return Cache.GetFile(p.Name);
                    }
                    return Cache.GetFile(p.Name);
                // An '@' link with an empty name returns F.UserIO.Data on the head when it is set,
                // and otherwise a Reflector; a named '@' link yields null.
                case '@':
                    if (p.Name.Length == 0)
                    {
                        if (p.First && F.UserIO.Data != null)
                        {
                            return F.UserIO.Data;
                        }
                        else
                        {
                            return new Reflector(value,p.Type);
                        }
                        
                    }
                    return null;
                // A '$' link with an empty name gives a Reflector; a named one reads F.Local.
                case '$' :
                    if (p.Name.Length == 0)
                    {
                        return new Reflector(value,p.Type);
                    }
                    return F.Local.GetValue(p.Name);
                // A nameless '(' link is a parenthesised expression. If Param is a single
                // Expression operand whose evaluation gives an Exquestion, that is evaluated and
                // returned. Every other result falls through to CalPhase(ToPhase(Param)), which
                // parses Param again.
                case '(' :
                    if (p.Name.Length == 0)
                    {
                        object[] o = ToPhase(p.Param);
                        if (o.Length == 1 && o[0] is Runment)
                        {
                            Runment r = (Runment)o[0];
                            if (r.Cmd.Length == 1)
                            {
                                if (r.Cmd[0] is Expression || r.Cmd[0] is Exquestion)
                                {
                                    object rr = ((Expression)r.Cmd[0]).Eval(null);
                                    if (rr is Exquestion )
                                    {
                                        return ((Exquestion)rr).Eval(null);
                                    }
                                }
                            }
                        }
                        return CalPhase(ToPhase(p.Param));
                    }
                    else
                    {
                        // A named '(' link is a method call on value, with Param as the argument
                        // text.
                        return DoMethod(value,p.Name,p.Param);
                    }
                // A ')' link filters children: on an Obj it uses _Childs and on Objs the
                // collection itself, with an empty name returning the whole set. Other values are
                // treated as a method call.
                case ')' :
                    if (value is Obj)
                    {
                        Obj oo = (Obj)value;
                        if(p.Name.Length == 0 )
                        {
                            return oo._Childs;
                        }
                        else
                        {
                            return oo._Childs.Filter(p.Name);
                        }
                    }else if (value is Objs)
                    {
                        Objs os = (Objs)value;
                        if (p.Name.Length == 0)
                        {
                            return os;                        
                        }else
                        {
                            return os.Filter(p.Name);
                        }
                    }
                    return DoMethod(value,p.Name,p.Param);
                // For a ' ' link with a null value, a following '[' link yields a new empty list;
                // otherwise the next Part object itself is returned. On an Obj, a following '['
                // also yields an empty list, and "key" in any case returns the ID.
                case ' ' :
                    if (value == null)
                    {
                        if (p.Child != null)
                        {
                            Part pp = p.Child;
                            if (pp.Type == '[')
                            {
                                return new List<object>();
                            }
                        }
                        return p.Child;
                    }
                    if( value is Obj)
                    {
                        if (p.Child != null)
                        {
                            Part pp = p.Child;
                            if (pp.Type == '[')
                            {
                                return new List<object>();
                            }
                        }
                        if (p.Name.ToLower() == "key")
                        {
                            return ((Obj)value).ID;
                        }
                        // While IsCastExpression is set, a string field starting with '=' is a
                        // formula: "=a+1" runs "a+1" through RunExpression against F.Current, and
                        // the result is stored through FieldExpression.SetValue before being
                        // returned.
                        if (IsCastExpression)
                        {
                            object val = ((Obj)value).GetValue(p.Name);
                            if (val is string)
                            {
                                string s = (string)val;
                                if (s.Length > 1 && s[0] == '=')
                                {
                                    object o1 = RunExpression(s.Substring(1),F.Current);
                                    ((Obj)value).FieldExpression.SetValue(p.Name,o1);
                                    return o1;
                                }
                            }
                            return val;
                        }
                        return ((Obj)value).GetValue(p.Name);
                    }else
                    {
                        return GetPropertyValue(value,p.Name);
                    }
                // '_' links follow the ' ' rules without the key and formula handling; a non-Obj
                // value gives null.
                case '_':
                    if (value == null)
                    {
                        if (p.Child != null)
                        {
                            Part pp = p.Child;
                            if (pp.Type == '[')
                            {
                                return new List<object>();
                            }
                        }
                        return p.Child;
                    }
                    if( value is Obj)
                    {
                        if (p.Child != null)
                        {
                            Part pp = p.Child;
                            if (pp.Type == '[')
                            {
                                return new List<object>();
                            }
                        }
                        return ((Obj)value).GetValue(p.Name);
                    }
                    break;
                // A '"' link is a literal whose name is its value.
                case '"' :
                    return p.Name;
            }
            return null;
        }
        /// <summary>
        /// Evaluates a PartA's pieces from left to right, keeping the running value in o. A bare
        /// word or member name is remembered in name, so a following "(...)" piece can call it. The
        /// first piece may be a context keyword, or a control word that hands the whole list to
        /// CalSolve.
        /// </summary>
        public static object GetValuePartA(List<string> ps)
        {
            object o = null;
            string name = "";
            // An empty list gives null.
            if (ps.Count == 0) return null;
            int index = 0;
            switch (ps[0])
            {
                case "this" :
                    o = F.Current;
                    index++;
                    break;
                case "parent" :
                    if (F.Current is Obj)
                    {
                        o = ((Obj)F.Current).Parent; //不能用parent属性,不兼容。
                    }
                    index++;
                    break;
                case "lookup":
                    o = F.LookupObj;
                    index++;
                    break;

                // A "ctr" or "#" head is only skipped, so o is still null for the next piece.
                case "ctr" :
                    index++;
                    break;
                case "#" :
                    index++;
                    break;
                case "if" :
                    return CalSolve.HandleIf(ps);
                case "for" :
                    return CalSolve.HandleFor(ps);
                case "while" :
                    return CalSolve.HandleWhile(ps);
                case "switch" :
                    return CalSolve.HandleSwitch(ps);
                default :
                    break;
            }
            for (int i = index; i < ps.Count; i++)
            {
                string s = ps[i];
                if (s.Length > 0)
                {
                    char c = s[0];
                    switch (c)
                    {
                        // A quoted piece replaces o with its decoded text; Math.Max keeps the
                        // length from going negative for a one-character piece.
                        case '"' :
                        case '\'' :
                            o = F.Decode(s.Substring(1,Math.Max(0,s.Length - 2)));
                            break;
                        case '[' :
                            // A bracket with no value before it is a list literal.
                            if (o == null)
                            {
                                LObj lo = new LObj();
                                lo.Set(s.Substring(1,s.Length - 2));
                                o = lo;
                                break;
                            }
                            if (o is PartA)
                            {
                                o = ((PartA)o).GetValue();
                            }
                            string inner = s.Substring(1,s.Length - 2);
                            // "[]" after a Statement passes the statement text, without braces and
                            // trimmed, to F.TextToObjs.
                            if (inner.Length == 0 && o is Statement)
                            {
                                string st = o.ToString();
                                st = st.Substring(1,st.Length - 2).Trim();
                                o = F.TextToObjs(st);
                                break;
                            }
                            // The key is evaluated against F.Current, not against o.
                            object key = RunDemo(inner,F.Current);
                            if (F.IsNumberType(key))
                            {
                                // On Objs a negative key counts from the end: with Count 5, [-1]
                                // gives item 4, while [-5] fails the -n < Count test. An
                                // out-of-range key leaves o unchanged.
                                if (o is Objs)
                                {
                                    int n = (int)key;
                                    Objs os = (Objs)o;
                                    if (n < 0)
                                    {
                                        if (-n < os.Count)
                                        {
                                            o = os[os.Count + n];
                                        }
                                    }
                                    else if (n < os.Count)
                                    {
                                        o = os[n];
                                    }
                                }
                                else if (o is IEnumerable)
                                {
                                    // Any other enumerable is stepped key + 1 times from the
                                    // start, so [2] returns the third element.
                                    IEnumerator ie = ((IEnumerable)o).GetEnumerator();
                                    int count = (int)key;
                                    ie.MoveNext();
                                    for (int j = 0; j < count; j++)
                                    {
                                        ie.MoveNext();
                                    }
                                    o = ie.Current;
                                }
                            }
                            else if (key is string)
                            {
                                if (o is Objs)
                                {
                                    o = ((Objs)o).Key[(string)key];
                                }
                                else if (o is IDictionary)
                                {
                                    o = ((IDictionary)o)[key];
                                }
                            }
                            break;
                        // A brace piece becomes a Statement, which a following "(...)" piece can
                        // invoke.
                        case '{' :
                            o = new Statement(s);
                            break;
                        case '.' :
                            // On an Obj a field replaces o only when it is non-null, and an FWrap
                            // stays as it is. For other objects the property is read unless the
                            // next piece is "(...)"; then only the name is kept for the call. A
                            // null o afterwards makes the whole lookup return null.
                            if (o != null)
                            {
                                name = s.Substring(1);
                                if (o is Obj)
                                {
                                    object obj = ((Obj)o).GetValue(name);
                                    if (obj != null)
                                    {
                                        o = obj;
                                    }
                                    break;
                                }else if (o is FWrap)
                                {
                                    break;
                                }else
                                {
                                    if (!(i + 1 < ps.Count) || ps[i + 1][0] != '(')
                                    {
                                        o = GetPropertyValue(o,name);
                                    }
                                }
                            }
                            if (o == null)
                            {
                                return null;
                            }
                            break;
                        // A Funcment or Statement is invoked with arguments evaluated in
                        // F.Current. With no pending name an Objs is filtered by the text.
                        // Otherwise DoMethod is called on o; with o null it searches F, so ["max",
                        // "(1,2)"] calls max when the current Obj has no such field.
                        case '(' :
                            if (o is Funcment)
                            {
                                Funcment f = (Funcment)o;
                                object[] op = RunParam(s.Substring(1,s.Length -2),F.Current);
                                o = f.Invoke(null,op);
                            }
                            else if (o is Statement)
                            {
                                Statement ss = (Statement)o;
                                object[] op = RunParam(s.Substring(1,s.Length -2),F.Current);
                                o = ss.Invoke(null,op);
                            }
                            else if(name.Length == 0)
                            {
                                if (o is Objs)
                                {
                                    Objs os1 = (Objs)o;
                                    o = os1.Filter(s.Substring(1,s.Length - 2));
                                }
                            }else
                            {
                                o = DoMethod(o,name,s.Substring(1,s.Length - 2));
                            }
                            break;
                        // "#_", or a bare "#" followed by a string piece, takes the next piece as
                        // the name and decodes it when it is double-quoted.
                        case '#' :
                            s = s.Substring(1);
                            if (s == "_")
                            {
                                if (i + 1 < ps.Count)
                                {
                                    i++;
                                    s = ps[i];
                                    if (s.EndsWith("\"") && s.StartsWith("\""))
                                    {
                                        s = F.Decode(s.Substring(1,s.Length - 2));
                                    }
                                } 
                            }
                            else if (s.Length == 0 && i + 1 < ps.Count && IsStringPart(ps[i + 1]))
                            {
                                i++;
                                s = ps[i];
                                if (s.EndsWith("\"") && s.StartsWith("\""))
                                {
                                    s = F.Decode(s.Substring(1,s.Length - 2));
                                }
                            }
                            // On an ObjIO the name is looked up in Data.Key, with a missing name
                            // giving null; an empty name returns Data itself.
                            if (o is ObjIO)
                            {
                                ObjIO oo = (ObjIO)o;
                                if (s.Length > 0)
                                {
                                    if (oo.Data.Key.ContainsKey(s))
                                    {
                                        o = oo.Data.Key[s];
                                    }else
                                    {
                                        o = null;
                                    }
                                    
                                }else
                                {
                                    o = oo.Data;
                                }
                            }else
                            { 
                                // Objs are read by key, and an Obj by child name when this is not
                                // the first piece. At piece 0 the name is read from F._Var.
                                if (s.Length > 0)
                                {
                                    if (o is Objs)
                                    {
                                        o = ((Objs)o).Key[s];
                                    }else if (i > 0 && o is Obj)
                                    {
                                        o = ((Obj)o).GetChild(s);
                                    }else if (i == 0)
                                    {
                                        o = F._Var.GetValue(s);
                                    }
                                }else
                                {
                                    if (o is Obj)
                                        o = ((Obj)o).Childs;
                                }
                            }
                            break;
                        // A path piece is unquoted before Cache.GetFile: "..." and _"..." are
                        // decoded, while @"..." is used as written.
                        case '\\' :
                            string path = s.Substring(1);
                            if (path.EndsWith("\""))
                            {
                                if (path.StartsWith("\""))
                                {
                                    path = F.Decode(path.Substring(1,path.Length - 2));
                                }else if (path[1] == '"')
                                {
                                    if (path[0] == '_')
                                    {
                                        path = F.Decode(path.Substring(2,path.Length - 3));
                                    }
                                    if (path[0] == '@')
                                    {
                                        path = path.Substring(2,path.Length - 3);
                                    }
                                        
                                }
                            }

                            o = Cache.GetFile(path);
                            break;
                        // '$' alone gives the whole F.Local; with a name it gives that local
                        // value.
                        case '$' :
                            name = s.Substring(1);
                            
                            if (name.Length == 0)
                            {
                                o = F.Local;
                            }else
                            {
                                o = F.Local.GetValue(name);
                            }

                            break;
                        // A bare '@' yields F.UserIO.Data when it is set; a named '@' leaves o
                        // unchanged.
                        case '@' :
                            name = s.Substring(1);
                            if (name.Length == 0)
                            {
                                if (F.UserIO.Data != null)
                                {
                                    o = F.UserIO.Data;
                                }
                            }
                            break;
                        // A plain word with no value yet is read as a field of the current Obj.
                        // When that is missing, or the current value is not an Obj, the word is
                        // kept as name for a following call. With o already set, the word only
                        // becomes the pending name.
                        default :
                            if (o == null)
                            {
                                if (F.Current is Obj)
                                {
                                    o = ((Obj)F.Current).GetValue(s);
                                    if (o == null)
                                    {
                                        name = s;
                                    }
                                }else
                                {
                                    name = s;
                                }
                            }else
                            {
                                name = s;
                            }
                            break;

                        
                    }
                }
            }
            
            return o;
        }
        #endregion

        #region Last
        /// <summary>
        /// Returns the text of the last PartA in the content, for completion. When parsing fails
        /// with an unclosed parenthesis, it retries on the text after the last '(', so "Max(a.b"
        /// gives "a.b". If the last item is a Runment its last item is used; any non-PartA gives
        /// "".
        /// </summary>
        public static string Last(string content)
        {
            if (content.Length == 0)
            {
                return "";
            }
            object[] os = Cal.ToPhaseM1(content);
            if (Error.Length > 0 )
            {
                if (Error.EndsWith("not )"))
                {
                    Error = "";
                    content = content.Substring(content.LastIndexOf('(') + 1);
                    return Last(content);
                }
            }
            else if (os.Length > 0)
            {
                object o = os[os.Length - 1];
                if (o is Runment)
                {
                    Runment r = (Runment)o;
                    o = r.Cmd[r.Cmd.Length - 1];
                }
                if (o is PartA)
                {
                    PartA p = (PartA)o;
                    return p.ToString();
                }
                else
                {
                    o.ToString();
                }
            }
            return "";
        }
        /// <summary>
        /// Like Last, but returns the PartA's own SuggestFilter list, or null.
        /// </summary>
        public static string[] SuggestValue1(string content)
        {
            if (content.Length == 0)
            {
                return null;
            }
            // In a "\dir\" form the trailing backslash is removed before parsing.
            if (content.Length > 2 && content[0] == '\\' && content[content.Length - 1] == '\\')
            {
                content = content.Substring(0,content.Length - 1);
            }
            object[] os = Cal.ToPhaseM1(content);
            if (Error.Length > 0 )
            {
                if (Error.EndsWith("not )"))
                {
                    content = content.Substring(content.LastIndexOf('(') + 1);
                    content = Last(content);
                }
                os = Cal.ToPhaseM1(content);
            }
            if (os.Length > 0)
            {
                object o = os[os.Length - 1];
                if (o is Runment)
                {
                    Runment r = (Runment)o;
                    o = r.Cmd[r.Cmd.Length - 1];
                }
                if (o is PartA)
                {
                    PartA p = (PartA)o;
                    return p.SuggestFilter();
                }
                else
                {
                    o.ToString();
                }
            }
            return null;
        }
        /// <summary>
        /// The prefix that the latest suggestion list was filtered by. SuggestValue clears it, and
        /// the '(' branch and SuggestFilter set it.
        /// </summary>
        public static string FilterListString = "";
        /// <summary>
        /// Returns completions for partly typed text, or null when nothing applies. The last
        /// character chooses the mode, and IsReflection stays set while paths are evaluated so
        /// DoMethod's F fallback returns types instead of calling.
        /// </summary>
        public static string[] SuggestValue(string content)
        {
            if (content.Length == 0)
            {
                return null;
            }
            // Inside an open string literal nothing is suggested.
            if (F1.IsInString(content))
            {
                return null;
            }
            char c = content[content.Length - 1];
            bool IsFilter = true;
            IsReflection = true;
            string pa = "";
            FilterListString = "";
            switch (c)
            {
                // After '#', '$', '.' or '@', every name under the preceding path is listed
                // without filtering.
                case '#' :
                case '$' :
                    pa = Last(content);
                    IsFilter = false;
                    break;
                case '.' :
                    pa = Last(content);
                    IsFilter = false;
                    break;
                case '@' :
                    pa = Last(content);
                    IsFilter = false;
                    break;
                // A backslash after more than two characters lists the files and folders for the
                // path Last extracts.
                case '\\' :
                    if (content.Length > 2)
                    {
                        pa = Last(content);
                        IsReflection = false;
                        return F.GetFileNameAndFolders(pa);
                    }
                    break;
                case '/' :
                    string head = "";
                    if (content.StartsWith("http://") && content.Length == 7)
                    {
                        head = "http:////";
                    }else if (content.StartsWith("https://") && content.Length == 8)
                    {
                        head = "https:////";
                    }
                    if (head.Length > 0)
                    {
                        IsReflection = false;
                        return new string[]{"http"};
                    }
                    
                    break;
                // For '(' the name before it is taken, cut after the last ':' ("x:max(" gives
                // "max"). An undotted name is matched against F.Functions(); a dotted one goes on
                // to SuggestFilter.
                case '(':
                    content = content.Substring(0,content.Length - 1);
                    if( content.LastIndexOf(':') > 0)
                    {
                        content = content.Substring(content.LastIndexOf(':') + 1);
                    }
                    pa = Last(content);
                    if (!pa.Contains("."))
                    {
                        FilterListString = pa;
                        IsReflection = false;
                        return FilterList(F.Functions(),pa);
                    }
                    
                    
                    break;
                default :
                    break;
            }
            // Otherwise the whole text is the path, and its last piece acts as the filter.
            if (pa.Length == 0)
            {
                pa = content;
            }
            if (pa.Length > 0)
            {
                char c1 = pa[0];
                // A lone path such as "\do" lists the root through F.GetFileNameAndFolders("\\")
                // filtered by "do".
                if (c1 == '\\' && pa.IndexOf('/')== -1 && pa.IndexOf('#') == -1)
                {
                    string[] sb = F.GetFileNameAndFolders("\\");
                    IsReflection = false;
                    return FilterList(sb,pa.Substring(1));
                }
                if (IsFilter)
                {
                    return SuggestFilter(pa);
                }else
                {
                    return SuggestNoFilter(pa);
                }
            }
            return null;
        }
        /// <summary>
        /// Walks the ToPart chain, storing each link's result in the next link's Value, and
        /// evaluates the last link. A null result becomes an empty Reflector of that link's type so
        /// names can still be produced. Only a string[] from StringS is returned.
        /// </summary>
        private static string[] SuggestNoFilter(string content)
        {
            if (content.Length == 0) 
            {
                return null;
            }
            Part p = Cal.ToPart(content);
            IsReflection = true;
            object v = null;
            if (p.Child == null)
            {
                v = Cal.PartValue(p);
            }
            else
            {
                while(p.Child != null)
                {
                    v = Cal.PartValue(p);
                    p = p.Child;
                    p.Value = v;
                }
                v = Cal.PartValue(p);

            }
            if (v == null)
            {
                v = new Reflector(null,p.Type);
            }
            v =  StringS(v);
            IsReflection = false;
            if (v is string[])
            {
                return (string[])v;
            }
            return null;
        }
        /// <summary>
        /// Turns a value into name strings. An Obj is replaced by its children, loading them first
        /// when not yet loaded. Objs give their key names (UpdateKey when the list is empty),
        /// ListDic its keys, an IDictionary its key strings, and a Reflector its ToStrings(). Other
        /// values come back unchanged.
        /// </summary>
        private static object StringS(object value)
        {
            if (value is Obj)
            {
                Obj o = (Obj)value;
                if (o._Childs == null)
                {
                    o.LoadChilds();
                }
                value = o.Childs;
            }
            if (value is Objs)
            {
                Objs o = (Objs)value;
                if (o.Key.MyKeys.Count == 0)
                    o.UpdateKey();
                value = o.Key.MyKeys.ToArray();
            }
            if (value is ListDic)
            {
                value = ((ListDic)value).Keys.ToArray();
            }
            if (value is IDictionary)
            {
                IDictionaryEnumerator mm = ((IDictionary)value).GetEnumerator();
                List<string> ls = new List<string>();
                while (mm.MoveNext())
                {
                    ls.Add(mm.Key.ToString());
                }
                return ls.ToArray();
            }
            if (value is Reflector)
            {
                value = ((Reflector)value).ToStrings();
            }
            return value;


        }
        /// <summary>
        /// Like SuggestNoFilter, but the last link's name is the typed prefix. It is saved in h and
        /// cleared before evaluation, so the link yields its container. For "abc.na" the '.' link
        /// with an empty name gives a Reflector whose ToStrings() are filtered by "na".
        /// </summary>
        private static string[] SuggestFilter(string content)
        {
            if (content.Length == 0) 
            {
                return null;
            }
            Part p = Cal.ToPart(content);
            object v = null;
            string h = p.Name;
            IsReflection = true;
            if (p.Child == null)
            {
                p.Name = "";
                v = Cal.PartValue(p);
            }
            else
            {
                while(p.Child != null)
                {
                    v = Cal.PartValue(p);
                    p = p.Child;
                    p.Value = v;
                    h = p.Name;
                }
                p.Name = "";
                v = Cal.PartValue(p);

            }
            if (v is Reflector)
            {
                v = ((Reflector)v).ToStrings();
            }
            IsReflection = false;
            FilterListString = h;
            if (v is string[])
            {
                return FilterList((string[])v ,h);
            }
            return null;
        }
        

        /// <summary>
        /// Filters case-insensitively: prefix matches come first, and when fewer than 10 were
        /// found, entries containing the filter at position 2 or later are added. With ["Name",
        /// "Rename", "AName"] and "na" the result is Name, then Rename; AName (match at position 1)
        /// is left out. A null list gives null and an empty filter the same array.
        /// </summary>
        private static string[] FilterList(string[] list,string filter)
        {
            if(list == null)
                return null;
            if (filter.Length == 0) return list;
            filter = filter.ToLower();
            List<string> ls = new List<string>();
            foreach(string s in list)
            {
                if (F.StartWith(s.ToLower(),filter))
                {
                    ls.Add(s);
                }
            }
            if (ls.Count < 10)
            {
                foreach(string s in list)
                {
                    if (s.ToLower().IndexOf(filter) > 1)
                    {
                        ls.Add(s);
                    }
                }
            }
            return ls.ToArray();
        }

        /// <summary>
        /// Lists member names for completion, sorted. An Obj gives its public properties, its Field
        /// keys and its declared public instance methods as "Name(p1,p2)". The '_' test drops
        /// property accessors and any method whose signature holds an underscore. Properties
        /// include inherited ones, while methods are DeclaredOnly.
        /// </summary>
        public static string[] GetAllPropertyName(object o)
        {
            if  ( o == null ) return null;
            if (o is Obj)
            {
                Obj oo = (Obj)o;
                List<string> s = new List<string>();
                PropertyInfo[] pKeys = o.GetType().GetProperties();
                foreach(PropertyInfo k in pKeys)
                {
                    s.Add(k.Name);
                }
                
                foreach (string k in oo.Field.Keys)
                {
                    s.Add(k);
                }
                
                MethodInfo[] ms = o.GetType().GetMethods(BindingFlags.DeclaredOnly  | BindingFlags.Public | BindingFlags.Instance);
                foreach(MethodInfo m in ms)
                {
                    string s1 = m.Name;
                    string ss = "";
                    foreach(ParameterInfo pi in m.GetParameters())
                    {
                        ss +=pi.Name + ",";
                    }
                    s1 = s1 + "(" + ss.TrimEnd(new char[]{','}) + ")";
                    if(s1.IndexOf('_') == -1)
                    {
                        s.Add(s1);
                    }
                }
                s.Sort();
                return s.ToArray();
            }else
            {
                Type tO = o.GetType();
                PropertyInfo[] pKeys = tO.GetProperties();
                List<string> s = new List<string>();
                foreach(PropertyInfo k in pKeys)
                {
                    s.Add(k.Name);
                }
                
                MethodInfo[] ms = tO.GetMethods(BindingFlags.DeclaredOnly  | BindingFlags.Public | BindingFlags.Instance);
                foreach(MethodInfo m in ms)
                {
                    string s1 = m.Name;
                    string ss = "";
                    foreach(ParameterInfo pi in m.GetParameters())
                    {
                        ss +=pi.Name + ",";
                    }
                    s1 = s1 + "(" + ss.TrimEnd(new char[]{','}) + ")";
                    if(s1.IndexOf('_') == -1)
                    {
                        s.Add(s1);
                    }
                }
                s.Sort();
                return s.ToArray();
            }
        }
        /// <summary>
        /// Lists every public instance method, inherited ones included (so ToString() appears), as
        /// "Name(params)". Signatures with '_' and names starting with "On" are skipped, and
        /// overloads give separate entries.
        /// </summary>
        public static string[] GetAllMethodName(object o)
        {
            if  ( o == null ) return null;
            
            List<string> s = new List<string>();

            MethodInfo[] ms = o.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public);
            foreach(MethodInfo m in ms)
            {
                string s1 = m.Name;
                string ss = "";
                foreach(ParameterInfo pi in m.GetParameters())
                {
                    ss +=pi.Name + ",";
                }
                s1 = s1 + "(" + ss.TrimEnd(new char[]{','}) + ")";
                if(s1.IndexOf('_') == -1 && !s1.StartsWith("On"))
                {
                    s.Add(s1);
                }
            }
            s.Sort();
            return s.ToArray();
        }
        /// <summary>
        /// The same list with a "ctr." prefix, in the form GetAreaMethodName matches.
        /// </summary>
        public static string[] GetAllAreaMethodName(object o)
        {
            if  ( o == null ) return null;
            
            List<string> s = new List<string>();

            MethodInfo[] ms = o.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public);
            foreach(MethodInfo m in ms)
            {
                string s1 = m.Name;
                string ss = "";
                foreach(ParameterInfo pi in m.GetParameters())
                {
                    ss +=pi.Name + ",";
                }
                s1 = s1 + "(" + ss.TrimEnd(new char[]{','}) + ")";
                if(s1.IndexOf('_') == -1 && !s1.StartsWith("On"))
                {
                    s.Add("ctr." + s1);
                }
            }
            s.Sort();
            return s.ToArray();
        }
        /// <summary>
        /// The same list with a "." prefix.
        /// </summary>
        public static string[] GetAllAreaMethodName1(object o)
        {
            if  ( o == null ) return null;
            
            List<string> s = new List<string>();

            MethodInfo[] ms = o.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public);
            foreach(MethodInfo m in ms)
            {
                string s1 = m.Name;
                string ss = "";
                foreach(ParameterInfo pi in m.GetParameters())
                {
                    ss +=pi.Name + ",";
                }
                s1 = s1 + "(" + ss.TrimEnd(new char[]{','}) + ")";
                if(s1.IndexOf('_') == -1 && !s1.StartsWith("On"))
                {
                    s.Add("." + s1);
                }
            }
            s.Sort();
            return s.ToArray();
        }
        /// <summary>
        /// Reverse of GetAllAreaMethodName: builds each method's "ctr.Name(params)" text and
        /// returns the first equal to fullname. A method the filter excludes gets no prefix, so it
        /// only matches an unprefixed fullname; no match gives null.
        /// </summary>
        public static MethodInfo GetAreaMethodName(object o,string fullname)
        {
            MethodInfo[] ms = o.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public);
            foreach(MethodInfo m in ms)
            {
                string s1 = m.Name;
                string ss = "";
                foreach(ParameterInfo pi in m.GetParameters())
                {
                    ss +=pi.Name + ",";
                }
                s1 = s1 + "(" + ss.TrimEnd(new char[]{','}) + ")";
                if(s1.IndexOf('_') == -1 && !s1.StartsWith("On"))
                {
                    s1 = "ctr." + s1;
                }
                if (s1 == fullname)
                {
                    return m;
                }
            }
            return null;
        }
        /// <summary>
        /// Parses with ToPhaseM1 and runs the result through RunM with value as the current object.
        /// </summary>
        public static object Run(string command , object value)
        {
            object[] pp = ToPhaseM1(command);
            return RunM(pp,value);
        }
        /// <summary>
        /// Like Run(command, value), but empty text returns null without parsing.
        /// </summary>
        public static object RunDemo(string command , object value)
        {
            if (command.Length > 0)
            {
                object[] pp = ToPhaseM1(command);
                return RunM(pp,value);
            }
            return null;
        }
        /// <summary>
        /// Parses an argument list, strips the commas and evaluates each argument with value as
        /// current; "1, x" gives two values.
        /// </summary>
        public static object[] RunParam(string command,object value)
        {
            object[] pp = RemoveCommas(ToPhaseM1(command));
            return RunParam(pp,value);
        }
        /// <summary>
        /// Returns one value per item.
        /// </summary>
        public static object[] RunParam(object[] pp , object value)
        {
            List<object> vs = new List<object>();
            object value1 = F.Current;
            F.Current = value;
            if (pp.Length == 1)
            {
                // A single item goes through RunM, which also runs CheckAutoSave and stops at a
                // Break or Return result.
                object o = RunM(pp,value);
                return new object[]{o};
            }
            for (int i = 0; i < pp.Length; i++)
            {
                if (pp[i] is Runment)
                {
                    vs.Add(CalPhase(((Runment)pp[i]).Cmd));
                }else
                {
                    vs.Add(CalPhase(new object[]{pp[i]}));
                }
            }
            F.Current = value1;
            return vs.ToArray();
        }
        /// <summary>
        /// Evaluates items in order with F.Current set to value and returns the last result. A
        /// result equal to Syntax.Break or Syntax.Return stops the loop and is itself returned.
        /// </summary>
        public static object RunM(object[] pp , object value)
        {
            object valueOld = F.Current;
            F.Current = value;
            object o = null;
            for (int i = 0; i < pp.Length; i++)
            {
                
                if (pp[i] is Runment)
                {
                    o = CalPhase(((Runment)pp[i]).Cmd);
                }else
                {
                    o = CalPhase(new object[]{pp[i]});
                }   
                if (o != null)
                {
                    if (o.Equals(Syntax.Break))
                    {
                        break;
                    }else if (o.Equals(Syntax.Return))
                    {
                        break;
                    }
                }
            }
            // The save runs before F.Current is restored, so it happens while the run's value is
            // still current.
            CheckAutoSave();
            F.Current = valueOld;
            return o;
        }
        /// <summary>
        /// Saves the pending ObjIO once and clears it, so it is saved only once after the run that
        /// set it.
        /// </summary>
        public static void CheckAutoSave() 
        {

            if (SaveMe != null)
            {
                SaveMe.Save();
                SaveMe = null;
            }
        }
        /// <summary>
        /// Runs text with the ToPhase scanner, so "//" comments and EndLine markers apply. Only
        /// Runment items are evaluated; bare markers such as EndLine or If are skipped.
        /// IsCastExpression is set for the run and both it and F.Current are restored, so nested
        /// calls keep the outer setting.
        /// </summary>
        public static object RunExpression(string command , object value)
        {
            object[] pp = ToPhase(command);
            object value1 = F.Current;
            F.Current = value;
            object o = null;
            bool old = IsCastExpression;
            IsCastExpression = true;
            for (int i = 0; i < pp.Length; i++)
            {
                if (pp[i] is Runment)
                {
                    o = CalPhase(((Runment)pp[i]).Cmd);
                }
            }
            F.Current = value1;
            IsCastExpression = old;
            return o;
        }
        /// <summary>
        /// Runs text without changing F.Current and returns a Break or Return marker as soon as an
        /// item yields one.
        /// </summary>
        public static object Run(string command)
        {
            object[] pp = ToPhaseM1(command);
            object o = null;
            for (int i = 0; i < pp.Length; i++)
            {
                if (pp[i] is Runment)
                {
                    Runment r = (Runment)pp[i];
                    o = CalPhase(r.Cmd);
                }else
                {
                    o = CalPhase(new object[]{pp[i]});
                }   
                if (o != null)
                {
                    if (o.Equals(Syntax.Break))
                    {
                        return o;
                    }else if (o.Equals(Syntax.Return))
                    {
                        return o;
                    }

                }
            }
            return o;
        }

        /// <summary>
        /// Evaluates a token list with an operand stack and an operator stack by precedence. If '*'
        /// has a higher Priority than '+', [2, +, 3, *, 4] pushes everything and then applies * and
        /// + at the end, giving 2 + 12. The remaining stack is returned, and callers take its top.
        /// </summary>
        public static Stack<object> CalAllPhase(object[] op)
		{
			Stack<F0.MathSymbol> symbols = new Stack<F0.MathSymbol>();
			Stack<object> values = new Stack<object>();
			// lastKind is 0 before any token, 1 after an operator and 2 after an operand.
			int lastKind = 0;
			for (int i = 0; i < op.Length; i++)
			{
				if (op[i] is F0.MathSymbol)
				{
					lastKind = 1;
					F0.MathSymbol symbol = (F0.MathSymbol)op[i];
					if (symbol.ToString() == "±")
					{
						// '±' negates the next item at once (a PartA is resolved first), so
						// negation binds tighter than any binary operator: 2 * -3 pushes 2, '*'
						// and -3.
						i++;
						values.Push(FS.Negative(op[i] is PartA ? ((PartA)op[i]).GetValue() : op[i]));
					}
					else
					{
						if (symbols.Count > 0)
						{
							F0.MathSymbol top = symbols.Peek();
							// While the new operator's Priority is at most the top's and the stack
							// holds at least the top's NumberOfMember values, the top is applied.
							// The "at most" makes equal priorities group left to right: 5-3-1 is
							// (5-3)-1. A failing DoPhase is ignored and the operator is dropped.
							while (symbol.Priority <= top.Priority && top.NumberOfMember <= values.Count)
							{
								try
								{
									Cal.DoPhase(values, symbols.Pop());
								}
								catch
								{
								}
								if (symbols.Count <= 0)
								{
									break;
								}
								top = symbols.Peek();
							}
							// An operator with negative Priority is applied at once instead of
							// stacked. With other operators waiting, one with NumberOfMember 0 is
							// neither stacked nor applied.
							if (symbol.Priority >= 0)
							{
								if (symbol.NumberOfMember > 0)
								{
									symbols.Push(symbol);
								}
							}
							else
							{
								try
								{
									Cal.DoPhase(values, symbol);
								}
								catch
								{
								}
							}
						}
						else if (symbol.Priority >= 0)
						{
							// With no operators waiting, a non-negative Priority operator is
							// pushed without the NumberOfMember check.
							symbols.Push(symbol);
						}
						else
						{
							try
							{
								Cal.DoPhase(values, symbol);
							}
							catch
							{
							}
						}
					}
				}
				else
				{
					// An EndCommand, or an operand straight after another operand, first applies
					// every pending operator, so the previous command is finished before the next
					// value arrives.
					if (op[i] != null && (op[i].Equals(Syntax.EndCommand) || lastKind == 2))
					{
						while (symbols.Count > 0)
						{
							try
							{
								Cal.DoPhase(values, symbols.Pop());
							}
							catch
							{
							}
						}
					}
					// An Expression left on top by the previous operand is evaluated in F.Current
					// before the new operand covers it; the last one is handled after the loop.
					if (lastKind == 2 && values.Count > 0 && values.Peek() is Expression)
					{
						object obj = values.Pop();
						if (obj is Expression)
						{
							values.Push(((Expression)obj).Eval(F.Current));
						}
					}
					// EndCommand markers are never pushed, but null operands are.
					if (op[i] == null || !op[i].Equals(Syntax.EndCommand))
					{
						values.Push(op[i]);
					}
					lastKind = 2;
				}
			}
			// Remaining operators are applied, and failures are written to the console together
			// with Cal.Error.
			while (symbols.Count > 0)
			{
				try
				{
					Cal.DoPhase(values, symbols.Pop());
				}
				catch (Exception ex)
				{
					Console.WriteLine("CalAllPhase loop " + ex.Message + " rrrr" + Cal.Error);
				}
			}
			// An Expression left on top is evaluated in F.Current so that callers receive a value.
			if (values.Count > 0 && values.Peek() is Expression)
			{
				object last = values.Pop();
				if (last is Expression)
				{
					values.Push(((Expression)last).Eval(F.Current));
				}
			}
			return values;
		}
        /// <summary>
        /// A shared '±' symbol instance.
        /// </summary>
        private static F0.MathSymbol neti = new Calnodex.F0.MathSymbol("±");
        /// <summary>
        /// The line-break symbol whose text GetEndCom compares against to drop "\n" tokens.
        /// </summary>
        private static F0.MathSymbol netien = new Calnodex.F0.MathSymbol("\n");
        
        
        /// <summary>
        /// A single item is a shortcut: an Expression is evaluated with Eval(null), a Runment
        /// recursively, and a PartA through GetValue, while anything else is returned as is.
        /// Several items go through CalAllPhase, and an empty array gives null.
        /// </summary>
        public static object CalPhase(object[] op)
		{
			if (op.Length == 1)
			{
				if (op[0] is Expression)
				{
					object result = ((Expression)op[0]).Eval(null);
					return result;
				}
				else if (op[0] is Runment)
				{
					return Cal.CalPhase(((Runment)op[0]).Cmd);
				}
				else if (op[0] is PartA)
				{
					PartA partA = (PartA)op[0];
					return partA.GetValue();
				}
				else
				{
					return op[0];
				}
			}
			else
			{
				Stack<object> stack = Cal.CalAllPhase(op);
				if (stack.Count > 0)
				{
					return stack.Pop();
				}
				return null;
			}
		}

		/// <summary>
		/// Like CalPhase(op), but a single PartA is evaluated with F.Current set to current and
		/// then restored, an Expression with Eval(current), and a Statement by running its Value
		/// text through Cal.Run. The several-item path does not use current.
		/// </summary>
		public static object CalPhase(object[] op, object current)
		{
			if (op.Length == 1)
			{
				if (op[0] is PartA)
				{
					object oldCurrent = F.Current;
					F.Current = current;
					object result = ((PartA)op[0]).GetValue();
					F.Current = oldCurrent;
					return result;
				}
				else if (op[0] is Expression)
				{
					object result = ((Expression)op[0]).Eval(current);
					return result;
				}
				else if (op[0] is Statement)
				{
					return Cal.Run(((Statement)op[0]).Value);
				}
				else
				{
					return op[0];
				}
			}
			else
			{
				Stack<object> stack = Cal.CalAllPhase(op);
				if (stack.Count > 0)
				{
					return stack.Pop();
				}
				return null;
			}
		}
        

        /// <summary>
        /// Sets F.CurrentParent. F.CurrentObj becomes null for a null parent and the parent for an
        /// Obj, and keeps its old value for any other parent.
        /// </summary>
        public static void SetParent(object o2)
        {
            F.CurrentParent = o2;
            if (o2 == null)
            {
                F.CurrentObj = null;
            }
            else if (F.CurrentParent is Obj)
            {
                F.CurrentObj = (Obj)F.CurrentParent;
            }
        }
		/// <summary>
		/// Applies one operator to the value stack through CalSolve.Solve.
		/// </summary>
		public static void DoPhase(Stack<object> oo, F0.MathSymbol ms)
		{
            CalSolve.Solve(oo,ms);
		}

		/// <summary>
		/// Calls a method by reflection. "GetType" is refused and returns null. With a null target,
		/// names listed in F1.DupNameFunc are matched on F by the runtime types of the evaluated
		/// arguments, and other names are called on F by name.
		/// </summary>
		public static object DoMethod1(object o, string name, string paras)
		{
			try
			{
				if (name == "GetType")
				{
					return null;
				}
				if (o == null)
				{
					// Overloaded F names are resolved by exact argument types; a null argument
					// leaves a null entry in the type array.
					if (F1.DupNameFunc.ContainsKey(name))
					{
						object[] args = Cal.RunParam(paras, F.Current);
						if (args == null)
						{
							MethodInfo noArgMethod = typeof(F).GetMethod(name, new Type[0]);
							if (noArgMethod == null)
							{
								return null;
							}
							return noArgMethod.Invoke(o, args);
						}
						Type[] types = new Type[args.Length];
						for (int i = 0; i < args.Length; i++)
						{
							if (args[i] != null)
							{
								types[i] = args[i].GetType();
							}
						}
						if (o == null)
						{
							MethodInfo staticMethod = typeof(F).GetMethod(name, types);
							if (staticMethod == null)
							{
								return null;
							}
							return staticMethod.Invoke(o, args);
						}
						MethodInfo instanceMethod = o.GetType().GetMethod(name, types);
						if (instanceMethod == null)
						{
							return null;
						}
						return instanceMethod.Invoke(o, args);
					}
					MethodInfo fMethod = typeof(F).GetMethod(name);
					if (fMethod == null)
					{
						return null;
					}
					ParameterInfo[] fParameters = fMethod.GetParameters();
					// A method with no parameters is invoked without evaluating the argument text.
					// Otherwise the arguments are converted by ChangeParamType and the call is
					// made only when the counts match.
					if (fParameters.Length == 0)
					{
						return fMethod.Invoke(o, new object[0]);
					}
					object[] fArgs = Cal.RunParam(paras, F.Current);
					fArgs = Cal.ChangeParamType(fArgs, fParameters);
					if (fParameters.Length == fArgs.Length)
					{
						return fMethod.Invoke(o, fArgs);
					}
					return null;
				}
				// A Type target calls that type's method by name with a null instance.
				if (o is Type)
				{
					MethodInfo typeMethod = ((Type)o).GetMethod(name);
					if (typeMethod == null)
					{
						return null;
					}
					ParameterInfo[] typeParameters = typeMethod.GetParameters();
					if (typeParameters.Length == 0)
					{
						return typeMethod.Invoke(null, new object[0]);
					}
					object[] typeArgs = Cal.RunParam(paras, F.Current);
					typeArgs = Cal.ChangeParamType(typeArgs, typeParameters);
					if (typeParameters.Length == typeArgs.Length)
					{
						return typeMethod.Invoke(null, typeArgs);
					}
					return null;
				}
				MethodInfo method = o.GetType().GetMethod(name);
				// When the target type has no such method, an FWrap is searched through its FF
				// type, and other non-Obj targets are retried as an F function with a null target.
				if (method == null)
				{
					if (o is Obj)
					{
						((Obj)o).GetValue(name);
					}
					else if (o is FWrap)
					{
						method = ((FWrap)o).FF.GetMethod(name);
					}
					else
					{
						return Cal.DoMethod(null, name, paras);
					}
				}
				ParameterInfo[] parameters = method.GetParameters();
				if (parameters.Length == 0)
				{
					return method.Invoke(o, new object[0]);
				}
				object[] methodArgs = Cal.RunParam(paras, F.Current);
				methodArgs = Cal.ChangeParamType(methodArgs, parameters);
				return method.Invoke(o, methodArgs);
			}
			catch (Exception ex)
			{
                // The retry with exact argument types runs only when the exception message is
                // exactly "Ambiguous match found."; every other failure is stored in Error and
                // null is returned.
                if (ex.Message == "Ambiguous match found.")
                {
                    try
                    {
                        object[] retryArgs = Cal.RunParam(paras, F.Current);
                        if (retryArgs == null)
                        {
                            MethodInfo retryMethod = o.GetType().GetMethod(name, new Type[0]);
                            if (retryMethod == null)
                            {
                                return null;
                            }
                            return retryMethod.Invoke(o, retryArgs);
                        }
                        Type[] retryTypes = new Type[retryArgs.Length];
                        for (int j = 0; j < retryArgs.Length; j++)
                        {
                            if (retryArgs[j] != null)
                            {
                                retryTypes[j] = retryArgs[j].GetType();
                            }
                        }
                        if (o == null)
                        {
                            MethodInfo staticRetry = typeof(F).GetMethod(name, retryTypes);
                            if (staticRetry == null)
                            {
                                return null;
                            }
                            return staticRetry.Invoke(o, retryArgs);
                        }
                        MethodInfo instanceRetry = o.GetType().GetMethod(name, retryTypes);
                        if (instanceRetry == null)
                        {
                            return null;
                        }
                        return instanceRetry.Invoke(o, retryArgs);
                    }
                    catch (Exception ex2)
                    {
                        Cal.Error = ex2.Message;
                    }
                }else
                {
                    Cal.Error = ex.Message;
                }
			}
			return null;
		}
		/// <summary>
		/// Calls the first public method named name on the target's type (on F when the target is
		/// null) whose parameter count equals the number of evaluated arguments. The arguments are
		/// evaluated again for each same-named candidate, so they run once per overload tried.
		/// Failures set Error and return null.
		/// </summary>
		public static object DoMethod(object o, string name, string paras)
		{
			try
			{
				Type type = typeof(F);
				object[] args = new object[0];
				if (o != null)
				{
					type = o.GetType();
				}
				foreach (MethodInfo method in type.GetMethods())
				{
					if (method.Name == name)
					{
						args = Cal.RunParam(paras, F.Current);
						ParameterInfo[] parameters = method.GetParameters();
						if (args.Length == parameters.Length)
						{
							args = Cal.ChangeParamType(args, parameters);
							return method.Invoke(o, args);
						}
					}
				}
				// If the target's type has no match, F's methods are tried next, invoked with o as
				// the target; for a static method reflection ignores that argument.
				if (o != null)
				{
					type = typeof(F);
					foreach (MethodInfo fMethod in type.GetMethods())
					{
						if (fMethod.Name == name)
						{
							if (Cal.IsReflection)
							{
								return fMethod.ReturnType;
							}
							args = Cal.RunParam(paras, F.Current);
							ParameterInfo[] fParameters = fMethod.GetParameters();
							if (args.Length == fParameters.Length)
							{
								args = Cal.ChangeParamType(args, fParameters);
								return fMethod.Invoke(o, args);
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				Cal.Error = ex.Message;
			}
			return null;
		}
        

        /// <summary>
        /// Assigns sValue to a path and returns sValue. A single link writes a '#' name to F._Var
        /// and a '$' name to F.Local, ignores '@', and sets anything else on value. Longer chains
        /// are evaluated link by link to reach the container of the last link.
        /// </summary>
        private static object SetPartValue(string content,object value,object sValue)
        {
            Part p = Cal.ToPart(content);
            if (p.Child == null)
            {
                switch (p.Type)
                {
                    case '#':
                        F._Var.SetValue(p.Name,sValue);
                        break;
                    case '$':
                        F.Local.SetValue(p.Name,sValue);
                        break;
                    case '@':
                        break;
                    default :
                        SetPartValue1(value,p.Name,sValue);
                        break;
                }
                return sValue;
            }
            p.Value = value;
            object tmpValue = Cal.PartValue(p);
            while(p.Child != null)
            {
                // A null along the chain stops the assignment and returns null.
                if (tmpValue == null) return null;
                p = p.Child;
                p.Value = tmpValue;
                tmpValue = Cal.PartValue(p);
            }
            // A trailing '#' link sets the named entry in F._Var rather than on the container, and
            // leaves an ObjIO container alone.
            if (p.Type == '#')
            {

                if (!(p.Value is ObjIO))
                {
                    F._Var.SetValue(p.Name,sValue);
                }
            }else
            {
                SetPartValue1(p.Value,p.Name,sValue);
            }
            return sValue;
        }
        /// <summary>
        /// Writes one named value. A null target writes to the current Obj; an ObjIO is left
        /// unchanged; an Obj or ListDic gets SetValue; other objects have the property set by
        /// reflection, which does nothing when the property is missing.
        /// </summary>
        private static void SetPartValue1(object target, string name,object value)
        {
            if (target == null && F.Current is Obj)
            {
                 ((Obj)F.Current).SetValue(name, value);
                return; 
            }else if (target is Obj)
            {
                if (target is ObjIO)
                    return;
                ((Obj)target).SetValue(name,value);
            }else if (target is ListDic)
            {
                ((ListDic)target).SetValue(name,value);
            }else
            {
                SetPropertyValue(target,name,value);
                target = value;
            }
        }
        
        /// <summary>
        /// Public entry to SetPartValue1.
        /// </summary>
        public static void BindSetValue(object target,string name,object value)
        {
            SetPartValue1(target,name,value);
        }
        /// <summary>
        /// Reads a property by reflection, static when the target is a Type. "[]" is removed from
        /// the name first, so "Items[]" reads Items; a missing property or a null target gives
        /// null.
        /// </summary>
        public static object GetPropertyValue(object target,string name)
        {
            if (target == null) return null;
            if (target is Type)
            {
                Type type = (Type)target;
                PropertyInfo prop = type.GetProperty(name.Replace("[]",""));
                if (prop == null) return null;
                return prop.GetValue(null,null);
            }
            Type type1 = target.GetType();
            PropertyInfo prop1 = type1.GetProperty(name.Replace("[]",""));
            if (prop1 == null) return null;
            return prop1.GetValue(target,null);
        }
        /// <summary>
        /// Sets a property by reflection after removing "[]" from the name; a null target or a
        /// missing property leaves everything unchanged.
        /// </summary>
        private static void SetPropertyValue(object target,string name,object value)
        {
            if (target == null) return ;
            Type type = target.GetType();
            PropertyInfo prop = type.GetProperty(name.Replace("[]",""));
            if (prop == null) 
            {
                return ;
            }
            prop.SetValue(target,value,null);
        }
        /// <summary>
        /// Evaluates a comma-separated list from the first ToPhase group, splitting at Syntax.Comma
        /// markers. Each part is computed with CalPhase in F.Current, and an Expression result is
        /// evaluated once more. "1+2, x" gives two values; an empty part between commas gives null,
        /// and a trailing comma adds nothing.
        /// </summary>
        public static object[] GetParam(string content)
        {
            if (content.Length == 0) return null;
            object[] os = ToPhase(content);
            Runment r = (Runment)os[0];
            os = r.Cmd;
            List<object> body = new List<object>();
            List<object> paras = new List<object>();
            for (int i = 0; i<os.Length;i++)
            {
                if (os[i] != null && os[i].Equals(Syntax.Comma))
                {
                    object o = Cal.CalPhase(body.ToArray(),F.Current);
                    if (o is Expression)
                    {
                        o = ((Expression)o).Eval(F.Current);
                    }
                    paras.Add(o);
                    body = new List<object>();
                }else
                {
                    body.Add(os[i]);
                }
            }
            if (body.Count > 0)
            {
                object o = Cal.CalPhase(body.ToArray(),F.Current);
                if (o is Expression)
                {
                    o = ((Expression)o).Eval(F.Current);
                }
                paras.Add(o);
            }
            return paras.ToArray();
        }
        /// <summary>
        /// Like GetParam, but it parses with ToPhaseM1, reads the items of the first parsed group
        /// and splits at "," MathSymbols.
        /// </summary>
        public static object[] GetParamValue(string content)
        {
            if (content.Length == 0) return null;
            object[] os = ToPhaseM1(content);
            Runment r = (Runment)os[0];
            os = r.Cmd;
            List<object> body = new List<object>();
            List<object> paras = new List<object>();
            for (int i = 0; i<os.Length;i++)
            {
                if (os[i] != null && os[i].ToString() == "," && os[i] is Calnodex.F0.MathSymbol)
                {
                    object o = Cal.CalPhase(body.ToArray(),F.Current);
                    if (o is Expression)
                    {
                        o = ((Expression)o).Eval(F.Current);
                    }
                    paras.Add(o);
                    body = new List<object>();
                }else
                {
                    body.Add(os[i]);
                }
            }
            if (body.Count > 0)
            {
                object o = Cal.CalPhase(body.ToArray(),F.Current);
                if (o is Expression)
                {
                    o = ((Expression)o).Eval(F.Current);
                }
                paras.Add(o);
            }
            return paras.ToArray();
        }
        /// <summary>
        /// Splits the first ToPhaseM1 group at ";" symbols into item arrays without evaluating
        /// them. EndCom does not end a group at ';', so a header like "i=0; i&lt;3; i++" stays one
        /// Runment and yields three arrays.
        /// </summary>
        public static object[] GetParamFor(string content)
        {
            if (content.Length == 0) return null;
            object[] os = ToPhaseM1(content);
            Runment r = (Runment)os[0];
            os = r.Cmd;
            List<object> body = new List<object>();
            List<object> paras = new List<object>();
            for (int i = 0; i<os.Length;i++)
            {
                if (os[i] != null && os[i].ToString() == ";" && os[i] is Calnodex.F0.MathSymbol)
                {
                    paras.Add(body.ToArray());
                    body = new List<object>();
                }else
                {
                    body.Add(os[i]);
                }
            }
            if (body.Count > 0)
            {
                paras.Add(body.ToArray());
            }
            return paras.ToArray();
        }
        /// <summary>
        /// Builds new Objs from a comma-separated field list. Each part's text, joined from
        /// Expression values or ToString() of the items without spaces, becomes the field name, so
        /// "b*2" names a field "b*2". For every source Obj, a new Obj with the same ID receives
        /// each part evaluated with that source as current.
        /// </summary>
        public static Objs CustomObj(Objs objs,string content)
        {
            object[] o = Cal.ToPhase(content);
            Runment r = (Runment)o[0];
            o = r.Cmd;
            List<object> body = new List<object>();
            List<object[]> paras = new List<object[]>();
            List<string> names = new List<string>();
            string fieldName = "";
            for (int i = 0; i<o.Length;i++)
            {
                if (o[i] != null && o[i].Equals(Syntax.Comma))
                {
                    paras.Add(body.ToArray());
                    body = new List<object>();
                    names.Add(fieldName);
                    fieldName = "";
                }else
                {
                    body.Add(o[i]);
                    if (o[i] is Expression)
                    {
                        fieldName +=((Expression)o[i]).Value;
                    }else
                    {
                        fieldName += o[i].ToString();
                    }
                }
            }
            if (body.Count > 0)
            {
                paras.Add(body.ToArray());
                names.Add(fieldName);
            }
            int len = objs.Count;
            Objs objs2 = new Objs();
            for (int i = 0; i < len; i++)
            {
                Obj obj1 = objs[i];
                Obj obj2 = new Obj(obj1.ID);
                F.Current = obj1;
                for (int j = 0; j < names.Count; j++)
                {
                    object newValue = CalPhase(paras[j],obj1);
                    obj2.SetValue(names[j],newValue);
                }
                objs2.AddObj(obj2);
            }
            
            objs2.ClearMode();
            return objs2;
        }
        /// <summary>
        /// Converts each argument in place to its parameter's type with Convert.ChangeType,
        /// unwrapping a Reflector first. A failed conversion, or a missing argument, is caught and
        /// that slot is left as it was.
        /// </summary>
        private static object[] ChangeParamType(object[] param,ParameterInfo[] pa)
        {
            for (int i = 0; i < pa.Length; i++)
            {
                try
                {
                    object o = param[i];
                    if (o is Reflector)
                    {
                        o = ((Reflector)o).GetValue();
                    }
                    param[i] = Convert.ChangeType(o,pa[i].ParameterType);
                }
                catch{}
            }
            return param;
        }
        /// <summary>
        /// Counts leading underscores: "__a" gives 2 and "" gives 0.
        /// </summary>
        public static int CountDash(string key)
        {
            int index = 0;
            while (index < key.Length && key[index] == '_')
            {
                index++;
            }
            return index;
        }
        /// <summary>
        /// Returns 4 when the second and third characters are ":\", as in "C:\x", and 0 for
        /// anything else, including text of three characters or fewer.
        /// </summary>
        public static int CommandMode(string cmd)
        {
            if (cmd.Length > 2)
            {
                if (cmd[1] == ':' && cmd[2] == '\\')
                    return 4;
            }
            return 0;
        }
        /// <summary>
        /// Runs the token list once per element with F.Current set to that element, discards the
        /// results and restores F.Current; a non-enumerable value runs nothing.
        /// </summary>
        public static void DoIEnumerableList(object value,object[] cmd)
        {
            object value1 = F.Current;
            if (value is IEnumerable)
            {
                IEnumerator ie = ((IEnumerable)value).GetEnumerator();
                while (ie.MoveNext())
                {
                    F.Current = ie.Current;
                    CalAllPhase(cmd);
                }
            }
            F.Current = value1;
        }
        /// <summary>
        /// Like DoIEnumerableList, but for a dictionary; F.Current becomes each boxed
        /// DictionaryEntry.
        /// </summary>
        public static void DoIDictionaryList(object value ,object[] cmd)
        {
            object value1 = F.Current;
            if (value is IDictionary)
            {
                IDictionaryEnumerator ie = ((IDictionary)value).GetEnumerator();
                while (ie.MoveNext())
                {
                    F.Current = ie.Current;
                    CalAllPhase(cmd);
                }
            }
            F.Current = value1;
        }
        /// <summary>
        /// Filters case-insensitively, prefix matches first and then entries containing the filter
        /// later on. Unlike FilterList there is no limit of 10 and a match at position 1 counts. A
        /// null list gives an empty array, and an empty filter returns the same list.
        /// </summary>
        public static string[] FilterAB(string[] list,string filter)
        {
            if(list == null)
                return new string[0];
            if (filter.Length == 0) return list;
            List<string> ls = new List<string>();
            for (int i = 0; i < list.Length; i++)
            {
                if (list[i].IndexOf(filter,StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    ls.Add(list[i]);
                }
            }
            for (int i = 0; i < list.Length; i++)
            {
                if (list[i].IndexOf(filter,StringComparison.InvariantCultureIgnoreCase) > 0)
                {
                    ls.Add(list[i]);
                }
            }
            return ls.ToArray();
        }
        #endregion
    }
}
