/*
 * Serializes a list of RTMP messages into one buffer, joining each message's bytes in list order
 * with the same chunk size.
 */
using System;
using System.Collections.Generic;
using QuaneLix.LowLevel;

namespace QuaneLix
{
    public class RtmpMessageList : List<RtmpMessage>
    {
        //---------------

        #region Methods

        public byte[] ToBuffer(UInt32 uiChunkSize)
        {
            int i;

            // The capacity is only a starting guess.
            WrappedByteArray wbb = new WrappedByteArray(this.Count * 1024);  // make a initial capacity guess.

            for (i = 0; i < this.Count; i++)
                wbb.AddBuffer(this[i].ToBuffer(uiChunkSize));

            return (wbb.GetTightBuffer(false));
        }

        #endregion 

    }

}
