/*
 * Shows an Objs table as a scrollable grid, creating cell objects only for the rows in the visible
 * window. The full data stays in Table, while a private view (table) holds what is displayed;
 * Filter and autodata replace that view. LoadTable builds the header columns, lays them out, then
 * creates cells from row 0; Validate then works out the first visible row from Content.ScrollV and
 * rebuilds cells when that row, the height or the row count changes. Cells is a flat row-major
 * list with Columns.Count entries per row, and CellUp, CellDown and ArrangeCell depend on that
 * layout. Header menus and cell handlers send events back through Fire, and OnEvent handles them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Data;
using System.IO;
using System.Linq;
namespace Calnodex
{
    public class DrTable : DrObj
    {
        /// <summary>
        /// The view currently displayed and used for sorting, exporting and row counts; Filter and
        /// autodata reassign it while _Table keeps the full data.
        /// </summary>
        private Objs table;
        /// <summary>
        /// Setting Table resets both the source and the displayed view, which drops any active
        /// filter or auto result.
        /// </summary>
        public Objs Table
        {
            get
            {
                return _Table;
            }
            set
            {
                _Table=value;
                table=value;
            }
        }
        private Objs _Table;
        /// <summary>
        /// Header objects in left-to-right order; every row of cells has one cell per entry, in
        /// this same order.
        /// </summary>
        private List<DrObj> Columns;
        /// <summary>
        /// Row-major: the cell for row r and column c is at (r - Start) * Columns.Count + c. For
        /// example, with 3 columns and Start 10, index 7 is row 12, column 1.
        /// </summary>
        private List<DrObj> Cells;
        private DrCon Con;
        private DrObj Content;
        private DrObj Info;
        /// <summary>
        /// Rows toggled by clicking a No cell; when it is non-empty, export and copy use these rows
        /// instead of the whole view.
        /// </summary>
        public List<Obj> Selected=new List<Obj>();
        /// <summary>
        /// oldheight lets Validate notice a change in height; the first pass is skipped because it
        /// starts at 0.
        /// </summary>
        private float oldwidth=0f,oldheight=0f;
        /// <summary>
        /// Row count seen by the last Validate; a difference forces the cells to be rebuilt.
        /// </summary>
        private int oldRowCount;
        /// <summary>
        /// Number of rows given cells; 26 holds only until Validate computes it from
        /// Content.Height.
        /// </summary>
        private int TableRowCount=26;
        /// <summary>
        /// Last window opened by ShowQuery, ShowInfo or ShowInfoField; Query deletes whatever it
        /// holds.
        /// </summary>
        private DOM win;
        /// <summary>
        /// Rebuilds the header. Earlier generated headers (IsAutoCreate) are deleted and Cells is
        /// cleared. Columns declared as DOM children are then used as they are; without them, one
        /// th header is generated per table column, plus a leading No column.
        /// </summary>
        public void CreateHeader()
        {
            List<DOM> oldHeaders;
            if(Childs!=null)
            {
                // Matching children are collected first and deleted in a second loop, so Childs is
                // not scanned while entries are deleted.
                oldHeaders=new List<DOM>();
                for(int ri=0;ri<Childs.Count;ri++)
                {
                    if(Childs[ri].IsAutoCreate)
                    oldHeaders.Add(Childs[ri].dom);
                }
                for(int ri=0;ri<oldHeaders.Count;ri++)
                oldHeaders[ri].Delete();
                if(Cells!=null&&Cells.Count>0)
                Cells.Clear();
            }
            // Declared columns are taken as they are: none of the menus, width measuring or freeze
            // setup below is applied to them.
            if(dom.Childs.Count>0)
            {
                Columns=new List<DrObj>();
                for(int ri=0;ri<dom.Childs.Count;ri++)
                {
                    Columns.Add(((DOM)dom.Childs[ri]).Draw);
                }
            }
            else
            {
                Columns=new List<DrObj>();
                List<string> columnsName=new List<string>();
                // Copying Names into a new list lets No be inserted without changing table.Names;
                // GetNames is only the fallback when Names is empty.
                columnsName.AddRange(table.Names);
                if(columnsName.Count==0)
                columnsName=table.GetNames();
                // No becomes column 0, the row-number column set up after the loop.
                columnsName.Insert(0,"No");
                foreach(string cname in columnsName)
                {
                    DrObj ocol=NewChild();
                    ocol.Target=Target;
                    ocol.dom.LoadTag("th");
                    ocol.BorderSizing=false;
                    ocol.Name=cname;
                    ocol.IsAutoCreate=true;
                    // Width is the larger of the header text width plus 16 and the widest visible
                    // value plus 8, as computed in CalColumn.
                    ocol.Width=CalColumn(ocol);
                    ocol.WidthType=Units.Pixel;
                    ocol.HeightType=Units.Pixel;
                    ocol.Height=40;
                    ocol.IsTop=true;
                    ocol.IsLeft=true;
                    ocol.dom.SetValue("name",cname);
                    ocol.dom.Parent=dom;
                    // Each menu entry is Label:script, with entries separated by semicolons. The
                    // script fires an event on the table with the column name, and OnEvent
                    // receives that name as value. The No column gets table-wide actions, and the
                    // other columns get per-column ones.
                    if(cname=="No")
                    {
                        ocol.dom.SetValue("menu","Export:ctr.Host.Parent.Fire(\"export\",ctr.Host.Name);"+
                                                    "Import:ctr.Host.Parent.Fire(\"import\",ctr.Host.Name);"+
                                                    "Copy:ctr.Host.Parent.Fire(\"copy\",ctr.Host.Name);"+
                                                    "Auto:ctr.Host.Parent.Fire(\"autodata\",ctr.Host.Name);"+
                                                    "Query:ctr.Host.Parent.Fire(\"showquery\",ctr.Host.Name);"+
                                                    "Info:ctr.Host.Parent.Fire(\"showinfo\",ctr.Host.Name);"+
                                                    "Save:ctr.Host.Parent.Fire(\"save\",ctr.Host.Name);"+
                                                    "All:ctr.Host.Parent.Fire(\"all\",ctr.Host.Name)");
                    }
                    else
                    {
                        ocol.dom.SetValue("menu","ASC:ctr.Host.Parent.Fire(\"sort\",ctr.Host.Name);"+
                                                    "DES:ctr.Host.Parent.Fire(\"sortd\",ctr.Host.Name);"+
                                                    "Filter:ctr.Host.Parent.Fire(\"showfilter\",ctr.Host.Name);"+
                                                    "Sum:ctr.Host.Parent.Fire(\"sum\",ctr.Host.Name);"+
                                                    "Info:ctr.Host.Parent.Fire(\"showinfofield\",ctr.Host.Name);"+
                                                    "Tranlate:ctr.Host.Parent.Fire(\"showtran\",ctr.Host.Name)");
                    }
                    // Each generated header gets three children in this order: text, status, drag
                    // handle. ColumnStatus depends on exactly three children and on the status
                    // being at index 1.
                    Childs.Add(ocol);
                    Columns.Add(ocol);
                    DrObj ot=ocol.NewChild();
                    ot.Text=cname;
                    ot.dom.SetValue("padding",8);
                    ot.IsText=true;
                    ot.SetText(ot.Text);
                    ocol.Childs.Add(ot);
                    // The status label sits at the right edge and shows filter text and sort
                    // arrows.
                    var status=ocol.NewChild();
                    status.PaddingTop=ot.PaddingTop;
                    status.SetText("");
                    status.Name="status";
                    status.dom.SetValue("right",0);
                    status.dom.SetValue("color","gray");
                    ocol.Childs.Add(status);
                    // A 4-pixel strip on the right edge acts as the handle for dragging column
                    // width.
                    var drag=ocol.NewChild();
                    drag.dom.SetValue("width",4);
                    drag.dom.SetValue("height","100%");
                    drag.dom.SetValue("right",0);
                    drag.dom.SetValue("drag",".columnwidth");
                    ocol.CanHit=true;
                    drag.dom.SetValue("cursor","width");
                    ocol.Childs.Add(drag);
                }
                // Column 0 is frozen and drawn above the others. Expression1 "_No" makes its cells
                // show row numbers instead of bound data, and Style1 "td0" is loaded as the tag of
                // those cells.
                Columns[0].Zindex=2;
                Columns[0].Expression1="_No";
                Columns[0].Style1="td0";
                Columns[0].IsFreeze=true;
            }
        }
        /// <summary>
        /// Reorders Columns by on-screen X so that the header order after dragging becomes the cell
        /// order. All cells are then discarded, widths recomputed and cells rebuilt. The comparison
        /// rounds the difference, so X values less than 0.5 apart compare as equal (100.4 against
        /// 100 gives 0).
        /// </summary>
        public void SortColumn()
        {
            if(Columns==null) return;
            Columns.Sort(delegate(DrObj a, DrObj b)
            {
                return (int)Math.Round(a.X-b.X);
            });
            if(Cells!=null&&Cells.Count>0)
            {
                // Old cells follow the previous column order, so they are deleted.
                // CreateCells(Start) then sees nstart equal to Start, takes neither shift branch
                // and builds every cell fresh.
                for(int i=0;i<Cells.Count;i++)
                Cells[i].dom.Delete();
                Cells.Clear();
            }
            AutoColumnWidth();
            CreateCells(Start);
        }
        /// <summary>
        /// Places frozen columns first, offset by ScrollH so they stay visible under horizontal
        /// scroll, then the other columns after them without that offset. For example, with a
        /// frozen No column 40 wide and ScrollH 100, No.Left is 140 and the next column starts at
        /// 40.
        /// </summary>
        public void ArrangeColumnHead()
        {
            if(Columns==null) return;
            float start=0f;
            float freezeLeft=0f;
            float maxh=0;
            foreach(DrObj ocol in Columns)
            {
                if(!ocol.IsFreeze) continue;
                ocol.Left=start+ScrollH;
                ocol.Top=0;
                start+=ocol.Width;
                freezeLeft=start;
                maxh=Math.Max(ocol.Height,maxh);
            }
            start=freezeLeft;
            foreach(DrObj ocol in Columns)
            {
                if(ocol.IsFreeze) continue;
                ocol.Left=start;
                ocol.Top=0;
                // A column is marked overflowing when it lies wholly left or right of the parent's
                // horizontal span; its cells then wait until drawing to bind (BindOnDraw).
                ocol.IsOverflow=ocol.X>Parent.X+Parent.Width||ocol.X+ocol.Width<Parent.X;
                start+=ocol.Width;
                maxh=Math.Max(ocol.Height,maxh);
            }
            float contentWidth=0;
            foreach(DrObj ocol in Columns)
            {
                // All headers take the tallest header's height. The container is moved below the
                // header row through YY and gets the remaining height.
                ocol.Height=maxh;
                contentWidth+=ocol.Width;
            }            
            Con.YY=maxh;
            Con.Height=Height-maxh;
            // With auto width, the container is as wide as all columns together plus the vertical
            // scrollbar padding plus one pixel.
            if(WidthType==Units.Auto)
            {
                Con.Width=contentWidth+Con.PaddingScrollV+1;
                Con.WidthType=Units.Pixel;
            }
            Sort();
        }        
        /// <summary>
        /// Status text is the column's filter text followed by ▲ for ascending or ▼ for descending
        /// when it is the sorted column, for example "&gt;5▼". Only headers with exactly three
        /// children are updated.
        /// </summary>
        public void ColumnStatus()
        {
            foreach(var ci in Columns)
            {
                if(ci.Childs.Count==3)
                {
                    var status=ci.Childs[1];
                    string stext="";
                    if(fillercolumns.ContainsKey(ci.Name))
                    {
                        stext+=fillercolumns[ci.Name];
                    }
                    if(ci.Name==sortColumn)
                    {
                        if(sortColumnType=="asc")
                        stext+="▲";
                        else
                        stext+="▼";
                    }
                    status.SetText(stext);
                }
            }
        }
        /// <summary>
        /// Only Auto-width columns are measured. Every column is then set to Pixel, so later calls
        /// keep the widths found on the first pass. Headers and cells are then laid out again.
        /// CreateCells ends here, so every rebuild also runs this layout.
        /// </summary>
        public void AutoColumnWidth()
        {
            if(table==null) return;
            for(int ri=0;ri<Columns.Count;ri++)
            {
                var ocol=Columns[ri];
                if(ocol.WidthType==Units.Auto)
                {
                    ocol.Width=CalColumn(ocol);
                }
                ocol.WidthType=Units.Pixel;
            }
            ArrangeColumnHead();
            ArrangeCell();
        }
        /// <summary>
        /// Only rows Start up to Start+TableRowCount-1 are measured. Example: a header measuring 50
        /// gives 66, and a value measuring 80 gives 88, so the result is 88. Null values are
        /// skipped.
        /// </summary>
        float CalColumn(DrObj column)
        {
            float mw=0;
            var rm=DrawEx.MeasureStringLine(column.Name,TextStyle.TextFont);
            mw=rm.Width+16;
            //************các giá trị khác
            var endrow=Math.Min(table.Count,Start+TableRowCount);
            for(int irow=Start;irow<endrow;irow++)
            {
                var ocells=table[irow];
                var v0=ocells.GetValue(column.Name);
                if(v0!=null)
                mw=Math.Max(mw,DrawEx.MeasureStringLine(v0.ToString(), TextStyle.TextFont).Width+8);
            }
            return mw;
        }
        /// <summary>
        /// Walks Cells one row at a time, one cell per column. Each cell is placed under its header
        /// with that header's Left and Width, and the row's top starts at Start*LineHeight, so
        /// cells sit at their absolute row positions inside the scrolled content.
        /// </summary>
        public void ArrangeCell()
        {
            if(Cells==null) return;
            float left=0;
            float top=Start*LineHeight;
            int icell=0;
            while(icell<Cells.Count)
            {
                left=0;
                DrObj f;
                foreach(DrObj ocol in Columns)
                {
                    f=Cells[icell];
                    f.Left=ocol.Left;
                    f.Top=top;
                    f.Width=ocol.Width;
                    f.Height=LineHeight;
                    f.IsOverflow=ocol.IsOverflow;
                    left+=f.Width;
                    icell++;
                }
                top+=LineHeight;
            }
            Content.Sort();
        }
        /// <summary>
        /// Moves the window of cells to start at row nstart and reuses existing cell objects where
        /// it can. Moving forward drops leading rows; moving back prepends new rows; the main loop
        /// then rewrites every remaining cell for rows Start to the window end and appends any that
        /// are missing. Surplus cells are removed at the end.
        /// </summary>
        public void CreateCells(int nstart)
        {
            //********************************creatbycolumn
            if(Columns!=null&&Columns.Count==0&&dom.Childs.Count>0)
            {
                Columns=new List<DrObj>();
                for(int ri=0;ri<dom.Childs.Count;ri++)
                {
                    var col=((DOM)dom.Childs[ri]).Draw;
                    if(col!=null)
                    Columns.Add(col);
                }
            }
            if(Columns==null) return;
            if(Columns.Count==0) return;
            float left=0;
            float top=nstart*LineHeight;
            int icell=0;
            if(Cells==null)
            {
                Cells=new List<DrObj>();
            }
            // Exclusive end of the window, clamped to the row count; with 100 rows, nstart 90 and
            // 26 rows per window it is 100.
            var vidataend=Math.Min(table.Count,nstart+TableRowCount);
            ////forward scrolldown
            if(nstart>Start)
            {
                // Forward shift: cells of rows before nstart leave both Content and Cells.
                // Example: Start 10, nstart 12, 3 columns gives 6 cells removed; the rest are
                // rebound below.
                while(0<Cells.Count&&Cells[0].RowIndex<nstart)
                {
                    Content.Childs.Remove(Cells[0]);
                    Cells.RemoveAt(0);
                }
                // Start moves to nstart here so the main loop begins at the new first row.
                Start=nstart;
            }
            //********************************revert
            if(nstart<Start&&table.Count>0)
            {
                // Backward shift: cells are created for rows nstart up to the old Start and
                // inserted at the front. If the jump is larger than a window, vendold clamps to
                // vidataend, so every visible row comes from here and the main loop runs zero
                // times.
                var vendold=Math.Min(vidataend,Start);
                for(int idata=nstart;idata<vendold;idata++)
                {
                    left=0;
                    var data=table[idata];
                    foreach(DrObj ocol in Columns)
                    {
                        string columnName=ocol.Name;
                        var cell=CreateCell(data,columnName);
                        // Inserted at the same index in Content.Childs and Cells, so both keep the
                        // new row ahead of the rows already there.
                        Content.Childs.Insert(icell, cell);
                        cell.Parent=Content;
                        Cells.Insert(icell,cell);
                        cell.Left=left;
                        cell.Width=ocol.Width;
                        cell.Target=data;
                        cell.Top=top;
                        cell.IsTop=true;
                        cell.IsLeft=true;
                        cell.Name=columnName;
                        cell.RowIndex=idata;
                        cell.NoScroll=ocol.NoScroll;
                        cell.Zindex=ocol.Zindex;
                        cell.MinWidth=ocol.MinWidth;
                        cell.NoPaddingLeft=ocol.NoPaddingLeft;
                        cell.Expression=ocol.Expression1;     
                        cell.ScrollVAuto=false;                                 
                        // An empty Style1 loads the td tag; text without '=' is used as a tag
                        // name; text containing '=' is parsed as attributes through GetO.
                        if(ocol.Style1.Length==0)
                        cell.dom.LoadTag("td");
                        else
                        if(ocol.Style1.IndexOf('=')==-1)
                        cell.dom.LoadTag(ocol.Style1);
                        else
                        cell.Parser(GetO(ocol.Style1));
                        // Expression cells are read-only and left out of tabbing; the _No
                        // expression shows the 1-based row number and reflects and toggles
                        // selection.
                        if(cell.Expression.Length>0)
                        {
                            cell.Edit="";
                            cell.Tab=-1;
                            if(cell.Expression=="_No")
                            {cell.ValueToText(idata+1);
                            cell.Update("selectedstyle","fill='#D6E5FA'");
                            cell.IsSelected=Selected.Contains(data);
                            cell.CheckMode();
                            cell.dom.SetValue("menu","Copy:SetClipboard(ctr.Host.obj)");
                            cell.dom.SetValue("onclick","ctr.Parent.Fire(\"selected\",ctr.obj)");
                            }
                        }
                        else
                        {
                            cell.Lookup=ocol.Lookup;
                            if(cell.Lookup!=null)
                            cell.sedit.HasLookup=true;
                            // Plain cells bind to their column. Numeric values are right-aligned,
                            // and cells in overflowing columns bind only when drawn.
                            cell.Update("bind",columnName);
                            //*****************AutoAlign
                            if(cell.Value!=null&&F.IsNumberType(cell.Value))
                            {
                                cell.TextAlign=TextAlignType.Right;
                                cell.DataType="number";
                            }
                            if(ocol.IsOverflow)
                            {
                                cell.BindOnDraw=true;
                            }
                            else
                            {
                                cell.LoadBind();
                            }
                        }
                        left+=ocol.Width;
                        cell.Height=LineHeight;
                        icell++;
                    }
                    top+=LineHeight;
                }
            }
            // Main pass. After a backward shift, icell and top already point past the inserted
            // rows, so row Start reuses Cells[icell].
            for(int idata=Start;idata<vidataend;idata++)
            {
                left=0;
                var data=table[idata];
                foreach(DrObj ocol in Columns)
                {
                    string columnName=ocol.Name;
                    // A cell is created only when the list is too short, for example on first load
                    // or when the window grows.
                    if(icell>=Cells.Count)
                    {
                        var cell=CreateCell(data,columnName);
                        Content.Childs.Add(cell);
                        cell.Parent=Content;
                        Cells.Add(cell);
                    }
                    var cellold=Cells[icell];
                    cellold.Left=left;
                    cellold.Width=ocol.Width;
                    cellold.Target=data;
                    cellold.Top=top;
                    cellold.Name=columnName;
                    cellold.RowIndex=idata;
                    cellold.NoScroll=ocol.NoScroll;
                    cellold.Zindex=ocol.Zindex;
                    cellold.MinWidth=ocol.MinWidth;
                    cellold.NoPaddingLeft=ocol.NoPaddingLeft;
                    cellold.Expression=ocol.Expression1;
                    cellold.ScrollVAuto=false;
                    
                    if(ocol.Style1.Length==0)
                    cellold.dom.LoadTag("td");
                    else
                    if(ocol.Style1.IndexOf('=')==-1)
                    cellold.dom.LoadTag(ocol.Style1);
                    else
                    cellold.Parser(GetO(ocol.Style1));
                    // Same rules as the backward branch: expression cells are read-only, _No shows
                    // the row number, and other cells bind to their column.
                    if(cellold.Expression.Length>0)
                    {
                        cellold.Edit="";
                        cellold.Tab=-1;
                        if(cellold.Expression=="_No")
                        {cellold.ValueToText(idata+1);
                        cellold.Update("selectedstyle","fill='#D6E5FA'");
                        cellold.HasMode=true;
                        cellold.IsSelected=Selected.Contains(data);
                        cellold.CheckMode();
                        cellold.dom.SetValue("menu","Copy:SetClipboard(ctr.Host.obj)");
                        cellold.dom.SetValue("onclick","ctr.Parent.Fire(\"selected\",ctr.obj)");
                        }
                    }
                    else
                    {
                        cellold.Lookup=ocol.Lookup;
                        if(cellold.Lookup!=null)
                        cellold.sedit.HasLookup=true;
                        cellold.Update("bind",columnName);
                        //*****************AutoAlign
                        if(cellold.Value!=null&&F.IsNumberType(cellold.Value))
                        {
                            cellold.TextAlign=TextAlignType.Right;
                            cellold.DataType="number";
                        }
                        if(ocol.IsOverflow)
                        {
                            cellold.BindOnDraw=true;
                        }
                        else
                        {
                            cellold.LoadBind();
                        }
                    }
                    left+=ocol.Width;
                    cellold.Height=LineHeight;
                    icell++;
                }
                top+=LineHeight;
            }
            // In the backward case Start still held the old first row during the main loop; it
            // becomes nstart only now.
            Start=nstart;
            //******Clear last cell
            for(int ri=icell;ri<Cells.Count;ri++)
            {
                Content.Childs.Remove(Cells[ri]);
            }
            Cells.RemoveRange(icell,Cells.Count-icell);
            AutoColumnWidth();
        }
        /// <summary>
        /// Builds a blank editable single-line text cell whose DOM parent is the table's DOM. It
        /// shares the table's TextStyle, and leaving it calls PushBind to write the edited text
        /// back. Position, row and binding are set by CreateCells.
        /// </summary>
        DrObj CreateCell(Obj o,string name)
        {
            var cell=new DrObj();
            cell.dom=new DOM();
            cell.dom.Parent=dom;
            cell.dom.Draw=cell;
            cell.TextStyle=TextStyle;
            cell.IsLeft=cell.IsTop=true;
            cell.BorderSizing=false;
            cell.dom.SetValue("onleave","ctr.PushBind()");
            cell.IsBox=true;
            cell.TextPointer=true;
            cell.IsText=true;
            cell.Tab=0;
            cell.CanHit=true;
            cell.Edit="text";
            cell.IsMultiline=false;
            cell.ScrollVAuto=false;
            cell.sedit=new StringEdit();
            cell.WidthType=Units.Pixel;
            cell.HeightType=Units.Pixel;
            cell.IsAutoCreate=true;
            return cell;
        }
        /// <summary>
        /// Writes back the focused cell's edit, then moves focus one row up by subtracting
        /// Columns.Count, so with 4 columns index 6 becomes 2.
        /// </summary>
        public void CellUp()
        {
            int currentIndex=-1;
            
            for(int ri=0;ri<Cells.Count;ri++)
            {
                if(Cells[ri].IsFocus)
                {
                    currentIndex=ri;
                    Cells[ri].PushBind();
                    break;
                }
            }
            if(currentIndex>=0)
            {
                currentIndex=currentIndex-Columns.Count;
                if(currentIndex>=0)
                {
                    F.F11.Doc.SetFocus(Cells[currentIndex]);
                }
                else
                {
                    // On the top visible row the window shifts back one row and the method
                    // recurses. The focused cell object moves down by Columns.Count when the new
                    // row is prepended, so index 1 becomes 5 and the retry focuses 1 in the new
                    // row. The recursion stops at Start 0.
                    if(Start>0)
                    {
                        CreateCells(Start-1);
                        Content.ScrollV=Start*LineHeight;
                        CellUp();
                    }
                }
            }
        }
        public void CellDown()
        {
            int currentIndex=-1;
            // Unless Start is within two rows of the end, the last materialized row is left out of
            // direct moves, so moving into it scrolls instead. Example: 3 columns and 30 cells
            // give a limit of 27.
            int limit=(Start+2>=table.Count)?Cells.Count:Cells.Count-Columns.Count;
            for(int ri=0;ri<Cells.Count;ri++)
            {
                if(Cells[ri].IsFocus)
                {
                    currentIndex=ri;
                    break;
                }
            }
            if(currentIndex>=0)
            {
                currentIndex=currentIndex+Columns.Count;
                if(currentIndex<limit)
                {
                    F.F11.Doc.SetFocus(Cells[currentIndex]);
                }
                else
                {
                    // The window moves forward one row, which drops the first row and shifts the
                    // focused cell's index down by Columns.Count, and the retry then moves into
                    // the next row.
                    if(Start+1<table.Count)
                    {
                        CreateCells(Start+1);
                        Content.ScrollV=Start*LineHeight+Con.PaddingScrollH;
                        CellDown();
                    }
                }
            }
        }
        /// <summary>
        /// LineHeight is the font height plus 8, for example 16 gives 24. Con and Content must
        /// exist first, which is why Loaded calls this after building them.
        /// </summary>
        public void LoadTable()
        {
            if(table!=null)
            {
                LineHeight=TextStyle.TextFont.Height+8;
                CreateHeader();
                ArrangeColumnHead();
                CreateCells(0);
                PaddingRight=1;
                PaddingBottom=1;
            }
        }
        /// <summary>
        /// Keys are lowercased and ignored unless they name a DName member. A table value must be
        /// an Objs: the first one is just stored, and a later one also removes the old container
        /// and runs Loaded again to rebuild. Exceptions become a message.
        /// </summary>
        public override void Update(string key,object value)
        {
            try
            {
                key=key.ToLower();
                if(!Enum.IsDefined(typeof(DName),key)) return;
                DName name=(DName)Enum.Parse(typeof(DName),key);
                switch(name)
                {
                    case DName.table:
                    {
                        if(value is Objs)
                        {
                            if(Table==null)
                            Table=(Objs)value;
                            else
                            {
                                Table=(Objs)value;
                                Childs.Remove(Con);
                                Loaded();
                            }
                        }
                    }
                    break;
                    default:
                    base.Update(key,value);
                    break;
                }
            }
            catch(Exception ex)
            {
                F.Message(ex.Message);
            }
        }
        /// <summary>
        /// Creates the scroll container below the 40-pixel header row, points Content at its body
        /// and sets the virtual height to rows times LineHeight, so the scroll range covers the
        /// whole view, before loading the table.
        /// </summary>
        public override void Loaded()
        {
            Con=new DrCon();
            Con.dom=new DOM();
            Con.Height=Height-40;
            Con.HeightType=Units.Pixel;
            Con.Parent=this;
            Con.Inial();
            Childs.Add(Con);
            Con.Update("width","100%");
            Con.dom.Set("mousewheel","scroll");
            Content=Con.Body;
            Content.PaddingRight=1;
            Content.PaddingBottom=1;
            if(table!=null)
            {
                Content.VitualHeight=table.Count*LineHeight;
            }
            LoadTable();
            base.Loaded();
        }

        /// <summary>
        /// Wheel acceleration: events less than 350 ms apart raise WheelWeight by one; otherwise it
        /// resets to 1.
        /// </summary>
        int WheelWeight=1;
        DateTime WheelWeightTick=DateTime.Now;
        public override void Draw(Graphics g)
        {
            base.Draw(g);
        }
        /// <summary>
        /// Handles events fired by the menus, cells and popups. For per-column events, value is the
        /// column name.
        /// </summary>
        public override void OnEvent(object evt,object sender,object value)
        {
            if(evt!=null)
            {
                switch(evt.ToString())
                {
                    case "vm":
                    case "hm":
                    break;
                    case "cellup":
                    {
                        CellUp();
                        return;
                    }
                    case "celldown":
                    {
                        CellDown();
                        return;
                    }
                   // Clears the selection and rebuilds cells so the No cells drop their selected
                   // look.
                   case "all":
                   Selected.Clear();
                   CreateCells(Start);
                   break;
                    case "sort":
                    case "sorta":
                    Sort(value.ToString());
                    break;
                    case "sortd":
                    SortD(value.ToString());
                    break;
                    case "showfilter":
                    ShowFilter(value.ToString());
                    break;
                    case "filter":
                    Filter(value.ToString());
                    break;
                    case "showquery":
                    ShowQuery(value.ToString());
                    break;
                    case "query":
                    Query(value.ToString());
                    break;
                    case "sum":
                    // Only the first row decides the type. A numeric field reports its sum; any
                    // other field reports the count of distinct non-null values. The text is shown
                    // and copied to the clipboard.
                    if(table.Count>0)
                    {
                    var field=value.ToString();
                    string msgs="";
                    if(F.IsNumberType(table[0].GetValue(field)))
                    msgs=field+" Sum = "+table.Sum(field);
                    else
                    msgs=field+" CountType = "+table.GetDistinctNotNullValues(-1,field).Count;
                    F.Message(msgs);
                    Clipboard.SetText(msgs);
                    }
                    break;
                    case "mousewheel":
                    var weight0=DateTime.Now.Subtract(WheelWeightTick).TotalMilliseconds;
                    if(weight0<350)
                    WheelWeight++;
                    else
                    WheelWeight=1;
                    WheelWeightTick=DateTime.Now;
                    // One notch is 120 units. For example, a delta of -120 on the third quick
                    // event gives weight 3, so Start moves down 3 rows, clamped to the table.
                    var destv=Start-((int)(F.ToFloat(value)/120))*WheelWeight;
                    if(destv<0) destv=0;
                    if(destv>=table.Count) destv=table.Count-1;
                    Start=destv;
                    CreateCells(destv);
                    break;
                    case "export":
                    var sf=new SaveFileDialog();
                    sf.InitialDirectory=CF.Path;
                    sf.ShowHelp=true;
                    if(sf.ShowDialog()==DialogResult.OK)
                    {
                        // Exports the selected rows when there are any, otherwise the displayed
                        // view, so filtered rows only.
                        if(Selected.Count>0)
                        {
                            var oexoport=new Objs();
                            oexoport.AddRange(Selected);
                            oexoport.Export(sf.FileName);
                        }
                        else
                        {
                            table.Export(sf.FileName);
                        }
                    }
                    // DialogLock is reset whether or not the dialog was confirmed.
                    F.DialogLock=false;
                    break;
                    case "copy":
                    // Copies tab-separated text of the selection, or of the whole view when
                    // nothing is selected.
                    if(Selected.Count>0)
                    {
                        var oexoport=new Objs();
                        oexoport.AddRange(Selected);
                        Clipboard.SetText(F.ToCSV(oexoport,"\t"));
                    }
                    else
                    {
                     Clipboard.SetText(F.ToCSV(table,"\t"));
                    }
                    break;
                    case "import":
                    OpenFileDialog openFileDialog1 = new OpenFileDialog();
                    openFileDialog1.InitialDirectory = CF.Path;
                    openFileDialog1.RestoreDirectory = false;
                    openFileDialog1.Filter = "Sellanex files |*.sellanex;*.csv;*.json";
                    openFileDialog1.Multiselect =true;
                    openFileDialog1.ShowHelp=true;                    
                    if(openFileDialog1.ShowDialog()==DialogResult.OK)
                    {
                        int rowless=0;
                        foreach(var filei in openFileDialog1.FileNames)
                        {
                            var fi=new FileInfo(filei);
                            // The extension match is exact and case-sensitive. Rows of accepted
                            // files are appended to the displayed view, and the total count is
                            // reported.
                            if(fi.Extension==".sellanex" || fi.Extension == ".csv" || fi.Extension == ".json")
                            {
                                var objfile=Cache.GetFile(F21.CachePath(fi.FullName));
                                table.AddRange(objfile.Data);
                                rowless+=objfile.Data.Count;
                            }
                        }
                        CreateCells(Start);
                        F.Message("Import "+rowless+" rows");
                    }
                    F.DialogLock=false;
                    break;
                    case "autodata":
                    // Only the view is replaced, so the next Filter starts again from _Table.
                    table=table.Auto();
                    CreateCells(Start);
                    break;
                    case "showinfo":
                    ShowInfo(value.ToString());
                    break;
                    case "showinfofield":
                    ShowInfoField(value.ToString());
                    break;
                    case "save":
                    // Saving uses the full table's Source; without one, the failure is reported as
                    // a message.
                    if(Table.Source!=null)
                    {
                        Table.Source.Save();
                        F.Message("Save sucessful");
                    }
                    else
                    {
                        F.Message("Can not Save!");
                    }
                    break;
                    case "showtran":
                    ShowTran(value.ToString());
                    break;
                    case "tran":
                    Tran(value.ToString());
                    break;
                    case "selected":
                    // Toggles the row in Selected, then rebuilds the cells so No cells show the
                    // new state.
                    if(value is Obj)
                    {
                        var oval=(Obj)value;
                        if(Selected.Contains(oval))
                        Selected.Remove(oval);
                        else
                        Selected.Add(oval);
                    }
                    CreateCells(Start);
                    break;
                    default:
                    break;
                }
            }
        }
        /// <summary>
        /// Syncs horizontal scroll into the container, refreshes the virtual height and header
        /// layout, then works out the first visible row and how many rows fit. Cells are rebuilt
        /// when either of these changes, when Height changes after the first pass, or when the row
        /// count changes; after a rebuild the view is refreshed.
        /// </summary>
        public override void Validate()
        {
            ScrollH=Con.Body.ScrollH;
            Con.XX=ScrollH;
            if(table==null) return;
            bool changeCells=false;
            Content.VitualHeight=table.Count*LineHeight;
            ArrangeColumnHead();
            // First visible row is floor(ScrollV / LineHeight), clamped to 0 and the last row; an
            // empty table gives min(-1, x) and then 0.
            int dcstart=Math.Max(0,Math.Min(table.Count-1,(int)Math.Floor((Content.ScrollV/LineHeight))));
            // Rows that fit, counting a half row: Content.Height 300 and LineHeight 24 give
            // ceil(312/24)=13, and height 310 gives ceil(322/24)=14.
            int tablerowcount=(int)Math.Ceiling((Content.Height+LineHeight/2f)/LineHeight);
                if(dcstart!=Start||(oldheight>0&&oldheight!=Height||oldRowCount!=table.Count)||(Content.Height>0&&(TableRowCount!=tablerowcount)))
                {
                    TableRowCount=tablerowcount;
                    CreateCells(dcstart);
                    changeCells=true;
                }
            ArrangeCell();
            oldheight=Height;
            oldwidth=Width;
            if(table!=null)
            {
            oldRowCount=table.Count;
            }
            if(changeCells&&F.F11!=null)
            {
                F.F11.Refresh();                
            }
        }
        private string sortColumn="",sortColumnType="";
        /// <summary>
        /// Sorts the displayed view in place, records the column for the status arrow, and rebuilds
        /// cells at the current Start.
        /// </summary>
        public void Sort(string column)
        {
            table.SortAscending(column);
            sortColumn=column;
            sortColumnType="asc";
            ColumnStatus();
            CreateCells(Start);
        }
        public void SortD(string column)
        {
            table.SortDescending(column);
            sortColumn=column;
            sortColumnType="des";
            ColumnStatus();
            CreateCells(Start);
        }
        /// <summary>
        /// Filter text per column. Entries stay even when cleared to empty, and empty ones are
        /// skipped when the expression is built.
        /// </summary>
        Dictionary<string,string> fillercolumns=new Dictionary<string, string>();

        /// <summary>
        /// Opens a popup textbox under the named column's header, or under column 0 if no name
        /// matches, filled with the current filter. Enter fires filter with "column;text", and
        /// leaving the box deletes the popup.
        /// </summary>
        public void ShowFilter(string column)
        {
            string filterText=fillercolumns.ContainsKey(column)?fillercolumns[column]:"";
            var oparent=Columns[0];
            foreach(var it in Columns)
            {
                if(it.Name==column)
                {
                    oparent=it;
                }
            }
            var box=dom.SetClient("<r  border='gray'  fill='white' position='"+oparent.X+","+
                                    (oparent.Y+oparent.Height)+"' layout='line' shadow='gray' padding=4><txbox width=250 filter='"+column+
                                    "' onleave='ctr.Parent.Delete()' onenter='ctr.Host.Fire(\"filter\",ctr.filter+\";\"+ctr.text)' text='' loaded='ctr.SetFocus()'"+
                                    "  /></r>");
            box.GetByTag("txbox")[0].SetValue("text",filterText);                                
        }
        /// <summary>
        /// Builds one expression from every non-empty filter joined with &amp;&amp;. Text starting
        /// with !, &lt;, &gt; or = follows the column name directly; other text becomes a %% match
        /// in quotes, with a leading % dropped. Example: price "&gt;5" and name "ab" give
        /// price&gt;5 &amp;&amp; name%%"ab".
        /// </summary>
        public void Filter(string value)
        {
            string[] vdata=value.Split(';');
            string columnName=vdata[0];
            string columnValue=vdata[1];
            if(fillercolumns.ContainsKey(columnName))
            {
                fillercolumns[columnName]=columnValue;
            }
            else
            {
                fillercolumns.Add(columnName,columnValue);
            }
            string filter="";
            foreach(var kv in fillercolumns)
            {
                if(kv.Value.Length>0)
                {
                    filter+=kv.Key;
                    char rg=kv.Value[0];
                    switch(rg)
                    {
                        case '!':
                        case '<':
                        case '>':
                        case '=':                        
                        filter+=kv.Value;
                        break;
                        case '%':
                        filter+="%%\""+kv.Value.Substring(1)+"\"";
                        break;
                        default:
                        filter+="%%\""+kv.Value+"\"";
                        break;
                    }
                    filter+=" &&";
                }
            }
            // Removes the final " &&" left by the loop.
            filter=filter.TrimEnd(new char[]{'&',' '});
            if(filter.Length>0)
            {
                // Filtering always starts from _Table, so filters replace each other instead of
                // stacking; an empty expression restores the full data.
                table=_Table.Filter(filter);
            }
            else
            {
                table=_Table;                
            }
            F.Message("Count="+table.Count);
            ColumnStatus();
            // The view starts again at the top, and SetClient("") removes the filter popup.
            Start=0;
            CreateCells(0);
            dom.SetClient("");
        }
        string lastQuery="";
        /// <summary>
        /// Opens a query window holding the last query and suggesting column names. Ctrl+Enter
        /// fires query on this table's DOM, which is passed in as tb.
        /// </summary>
        public void ShowQuery(string columns)
        {
            win=F.Window("Query","<txbox dock='fill'  onctrlenter='ctr.tb.Fire(\"query\",ctr.text)' borderradius=0  text='' loaded='ctr.SetFocus()' bodyistext=true  >"+lastQuery+"</txbox>");
            DOM box=(DOM)win.GetByTag("txbox")[0];
            win.SetValue("height",200);
            win.SetValue("width",600);
            box.SetValue("lookup",table.GetNames());
            box.SetValue("lookupmode","insert");
            box.SetValue("tb",dom);
        }
        /// <summary>
        /// Shows the result of table.Columns(query) in a new table window, remembers the query for
        /// next time and closes the window held in win.
        /// </summary>
        public void Query(string query)
        {
            var otable=table.Columns(query);
            F.ShowTable("Query",otable);
            lastQuery=query;
            win.Delete();
        }
        /// <summary>
        /// Opens a read-only window showing the view's summary text from Info.
        /// </summary>
        public void ShowInfo(string columns)
        {
            win=F.Window("Info","<txbox dock='fill' mousewheel='scroll'  text='' loaded='ctr.SetFocus()' borderradius=0 container=true  bodyistext=true ></txbox>");
            DOM box=(DOM)win.GetByTag("txbox")[0];
            box.SetValue("text",table.Info());
        }
        /// <summary>
        /// Opens a window with field details for the given column from the view's metadata.
        /// </summary>
        public void ShowInfoField(string columns)
        {
            win=F.Window("Info","<txbox dock='fill'  mousewheel='scroll' text='' loaded='ctr.SetFocus()' borderradius=0 container=true  bodyistext=true ></txbox>");
            DOM box=(DOM)win.GetByTag("txbox")[0];
            box.SetValue("text",table.GetMeta().InfoField(columns));
        }
        /// <summary>
        /// Same popup placement as ShowFilter; Enter fires tran with "column;text".
        /// </summary>
        public void ShowTran(string column)
        {
            var oparent=Columns[0];
            foreach(var it in Columns)
            {
                if(it.Name==column)
                {
                    oparent=it;
                }
            }
            dom.SetClient("<r  border='gray'  fill='white' position='"+oparent.X+","+
                                    (oparent.Y+oparent.Height)+"' layout='line' shadow='gray' padding=4><txbox width=250 tran='"+column+
                                    "' onleave='ctr.Parent.Delete()' onenter='ctr.Host.Fire(\"tran\",ctr.tran+\";\"+ctr.text)' text='' loaded='ctr.SetFocus()'"+
                                    "  /></r>");
        }
        /// <summary>
        /// Runs over every row of _Table, not just the filtered view. Each trimmed, non-empty value
        /// of the column is replaced by the result of F.GoogleTranlate; null and blank values stay
        /// unchanged. Cells are then rebuilt.
        /// </summary>
        public void Tran(string value)
        {
            string[] vdata=value.Split(';');
            string columnName=vdata[0];
            string columnValue=vdata[1];
            foreach(var o in _Table)
            {
                var raw=o.GetValue(columnName);
                if(raw==null) continue;
                string v=raw.ToString().Trim();
                if(v.Length>0)
                {
                o.Set(columnName,F.GoogleTranlate(v,"ja","vi"));
                }
            }
            CreateCells(Start);
        }
    }
}
