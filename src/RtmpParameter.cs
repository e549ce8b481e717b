/*
 * Models AMF values as a tree of RtmpParameter subclasses, each able to encode itself as bytes and
 * describe itself as text. Every ToBuffer has the same shape: an optional label written through
 * Globals.__LowLevel_AddString, the one-byte type marker, then the value. A labelled parameter
 * therefore serves as a named property inside an object or ECMA array. Containers hold an
 * RtmpParameterList and pass both encoding and text output of their children to it, with iIndent +
 * 1 for nesting. GetChildren lets a caller walk the tree without knowing the concrete types.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using QuaneLix.LowLevel;

/// <summary>
/// Holds the CRLF line break as a string and as a one-element array, both set once in the static
/// constructor.
/// </summary>
internal class BytesHelper
{
    internal static readonly string NewLine;
    internal static readonly string[] NewLineArray;

    static BytesHelper()
    {
        NewLine = "\r\n";
        NewLineArray = new string[] { "\r\n" };
    }
}

/***********************************************************************************************************
 *
 * RTMP parameters.
 * 
 **********************************************************************************************************/

#region RtmpParameter and related interfaces.

/// <summary>
/// This is the base class for all RTMP/AMF types
/// </summary>
public abstract class RtmpParameter
{
    /// <summary>
    /// Identifies the 'type' of the derived class
    /// </summary>
    #region AmfDataType

    public enum eAmfDataType : int
    {
        /// <summary>
        /// Values are the marker bytes written on the wire; each subclass's ToBuffer writes its
        /// own member, and ObjectEnd closes an object or ECMA array.
        /// </summary>
        Recordset = 14,
        Unsupported = 13,
        LongString = 12,
        StrictArray = 10,
        ObjectEnd = 9,
        EcmaArray = 8,
        Referencer = 7,
        Undefined = 6,
        MovieClip = 4,
        CharString = 2,
        Boolean = 1,
        TypedObject = 16,
        XmlDocument = 15,
        Date = 11,
        Number = 0,
        Null = 5,
        Object = 3
    }

    /// <summary>
    /// Each subclass returns the same marker its ToBuffer writes.
    /// </summary>
    public abstract eAmfDataType AmfDataType
    {
        get;
    }

    #endregion

    /// <summary>
    /// Null means unnamed: ToBuffer then writes no name bytes before the marker, and _ToString
    /// omits the name.
    /// </summary>
    protected string m_strLabel;
    public string Label
    {
        get { return m_strLabel; }
    }

    protected RtmpParameter(string strLabel)
    {
        m_strLabel = strLabel;
    }

    //
    // Abstract Methods:
    //
    #region DebugPrettyPrint()

    /// <summary>
    /// Helps to keep the serieses of analysis functions used by child RtmpParameter objects somewhat consistent.  The
    /// user will not see an iIndent value, however this can be freely used to format the output string.
    /// </summary>
    internal abstract string _ToString(RtmpParameter.eToStringFormat format, int iIndent);

    /// <summary>
    /// Null for leaf values; Object, EcmaArray and StrictArray return their child list, so callers
    /// must check for null before walking.
    /// </summary>
    public virtual RtmpParameterList GetChildren()
    {
        return null;
    }

    /// <summary>
    /// Starts at indent 0; deeper levels come from containers passing iIndent + 1 to their child
    /// list.
    /// </summary>
    public virtual string ToString(RtmpParameter.eToStringFormat format)
    {
        return _ToString(format, 0);
    }

    /// <summary>
    /// This simply calls _ToString with the single line format and a value of 0 for iIndent.
    /// </summary>
    public override string ToString()
    {
        return _ToString(eToStringFormat.SingleLine, 0);
    }

    #endregion

    #region ToBuffer()

    public abstract byte[] ToBuffer();

    #endregion

    #region eToStringFormat

    /// <summary>
    /// SingleLine shows containers as a child count only, MulitLine adds the children on following
    /// lines, and FullSingleLine adds them inline. Of the containers here, only Object honours
    /// FullSingleLine.
    /// </summary>
    public enum eToStringFormat:int
    {
        SingleLine,
        MulitLine,
        FullSingleLine
    }

    #endregion
}

#endregion


#region String type parameter

