/*
 * Holds a start and end range, a type and a text content.
 */
using System;

namespace Calnodex {
  public class BIndex {
    public int Start = 0;
    public int End = 0;
    public int Type = 0;
    public int PreStart;
    public int PreEnd;
    public string Content = "";
    public BIndex() { }
  }
}
