/*
 * Holds the payload of one incoming message whose total size is known up front. The constructor
 * allocates a buffer of exactly that size, and Append copies slices into it. IsComplete reports
 * when the used length reaches the declared size.
 */
using System;

using QuaneLix.LowLevel;


namespace QuaneLix
{
	internal class RtmpParserPendingMessage : RtmpMessage, IDisposable
	{
		public readonly WrappedByteArray m_buffer;



		private eMsgType m_MsgType;
		private uint m_uiMsgSize;



		public RtmpParserPendingMessage( uint uiAmfStreamId, uint uiTimestamp, eMsgType MsgType, uint uiMsgSize, uint uiMsgTarget )
			: base( uiAmfStreamId, uiTimestamp, uiMsgTarget )
		{
			m_MsgType = MsgType;
			m_uiMsgSize = uiMsgSize;
			m_buffer = new WrappedByteArray( (int)uiMsgSize );
		}

		public uint MsgSize { get { return m_uiMsgSize; } }
		public override eMsgType MsgType { get { return m_MsgType; } }





		/// <summary>
		/// This pending message is never serialized or formatted; both overrides return null.
		/// </summary>
		public override byte[] ToBuffer( uint uiChunkSize ) { return null; }
		public override string ToString( eToStringFormat format ) { return null; }

		public bool IsComplete() { return m_buffer.GetUsedLength() == m_uiMsgSize; }

		/// <summary>
		/// The uint start and count are cast to int because the buffer's copy call takes int
		/// arguments.
		/// </summary>
		public void Append( WrappedByteArray byteArray, uint uiStart, uint uiCount ) { m_buffer.AddBuffer( byteArray, (int)uiStart, (int)uiCount ); }





		public void _Destructor() { }

		/// <summary>
		/// Only the explicit Dispose path (disposing true) releases the buffer.
		/// </summary>
		protected virtual void Dispose( bool disposing )
		{
			if( disposing )
			{
				// Free any other managed objects here.

				try { }
				finally { m_buffer.Dispose(); }
			}
		}

		public void Dispose()
		{
			Dispose( true );
			GC.SuppressFinalize( this );
		}
	}
}
