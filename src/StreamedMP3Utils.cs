using System;
using System.IO;
using QuaneLix;
using QuaneLix.LowLevel;

/// <summary>
/// Rebuilds an MP3 file by copying frames found in a captured stream file, one after another.
/// </summary>
public class StreamedMP3Utils
{
    /// <summary>
    /// Returns null on success, otherwise an error message; exceptions are caught and returned as
    /// their message instead of being thrown.
    /// </summary>
    public static String RebuildMP3File(String strSourceFilepath, String strTargetFilepath)
    {
        String strReturn = null;
        // Working buffer of 10 KB (0x400 * 10 = 10240 bytes), reused for every frame.
        WrappedByteArray bufferReturn = new WrappedByteArray(0x400 * 10);
        

        ForwardFileBuffer bufferFile = null;
        FileStream outFile = null;
        try
        {
            bufferFile = new ForwardFileBuffer(strSourceFilepath, true, false);
            outFile = new FileStream(strTargetFilepath, FileMode.Create, FileAccess.Write);

            // The header goes out before any frame, so even a failed run leaves a file that holds
            // the header.
            Module1._WriteMP3Header(outFile);

            long lBytesWritten = 0;
            long lFileLength = bufferFile.GetLength();
            while (true)
            {
                /* **************************************************************
                * Search forward from the last frame for another.  We have to do
                * a bit of a search because there could be information we can't
                * decipher in between the two frames.
                */
                long lFrameStart = Module1._FindNextFrame(bufferFile, lBytesWritten);
                if (lFrameStart == -1)
                {
                    if (lBytesWritten == 0)
                        strReturn = "Cannot find the first frame of MP3 audio data.";
                    else
                        strReturn = "Cannot find the next frame.";
                    break;
                }//Couldn't find another frame.
                else if ((lFrameStart - lBytesWritten) > (0x400 * 4))
                {
                    strReturn = "Space between frames is suspiciously large.  Is this MP3 data?";
                    break;
                }//Don't use suspiciously large gaps.


                /* **************************************************************
                 * We have a frame.  Write the data out.
                 */
                long lPayloadStart = lFrameStart + 1;
                int iFrameLength = Module1._CalcFrameLength(bufferFile, lPayloadStart);
                if (iFrameLength == 0)
                {
                    strReturn = "Cannot calculate frame length.";
                    break;
                }

                //Write back out to the file.
                bufferFile.GetBytes(bufferReturn, lPayloadStart, iFrameLength, true);

                /* ***************************************************************
                 * We should have the payload now.
                 */
                if (bufferReturn.GetUsedLength() != iFrameLength)
                {
                    strReturn = "Cannot read target file data.";
                    break;
                }//If we failed to read the expected number of bytes, then we failed!
                outFile.Write(bufferReturn.Data, 0, bufferReturn.UsedLength);

                //Increment the next amount of bytes to write back out.
                lBytesWritten = iFrameLength + lFrameStart;

                //Stop if we have a match.
                if (lBytesWritten == lFileLength - 1)
                    break;
            }//Write back out to file.
        }//main body of function.
        catch (Exception ex)
        {
            strReturn = ex.Message;
        }//Exception.
        finally
        {
            if (outFile != null)
            {
                outFile.Flush();
                outFile.Close();
            }
            if (bufferFile != null)
                bufferFile.Close();
        }//Close out things.

        return strReturn;

    }//RebuildMP3File

}