public partial class RtmpParameter_String:RtmpParameter
{
    //
    // Member variables:
    //
    protected string m_strData;
    public string Data
    {
        get { return m_strData; }
    }

    //
    // Overrides:
    //
    public override eAmfDataType AmfDataType
    {
        get { return eAmfDataType.CharString; }
    }

    public override byte[] ToBuffer()
    {
        WrappedByteArray wrappedBuffer = new WrappedByteArray();
        // The label and the value go through the same helper, so both share one string encoding.
        if ( m_strLabel != null ) Globals.__LowLevel_AddString(wrappedBuffer, m_strLabel);

        wrappedBuffer.AddByte((byte)eAmfDataType.CharString);
        Globals.__LowLevel_AddString(wrappedBuffer, m_strData);
        return wrappedBuffer.GetTightBuffer(false);
    }


    internal override string _ToString(RtmpParameter.eToStringFormat format, int iIndent)
    {
        StringBuilder sb = new StringBuilder();
        // Indent is six spaces per level; label and value are appended through
        // Globals.__SafeAddString, and the value is quoted.
        sb.Append(' ', iIndent * 6);
        sb.Append("STRING ");

        if (m_strLabel != null)
        {
            Globals.__SafeAddString(sb, m_strLabel);
            sb.Append("=");
        }

        sb.Append('\"');
        Globals.__SafeAddString(sb, m_strData);
        sb.Append('\"');

        return sb.ToString();
    }
}

#endregion

#region Number type parameter

public partial class RtmpParameter_Number : RtmpParameter
{
    //
    // Data:
    //
    protected double m_dblData;
    /// <summary>
    /// Unlike the other parameter values here, this one can be changed after construction.
    /// </summary>
    public double Data
    {
        get { return m_dblData; }
        set { m_dblData = value; }
    }

    //
    // Overrides:
    //
    public override eAmfDataType AmfDataType
    {
        get { return eAmfDataType.Number; }
    }

    public override byte[] ToBuffer()
    {
        WrappedByteArray wrappedBuffer = new WrappedByteArray();
        if (m_strLabel != null) Globals.__LowLevel_AddString(wrappedBuffer, m_strLabel);

        wrappedBuffer.AddByte((byte)eAmfDataType.Number);
        byte[] bytes = BitConverter.GetBytes(m_dblData);
        // BitConverter yields host byte order; reversing it puts the most significant byte first
        // when the host is little-endian. Example: 1.0 is 00 00 00 00 00 00 F0 3F in memory and is
        // written as 3F F0 00 00 00 00 00 00.
        Array.Reverse(bytes);
        wrappedBuffer.AddBuffer(bytes, 0, 8);

        return wrappedBuffer.GetTightBuffer(false);
    }


    internal override string _ToString(RtmpParameter.eToStringFormat format, int iIndent)
    {
        StringBuilder sb = new StringBuilder();
        sb.Append(' ', iIndent * 6);
        sb.Append("NUMBER ");

        if (m_strLabel != null)
        {
            Globals.__SafeAddString(sb, m_strLabel);
            sb.Append("=");
        }

        // The number is quoted, as in the string and boolean forms.
        sb.AppendFormat("\"{0}\"", m_dblData);

        return sb.ToString();
    }
}

#endregion

#region Boolean type parameter

public partial class RtmpParameter_Boolean : RtmpParameter
{
    //
    // Member variables:
    //
    protected bool m_bData;


    //
    // Overrides:
    //
    public override eAmfDataType AmfDataType
    {
        get { return eAmfDataType.Boolean; }
    }

    public override byte[] ToBuffer()
    {
        WrappedByteArray wrappedBuffer = new WrappedByteArray();
        if (m_strLabel != null) Globals.__LowLevel_AddString(wrappedBuffer, m_strLabel);

        wrappedBuffer.AddByte((byte)eAmfDataType.Boolean);
        // Example: an unlabelled true encodes as 01 01.
        Byte bData = (m_bData == false ? (Byte)0 : (Byte)1);
        wrappedBuffer.AddByte(bData);

        return wrappedBuffer.GetTightBuffer(false);
    }

