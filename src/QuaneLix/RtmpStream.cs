/*
 * Represents one stream on a connection: its id, its state, an optional pre-processing callback
 * with a message-type filter, and a metadata forwarding flag. PreProcess takes each incoming
 * message for the stream and first calls the callback. It then derives a new state from control
 * codes and AMF0 NetStream status strings. It raises a stream update event on the client when the
 * state changes or metadata arrives. The public playback methods forward to the connection with
 * this stream as argument, and StreamNameFormatter turns a file name into a stream name.
 */
using System;


namespace QuaneLix
{
	public class RtmpStream : IDisposable
	{
		public delegate void CallbackRegisterFunctionDelegate( RtmpMessage msg, object oTag );

		/// <summary>
		/// Each flag is one bit per message type, and PreProcess tests bit (type value - 1):
		/// SetChunkSize at bit 0 matches type value 1, and Aggregate at bit 0x15 matches type value
		/// 0x16. All covers the low 24 bits and is also compared directly.
		/// </summary>
		[Flags]
		public enum eCallbackFilterFlags
		{
			Unknown0x15 = 1 << 0x14,

			Command_AMF0 = 1 << 0x13,
			SharedObject_AMF0 = 1 << 0x12,
			MetaData_AMF0 = 1 << 0x11,

			Command_AMF3 = 1 << 0x10,
			SharedObject_AMF3 = 1 << 0x0F,
			MetaData_AMF3 = 1 << 0x0E,

			VideoData = 1 << 0x08,
			AudioData = 1 << 0x07,

			Unknown0x07 = 1 << 0x06,

			SetPeerBW = 1 << 0x05,
			WindowAckSize = 1 << 0x04,
			Control = 1 << 0x03,
			DataAck = 1 << 0x02,
			Abort = 1 << 0x01,
			SetChunkSize = 1 << 0x00,

			Aggregate = 1 << 0x15,

			All = 0xFFFFFF,

			None = 0
		}

		public enum eState
		{
			Reset = 2,
			Closed = 5,
			Stopped = 4,
			Paused = 3,
			Streaming = 1,
			Idle = 0
		}

		public enum eFileType
		{
			FLV = 2,
			MP4 = 1,
			MP3 = 0
		}


		public static double SpecialStartValue_FindLiveStream = -2d;
		public static double SpecialStartValue_PlayLiveStream = -1d;
		public static double SpecialDurationValue_PlayAll = -1d;


		private RtmpConnection m_conn;

		private uint m_uiStreamId;

		private CallbackRegisterFunctionDelegate m_fnCallback;
		private object m_oCallbackParam;

		private eState m_State;

		private bool m_bForwardMetaData;
		/// <summary>
		/// Starts as None (zero) because the constructor does not set it.
		/// </summary>
		private eCallbackFilterFlags m_CallbackFilterFlags;


		public uint StreamId { get { return m_uiStreamId; } }
		public eState State { get { return m_State; } internal set { m_State = value; } }
		public bool ForwardMetaDataFlag { get { return m_bForwardMetaData; } set { m_bForwardMetaData = value; } }
		public eCallbackFilterFlags CallbackFilterFlags { get { return m_CallbackFilterFlags; } set { m_CallbackFilterFlags = value; } }




		/// <summary>
		/// A new stream starts Idle, with no callback and with metadata forwarding turned on.
		/// </summary>
		internal RtmpStream( RtmpConnection conn, uint uiStreamId )
		{
			m_conn = conn;

			m_uiStreamId = uiStreamId;

			m_fnCallback = null;
			m_oCallbackParam = null;

			m_State = eState.Idle;

			m_bForwardMetaData = true;
		}



		/// <summary>
		/// Runs only if Dispose was not called, since Dispose suppresses finalization; it takes the
		/// Dispose(false) path.
		/// </summary>
		~RtmpStream()
		{
			Dispose( false );
		}

		private void _Destructor()
		{

		}
		private void _Finalizer()
		{

		}


		private void _CleanUp()
		{

		}




