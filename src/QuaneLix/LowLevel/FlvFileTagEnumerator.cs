using System.Collections.Generic;
using System.Collections;

namespace QuaneLix.LowLevel
{
    public partial class FlvFileTagEnumerator : System.Collections.IEnumerator 
    {
        //----------------------------------------

        #region Member variables

        private FlvTagBase m_currentTag;
        private FlvFile m_flvFile;
        private uint m_uiNextTagPosition;

        #endregion 

        //----------------------------------------

        #region Constructor

        public FlvFileTagEnumerator(FlvFile flvFile)
        {
            m_flvFile = flvFile;
            // Current returns null until a tag has been read.
            m_currentTag = null;
            this.Reset();
        }

        #endregion 

        //----------------------------------------

        object IEnumerator.Current
        {
            get { return Current; }
        }

        /// <summary>
        /// Gets the current element in the collection.
        /// </summary>
        public virtual object Current
        {
            get
            {
                return m_currentTag;
            }
        }

        /// <summary>
        /// Reads the tag at the next position, then steps over the 4-byte previous-tag size that
        /// follows it. False at the end of the file, or where no tag can be read.
        /// </summary>
        unsafe public virtual bool MoveNext()
        {
            uint uiPos = m_uiNextTagPosition;
            if (uiPos >= m_flvFile.GetLength())
                return false;

            m_currentTag = m_flvFile._readTagAtLocation(&uiPos);
            m_uiNextTagPosition = uiPos + 4;
            return (m_currentTag != null);
        }

        /// <summary>
        /// Sets the enumerator to its initial position, which is before the first element in the collection.
        /// </summary>
        public virtual void Reset()
        {
            // This only rewinds the read position. A tag read earlier stays in Current until the
            // next tag is read.
            m_uiNextTagPosition = m_flvFile._calcPositionOfFirstTag();
        }
    }
}
