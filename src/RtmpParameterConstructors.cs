using System;

/***********************************************************************************************************
 *
 * Constructors of the RTMP parameters declared in RtmpParameter.cs. A null label makes an unnamed value.
 * 
 **********************************************************************************************************/

public partial class RtmpParameter_String
{
    public RtmpParameter_String(string strLabel, string strData) : base(strLabel)
    {
        m_strData = strData;
    }
}

public partial class RtmpParameter_Number
{
    public RtmpParameter_Number(string strLabel, double dblData) : base(strLabel)
    {
        m_dblData = dblData;
    }
}

public partial class RtmpParameter_Boolean
{
    public RtmpParameter_Boolean(string strLabel, bool bData) : base(strLabel)
    {
        m_bData = bData;
    }
}

public partial class RtmpParameter_Null
{
    public RtmpParameter_Null(string strLabel) : base(strLabel)
    {
    }
}

public partial class RtmpParameter_Undefined
{
    public RtmpParameter_Undefined(string strLabel) : base(strLabel)
    {
    }
}

/// <summary>
/// Object, ECMA array and strict array start with an empty member list.
/// </summary>
public partial class RtmpParameter_Object
{
    public RtmpParameter_Object(string strLabel) : base(strLabel)
    {
        m_Parameters = new RtmpParameterList();
    }
}

public partial class RtmpParameter_EcmaArray
{
    /// <summary>
    /// A new array writes its member count; the AMF0 decoder clears the flag for an array whose
    /// members arrived behind a count of 0.
    /// </summary>
    public RtmpParameter_EcmaArray(string strLabel) : base(strLabel)
    {
        m_Parameters = new RtmpParameterList();
        m_bHasAssociativeCount = true;
    }
}

public partial class RtmpParameter_StrictArray
{
    public RtmpParameter_StrictArray(string strLabel) : base(strLabel)
    {
        m_Parameters = new RtmpParameterList();
    }
}

public partial class RtmpParameter_Date
{
    public RtmpParameter_Date(string strLabel, DateTime dtTimestamp, UInt16 wTimeZone) : base(strLabel)
    {
        m_dtTimestamp = dtTimestamp;
        m_wTimeZone = wTimeZone;
    }
}