    internal override string _ToString(RtmpParameter.eToStringFormat format, int iIndent)
    {
        StringBuilder sb = new StringBuilder();
        sb.Append(' ', iIndent * 6);
        sb.Append("BOOLEAN ");

        if (m_strLabel != null)
        {
            Globals.__SafeAddString(sb, m_strLabel);
            sb.Append("=");
        }

        string s;
        if (m_bData) s = "TRUE"; else s = "FALSE";
        sb.AppendFormat("\"{0}\"", s);

        return sb.ToString();
    }
}

#endregion

#region Null type parameter

public partial class RtmpParameter_Null : RtmpParameter
{
    public override eAmfDataType AmfDataType
    {
        get { return eAmfDataType.Null; }
    }

    public override byte[] ToBuffer()
    {
        WrappedByteArray wrappedBuffer = new WrappedByteArray();
        if (m_strLabel != null) Globals.__LowLevel_AddString(wrappedBuffer, m_strLabel);

        // Null carries no value bytes, only the optional label and this marker.
        wrappedBuffer.AddByte((byte)eAmfDataType.Null);

        return wrappedBuffer.GetTightBuffer(false);
    }

    internal override string _ToString(RtmpParameter.eToStringFormat format, int iIndent)
    {
        StringBuilder sb = new StringBuilder();
        sb.Append(' ', iIndent * 6);
        sb.Append("NULL");

        if (m_strLabel != null)
        {
            sb.Append(" ");
            Globals.__SafeAddString(sb, m_strLabel);
            sb.Append("=");
        }

        return sb.ToString();
    }
}


#endregion

#region Undefined type parameter

public partial class RtmpParameter_Undefined : RtmpParameter
{
    public override eAmfDataType AmfDataType
    {
        get { return eAmfDataType.Undefined; }
    }

    public override byte[] ToBuffer()
    {
        WrappedByteArray wrappedBuffer = new WrappedByteArray();
        if (m_strLabel != null) Globals.__LowLevel_AddString(wrappedBuffer, m_strLabel);

        // Like Null, the marker alone encodes the value.
        wrappedBuffer.AddByte((byte)eAmfDataType.Undefined);

        return wrappedBuffer.GetTightBuffer(false);
    }

    internal override string _ToString(RtmpParameter.eToStringFormat format, int iIndent)
    {
        StringBuilder sb = new StringBuilder();
        sb.Append(' ', iIndent * 6);
        sb.Append("UNDEFINED");

        if (m_strLabel != null)
        {
            sb.Append(" ");
            Globals.__SafeAddString(sb, m_strLabel);
            sb.Append("=");
        }

        return sb.ToString();
    }
}

#endregion

#region Object type parameter

public partial class RtmpParameter_Object : RtmpParameter
{
    //
    // Overrides:
    //
    public override eAmfDataType AmfDataType
    {
        get { return eAmfDataType.Object; }
    }

    protected RtmpParameterList m_Parameters;
    public RtmpParameterList Parameters
    {
        get { return m_Parameters; }
    }

    public override RtmpParameterList GetChildren()
    {
        return m_Parameters;
    }

    public override byte[] ToBuffer()
    {
        WrappedByteArray wrappedBuffer = new WrappedByteArray();
        if (m_strLabel != null) Globals.__LowLevel_AddString(wrappedBuffer, m_strLabel);

        wrappedBuffer.AddByte((byte)eAmfDataType.Object);

        // Children are written only when the list is non-empty; m_Parameters must not be null,
        // since Count is read.
        if (m_Parameters.Count > 0)
        {
            byte[] paramters = m_Parameters.ToBuffer();
            wrappedBuffer.AddBuffer(paramters);
        }

        // End Of Object Marker
        wrappedBuffer.AddByte(0);
        // Two zero bytes form an empty name, and with ObjectEnd next they give 00 00 09. Example:
        // an empty unlabelled object encodes as 03 00 00 09.
        wrappedBuffer.AddByte(0);
        wrappedBuffer.AddByte((byte)eAmfDataType.ObjectEnd);

        return wrappedBuffer.GetTightBuffer(false);
    }

