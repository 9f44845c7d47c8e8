/*
 * Describes a named, typed span at Position with Length that holds nested child spans; the virtual
 * Read just reports Length.
 */
using System.Collections.Generic;

namespace Calnodex.Data
{
    public class Block
    {
        public string Name="";
        public string DataType="";
        public string DataValue="";
        public int DataLength=0;
        public int Position = 0;
        public int Length = 0;
        public List<Block> Childs = new List<Block>();

        public int End
        {
            get { return Position + Length; }
        }

        /// <summary>
        /// Recursively sums each child's Length plus its descendants' lengths; this node's own
        /// Length is excluded.
        /// </summary>
        public int LengthChilds
        {
            get { 
                int t=0;
                foreach (Block item in Childs)
                {
                    t += item.Length + item.LengthChilds;
                }
                return t;
            }
        }

        public virtual int Read()
        {
            return Length;
        }
        public override string ToString()
        {
            return this.Position + " " + this.Length + " " + this.Name + " " + this.DataValue;
        }
    }
}