		/// <summary>
		/// Returns the message it was given unchanged; its effects are the callback call, the state
		/// update and the event.
		/// </summary>
		internal RtmpMessage PreProcess( RtmpMessage newMsg )
		{
			eState newState = m_State;
			RtmpEventArgs.eHint hint = RtmpEventArgs.eHint.None;

			if( m_fnCallback != null )
			{
				// With filter All the callback always runs; otherwise a message whose type value
				// is n runs it only if bit n-1 is set, e.g. type 9 tests bit 8, VideoData.
				if( ( m_CallbackFilterFlags == eCallbackFilterFlags.All ) || ( ( 1 << ( (int)newMsg.MsgType - 1 ) & (int)m_CallbackFilterFlags ) != 0 ) )
					m_fnCallback( newMsg, m_oCallbackParam );
			}

			// The state is read again after the callback, so the change check below compares
			// against the state as it stands after the callback.
			newState = m_State;

			// Only the STREAM_BEGIN and STREAM_EOF control codes move the state; other control
			// codes keep it.
			if( newMsg.IsControl )
			{
				RtmpMessage_Control msgControl = (RtmpMessage_Control)newMsg;

				switch( msgControl.ControlCode )
				{
					case RtmpMessage_Control.eControlCode.STREAM_EOF:
						newState = eState.Paused;
						break;
					case RtmpMessage_Control.eControlCode.STREAM_BEGIN:
						newState = eState.Streaming;
						break;
					default:
						break;
				}
			}	// if( newMsg.IsControl )
			else if( newMsg.IsCommandAmf0 )
			{
				string szNetStream = ((RtmpMessage_CommandAmf0)newMsg).GetNetStreamResponse();

				if( szNetStream != null )
				{
					// Names match only when String.Compare returns 0, which is a case-sensitive
					// comparison. Play.Stop and Failed both lead to Stopped, and any unlisted name
					// leaves the state unchanged.
					if( 0 == String.Compare( szNetStream, "NetStream.Play.Reset" ) )
					{
						// a reset leaves the state unchanged
					}
					else if( 0 == String.Compare( szNetStream, "NetStream.Play.Start" ) )
						newState = eState.Streaming;
					else if( 0 == String.Compare( szNetStream, "NetStream.Play.Stop" ) )
						newState = eState.Stopped;
					else if( 0 == String.Compare( szNetStream, "NetStream.Failed" ) )
						newState = eState.Stopped;
					else if( 0 == String.Compare( szNetStream, "NetStream.Pause.Notify" ) )
						newState = eState.Paused;
					else if( 0 == String.Compare( szNetStream, "NetStream.Unpause.Notify" ) )
						newState = eState.Streaming;
				}
			}	// else IsCommand
			// A hint is produced only on a real change, so a repeated Play.Start while already
			// Streaming adds no state hint.
			if( newState != m_State )
			{
				m_State = newState;

				if( newState == eState.Stopped )
					hint = RtmpEventArgs.eHint.StreamStopped;
				else if( newState == eState.Paused )
					hint = RtmpEventArgs.eHint.StreamPaused;
				else if( newState == eState.Streaming )
					hint = RtmpEventArgs.eHint.StreamBegin;
				else if( newState == eState.Reset )
					hint = RtmpEventArgs.eHint.StreamReset;
			}

			RtmpMessage msgMetaData = null;

			// Metadata adds its own hint bit regardless of any state change, so one event can
			// carry both; the message itself is passed to the event only in this case.
			if( newMsg.IsMetaDataAmf0 && m_bForwardMetaData )
			{
				hint = hint | RtmpEventArgs.eHint.IncomingMetaData;
				msgMetaData = newMsg;
			}

			// No event is raised when there is no hint or when the client has events turned off;
			// the state has already been updated either way.
			if( ( hint != RtmpEventArgs.eHint.None ) && m_conn.Client.EventsEnabled )
			{
				RtmpEventArgs args = RtmpEventArgs.ConstructSteamUpdate( hint, this, msgMetaData );
				m_conn.Client.FireMessage( args );
			}

			return newMsg;
		}

		/// <summary>
		/// Unlike PreProcess, any change made here fires an update with the StreamClosed hint,
		/// whatever the new state is; setting the current state again does nothing.
		/// </summary>
		internal void SetState( eState State )
		{
			if( m_State != State )
			{
				m_State = State;

				if( m_conn.Client.EventsEnabled )
				{
					RtmpEventArgs args = RtmpEventArgs.ConstructSteamUpdate( RtmpEventArgs.eHint.StreamClosed, this, null );
					m_conn.Client.FireMessage( args );
				}
			}	// if( m_State != State )
		}


		/// <summary>
		/// Returns null when the stream can be used, otherwise a message. A closed stream is
		/// reported without checking the connection, and a connection problem is reported with the
		/// connection's own text appended.
		/// </summary>
		public string IsValid()
		{
			string strError = null;

			if( m_State == eState.Closed )
			{
				strError = "Stream has been closed or deleted.";
			}
			else
			{
				string strConnError = m_conn.IsValid();

				if( strConnError != null )
					strError = String.Format( "Parent connection is not valid.  {0}", strConnError );
			}

			return strError;
		}