    internal override string _ToString(RtmpParameter.eToStringFormat format, int iIndent)
    {
        StringBuilder sb = new StringBuilder();
        sb.Append(' ', iIndent * 6);
        sb.Append("OBJECT");

        if (m_strLabel != null)
        {
            sb.Append(" ");
            Globals.__SafeAddString(sb, m_strLabel);
        }

        if (m_Parameters.Count == 0)
        {
            sb.Append(" Children=NONE");
        }
        else
        {
            sb.AppendFormat(" Children={0}", m_Parameters.Count);
        }

        // FullSingleLine puts children inline after a space, and MulitLine puts them after a CRLF.
        // Both recurse even when there are no children, while SingleLine shows only the count.
        if (format == eToStringFormat.FullSingleLine)
        {
            sb.AppendFormat(" {0}", m_Parameters._ToString(eToStringFormat.FullSingleLine, iIndent + 1));
        }
        else if (format == eToStringFormat.MulitLine)
        {
            sb.AppendFormat("\r\n{0}", m_Parameters._ToString(eToStringFormat.MulitLine, iIndent + 1));
        }

        return sb.ToString();
    }
}

#endregion


#region EcmaArray type parameter

public partial class RtmpParameter_EcmaArray : RtmpParameter
{
    //
    // Member variables:
    //
    internal bool m_bHasAssociativeCount;
    protected RtmpParameterList m_Parameters;

    /// <summary>
    /// When false, ToBuffer writes 0 as the count and _ToString adds [UNCOUNTED].
    /// </summary>
    public bool HasAssociativeCount
    {
        get { return m_bHasAssociativeCount; }
    }

    public RtmpParameterList Parameters
    {
        get { return m_Parameters; }
    }

    //
    // Overrides:
    //
    public override eAmfDataType AmfDataType
    {
        get { return eAmfDataType.EcmaArray; }
    }

    public override RtmpParameterList GetChildren()
    {
        return m_Parameters;
    }

    public override byte[] ToBuffer()
    {
        WrappedByteArray wrappedBuffer = new WrappedByteArray();
        if (m_strLabel != null) Globals.__LowLevel_AddString(wrappedBuffer, m_strLabel);

        wrappedBuffer.AddByte((byte)eAmfDataType.EcmaArray);

        // The four-byte count is the list size only when m_bHasAssociativeCount is set. Otherwise
        // 0 is written, and the properties still follow and end with 00 00 09.
        if (m_bHasAssociativeCount)
        {
            wrappedBuffer.AddUInt32((UInt32)m_Parameters.Count, WrappedByteArray.kSizeOf_UInt32, true);
        }
        else
        {
            wrappedBuffer.AddUInt32(0, WrappedByteArray.kSizeOf_UInt32, true);
        }

        // Unlike Object, the list is encoded even when it is empty.
        wrappedBuffer.AddBuffer(m_Parameters.ToBuffer());

        // End Of Object Marker
        wrappedBuffer.AddByte(0);
        wrappedBuffer.AddByte(0);
        wrappedBuffer.AddByte((byte)eAmfDataType.ObjectEnd);

        return wrappedBuffer.GetTightBuffer(false);
    }

    internal override string _ToString(RtmpParameter.eToStringFormat format, int iIndent)
    {
        StringBuilder sb = new StringBuilder();
        sb.Append(' ', iIndent * 6);
        sb.Append("ECMA-ARRAY ");

        if (m_bHasAssociativeCount == false)
        {
            sb.Append("[UNCOUNTED] ");
        }

        if (m_strLabel != null) Globals.__SafeAddString(sb, m_strLabel);

        if (m_Parameters.Count == 0)
        {
            sb.Append(" Children=NONE");
        }
        else
        {
            sb.AppendFormat(" Children={0}", m_Parameters.Count);
        }

        // Children are listed only for MulitLine and only when there is at least one;
        // FullSingleLine prints the same as SingleLine here.
        if (format == eToStringFormat.MulitLine && m_Parameters.Count > 0)
        {
            sb.AppendFormat("\r\n{0}", m_Parameters._ToString(eToStringFormat.MulitLine, iIndent + 1));
        }

        return sb.ToString();
    }
}

#endregion


#region StrictArray type parameter

public partial class RtmpParameter_StrictArray : RtmpParameter
{
    //
    // Member variables:
    //
    protected RtmpParameterList m_Parameters;
    public RtmpParameterList Parameters
    {
        get { return m_Parameters; }
    }

