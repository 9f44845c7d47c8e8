using Calnodex.Audio.MP3.Support;
using System;
using System.IO;
using System.Runtime.Serialization;

namespace Calnodex.Audio.MP3
{
	
	[Serializable]
	public class MP3SharpException:System.Exception
	{
		public MP3SharpException()  : base()
		{
		}
		
		public MP3SharpException(System.String message):base(message)
		{
		}
		
		public MP3SharpException(System.String message, Exception inner):base(message, inner)
		{
		}
		
		protected MP3SharpException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}
		
		/// <summary>
		/// Prints the stack trace of this exception 
		/// </summary>
		public void  PrintStackTrace()
		{
			SupportClass.WriteStackTrace(this, System.Console.Error);
		}
		
		/// <summary> Prints the stack trace of this exception to the specified stream.</summary>
		/// <param name="ps">The stream to output information to.</param>
		public void  PrintStackTrace(StreamWriter ps)
		{
			if (InnerException == null)
			{
				SupportClass.WriteStackTrace(this, ps);
			}
			else
			{
				SupportClass.WriteStackTrace(InnerException, ps);
			}
		}
	}
}
