/*
 * Plain holder pairing a numeric STUN error code with its reason text. Both are set at
 * construction and can be changed through the properties afterwards. Nothing here checks the
 * code's range or the text.
 */
namespace Calnodex.STUN.Message
{
	/// <summary>
	/// Holds STUN error code attribute info.
	/// </summary>
	public class STUNErrorCode
	{
		private int    _code          = 0;
		private string _reasonText    = "";

        public STUNErrorCode(int code,string reasonText)
		{
			_code = code;
			_reasonText = reasonText;
        }

		#region Properties Implementation
		
		/// <summary>
		/// Gets or sets error code.
		/// </summary>
		public int Code
        {
			get{ return _code; }
            
			set{ _code = value; }
        }

		/// <summary>
		/// Gets or sets error reason text.
		/// </summary>
		public string ReasonText
        {
			get{ return _reasonText; }
            
			set{ _reasonText = value; }
        }

		#endregion
	}
}