    //
    // Overrides:
    //
    public override eAmfDataType AmfDataType
    {
        get { return eAmfDataType.StrictArray; }
    }

    public override RtmpParameterList GetChildren()
    {
        return m_Parameters;
    }

    public override byte[] ToBuffer()
    {
        WrappedByteArray wrappedBuffer = new WrappedByteArray();
        if (m_strLabel != null) Globals.__LowLevel_AddString(wrappedBuffer, m_strLabel);

        wrappedBuffer.AddByte((byte)eAmfDataType.StrictArray);
        // The count always equals the list size, and no end marker follows, since the count alone
        // bounds the elements.
        wrappedBuffer.AddUInt32((UInt32)m_Parameters.Count, WrappedByteArray.kSizeOf_UInt32, true);
        wrappedBuffer.AddBuffer(m_Parameters.ToBuffer());

        return wrappedBuffer.GetTightBuffer(false);
    }

    internal override string _ToString(RtmpParameter.eToStringFormat format, int iIndent)
    {
        StringBuilder sb = new StringBuilder();
        sb.Append(' ', iIndent * 6);
        sb.Append("STRICT-ARRAY ");

        if (m_strLabel != null)
        {
            Globals.__SafeAddString(sb, m_strLabel);
        }

        if (m_Parameters.Count == 0)
        {
            sb.Append(" Children=NONE");
        }
        else
        {
            sb.AppendFormat(" Children={0}", m_Parameters.Count);
        }

        // Follows the same rule as the ECMA array: children appear only in MulitLine, and only
        // when present.
        if (format == eToStringFormat.MulitLine && m_Parameters.Count > 0)
        {
            sb.AppendFormat("\r\n{0}", m_Parameters._ToString(eToStringFormat.MulitLine, iIndent + 1));
        }

        return sb.ToString();
    }
}

#endregion


#region Date type parameter

public partial class RtmpParameter_Date : RtmpParameter
{
    //
    // Member variables:
    //
    private DateTime m_dtTimestamp;
    private UInt16 m_wTimeZone;

    public DateTime Timestamp
    {
        get { return m_dtTimestamp; }
    }
    public UInt16 TimeZone
    {
        get { return m_wTimeZone; }
    }

    //
    // Overrides:
    //
    public override eAmfDataType AmfDataType
    {
        get { return eAmfDataType.Date; }
    }

    public override byte[] ToBuffer()
    {
        WrappedByteArray wrappedBuffer = new WrappedByteArray();
        if (m_strLabel != null) Globals.__LowLevel_AddString(wrappedBuffer, m_strLabel);

        wrappedBuffer.AddByte((byte)eAmfDataType.Date);

        // Encodes milliseconds since 1970-01-01 00:00:00 as a reversed double, like Number. The
        // subtraction ignores DateTime.Kind, so m_dtTimestamp is compared to that epoch as a plain
        // clock value. Example: 1970-01-01 00:00:01 gives 1000.0.
        DateTime dtEpochStart = new DateTime(1970, 1, 1, 0, 0, 0);
        TimeSpan ts = (m_dtTimestamp - dtEpochStart);
        double dblTimestampMs = ts.TotalMilliseconds;
        byte[] bytes = BitConverter.GetBytes(dblTimestampMs);
        Array.Reverse(bytes);
        wrappedBuffer.AddBuffer(bytes, 0, 8);

        // The time zone follows the 8-byte time as a two-byte value.
        wrappedBuffer.AddUInt32(m_wTimeZone, WrappedByteArray.kSizeOf_UInt16, true);

        return wrappedBuffer.GetTightBuffer(false);
    }

    internal override string _ToString(RtmpParameter.eToStringFormat format, int iIndent)
    {
        StringBuilder sb = new StringBuilder();
        sb.Append(' ', iIndent * 6);
        sb.Append("DATE");

        if (m_strLabel != null)
        {
            sb.Append(" ");
            Globals.__SafeAddString(sb, m_strLabel);
            sb.Append("=");
        }

        // DateTime.ToString uses the current culture's format, so this text varies by machine
        // setting.
        sb.AppendFormat(" TimeZone={0} Timestamp={1}", m_wTimeZone, m_dtTimestamp.ToString());

        return sb.ToString();
    }
}

#endregion
