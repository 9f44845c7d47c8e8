/*
 * Pairs an index and a length with an optional list of child PointerM nodes.
 */
using System.Collections.Generic;
namespace Calnodex
{
	public class PointerM
	{
		public long Index;
		public int Length;
		public List<PointerM> Childs;
		
		
		public PointerM(){}
		
		public PointerM(int index, int length){
			Index = index;
			Length = length;
		}
	}
}
