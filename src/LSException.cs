/*
 * Turns a failing native engine call into a .NET exception that keeps only the engine handle and
 * reads the error details from it when asked. Message and GetMessage both go through GetMsg, and
 * the return code, error kind and line number each come from one Module1 call made with the stored
 * handle.
 */
using System;

//---------------------------------------
[Serializable]
	public partial class LSException : ApplicationException
	{
		/// <summary>
		/// A deserialized instance never sets this field, so all of its getters take the null
		/// branch.
		/// </summary>
		private unsafe void* m_eng;

//---------------------------------------
		protected LSException(System.Runtime.Serialization.SerializationInfo info,
			System.Runtime.Serialization.StreamingContext context) : base(info, context) {
		}

//---------------------------------------
    // constructor for internal (C#) use
		public unsafe LSException( void *e ) {
			m_eng = e;
		}

//---------------------------------------
	// override Exception.Message
		public override string Message
		{
			get
			{
				return GetMsg();
			}
		}

//---------------------------------------
		public string GetMessage()
		{
			return GetMsg();
		}

//---------------------------------------
		public unsafe string GetMsg()
		{
			// Like GetRC, a null handle gives an empty text without calling native code.
			if (m_eng == null)
			{
				return "";
			}
			// The message is copied out of a 1024-byte native buffer, the same size the engine is
			// told, and the buffer is freed before returning.
			sbyte* buffer = (sbyte*)Module1.malloc(1024);
			Module1.lsGetExceptMsgA(m_eng, buffer, 1024);
			string s = new string(buffer);
			Module1.free(buffer);
			return s;
		}

//---------------------------------------
		public unsafe int GetRC()
		{
			if (m_eng == null)
			{
				return 0;
			}
			else
			{
				return Module1.lsGetExceptRC(m_eng);
			}
		}

//---------------------------------------
		public unsafe int GetExceptType()
		{
			if (m_eng == null)
			{
				return 0;
			}
			else
			{
				return (int)Module1.lsGetExceptType(m_eng);
			}
		}

//---------------------------------------
		public unsafe int GetReadLineno()
		{
			if (m_eng == null)
			{
				return 0;
			}
			else
			{
				return Module1.lsGetExceptLineno(m_eng);
			}
		}
	}  // class LSException
