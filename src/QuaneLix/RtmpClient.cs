/*
 * Tracks the RTMP connections a client creates and passes their status events on to subscribers.
 * CreateConnection builds each connection with this client as its owner and adds it to the list,
 * and ConnectionClosed takes it out again. _CleanUp, run by Dispose or the finalizer, closes
 * whatever connections remain. FireMessage raises StatusChanged, moving the call onto the owner
 * control's thread when an owner was given and the caller is on another thread.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Runtime.CompilerServices;

namespace QuaneLix {
    public partial class RtmpClient : IDisposable {
        public delegate void StatusChangedEventHandlerDelegate  (object sender, RtmpEventArgs e) ;
        public event StatusChangedEventHandlerDelegate StatusChanged           ;
        public  static string DummyFlashVersion                                 = "WIN 10,0,32,18"          ;
        public  static uint DefaultRtmpPort                                     = 1935                      ; // RMTP default port

        //
        // Private variables...
        //
        private readonly List <RtmpConnection>         m_connList              = new List<RtmpConnection> ()   ;
        private Control                                m_ctrlOwnerWindow       = null                          ;
        private Boolean                                m_bEnableEvents         = true                          ;



        //
        //  R T M P    C L I E N T
        //

        public RtmpClient (object oOwner) {

            // Any owner that is not a Control is ignored, so events are then raised on whichever
            // thread calls FireMessage.
            if (oOwner is Control)
                m_ctrlOwnerWindow = (Control)oOwner;

            String strErr = _Init ();
            // A non-null result from _Init is the failure reason, and connections are closed
            // before the exception carries that text out.
            if (strErr != null) {
                _CleanUp();
                throw new ApplicationException(strErr);
            }

        }


        ~RtmpClient      () {
            _CleanUp ();
        }

        public void  Dispose () {
            _CleanUp ();
            // Cleanup has already run here, so the finalizer does not need to run it again.
            GC.SuppressFinalize (this);
        }


        public Boolean  EventsEnabled {
            get {return m_bEnableEvents;}
            set {m_bEnableEvents = value;}
        }



        //
        //   P R I V A T E    R O U T I N E S
        //

        /// <summary>
        /// Returns null when the client is ready, else the reason it is not.
        /// </summary>
        private String _Init () {
            return null;
        }

        private void   _CleanUp () {


            // Nothing in this loop removes entries itself, so it ends only when each Close leads
            // to the connection leaving the list, as ConnectionClosed does.
            if (m_connList.Count > 0) {
                do {
                    m_connList[0].Close();
                }while (m_connList.Count > 0);
            }

        }

        /// <summary>
        /// Returns the index of the first entry equal to conn under ==, or -1 for an empty list or
        /// no match.
        /// </summary>
        private int  _Find (RtmpConnection conn) {

            if (m_connList.Count==0) 
                return -1;

            for (int i = 0; i < m_connList.Count; i++) 
                if (m_connList[i]==conn) 
                    return i;

            return -1;
        }

        internal void  FireMessage(RtmpEventArgs e) {
            if (m_bEnableEvents==false) return;

            // Check invoke....
            if (m_ctrlOwnerWindow != null && m_ctrlOwnerWindow.InvokeRequired) {
                object[] args              = {this,e}              ;
                StatusChangedEventHandlerDelegate fnFireMessage = new StatusChangedEventHandlerDelegate       (_FireMessage)          ;
                // BeginInvoke queues _FireMessage on the control's thread and returns at once,
                // without waiting for handlers to finish.
                m_ctrlOwnerWindow.BeginInvoke (fnFireMessage, args);
                return;
            }

            if (m_bEnableEvents && StatusChanged != null)
                StatusChanged (this,e);
            
        }

        private void  _FireMessage (Object sender,RtmpEventArgs e) {
            // Events may have been switched off between queuing and this call, so the flag is
            // checked again here.
            if (m_bEnableEvents==false) return;
        
            if (m_bEnableEvents && StatusChanged != null)
                StatusChanged (sender,e);
            
        }


        // CREATE CONNECTION
        public RtmpConnection CreateConnection (string strServer                  // [in]
                                    , uint uiPort                       // [in]
                                    , RtmpConnection.eProtocol Protocol // [in]
                                    , RtmpConnection.eBehaviourFlags BehaviourFlags // [in]
                                    ) {

            RtmpConnection conn = null;
            try {
                conn = new RtmpConnection (this,strServer,uiPort, Protocol, BehaviourFlags);
                // The connection joins the list only once its constructor has succeeded.
                m_connList.Add(conn);
            } catch (Exception e) {throw e;}
            return conn;
        }


        internal void    ConnectionClosed (RtmpConnection rtmpConnection) {
            // Removing a connection that is not in the list does nothing.
            m_connList.Remove (rtmpConnection);
        }


        // R E B U I L D    A S ' B R O K E N '    M P 3    F I L E
        //  Returns the temp filename
        public static String  RebuildMP3File (string strSourceFilepath             // [in]
                                        , string strTargetFilepath        // [in]
                                        ) {
            // The returned value is whatever StreamedMP3Utils.RebuildMP3File gives back.
            return StreamedMP3Utils.RebuildMP3File (strSourceFilepath,strTargetFilepath)   ; 
        }

        
    }
}
