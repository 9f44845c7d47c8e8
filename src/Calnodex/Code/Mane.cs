/*
 * Keeps a cursor (Index and Current) over a list held in Data, which may be an Objs collection, a
 * string array or an object array. Reading Count detects the list type, caches it and, for Objs,
 * turns on key numbering and sorts the keys. GetValue and ID depend on that cached type, so Count
 * must be read before them. Editing operations such as Duplicate, Delete and ID work on Objs only,
 * and Save and Update persist through io.
 */
using System;

namespace Calnodex.Code
{
  public class Mane
  {
    public Object Data;
    public ObjIO io;
    Objs L;
    Object[] L1;
    string[] L2;
    int _Index;
    int _Type = -1;
    object _Current;
    public object Current
    {
      get { return _Current; 
      }
      set
      {


        _Current = value;
      }
    }
    public int Index
    {
      get
      {
        return _Index;
      }
      set {
        // Out-of-range values are ignored, so Index and Current stay unchanged.
        if (value >= 0 && value < Count)
        {
          _Index = value;
          _Current = GetValue();
        }
      
      }
    }
    public int Count
    {
      get
      {
        // Each read has side effects: it resets _Type and, for Objs, sorts the keys again.
        if (Data == null)
          return 0;
        else if (Data is Objs)
        {
          _Type = 0;
          L = (Objs)Data;
          L.KeyAutoNumber = true;
          L.SortKey();
          return L.Count;
        }
        else if (Data is string[])
        {
          _Type = 2;
          L2 = (string[])Data;
     
          return L2.Length;
        }
        else if (Data is object[])
        {
          _Type = 1;
          L1 = (object[])Data;
          return L1.Length;
        }
        else
        {
          _Type = -1;
          return 0;
        }
      }
    }
    //引入 obj之后，索引可能会发生变化
    public object GetValue()
    {
      if (_Type == 0)
        return L[_Index];
      if (_Type == 1)
        return L1[_Index];
      if (_Type == 2)
        return L2[_Index];
      return null;
    }
    public object Next()
    {
      // At the last item nothing moves, and the same Current is returned again.
      if(_Index + 1 < Count)
        Index++;
      return _Current;
    }
    public object Previous()
    {
      if(_Index > 0)
        Index--;
      else
        Index = 0;
      return _Current;
    }
    public object First()
    {
      if(Count > 0)
      Index = 0;
      return _Current;
    }
    public object Last()
    {
      if(Count > 0)
      Index = Count - 1;
      return _Current;
    }

    public object ID(string id)
    {
      if (_Type == 0)
      {
        // Keys are rebuilt before the lookup; a miss leaves Index at -1 and returns null.
        L.UpdateKey();
        if (L.Key.ContainsKey(id))
        {
          _Current = L.Key[id];
          _Index = L.IndexOf((Obj)_Current);
          return _Current;
        }
        else
          _Current = null;
      }
      _Index = -1;
      return null;
    }

    public object Duplicate()
    {
      // The if below belongs to this condition: a null Current appends a new Obj, otherwise
      // Current is copied with an empty ID; either way the cursor moves to the new last item.
      if(Current is Obj || _Type == 0)
      if(Current == null) { Obj k = new Obj(); L.AddObj(k); Last(); return k; }
      else
      {
        Obj obj = (Obj)Current;
       Obj rs = obj.Copy();
        rs.ID = "";
        L.AddObj(rs);
        Last();
        return rs;
      }
      return null;
    }
    public object Delete()
    {
      if (Current is Obj)
      {
        Obj obj = (Obj)Current;
        L.Delete(obj);
        L.UpdateKey();
        // Index is kept, so the next Next or Previous step starts from the removed position.
        _Current = null;
        return obj;
      }
      return null;
    }
    public void Sort()
    {
      if (Data == null)
        return;
      else if (Data is Objs)
      {
        _Type = 0;
        L = (Objs)Data;
        L.KeyAutoNumber = true;
        L.UpdateKey();
        L.SortKey();
      }
    }
    /// <summary>
    /// 保存所有修改，整个列表，因为有删除等操作
    /// </summary>
    public void Save()
    {
      // Saves the whole list, unlike Update, which saves only the current Obj.
      if (io != null)
        io.Save();
    }
    public void Update()
    {
      if (io != null)
        if(Current is Obj)
       io.Save((Obj)_Current);
    }
    public void ChangeMode(int mode)
    {
      if (Current is Obj)
        ((Obj)Current).ChangeMode = mode;
    }
    public override string ToString()
    {
      if (Data != null)
      {
        if (Current != null)
          return Index + "/" + Count + ":" + Current;
        return Index + "/" + Count + ":" + "null";
      }
   
      else
        return "null";
    }
  }
}
