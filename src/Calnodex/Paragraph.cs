/*
 * Splits a string on tab, carriage return and line feed into non-empty runs, each kept as a
 * PointerM of start offset and length, then prints each run after its list position and returns
 * the runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Calnodex
{
    public class Paragraph
    {

        public List<PointerM> BreakLine(string content)
        {
            // Start of the current run; after each separator it moves just past that separator.
            int num1 = 0;
            List<PointerM> pointerMList = new List<PointerM>();
            for (int index = 0; index < content.Length; ++index)
            {
                switch (content[index])
                {
                    case '\t':
                        break;
                    case '\n':
                        break;
                    case '\r':
                        break;
                    default:
                        continue;
                }
                // Adjacent separators leave a zero-length gap that is skipped, so "a\r\nb" gives
                // only runs (0,1) and (3,1).
                if (index - num1 > 0)
                {
                    PointerM pointerM = new PointerM(num1, index - num1);
                    pointerMList.Add(pointerM);
                }
                num1 = index + 1;
            }
            // Keeps the text after the last separator; empty input yields an empty list.
            if (num1 < content.Length)
            {
                PointerM pointerM = new PointerM(num1, content.Length - num1);
                pointerMList.Add(pointerM);
            }
            for (int index = 0; index < pointerMList.Count; ++index)
            {
            
                PointerM pos = pointerMList[index];
                string str1 = content.Substring((int)pos.Index, (int)pos.Length);
                string str2 = str1.Trim();
                if (str2.Length > (int)0)
                {
                    char temp1 = str2[0];
                    char temp2 = str2[str2.Length - 1];
                    char.IsDigit(temp1);
                }
                // Prints the untrimmed run, so run 0 holding "a" writes "0a".
                Console.WriteLine(index + str1); 



            }

            return pointerMList;
        }




    }
}
