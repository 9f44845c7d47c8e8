/*
 * Implements a small script interpreter. ToTiken scans text into tokens, Syntax folds if, switch,
 * for and while into single tokens, and Break splits the tokens into statements. Run reduces each
 * statement by operator priority through Merger, resolving names and calls in GetValue1 and
 * GetValue2 against a context object: Obj contexts hold script fields and child objects, and other
 * objects are read and written through reflection. Control flow travels as tokens, so a Return or
 * Break token from a statement is handed back unchanged until RunAll, a loop or a function call
 * unwraps it. Templates, tree filtering, grouping and member listing reuse the same parse-and-run
 * path.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Calnodex.Code;



namespace Calnodex
{
    public static class Fi
    {

        /// <summary>
        /// Start position of the word being collected in ToTiken: the default branch sets it when a
        /// word begins, and Cast copies it into StartIndex. Because it is static, every ToTiken
        /// call reassigns it, including the nested calls made for function bodies and parameter
        /// lists while an outer scan is still running.
        /// </summary>
        static int iii;
        /// <summary>
        /// Scans content once, left to right, collecting each character that no case handles into
        /// temp until a delimiter arrives. Each delimiter case first flushes temp through Cast and
        /// then builds its own token. tmp always refers to the last token, so a following bracket
        /// or quote can change that token instead of adding a new one. dind records whether the
        /// next token is glued to the previous one (Dinh), which Break later uses to build member
        /// chains.
        /// </summary>
        public static List<Tiken> ToTiken(string content)
        {
            int i = 0;
            int k = 0;
            List<Tiken> list = new List<Tiken>();
            // An empty string returns at once with an empty list and never reaches Syntax.
            if (content.Length == 0)
            {
                return list;
            }
            string temp = "";
            Tiken tmp = new Tiken();
            // dind starts true and is set true again after each word or bracketed group; commas,
            // semicolons, operators and whitespace set it false. A token created while it is true
            // gets Dinh = true, and Break attaches it to the preceding token as a child. For
            // example, the [0] in (x)[0] becomes an index step on the parenthesised value.
            bool dind = true;
            for (; i < content.Length; i++)
            {
                char ki = content[i];
                //Start if
                switch (ki)
                {
                    // Single, double and back quotes share one path. A quoted run becomes a String
                    // and a back-quoted run a Themeplate, unless the previous token is the name @,
                    // _ or a backslash, which changes how the quote is read.
                    case '"':
                    case '\'':
                    case '`':
                        //Fixing the final string: to number or name
                        if (temp.Length > 0)
                        {
                            Cast(temp, dind, list);
                            // tmp is re-read from the end of the list because Cast adds several
                            // tokens for a dotted word (a.b gives a and .b), and it is the last of
                            // them that a following quote or bracket must modify.
                            tmp = list[list.Count - 1];
                            temp = "";
                            dind = true;
                        }
                        //Test the @ symbol"
                        if (tmp.Type == TikenType.Name && tmp.Text == "@")
                        {
                            // @ followed by a quote is a raw string. F1.FindEndStringIndexBase
                            // supplies the end position, and the @ token itself is turned into a
                            // String1, whose text GetValue1 returns without passing it through
                            // F.Decode.
                            k = F1.FindEndStringIndexBase(content, i + 1, ki);
                            if (k > 0)
                            {
                                tmp.StartIndex = i;
                                tmp.EndIndex = k;
                                tmp.Text = content.Substring(i + 1, k - 1 - i);
                                tmp.Type = TikenType.String1;
                                // Setting i to k and continuing lets the loop's i++ resume just
                                // after the closing quote.
                                i = k;
                                continue;
                            }
                        }
                        // When the search gives zero or less, the quote character is dropped and
                        // scanning goes on, so the characters after it become part of ordinary
                        // words.
                        k = F1.FindEndStringIndex(content, i + 1, ki);
                        if (k <= 0)
                        {
                            continue;
                        }
                        //For making a variable from an option name
                        if (tmp.Type == TikenType.Name && (tmp.Text == "_" || tmp.Text == "\\"))
                        {
                            // An underscore name absorbs the quoted text as its own name, without
                            // the underscore, which lets a name hold characters such as spaces. A
                            // backslash name keeps its backslash, and GetValue1 then reads the
                            // name through Cache.GetFile. No new token is added in either case.
                            tmp.Text = tmp.Text.TrimStart('_') + content.Substring(i + 1, k - 1 - i);
                            i = k;
                        }
                        else
                        {
                            tmp = new Tiken();
                            tmp.StartIndex = i;
                            tmp.EndIndex = k;
                            // This treats k as the closing quote's position, so the substring is
                            // the text strictly between the quotes: with the opening quote at 4
                            // and k at 9, it takes the 4 characters at positions 5 to 8.
                            tmp.Text = content.Substring(i + 1, k - 1 - i);
                            if (ki == '`')
                            {
                                // Back-quoted text is split once by ToTemplate into literal and
                                // ${...} parts and kept in Value, so Template can render it later
                                // without parsing it again.
                                tmp.Type = TikenType.Themeplate;
                                tmp.Value = ToTemplate(tmp.Text).Childs;
                            }
                            else
                            {
                                tmp.Type = TikenType.String;
                            }
                            // The string takes the current attach flag. Resetting dind afterwards
                            // means a word written directly after the closing quote, such as
                            // .Length in "abc".Length, is attached to the string.
                            tmp.Dinh = dind;
                            list.Add(tmp);
                            dind = true;
                            i = k;
                        }
                        break;
                    // A brace opens either a function body or a standalone block; the matching
                    // close position comes from F1.FindEndBraceIndex, and zero or less drops the
                    // brace.
                    case '{':
                        
                        if (temp.Length > 0)
                        {
                            Cast(temp, dind, list);
                            tmp = list[list.Count - 1];
                            temp = "";
                            dind = true;
                        }
                        k = F1.FindEndBraceIndex(content, i + 1);
                        if (k <= 0)
                        {
                            continue;
                        }
                        // A brace right after a Function token (a name plus parenthesised
                        // parameters) turns that token into a definition. The body text is parsed
                        // at once into BodyC, and the parameter text into ParamC with commas
                        // removed. Any whitespace between ')' and '{' makes tmp a Space token, so
                        // the block then becomes a separate Nhon token instead.
                        if (tmp.Type == TikenType.Function)
                        {
                            tmp.Body = content.Substring(i + 1, k - 1 - i);
                            if(tmp.Body.Trim().Length > 0)
                            tmp.BodyC=Parser(tmp.Body.Trim());
                            // ParamC keeps Space tokens. Function calls later bind only its Name
                            // tokens, in order, to the argument values.
                            tmp.ParamC= tmp.Param.Length>0? RemoveComma(ToTiken(tmp.Param)):new List<Tiken>();
                            i = k;
                        }
                        else
                        {
                            // Otherwise the braces form a Nhon token that holds the inner text
                            // unparsed; GetValue1 later runs it as a block that builds a new Obj.
                            tmp = new Tiken();
                            tmp.StartIndex = i;
                            tmp.EndIndex = k;
                            tmp.Text = content.Substring(i + 1, k - 1 - i);
                            tmp.Type = TikenType.Nhon;
                            tmp.Dinh = dind;
                            list.Add(tmp);
                            dind = true;
                            i = k;
                        }
                        break;
                    // Square brackets are treated like braces, with F1.FindEndBracketIndex
                    // supplying the close position.
                    case '[':
                        if (temp.Length > 0)
                        {
                            Cast(temp, dind, list);
                            tmp = list[list.Count - 1];
                            temp = "";
                            dind = true;
                        }
                        k = F1.FindEndBracketIndex(content, i + 1);
                        if (k <= 0)
                        {
                            continue;
                        }
                        // A Name followed by '[' becomes ArrayName, with the index text in Param,
                        // as in items[2]. Any other preceding token yields a Vuong token. Standing
                        // alone, a Vuong is a list literal or a [name: body] child block; attached
                        // to the previous token, it is an index step.
                        if (tmp.Type == TikenType.Name)
                        {
                            tmp.Type = TikenType.ArrayName;
                            tmp.Param = content.Substring(i + 1, k - 1 - i);
                            i = k;
                        }
                        else
                        {
                            tmp = new Tiken();
                            tmp.StartIndex = i;
                            tmp.EndIndex = k;
                            tmp.Text = content.Substring(i + 1, k - 1 - i);
                            tmp.Type = TikenType.Vuong;
                            tmp.Dinh = dind;
                            list.Add(tmp);
                            dind = true;
                            i = k;
                        }
                        break;
                    case '(':
                        if (temp.Length > 0)
                        {
                            Cast(temp, dind, list);
                            tmp = list[list.Count - 1];
                            temp = "";
                            dind = true;
                        }
                        k = F1.FindEndParenthesisIndex(content, i + 1);
                        if (k <= 0)
                        {
                            continue;
                        }
                        // A Name directly followed by '(' becomes a Function token with the
                        // argument text in Param, which serves as a call or, if a brace follows, a
                        // definition. Otherwise a Tron token holds a parenthesised expression.
                        if (tmp.Type == TikenType.Name)
                        {
                            tmp.Type = TikenType.Function;
                            tmp.Param = content.Substring(i + 1, k - 1 - i);
                            i = k;
                        }
                        else
                        {
                            tmp = new Tiken();
                            tmp.StartIndex = i;
                            tmp.EndIndex = k;
                            tmp.Text = content.Substring(i + 1, k - 1 - i);
                            tmp.Type = TikenType.Tron;
                            tmp.Dinh = dind;
                            list.Add(tmp);
                            dind = true;
                            i = k;
                        }
                        break;
                    // Commas and semicolons become their own tokens and clear the attach flag.
                    // Break later uses them as separators, so they never appear inside a
                    // statement.
                    case ',':
                        if (temp.Length > 0)
                        {
                            Cast(temp, dind, list);
                            temp = "";
                        }
                        dind = false;
                        tmp = new Tiken();
                        tmp.StartIndex = i;
                        tmp.Text = ki + "";
                        tmp.Type = TikenType.Comma;
                        list.Add(tmp);
                        break;

                    case ';':
                        if (temp.Length > 0)
                        {
                            Cast(temp, dind, list);
                            temp = "";
                        }
                        dind = false;
                        tmp = new Tiken();
                        tmp.StartIndex = i;
                        tmp.Text = ki + "";
                        tmp.Type = TikenType.End;
                        list.Add(tmp);
                        break;
                    // Operator characters build Token tokens. When the previous token is also an
                    // operator and F1.IsSymbol2 accepts the joined text, the character is appended
                    // instead of starting a new token, and Priority is recomputed from the final
                    // text. For example, an accepted = followed by = becomes ==, whose priority
                    // moves from 1 to 7.
                    case '+':
                    case '-':
                    case '*':
                    case '/':
                    case '%':
                    case '=':
                    case '>':
                    case '&':
                    case '|':
                    case '!':
                    case ':':
                    case '^':
                        if (temp.Length > 0)
                        {
                            Cast(temp, dind, list);
                            tmp = list[list.Count - 1];
                            temp = "";
                        }
                        // Operators clear the attach flag, so the operand after them starts a new
                        // chain rather than becoming a child of the operator.
                        dind = false;
                        if (tmp.Type == TikenType.Token)
                        {
                            if (F1.IsSymbol2(tmp.Text + ki))
                            {
                                tmp.Text += ki;
                                tmp.Priority = Priority(tmp.Text);
                            }
                            else
                            {
                                tmp = new Tiken();
                                tmp.StartIndex = i;
                                tmp.Text = ki + "";
                                tmp.Type = TikenType.Token;
                                tmp.Priority = Priority(tmp.Text);
                                list.Add(tmp);
                            }
                        }
                        else
                        {
                            tmp = new Tiken();
                            tmp.StartIndex = i;
                            tmp.Text = ki + "";
                            tmp.Type = TikenType.Token;
                            tmp.Priority = Priority(tmp.Text);
                            list.Add(tmp);
                        }
                        break;
                    // '?' follows the operator rule, except for one case: right after a
                    // non-operator token, a following '.' turns it into ?. appended to that
                    // token's text, and i++ consumes the dot.
                    case '?':
                        if (temp.Length > 0)
                        {
                            Cast(temp, dind, list);
                            tmp = list[list.Count - 1];
                            temp = "";
                        }
                        dind = false;
                        if (tmp.Type == TikenType.Token)
                        {
                            if (F1.IsSymbol2(tmp.Text + ki))
                            {
                                tmp.Text += ki;
                                tmp.Priority = Priority(tmp.Text);
                            }
                            else
                            {
                                tmp = new Tiken();
                                tmp.Text = ki + "";
                                tmp.Type = TikenType.Token;
                                tmp.Priority = Priority(tmp.Text);
                                list.Add(tmp);
                            }
                        }
                        else if (i + 1 < content.Length && content[i + 1] == '.')
                        {
                            tmp.Text += "?.";
                            i++;
                        }
                        else
                        {
                            tmp = new Tiken();
                            tmp.Text = ki + "";
                            tmp.Type = TikenType.Token;
                            tmp.Priority = Priority(tmp.Text);
                            list.Add(tmp);
                        }
                        break;
                    // '<' is an ordinary operator except at the very start of content or right
                    // after a NewLine token, where it opens an HTML element.
                    case '<':
                        if (temp.Length > 0)
                        {
                            Cast(temp, dind, list);
                            tmp = list[list.Count - 1];
                            temp = "";
                        }
                        dind = false;
                        if (tmp.Type == TikenType.Token)
                        {
                            if (F1.IsSymbol2(tmp.Text + ki))
                            {
                                tmp.Text += ki;
                                tmp.Priority = Priority(tmp.Text);
                            }
                            else
                            {
                                tmp = new Tiken();
                                tmp.StartIndex = i;
                                tmp.Text = ki + "";
                                tmp.Type = TikenType.Token;
                                tmp.Priority = Priority(tmp.Text);
                                list.Add(tmp);
                            }
                        }
                        else if (tmp.Type == TikenType.NewLine || i == 0)
                        {
                            //Html block at the start of a line
                            k = content.IndexOf('>', i + 1);
                            // k is the first '>' after '<'. When there is none, the code falls
                            // through to a plain '<' operator token below.
                            if (k > 0)
                            {
                                string tagName = content.Substring(i + 1, k - i - 1);
                                // A tag ending in '/', such as <br/>, is self-closing. Its token
                                // text runs from '<' up to, but not including, the '>'.
                                if (tagName.EndsWith("/"))
                                {
                                    tmp = new Tiken();
                                    tmp.Text = content.Substring(i, k - i);
                                    tmp.Type = TikenType.Html;
                                    tmp.StartIndex = i;
                                    tmp.EndIndex = k;
                                    list.Add(tmp);
                                    i = k;
                                    continue;
                                }
                                // Attributes are cut off at the first space, so tagName is only
                                // the element name, for example div from <div class=a>.
                                int spaceIndex = tagName.IndexOf(' ');
                                if (spaceIndex > 0)
                                {
                                    tagName = tagName.Substring(0, spaceIndex);
                                }
                                // The lowered tag name is passed to F1.FindStartCloseTagHtmlIndex.
                                // A result of zero or less drops the '<', and scanning resumes at
                                // the next character.
                                int closeIndex = F1.FindStartCloseTagHtmlIndex(content, k, tagName.ToLower());
                                if (closeIndex <= 0)
                                {
                                    continue;
                                }
                                tmp = new Tiken();
                                // Body is the text between the opening tag's '>' and closeIndex,
                                // taken before closeIndex is moved past the closing tag.
                                tmp.Body = content.Substring(k + 1, closeIndex - k - 1);
                                // Adding tagName.Length + 3 covers the closing tag's '</', its
                                // name and its '>'. For <b>x</b> at position 0, k is 2; if
                                // closeIndex is 4, the '<' of </b>, Body is x, closeIndex becomes
                                // 8, and Text is the whole 8-character element.
                                closeIndex += tagName.Length + 3;
                                tmp.Text = content.Substring(i, closeIndex - i);
                                if (k - tagName.Length - i > 0)
                                {
                                    // Param receives everything after the first space inside the
                                    // opening tag, for example class=a from <div class=a>.
                                    string attributes = content.Substring(i, k - i);
                                    int attrIndex = attributes.IndexOf(' ');
                                    if (attrIndex > 0)
                                    {
                                        attributes = attributes.Substring(attrIndex + 1);
                                        tmp.Param = attributes;
                                    }
                                }
                                tmp.Type = TikenType.Html;
                                // With attributes, the whole element text is templated so ${...}
                                // inside attribute values is rendered as well; without them, only
                                // the body is templated.
                                if (tmp.Param.Length > 0)
                                {
                                    tmp.Value = ToTemplate(tmp.Text).Childs;
                                }
                                else
                                {
                                    tmp.Value = ToTemplate(tmp.Body).Childs;
                                }
                                // Name holds the tag name. GetValue1 later stores the Html token
                                // in the context Obj under this name, so the element can be called
                                // like a function to render it.
                                tmp.Name = tagName;
                                tmp.StartIndex = i;
                                tmp.EndIndex = closeIndex;
                                list.Add(tmp);
                                i = closeIndex;
                                continue;
                            }
                            // A '<' with no '>' anywhere after it becomes an ordinary operator
                            // token with its priority.
                            tmp = new Tiken();
                            tmp.Text = ki + "";
                            tmp.Type = TikenType.Token;
                            tmp.Priority = Priority(tmp.Text);
                            list.Add(tmp);
                        }
                        else
                        {
                            tmp = new Tiken();
                            tmp.Text = ki + "";
                            tmp.Type = TikenType.Token;
                            tmp.Priority = Priority(tmp.Text);
                            list.Add(tmp);
                        }
                        break;
                    // Runs of spaces and tabs collapse into one Space token whose EndIndex follows
                    // the run. Whitespace right after a newline extends the NewLine token instead,
                    // so indentation never produces Space tokens.
                    case '\t':
                    case ' ':
                        if (temp.Length > 0)
                        {
                            Cast(temp, dind, list);
                            tmp = list[list.Count - 1];
                            temp = "";
                        }
                        dind = false;
                        if (tmp.Type != TikenType.Space && tmp.Type != TikenType.NewLine)
                        {
                            tmp = new Tiken();
                            tmp.StartIndex = i;
                            tmp.Text = ki + "";
                            tmp.Type = TikenType.Space;
                            list.Add(tmp);
                        }
                        tmp.EndIndex = i;
                        break;
                    // A line break turns a Space token just added into a NewLine, so trailing
                    // spaces merge with the break, and consecutive \r and \n characters extend one
                    // NewLine token. Whitespace runs therefore always end up as a single token.
                    case '\n':
                    case '\r':
                        if (temp.Length > 0)
                        {
                            Cast(temp, dind, list);
                            tmp = list[list.Count - 1];
                            temp = "";
                        }
                        dind = false;
                        if (tmp.Type == TikenType.Space)
                        {
                            tmp.Type = TikenType.NewLine;
                        }
                        if (tmp.Type != TikenType.NewLine)
                        {

                            tmp = new Tiken();
                            tmp.StartIndex = i;
                            tmp.Text = ki + "";
                            tmp.Type = TikenType.NewLine;
                            list.Add(tmp);
                        }
                        tmp.EndIndex = i;
                        break;
                    default:
                        // Any other character joins the current word. iii records where the word
                        // started, and Cast stores it as StartIndex.
                        if (temp.Length == 0) iii = i;
                        temp += ki;
                        break;
                }
            }
            //Fixing the final string
            if (temp.Length > 0)
            {
                // The last word has no delimiter after it, so it is flushed here. Syntax then
                // folds control statements together with their conditions and blocks before the
                // list is returned.
                Cast(temp, dind, list);
                temp = "";
            }
            //Grouping things
            list = Syntax(list);
            return list;

        }
        /// <summary>
        /// Tokenises the trimmed text and splits it into statements. Every run path goes through
        /// this pair, and the result always holds at least one list because Break never returns an
        /// empty outer list.
        /// </summary>
        public static List<List<Tiken>> Parser(string content)
        {
            List<Tiken> list = ToTiken(content.Trim());
            List<List<Tiken>> listOut = Break(list);
            return listOut;
        }
        /// <summary>
        /// Returns a new list without Comma tokens and leaves Space and all other tokens in place.
        /// It is used for parameter lists, where the binding code skips anything that is not a
        /// Name.
        /// </summary>
        public static List<Tiken> RemoveComma(List<Tiken> ls)
        {
            List<Tiken> lsout = new List<Tiken>();
            foreach (Tiken ti in ls)
            {
                if (ti.Type != TikenType.Comma)
                {
                    lsout.Add(ti);
                }
            }
            return lsout;
        }
        /// <summary>
        /// Walks the flat token list and, for each Syntax token if, switch, for or while, copies
        /// the tokens that follow into the keyword token's Param, Body, Parts or Value. Those
        /// tokens are a parenthesised Tron and a braced Nhon, each allowed one whitespace token in
        /// front. Consumed tokens are skipped by advancing i, so the output holds only the keyword
        /// token in their place; every other token is copied unchanged.
        /// </summary>
        static List<Tiken> Syntax(List<Tiken> list)
        {
            List<Tiken> listoput = new List<Tiken>();
            int f=0;
            // dod is false only right after an else if was found. It keeps that nested if out of
            // the output, because the nested if is reached only through the outer if's Parts.
            bool dod=true;
            for (int i = 0; i < list.Count; i++)
            {
                Tiken ti = list[i];
                if (ti.Type == TikenType.Syntax)
                {
                    switch (ti.Text)
                    {
                        case "if":
                            if (dod)
                            {
                                listoput.Add(ti);
                            }
                            dod = true;
                            ti.Type1 = TikenType.If;
                            //Handing each element
                            
                            f= SyntaxNextB(list, i+1, TikenType.Tron);
                            // The condition is the next Tron token, trimmed and stored in Param.
                            // Without one, the if token stays in the output without a condition,
                            // and RunIf acts only on a non-empty Param.
                            if(f>0)
                            {
                                ti.Param = list[f].Text.Trim();
                                i = f;
                                if (i + 1 >= list.Count) continue;
                                if(list[i+1].Type==TikenType.Space || list[i + 1].Type == TikenType.NewLine)
                                {
                                    i++;
                                }
                                //handling next if
                                if (i + 1 >= list.Count) continue;
                                // Parts[0] is the single token after the condition, normally a
                                // Nhon block. For an unbraced statement only its first token
                                // becomes the branch, and the rest stay in the output list.
                                i++;
                                ti.Parts = new List<Tiken>();
                                ti.Parts.Add(list[i]);
                                //Handling Part
                                f = SyntaxNext(list, i + 1, TikenType.Syntax, "else");
                                if (f > 0)
                                {
                                    i = f;
                                    // For else if, the nested if token becomes Parts[1], and i is
                                    // set just before it. The next loop pass then parses that if's
                                    // condition and branches in place, while dod keeps it out of
                                    // the output. For example, if (a) {x} else if (b) {y} yields
                                    // one top-level if whose Parts[1] is the second if.
                                    int kh = SyntaxNext(list, i + 1, TikenType.Syntax, "if");
                                    if (kh > 0)
                                    {
                                        i = kh-1;
                                        ti.Parts.Add(list[kh]);
                                        dod = false;
                                    }
                                    else
                                    {
                                        // For a plain else, the next token after optional
                                        // whitespace becomes Parts[1], the else branch.
                                        i++;
                                        if (i < list.Count)
                                        {
                                            if (list[i].Type == TikenType.Space || list[i].Type == TikenType.NewLine)
                                            {
                                                i++;
                                            }
                                            if (i >= list.Count) continue;
                                            ti.Parts.Add(list[i]);
                                        }
                                    }
                                    
                                }
                            }
                            break;
                        // switch stores the selector text in Param and the braced body in Body. It
                        // also builds the case table with SwicthBody into Value at once, which
                        // RunSwitch later casts to a dictionary.
                        case "switch":
                            listoput.Add(ti);
                            ti.Type1 = TikenType.Switch;
                            //Handing each element
                            f = SyntaxNextB(list, i + 1, TikenType.Tron);
                            if (f > 0)
                            {
                                i = f;
                                ti.Param = list[i].Text;
                            }
                            f = SyntaxNextB(list, i + 1, TikenType.Nhon);
                            if (f > 0)
                            {
                                i = f;
                                ti.Body = list[i].Text;
                                ti.Value = SwicthBody(ti.Body);
                            }
                            break;
                        // for and while keep Param and Body as text only; RunFor and RunWhile
                        // parse that text each time they run.
                        case "for":
                            listoput.Add(ti);
                            ti.Type1 = TikenType.For;
                            //Handing each element
                            f = SyntaxNextB(list, i + 1, TikenType.Tron);
                            if (f > 0)
                            {
                                i = f;
                                ti.Param = list[i].Text;
                            }
                            f = SyntaxNextB(list, i + 1, TikenType.Nhon);
                            if (f > 0)
                            {
                                i = f;
                                ti.Body = list[i].Text;
                            }
                            break;
                        case "while":
                            listoput.Add(ti);
                            ti.Type1 = TikenType.While;
                            //Handing each element
                            f = SyntaxNextB(list, i + 1, TikenType.Tron);
                            if (f > 0)
                            {
                                i = f;
                                ti.Param = list[i].Text;
                            }
                            f = SyntaxNextB(list, i + 1, TikenType.Nhon);
                            if (f > 0)
                            {
                                i = f;
                                ti.Body = list[i].Text;
                            }
                            break;
                        default:
                            listoput.Add(ti);
                            break;
                    }
                }
                else
                {
                    listoput.Add(ti);
                }

            }
            return listoput;
        }
        /// <summary>
        /// Returns i, after skipping one whitespace token, when the token there has type ty, ty is
        /// Syntax and its text equals te. Every other case, including running off the end of the
        /// list, gives -1, and callers treat -1 as absent.
        /// </summary>
        static int SyntaxNext(List<Tiken> list, int i, TikenType ty, string te)
        {
            if (i >= list.Count) return -1;
            //Xác định tiếp theo
            if (list[i].Type == TikenType.Space || list[i].Type == TikenType.NewLine)
            {
                i++;
            }
            if (i >= list.Count) return -1;
            if (list[i].Type == ty)
            {
                if (ty == TikenType.Syntax && list[i].Text == te)
                {
                    return i;
                }
                return -1;
            }
            else
            {
                return -1;
            }
        }
        /// <summary>
        /// The same lookahead without the text test: it gives the index of the next non-whitespace
        /// token if that token has type ty, else -1. Skipping one whitespace token is enough
        /// because ToTiken merges whitespace runs into one token.
        /// </summary>
        static int SyntaxNextB(List<Tiken> list, int i, TikenType ty)
        {
            if (i >= list.Count) return -1;
            //Xác định tiếp theo
            if (list[i].Type == TikenType.Space || list[i].Type == TikenType.NewLine)
            {
                i++;
            }
            if (i >= list.Count) return -1;
            if (list[i].Type == ty)
            {                
                return i;
            }
            else
            {
                return -1;
            }
        }
        /// <summary>
        /// Splits a token list into statements. Tokens marked Dinh do not start anything: they are
        /// appended to Childs of the last unmarked token te, forming chains such as a.b[0]. A
        /// statement ends at each Comma, End or return, and also where an operand follows an
        /// operand with no operator between them. f counts the operands still expected, so a = 1
        /// newline b = 2 splits into [a,=,1] and [b,=,2] without any semicolon.
        /// </summary>
        public static List<List<Tiken>> Break(List<Tiken> list)
        {
            List<Tiken> tmp = new List<Tiken>();
            List<List<Tiken>> listoput = new List<List<Tiken>>();
            // The output always holds at least one list, even for empty input, so callers may
            // index [0] without a check.
            listoput.Add(tmp);
            if (list.Count == 0)
            {
                return listoput;
            }
            int i = 0;
            Tiken te = list[i];
            //Process the first Token
            if (list[i].Type == TikenType.Space || list[i].Type == TikenType.NewLine)
            {
                // One leading whitespace token is skipped, so the first statement starts with a
                // real token.
                i++;
                te = list[i];
            }
            i++;
            tmp.Add(te);
            // A statement that starts with an operator, such as a prefix return, expects one
            // operand before another operand may start a new statement.
            int f = (te.Type == TikenType.Token) ? 1 : 0;
            for (; i < list.Count; i++)
            {
                if (list[i].Dinh)
                {
                    if (te.Childs == null)
                    {
                        te.Childs = new List<Tiken>();
                    }
                    te.Childs.Add(list[i]);
                }
                else
                {
                    //Add to the previus List<Tiken>
                    te = list[i];

                    //Call test
                    if (te.Type == TikenType.Token)
                    {
                        // Two consecutive / operator tokens start a line comment. Tokens up to the
                        // next NewLine are skipped, and continue lets the loop's increment step
                        // past that NewLine.
                        if (te.Text == "/" && i + 1 < list.Count && list[i + 1].Text == "/" && list[i+1].Type==TikenType.Token)
                        {
                            while (i < list.Count)
                            {
                                if (list[i].Type == TikenType.NewLine) break;
                                i++;
                            }
                            continue;
                        }
                        //Check Return
                        if (te.Type1 == TikenType.Return)
                        {
                            // return always opens a new statement (when the current one is not
                            // empty) and sets f to 1, so the returned expression stays with it: x
                            // = 1 return x gives [x,=,1] and [return,x].
                            if (tmp.Count > 0)
                            {
                                tmp = new List<Tiken>();
                                listoput.Add(tmp);
                            }
                            tmp.Add(te);
                            f = 1;
                            continue;
                        }
                        else if (te.Text == "++" || te.Text == "--")
                        {
                            // ++ and -- take no right operand, so f is 0 and the next operand
                            // opens a new statement; every other operator expects one operand.
                            f = 0;
                        }
                        else
                        {
                            f = 1;
                        }
                    }
                    else if (te.Type != TikenType.Space && te.Type != TikenType.NewLine && te.Type != TikenType.Comma)
                    {
                        // An operand arriving when none is expected starts a new statement with
                        // itself as the first token.
                        if (f == 0)
                        {
                            if (tmp.Count > 0)
                            {
                                tmp = new List<Tiken>();
                                listoput.Add(tmp);
                            }
                            tmp.Add(te);
                            continue;
                        }
                        // An expected operand is consumed here and then added to the current
                        // statement below.
                        f--;
                    }
                    //New List if 
                    if (te.Type == TikenType.Comma || te.Type == TikenType.End || te.Type == TikenType.Return)
                    {
                        // Separators close the current statement, and the separator itself is kept
                        // in no statement. Space and NewLine tokens are dropped as well, and the
                        // Count check prevents empty statements between adjacent separators.
                        if (tmp.Count > 0)
                        {
                            tmp = new List<Tiken>();
                            listoput.Add(tmp);
                        }
                    }
                    else
                    {
                        if (te.Type != TikenType.Space && te.Type != TikenType.NewLine)
                        {
                            tmp.Add(te);
                        }
                    }
                }
            }
            return listoput;
        }
        /// <summary>
        /// Writes the concatenated ToString of each token to the console as one line.
        /// </summary>
        static void Print(List<Tiken> list)
        {
            string temps = "";
            foreach (Tiken ti in list)
            {
                temps += ti.ToString();
            }
            Console.WriteLine(temps);
        }
        /// <summary>
        /// Returns the highest Priority in the list, or -1 for an empty list; Run keeps reducing
        /// while this value is above 0.
        /// </summary>
        static int Max(List<Tiken> list)
        {
            int ma = -1;
            foreach (Tiken ti in list)
            {
                ma = Math.Max(ma, ti.Priority);
            }
            return ma;
        }
        /// <summary>
        /// Turns one finished word into tokens: a number, a name, a keyword, or a dotted path split
        /// into several names. It appends to list instead of returning a token, because one word
        /// can produce several tokens and a number can absorb the minus sign in front of it.
        /// </summary>
        static void Cast(string content, bool dind, List<Tiken> list)
        {
            Tiken tmp = new Tiken();
            if (content.Length > 0)
            {
                tmp.StartIndex = iii;
                // Numbers are recognised before the dot split, so a word such as 1.5 is never
                // broken at its dot.
                if (F.IsNumberString(content))
                {
                    tmp.Type = TikenType.Number;
                    tmp.Dinh = dind;
                    tmp.Text = content;
                    tmp.TextToValue = true;
                    tmp.Value = F.StringToNumber(tmp.Text);
                    if (list.Count > 0)
                    {
                        Tiken ti1 = list[list.Count - 1];
                        // A '-' operator right before the number is folded into it when that '-'
                        // is the first token or follows another operator, so -5 alone, or inside
                        // parentheses, is a negative number. In a-2 the token before the '-' is
                        // the name a, and in a - 2 the token before the number is a Space, so the
                        // minus stays binary in both.
                        if (ti1.Type == TikenType.Token && ti1.Text == "-")
                        {
                            if (list.Count == 1 || (list[list.Count - 2].Type == TikenType.Token))
                            {
                                list.RemoveAt(list.Count - 1);
                                tmp.Value = FS.Negative(tmp.Value);
                            }
                        }
                    }
                    list.Add(tmp);
                    return;
                }
                tmp.Type = TikenType.Name;
                tmp.Dinh = dind;
                // Searching from index 1 keeps a leading dot. a.b.c gives the name a, then the
                // recursive call splits .b.c into .b and .c, each with Dinh true, so Break hangs
                // them on a. GetValue1 and SetValue1 strip the dot when resolving them.
                int indexOfFixProperty = content.IndexOf('.', 1);
                //To handing For case a.b.c or a.b.c()
                if (indexOfFixProperty > 0)
                {
                    //Add the first name
                    tmp.Text = content.Substring(0, indexOfFixProperty);
                    list.Add(tmp);
                    //Recall
                    Cast(content.Substring(indexOfFixProperty), true, list);
                    return;
                }
                tmp.Text = content;
                // Words accepted by F1.IsSyntaxWord become Syntax tokens first. The switch below
                // may then override the type or add Type1 for particular words.
                if (F1.IsSyntaxWord(content))
                {
                    tmp.Type = TikenType.Syntax;
                }
                // return and var become prefix operators with priorities 1 and 15, is becomes a
                // comparison at 7, and true and false become None tokens that carry a bool Value.
                // break and continous keep their type and only gain Type1, which loops and switch
                // later test.
                switch (content)
                {
                    case "break":
                        tmp.Type1 = TikenType.Break;
                        break;
                    case "return":
                        tmp.Type = TikenType.Token;
                        tmp.Priority = 1;
                        tmp.Type1 = TikenType.Return;
                        break;
                    case "continous":
                        tmp.Type1 = TikenType.Continous;
                        break;
                    case "var":
                        tmp.Type = TikenType.Token;
                        tmp.Priority = 15;
                        tmp.Type1 = TikenType.Var;
                        break;
                    case "is!":case "is":
                        tmp.Type = TikenType.Token;
                        tmp.Priority = 7;
                        break;
                    case "true":
                        tmp.Type = TikenType.None;
                        tmp.Value = true;
                        break;
                    case "false":
                        tmp.Type = TikenType.None;
                        tmp.Value = false;
                        break;
                }

                list.Add(tmp);
            }
        }

        //Code Handing
        static int Priority(string sym)
        {
            // Maps an operator to its binding strength for Run: higher numbers are reduced first,
            // and 0 means the text is not an operator. Levels 1 and 15 are reduced right to left
            // and all others left to right. So a = b = 1 assigns b first, while 2 - 1 - 1
            // evaluates as (2 - 1) - 1, giving 0.
            switch (sym)
            {
                //priority at right: Tham biến được xử lý trước nếu chúng có cùng độ ưu tiên
                //Các biểu tượng đứng một mình
                case "±":
                case "!":
                case "=>":
                case "++":
                case "--":
                    return 15;
                case "*":
                case "/":
                case "%":
                case "?.":
                case "^":
                    return 14;
                case "+":
                case "-":
                    return 13;
                case "<<":
                case ">>":
                case ">>>":
                case "%%":
                case "%>": case "%<":
                    return 12;
                case "&":
                    return 11;
                case "|":
                    return 9;
                case "<":
                case "<=":
                case ">":
                case ">=":
                    return 8;
                case "==":
                case "!=":
                case "is":
                case "is!":
                case "??":
                    return 7;
                case "&&":
                    return 6;
                case "||":
                case "?":
                    return 5;
                case ":":
                case "::":
                case ":=":
                case "=":
                case "+=":
                case "-=":
                case "*=":
                case "/=":
                case "%=":
                    //Xử ly cuối cùng
                    return 1;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Evaluates only the first statement of exp against obj; statements after a comma or
        /// semicolon are parsed but ignored.
        /// </summary>
        public static object GetValue(object obj, string exp)
        {
            List<List<Tiken>> list = Parser(exp);
            return Run(list[0], obj);
        }

        /// <summary>
        /// Resolves a token together with its chain. The base value comes from GetValue1, then
        /// GetValue2 applies each child in Childs to the running result, with obj still passed as
        /// the outer context. A null at any step ends the chain with null, so a.b.c gives null when
        /// a.b is absent.
        /// </summary>
        static object GetValue(object obj, Tiken ti)
        {
            if (ti.Childs != null)
            {

                object out1 = GetValue1(obj, ti);
                for (int i = 0; out1 != null && i < ti.Childs.Count; i++)
                {
                    out1 = GetValue2(out1, ti.Childs[i], obj);
                }
                return out1;
            }
            return GetValue1(obj, ti);
        }
        /// <summary>
        /// Evaluates one token against the context obj according to its Type. Name is the variable
        /// lookup, Function is a definition or a call, Tron, Nhon and Vuong are parenthesised
        /// expressions, blocks and lists, and Syntax runs control statements. Cases that break out
        /// of the switch, and unlisted types, return the token's own Value.
        /// </summary>
        static object GetValue1(object obj, Tiken ti)
        {
            switch (ti.Type)
            {
                case TikenType.Number: return ti.Value;
                case TikenType.String: return F.Decode(ti.Text);
                case TikenType.String1: return ti.Text;
                case TikenType.Name:
                    // Names are resolved in this order: empty text, this, parent, ctr, then
                    // F.Globle, then the prefix rules and the context itself.
                    string text = ti.Text;
                    if (text.Length == 0)
                    {
                        return null;
                    }
                    if (text == "this")
                    {
                        return obj;
                    }
                    else if (text == "parent")
                    {
                        if(obj is Obj)
                        {
                            return ((Obj)obj).Parent;
                        }
                        return obj;
                    }
                    else if(text== "ctr")
                    {
                        // ctr falls through to the normal lookup when F.F11 or its Doc is null.
                        if (F.F11 != null && F.F11.Doc != null)
                        {
                            return F.F11.Doc.CuCtr;
                        }
                    }
                    // Globals are checked before any prefix or field, so a global hides a field of
                    // the same name in this lookup.
                    if (F.Globle.ContainsKey(text)) return F.Globle.Dic[text];
                    char ki = text[0];
                    // For an Obj context, the first character chooses the store. A dot reads the
                    // Obj itself, a backslash loads through Cache.GetFile, $ reads F.Local, @
                    // reads F.UserIO.Data and then F.Local, and # reads F.Hash. A bare $, @ or #
                    // returns the whole store, and a name absent from the chosen store gives null.
                    if (obj is Obj)
                    {
                        Obj curr = (Obj)obj;
                        if (ki == '.')
                        {
                            text = text.Substring(1);
                            return curr.GetValue(text);
                        }
                        else if (ki == '\\')
                        {
                            return Cache.GetFile(text.Substring(1));
                        }
                        else if (ki == '$')
                        {
                            text = text.Substring(1);
                            if(text.Length== 0)
                            {
                                return F.Local;
                            }
                            if (F.Local.ContainsKey(text))
                            {
                               return F.Local.Dic[text];
                            }
                            return null;
                        }
                        else if (ki == '@')
                        {
                            text = text.Substring(1);
                            if (text.Length == 0)
                            {
                                return F.UserIO.Data;
                            }
                            if (F.UserIO.Data.Key.ContainsKey(text))
                            {
                                return F.UserIO.Data.Key[text];
                            }
                            if (F.Local.ContainsKey(text))
                            {
                                return F.Local.Dic[text];
                            }
                            return null;
                        }
                        else if (ki == '#')
                        {
                            text = text.Substring(1);
                            if (text.Length == 0)
                            {
                                return F.Hash;
                            }
                            if (F.Hash.ContainsKey(text))
                            {
                                return F.Hash.Dic[text];
                            }
                            return null;
                        }
                        // A plain name is read from the Obj through its GetValue; any fallback to
                        // inherited objects happens inside Obj.
                        object obj1 = curr.GetValue(text);
                        return obj1;
                    }
                    // Other contexts are read by reflection. Only a leading dot is stripped, so $,
                    // @ or # would be taken as part of the property name here.
                    if (ki == '.')
                    {
                        text = text.Substring(1);
                    }
                    return GetPropertyValue(obj, text);
                case TikenType.Function:
                    // A Function token with a body is a definition. A named one is stored in the
                    // Obj under its name, and the token itself is returned as a value, so an
                    // anonymous definition can be assigned or passed along.
                    if(ti.Body.Trim().Length>0)
                    {
                        if (ti.Text.Length > 0 && obj is Obj)
                        {
                            //Lưa method vào Object
                            Obj Cu = (Obj)obj;                            
                            Cu.SetValue(ti.Text, ti);
                        }
                        return ti;
                    }
                    //Handing method!
                    string namef = ti.Text;
                    if (namef.Length == 0)
                    {
                        return null;
                    }
                    char kif = namef[0];
                    if (obj is Obj) {
                        // For an Obj context, the name is first looked up in the Obj. When nothing
                        // is found, the call goes to HandMethodF, which handles $ and $$ and the
                        // static methods of F.
                        Obj Cur = (Obj)obj;
                        //CalL method
                        object obj1 = Cur.GetValue(namef);
                        if (obj1 == null)
                        {
                            object omf= HandMethodF(ti, obj, namef);
                            return omf;
                        }
                        else if (obj1 is Tiken)
                        {
                            Tiken ti1 = (Tiken)obj1;
                            // A stored Function runs with this call's arguments through
                            // RunFunction. A stored Html or Themeplate token is rendered by
                            // Template with the first argument as its context, so card(item)
                            // renders card's ${...} parts against item.
                            if (ti1.Type == TikenType.Function)
                            {
                                return RunFunction(ti1, ti, obj);
                            }
                            else if (ti1.Type == TikenType.Html)
                            {
                                //Nếu giá trị trả về là html thì format và trả về kêt quả
                                string ret = Template((List<Tiken>)ti1.Value, ParamValue(ti.Param, obj)[0]);
                                return ret;
                            }
                            else if (ti1.Type == TikenType.Themeplate)
                            {
                                //Nếu giá trị trả về là html thì format và trả về kêt quả
                                string ret = Template((List<Tiken>)ti1.Value, ParamValue(ti.Param, obj)[0]);
                                return ret;
                            }
                        }


                    }
                    else
                    {
                        // For any other context, the method is called on obj by reflection, with
                        // its arguments evaluated in obj as well.
                        return HandMethod(ti, obj, namef, obj);
                    }
                    // A stored value that is not a callable token falls through to the token's own
                    // Value.
                    return ti.Value;
                case TikenType.Tron:
                    // Parentheses evaluate their text in the same context. Break keeps only the
                    // first statement, so (a, b) evaluates a alone.
                    if (ti.Text.Length > 0)
                    {
                        List<Tiken> ls = Break(ToTiken(ti.Text))[0];
                        //Is Arrow Function case (a,b=>a+b)
                        if (ls.Count >= 2 && ls[1].Text=="=>")
                        {
                            Console.WriteLine("arrow func");
                            // An arrow function is recognised when the second token of that
                            // statement is =>. The first token's text is the parameter list, and
                            // the body is either the braced block or the text after => with return
                            // put in front. So (x=>x*2) becomes a Function whose Body is return
                            // x*2.
                            Tiken fun = new Tiken();
                            fun.Type = TikenType.Function;
                            fun.Param = ls[0].Text;
                            fun.ParamC = RemoveComma(ToTiken(fun.Param));
                            fun.Body = ls.Count == 3 && ls[2].Type == TikenType.Nhon ? ls[2].Text : "return " + ti.Text.Substring(ti.Text.IndexOf("=>") + 2);
                            fun.BodyC = Parser(fun.Body.Trim());
                            return fun;
                        }
                        return Run(ls, obj);
                    }
                    break;
                case TikenType.Nhon:
                    // Braces build a new Obj. While the block runs, the new Obj has InheritGet set
                    // and InheritSet cleared, with Inherit pointing at the context, and SetValue1
                    // therefore writes assignments to the new Obj itself. The link is removed
                    // before returning, so the result is a detached object holding whatever the
                    // block assigned.
                    if (ti.Text.Length > 0)
                    {
                        Obj ob = new Obj();
                        if (obj is Obj)
                        {
                            ob.InheritGet = true;
                            ob.InheritSet = false;
                            ob.Inherit = (Obj)obj;                            
                        }
                        RunAll(ti.Text, (object)ob);
                        ob.Inherit = null;
                        ob.InheritGet = false;
                        return ob;
                    }
                    // Empty braces give an empty Obj.
                    return new Obj();

                case TikenType.Vuong:
                    if (ti.Text.Length > 0)
                    {
                        // With a colon, [name: body] finds or creates the child named name under
                        // the current Obj and runs body inside it, so repeated blocks with the
                        // same name add to one child. Without a colon, the text is a
                        // comma-separated list evaluated into an LObj: [1, 2+3] gives 1 and 5.
                        int index = ti.Text.IndexOf(':');
                        if (index > 0)
                        {
                            string name = ti.Text.Substring(0, index).Trim();
                            string body = ti.Text.Substring(index + 1).Trim();
                            Obj o = new Obj(name);
                            if (obj is Obj)
                            {
                                Obj current = (Obj)obj;
                                // Childs is created on first use when _Childs is still null, so
                                // the Key lookup below always has a collection.
                                if (current._Childs == null) current.Childs = new Objs();
                                if (current.Childs.Key.ContainsKey(name))
                                {
                                    o = current.Childs.Key[name];
                                }
                                else
                                {
                                    o.Parent = current;
                                    current.Childs.Add(o);
                                    current.Childs.UpdateKey();
                                }
                                if (body.Length > 0)
                                {
                                    RunAll(body, (object)o);
                                }

                            }
                            // Outside an Obj context, the new child Obj is returned unattached and
                            // body is not run.
                            return o;
                        }
                        else
                        {
                            LObj lsO = new LObj();
                            //Đổi sang obj    
                            lsO.AddRange(ParamValue(ti.Text, obj));
                            return lsO;
                        }
                    }
                    break;
                case TikenType.ArrayName:
                    // For name[index] in an Obj context, the value is read by name and indexed by
                    // GetItem, with the index evaluated in the same context, as in rows[0] or
                    // map['k']. An absent value breaks out, which returns the token's Value.
                    if (ti.Text.Length > 0)
                    {
                        string namef2 = ti.Text;
                        if (namef2.Length == 0)
                        {
                            return null;
                        }
                        char kif2 = namef2[0];
                        if (kif2 == '.')
                        {
                            namef2 = namef2.Substring(1);
                        }                        
                        if (obj is Obj)
                        {
                            Obj curr = (Obj)obj;
                            object obj1 = curr.GetValue(namef2);
                            if (obj1 == null) break;
                            //Fix hander args in object or array!
                            if (ti.Param.Length > 0)
                                return GetItem(obj1, ParamValue(ti.Param, curr)[0]);
                            return obj1;
                        }
                        // For other contexts the value comes from reflection, and only an int
                        // index is applied, by enumerating; any other index returns the whole
                        // value unindexed.
                        if (obj != null)
                        {
                            object obj1 = GetPropertyValue(obj, namef2);
                            if (obj1 != null)
                            {
                                if (ti.Param.Length > 0)
                                {
                                    object ot = ParamValue(ti.Param, obj1)[0];
                                    if (ot != null && ot is int)
                                    {
                                        return GetArrayValue(obj1, (int)ot);
                                    }
                                }
                            }
                            return obj1;
                        }
                    }
                    break;
                case TikenType.Themeplate:
                    // Templates, return and print tokens are returned as themselves, so callers
                    // can recognise them by type.
                    return ti;
                case TikenType.Return:
                case TikenType.Print:
                    return ti;
                case TikenType.Syntax:
                    // Syntax tokens run the control statements that Syntax prepared. break and
                    // continous return their own token, and loops detect it through Type1.
                    if (ti.Text == "this")
                    {
                        return obj;
                    }
                    else if (ti.Text == "parent" && obj is Obj)
                    {
                        return ((Obj)obj).Parent;
                    }
                    else if (ti.Text == "if")
                    {
                        return RunIf(ti, obj);
                    }
                    else if (ti.Text == "for")
                    {
                        return RunFor(ti, obj);
                    }
                    else if (ti.Text == "while")
                    {
                        return RunWhile(ti, obj);
                    }
                    else if (ti.Text == "switch")
                    {
                        return RunSwitch(ti, obj);
                    }
                    else if (ti.Text == "break" || ti.Text=="continous")
                    {
                        return ti;
                    }
                    break;
                case TikenType.Html:
                    {
                        // An Html token with parsed content is stored in the Obj under its tag
                        // name and returned; a later call by that name renders it.
                        if (obj != null && obj is Obj && ti.Value != null)
                        {
                            ((Obj)obj).SetValue(ti.Name.ToString(), ti);
                        }
                        return ti;
                    }
            }
            return ti.Value;

        }
        /// <summary>
        /// Applies one chained step to obj, the result of the previous step, while objcha is the
        /// original context. Parentheses after an Obj filter its children, and after a template
        /// they render it. Brackets index the value, and a Function step calls a CLR method on obj.
        /// Any other step, such as .name, is resolved by GetValue1 with obj as the context.
        /// </summary>
        static object GetValue2(object obj, Tiken ti, object objcha)
        {
            switch (ti.Type)
            {
                case TikenType.Tron:
                    {
                            if (obj is Obj)
                            {
                                Obj curr = (Obj)obj;
                                //DO Task query
                                if (ti.Text.Length > 0)
                                {
                                    // Text in the parentheses is passed to Childs.Filter, and
                                    // empty parentheses return Childs itself.
                                    return curr.Childs.Filter(ti.Text);
                                }
                                return curr.Childs;
                            }
                            else if(obj is Tiken)
                            {
                                Tiken tit = (Tiken)obj;
                                // A template followed by parentheses is rendered, with its
                                // argument evaluated in objcha, the outer context, rather than in
                                // the template token.
                                if (tit.Type == TikenType.Themeplate)
                                {
                                    if (ti.Text.Length > 0)
                                        return Template((List<Tiken>)tit.Value, ParamValue(ti.Text, objcha)[0]);
                                    return Template((List<Tiken>)tit.Value, null);
                                }
                            }
                    }
                    break;
                // The index is evaluated with obj, the value being indexed, as its context,
                // whereas call arguments use objcha.
                case TikenType.Vuong:
                    //Get Idex value or name value
                    return GetItem(obj, ParamValue(ti.Text, obj)[0]);
                case TikenType.Function:
                    string namef = ti.Text;
                    if (namef.Length == 0)
                    {
                        return null;
                    }
                    char kif = namef[0];
                    // The leading dot left by the path split is removed before the method name is
                    // matched.
                    if (kif == '.')
                    {
                        namef = namef.Substring(1);
                    }     
                    // HandMethod invokes the method on obj with arguments evaluated in objcha. For
                    // example, s.Trim() is tokenised as s with a .Trim Function child and ends up
                    // calling string.Trim on the value of s.
                    return HandMethod(ti, obj, namef, objcha);
                default:
                    return GetValue1(obj, ti);
            }
            return null;
        }

        /// <summary>
        /// Reads a public property by its exact name, after removing any [] from it. A Type reads a
        /// property of that type, and any exception becomes null. An instance without the property
        /// falls back to a public method named GetValue, called with the name; if neither exists
        /// the result is null.
        /// </summary>
        static object GetPropertyValue(object obj, string name)
        {
            if (obj == null) return null;

            // A Type value reads a property of that type itself, not of System.Type.
            if (obj is Type)
            {
                Type type = (Type)obj;
                PropertyInfo info = type.GetProperty(name.Replace("[]", ""));
                if (info == null)
                {
                    return null;
                }
                try
                {
                    return info.GetValue((object)type, null);
                }
                catch
                {
                    return null;
                }
            }
            else
            {
                
                // The name is matched exactly here, unlike the case-insensitive match used when
                // writing.
                PropertyInfo info = obj.GetType().GetProperty(name.Replace("[]", ""));
                if (info == null)
                {
                    //check if has GetValue method !
                    //DO this for class HandData In thre DA
                    MethodInfo minfo = obj.GetType().GetMethod("GetValue");
                    if (minfo != null)
                    {
                        return minfo.Invoke(obj, new object[] { name });
                    }
                    return null;
                }
                return info.GetValue(obj, null);
            }
        }
        /// <summary>
        /// Returns the element at index by stepping an enumerator, so it works for any IEnumerable
        /// at the cost of index + 1 steps. For example, index 2 on a, b, c moves three times and
        /// returns c. An index past the end gives null, and an index of 0 or below returns the
        /// first element.
        /// </summary>
        static object GetArrayValue(object obj, int index)
        {
            if (obj is System.Collections.IEnumerable)
            {
                System.Collections.IEnumerator it = ((System.Collections.IEnumerable)obj).GetEnumerator();
                if (!it.MoveNext()) return null;
                for (int i = 0; i < index; i++)
                {
                    if (!it.MoveNext()) return null;
                }
                return it.Current;
            }
            return null;
        }
        /// <summary>
        /// Indexes obj by an int or a string. An int picks from an Obj's Childs or enumerates other
        /// collections. A string is a key looked up in an Obj's Childs, in Objs, in three
        /// dictionary types, or through ListDic.GetValue. Any other key type, a null obj or an
        /// absent key gives null.
        /// </summary>
        static object GetItem(object obj, object nameOrIndex)
        {
            if (obj == null) return null;
            // The index must be a boxed int; other numeric types fall through to the null at the
            // end.
            if (nameOrIndex is int)
            {
                if (obj is Obj)
                    return ((Obj)obj).Childs[(int)nameOrIndex];
                else return GetArrayValue(obj, (int)nameOrIndex);
            }
            else if (nameOrIndex is string)
            {
                // With a string key, an Obj is searched through its Childs, not its fields.
                string name = nameOrIndex.ToString();
                if (obj is Obj)
                {
                    obj = ((Obj)obj).Childs;
                }
                if (obj != null)
                {
                    if (obj is Objs)
                    {
                        Objs objs = (Objs)obj;
                        if (objs.Key.ContainsKey(name))
                        {
                            return objs.Key[name];
                        }
                    }
                    else if (obj is Dictionary<string, object>)
                    {
                        Dictionary<string, object> objs = (Dictionary<string, object>)obj;
                        if (objs.ContainsKey(name))
                        {
                            return objs[name];
                        }
                    }
                    else if (obj is Dictionary<string, Obj>)
                    {
                        Dictionary<string, Obj> objs = (Dictionary<string, Obj>)obj;
                        if (objs.ContainsKey(name))
                        {
                            return objs[name];
                        }
                    }
                    else if (obj is ListDic)
                    {
                        ListDic objs = (ListDic)obj;
                        return objs.GetValue(name);
                    }
                    else if (obj is Dictionary<string, string>)
                    {
                        Dictionary<string, string> objs = (Dictionary<string, string>)obj;
                        if (objs.ContainsKey(name))
                        {
                            return objs[name];
                        }
                        
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Assigns v to the place a token names. For a chain such as a.b.c, the last child is
        /// removed for a moment, the shortened chain is evaluated to find the owner a.b, the child
        /// is put back, and c is assigned on that owner. If the owner is null nothing is written. v
        /// is returned in every case and becomes the assignment's value.
        /// </summary>
        public static object SetValue(object obj, Tiken ti, object v)
        {
            if (ti.Childs == null)
            {
                return SetValue1(obj, ti, v);
            }
            else if (ti.Childs.Count > 0)
            {
                Tiken li=ti.Childs[ti.Childs.Count - 1];
                ti.Childs.Remove(li);
                object o= GetValue(obj, ti);
                // The removed child is restored at once, so the token keeps its full chain for
                // later runs of the same statement.
                ti.Childs.Add(li);
                if(o!=null)
                {
                    return SetValue1(o,li, v);
                }
            }
            else
            {
                SetValue1(obj, ti,v);
            }
            return v;
        }
        //From Comma list Do Value
        static object SetValue1(object obj, Tiken ti, object v)
        {
            // Writes one Name token; other token types are ignored and v is simply returned. With
            // the prefix removed, $ and @ both write F.Local and # writes F.Hash, whatever the
            // context. A leading dot is stripped, and the name then goes to the Obj or, for other
            // objects, to a property through reflection.
            if (ti.Type == TikenType.Name)
            {
                string name = ti.Text;
                char ki = name[0];
                if (ki == '.')
                {
                    name = name.Substring(1);
                }
                else if (ki == '$')
                {
                    // Reads with @ also consult F.UserIO.Data, but writes with @ always go to
                    // F.Local.
                    name = name.Substring(1);
                    //Check if name already has!
                    F.Local.SetValue(name, v);
                    return v;
                }
                else if (ki == '@')
                {
                    name = name.Substring(1);
                    F.Local.SetValue(name, v);
                    return v;
                }
                else if (ki == '#')
                {
                    name = name.Substring(1);
                    //Check if name already has!
                    F.Hash.SetValue(name, v);
                    return v;
                }
                if (obj is Obj)
                {
                    Obj cur = (Obj)obj;
                    // When the Obj has both InheritGet and InheritSet on and the name was not
                    // declared with var, an existing field is updated where it lives: first on the
                    // Obj itself, then on the nearest Inherit ancestor whose Field has it. A name
                    // found nowhere is created on the Obj. var x = 1 skips this walk and always
                    // writes x locally.
                    if (cur.InheritGet == true && cur.InheritSet == true && ti.Type1!=TikenType.Var)
                    {
                        //Check if InheritSet is true
                        if (cur.Field.ContainsKey(name))
                        {
                            cur.SetValue(name, v);
                        }
                        else
                        {
                            Obj fr = cur.Inherit;
                            while (fr != null)
                            {
                                if (fr.Field.ContainsKey(name))
                                {
                                    fr.SetValue(name, v);
                                    return v;
                                }
                                fr = fr.Inherit;
                            }
                            cur.SetValue(name, v);
                        }
                    }
                    else
                        cur.SetValue(name, v);
                }
                else
                {
                    SetPropertyValue(obj, name, v);
                }

            }
            return v;
        }
        /// <summary>
        /// Property names match case-insensitively. A value of another type is converted with
        /// Convert.ChangeType, so an int assigned to a double property is stored as a double, and
        /// an impossible conversion throws from ChangeType. With no matching property, a public
        /// SetValue(name, value) method is invoked if the type has one.
        /// </summary>
        static void SetPropertyValue(object obj, string name, object value)
        {
            if (obj == null) return;
            PropertyInfo info1 = GetPropertyName1(obj, name.Replace("[]", ""));
            if (info1 == null)
            {
                //check if has SetValue method !
                //DO this for class HandData In thre DA
                MethodInfo minfo = obj.GetType().GetMethod("SetValue");
                if (minfo != null)
                {
                    minfo.Invoke(obj, new object[] { name, value });
                }
                return;
            }
            // Read-only properties are left unchanged, without an error.
            if (info1.CanWrite)
            {
                // A null value goes through F.ToFloat for float properties and is set as is for
                // all others.
                if (value != null)
                {
                    if (info1.PropertyType.Equals(value.GetType()))
                    {
                        info1.SetValue(obj, value, null);
                    }
                    else
                    {
                        info1.SetValue(obj, Convert.ChangeType(value, info1.PropertyType), null);
                    }
                }
                else
                {
                    if (info1.PropertyType.Equals(typeof(float)))
                    {
                        info1.SetValue(obj, F.ToFloat(value), null);
                    }
                    else
                    {
                        info1.SetValue(obj, value, null);
                    }
                }
            }

        }
        /// <summary>
        /// Case-insensitive lookup that returns the first public property whose lowered name
        /// matches, or null.
        /// </summary>
        static PropertyInfo GetPropertyName1(object obj, string name)
        {
            name = name.ToLower();
            PropertyInfo[] infos= obj.GetType().GetProperties();
            foreach(PropertyInfo info in infos)
            {
                if(info.Name.ToLower()==name)
                {
                    return info;
                }
            }
            return null;
        }
        /// <summary>
        /// Evaluates one statement. After Space tokens are removed, it repeatedly picks the
        /// operator with the highest Priority and lets Merger replace it and its operands with a
        /// result token, until no priority above 0 is left. The first token remaining is then
        /// evaluated. For x = 1 + 2 * 3, * gives 6, + gives 7, and = assigns 7 to x and leaves 7.
        /// </summary>
        public static object Run(List<Tiken> list, object curr)
        {
            list = RemoveSpace(list);
            // A single token is evaluated directly. If it is an operator, such as a bare return,
            // Merger runs on it first, turning return into a Return token that has no value.
            if (list.Count == 1 )
            {
                if (list[0] != null)
                {
                    Tiken ti = list[0];
                    if (ti.Type == TikenType.Token)
                    {
                        Merger(list, 0, curr);
                    }
                }
                return GetValue(curr, list[0]);
            }
            int i;
            int ms = Max(list);
            while (ms > 0)
            {
                // Priorities 1 (assignment, return, :) and 15 (!, ++, --, =>, var) are scanned
                // from the right, so chained assignments and prefixes bind right to left. The
                // break after each merge restarts the search, because the list has changed and Max
                // is recomputed.
                if (ms == 1 || ms == 15)
                {
                    //Duyet ngan phia sau
                    for (i = list.Count - 1; i >= 0; i--)
                    {
                        Tiken ti = list[i];
                        if (ti.Priority == ms && ti.Type==TikenType.Token)
                        {
                            Merger(list, i, curr);
                            ms = Max(list);
                            break;
                        }
                    }
                }
                else
                {
                    for (i = 0; i < list.Count; i++)
                    {
                        Tiken ti = list[i];
                        if (ti.Priority == ms && ti.Type == TikenType.Token )
                        {
                            Merger(list, i, curr);
                            ms = Max(list);
                            break;
                        }
                    }
                }
            }
            // Merger may empty the list (for an operator with nothing to its right, or a ternary
            // without ':'), in which case the statement yields null.
            if (list.Count == 0) return null;
            return GetValue(curr, list[0]);
        }
        /// <summary>
        /// Reduces the operator at i in place. Its operands are evaluated with GetValue, the
        /// operator and operands are removed, and a new token holding only the result in Value is
        /// inserted where the left operand was. Prefix forms (return, var, !) use only the token to
        /// the right, and ++ and -- use only the token to the left.
        /// </summary>
        static void Merger(List<Tiken> list, int i, object curr)
        {
            Tiken tmp = list[i];
            Tiken ki = new Tiken();
            // return keeps its own token. It becomes Type Return with Priority 0, and the value of
            // the token to its right goes into Value. The token stays in the list, so Run returns
            // it through GetValue1, and RunAllReturn stops on it.
            if (tmp.Type1 == TikenType.Return)
            {
                tmp.Priority = 0;
                tmp.Type = TikenType.Return;
                //Tàm gán cho value để cho hàm trả về giá trị nào đó!
                if (i + 1 < list.Count)
                {
                    tmp.Value = GetValue(curr, list[i + 1]);
                    list.RemoveAt(i + 1);
                }
                return;
            }
            else if (tmp.Type1 == TikenType.Var)
            {
                // var only marks the next token with Type1 Var and then disappears; SetValue1 sees
                // the mark and writes that name on the current Obj without searching inherited
                // objects.
                list.RemoveAt(i);
                if (i < list.Count)
                {
                    list[i].Type1 = TikenType.Var;
                }
                return;
            }

            // ! evaluates the token after it and replaces both with FS.Not of that value; a ! with
            // nothing after it is simply removed.
            if (tmp.Text == "!")
            {
                list.RemoveAt(i);
                if (i < list.Count)
                {
                    ki.Value = FS.Not(GetValue(curr, list[i]));
                    list.RemoveAt(i);
                    list.Insert(i, ki);
                }
                return;
            }
            object val = null;

            // The remaining forms read their left operand at i - 1, so the operator must not be
            // the first token of the statement.
            Tiken w = list[i - 1];            
            // x++ stores and yields the incremented value: with x = 4, the result token holds 5
            // and x becomes 5. An unset x counts as 0, so x++ on an unset name yields 1 and leaves
            // x at 1.
            if (tmp.Text == "++")
            {
                val = GetValue(curr, w);
                if (val == null)
                {
                    val = 0;
                    SetValue(curr, w, 1);                    
                }
                val = FS.Add(val, 1);
                list.Remove(w);
                list.Remove(tmp);
                ki.Value = val;
                list.Insert(i - 1, ki);
                SetValue(curr, w, val);
            }
            else if (tmp.Text == "--")
            {                
                // -- mirrors ++: with x = 4, both the result and x become 3, and an unset name
                // ends at -1.
                val = GetValue(curr, w);
                if (val == null)
                {
                    val = 0;
                    SetValue(curr, w, -1);
                }
                val = FS.Subtract(val, 1);
                list.Remove(w);
                list.Remove(tmp);
                ki.Value = val;
                list.Insert(i - 1, ki);
                SetValue(curr, w, val);
            }
            else
            {
                //Handing last Index
                if (i + 1 >= list.Count)
                {
                    // A binary operator with nothing to its right clears the whole statement,
                    // which then yields null.
                    list.Clear();
                    return;
                }
                // ww is the right operand. Each binary case below evaluates both sides, removes w,
                // the operator and ww by reference, and inserts the result token at i - 1.
                Tiken ww = list[i + 1];
                switch (tmp.Text)
                {
                    case "+":
                        val = FS.Add(GetValue(curr, w), GetValue(curr, ww));
                        list.Remove(w);
                        list.Remove(tmp);
                        list.Remove(ww);
                        ki.Value = val;
                        list.Insert(i - 1, ki);
                        break;
                    case "-":
                        val = FS.Subtract(GetValue(curr, w), GetValue(curr, ww));
                        list.Remove(w);
                        list.Remove(tmp);
                        list.Remove(ww);
                        ki.Value = val;
                        list.Insert(i - 1, ki);
                        break;
                    case "*":
                        val = FS.Multify(GetValue(curr, w), GetValue(curr, ww));
                        list.Remove(w);
                        list.Remove(tmp);
                        list.Remove(ww);
                        ki.Value = val;
                        list.Insert(i - 1, ki);
                        break;
                    case "&":
                    case "|":
                        val = tmp.Text == "&" ? FS.BitAnd(GetValue(curr, w), GetValue(curr, ww)) : FS.BitOr(GetValue(curr, w), GetValue(curr, ww));
                        list.Remove(w);
                        list.Remove(tmp);
                        list.Remove(ww);
                        ki.Value = val;
                        list.Insert(i - 1, ki);
                        break;
                    case "/":
                        // A / followed by another / operator starts a comment: everything from the
                        // first slash on is removed, and the tokens before it remain as the
                        // statement.
                        if(ww.Text=="/" && ww.Type==TikenType.Token)
                        {
                            while(i<list.Count)
                            {
                                list.RemoveAt(i);
                            }
                            
                            break;
                        }
                        val = FS.Division(GetValue(curr, w), GetValue(curr, ww));
                        list.Remove(w);
                        list.Remove(tmp);
                        list.Remove(ww);
                        ki.Value = val;
                        list.Insert(i - 1, ki);
                        break;
                    case "%":
                        val = FS.Module(GetValue(curr, w), GetValue(curr, ww));
                        list.Remove(w);
                        list.Remove(tmp);
                        list.Remove(ww);
                        ki.Value = val;
                        list.Insert(i - 1, ki);
                        break;
                    case "^":
                        val = FS.Power(GetValue(curr, w), GetValue(curr, ww));
                        list.Remove(w);
                        list.Remove(tmp);
                        list.Remove(ww);
                        ki.Value = val;
                        list.Insert(i - 1, ki);
                        break;
                    // = delegates to SetValue, so a.b = 1 writes through the chain, and the
                    // assigned value becomes the expression result, which is what makes a = b = 1
                    // work.
                    case "=":
                        val = SetValue(curr, w, GetValue(curr, ww));
                        list.Remove(w);
                        list.Remove(tmp);
                        list.Remove(ww);
                        ki.Value = val;
                        list.Insert(i - 1, ki);
                        break;
                    // : adds or updates a named child of an Obj context, keyed by the left token's
                    // ToString. If a child with that key exists and the right side is an Obj, the
                    // child is updated from it and its ChangeMode set to 0. Otherwise an Obj value
                    // gets the key as its ID and is added. A non-Obj value is only the
                    // expression's result.
                    case ":":
                        //So sánh là một can khi thực hiện thao tác tạo đối tượng con!
                        if (curr is Obj)
                        {
                            Obj cur = (Obj)curr;
                            string gi1 = w.ToString();
                            val = GetValue(curr, ww);
                            if (cur.Childs.Key.ContainsKey(gi1))
                            {
                                cur = cur.Childs.Key[gi1];
                                if(val is Obj)
                                {
                                    cur.Update((Obj)val);
                                    cur.ChangeMode = 0;
                                }
                            }
                            else
                            {
                                if (val is Obj)
                                {
                                    Obj ot = (Obj)val;
                                    ot.ID = gi1;
                                    //Set parent
                                    cur.Childs.AddObj(ot);
                                    cur.Childs.UpdateKey();
                                }
                            }
                        }
                        list.Remove(w);
                        list.Remove(tmp);
                        list.Remove(ww);
                        ki.Value = val;
                        list.Insert(i - 1, ki);
                        
                        break;
                    case "==":
                        val = FS.Equal(GetValue(curr, w), GetValue(curr, ww));
                        list.Remove(w);
                        list.Remove(tmp);
                        list.Remove(ww);
                        ki.Value = val;
                        list.Insert(i - 1, ki);
                        break;
                    // is compares the left value with a type name taken from the right operand's
                    // value. number uses F.IsNumberType and date means DateTime; anything else is
                    // compared with the lowered CLR type name, so an int matches "int32" and a
                    // string matches "string". A null left side is never of any type.
                    case "is":
                        val = GetValue(curr, w);
                        if (val == null)
                        {
                            val = false;
                        }
                        else
                        {
                            string isname = GetValue(curr, ww).ToString();
                            if (isname == "number")
                            {
                                val = F.IsNumberType(val);
                            }
                            else if (isname == "date")
                            {
                                val = val is DateTime;
                            }
                            else
                            {
                                val = val.GetType().Name.ToLower() == isname;
                            }
                            
                        }
                        list.Remove(w);
                        list.Remove(tmp);
                        list.Remove(ww);
                        ki.Value = val;
                        list.Insert(i - 1, ki);
                        break;
                    // is! gives the opposite answers, and a null left side counts as not being of
                    // the type.
                    case "is!":
                        val = GetValue(curr, w);
                        if (val == null)
                        {
                            val = true;
                        }
                        else
                        {
                            string isname = GetValue(curr, ww).ToString();
                            if (isname == "number")
                            {
                                val = !F.IsNumberType(val);
                            }
                            else if (isname == "date")
                            {
                                val = !(val is DateTime);
                            }
                            else
                            {
                                val = val.GetType().Name.ToLower() != isname;
                            }

                        }
                        list.Remove(w);
                        list.Remove(tmp);
                        list.Remove(ww);
                        ki.Value = val;
                        list.Insert(i - 1, ki);
                        break;
                    case ">":
                        val = FS.Greater(GetValue(curr, w), GetValue(curr, ww));
                        list.Remove(w);
                        list.Remove(tmp);
                        list.Remove(ww);
                        ki.Value = val;
                        list.Insert(i - 1, ki);
                        break;
                    case ">=":
                        val = FS.GreaterEqual(GetValue(curr, w), GetValue(curr, ww));
                        list.Remove(w);
                        list.Remove(tmp);
                        list.Remove(ww);
                        ki.Value = val;
                        list.Insert(i - 1, ki);
                        break;
                    case "<":
                        val = FS.Smaller(GetValue(curr, w), GetValue(curr, ww));
                        list.Remove(w);
                        list.Remove(tmp);
                        list.Remove(ww);
                        ki.Value = val;
                        list.Insert(i - 1, ki);
                        break;
                    case "<=":
                        val = FS.SmallerEqual(GetValue(curr, w), GetValue(curr, ww));
                        list.Remove(w);
                        list.Remove(tmp);
                        list.Remove(ww);
                        ki.Value = val;
                        list.Insert(i - 1, ki);
                        break;
                    case "!=":
                        val = FS.NotEqual(GetValue(curr, w), GetValue(curr, ww));
                        list.Remove(w);
                        list.Remove(tmp);
                        list.Remove(ww);
                        ki.Value = val;
                        list.Insert(i - 1, ki);
                        break;
                    // ?? evaluates its right side only when the left side is null.
                    case "??":
                        val = GetValue(curr, w);
                        if(val==null)
                        {
                            val = GetValue(curr, ww);
                        }
                        list.Remove(w);
                        list.Remove(tmp);
                        list.Remove(ww);
                        ki.Value = val;
                        list.Insert(i - 1, ki);
                        break;
                    case "%%":
                        val = FS.Contains(GetValue(curr, w), GetValue(curr, ww));
                        list.Remove(w);
                        list.Remove(tmp);
                        list.Remove(ww);
                        ki.Value = val;
                        list.Insert(i - 1, ki);
                        break;
                    // Compound assignments compute the new value, put it in the list as the
                    // result, and then write it back through SetValue, so the expression's value
                    // equals the stored value.
                    case "+=":
                        val = FS.Add(GetValue(curr, w), GetValue(curr, ww));
                        list.Remove(w);
                        list.Remove(tmp);
                        list.Remove(ww);
                        ki.Value = val;
                        list.Insert(i - 1, ki);
                        SetValue(curr, w, val);
                        break;
                    case "-=":
                        val = FS.Subtract(GetValue(curr, w), GetValue(curr, ww));
                        list.Remove(w);
                        list.Remove(tmp);
                        list.Remove(ww);
                        ki.Value = val;
                        list.Insert(i - 1, ki);
                        SetValue(curr, w, val);
                        break;
                    case "*=":
                        val = FS.Multify(GetValue(curr, w), GetValue(curr, ww));
                        list.Remove(w);
                        list.Remove(tmp);
                        list.Remove(ww);
                        ki.Value = val;
                        list.Insert(i - 1, ki);
                        SetValue(curr, w, val);
                        break;
                    case "/=":
                        val = FS.Division(GetValue(curr, w), GetValue(curr, ww));
                        list.Remove(w);
                        list.Remove(tmp);
                        list.Remove(ww);
                        ki.Value = val;
                        list.Insert(i - 1, ki);
                        SetValue(curr, w, val);
                        break;
                    case "%=":
                        val = FS.Module(GetValue(curr, w), GetValue(curr, ww));
                        list.Remove(w);
                        list.Remove(tmp);
                        list.Remove(ww);
                        ki.Value = val;
                        list.Insert(i - 1, ki);
                        SetValue(curr, w, val);
                        break;
                    // || skips the right side only when the left side equals the boxed bool true.
                    // Any other left value, including 1 or a non-empty string, goes through FS.Or
                    // with both sides evaluated.
                    case "||":
                        object a1 = GetValue(curr, w);
                        if (a1 == null || !a1.Equals(true))
                        {
                            val = FS.Or(a1, GetValue(curr, ww));
                        }
                        else
                        {
                            val = true;
                        }

                        list.Remove(w);
                        list.Remove(tmp);
                        list.Remove(ww);
                        ki.Value = val;
                        list.Insert(i - 1, ki);
                        break;
                    // && mirrors this: only a left side equal to false skips the right operand,
                    // and null or any other value goes to FS.And.
                    case "&&":
                        object a2 = GetValue(curr, w);
                        if (a2 == null || !a2.Equals(false))
                        {
                            val = FS.And(a2, GetValue(curr, ww));
                        }
                        else
                        {
                            val = false;
                        }
                        list.Remove(w);
                        list.Remove(tmp);
                        list.Remove(ww);
                        ki.Value = val;
                        list.Insert(i - 1, ki);
                        break;
                    // => builds a Function token whose parameter list is the left token's text. A
                    // braced right side becomes the body directly. Otherwise every token after =>
                    // is moved into a one-statement body that starts with a Return token, and the
                    // text is kept as return plus those tokens. The function is appended to the
                    // list, so f = x => x + 1 ends as f, =, function, and = stores it.
                    case "=>":
                        //Is function => var add
                        Tiken tfor = new Tiken();
                        tfor.Type = TikenType.Function;
                        tfor.Param = w.Text;
                        tfor.ParamC=RemoveComma(ToTiken(tfor.Param));
                        list.Remove(tmp);
                        if (i < list.Count && list[i].Type == TikenType.Nhon)
                        {
                            tfor.Body = list[i].Text;
                            tfor.BodyC = Parser(tfor.Body);
                            list.RemoveAt(i);
                            list.Remove(w);
                            list.Add(tfor);
                        }
                        else
                        {
                            string bodys = "return ";
                            List<Tiken> list1 = new List<Tiken>();
                            list1.Add(new Tiken(TikenType.Return));
                            while (i < list.Count)
                            {
                                bodys += list[i].ToString();
                                list1.Add(list[i]);
                                list.RemoveAt(i);
                            }
                            tfor.Body = bodys;
                            tfor.BodyC = new List<List<Tiken>>();
                            tfor.BodyC.Add(list1);
                            list.Remove(w);
                            list.Add(tfor);
                        }
                        break;
                    // Ternary c ? a : b. The first ':' operator after ? ends the then-part. When c
                    // equals true, everything from ':' on is deleted together with c and ?,
                    // leaving a. Otherwise ?, the then-part and ':' are deleted with c, leaving b.
                    // Only true selects a, so 1 or a non-empty string selects b.
                    case "?":
                        if (i > 0)
                        {
                            object o= GetValue(curr, w);
                            int kk = i + 1;
                            while (kk < list.Count && !(list[kk].Type == TikenType.Token && list[kk].Text == ":"))
                            {
                                kk++;
                            }
                            if (kk < list.Count && list[kk].Text == ":")
                            {
                                if (o != null && o.Equals(true))
                                {
                                    while (kk < list.Count)
                                    {
                                        list.RemoveAt(kk);
                                    }
                                    list.Remove(w);
                                    list.Remove(tmp);
                                    return;
                                }
                                else
                                {
                                    int p = kk - i;
                                    for (kk = 0; kk <= p; kk++)
                                    {
                                        list.RemoveAt(i);
                                    }
                                    list.Remove(w);
                                }
                            }
                        }
                        // Without a ':' after it, or without a left operand, the whole statement
                        // is cleared and yields null.
                        if (list.Contains(tmp)) list.Clear();
                        break;
                    default:
                        break;
                }
            }
        }



        /// <summary>
        /// Splits a comma list into statements and evaluates each against curr, so "1, a + 2" gives
        /// two values. Empty text still yields one element, null, because Parser always returns at
        /// least one statement; this is why callers may take [0] without checking.
        /// </summary>
        public static object[] ParamValue(string content, object curr)
        {
            List<List<Tiken>> list = Parser(content);
            object[] vals = new object[list.Count];
            for (int i = 0; i < vals.Length; i++)
            {
                vals[i] = Run(list[i], curr);
            }
            return vals;
        }

        //Modulers for data List<Obj> with list's name
        public static object[] Params(string content, Objs data)
        {
            // Evaluates the first expression in content once per item of data, with each item as
            // the context, and returns the results in item order; expressions after a comma are
            // ignored.
            List<List<Tiken>> list = Parser(content);
            List<object> dataOut = new List<object>();
            for (int i = 0; i < data.Count; i++)
            {
                dataOut.Add(Run(list[0], data[i]));
            }
            return dataOut.ToArray();
        }
        /// <summary>
        /// Projects data into new Obj rows. Each comma-separated expression runs once per item in a
        /// row Obj that has its Inherit set to the source item. A one-token expression such as
        /// price stores its result under that token's text. Longer ones run only for their effects,
        /// so total = price * qty creates the total field on the row. Names lists each expression's
        /// first token text, in order.
        /// </summary>
        public static Objs ParamForObjs(string content, Objs data)
        {
            Objs objsout = new Objs();
            List<List<Tiken>> list = Parser(content);
            List<string> names = new List<string>();
            for (int i = 0; i < list.Count; i++)
            {
                List<Tiken> ls1 = list[i];
                if (ls1.Count == 1)
                {
                    names.Add(ls1[0].ToString());
                }
                else
                {
                    names.Add("");
                }
            }
            for (int i1 = 0; i1 < data.Count; i1++)
            {
                // The row keeps the source item's ID, and SetIDField is set before any value is
                // written.
                Obj ob = new Obj(data[i1].ID);
                ob.InheritGet = true;
                ob.InheritSet = false;
                ob.Inherit = data[i1];
                ob.SetIDField = true;
                //Add to object
                for (int i = 0; i < list.Count; i++)
                {
                    // An expression without a name still runs, so assignments inside it can add
                    // fields to the row.
                    if (names[i].Length > 0)
                    {
                        ob.Set(names[i], Run(list[i], ob));
                    }
                    else
                    {
                        Run(list[i], ob);
                    }
                }
                // After the expressions have run, Parent is cleared and InheritGet turned off, so
                // later reads no longer reach the source item.
                ob.Parent = null;
                ob.InheritGet = false;
                objsout.AddObj(ob);
            }
            // Names is rebuilt from the first token of every non-empty expression, including the
            // multi-token ones that stored nothing under a name.
            objsout.Names = new List<string>();
            for (int i = 0; i < list.Count; i++)
            {
                List<Tiken> ls1 = list[i];
                if (ls1.Count >= 1)
                {
                    objsout.Names.Add(ls1[0].ToString());
                }
            }
            return objsout;
        }
        /// <summary>
        /// Groups data by the key expressions in content, then evaluates each aggregate expression
        /// in groupExpresion once per group, with the group's member list (Childs) as the context.
        /// Each result is stored under a name made from the expression's first token. These names
        /// are appended to Names after the key names.
        /// </summary>
        public static Objs Group(string content, Objs data, string groupExpresion)
        {
            Objs objsout = Group(content, data);
            List<List<Tiken>> list1 = Parser(groupExpresion);
            List<string> names1 = new List<string>();
            for (int i = 0; i < list1.Count; i++)
            {
                //add name value
                List<Tiken> ls1 = list1[i];
                // Parentheses and both quote characters in the first token's text are replaced by
                // underscores, so each name is a single word.
                names1.Add(ls1[0].ToString().Replace('(','_').Replace(')','_').Replace('\'', '_').Replace('"', '_'));
            }
            // InheritSet is turned off on each group row before its aggregates are computed.
            for (int i1 = 0; i1 < objsout.Count; i1++)
            {
                Obj ob = objsout[i1];
                ob.InheritSet = false;
                //Updage to object
                for (int i = 0; i < list1.Count; i++)
                {
                    if (names1[i].Length > 0)
                    {
                        ob.Set(names1[i], Run(list1[i], ob.Childs));
                    }
                    else
                    {
                        Run(list1[i], ob.Childs);
                    }
                }
            }
            for (int i = 0; i < names1.Count; i++)
            {
                objsout.Names.Add(names1[i]);
            }
            return objsout;
        }
        //Group Object have same properties function!
        public static Objs Group(string content, Objs data)
        {
            // First projects each item as ParamForObjs does, except that Parent is not cleared,
            // then collects rows with equal key values into groups.
            Objs objsout = new Objs();
            List<List<Tiken>> list = Parser(content);
            List<string> names = new List<string>();
            for (int i = 0; i < list.Count; i++)
            {
                List<Tiken> ls1 = list[i];
                if (ls1.Count == 1)
                {
                    names.Add(ls1[0].ToString());
                }
                else
                {
                    names.Add("");
                }
            }
            for (int i1 = 0; i1 < data.Count; i1++)
            {
                Obj ob = new Obj(data[i1].ID);
                ob.InheritGet = true;
                ob.InheritSet = false;
                ob.Inherit = data[i1];
                ob.SetIDField = true;
                //Add to object
                for (int i = 0; i < list.Count; i++)
                {
                    if (names[i].Length > 0)
                    {
                        ob.Set(names[i], Run(list[i], ob));
                    }
                    else
                    {
                        Run(list[i], ob);
                    }
                }
                ob.InheritGet = false;
                objsout.AddObj(ob);
            }
            objsout.Names = new List<string>();
            for (int i = 0; i < list.Count; i++)
            {
                List<Tiken> ls1 = list[i];
                if (ls1.Count >= 1)
                {
                    objsout.Names.Add(ls1[0].ToString());
                }
            }

            //End add Properties

            //Group properashunt
            names = objsout.Names;
            // dic maps a key string to the group Obj; the groups come out in the dictionary's
            // enumeration order.
            Dictionary<string, Obj> dic = new Dictionary<string, Obj>();
            for (int i1 = 0; i1 < objsout.Count; i1++)
            {
                Obj ob = objsout[i1];
                // The key joins the values of all Names, each followed by |, with a missing value
                // written as null. For example, a row with a = 1 and b = x gets 1|x|, and a row
                // with a = 1 and no b gets 1|null|.
                string keyGCombine = "";
                for (int j = 0; j < names.Count; j++)
                {
                    object keyVCombine = ob.GetValue(names[j]);
                    if (keyVCombine != null)
                    {
                        keyGCombine += keyVCombine + "|";
                    }
                    else
                    {
                        keyGCombine += "null" + "|";
                    }
                }
                // A row whose key already has a group adds its Parent to that group's Childs.
                if (dic.ContainsKey(keyGCombine))
                {
                    dic[keyGCombine].Childs.Add(ob.Parent);
                }
                else
                {
                    //Init obj parent
                    Obj obp = ob.Copy();
                    // The first row with a new key is copied to become the group, and its Childs
                    // starts with that row's Parent.
                    dic.Add(keyGCombine, obp);
                    obp.Childs = new Objs();
                    obp.Childs.Add(ob.Parent);

                }
            }
            // The result holds only the group rows; Names keeps the projection names.
            objsout = new Objs();
            objsout.Names = names;
            foreach (KeyValuePair<string, Obj> objkv in dic)
            {
                objsout.Add(objkv.Value);
            }
            return objsout;
        }

        //Process params for Method!
        static object[] ChangeParamType(object[] param, ParameterInfo[] pa)
        {
            // Coerces evaluated arguments to the declared parameter types, in place. char[]
            // parameters receive the argument's ToString as characters, object parameters are left
            // as they are, and others go through Convert.ChangeType. Any exception, whether from a
            // failed conversion, a null argument or fewer arguments than parameters, leaves that
            // slot unchanged and moves on, so a mismatch only surfaces when the method is invoked.
            for (int i = 0; i < pa.Length; i++)
            {
                try
                {
                    if (pa[i].ParameterType.Equals(typeof(char[])))
                    {
                        param[i] = param[i].ToString().ToCharArray();
                    }
                    else if (!pa[i].ParameterType.Equals(typeof(object)))
                    {
                        {
                            object obj = param[i];
                            try
                            {
                                param[i] = Convert.ChangeType(obj, pa[i].ParameterType);
                            }
                            catch
                            {
                            }
                        }
                    }
                }
                catch { }
            }
            return param;
        }
        /// <summary>
        /// Follows the same chain logic as GetValue, but through GetValue1S and GetValue2S, where
        /// CLR method calls are not invoked: the method's return Type, found by name, is returned
        /// instead. Script-defined functions, templates and control statements still run.
        /// </summary>
        public static object GetValueS(object obj, Tiken ti)
        {
            if (ti.Childs != null)
            {

                object out1 = GetValue1S(obj, ti);
                for (int i = 0; out1 != null && i < ti.Childs.Count; i++)
                {
                    out1 = GetValue2S(out1, ti.Childs[i], obj);
                }
                return out1;
            }
            return GetValue1S(obj, ti);
        }
        /// <summary>
        /// Differs from GetValue1 in several cases. In the Name case there is no backslash prefix,
        /// @ reads only F.UserIO.Data, and parent is checked after F.Globle. Calls return a Type,
        /// parentheses have no arrow form, and a block's new Obj does not inherit from the context.
        /// </summary>
        static object GetValue1S(object obj, Tiken ti)
        {
            switch (ti.Type)
            {
                case TikenType.Number: return ti.Value;
                case TikenType.String: return F.Decode(ti.Text);
                case TikenType.String1: return ti.Text;
                case TikenType.Name:
                    string text = ti.Text;
                    if (text.Length == 0)
                    {
                        return null;
                    }
                    if (text == "this")
                    {
                        return obj;
                    }
                    else if (text == "ctr")
                    {
                        if (F.F11 != null && F.F11.Doc != null)
                        {
                            return F.F11.Doc.CuCtr;
                        }
                    }
                    if (F.Globle.ContainsKey(text)) return F.Globle.Dic[text];
                    // Here a global named parent hides the parent link, because F.Globle is
                    // checked first.
                    if (text == "parent")
                    {
                        if (obj is Obj)
                        {
                            return ((Obj)obj).Parent;
                        }
                        return obj;
                    }
                    char ki = text[0];
                    if (obj is Obj)
                    {
                        Obj curr = (Obj)obj;
                        if (ki == '.')
                        {
                            text = text.Substring(1);
                            return curr.GetValue(text);
                        }
                        else if (ki == '$')
                        {
                            text = text.Substring(1);
                            if (text.Length == 0)
                            {
                                return F.Local;
                            }
                            if (F.Local.ContainsKey(text))
                            {
                                return F.Local.Dic[text];
                            }
                            return null;
                        }
                        else if (ki == '@')
                        {
                            text = text.Substring(1);
                            if (text.Length == 0)
                            {
                                return F.UserIO.Data;
                            }
                            // Unlike GetValue1, an @ name absent from F.UserIO.Data gives null
                            // without consulting F.Local.
                            if (F.UserIO.Data.Key.ContainsKey(text))
                            {
                                return F.UserIO.Data.Key[text];
                            }
                            return null;
                        }
                        else if (ki == '#')
                        {
                            text = text.Substring(1);
                            if (text.Length == 0)
                            {
                                return F.Hash;
                            }
                            if (F.Hash.ContainsKey(text))
                            {
                                return F.Hash.Dic[text];
                            }
                            return null;
                        }
                        
                        object obj1 = curr.GetValue(text);
                        return obj1;
                    }
                    if (ki == '.')
                    {
                        text = text.Substring(1);
                    }
                    return GetPropertyValue(obj, text);
                case TikenType.Function:
                    if (ti.Body.Trim().Length > 0)
                    {
                        if (ti.Text.Length > 0 && obj is Obj)
                        {
                            //Lưa method vào Object
                            Obj Cu = (Obj)obj;
                            Cu.SetValue(ti.Text, ti);
                        }
                        return ti;
                    }
                    //Handing method!
                    string namef = ti.Text;
                    if (namef.Length == 0)
                    {
                        return null;
                    }
                    if (obj is Obj)
                    {
                        Obj Cur = (Obj)obj;
                        //CalL method
                        object obj1 = Cur.GetValue(namef);
                        if (obj1 == null)
                        {
                            // An unknown name is first looked up as a method of the Obj class
                            // itself, then through GetMethodFInfo among Cache.Methods and the
                            // public methods of F. The array passed to GetMethodInfo only has the
                            // length of the parameter text and plays no part in the match.
                            object omf = GetMethodInfo(Cur,namef, new object[ti.Param.Length]);
                            if (omf != null) return omf;
                            // The arguments are evaluated here, side effects included, even though
                            // the method itself is not called.
                            if (ti.Param.Length > 0)
                                return GetMethodFInfo(namef, ParamValue(ti.Param, obj));
                            return GetMethodFInfo(namef, new object[] { });
                        }
                        else if (obj1 is Tiken)
                        {
                            Tiken ti1 = (Tiken)obj1;
                            if (ti1.Type == TikenType.Function)
                            {
                                return RunFunction(ti1, ti, obj);
                            }
                            else if (ti1.Type == TikenType.Html)
                            {
                                //Nếu giá trị trả về là html thì format và trả về kêt quả
                                string ret = Template((List<Tiken>)ti1.Value, ParamValue(ti.Param, obj)[0]);
                                return ret;
                            }
                            else if (ti1.Type == TikenType.Themeplate)
                            {
                                //Nếu giá trị trả về là html thì format và trả về kêt quả
                                string ret = Template((List<Tiken>)ti1.Value, ParamValue(ti.Param, obj)[0]);
                                return ret;
                            }
                        }
                    }
                    else
                    {
                        // For other contexts, the return type of the first public method with that
                        // name on obj's runtime type is returned, whatever the argument count.
                        if (ti.Param.Length > 0)
                            return GetMethodInfo(obj, namef, ParamValue(ti.Param, obj));
                        return GetMethodInfo(obj, namef, new object[] { });
                    }
                    return ti.Value;
                case TikenType.Tron:
                    if (ti.Text.Length > 0)
                    {
                        List<Tiken> ls = Break(ToTiken(ti.Text))[0];
                        return Run(ls, obj);
                    }
                    break;
                case TikenType.Nhon:
                    if (ti.Text.Length > 0)
                    {
                        // The block runs in a fresh Obj with no inheritance, so names from the
                        // surrounding context are not visible inside it.
                        Obj ob = new Obj();
                        RunAll(ti.Text, (object)ob);
                        return ob;
                    }
                    return new Obj();

                case TikenType.Vuong:
                    if (ti.Text.Length > 0)
                    {
                        int index = ti.Text.IndexOf(':');
                        if (index > 0)
                        {
                            string name = ti.Text.Substring(0, index).Trim();
                            string body = ti.Text.Substring(index + 1).Trim();
                            Obj o = new Obj(name);
                            if (obj is Obj)
                            {
                                Obj current = (Obj)obj;
                                if (current._Childs == null) current.Childs = new Objs();
                                if (current.Childs.Key.ContainsKey(name))
                                {
                                    o = current.Childs.Key[name];
                                }
                                else
                                {
                                    o.Parent = current;
                                    current.Childs.Add(o);
                                    current.Childs.UpdateKey();
                                }
                                if (body.Length > 0)
                                {
                                    RunAll(body, (object)o);
                                }

                            }
                            return o;
                        }
                        else
                        {
                            LObj lsO = new LObj();
                            //Đổi sang obj    
                            lsO.AddRange(ParamValue(ti.Text, obj));
                            return lsO;
                        }
                    }
                    break;
                case TikenType.ArrayName:
                    if (ti.Text.Length > 0)
                    {
                        string namef2 = ti.Text;
                        if (namef2.Length == 0)
                        {
                            return null;
                        }
                        char kif2 = namef2[0];
                        if (kif2 == '.')
                        {
                            namef2 = namef2.Substring(1);
                        }
                        if (obj is Obj)
                        {
                            Obj curr = (Obj)obj;
                            object obj1 = curr.GetValue(namef2);
                            if (obj1 == null) break;
                            //Fix hander args in object or array!
                            if (ti.Param.Length > 0)
                                return GetItem(obj1, ParamValue(ti.Param, curr)[0]);
                            return obj1;
                        }
                        // A non-Obj context breaks out of the switch, so the token's own Value is
                        // returned.
                        break;
                    }
                    break;
                case TikenType.Themeplate:
                    return ti;
                case TikenType.Return:
                case TikenType.Print:
                    return ti;
                case TikenType.Syntax:
                    if (ti.Text == "this")
                    {
                        return obj;
                    }
                    else if (ti.Text == "parent" && obj is Obj)
                    {
                        return ((Obj)obj).Parent;
                    }
                    else if (ti.Text == "if")
                    {
                        return RunIf(ti, obj);
                    }
                    else if (ti.Text == "for")
                    {
                        return RunFor(ti, obj);
                    }
                    else if (ti.Text == "while")
                    {
                        return RunWhile(ti, obj);
                    }
                    else if (ti.Text == "switch")
                    {
                        return RunSwitch(ti, obj);
                    }
                    else if (ti.Text == "break" || ti.Text == "continous")
                    {
                        return ti;
                    }
                    break;
                case TikenType.Html:
                    {
                        if (obj != null && obj is Obj && ti.Value != null)
                        {
                            ((Obj)obj).SetValue(ti.Name.ToString(), ti);
                        }
                        return ti;
                    }
            }
            return ti.Value;

        }
        /// <summary>
        /// The chained-step counterpart for GetValueS: filtering, template rendering and indexing
        /// behave as in GetValue2, but a method step yields a return Type.
        /// </summary>
        static object GetValue2S(object obj, Tiken ti, object objcha)
        {
            switch (ti.Type)
            {
                case TikenType.Tron:
                    {
                        if (obj is Obj)
                        {
                            Obj curr = (Obj)obj;
                            //DO Task query
                            if (ti.Text.Length > 0)
                            {
                                return curr.Childs.Filter(ti.Text);
                            }
                            return curr.Childs;
                        }
                        else if (obj is Tiken)
                        {
                            Tiken tit = (Tiken)obj;
                            if (tit.Type == TikenType.Themeplate)
                            {
                                if (ti.Text.Length > 0)
                                    return Template((List<Tiken>)tit.Value, ParamValue(ti.Text, objcha)[0]);
                                return Template((List<Tiken>)tit.Value, null);
                            }
                        }
                    }
                    break;
                case TikenType.Vuong:
                    //Get Idex value or name value
                    return GetItem(obj, ParamValue(ti.Text, obj)[0]);
                case TikenType.Function:
                    string namef = ti.Text;
                    if (namef.Length == 0)
                    {
                        return null;
                    }
                    char kif = namef[0];
                    if (kif == '.')
                    {
                        namef = namef.Substring(1);
                    }
                    // A chained call also resolves to a return Type found on obj's runtime type;
                    // the arguments are evaluated in objcha first.
                    if (ti.Param.Length > 0)
                    {
                        object[] para = ParamValue(ti.Param, objcha);
                        return GetMethodInfo(obj, namef, para);
                    }
                    return GetMethodInfo(obj, namef, new object[] { });
                default:
                    return GetValue1S(obj, ti);
            }
            return null;
        }

        /// <summary>
        /// Return-type lookup for helper calls. A Cache.Methods entry is checked first and gives
        /// its return type only when the argument count matches. $ with one argument actually runs
        /// FilterTree over the document and returns the matches. Otherwise the first public method
        /// of F with that name and argument count supplies the return type, and no match gives
        /// null.
        /// </summary>
        static object GetMethodFInfo(string name,object[] para)
        {
            if(Cache.Methods.ContainsKey(name))
            {
                MethodInfo mi = Cache.Methods[name];
                ParameterInfo[] pas = mi.GetParameters();
                if (para.Length == pas.Length)
                {
                    return mi.ReturnType;
                }
                return null;
            }
            // $ with any other argument count gives null.
            if(name=="$")
            {
                if(para.Length==1)
                {
                    Objs li = FilterTree(para[0].ToString(), F.F11.Doc.dom.Childs);
                    return li;
                }
                return null;
            }
            Type t;
            {
                t = typeof(F);
                foreach (MethodInfo m in t.GetMethods())
                {
                    if (m.Name == name)
                    {
                        ParameterInfo[] pas = m.GetParameters();
                        if (para.Length == pas.Length)
                        {
                            return m.ReturnType;
                        }
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Gives the return type of the first public method named name on obj's runtime type,
        /// ignoring para and overloads; a null obj, an exception or no match gives null.
        /// </summary>
        static object GetMethodInfo(object obj, string name,object[] para)
        {
            if (obj == null) { return null; }
            try
            {
                Type type = obj.GetType();
                foreach (MethodInfo m in type.GetMethods())
                {
                    if (m.Name == name)
                    {
                        return m.ReturnType;
                    }
                }
            }
            catch { }
            return null;
        }
        /// <summary>
        /// Implements $ and $$ over the children of F.F11.Doc.dom, where para[0] is a filter
        /// expression that FilterTree runs on every node. $(filter) returns the first match.
        /// $(filter, obj) updates the first match from obj, and $(filter, text) runs text as script
        /// with the first match as context. Any other argument count, or no match, gives null.
        /// </summary>
        static object DoMethodDola(string name,object[] para)
        {
            if (name == "$")
            {
                // The filter runs before the argument count is checked, so para must hold at least
                // one element.
                Objs li = FilterTree(para[0].ToString(), F.F11.Doc.dom.Childs);
                if (para.Length == 1)
                {                
                    if (li.Count > 0) return li[0];
                    return null;
                }
                else if (para.Length == 2)
                {
                    if (para[1] is Obj)
                    {
                        Obj ob = (Obj)para[1];
                        if (li.Count > 0)
                        {
                            li[0].Update(ob);
                            return li[0];
                        }
                    }
                    else
                    {
                        if (li.Count > 0)
                        {
                            return Run(Parser(para[1].ToString())[0],li[0]);
                        }
                        
                    }
                    return null;
                }

                return null;
            }
            else if(name=="$$")
            {
                // $$(filter) returns every match. $$(filter, value) first passes value through
                // F.GetObj and, if the result is an Obj, updates every match from it and returns
                // the matches.
                Objs li = FilterTree(para[0].ToString(), F.F11.Doc.dom.Childs);
                if (para.Length == 1)
                {
                    return li;
                }
                else if (para.Length == 2)
                {
                    para[1] = F.GetObj(para[1]);
                    if (para[1] is Obj)
                    {
                        Obj ob = (Obj)para[1];
                        foreach(Obj o in li)
                        {
                            o.Update(ob);
                        }
                        return li;
                    }
                    
                }
                return null;
            }
            return null;
        }
        /// <summary>
        /// Returns all public methods of t with that exact name, in the order GetMethods reports
        /// them.
        /// </summary>
        static MethodInfo[] GetMethods(Type t, string name)
        {
            List<MethodInfo> list = new List<MethodInfo>();
            foreach(MethodInfo mi in t.GetMethods())
            {
                if(mi.Name==name)
                {
                    list.Add(mi);
                }
            }
            return list.ToArray();
        }
        /// <summary>
        /// Chooses an overload by name and argument count. A single candidate is returned directly.
        /// With several, the first whose first parameter type equals the first argument's runtime
        /// type wins, then the first whose first parameter is object. For overloads M(int) and
        /// M(object), 3 picks M(int) and "a" picks M(object). No candidate, or several with no
        /// arguments or a null first argument, gives null.
        /// </summary>
        static MethodInfo FindMethod(Type t,string name,object[] paras)
        {
            List<MethodInfo> list = new List<MethodInfo>();
            foreach (MethodInfo mi in t.GetMethods())
            {
                if (mi.Name == name &&mi.GetParameters().Length==paras.Length)
                {
                    list.Add(mi);
                }
            }
            if (list.Count == 0)
            {
                return null;
            }
            else if (list.Count == 1)
            {
                return list[0];
            }
            else
            {
                // Matching uses exact type equality, so a long argument does not select an int
                // parameter.
                if(paras.Length>0 && paras[0]!=null)
                {
                    Type t2=paras[0].GetType();
                    for(int i=0;i<list.Count;i++)
                    {
                        if(list[i].GetParameters()[0].ParameterType==t2)
                        {
                            return list[i];
                        }
                    }
                    for(int i=0;i<list.Count;i++)
                    {
                        if(list[i].GetParameters()[0].ParameterType==typeof(object))
                        {
                            return list[i];
                        }
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Calls a static helper on F for a Function token, with $ and $$ going to DoMethodDola.
        /// ti.Value equal to the empty string means no method has been resolved yet. FindMethod
        /// then picks one from the evaluated arguments, the MethodInfo is cached in ti.Value, and
        /// it is invoked after ChangeParamType coercion.
        /// </summary>
        static object HandMethodF(Tiken ti,object obj, string namef)
        {
            if (namef == "$" || namef=="$$")
            {
                return DoMethodDola(namef, ParamValue(ti.Param, obj));
            }
            // Once a MethodInfo is cached, later calls through the same token reuse it without
            // overload resolution, whatever the argument types are then; a name that resolves to
            // nothing returns null and leaves the cache empty.
            if (ti.Value.Equals(""))
            {
                Type t;
                if (ti.Param.Length > 0)
                {
                    object[] para = ParamValue(ti.Param, obj);
                    t = typeof(F);
                    MethodInfo mi = FindMethod(t, namef, para);
                    if (mi == null) return null;
                    ti.Value = mi;
                    ParameterInfo[] pa = mi.GetParameters();
                    para = ChangeParamType(para, pa);
                    return mi.Invoke(null, para);
                }
                t = typeof(F);
                MethodInfo mi1 = FindMethod(t, namef,new object[] { });
                if (mi1 == null) return null;
                ti.Value = mi1;
                return mi1.Invoke(null, new object[] { });
            }
            else if(ti.Value is MethodInfo)
            {
                // The cached method is invoked with freshly evaluated arguments, coerced to its
                // parameter types.
                MethodInfo mi = (MethodInfo)ti.Value;
                object[] para = ParamValue(ti.Param, obj);
                ParameterInfo[] pa = mi.GetParameters();
                para = ChangeParamType(para, pa);
                return mi.Invoke(null, para);
            }
            return null;
        }
        /// <summary>
        /// Uses the same resolve, cache and invoke scheme for a method on obj: an instance method,
        /// or a static one when obj is itself a Type. Arguments are evaluated in objcha, the outer
        /// context, while the method runs on obj.
        /// </summary>
        static object HandMethod(Tiken ti, object obj, string namef,object objcha)
        {
            if (ti.Value.Equals(""))
            {
                Type t;
                if (ti.Param.Length > 0)
                {
                    
                    object[] para = ParamValue(ti.Param, objcha);
                    // For a Type, the method is searched on that type rather than on System.Type,
                    // and Invoke receives the Type object as its target.
                    t = obj is Type ? (Type)obj : obj.GetType();
                    MethodInfo mi = FindMethod(t, namef, para);
                    if (mi == null) return null;
                    ti.Value = mi;
                    ParameterInfo[] pa = mi.GetParameters();
                    para = ChangeParamType(para, pa);
                    
                    return mi.Invoke(obj, para);
                }
                t = obj is Type ? (Type)obj : obj.GetType();
                MethodInfo mi1 = FindMethod(t, namef, new object[] { });
                if (mi1 == null) return null;
                ti.Value = mi1;
                return mi1.Invoke(obj, new object[] { });
            }
            else if (ti.Value is MethodInfo)
            {
                MethodInfo mi = (MethodInfo)ti.Value;
                object[] para = ParamValue(ti.Param, objcha);
                ParameterInfo[] pa = mi.GetParameters();
                para = ChangeParamType(para, pa);
                return mi.Invoke(obj, para);
            }
            return null;
        }
        /// <summary>
        /// Invokes the first method named name whose parameter count matches. With arguments, the
        /// first parameter must be object or exactly the first argument's runtime type, and the
        /// arguments are coerced with ChangeParamType. Every exception, including those thrown by
        /// the invoked method, yields null.
        /// </summary>
        static object DoMethod(object obj, string name, object[] para)
        {
            if (obj == null)
            {
                return null;
            }
            try
            {
                Type type = obj is Type ? (Type)obj : obj.GetType();
                MethodInfo[] ms = GetMethods(type, name);
                // With no arguments, the first parameterless overload is invoked directly, without
                // coercion.
                if(para.Length==0)
                foreach (MethodInfo mi in ms)
                {
                    ParameterInfo[] pa = mi.GetParameters();
                    if (para.Length == pa.Length)
                    {
                            return mi.Invoke(obj, para);
                    }
                }
                else
                foreach (MethodInfo mi in ms)
                {
                    ParameterInfo[] pa = mi.GetParameters();
                    if (para.Length == pa.Length)
                    {
                        if(pa[0].ParameterType==typeof(object) || para[0].GetType().Equals(pa[0].ParameterType))
                        {
                            para = ChangeParamType(para, pa);
                            return mi.Invoke(obj, para);
                        }
                        
                    }
                }
            }
            catch
            {
            }
            return null;
        }


        //Process for template String
        public static string Template(string content, object curr)
        {
            // Renders content by splitting it with ToTemplate into literal text and ${...} parts,
            // then running each expression against curr and appending its ToString. For example,
            // "Hi ${user}" with user set to "guest" gives "Hi guest".
            StringBuilder builder = new StringBuilder();
            Tiken resi = ToTemplate(content);
            foreach (Tiken ti in resi.Childs)
            {
                if (ti.Type == TikenType.Expression)
                {
                    object o = Run(ti.Childs, curr);
                    if (o != null)
                    {
                        string s = o.ToString();
                        // A null result adds nothing, and a result that itself contains ${ is
                        // rendered again against curr before it is appended.
                        if (s.IndexOf("${") >= 0)
                        {
                            s = Template(s, curr);
                        }
                        builder.Append(s);
                    }

                }
                else
                {
                    builder.Append(ti.Text);
                }
            }
            return builder.ToString();
        }
        /// <summary>
        /// Copies an Objs or any other enumerable into a List&lt;object&gt;; anything else,
        /// including null, gives an empty list.
        /// </summary>
        public static List<object> ToList(object listObj)
        {
            List<object> objs = new List<object>();
            if (listObj is Objs)
            {
                Objs objsk = (Objs)listObj;
                objs.AddRange(objsk.ToArray());
                return objs;
            }
            else if (listObj is System.Collections.IEnumerable)
            {
                System.Collections.IEnumerator it = ((System.Collections.IEnumerable)listObj).GetEnumerator();
                while (it.MoveNext())
                {
                    objs.Add(it.Current);
                }
            }
            return objs;

        }
        /// <summary>
        /// Renders the template once per element of list and concatenates the results, with each
        /// element as the context of its own pass.
        /// </summary>
        public static string TemplateList(string content, object list)
        {
            StringBuilder builder = new StringBuilder();
            // @{ is accepted as a synonym for ${ by replacing it before the split.
            Tiken resi = ToTemplate(content.Replace("@{","${"));

            if (list is Objs)
            {
                foreach (Obj o in (Objs)list)
                {
                    foreach (Tiken ti in resi.Childs)
                    {
                        
                        if (ti.Type == TikenType.Expression)
                        {
                            // For Objs, results go through Convert.ToString, so a null result
                            // renders as an empty string.
                            string s = Convert.ToString(Run(ti.Childs, o));
                            if (s.IndexOf("${") >= 0)
                            {
                                s = Template(s, o);
                            }
                            builder.Append(s);
                            
                        }
                        else
                        {
                            builder.Append(ti.Text);
                        }
                    }
                }
            }
            else
            {
                // Any other list is cast to IEnumerable, and null results are skipped.
                System.Collections.IEnumerator it = ((System.Collections.IEnumerable)list).GetEnumerator();
                while (it.MoveNext())
                {
                    object o = it.Current;
                    foreach (Tiken ti in resi.Childs)
                    {
                        if (ti.Type == TikenType.Expression)
                        {
                            object obj=Run(ti.Childs, o);
                            
                            if (obj != null)
                            {
                                string s = obj.ToString();
                                if (s.IndexOf("${") >= 0)
                                {
                                    s = Template(s, o);
                                }
                                builder.Append(s);
                            }
                            
                        }
                        else
                        {
                            builder.Append(ti.Text);
                        }
                    }
                }
            }
            return builder.ToString();
        }
        /// <summary>
        /// Renders parts that are already split, such as those stored in Value by Themeplate and
        /// Html tokens, with the same rules as the string overload.
        /// </summary>
        public static string Template(List<Tiken> list, object curr)
        {
            StringBuilder builder = new StringBuilder();
            foreach (Tiken ti in list)
            {
                if (ti.Type == TikenType.Expression)
                {
                    object o = Run(ti.Childs, curr);
                    if (o != null)
                    {
                        string s = o.ToString();
                        if (s.IndexOf("${") >= 0)
                        {
                            s = Template(s, curr);
                        }
                        builder.Append(s);
                    }

                }
                else
                {
                    builder.Append(ti.Text);
                }
            }
            return builder.ToString();
        }
        /// <summary>
        /// Splits content at each ${...} into alternating literal and Expression tokens; an
        /// Expression's Childs is the first parsed statement of its text. A final literal with the
        /// remaining text is always added, even when empty. For example, "Hi ${name}!" gives "Hi ",
        /// name and "!".
        /// </summary>
        private static Tiken ToTemplate(string content)
        {
            Tiken tiout = new Tiken();
            tiout.Childs = new List<Tiken>();
            int k = 0;
            for (int i = 0; i < content.Length; i++)
            {
                char ki = content[i];
                if (ki == '$')
                {

                    // A $ as the last character ends the scan, and the tail literal then keeps it.
                    if (i + 2 > content.Length)
                    {
                        break;
                    }
                    if (content[i + 1] == '{')
                    {
                        i++;
                        int d = F1.FindEndBraceIndex(content, i + 1);
                        if (d > 0)
                        {
                            Tiken text = new Tiken();
                            // i already points at the brace, so the literal runs from k to just
                            // before the $, which is i - 1 - k characters. In "Hi ${name}!", i is
                            // 4 and k is 0, so the literal is the 3 characters "Hi ".
                            text.Text = content.Substring(k, i - 1 - k);
                            tiout.Childs.Add(text);

                            // The expression text lies strictly between the braces: with the brace
                            // at 4 and d at 9, that is the 4 characters of name.
                            tiout.Childs.Add(new Tiken
                            {
                                Text = content.Substring(i + 1, d - i - 1),
                                Type = TikenType.Expression,
                                Childs = Break(ToTiken(content.Substring(i + 1, d - i - 1)))[0]
                            });
                            // k moves past the closing brace. A ${ without a closing brace leaves
                            // k unchanged, so that text stays in the literal.
                            k = d + 1;
                        }
                    }
                }
            }
            Tiken tes = new Tiken();
            tes.Text = content.Substring(k);
            tiout.Childs.Add(tes);
            return tiout;
        }
        /// <summary>
        /// Tất cả các hàm 
        /// </summary>
        /// <param name="o"></param>
        /// <returns></returns>

        public static List<string> ReflectAll(object o)
        {
            // Lists the members a value offers as sorted strings: methods as Name(param,...) and
            // properties by name. An ObjIO gives the full list from ReflectAllObjFull, an Obj
            // gives its field names, and null gives null.
            if(o==null)
            {
                return null;
            }
            if(o is ObjIO)
            {
                return ReflectAllObjFull(o);
            }
            else if(o is Obj)
            {
                return ReflectObj(o);
            }
            // A Type value is inspected as the type it stands for, not as System.Type.
            Type t = o.GetType();
            if (o is Type)
            {
                t = (Type)o;
            }
            // Only public methods declared on the type itself are listed; inherited ones are left
            // out.
            var infos = t.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public);
            List<string> removeOverridden = new List<string>();
            foreach (var info in infos)
            {
                string s = info.Name;
                string p = "";
                foreach (var item in info.GetParameters())
                {
                    p += item.Name + ",";
                }
                s += "(" + p.TrimEnd(',') + ")";
                // Names containing an underscore, such as get_Count or op_Equality, are skipped,
                // and overloads whose parameter names are identical produce a single entry. For
                // example, Foo(int a, string b) is listed as Foo(a,b).
                if (!removeOverridden.Contains(s) && s.IndexOf('_')==-1)
                {                    
                    removeOverridden.Add(s);
                }
            }
            // Properties are added without the duplicate check, then everything is sorted
            // together.
            PropertyInfo[] infoq = t.GetProperties();
            foreach (var info in infoq)
            {
                removeOverridden.Add(info.Name);
            }
            removeOverridden.Sort();
            return removeOverridden;
        }
        /// <summary>
        /// Builds the member list for an ObjIO: public instance methods including inherited ones,
        /// then properties, then the Obj's field names.
        /// </summary>
        public static List<string> ReflectAllObjFull(object o)
        {
            if (o == null)
            {
                return null;
            }
            var infos = o.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public);
            List<string> removeOverridden = new List<string>();
            foreach (var info in infos)
            {
                string s = info.Name;
                string p = "";
                foreach (var item in info.GetParameters())
                {
                    p += item.Name + ",";
                }
                s += "(" + p.TrimEnd(',') + ")";
                if (s.IndexOf('_') == -1)
                {
                    removeOverridden.Add(s);
                }
            }
            PropertyInfo[] infoq = o.GetType().GetProperties();
            foreach (var info in infoq)
            {
                removeOverridden.Add(info.Name);
            }
            {
                //Add local filed!                
                    Obj oj = (Obj)o;
                    // The value is cast to Obj to read its Field keys.
                    foreach (string a in oj.Field.Keys)
                    {
                        removeOverridden.Add(a);
                    }
                // The first GetType(), GetHashCode() and Equals(obj) entries are removed before
                // sorting; ToString() stays in the list.
                removeOverridden.Remove("GetType()");
                removeOverridden.Remove("GetHashCode()");
                removeOverridden.Remove("Equals(obj)");
            }
            removeOverridden.Sort();
            return removeOverridden;
        }
        /// <summary>
        /// Returns the sorted field names of an Obj, or null for null.
        /// </summary>
        public static List<string> ReflectObj(object o)
        {
            if (o == null)
            {
                return null;
            }
            List<string> removeOverridden = new List<string>();
            {
                //Add local filed!                
                Obj oj = (Obj)o;
                foreach (string a in oj.Field.Keys)
                {
                    removeOverridden.Add(a);
                }
            }
            removeOverridden.Sort();
            return removeOverridden;
        }
        /// <summary>
        /// Runs the first statement of command on each Obj in list, with each as its own context,
        /// and returns the same list.
        /// </summary>
        public static Objs Foreach(Objs list, string command)
        {
            List<Tiken> cmd = Parser(command)[0];
            foreach (Obj obj in list)
            {
                Run(cmd, obj);
            }
            return list;
        }
        /// <summary>
        /// Runs the statement on each Obj the same way and collects each result, in order, into a
        /// List&lt;object&gt;.
        /// </summary>
        static object RunForeachObjs(List<Tiken> cmd, Objs objs)
        {
            List<object> list = new List<object>();
            foreach (Obj obj in objs)
            {
                list.Add(Run(cmd, obj));
            }
            return list;
        }



        /// <summary>
        /// Evaluates the condition in Param and runs one branch. null, false, the int 0 and the
        /// empty string choose Parts[1] when it exists, or nothing; anything else chooses Parts[0].
        /// The test uses Equals against these boxed values, so 0.0 or a long zero takes Parts[0].
        /// </summary>
        static object RunIf(Tiken ti, object curr)
        {
            if (ti.Param.Length > 0)
            {
                object o = Run(Parser(ti.Param)[0], curr);
                if (o == null || o.Equals(false) || o.Equals(0) || o.Equals(""))
                {
                    if (ti.Parts.Count == 2)
                    {
                        // A braced branch runs as statements through RunAllReturn, so a return
                        // inside it passes out as the Return token; any other token, such as the
                        // nested if of an else if, is evaluated with GetValue.
                        if (ti.Parts[1].Type == TikenType.Nhon)
                        {
                            return RunAllReturn(Parser(ti.Parts[1].Text), curr);
                        }
                        else
                        {
                            return GetValue(curr, ti.Parts[1]);
                        }
                    }
                }
                else
                {
                    if (ti.Parts[0].Type == TikenType.Nhon)
                    {
                        return RunAllReturn(Parser(ti.Parts[0].Text), curr);
                    }
                    else
                    {
                        return GetValue(curr, ti.Parts[0]);
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Runs the body repeatedly while the condition evaluates to exactly true. Statements run
        /// directly in curr, so loop variables are ordinary fields of the context.
        /// </summary>
        static object RunWhile(Tiken ti, object curr)
        {
            if (ti.Param.Length > 0)
            {
                List<Tiken> cmd = Parser(ti.Param)[0];
                // The condition and body are parsed again on each call of RunWhile, and the body
                // is reused for every iteration without cloning.
                ti.BodyC = Parser(ti.Body.Trim());
                object o = Run(cmd, curr);
                while (o != null && o.Equals(true))
                {
                    foreach (List<Tiken> cm in ti.BodyC)
                    {
                        object oq=Run(cm, curr);
                        // Only a result token whose Type1 is Break ends the loop. Other tokens,
                        // including Return, do not, and RunWhile always returns null.
                        if(oq is Tiken)
                        {
                            Tiken li = (Tiken)oq;
                            if(li.Type1==TikenType.Break)
                            {
                                return null;
                            }
                        }
                    }
                    o = Run(cmd, curr);
                }
            }
            return null;
        }
        /// <summary>
        /// Evaluates Param and picks the case list whose key equals the value, falling back to the
        /// default: entry. That list is split into statements, which run in curr. No match and no
        /// default give null.
        /// </summary>
        static object RunSwitch(Tiken ti, object curr)
        {
            List<Tiken> param = Parser(ti.Param)[0];
            object val = Run(param, curr);
            Dictionary<object, List<Tiken>> body = (Dictionary<object, List<Tiken>>)ti.Value;
            List<Tiken> value = null;
            {
                // Keys are boxed values compared with Equals, so a number case matches only a
                // value of the same numeric type.
                if (val!=null && body.ContainsKey(val))
                {
                    value = body[val];
                }
                else if (body.ContainsKey("default:"))
                {
                    value = body["default:"];
                }
            }
            //Excute return here!
            List<List<Tiken>> valuec = value == null ? new List<List<Tiken>>() : Break(value);
            // A Return-flagged result is handed back as the token itself, so an enclosing function
            // still sees the return, while a Break-flagged one gives its Value.
            foreach (List<Tiken> list in valuec)
            {
                object item = Run(list, curr);
                if (item is Tiken)
                {
                    Tiken list1 = (Tiken)item;
                    if (list1.Type1 == TikenType.Return || list1.Type1 == TikenType.Break)
                    {
                        object o = list1.Type1 == TikenType.Return ? list1 : list1.Value;
                        return o;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Builds the case table for RunSwitch. Each case value : label is evaluated with no
        /// context, so literals and F.Globle names work, and is mapped to a token list. Consecutive
        /// labels share one list, so case 1: case 2: x maps both values to x. A label without its
        /// colon makes the whole table null, and a repeated case value makes Dictionary.Add throw.
        /// </summary>
        static Dictionary<object, List<Tiken>> SwicthBody(string content)
        {
            List<Tiken> list = ToTiken(content.Trim());
            Dictionary<object, List<Tiken>> dic = new Dictionary<object, List<Tiken>>();
            for (int i = 0; i < list.Count; i++)
            {
                Tiken ti = list[i];
                if (ti.Type != TikenType.Space && ti.Type != TikenType.NewLine)
                {
                    //check open case
                    if (ti.Type == TikenType.Syntax && ti.Text == "case")
                    {

                        // kk is created once per run of labels, so every label in the run is added
                        // with the same list object.
                        List<Tiken> kk = new List<Tiken>();
                        while (ti.Type == TikenType.Syntax && ti.Text == "case")
                        {
                            Tiken tk = list[i + 1];
                            if (tk.Type == TikenType.Space)
                            {
                                i++;
                            }
                            tk = list[i + 1];
                            i++;
                            Tiken tk1 = list[i + 1];
                            if (tk1.Type == TikenType.Space)
                            {
                                i++;
                            }
                            tk1 = list[i + 1];
                            // Only one Space token may sit between the value and the colon;
                            // anything else aborts the table.
                            if (tk1.Type == TikenType.Token && tk1.Text == ":")
                            {
                                i++;
                            }
                            else
                            {
                                return null;
                            }
                            i++;
                            // The label value is evaluated with a null context, so a name neither
                            // in F.Globle nor a literal gives no usable key.
                            dic.Add(Fi.GetValue(null, tk), kk);
                            if (list[i].Type == TikenType.Space || list[i].Type == TikenType.NewLine)
                            {
                                i++;
                            }
                            ti = list[i];
                        }
                        // The case body gathers tokens until a Break-flagged token or the next
                        // case or default, none of which are included.
                        while (i < list.Count && list[i].Type1 != TikenType.Break && (list[i].Type != TikenType.Syntax || (list[i].Text != "case" && list[i].Text != "default")))
                        {
                            kk.Add(list[i]);
                            i++;
                        }
                        // i is stepped back one token, so the outer loop's increment lands on the
                        // token that ended the list.
                        i--;
                    }
                    // default: collects the following tokens up to and including the first
                    // Break-flagged token, or to the end of the body.
                    if (ti.Type == TikenType.Syntax && ti.Text == "default")
                    {
                        List<Tiken> kk = new List<Tiken>();
                        Tiken tk = list[i + 1];
                        if (tk.Type == TikenType.Space)
                        {
                            i++;
                        }
                        tk = list[i + 1];
                        if (tk.Type == TikenType.Token && tk.Text == ":")
                        {
                            i++;
                        }
                        else
                        {
                            return null;
                        }
                        while (i + 1 < list.Count && list[i].Type1 != TikenType.Break)
                        {
                            i++;
                            kk.Add(list[i]);
                        }
                        dic.Add("default:", kk);
                    }
                }
            }

            return dic;
        }

        /// <summary>
        /// Joins the Text of the tokens and, depth first, of their Childs, giving back a chain such
        /// as a with children .b and .c as a.b.c.
        /// </summary>
        public static string ToS(List<Tiken> list)
        {
            string s = "";
            foreach (Tiken ti in list)
            {
                s += ti.Text;
                if (ti.Childs != null)
                {
                    s += ToS(ti.Childs);
                }
            }
            return s;
        }

        /// <summary>
        /// Returns a new list without Space tokens, so Run's insertions and removals never change
        /// the caller's statement list; NewLine tokens are kept.
        /// </summary>
        static List<Tiken> RemoveSpace(List<Tiken> list)
        {
            List<Tiken> outi = new List<Tiken>();
            foreach (Tiken ti in list)
            {
                if (ti.Type != TikenType.Space)
                {
                    outi.Add(ti);
                }
            }
            return outi;
        }
        /// <summary>
        /// Copies each statement list, calling Tiken.Clone on every token. Function and loop bodies
        /// are run from these copies rather than from BodyC, because Merger changes tokens such as
        /// return in place.
        /// </summary>
        static List<List<Tiken>> Clone(List<List<Tiken>> list)
        {
            List<List<Tiken>> outi = new List<List<Tiken>>();
            foreach (List<Tiken> li1 in list)
            {
                var ti1 = new List<Tiken>();
                foreach (Tiken ty in li1)
                {
                    ti1.Add(ty.Clone());
                }
                outi.Add(ti1);
            }
            return outi;
        }
        /// <summary>
        /// Handles for (x in items). " in " becomes a space, so Break splits the text into the two
        /// statements x and items; any other shape, such as three C-style clauses, runs nothing.
        /// The result is always null.
        /// </summary>
        static object RunFor(Tiken ti, object curr)
        {
            if (ti.Param.Length > 0)
            {
                List<List<Tiken>> list = Parser(ti.Param.Replace(" in ", " "));
                ti.BodyC = Parser(ti.Body.Trim());
                // The collection is the first token, with its chain, of the second statement; a
                // null collection ends the loop at once.
                if (list.Count == 2)
                {
                    object obj = GetValue(curr, list[1][0]);
                    if (obj == null) return null;
                    string name = list[0][0].Text;
                    // The loop variable lives in a new Obj whose Inherit and Parent are curr and
                    // whose InheritGet is on; each element is assigned to it by name before the
                    // cloned body runs.
                    Obj o = new Obj();
                    o.InheritGet = true;
                    if (curr is Obj)
                    {
                        o.Inherit = o.Parent = (Obj)curr;
                    }
                    if (obj is Objs)
                    {
                        Objs objs = (Objs)obj;
                        foreach (Obj obj1 in objs)
                        {
                            o.SetValue(name, obj1);
                            // A Break-flagged result from any statement ends the whole loop;
                            // Return tokens are ignored.
                            foreach (List<Tiken> cmd in Clone(ti.BodyC))
                            {
                                object o1 = Run(cmd, o);
                                if (o1 is Tiken)
                                {
                                    Tiken li1 = (Tiken)o1;
                                    if (li1.Type1 == TikenType.Break)
                                    {
                                        return null;
                                    }
                                }
                            }
                        }
                    }
                    else if (obj is ListDic)
                    {
                        // ListDic and both dictionary types yield their values, not their keys.
                        ListDic dic = (ListDic)obj;
                        foreach (KeyValuePair<string, object> kv in dic.Dic)
                        {
                            o.SetValue(name, kv.Value);
                            foreach (List<Tiken> cmd in Clone(ti.BodyC))
                            {
                                object o1 = Run(cmd, o);
                                if (o1 is Tiken)
                                {
                                    Tiken li1 = (Tiken)o1;
                                    if (li1.Type1 == TikenType.Break)
                                    {
                                        return null;
                                    }
                                }
                            }
                        }
                    }
                    else if (obj is Dictionary<string, string>)
                    {
                        Dictionary<string, string> dic = (Dictionary<string, string>)obj;
                        foreach (KeyValuePair<string, string> kv in dic)
                        {
                            o.SetValue(name, kv.Value);
                            foreach (List<Tiken> cmd in Clone(ti.BodyC))
                            {
                                object o1 = Run(cmd, o);
                                if (o1 is Tiken)
                                {
                                    Tiken li1 = (Tiken)o1;
                                    if (li1.Type1 == TikenType.Break)
                                    {
                                        return null;
                                    }
                                }
                            }
                        }
                    }
                    else if (obj is Dictionary<string, object>)
                    {
                        Dictionary<string, object> dic = (Dictionary<string, object>)obj;
                        foreach (KeyValuePair<string, object> kv in dic)
                        {
                            o.SetValue(name, kv.Value);
                            foreach (List<Tiken> cmd in Clone(ti.BodyC))
                            {
                                object o1 = Run(cmd, o);
                                if (o1 is Tiken)
                                {
                                    Tiken li1 = (Tiken)o1;
                                    if (li1.Type1 == TikenType.Break)
                                    {
                                        return null;
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Any other value is cast to IEnumerable and its elements bound one by
                        // one.
                        System.Collections.IEnumerator it = ((System.Collections.IEnumerable)obj).GetEnumerator();
                        while (it.MoveNext())
                        {
                            o.SetValue(name, it.Current);
                            foreach (List<Tiken> cmd in Clone(ti.BodyC))
                            {
                                object o1 = Run(cmd, o);
                                if (o1 is Tiken)
                                {
                                    Tiken li1 = (Tiken)o1;
                                    if (li1.Type1 == TikenType.Break)
                                    {
                                        return null;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Calls a script function. Arguments are evaluated in the caller's context, a new scope
        /// Obj is linked to curr through Inherit, and each Name in fn.ParamC is bound to the next
        /// argument. The cloned body runs in that scope, and a Return token gives its Value while
        /// anything else gives null.
        /// </summary>
        static object RunFunction(Tiken fn, Tiken ti, object curr)
        {
            // With f(a, b) defined as f(x){...}, x receives a's value and b is ignored; a
            // parameter without a matching argument is left unset.
            object[] p = ti.Param.Length > 0 ? ParamValue(ti.Param, curr) : new object[] { };
            Obj o = new Obj();
            o.InheritGet = true;
            if (curr is Obj)
            {
                o.Inherit = (Obj)curr;
            }
            int i = 0;
            foreach (Tiken t in fn.ParamC)
            {
                if (t.Type == TikenType.Name && i < p.Length)
                {
                    o.SetValue(t.Text, p[i]);
                    i++;
                }
            }
            // Unbound names resolve through curr, the calling context, not through the object the
            // function was stored in.
            object obj = RunAllReturn(Clone(fn.BodyC), o);
            if (obj is Tiken)
            {
                Tiken tr = (Tiken)obj;
                if (tr.Type1 == TikenType.Return)
                {
                    return tr.Value;
                }
            }
            return null;
        }
        /// <summary>
        /// Same as RunFunction, but takes arguments that are already evaluated.
        /// </summary>
        public static object RunFunction1(Tiken fn, object[] p, object curr)
        {
            Obj o = new Obj();
            o.InheritGet = true;
            if (curr is Obj)
            {
                o.Inherit = (Obj)curr;
            }
            int i = 0;
            foreach (Tiken t in fn.ParamC)
            {
                if (t.Type == TikenType.Name && i < p.Length)
                {
                    o.SetValue(t.Text, p[i]);
                    i++;
                }
            }
            object obj = RunAllReturn(Clone(fn.BodyC), o);
            if (obj is Tiken)
            {
                Tiken tr = (Tiken)obj;
                if (tr.Type1 == TikenType.Return)
                {
                    return tr.Value;
                }
            }
            return null;
        }
        /// <summary>
        /// Mọt method which use Curr is Parent object!
        /// </summary>
        /// <param name="fn"></param>
        /// <param name="p"></param>
        /// <param name="curr"></param>
        /// <returns></returns>
        public static object RunFunction2(Tiken fn, object[] p, object curr)
        {
            // Runs the body with curr itself as the context and the arguments in a separate Obj.
            // curr's Inherit is pointed at that Obj with InheritGet on and InheritSet off, so
            // curr's own fields hide parameters of the same name and assignments land on curr.
            Obj o = new Obj();
            Obj curr1 = null;
            if (curr is Obj)
            {
                curr1 = (Obj)curr;
                // curr must be an Obj, since its inheritance flags are reset afterwards without a
                // check.
                curr1.Inherit = o;
                curr1.InheritGet = true;
                curr1.InheritSet = false;
            }
            int i = 0;
            //Add to o! Local inherit
            foreach (Tiken t in fn.ParamC)
            {
                if (t.Type == TikenType.Name && i < p.Length)
                {
                    o.SetValue(t.Text, p[i]);
                    i++;
                }
            }
            object obj = RunAllReturn(Clone(fn.BodyC), curr);
            // curr's Inherit is then set to null and InheritGet turned off, whatever they were
            // before the call.
            curr1.InheritGet = false;
            curr1.Inherit = null;
            if (obj is Tiken)
            {
                Tiken tr = (Tiken)obj;
                if (tr.Type1 == TikenType.Return)
                {
                    return tr.Value;
                }
            }
            return null;
        }
        /// <summary>
        /// Runs the function with a scope holding only the arguments, so names not bound to a
        /// parameter resolve to nothing.
        /// </summary>
        public static object RunFunction2a(Tiken fn, object[] p)
        {
            Obj o = new Obj();
            int i = 0;
            //Add to o! Local inherit
            foreach (Tiken t in fn.ParamC)
            {
                if (t.Type == TikenType.Name && i < p.Length)
                {
                    o.SetValue(t.Text, p[i]);
                    i++;
                }
            }
            object obj = RunAllReturn(Clone(fn.BodyC), o);
            if (obj is Tiken)
            {
                Tiken tr = (Tiken)obj;
                if (tr.Type1 == TikenType.Return)
                {
                    return tr.Value;
                }
            }
            return null;
        }

        /// <summary>
        /// Like RunFunction2a, but when no Return token comes back it returns the body's last
        /// statement result instead of null.
        /// </summary>
        public static object RunFunction3(Tiken fn, object[] p)
        {
            Obj o = new Obj();
            int i = 0;
            foreach (Tiken t in fn.ParamC)
            {
                if (t.Type == TikenType.Name && i < p.Length)
                {
                    o.SetValue(t.Text, p[i]);
                    i++;
                }
            }
            object obj = RunAllReturn(Clone(fn.BodyC), o);
            if (obj is Tiken)
            {
                Tiken tr = (Tiken)obj;
                if (tr.Type1 == TikenType.Return)
                {
                    return tr.Value;
                }
            }
            return obj;
        }

        /// <summary>
        /// To run all script command
        /// </summary>
        /// <param name="list"></param>

        public static object RunAll(string command, object curr)
        {
            // Runs a whole script. F.RemoveComment is applied first, then every statement runs
            // against curr in order. A Return token is unwrapped to its Value, while a Break token
            // or the last statement's value is returned as is; empty text gives null.
            command = F.RemoveComment(command);
            object rel = null;
            if (command.Length > 0)
            {
                List<List<Tiken>> list = Parser(command);
                rel = RunAllReturn(list, curr);
                // Only a token whose Type is Return is unwrapped here; RunAllReturn hands back
                // Break tokens as well.
                if (rel is Tiken)
                {
                    Tiken ti1 = (Tiken)rel;
                    if (ti1.Type == TikenType.Return)
                    {
                        return ti1.Value;
                    }
                }
            }
            return rel;
        }
        /// <summary>
        /// The same unwrapping for statements that are already parsed.
        /// </summary>
        public static object RunAll(List<List<Tiken>> ls, object curr)
        {
            object rel = RunAllReturn(ls, curr);
            if (rel is Tiken)
            {
                Tiken ti1 = (Tiken)rel;
                if (ti1.Type == TikenType.Return)
                {
                    return ti1.Value;
                }
            }
            return rel;
        }
        /// <summary>
        /// Runs statements in order and stops at the first result that is a token whose Type is
        /// Return or Break. That token is returned unchanged, so nested blocks, if branches and
        /// switch can pass it outward. Otherwise the last statement's value is returned, or null
        /// when there are no statements.
        /// </summary>
        public static object RunAllReturn(List<List<Tiken>> ls, object curr)
        {
            object rel = null;
            foreach (List<Tiken> list in ls)
            {
                rel = Run(list, curr);

                if (rel is Tiken)
                {
                    Tiken ti1 = (Tiken)rel;
                    if (ti1.Type == TikenType.Return || ti1.Type == TikenType.Break)
                    {
                        object o = ti1;

                        return o;
                    }
                }
            }
            return rel;
        }
        //Filter Tree-------------------------------------------------------------------
        //Lọc theo Task hay từng Node từng tập.
        //----Filter
        public static Objs FilterTree(string filter, Objs list)
        {
            // Collects every node in the tree under list, at any depth, for which the first
            // statement of filter evaluates to exactly true with the node as context.
            List<Tiken> cd = Parser(filter)[0];
            Objs outi = new Objs();
            FilterTree1(outi, list, cd);
            return outi;
        }
        /// <summary>
        /// Walks depth first, adding each matching node before searching its children.
        /// </summary>
        static void FilterTree1(Objs dataOut, Objs list, List<Tiken> condi)
        {
            foreach (Obj li in list)
            {
                object o = Run(condi, li);
                // Only a result equal to true selects a node; null, 1 or a non-empty string do
                // not.
                if (o != null && o.Equals(true))
                {
                    dataOut.Add(li);
                }
                // Children are searched whether or not their parent matched, so a matching node
                // and its matching descendants are all returned.
                if (li.Childs != null && li.Childs.Count > 0)
                {
                    FilterTree1(dataOut, li.Childs, condi);
                }
            }
        }
    }
}
