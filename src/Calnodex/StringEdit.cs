/*
 * Edits the text of a DrObj from raw key events: caret moves, selection, clipboard, undo and redo,
 * tag wrapping, brace formatting and an autocomplete list. The caret is Start and the selection is
 * a signed _Length counted from it, so the other end of a selection is Start + _Length. Load reads
 * the position from a DrObj. OnKeyDown handles command and navigation keys, then OnKeyPress
 * inserts typed characters, and each writes the position back through UpdatePosition and the text
 * through Draw.SetText. OnKeyDown sets flag so the following OnKeyPress skips a key it already
 * handled, and leaves a Command word for the caller. The lookup methods build FilterList from
 * Data, and LookupSelect writes the chosen entry into the text.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Calnodex {
   public class StringEdit {
      /// <summary>
      /// The edited object: Text reads and writes its dom, and positions are written back to its
      /// Start, End and Curr.
      /// </summary>
      DrObj Draw;
      /// <summary>
      /// -1 means no limit; otherwise Insert(char) drops a typed character that would make Text
      /// longer than this.
      /// </summary>
      public int MaxLength = -1;
      public int Start;
      /// <summary>
      /// Signed selection length from the caret: positive selects Start..Start+_Length to the
      /// right, negative selects Start+_Length..Start to the left, and zero is a bare caret.
      /// Example: Start 5 and _Length -3 select indices 2 to 4 with the caret after them.
      /// </summary>
      public int _Length;
      /// <summary>
      /// The getter returns "" while no DrObj or dom is loaded; the setter needs both to be set.
      /// </summary>
      public string Text {
         get {
            if (Draw == null || Draw.dom == null) { return ""; }
            return Draw.dom.Text;
         }
         set {
            Draw.dom.Text = value;
         }
      }
      public int Length {
         get {
            return _Length;
         }
         set {
            _Length = value;
         }
      }
      /// <summary>
      /// Set to a word such as "paste", "left", "lookup" or "closeclient" so the caller can react;
      /// cleared at the start of each key down.
      /// </summary>
      public string Command = "";
      /// <summary>
      /// True when OnKeyDown handled the key itself; OnKeyPress then skips inserting the character,
      /// e.g. for Ctrl+Space, or for Enter in a single-line object.
      /// </summary>
      public bool flag;
      /// <summary>
      /// True when the current key down changed Text; OnKeyDown then calls Draw.SetText after its
      /// switch.
      /// </summary>
      public bool isChange;
      /// <summary>
      /// When set, caret moves and backspace step over whole tags from '&lt;' to '&gt;' instead of
      /// single characters.
      /// </summary>
      public bool isHTML;
      public object Data;
      /// <summary>
      /// Index into FilterList of the highlighted lookup entry; -1 means none is highlighted.
      /// </summary>
      public int SelectedIndex = -1;
      public List<object> FilterList = new List<object>();
      /// <summary>
      /// Empty accepts any typed character; otherwise OnKeyPress inserts only the characters in
      /// this string.
      /// </summary>
      public string AcceptChars = "";
      public bool HasLookup;
      public LookupType LookupMode;
      /// <summary>
      /// Index in Text from which LookupSelect replaces the typed prefix; how it is used differs
      /// per LookupMode.
      /// </summary>
      public int LookupStart;
      public bool LookupOn;
      /// <summary>
      /// Set by typing and by Backspace or Delete, and cleared by Load; Return uses it together
      /// with isChange to decide whether to call Draw.PushBind.
      /// </summary>
      public bool MakeChange = false;
      public object Target;
      /// <summary>
      /// Snapshots of Text taken before edits; UndoCurrent points at the snapshot last added by
      /// PushUndo or last restored by Ctrl+Z or Ctrl+Y.
      /// </summary>
      List<string> UndoPool = new List<string>();
      int UndoCurrent = -1;
      /// <summary>
      /// If Curr equals dr.Start, the caret is the left end and _Length is positive; otherwise
      /// _Length is dr.Start - dr.End, which is negative. Example: Start 2, End 6, Curr 6 gives
      /// Start 6 and _Length -4. The object is read-only when its Edit string is empty, and lookup
      /// is enabled only when dr.Lookup is set.
      /// </summary>
      public void Load(DrObj dr) {
         Draw = dr;
         Start = dr.Curr;
         if (dr.Curr == dr.Start) { _Length = dr.End - dr.Start; } else { _Length = -dr.End + dr.Start; }
         Draw.ReadOnly = dr.Edit.Length == 0;
         MakeChange = false;
         if (dr.Lookup != null) {
            HasLookup = true;
            Data = dr.Lookup;
            Target = dr.Target;
         } else { HasLookup = false; Data = null; Target = null; }
      }
      /// <summary>
      /// Writes the selection into another DrObj as an ordered Start and End, with Curr on the
      /// caret, reversing what Load reads; an empty text also resets both scroll offsets to 0.
      /// </summary>
      public void Update(DrObj dr) {
         if (_Length > 0) {
            dr.Start = Start;
            dr.End = Start + _Length;
         } else {
            dr.Start = Start + _Length;
            dr.End = Start;
         }
         dr.Curr = Start;
         if (Text.Length == 0) {
            dr.ScrollH = 0;
            dr.ScrollV = 0;
         }
      }
      /// <summary>
      /// Same mapping as Update but onto the loaded DrObj, so the drawing follows every caret
      /// change; does nothing before Load.
      /// </summary>
      void UpdatePosition() {
         if (Draw == null) { return; }
         if (_Length > 0) {
            Draw.Start = Start;
            Draw.End = Start + _Length;
         } else {
            Draw.Start = Start + _Length;
            Draw.End = Start;
         }
         Draw.Curr = Start;
      }
      public void OnKeyDown(KeyEventArgs e) {
         flag = false;
         isChange = false;
         Command = "";
         switch (e.KeyCode) {
            case Keys.A:
               if (e.Control) { All(); flag = true; }
               break;
            case Keys.C:
               if (e.Control) { Copy(); flag = true; }
               break;
            case Keys.V:
               // Paste and the other editing shortcuts below need a writable object; Ctrl+A and
               // Ctrl+C do not.
               if (!Draw.ReadOnly && e.Control) {
                  PushUndo();
                  Paste();
                  flag = true;
                  isChange = true;
                  Command = "paste";
               }
               break;
            case Keys.B:
               // Toggles bold: a selection already wrapped in "<b>" and "</b>" is unwrapped, and
               // anything else is wrapped; 7 is the two tags' combined length. Insert replaces the
               // selection and leaves the caret after the new text, so the negative _Length
               // reselects exactly what was inserted. Example: selecting "hi" inserts "<b>hi</b>"
               // and sets _Length to -9.
               if (!Draw.ReadOnly && e.Control) {
                  string s = GetSelectedText();
                  if (s.StartsWith("<b>") && s.EndsWith("</b>")) {
                     string s2 = s.Substring(3, s.Length - 7);
                     Insert(s2);
                     _Length = -s2.Length;
                  } else {
                     Insert("<b>" + s + "</b>");
                     _Length = -(s.Length + 7);
                  }
                  flag = true;
                  isChange = true;
               }
               break;
            case Keys.I:
               // Same toggle as Ctrl+B, with "<i>" tags.
               if (!Draw.ReadOnly && e.Control) {
                  string s = GetSelectedText();
                  if (s.StartsWith("<i>") && s.EndsWith("</i>")) {
                     string s2 = s.Substring(3, s.Length - 7);
                     Insert(s2);
                     _Length = -s2.Length;
                  } else {
                     Insert("<i>" + s + "</i>");
                     _Length = -(s.Length + 7);
                  }
                  flag = true;
                  isChange = true;
               }
               break;
            case Keys.U:
               // Same toggle as Ctrl+B, with "<u>" tags.
               if (!Draw.ReadOnly && e.Control) {
                  string s = GetSelectedText();
                  if (s.StartsWith("<u>") && s.EndsWith("</u>")) {
                     string s2 = s.Substring(3, s.Length - 7);
                     Insert(s2);
                     _Length = -s2.Length;
                  } else {
                     Insert("<u>" + s + "</u>");
                     _Length = -(s.Length + 7);
                  }
                  flag = true;
                  isChange = true;
               }
               break;
            case Keys.X:
               if (!Draw.ReadOnly && e.Control) {
                  PushUndo();
                  Cut();
                  flag = true;
                  isChange = true;
               }
               break;
            case Keys.Z:
               // Undo. When the pointer is still on the newest snapshot and the text has changed
               // since, the current text is appended first so Ctrl+Y can return to it. Example:
               // snapshot "a", then typing gives "ab"; Ctrl+Z appends "ab" and restores "a" with
               // UndoCurrent 0, and Ctrl+Y moves to 1 and restores "ab". Otherwise the pointer
               // steps back one, stopping at the oldest snapshot.
               if (!Draw.ReadOnly && e.Control) {
                  if (UndoPool.Count > 0) {
                     if (UndoCurrent == UndoPool.Count - 1 && UndoPool[UndoCurrent] != Text) { UndoPool.Add(Text); } else if (UndoCurrent > 0) { UndoCurrent--; }
                     Text = UndoPool[UndoCurrent];
                     isChange = true;
                     // The restored text may be shorter, so a caret past its end is pulled back
                     // and the selection dropped.
                     if (Start >= Text.Length) {
                        Start = Text.Length;
                        _Length = 0;
                     }
                  }
                  flag = true;
               }
               break;
            case Keys.Y:
               // Redo steps forward one snapshot when there is one; otherwise it re-applies the
               // current snapshot.
               if (!Draw.ReadOnly && e.Control) {
                  if (UndoPool.Count > 0) {
                     if (UndoCurrent + 1 < UndoPool.Count) { UndoCurrent++; }
                     Text = UndoPool[UndoCurrent];
                     isChange = true;
                     if (Start >= Text.Length) {
                        Start = Text.Length;
                        _Length = 0;
                     }
                  }
                  flag = true;
               }
               break;
            // Ctrl+Home goes to the start of the text, and Home goes to the start of the caret's
            // line; with Shift, ShiftPosition keeps the other selection end in place.
            case Keys.Home:
               if (e.Control) {
                  if (e.Shift) {
                     ShiftPosition(0);
                  } else {
                     _Length = 0;
                     Start = 0;
                  }
               } else {
                  int ni = GetHomeIndex(Start);
                  if (e.Shift) {
                     ShiftPosition(ni);
                  } else {
                     _Length = 0;
                     Start = ni;
                  }
               }
               flag = true;
               Command = "home";
               break;
            // Ctrl+End goes to the end of the text, and End goes to GetEndIndex of the caret,
            // which on a line ending in CRLF is the '\r' index just after the visible text.
            case Keys.End:
               if (e.Control) {
                  if (e.Shift) {
                     ShiftPosition(Text.Length);
                  } else {
                     Start = Text.Length;
                     _Length = 0;
                  }
               } else {
                  if (e.Shift) { ShiftPosition(GetEndIndex(Start)); } else { Start = GetEndIndex(Start); _Length = 0; }
               }
               flag = true;
               Command = "end";
               break;
            case Keys.Left:
               //Text might modified externally:
               if (Start > Text.Length) {
                  Start = Text.Length;
               }

               // With Shift the other end stays put: _Length grows by the distance moved left.
               // Example: Start 5, _Length 0, one step left gives Start 4 and _Length 1, still
               // ending at 5.
               if (e.Shift) {
                  int ls = Start;
                  if (e.Control) {
                     Start = PreviousWord();
                  } else { PreviousChar(); }
                  _Length -= (Start - ls);
               } else {
                  if (e.Control) {
                     Start = PreviousWord();
                  } else { PreviousChar(); }
                  _Length = 0;
               }
               flag = true;
               Command = "left";
               break;
            case Keys.Right:
               // Mirror of Left: moving right shrinks _Length by the distance moved, so Start +
               // _Length stays fixed.
               if (e.Shift) {
                  int ls = Start;
                  if (e.Control) {
                     Start = NextWord();
                  } else { NextChar(); }
                  _Length -= (Start - ls);
               } else {
                  if (e.Control) {
                     Start = NextWord();
                  } else {
                     // With a rightward selection the caret first jumps to the selection's right
                     // end, so Right lands one character past it; a leftward selection already has
                     // the caret there.
                     if (_Length > 0) {
                        Start += _Length;
                        NextChar();
                     } else { NextChar(); }
                  }
                  _Length = 0;
               }
               flag = true;
               Command = "right";
               break;
            case Keys.Up:
               // While the lookup list is open, Up moves the highlight and stops at -1, meaning
               // nothing is highlighted; "lookup" is reported only when the index changed.
               if (HasLookup && LookupOn) {
                  int ni = SelectedIndex - 1;
                  ni = Math.Max(-1, ni);
                  if (ni != SelectedIndex) {
                     SelectedIndex = ni;
                     Command = "lookup";
                  }
               } else
                  if (Draw != null && Draw.RowIndex >= 0) {
                  Command = "cellup";
                  if (Draw.Parent != null && Draw.Parent.Parent != null) {
                     Draw.Parent.Parent.Parent.OnEvent(Command, this, e);
                  }
                  flag = true;
               } else {
                  GoUp(e.Shift);
                  flag = true;
                  Command = "up";
               }
               break;
            case Keys.Down:
               // Down stops at the last filtered entry; with an empty FilterList the bound is -1,
               // so the index does not change.
               if (HasLookup && LookupOn) {
                  int ni = SelectedIndex + 1;
                  ni = Math.Min(FilterList.Count - 1, ni);
                  if (ni != SelectedIndex) {
                     SelectedIndex = ni;
                     Command = "lookup";
                  }
               } else
                  if (Draw != null && Draw.RowIndex >= 0) {
                  Command = "celldown";
                  if (Draw.Parent != null && Draw.Parent.Parent != null) {
                     Draw.Parent.Parent.Parent.OnEvent(Command, this, e);
                  }
                  flag = true;
               } else {
                  GoDown(e.Shift);
                  flag = true;
                  Command = "down";
               }
               break;
            case Keys.Back:
               // The snapshot comes first so Ctrl+Z can restore the text. A selection is removed
               // as a whole; otherwise one character, or a CRLF pair, before the caret is removed.
               // With lookup enabled the list is refiltered and the command becomes "lookup".
               if (!Draw.ReadOnly) {
                  PushUndo();
                  if (_Length != 0) { DeleteSelectedText(); } else { DeleteBack(); }
                  flag = true;
                  isChange = true;
                  MakeChange = true;
                  Command = "back";
                  if (HasLookup) {
                     LookupFilter();
                     Command = "lookup";
                  }
               }
               break;
            case Keys.Delete:
               // Same as Backspace, but removes forward from the caret.
               if (!Draw.ReadOnly) {
                  PushUndo();
                  if (_Length != 0) { DeleteSelectedText(); } else { Delete(); }
                  flag = true;
                  isChange = true;
                  MakeChange = true;
                  Command = "delete";
                  if (HasLookup) {
                     LookupFilter();
                     Command = "lookup";
                  }
               }
               break;
            case Keys.Return:
               // Enter first applies any highlighted lookup entry, then calls Draw.PushBind only
               // if the text was changed. In a single-line object flag stops OnKeyPress from
               // inserting a line break; in a multiline one the key press inserts "\r\n".
               LookupSelect();
               if (isChange || MakeChange) {
                  Draw.PushBind();
               }
               if (!Draw.IsMultiline) {
                  flag = true;
               }
               if (Draw.IsTougle) {
                  Draw.Tougle();
               }
               break;
            case Keys.Space:
               if (Draw.IsTougle) {
                  Draw.Tougle();
               }
               // Ctrl+Space opens the lookup list for the current prefix, and flag keeps the space
               // out of the text.
               if (HasLookup && e.Control) {
                  LookupOn = true;
                  flag = true;
                  LookupShow(' ');
               }
               break;
            case Keys.Escape:
               // Escape closes the lookup list, calls Draw.LoadBind when BindName is non-empty,
               // and empties the undo history.
               if (HasLookup) {
                  flag = true;
                  SelectedIndex = -1;
                  Command = "closeclient";
                  FilterList.Clear();
                  LookupOn = false;
               }
               if (Draw.BindName.Length > 0) {
                  Draw.LoadBind();
               }
               UndoPool.Clear();
               break;
         }
         // Every case ends here: the DrObj gets the new position, and gets the text only when a
         // case marked it changed.
         UpdatePosition();
         if (isChange) {
            Draw.SetText(Text);
         }
      }
      /// <summary>
      /// Inserts the typed character unless OnKeyDown already handled the key. A character outside
      /// a non-empty AcceptChars returns early, after the undo snapshot has already been taken.
      /// Otherwise MakeChange is set and the lookup is updated, even when flag or read-only meant
      /// nothing was inserted.
      /// </summary>
      public void OnKeyPress(KeyPressEventArgs e) {
         if (flag == false) {
            if (!this.Draw.ReadOnly) {
               PushUndo();
               if (AcceptChars.Length == 0) {
                  Insert(e.KeyChar);
               } else {
                  if (AcceptChars.IndexOf(e.KeyChar) == -1) {
                     return;
                  } else {
                     Insert(e.KeyChar);
                  }
               }
               UpdatePosition();
               if (Draw.IsText) {
                  Draw.Value = Text;
               }
               this.Draw.SetText(Text);
            }
         }
         MakeChange = true;
         LookupShow(e.KeyChar);
      }
      /// <summary>
      /// Appends the current text as the newest snapshot and points UndoCurrent at it, so the next
      /// Ctrl+Z starts from the newest state.
      /// </summary>
      public void PushUndo() {
         UndoPool.Add(Text);
         UndoCurrent = UndoPool.Count - 1;
      }
      #region Commands
      /// <summary>
      /// In Code mode the list opens only on '.' or '('; later characters refilter a list that is
      /// already open. Other modes open the list on every character.
      /// </summary>
      public void LookupShow(char c) {
         if (HasLookup) {
            if (LookupMode == LookupType.Code) {
               if (c == '.' || c == '(') { LookupOn = true; }
               LookupFilter();
               Command = "lookup";
            } else {
               LookupOn = true;
               LookupFilter();
               Command = "lookup";
            }
         }
      }
      /// <summary>
      /// Rebuilds FilterList from Data for the word being typed; when Data is an Objs, the list is
      /// left as it is. Entries whose lowercase text starts with the prefix come first, followed by
      /// those containing it further in; an empty prefix keeps every non-null entry in its original
      /// order. SelectedIndex goes back to -1.
      /// </summary>
      public void LookupFilter() {
         if (HasLookup) {
            if (Data != null || LookupMode == LookupType.Code) {
               if (Data is Objs) {
                  return;
               }
               FilterList = new List<object>();
               string s = Text;
               switch (LookupMode) {
                  // The word runs from just after the index F.LastIndexOf returns up to the
                  // character at ne. At the end of the text ne is pulled back one so it stays a
                  // valid index. A result of 0 or less takes the whole trimmed text as the word,
                  // with LookupStart 0.
                  case LookupType.Insert:
                     if (Text.Length == 0) { LookupStart = 0; } else {
                        int ne = Start;
                        if (Start == Text.Length) { ne--; }
                        int h = F.LastIndexOf(Text, " +-*/?:%(){}[].&^|&,;\n\r", ne);
                        if (h > 0) {
                           LookupStart = h;
                           s = Text.Substring(h + 1, Math.Max(0, ne - h)).TrimStart();
                        } else {
                           LookupStart = 0;
                           s = s.TrimStart();
                        }
                     }
                     break;
                  // With the list closed, FilterList stays empty. Otherwise the text from the line
                  // start to the caret is parsed, and only its last token is used. A token without
                  // children that ends in "(" switches Data to F.Functions(), and any other
                  // childless token switches it to Fi.ReflectAllObjFull(Target). A token with
                  // children loses its last child and is passed to Fi.GetValueS, and the result is
                  // reflected with an empty prefix.
                  case LookupType.Code:
                     if (!LookupOn) { return; }
                     if (Text.Length == 0) { LookupStart = 0; } else {
                        int ne = Start;
                        if (Start == Text.Length) { ne--; }
                        string pText = LeftText();
                        // ls is the index in Text where pText starts; it moves along with pText so
                        // LookupStart ends up as an index into the whole text.
                        int ls = Start - pText.Length;
                        bool isF = false;
                        if (pText.Trim().Length > 0) {
                           List<List<Code.Tiken>> ss = Fi.Parser(pText);
                           List<Code.Tiken> l = ss[ss.Count - 1];
                           if (l.Count > 0) {
                              Code.Tiken t = l[l.Count - 1];
                              pText = pText.Substring(t.StartIndex);
                              ls = Start - pText.Length;
                              if (t.Childs == null) {
                                 if (pText.EndsWith("(")) {
                                    Data = F.Functions();
                                    isF = true;
                                    s = t.ToString();
                                 } else {
                                    Data = Fi.ReflectAllObjFull(Target);
                                    s = t.ToString();
                                 }
                              } else {//Reflect existing variable
                                 Code.Tiken last = t.Childs[t.Childs.Count - 1];
                                 t.Childs.Remove(last);
                                 object obj = Fi.GetValueS(Target, t);
                                 if (obj != null) {
                                    Data = Fi.ReflectAll(obj);
                                    s = "";
                                 } else { Data = null; }
                              }
                           } else {
                              Data = null;
                           }

                        }
                        if (Text[ne] == ' ' || isF) { ne--; }
                        // For a function list the search starts two characters earlier, and s
                        // keeps the token text instead of the substring; any leading '.' is then
                        // removed from the prefix.
                        int h = F.LastIndexOf(pText, " +-*/?:%(){}[].&^|&,;\n\r", pText.Length - (isF ? 2 : 0));
                        if (h > 0) {
                           ls += (h + 1);
                           LookupStart = ls;
                           if (!isF) {
                              s = pText.Substring(h);
                           }
                           s = s.TrimStart('.');
                        } else { LookupStart = ls; }
                     }
                     break;
               }
               // Matching ignores case: entries are lowercased too before the ordinal comparisons.
               s = s.ToLower();
               if (Data != null) {
                  foreach (object obj in (System.Collections.IEnumerable)Data) {
                     if (obj != null) {
                        string t = obj.ToString().ToLower();
                        if (t.IndexOf(s, StringComparison.Ordinal) == 0) {
                           FilterList.Add(obj);
                        }
                     }
                  }
                  // The second pass takes only matches found after position 0, so no entry is
                  // added twice.
                  foreach (object obj in (System.Collections.IEnumerable)Data) {
                     if (obj != null) {
                        string t = obj.ToString().ToLower();
                        if (t.IndexOf(s, StringComparison.Ordinal) > 0) {
                           FilterList.Add(obj);
                        }
                     }
                  }
               }
               SelectedIndex = -1;
            }
         }
      }
      /// <summary>
      /// Applies the highlighted entry. Flat and Choice replace the whole text and Draw.Value.
      /// Insert replaces everything after the delimiter at LookupStart up to the caret with a space
      /// plus the entry. Example: in "a+co" with caret 4 and LookupStart 1, choosing "count" gives
      /// "a+ count" with caret 1+5+2 = 8. At LookupStart 0 no space is added. Code replaces
      /// LookupStart up to the caret with the entry. Afterwards the list is refiltered and
      /// "closeclient" is reported; without a valid highlight the list is just marked closed.
      /// </summary>
      public void LookupSelect() {
         if (HasLookup && SelectedIndex >= 0 && FilterList.Count > SelectedIndex) {
            string s = FilterList[SelectedIndex].ToString();
            if (LookupMode == LookupType.Flat || LookupMode == LookupType.Choice) {
               Draw.Value = s;
               Text = s;
               Draw.SetText(Text);
               Start = Text.Length;
               _Length = 0;
               UpdatePosition();
               isChange = true;
               LookupOn = false;
            } else if (LookupMode == LookupType.Insert) {
               if (LookupStart == 0) {
                  Text = Text.Remove(LookupStart, Math.Max(0, Start - LookupStart));
                  Text = Text.Insert(LookupStart, s);
                  Start = LookupStart + s.Length;
               } else {
                  Text = Text.Remove(LookupStart + 1, Math.Max(0, Start - LookupStart - 1));
                  Text = Text.Insert(LookupStart + 1, " " + s);
                  Start = LookupStart + s.Length + 2;
               }
               Draw.SetText(Text);
               _Length = 0;
               UpdatePosition();
               isChange = true;
               LookupOn = false;
            } else if (LookupMode == LookupType.Code) {
               Text = Text.Remove(LookupStart, Start - LookupStart);
               Text = Text.Insert(LookupStart, s);
               Start = LookupStart + s.Length;
               Draw.SetText(Text);
               _Length = 0;
               UpdatePosition();
               LookupOn = false;
               isChange = true;
            }
            LookupFilter();
            flag = true;
            Command = "closeclient";
            return;
         }
         LookupOn = false;
      }
      #endregion
      #region Commands
      /// <summary>
      /// Selects everything with the caret at the end, so _Length is minus the text length.
      /// </summary>
      public void All() {
         Start = Text.Length;
         _Length = -Text.Length;
         UpdatePosition();
      }
      /// <summary>
      /// Selects the line when the caret is at the end of the text or on a space or line break;
      /// otherwise selects the word around the caret.
      /// </summary>
      public void DB() {
         if (Start == Text.Length || (Start >= 0 && Start < Text.Length && (Text[Start] == ' ' || Text[Start] == '\n' || Text[Start] == '\r'))) {
            SelectLine(Start);
         } else {
            SelectWord(Start);
         }
      }
      public void SelectLine() {
         SelectLine(Start);
         UpdatePosition();
      }
      public string SelectedLine() {
         SelectLine();
         return GetSelectedText();
      }
      /// <summary>
      /// Selects from the line start through the index GetEndIndex returns. On the last line the
      /// extra 1 can reach past the text, which GetSelectedText clips. Example: in "ab\r\ncd" a
      /// caret at 0 selects 3 characters, "ab\r".
      /// </summary>
      private void SelectLine(int position) {
         int nH = GetHomeIndex(position);
         int nE = GetEndIndex(position);
         Start = nH;
         _Length = nE - nH + 1;
         UpdatePosition();
      }
      /// <summary>
      /// The left edge stops at a space, '=', '\n', ',' or '('; the right edge stops at a space,
      /// '=', ',', ')', '(', '\r' or ':'. Any exception from indexing is caught and ignored.
      /// </summary>
      private void SelectWord(int position) {
         try {
            if (Text.Length == 0) {
               Start = 0;
               _Length = 0;
               return;
            }
            int nH;
            int nE;
            nH = position;
            if (nH >= Text.Length) { nH = Text.Length - 1; }
            if (Text[nH] == '\n') { nH--; }
            while (nH > 0 && nH < Text.Length && (Text[nH] != ' ' && Text[nH] != '=' && Text[nH] != '\n' && Text[nH] != ',' && Text[nH] != '(')) {
               nH--;
            }
            // The left scan stops above 0 only on a delimiter, and this condition holds whenever
            // nH is above 0, so nH moves to the first character after that delimiter.
            if (nH > 0 && (nH < Text.Length && Text[nH] == ' ' || Text[nH] == '=' || Text[nH] == '\n' || Text[nH] != ',' || Text[nH] != '(')) {
               nH++;
            }
            nE = position;
            while (nE < Text.Length && (Text[nE] != ' ' && Text[nE] != '=' && Text[nE] != ',' && Text[nE] != ')' && Text[nE] != '(' && Text[nE] != '\r' && Text[nE] != ':')) {
               nE++;
            }
            Start = nH;
            _Length = nE - nH;
            UpdatePosition();
         } catch {
         }
      }
      /// <summary>
      /// Copies only a non-empty selection, since Clipboard.SetText rejects empty text; returns the
      /// selection either way.
      /// </summary>
      public string Copy() {
         string selected = GetSelectedText();
         if (selected.Length > 0) { Clipboard.SetText(selected); }
         return selected;
      }
      /// <summary>
      /// Replaces the selection with the clipboard text.
      /// </summary>
      public void Paste() {
         Insert(System.Windows.Forms.Clipboard.GetText());
         UpdatePosition();
         Draw.SetText(Text);
      }
      public void Clear() {
         this.Text = "";
         Start = 0;
         _Length = 0;
         UpdatePosition();
         Draw.SetText(Text);
      }
      /// <summary>
      /// Puts the selection on the clipboard, clamped to the text, then deletes it and returns it;
      /// an empty selection just returns "".
      /// </summary>
      public string Cut() {
         if (_Length > 0) {
            System.Windows.Forms.Clipboard.SetText(Text.Substring(Start, Math.Min(_Length, Text.Length - Start)));
         }
         if (_Length < 0) {
            System.Windows.Forms.Clipboard.SetText(Text.Substring(Math.Max(0, Start + _Length), Math.Min(-_Length, Text.Length)));
         }
         string sele = GetSelectedText();
         DeleteSelectedText();
         UpdatePosition();
         Draw.SetText(Text);
         return sele;
      }
      /// <summary>
      /// Removes the selection and leaves a bare caret at its left end. Example: Start 5 and
      /// _Length -3 remove indices 2 to 4 and leave Start 2. A caret past the end is first pulled
      /// back to Text.Length.
      /// </summary>
      public void DeleteSelectedText() {
         if (Start > Text.Length) { Start = Text.Length; }
         if (_Length > 0) {
            Text = Text.Remove(Start, Math.Min(Text.Length - Start, _Length));
            _Length = 0;
         }
         if (_Length < 0) {
            Start += _Length;
            if (Start < 0) { Start = 0; }
            int len = Math.Min(-_Length, Text.Length);
            Text = Text.Remove(Start, len);
            _Length = 0;
         }
         UpdatePosition();
         Draw.SetText(Text);
      }
      /// <summary>
      /// Inserts "\r\n" plus text at GetEndIndex of the caret's line, so the new line follows the
      /// current one. A null text only moves the caret.
      /// </summary>
      public void InsertLine(object text) {
         Start = GetEndIndex(Start);
         _Length = 0;
         if (text == null) { return; }
         Insert("\r\n" + text.ToString());
      }
      /// <summary>
      /// Forward delete that does not refresh the DrObj; OnKeyDown does that after its switch. A
      /// rightward selection ending between '\r' and '\n' grows by one so the pair is not split,
      /// and a bare caret on '\r' removes two characters.
      /// </summary>
      public void Delete() {
         if (_Length > 0) {
            try {
               if (Start + _Length < Text.Length
                   && Text[Start + _Length - 1] == '\r'
                   && Text[Start + _Length] == '\n') {
                  _Length++;
               }
            }
            catch { }
            if (Start < 0) { Start = 0; }
            Text = Text.Remove(Start, Math.Min(Text.Length - Start, _Length));
            _Length = 0;
         } else if (_Length == 0) {
            if (Start >= 0 && Start < Text.Length) {
               char c = Text[Start];
               if (c == '\r' && Start < Text.Length - 1) {
                  Text = Text.Remove(Start, 2);
               } else {
                  Text = Text.Remove(Start, 1);
               }
            }
         } else if (_Length < 0) {
            Start += _Length;
            if (Start < 0) { Start = 0; }
            int len = Math.Min(-_Length, Text.Length);
            Text = Text.Remove(Start, len);
            _Length = 0;
         }
      }
      /// <summary>
      /// Removes the character before the caret; at position 0 nothing is removed. In HTML mode a
      /// '&gt;' at the new caret makes it jump to one before the matching '&lt;', so the character
      /// before the tag is removed instead; e.g. "a&lt;b&gt;" with caret 4 loses the 'a'. A '\n'
      /// there is removed together with the character before it, as a CRLF pair.
      /// </summary>
      public void DeleteBack() {
         Start--;
         if (Start < 0) { Start = 0; return; }
         if (isHTML && Text.Length > 0) {
            while (Start > 0 && Text[Start] == '>') {
               int nT = Text.LastIndexOf('<', Start - 1);
               if (nT > 0) {
                  Start = nT - 1;
               } else { break; }
            }
         }
         if (Text.Length > 0) {
            if (Start < Text.Length && Text[Start] == '\n') {
               Start--;
               Text = Text.Remove(Start, 2);
            } else
               if (Start < Text.Length) {
               Text = Text.Remove(Start, 1);
            }
         }
      }
      /// <summary>
      /// Replaces the selection with c. Enter arrives as '\r' and is stored as "\r\n" with the
      /// caret after both characters, without the MaxLength check.
      /// </summary>
      void Insert(char c) {
         DeleteSelectedText();
         if (c == '\r') {
            Text = Text.Insert(Start, "\r\n");
            Start++;
            Start++;
         } else {
            if (Start < 0) { Start = 0; } else if (Start > Text.Length) { Start = Text.Length; }
            if (MaxLength == -1
                || Text.Length + 1 <= MaxLength) {
               Text = Text.Insert(Start, c.ToString());
               Start++;
            }
         }
         #region Format Code
         // Typing '}' passes the text from F1.FindBeginBraceIndex up to the caret through
         // F1.FormatBrace, writes the result back, and puts the caret at its end.
         if (c == '}') {
            int iBegin = F1.FindBeginBraceIndex(Text, Start - 1);
            if (iBegin >= 0) {
               string sLeft = Text.Substring(iBegin, (Start - iBegin));
               Text = Text.Remove(iBegin, Start - iBegin);
               sLeft = F1.FormatBrace(sLeft, 0);
               Text = Text.Insert(iBegin, sLeft);
               Start = iBegin + sLeft.Length;
            }
         }
         #endregion
      }
      /// <summary>
      /// Replaces the selection with text, puts the caret after it and refreshes the DrObj.
      /// </summary>
      void Insert(string text) {
         DeleteSelectedText();
         if (Start < 0) { Start = 0; }
         Text = Text.Insert(Start, text);
         Start += text.Length;
         if (_Length > 0) { Start += _Length; }
         _Length = 0;
         UpdatePosition();
         Draw.SetText(Text);
      }
      /// <summary>
      /// Inserts after the selection without removing it; with a rightward selection the caret
      /// first moves to its right end. The selection is dropped afterwards.
      /// </summary>
      public void InsertAfter(string text) {
         if (_Length > 0) { Start += _Length; }
         Text = Text.Insert(Start, text);
         Start += text.Length;
         _Length = 0;
         UpdatePosition();
         Draw.SetText(Text);
      }
      /// <summary>
      /// Steps over any '\r' first, so one press crosses "\r\n"; e.g. in "ab\r\ncd" caret 2 becomes
      /// 4. In HTML mode, landing on '&lt;' jumps past the next '&gt;'.
      /// </summary>
      public void NextChar() {
         if (Start >= 0) {
            while (Start < Text.Length && Text[Start] == '\r') {
               Start++;
            }
         }
         if (Start < Text.Length) {
            Start++;
            if (isHTML && Start < Text.Length && Text[Start] == '<') {
               int nT = Text.IndexOf('>', Start + 1);
               if (nT > 0) {
                  Start = nT + 1;
               }
            }
         }
      }
      /// <summary>
      /// On '{' jumps to what F1.FindEndBraceIndex returns from the next character, or to the end
      /// of the text when that is -1. Otherwise it goes just after the next space found from Start
      /// + 1, or to the end of the text.
      /// </summary>
      public int NextWord() {
         if (Start < Text.Length && Text[Start] == '{') {
            int i; i = F1.FindEndBraceIndex(Text, Start + 1);
            if (i > 0) {
               return i;
            }
            if (i == -1 && Text.Length > 0) { return Text.Length; }
         } else {
            int iEnter;
            iEnter = Text.IndexOf(' ', Math.Max(0, Math.Min(Text.Length - 1, Start + 1)));
            if (iEnter > 0) {
               return iEnter + 1;
            }
            if (iEnter == -1 && Text.Length > 0) { return Text.Length; }
         }
         return Text.Length;
      }
      /// <summary>
      /// A line break at or just before the caret costs an extra step, so CRLF is crossed in one
      /// press; e.g. in "ab\r\ncd" caret 4 moves to 2, the end of "ab". In HTML mode, landing on
      /// '&gt;' jumps to one before the matching '&lt;'.
      /// </summary>
      public void PreviousChar() {
         if (Start < Text.Length && Start > 0) {
            if (Text[Start] == '\n' || Text[Start - 1] == '\n') {
               Start--;
            }
         }
         if (Start == Text.Length && Start > 0 && Text[Start - 1] == '\n') { Start--; }
         if (Start > 0) {
            Start--;
            if (isHTML && Text[Start] == '>') {
               int nT = Text.LastIndexOf('<', Start - 1);
               if (nT > 0) {
                  Start = nT - 1;
               }
            }
         }
      }
      /// <summary>
      /// The search starts at Start - 2, so a caret just after a space goes back to the previous
      /// word instead of staying. Example: "one two" with caret 4 searches from 2, finds no space
      /// and returns 0. On '}' it returns F1.FindBeginBraceIndex when that is positive, else 0.
      /// </summary>
      public int PreviousWord() {
         if (Start < Text.Length && Text[Start] == '}') {
            int i; i = F1.FindBeginBraceIndex(Text, Start);
            if (i > 0) {
               return i;
            }
            return 0;
         } else {
            int iEnter;
            iEnter = Text.LastIndexOf(' ', Math.Max(0, Start - 2));
            if (iEnter > 0) {
               return iEnter + 1;
            }
         }
         return 0;
      }
      /// <summary>
      /// Keeps the column: the caret goes to the same offset in the previous line, clipped to ns -
      /// i - 1. Example: in "abc\r\nde" caret 7, at column 2 of "de", moves to 2. On the first line
      /// the caret goes to 0. With shift, _Length changes by the distance so the other end stays.
      /// </summary>
      public void GoUp(bool shift) {
         int ns = GetHomeIndex(Start);
         int po = Start;
         if (ns > 0) {
            int i = GetHomeIndex(ns - 1);
            Start = i + Math.Min(Start - ns, ns - i - 1);
         } else {
            Start = 0;
         }
         if (shift) { _Length += (po - Start); } else { _Length = 0; }
      }
      /// <summary>
      /// The next line starts at GetHomeIndex(ne + 2), which skips the CRLF after the '\r' that
      /// GetEndIndex points to. A result of 0 means there is no next line, so the caret goes to the
      /// end of the text. Otherwise the column is kept, clipped to that line's end. Example:
      /// "abc\r\nde" with caret 2 gives ns2 5, ne2 7 and caret 7.
      /// </summary>
      public void GoDown(bool shift) {
         int ns = GetHomeIndex(Start);
         int np = Start - ns;
         int ne = GetEndIndex(Start);
         int ns2 = GetHomeIndex(ne + 2);
         if (ns2 == 0) { Start = Text.Length; _Length = 0; return; }
         int ne2 = GetEndIndex(ne + 2);
         int ss = Math.Min(ns2 + np, ne2);
         if (shift) { ShiftPosition(ss); } else { Start = ss; _Length = 0; }
      }
      /// <summary>
      /// Moves the caret to position while the other selection end, Start + _Length, stays where it
      /// was. Example: Start 5 and _Length 0 moved to position 2 give _Length 3.
      /// </summary>
      void ShiftPosition(int position) {
         int nSelEnd = Start + _Length;
         Start = position;
         _Length = nSelEnd - Start;
      }
      /// <summary>
      /// Returns the selected text in either direction, clipped to the text; returns "" for an
      /// empty text or no selection.
      /// </summary>
      public string GetSelectedText() {
         if (Text.Length == 0) { return ""; }
         if (_Length > 0) {
            return Text.Substring(Math.Max(0, Start), Math.Min(_Length, Text.Length - Start));
         } else if (_Length < 0) {
            int s = Math.Max(0, Start + _Length);
            return Text.Substring(s, Math.Min(-_Length, Text.Length - s));
         }
         return "";
      }
      #endregion
      /// <summary>
      /// Start index of the line holding position; a position on '\n' counts as part of the line
      /// before it. Positions at 0, below 0 or past the end give 0, and a position equal to the
      /// length scans from the last character.
      /// </summary>
      int GetHomeIndex(int position) {
         if (position < Text.Length && position > 0) {
            if (Text[position] == '\n') {
               position--;
            }
            while (position > 0) {
               if (Text[position] == '\n') {
                  return position + 1;
               }
               position--;
            }
         }  else
         if (position == Text.Length) {
            position--;
            while (position > 0) {
               if (Text[position] == '\n') {
                  return position + 1;
               }
               position--;
            }
         }
         return 0;
      }
      /// <summary>
      /// Index just before the next '\n' from position, which on a CRLF line is its '\r'; no '\n'
      /// ahead, or a negative position, gives Text.Length.
      /// </summary>
      int GetEndIndex(int position) {
         if (position >= 0) {
            while (position < Text.Length) {
               if (Text[position] == '\n') {
                  return Math.Max(0, position - 1);
               }
               position++;
            }
         }
         return Text.Length;
      }
      /// <summary>
      /// Text from the start of the caret's line up to the caret; the Code lookup parses it as the
      /// expression being typed.
      /// </summary>
      public string LeftText() {
         int ns = GetHomeIndex(Start);
         if (ns >= 0) {
            return Text.Substring(ns, Math.Min(Text.Length - ns, Start - ns));
         }
         return Text.Substring(0, Start);
      }
   }
}
