/*
 * Classifies the fields of an Objs collection. For each name from Data.GetNames(10), Cal stores
 * the values returned by F.GetGroup, their count and a type string. It sorts the field into text,
 * number or date lists and picks a default field for each kind. The constructor runs Cal once, and
 * Cal must be called again if Data changes. ByteArrayComparer compares byte arrays by content, for
 * use as dictionary keys.
 */
using System;
using System.Collections.Generic;
using System.Linq; 

namespace Calnodex
{
    public class ListDicCube
    {
        private string text = "";
        private string textd = "";

        private decimal max = 0;
        public Objs Data;
        public List<string> TextFields;
        public List<string> NumberFields;
        public List<string> DateFields;

        public string DefaultTextField = "";
        public string DefaultNumberField = "";
        public string DefaultDateField = "";

        public Dictionary<string, object[]> Distinst;
        public Dictionary<string, int> DistinstCount;

        public Dictionary<string, string> Types;

        public ListDicCube(Objs data)
        {
            Data = data;
            Cal();
        }

        /// <summary>
        /// Every result is reset before use, so a repeated call never mixes old and new fields, and
        /// empty Data leaves everything empty.
        /// </summary>
        public void Cal()
        {
            TextFields = new List<string>();
            NumberFields = new List<string>();
            DateFields = new List<string>();

            DefaultTextField = "";
            DefaultNumberField = "";
            DefaultDateField = "";

            max = 0;
            text = "";
            textd = "";

            Distinst = new Dictionary<string, object[]>();
            DistinstCount = new Dictionary<string, int>();

            Types = new Dictionary<string, string>();

            if (Data.Count == 0) return;
            Obj Fobje = Data[0];

            string[] names = Data.GetNames(10).ToArray();
            foreach (string i in names)
            {
              object []O= F.GetGroup(Data, i);
              // Dictionary.Add throws if the same name appears twice in names.
              Distinst.Add(i, O);
              DistinstCount.Add(i,O.Length);
              if (O.Length > 0)
              {
                  string type = F.ToType(O[0]);
                  if (type == "null")
                  {
                      type = OneType(O);
                  }


                  // The type used is the F.ToType result of the first value that is neither null
                  // nor "". It is "" when no such value exists, which falls to the default branch.
                  type = OneType(O); 
                  Types.Add(i, type);

                  switch (type)
                  {
                      case "number":

                          // The default number field is the one with the largest value in the
                          // first object, compared against a running max that starts at 0. With
                          // first-row values a=5, b=12 and c=7, the default ends as b. If every
                          // first-row value is 0 or less, DefaultNumberField stays "".
                          if (FS.Greater(Fobje.GetValue(i), max).Equals(true))
                          {
                              max = F.StringToDecimal(Fobje.GetValue(i).ToString());
                              DefaultNumberField = i;
                          }

                          NumberFields.Add(i);
                          break;
                      case "text":
                          // The first text field in name order becomes the default.
                          if (text.Length == 0)
                          {
                             
                              DefaultTextField = i;
                              text = i;
                          }
                          TextFields.Add(i);
                          break;
                      case "date":
                          DateFields.Add(i);
                          // The first date field in name order becomes the default.
                          if (textd.Length == 0)
                          {
                              
                              textd = i;
                              DefaultDateField = i;
                          }
                          break;
                      default:
                          if (!Types.ContainsKey(i))
                          {
                              Types.Add(i, OneType(O));
                          }
          
                          break;

                  }


              }
            

                
 

            }
        }

        public string OneType(object[] o)
        {
            for (int i = 0; i < o.Length; i++)
            {
                if (o[i] != null && !o[i].Equals(""))
                {
                    return F.ToType(o[i]);
                }
            }
            return "";
        }
    }

    public class ByteArrayComparer : IEqualityComparer<byte[]>
    {
        /// <summary>
        /// Null equals only null; otherwise the arrays must match in length and in every byte.
        /// </summary>
        public bool Equals(byte[] left, byte[] right)
        {
            if (left == null || right == null)
            {
                return left == right;
            }
            if (left.Length != right.Length) return false;
            for (int i = 0; i < left.Length; i++)
            {
                if (left[i] != right[i]) return false;
            }
            return true;
        }
        /// <summary>
        /// The hash is the sum of the bytes, so {1,2} and {2,1} both hash to 3 and Equals tells
        /// them apart. A null key throws.
        /// </summary>
        public int GetHashCode(byte[] key)
        {
            if (key == null)
                throw new ArgumentNullException("key");
            int sum = 0;
            foreach (byte cur in key)
            {
                sum += cur;
            }
            return sum;
        }
    }
}
