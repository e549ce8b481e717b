/*
 * Checks the AMF0 encoding of RTMP parameters: a list holding every parameter class must
 * serialize, parse and serialize again to the same bytes and the same text, unknown or cut-short
 * markers must fail to parse, and the ToString formats and the label and type finders on
 * RtmpParameterList must give the expected results. _allTypes supplies the shared input, so each
 * test starts from an identical tree.
 */
using System;
using System.Linq;
using Xunit;

// AMF0 values.
public class AmfTests
{
    /// <summary>
    /// Builds a new tree on every call, so one copy can be encoded while another serves as the
    /// reference. It covers each parameter class, nested objects, an empty object, empty strict and
    /// ECMA arrays, a Date with time zone 60, and a non-ASCII string.
    /// </summary>
    private static RtmpParameterList _allTypes()
    {
        RtmpParameter_Object size = new RtmpParameter_Object("size");
        size.Parameters.Add(new RtmpParameter_Number("width", 320));

        RtmpParameter_Object obj = new RtmpParameter_Object(null);
        obj.Parameters.Add(new RtmpParameter_String("name", "clip"));
        obj.Parameters.Add(new RtmpParameter_Boolean("live", true));
        obj.Parameters.Add(size);
        obj.Parameters.Add(new RtmpParameter_Object("empty"));

        RtmpParameter_EcmaArray ecma = new RtmpParameter_EcmaArray(null);
        ecma.Parameters.Add(new RtmpParameter_Number("duration", 4.5));
        ecma.Parameters.Add(new RtmpParameter_Null("none"));
        ecma.Parameters.Add(new RtmpParameter_Date("created", new DateTime(2020, 2, 29, 12, 30, 15, 250), 60));

        RtmpParameter_StrictArray strict = new RtmpParameter_StrictArray(null);
        strict.Parameters.Add(new RtmpParameter_Number(null, 1));
        strict.Parameters.Add(new RtmpParameter_String(null, "zwei \u00fc"));
        strict.Parameters.Add(new RtmpParameter_Undefined(null));
        strict.Parameters.Add(new RtmpParameter_StrictArray(null));

        return new RtmpParameterList
        {
            new RtmpParameter_String(null, "onMetaData"), new RtmpParameter_Number(null, -0.25),
            new RtmpParameter_Boolean(null, false), new RtmpParameter_Null(null), new RtmpParameter_Undefined(null),
            obj, ecma, strict, new RtmpParameter_EcmaArray(null),
        };
    }

    [Fact]
    public void EveryTypeRoundTripsByteForByte()
    {
        // Encode, decode, then encode the result again: if any type lost a field or a flag on the
        // way through, the second buffer would differ.
        byte[] buffer = _allTypes().ToBuffer();
        RtmpParameterList parsed = RtmpParameterList.ParseAmf0Buffer(buffer);

        Assert.Equal(buffer, parsed.ToBuffer());
        // Comparing the multi-line text against a fresh tree also checks labels and values,
        // including the null labels of the top-level entries.
        Assert.Equal(_allTypes().ToString(RtmpParameter.eToStringFormat.MulitLine), parsed.ToString(RtmpParameter.eToStringFormat.MulitLine));
        // Per AMF0, a string is marker 2 followed by a two-byte big-endian length, so "onMetaData"
        // gives 0, 10 and then its first letter.
        Assert.Equal(new byte[] { 2, 0, 10, (byte)'o' }, buffer.Take(4));

        // An ECMA array that came with a count of 0 keeps writing 0, whatever it holds.
        byte[] uncounted = { 8, 0, 0, 0, 0, 0, 1, (byte)'a', 1, 1, 0, 0, 9 };
        // The parsed array must keep its zero count when written back, and ToString marks it as
        // uncounted.
        RtmpParameterList list = RtmpParameterList.ParseAmf0Buffer(uncounted);
        Assert.Equal(uncounted, list.ToBuffer());
        Assert.Contains("[UNCOUNTED]", list[0].ToString());
    }

    [Fact]
    public void MarkersWithoutAParameterClassDoNotDecode()
    {
        // 12 is a long string; a value cut short fails too.
        Assert.Throws<ApplicationException>(() => RtmpParameterList.ParseAmf0Buffer(new byte[] { 12, 0, 0, 0, 1, (byte)'x' }));
        // ThrowsAny is used because the exception type for a truncated value is not pinned down.
        Assert.ThrowsAny<Exception>(() => RtmpParameterList.ParseAmf0Buffer(new byte[] { 0, 0x3F, 0xF0 }));
    }

    [Fact]
    public void ToStringFormatsExpandAsTheirCommentsSay()
    {
        RtmpParameterList list = _allTypes();
        // Indexes follow the order of the list built in _allTypes: obj is entry 5 and ecma is
        // entry 6.
        RtmpParameter obj = list[5];
        RtmpParameter ecma = list[6];

        Assert.Equal("OBJECT Children=4", obj.ToString(RtmpParameter.eToStringFormat.SingleLine));
        Assert.StartsWith("OBJECT Children=4 STRING name=\"clip\", BOOLEAN live=\"TRUE\", OBJECT size Children=1 NUMBER width=\"320\"",
            obj.ToString(RtmpParameter.eToStringFormat.FullSingleLine));
        // The double space is the empty slot left by the null label, and FullSingleLine is
        // expected to give only this header for the ECMA array.
        Assert.Equal("ECMA-ARRAY  Children=3", ecma.ToString(RtmpParameter.eToStringFormat.FullSingleLine));

        string[] lines = obj.ToString(RtmpParameter.eToStringFormat.MulitLine).Split(new[] { "\r\n" }, StringSplitOptions.None);
        Assert.Equal("      STRING name=\"clip\"", lines[1]);
        Assert.Equal("            NUMBER width=\"320\"", lines[4]);
    }

    [Fact]
    public void FindersFollowTheirComments()
    {
        RtmpParameter_Object video = new RtmpParameter_Object("videoSettings");
        video.Parameters.Add(new RtmpParameter_String("videocodec", "inner"));
        RtmpParameterList list = new RtmpParameterList
        {
            new RtmpParameter_String("codec", "first"), new RtmpParameter_Number("codec", 7),
            new RtmpParameter_String("codec", "last"), video,
        };

        // The last string of that label wins; numbers are passed over.
        Assert.Equal("last", list.LabelToData("codec"));
        Assert.Null(list.LabelToData("missing"));

        // Case is ignored; a matching parent stops the first-match search before its children.
        Assert.Same(video, list.FindFirstByLabelPrefix("VIDEO", true));
        Assert.Same(video.Parameters[0], list.FindFirstByLabelPrefix("videoc", true));
        // With the flag false, the search stays at the top level and misses the nested
        // "videocodec".
        Assert.Null(list.FindFirstByLabelPrefix("videoc", false));
        // The all-matches search returns the parent and then its matching child.
        Assert.Equal(new RtmpParameter[] { video, video.Parameters[0] }, list.FindAllByLabelPrefix("video", true));

        // Only "first" and "last" are counted; the string nested inside videoSettings is not.
        Assert.Equal(2, list.FindByType(RtmpParameter.eAmfDataType.CharString).Length);
        Assert.Empty(list.FindByType(RtmpParameter.eAmfDataType.Date));

        ApplicationException ex = Assert.Throws<ApplicationException>(() => list.ValidateAsTopLevelOrThrow());
        // Every top-level entry in _allTypes is unnamed, and that list passes the same check.
        Assert.Contains("offset 0 (\"codec\")", ex.Message);
        _allTypes().ValidateAsTopLevelOrThrow();
    }
}