		/// <summary>
		/// Forwards to the connection, passing this stream. Pause, Seek, Close, SetBufferSize and
		/// Subscribe below follow the same pattern and rethrow any exception from the connection.
		/// </summary>
		public void Play( string strStream, double dblStart, double dblDuration )
		{
			try
			{
				m_conn.PlayStream( this, strStream, dblStart, dblDuration );
			}
			catch( Exception e )
			{
				throw e;
			}
		}

		public void Pause( bool bPause, double dblTicks )
		{
			try
			{
				m_conn.PauseStream( this, bPause, dblTicks );
			}
			catch( Exception e )
			{
				throw e;
			}
		}

		public void Seek( double dblTicks )
		{
			try
			{
				m_conn.SeekStream( this, dblTicks );
			}
			catch( Exception e )
			{
				throw e;
			}
		}

		public void Close()
		{
			// Once the state is Closed, Close does nothing and the connection is not asked again.
			if( m_State != eState.Closed )
			{
				try
				{
					m_conn.DeleteStream( this );
				}
				catch( Exception e )
				{
					throw e;
				}
			}
		}

		public void SetBufferSize( uint uiTicks )
		{
			try
			{
				m_conn.SetStreamBufferSize( this, uiTicks );
			}
			catch( Exception e )
			{
				throw e;
			}
		}

		public void Subscribe( string strStream, bool bSubscribe )
		{
			try
			{
				m_conn.Subscribe( this, strStream, bSubscribe );
			}
			catch( Exception e )
			{
				throw e;
			}
		}






		/// <summary>
		/// Replaces any previous callback, parameter and filter; a null callback turns
		/// pre-processing off because PreProcess skips it when null.
		/// </summary>
		public void RegisterForPreProcessing( CallbackRegisterFunctionDelegate fnCallback, object oParam, eCallbackFilterFlags CallbackFilterFlags )
		{
			m_fnCallback = fnCallback;
			m_oCallbackParam = oParam;

			m_CallbackFilterFlags = CallbackFilterFlags;
		}


		/// <summary>
		/// Checks the name and extension, strips the extension and adds a prefix: "clip.mp4" with
		/// MP4 gives "mp4::clip", and "movie.flv" with FLV gives "movie" with no prefix. Any failed
		/// check throws ApplicationException instead of returning.
		/// </summary>
		public static string StreamNameFormatter( string strFileName, eFileType fileType )
		{
			string strError;
			string strResult = null;


			#region parameter check

			strError = null;

			if( ( strFileName == null ) || ( strFileName.Length == 0 ) )
				strError = "Provide a valid filename.";

			#endregion

			#region determine file type key string

			string szKeyString = null;

			if( strError == null )
			{
				switch( fileType )
				{
					case eFileType.MP3:
						szKeyString = ".mp3";
						break;
					case eFileType.MP4:
						szKeyString = ".mp4";
						break;
					case eFileType.FLV:
						szKeyString = ".flv";
						break;
					default:
						strError = String.Format( "The fileType parameter \"{0}\" is not supported by this function.", fileType );
						break;
				}
			}

			#endregion

			#region ensure that key string is actually at the file's end

			// The extension test ignores case using the current culture, so "a.FLV" passes for FLV
			// while "a.flv" fails for MP4.
			if( ( strError == null ) && ( strFileName.EndsWith( szKeyString, StringComparison.CurrentCultureIgnoreCase ) == false ) )
				strError = String.Format( "This file type must have the extension \"{0}\".", szKeyString );

			#endregion

			if( strError == null )
			{
				// The extension is cut off; a bare ".mp3" gives "mp3::".
				string szCleanFileName = strFileName.Substring( 0, strFileName.Length - szKeyString.Length );

				switch( fileType )
				{
					case eFileType.MP3:
						strResult = String.Format( "mp3::{0}", szCleanFileName );
						break;
					case eFileType.MP4:
						strResult = String.Format( "mp4::{0}", szCleanFileName );
						break;
					case eFileType.FLV:
						strResult = szCleanFileName;
						break;
				}
			}

			#region throw exception on error

			if( strError != null )
				throw new ApplicationException( strError );

			#endregion

			return strResult;
		}


		/// <summary>
		/// Called with true from Dispose and with false from the finalizer.
		/// </summary>
		protected virtual void Dispose( bool disposing )
		{
			if( disposing )
			{
				_Destructor();
			}
			else
			{
				_Finalizer();
			}
		}

		public void Dispose()
		{
			this.Dispose( true );
			// Keeps the finalizer from later running the Dispose(false) path for an object already
			// disposed.
			GC.SuppressFinalize( this );
		}
	}
}
