namespace Calnodex.AI {
  using System;
  using System.Collections.Generic;
  using System.Text;
  public class DecisionSample {
    public List<string> Keys=new List<string>();
    Dictionary<string,int> KeyFrequency=new Dictionary<string,int>();
    Dictionary<string,Dictionary<object,int>> KeyFrequencyKind=
    new Dictionary<string,Dictionary<object,int>>();
    public void Add(string key,object value) {
      Add(key,value,1);
    }
    public void Add(string key,object value,int weight) {
      Dictionary<object,int> d;
      if (Keys.Contains(key)) {
        KeyFrequency[key]+=weight;
        d=KeyFrequencyKind[key];
        if (d.ContainsKey(value)) {
          d[value]+=weight;
        }
        else {
          d.Add(value,weight);
        }
      }
      else {
        KeyFrequency.Add(key,weight);
        Keys.Add(key);
        d=new Dictionary<object,int>();
        d.Add(value,weight);
        KeyFrequencyKind.Add(key,d);
      }
    }
    // Match with the last data?
    public string Detect(string key) {
      if (Keys.Count==0) {
        return "No Data to detect";
      }
      if (KeyFrequencyKind.ContainsKey(key)) {
        Dictionary<object,int> str=KeyFrequencyKind[key];
        return ShowResult(str,1);
      }
      return ShowResult(KeyFrequencyKind[Keys[Keys.Count-1]],1);
    }
    // How often did the issue occur?
    public string DelectLike(string key) {
      List<string> likeKeys=new List<string>();
      int all=0;
      for (int i = 0; i < Keys.Count; i++) {
        string str = Keys[i];
        if (str.IndexOf(key)>=0) {
          likeKeys.Add(str);
        }
        all+=KeyFrequency[str];
      }
      StringBuilder sb=new StringBuilder();
      for (int j = 0; j < likeKeys.Count; j++) {
        string vv=likeKeys[j];
        decimal rate=(decimal)KeyFrequency[vv]/all;
        sb.Append(ShowResult(KeyFrequencyKind[vv],rate));
      }
      return sb.ToString().TrimEnd(' ');
    }
    string ShowResult(Dictionary<object,int> d,decimal f) {
      int count=0;
      StringBuilder rs=new StringBuilder();
      foreach (KeyValuePair<object,int> k in d) {
        count+=k.Value;
      }
      decimal rate;
      foreach (KeyValuePair<object,int> k in d) {
        rate=(decimal)k.Value*f/count*100;
        rs.Append(k.Key+" "+rate+"%; ");
      }
      return rs.ToString().TrimEnd(' ');
    }
  }
}
