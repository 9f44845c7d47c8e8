/*
 * Parses script text into a tree of Block objects, each holding start and end offsets into one
 * shared source string instead of its own copy of the text. A block spanning the whole source runs
 * ParserChild or ParserMe. These scan for opening characters and let a fresh Block find the
 * matching closer and classify itself through Parser and ParserBlock. They recurse into bodies and
 * pass the plain text between groups to ParserToken, which cuts it into one-character operator
 * tokens, numbers and dotted text pieces. ParserChild also strips // comments and merges touching
 * blocks into Expression, Function and Array nodes. GetPart then turns children into values, and
 * the Suggest methods pass the nearest "::" and ":" context to Solve.
 */
using System;
using System.Collections.Generic;
namespace Calnodex.Code
{
    /// <summary>
    /// A node of the parse tree; all positions are inclusive indexes into Code, and parents and
    /// children share the same Code string.
    /// </summary>
    public class Block
    {
        /// <summary>
        /// Set by ParserBlock for grouped blocks and by ParserToken for words and operators; later
        /// rewritten in place by A1 and by the merge step of ParserChild.
        /// </summary>
        public BlockType Type;// Kiểu block
        /// <summary>
        /// Start and End include the delimiters, so for "(a)" at index 0 the span is 0..2 while the
        /// body set by ParserBlock is 1..1.
        /// </summary>
        public int Start;// vị trí bắt đầu trong chuỗi string
        public int StartChild=0;
        public int End;// vị trị kết thúc trong chuỗi string
        /// <summary>
        /// Child blocks receive this same reference, so every offset in the tree points into one
        /// source text.
        /// </summary>
        private String Code="";
        /// <summary>
        /// Filled only when a block becomes a Function or Array (its own text) or an Html block
        /// (the text after '&lt;').
        /// </summary>
        public string Name="";
        /// <summary>
        /// Set by ParserToken when a newline follows this block; the comment-removal pass in
        /// ParserChild uses it to find where a // comment ends.
        /// </summary>
        public bool LineAfter;
        /// <summary>
        /// With StartChild at 0 and EndChild at -1, Body returns "" until ParserBlock or the string
        /// constructor sets real bounds.
        /// </summary>
        public int EndChild=-1;
        /// <summary>
        /// True only for the one-character separator blocks made by ParserToken, including ones
        /// later widened to two characters by the merge step.
        /// </summary>
        public bool IsToken;
        /// <summary>
        /// Stays null until a parse method runs; ParserChild replaces the whole list in its merge
        /// pass.
        /// </summary>
        public List<Block> Childs;
        public Block Parent; 
        /// <summary>
        /// Code stays "" here, so callers must assign the shared source and Start before calling
        /// Parser.
        /// </summary>
        public Block()
        {
            
        }
        /// <summary>
        /// Covers the whole string as both span and body: "abc" gives Start=StartChild=0 and
        /// End=EndChild=2; an empty string gives End=-1, so ToString and Body return "".
        /// </summary>
        public Block(string code)
        {
            Code = code;
            Start = StartChild = 0;
            End = EndChild = code.Length-1;            
        }
        /// <summary>
        /// Only a block whose Type is Root tries to classify itself; on success ParserBlock
        /// replaces Type, so a block is never re-parsed through this path. Returns false when the
        /// character at Start opens no group or no closer is found.
        /// </summary>
        public bool Parser()
        {
            if (Type==BlockType.Root)
            {
                bool done=ParserBlock(Start);
                if (done)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Returns the block itself when it has no children, so callers always get a non-null
        /// block.
        /// </summary>
        public Block Last()
        {
            if (Childs == null || Childs.Count == 0)
            {
                return this;
            }
            else
            {
                return Childs[Childs.Count - 1];
            }
        }
        /// <summary>
        /// Childs must already be built; asking past the last child gives null.
        /// </summary>
        public Block Next(int i)
        {
            if (i+1<Childs.Count)
            {
                return Childs[i+1];
            }
            return null;
        }
        /// <summary>
        /// Index 0 has no predecessor and gives null.
        /// </summary>
        public Block Previous(int i)
        {
            if (i >0)
            {
                return Childs[i-1];
            }
            return null;
        }
        /// <summary>
        /// Truong hop dang nhap cau truc io:[IO Type]
        /// </summary>
        /// <returns></returns>
        public Block CurrentIO()
        {
            // Walks children from the end and returns the block just before the last "::" token,
            // e.g. [a, ::, b] gives a. A "::" token only exists after the merge in ParserChild
            // widens a ':' token over the next character. Gives null with no children, no such
            // token, or "::" at index 0.
            if (Childs!=null)
            {
                for(int i=Childs.Count-1;i>=0;i--)
                {
                    Block b=Childs[i];
                    if (b.IsToken && b.ToString()=="::" && i>0)
                    {
                        Block io = Childs[i - 1];
                        return io;
                    }
                }
                return null;
            }
            return null;
        }
        /// <summary>
        /// Finds the last single ":" token whose left neighbour is not a token and returns that
        /// neighbour, e.g. [x, :, y] gives x. When the neighbour is itself a token, the search
        /// moves past both.
        /// </summary>
        private Block Current()
        {
            if (Childs != null)
            {
                for (int i = Childs.Count - 1; i >= 0; i--)
                {
                    Block b = Childs[i];
                    if (b.IsToken && b.ToString() == ":" && i > 0)
                    {
                        Block io = Childs[i - 1];
                        if (!io.IsToken)
                        {
                            return io;
                        }
                        // Together with the loop's own decrement this resumes two positions before
                        // the ":" just examined.
                        i--;
                    }
                }
                return null;
            }
            return null;
        }
        /// <summary>
        /// Collects three contexts from the children: the block before the last "::", the block
        /// before the last ":", and the last child. The result comes from Solve.Suggest.
        /// </summary>
        public List<String> Suggest()
        {
            Block io = CurrentIO();
            Block ct = Current();
            Block last = Last();
            // The ":" context is dropped when it ends before the "::" block starts, e.g. "x: ...
            // y::" drops x, so only a ":" after the "::" is passed on.
            if(ct!=null && io!=null && ct.End < io.Start)ct=null;
            Solve solve = new Solve();
            List<String> r=solve.Suggest(last, io,ct);
            return r;
        }
        /// <summary>
        /// Same context gathering as Suggest, handed to Solve.SuggestName.
        /// </summary>
        public List<String> SuggestName()
        {
            Block io = CurrentIO();
            Block ct = Current();
            Block last = Last();
            if (ct != null && io != null && ct.End < io.Start) ct = null;
            Solve solve = new Solve();
            List<String> r = solve.SuggestName(last, io, ct);
            return r;
        }
        /// <summary>
        /// Same context gathering as Suggest, handed to Solve.SuggestValue.
        /// </summary>
        public List<String> SuggestValue()
        {
            Block io = CurrentIO();
            Block ct = Current();
            Block last = Last();
            if (ct != null && io != null && ct.End < io.Start) ct = null;
            Solve solve = new Solve();
            List<String> r = solve.SuggestValue(last, io, ct);
            return r;
        }
        /// <summary>
        /// Builds Childs for this block's body without removing comments or merging, recursing with
        /// ParserMe. s marks where the pending plain text starts and i scans up to EndChild
        /// inclusive; every call starts from a new list.
        /// </summary>
        public void ParserMe()
        {
            int s = StartChild;// Token start
            int i = StartChild;
            Childs = new List<Block>();            
            while (i <= EndChild)
            {
                char f=Code[i];
                // Any of these characters may open a group; text collected before it is flushed to
                // ParserToken first.
                if ("{[(<'\"".IndexOf(f) > -1)
                {
                    if (i > s)
                    {
                        ParserToken(s, i-1);
                        s = i - 1;
                    }
                    Block b = new Block();
                    b.Code = Code;
                    b.Start = i;
                    // On success i jumps to the closing character, so the loop's increment resumes
                    // just after the group.
                    if (b.Parser())
                    {
                        b.Parent = this;
                        Childs.Add(b);
                        i = b.End;
                        // Quoted text is kept whole, and empty bodies such as "()" need no
                        // recursion.
                        if (b.Type!=BlockType.String && b.Type!=BlockType.String1 && b.Body.Length > 0)// Parser Child
                        {
                            b.ParserMe();
                        }
                        // Text after the closer starts a new pending run.
                        s = i + 1;
                    }
                    else
                    {
                        s = i;
                    }
                }
                i++;
            }
            // Flushes any text after the last group.
            if (i > s)
            {
                ParserToken(s, i - 1);
            }
        }
        /// <summary>
        /// Converts each child into a value for evaluation; Childs must be built. Numbers become
        /// numeric types, quoted strings go through F.Decode on their body, Text goes through A1,
        /// tokens become Token objects, and every other block is passed on as the Block itself.
        /// </summary>
        public List<Object> GetPart()
        {
            List<Object> l = new List<object>();
            for(int i=0;i< Childs.Count;i++)
            {
                Block b = Childs[i];
                switch (b.Type)
                {
                    case BlockType.Number:
                        {
                            string sn=b.ToString();
                            // The type depends on the text: with a '.' the result comes from
                            // F.StringToDecimal; above 19 characters it becomes BigInteger in base
                            // 10; 10 to 19 characters become long through TryParse, or BigInteger
                            // when it fails; up to 9
                            // characters become int. Nine digits always fit an int, e.g. "42"
                            // gives int and "12345678901" gives long.
                            if (sn.IndexOf('.') > -1)
                            {
                                l.Add(F.StringToDecimal(sn));
                                break;
                            }
                            else if (sn.Length>19)
                            {
                                if (sn.IndexOf('.') == -1)
                                {
                                    l.Add(new BigInteger(sn, 10));
                                }
                                else
                                {
                                    l.Add(Double.NaN);
                                }
                                break;
                            }
                            if (sn.Length > 9)
                            {
                                long s = 0;
                                if (!long.TryParse(sn, out s))
                                {
                                    l.Add(new BigInteger(sn, 10));
                                    break;
                                }
                                l.Add(s);
                                break;
                            }
                            else
                            {
                                l.Add(int.Parse(sn));
                            }
                            break;
                        }                    
                    case BlockType.String:
                    // Only Body is used, so the quote characters are not part of the value.
                    case BlockType.String1: l.Add(F.Decode(b.Body));break;
                    case BlockType.Text: 
                        {
                            // A1 may change b.Type to Name in place, so the child list is mutated
                            // here.
                            object o = A1(b);
                            l.Add(o);
                            break;
                        }                    
                    case BlockType.Token:
                        // When a token and the next token together form an entry of
                        // F1.ListFSymbol2, one Token with the joined text is added and i++ skips
                        // the second.
                        if (i + 1 < Childs.Count)
                        {
                            Block b1 = Childs[i + 1];
                            if (b1.Type == BlockType.Token)
                            {
                                if (Array.IndexOf(F1.ListFSymbol2, b.ToString() + b1.ToString()) > -1)
                                {
                                    l.Add(new Token(b.ToString() + b1.ToString()));
                                    i++;
                                }
                                else
                                {
                                    l.Add(new Token(b.ToString()));
                                }
                            }
                            else
                            {
                                l.Add(new Token(b.ToString()));
                            }
                        }
                        else
                        {
                            l.Add(new Token(b.ToString()));
                        }
                        
                        break;                        
                    // Groups, expressions, functions, arrays and other blocks pass through
                    // unchanged for the caller to evaluate.
                    default: l.Add(b);break;
                }                
            }
            return l;
        }
        /// <summary>
        /// The texts true, false and null become their literal values; any other text is
        /// reclassified as Name and returned as the same block.
        /// </summary>
        private object A1(Block b)
        {
            switch (b.ToString())
            {
                case "true": return true;
                case "false": return false;
                case "null": return null;
                default: b.Type=BlockType.Name;return b;
            }
        }
        /// <summary>
        /// Tách tiếp các block con
        /// </summary>
        public void ParserChild()
        {                       
            // Three passes: build children as ParserMe does, but recurse with ParserChild and also
            // leave String3 bodies unparsed; remove // comments; then merge adjacent blocks into
            // Expression nodes.
            int s = StartChild;// Token start
            int i = StartChild;
            Childs = new List<Block>();
            while (i <= EndChild)
            {
                char f = Code[i];
                
                if ("{[(<'\"".IndexOf(f) > -1)
                {
                    if (i > s)
                    {
                        ParserToken(s, i - 1);
                        s = i - 1;                        
                    }
                    Block b = new Block();
                    b.Code = Code;
                    b.Start = i;
                    if (b.Parser())
                    {
                        b.Parent = this;
                        Childs.Add(b);
                        i = b.End;
                        // String3 blocks, made from a quote preceded by '@', also keep their body
                        // as raw text; Name1 blocks are still parsed.
                        if (b.Type != BlockType.String && b.Type != BlockType.String1 && b.Body.Length > 0 && b.Type!=BlockType.String3)// Parser Child
                        {
                            b.ParserChild();
                        }
                        s = i + 1;
                    }
                    else
                    {
                        s = i;
                    }
                }
                i++;
            }
            if (i > s)
            {
                ParserToken(s, i - 1);
            }
            // Two consecutive "/" tokens start a comment unless the child before them is ":".
            i = 0;
            while (i < Childs.Count)
            {
                Block b = Childs[i];
                if (i < Childs.Count-1 && b.IsToken && b.ToString()=="/" && Childs[i+1].IsToken && Childs[i + 1].ToString() == "/")
                {
                    if (i <= 0 || Childs[i-1].ToString() != ":")
                    {
                        // Là để nghị end comment
                        s = i;// Lấy đoạn kết thúc để xóa
                        // i advances to the first child flagged LineAfter, the last one on that
                        // line, and s..i is removed; Math.Min clips the range when no line end
                        // follows. Example: [a, /, /, b, c(LineAfter), d] removes four children
                        // and leaves [a, d].
                        i++;
                        while (i < Childs.Count && !Childs[i].LineAfter)
                        {
                            i++;
                        }
                        int d = i - s + 1;
                        Childs.RemoveRange(s, Math.Min(Childs.Count - s, d));
                        // With the loop's increment this re-examines the child that now sits at s.
                        i = s-1;
                    }                    
                }
                i++;
            }
            // Merging needs at least two children; the result is collected in Childs2 and replaces
            // Childs at the end.
            if (Childs.Count>1)
            {
                List<Block> Childs2 = new List<Block>();
                i = 0;
                while (i < Childs.Count)
                {
                    Block b=Childs[i];
                    // Two tokens forming an entry of F1.ListFSymbol2 are joined by widening the
                    // first token's End by one; i++ skips the second, which is never copied to
                    // Childs2.
                    if (i<Childs.Count-1 && b.IsToken)
                    {
                        Block b1=Childs[i+1];
                        if (b1.IsToken && Array.IndexOf(F1.ListFSymbol2, b.ToString() + b1.ToString())>-1)
                        {
                            b.End++;
                            i++;
                        }
                    }
                    //Từ block nào cũng phải xem xét con sau để biết là Childs
                    // Ví dụ Block tên sau đó là Block < liền nhau thì là múi biểu công thức, sau đó thì là gì..
                    // Ví dụ số, và Text >> kết hợp 
                    // Block là vùng gồm phần tử text, sau đó là 1 cặp dấu [ hoặc ( hoặc { là function( hoặc method[
                    if (i < Childs.Count-1 && !b.IsToken)
                    {
                        // A non-token block followed by a non-token block that starts right after
                        // its End, with no gap, is wrapped in a new Expression b2 starting at
                        // b.Start.
                        s = i+1;
                        Block b1 = Childs[s];
                        if (b.End + 1==b1.Start && !b1.IsToken)
                        {
                            Block b2 = new Block();
                            b2.Code = Code;
                            b2.Parent = this;
                            b2.Start = b.Start;                            
                            b2.Childs = new List<Block>();
                            b2.Type = BlockType.Expression;
                            b2.Childs.Add(b);
                            // A Text block other than "." touching a parenthesis group becomes a
                            // Function named by its own text, with the parentheses as first child
                            // and End moved to ')', e.g. "foo(1)".
                            if (b1.Type ==BlockType.Parenthesis && b.Type==BlockType.Text && b.ToString()!=".")
                            {
                                b.Type = BlockType.Function;
                                b.Name = b.ToString();
                                b.End = b1.End;
                                b.Childs = new List<Block>();
                                b1.Parent = b;

                                b.Parent = b2;
                                b.Childs.Add(b1);// Thêm vào tham số của function
                                // Nếu sau dấu  ) là dấu { thì add vào vùng comment
                                // Nếu là if thì cần {} và xử lý else if(){}
                                if (s + 1 < Childs.Count)
                                {
                                    Block b3 = Childs[s + 1];
                                    if (b3.Type==BlockType.Brace)
                                    {
                                        s++;
                                        i++;
                                        b1 = b3;
                                        b.Childs.Add(b1);
                                        b.End = b1.End;
                                        b1.Parent = b;
                                        //Block Command, Block Event hay if
                                        if (b.Name == "if")
                                        {
                                            // Xử lý thêm else {}
                                            if (s + 2 < Childs.Count && Childs[s + 1].ToString()=="else" && Childs[s + 2].Type == BlockType.Brace)
                                            {
                                                // For "if(a){b}else{c}" the function gets children
                                                // (a), {b}, {c}; the "else" text itself is skipped
                                                // and not kept as a child.
                                                s++;
                                                s++;
                                                i++;
                                                i++;
                                                b1 = Childs[s];
                                                b.Childs.Add(b1);
                                                b.End = b1.End;
                                            }
                                        }
                                    }
                                }
                            }
                            else if (b1.Type == BlockType.Bracket && b.Type == BlockType.Text && b.ToString() != ".")
                            {
                                b.Type = BlockType.Array;
                                b.Name = b.ToString();
                                b.End = b1.End;
                                b.Childs = new List<Block>();
                                b1.Parent = b;
                                b.Parent = b2;
                                b.Childs.Add(b1);// Thêm vào tham số của function
                            }
                            else
                            {
                                // Any other touching pair, such as a number directly before
                                // parentheses, is kept side by side in b2.
                                b2.Childs.Add(b1);
                            }
                            b2.End = b1.End;
                            // i now points at b1, so the following loop treats b1 as the left
                            // neighbour of the next block.
                            i++;// Sang block tiếp theo
                            // Xem có thêm [] (){}các block con liền nhau không bỏ vào b2
                            s = i + 1;
                            // Keeps absorbing blocks that touch b2's end. For "obj.go(1)",
                            // ParserToken yields "obj" and ".go"; ".go" is added to b2, then
                            // becomes Function ".go" with (1). It is the same object already in
                            // b2's list, so it is not added again.
                            while (s < Childs.Count)
                            {
                                b1 = Childs[s];
                                if (b2.End+1==b1.Start && !b1.IsToken)
                                {
                                    if (b1.Type == BlockType.Parenthesis  && Childs[i].Type==BlockType.Text && Childs[i].ToString() != ".")
                                    {
                                        b = Childs[i];
                                        b.Type = BlockType.Function;
                                        b.Name = b.ToString();
                                        b.End = b1.End;
                                        

                                        b.Parent = b2;
                                        b1.Parent = b;
                                        b.Childs = new List<Block>();
                                        b.Childs.Add(b1);// Thêm vào tham số của function
                                        // Nếu sau dấu  ) là dấu { thì add vào vùng comment
                                        if (s + 1 < Childs.Count)
                                        {
                                            Block b3 = Childs[s + 1];
                                            if (b3.Type == BlockType.Brace)
                                            {
                                                s++;
                                                i++;
                                                b1 = b3;
                                                b.Childs.Add(b1);
                                                b.End = b1.End;
                                                b1.Parent = b;
                                                if (b.Name == "if")
                                                {
                                                    // Xử lý thêm else {}
                                                    if (s + 2 < Childs.Count && Childs[s + 1].ToString() == "else" && Childs[s + 2].Type == BlockType.Brace)
                                                    {
                                                        s++;
                                                        s++;
                                                        i++;
                                                        i++;
                                                        b1 = Childs[s];
                                                        b.Childs.Add(b1);
                                                        b.End = b1.End;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    else if (b1.Type == BlockType.Bracket && Childs[i].Type==BlockType.Text && Childs[i].ToString() != ".")
                                    {
                                        b = Childs[i];
                                        b.Type = BlockType.Array;
                                        b.Name = b.ToString();
                                        b.End = b1.End;

                                        b.Parent = b2;
                                        b1.Parent = b;
                                        b.Childs = new List<Block>();
                                        b.Childs.Add(b1);// Thêm vào tham số của function
                                    }
                                    else
                                    {
                                        b2.Childs.Add(b1);
                                    }
                                    b2.End = b1.End;
                                    i++;// Sang block tiếp theo
                                    s = i+1;
                                    continue;
                                }
                                // A gap or a token ends the chain.
                                break;
                            }
                            // An Expression has no delimiters, so its body bounds equal its span.
                            b2.StartChild = b2.Start;
                            b2.EndChild = b2.End;
                            Childs2.Add(b2);
                            // Nếu (){} liền với Block Text trước nó thì nhập lại với đại diện là Function
                        }
                        else
                        {
                            Childs2.Add(b);
                        }
                    }
                    else
                    {
                        Childs2.Add(b);
                    }
                    i++;
                }
                // Blocks absorbed into an Expression, Function or Array remain only inside that
                // node, not at this level.
                Childs = Childs2;
            }            
        }
        /// <summary>
        /// Classifies the group opened at i by its first character and sets End and the body bounds
        /// StartChild..EndChild, which exclude the delimiters. The closer comes from an F1 helper
        /// and only a positive index is accepted. The loop runs once, since every path returns or
        /// breaks out.
        /// </summary>
        private bool ParserBlock(int i)
        {
            char ch = Code[i];
            int next = i;
            for (; ; )
            {
                switch (ch)
                {
                    case '"':
                        //Đây là vùng dữ liệu text tương đấu '' hoặc do người dùng tự qui ước 
                        next = F1.FindEndStringIndex(Code, i + 1, ch);
                        if (next > 0)
                        {
                            StartChild = i + 1;
                            EndChild = next-1;
                            End = next;
                            // '@' before the quote gives String3 and '_' gives Name1; any other
                            // character, or a quote at index 0, gives String. Example: @"x" gives
                            // String3 with body "x".
                            if (i > 0)
                            {
                                if (Code[i-1]=='@')
                                {
                                    Type = BlockType.String3;
                                }
                                else if (Code[i-1] == '_')
                                {
                                    Type = BlockType.Name1;
                                }
                                else
                                {
                                    Type = BlockType.String;
                                }
                            }
                            else
                            {
                                Type = BlockType.String;
                            }
                            
                            return true;
                        }
                        break;
                    case '\'':
                        //Đây là vùng dữ liệu text người dùng qui ước 
                        next = F1.FindEndStringIndex(Code, i + 1, ch);
                        if (next > 0)
                        {                            
                            StartChild = i + 1;
                            EndChild = next-1;
                            End = next;
                            Type = BlockType.String1;
                            return true;
                        }
                        break;
                    case '(':
                        next = F1.FindEndParenthesisIndex(Code, i + 1);
                        if (next > 0)
                        {
                            StartChild = i + 1;
                            EndChild = next-1;
                            End = next;
                            Type = BlockType.Parenthesis;
                            return true;
                        }
                        break;
                    case '{':
                        next = F1.FindEndBraceIndex(Code, i + 1);
                        if (next > 0)
                        {
                            StartChild = i + 1;
                            EndChild = next - 1;
                            End = next;
                            Type = BlockType.Brace;
                            return true;
                        }
                        break;
                    case '[':
                        next = F1.FindEndBracketIndex(Code, i + 1);
                        if (next > 0)
                        {
                            StartChild = i + 1;
                            EndChild = next-1;
                            End = next;
                            Type = BlockType.Bracket;
                            return true;
                        }
                        break;
                    case '<':
                        // Only when the text between '<' and the closer starts with '!' is the
                        // block accepted as Html, with Name holding that text; any other '<'
                        // returns false.
                        next = F1.FindEndTagHtmlIndex(Code, i + 1);
                        if (next > 0)
                        {
                            string s=Code.Substring(i + 1, next-(i + 1));
                            if (s.Length > 0 && s[0] == '!')
                            {
                                Name = s;
                                Type = BlockType.Html;
                                // StartChild and EndChild keep their defaults, so Body is "" and
                                // the parse loops do not recurse into an Html block.
                                End = next ;
                                return true;
                            }                            
                        }
                        break;
                }
                break;
            }
            return false;
        }
        
        /// <summary>
        /// Splits s..e inclusive into words separated by these characters; Childs must already
        /// exist. Whitespace produces no block, a newline flags the previous child with LineAfter,
        /// and each other separator becomes a one-character Token.
        /// </summary>
        private void ParserToken(int s,int e)
        {
            int i = s;// Token start
            int j = s;
            string t="";
            while (j <= e)
            {
                char ch = Code[j];
                if ("+-*/\\?<>!=%^ \t,;:\n\r&|".IndexOf(ch) > -1)
                {
                    if (j > i)
                    {
                        Block b = new Block();
                        b.Code = Code;
                        b.Start = i;
                        b.End = j-1;
                        t = b.ToString();                        
                        if (t.Trim().Length > 0)
                        {
                            // The result of F.IsNumberString decides the Number type; '.' is not a
                            // separator, so a word containing a dot reaches this check whole.
                            if (F.IsNumberString(t))
                            {
                                b.Type = BlockType.Number;
                            }
                            else
                            {
                                // Other words split at each dot after the first character, and
                                // every piece keeps its leading dot. Tracing "a.b.c" at i=10: "a"
                                // covers 10..10 and t becomes ".b.c"; ".b" covers 11..12 and t
                                // becomes ".c"; b is left as ".c" at 13..14.
                                int n = t.IndexOf('.', 1);
                                while (n > 0)
                                {
                                    Block b1 = new Block();
                                    b1.Code = Code;
                                    b1.Start = i;
                                    b1.End = i + n - 1;
                                    b.Start = b1.End + 1;
                                    b1.Type = BlockType.Text;
                                    b1.Parent = this;
                                    Childs.Add(b1);
                                    t = t.Substring(n);// Bỏ ký tự đã lấy
                                    n = t.IndexOf('.', 1);
                                    i = b1.End + 1;
                                }
                                b.Type = BlockType.Text;
                            }
                            b.Parent = this;
                            Childs.Add(b);
                        }                        
                    }
                    if (ch == ' ' || ch == '\t' || ch == '\r' || ch == '\n')
                    {
                        if (Childs.Count > 0 && ch == '\n')
                        {
                            Childs[Childs.Count - 1].LineAfter = true;
                        }
                    }else{
                        Block b = new Block();
                        b.Code = Code;
                        b.Start = j;
                        b.End = j;
                        b.IsToken = true;
                        b.Type = BlockType.Token;
                        b.Parent = this;
                        Childs.Add(b);
                    }
                    // The next word starts just after the separator.
                    i = j+1;
                }
                j++;
            }
            // The final word is handled the same way, but it is also checked for a "0x" prefix,
            // which gives Binary.
            if (j > i)
            {
                Block b = new Block();
                b.Code = Code;
                b.Start = i;
                b.End = j-1;
                t = b.ToString();                
                if (t.Trim().Length>0)
                {
                    if (F.IsNumberString(t))
                    {
                        b.Type = BlockType.Number;
                    }
                    else if (t.StartsWith("0x"))
                    {
                        b.Type = BlockType.Binary;
                    }
                    else
                    {
                        int n = t.IndexOf('.', 1);
                        while (n>0)
                        {
                            Block b1 = new Block();
                            b1.Code = Code;
                            b1.Start = i;
                            b1.End = i + n - 1;
                            b.Start = b1.End + 1;
                            b1.Type = BlockType.Text;
                            b1.Parent = this;
                            Childs.Add(b1);
                            t = t.Substring(n);// Bỏ ký tự đã lấy
                            n = t.IndexOf('.', 1);
                            i = b1.End + 1;
                        }
                        b.Type = BlockType.Text;
                    }
                    b.Parent = this;
                    Childs.Add(b);
                }                
            }
        }
        public string Body
        {
            get {
                // Inner text between the delimiters; an empty group "()" has EndChild one less
                // than StartChild and gives "".
                if (EndChild >= StartChild)
                {
                    return Code.Substring(StartChild, EndChild - StartChild + 1);
                }
                else
                {
                    return "";
                }                
            }            
        }
        public override string ToString()
        {
            // Full span including delimiters; gives "" when End is before Start, as for a Block
            // made from an empty string.
            if (Start <= End)
            {
                return Code.Substring(Start, End - Start + 1);
            }
            else
            {
                return "";
            }
        }
    }
}
