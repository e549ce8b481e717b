using System;
using System.Collections.Generic;
using System.Text;

using QuaneLix;
using QuaneLix.LowLevel;

/// <summary>
/// Ordered list of AMF parameters; children can be nested lists reached through GetChildren.
/// </summary>
public class RtmpParameterList : List<RtmpParameter>
{
    // MARK: - Generic Methods

    public String ToString(RtmpParameter.eToStringFormat format)
    {
        return _ToString(format, 0);
    }

    public override string ToString()
    {
        StringBuilder strReturn = new StringBuilder();
        for (int i = 0; i < Count; ++i)
        {
            if (i > 0)
                strReturn.Append(", ");

            strReturn.Append(this[i].ToString());
        }//Loop through all parameters.

        return strReturn.ToString();

    }//ToString

    /// <summary>
    /// Concatenates the parameters' encodings in list order, so order here is order on the wire; an
    /// empty list gives an empty buffer.
    /// </summary>
    public byte[] ToBuffer()
    {
        WrappedByteArray bufferWorker = new WrappedByteArray();

        for (int i = 0; i < Count; ++i)
        {
            byte[] bufferParam = this[i].ToBuffer();
            bufferWorker.AddBuffer(bufferParam, 0, bufferParam.Length);
        }

        return bufferWorker.GetTightBuffer(false);
    }//ToBuffer

    /// <summary>
    /// Returns the last matching string parameter, not the first; the comparison is case-sensitive
    /// and culture-aware, and null means no match.
    /// </summary>
    public string LabelToData(string strLabel)
    {
        string strReturn = null;
        for (int i = 0; i < Count; ++i)
        {
            RtmpParameter param = this[i];
            if ((param.Label != null) &&
                (String.Compare(param.Label, strLabel) == 0) &&
                (param.AmfDataType == RtmpParameter.eAmfDataType.CharString))
            {
                strReturn = ((RtmpParameter_String)param).Data;
            }//Found a parameter when we were expecting it.
        }//Loop through looking for the given label.

        return strReturn;

    }//LabelToData

    /// <summary>
    /// Top-level parameters must be unlabelled; the first one that has a label raises an exception
    /// naming its index.
    /// </summary>
    public void ValidateAsTopLevelOrThrow()
    {
        for (int i = 0; i < Count; ++i)
        {
            if (this[i].Label != null)
            {
                String strError = String.Format("Top level Rtmp parameter at offset {0} (\"{1}\") cannot have a label.",
                    i,
                    this[i].Label);
                throw new ApplicationException(strError);
            }
        }
    }

    /// <summary>
    /// Two passes: first count the matches, then fill an exact-size array; with no matches an empty
    /// array is returned, never null.
    /// </summary>
    public RtmpParameter[] FindByType(RtmpParameter.eAmfDataType amfDataType)
    {
        //Count up how many we have of this type.
        int iCount = 0;
        for (int i = 0; i < Count; ++i)
        {
            //Does the type match?
            if (amfDataType == this[i].AmfDataType)
                ++iCount;
        }//Loop through first count pass.

        //Allocate.
        int iResultCount = 0;
        RtmpParameter[] returnRtmpParams = new RtmpParameter[iCount];

        if (iCount > 0)
        {
            for (int i = 0; i < Count; ++i)
            {
                //Does the type match?
                if (amfDataType == this[i].AmfDataType)
                {
                    returnRtmpParams[iResultCount] = this[i];
                    ++iResultCount;
                }
            }//Loop through and do the copy.
        }//Processing.

        return returnRtmpParams;

    }//FindByType

    /// <summary>
    /// Depth-first; a parameter's children are searched only when its own label fails to match, and
    /// the first hit anywhere stops the search.
    /// </summary>
    public RtmpParameter FindFirstByLabelPrefix(String strSearch, bool bRecursive)
    {
        RtmpParameter returnRtmpParam = null;

        /* ***********************************************************************
         * Start with a pass to see if we can find it at this level.
         */
        for (int i = 0; i < Count; ++i)
        {
            // Prefix match ignores case under the current culture, so results can vary between
            // locales.
            if ((this[i].Label != null) &&
                this[i].Label.StartsWith(strSearch, StringComparison.CurrentCultureIgnoreCase))
            {
                returnRtmpParam = this[i];
                break;
            }//Found it.
            else if (bRecursive)
            {
                RtmpParameterList childList = this[i].GetChildren();
                if (childList != null)
                {
                    returnRtmpParam = childList.FindFirstByLabelPrefix(strSearch, bRecursive);
                    if (returnRtmpParam != null)
                        break;
                }//Children exist.
            }//Deal with recursion not being applied.
        }//Loop through all of the contents.

        return returnRtmpParam;
    }//.FindFirstByLabelPrefix

    public RtmpParameter[] FindAllByLabelPrefix(String strSearch, bool bRecursive)
    {
        List<RtmpParameter> listResults = new List<RtmpParameter>();
        _findAllByLabelPrefix(strSearch, bRecursive, listResults);
        return listResults.ToArray();
    }//FindAllByLabelPrefix

    /// <summary>
    /// Unlike the first-match search, children are searched even when the parent itself matched, so
    /// both can appear in the results.
    /// </summary>
    void _findAllByLabelPrefix(String strSearch, bool bRecursive, List<RtmpParameter>results)
    {
        /* ***********************************************************************
         * Start with a pass to see if we can find it at this level.
         */
        for (int i = 0; i < Count; ++i)
        {
            if ((this[i].Label != null) &&
                this[i].Label.StartsWith(strSearch, StringComparison.CurrentCultureIgnoreCase))
            {
                results.Add(this[i]);
            }//Found it.

            if (bRecursive)
            {
                RtmpParameterList childList = this[i].GetChildren();
                if (childList != null)
                {
                    childList._findAllByLabelPrefix(strSearch, bRecursive, results);
                }//Children exist.
            }//Deal with recursion not being applied.
        }//Loop through all of the contents.

    }//_findAllByLabelPrefix

    // MARK: - Parsers

    public static RtmpParameterList ParseAmf0Buffer(Byte[] bufferIn)
    {
        RtmpParameterList listReturn = new RtmpParameterList();
        WrappedByteArray byteArrayBuffer = new WrappedByteArray(bufferIn);

        RtmpParser.ReadParameters(
            listReturn,
            byteArrayBuffer,
            0,
            RtmpParameter.eAmfDataType.Null,
            0);

        return listReturn;
    }

    // MARK: - Internals

    internal String _ToString(RtmpParameter.eToStringFormat format, int iIndent)
    {
        StringBuilder strReturn = new StringBuilder();

        // Multi-line passes the indent down to each parameter; single line always uses indent 0.
        for (int i = 0; i < Count; ++i)
        {
            if (format == RtmpParameter.eToStringFormat.MulitLine)
            {
                if (i > 0)
                    strReturn.Append(BytesHelper.NewLine);
                strReturn.Append(this[i]._ToString(RtmpParameter.eToStringFormat.MulitLine, iIndent));
            }//Multi line format.
            else
            {
                if (i > 0)
                    strReturn.Append(", ");
                strReturn.Append(this[i]._ToString(RtmpParameter.eToStringFormat.FullSingleLine, 0));
            }//Single line format.
        }//Loop through all parameters.

        return strReturn.ToString();

    }//_ToString

}//RtmpParameterList
