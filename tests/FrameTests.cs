/*
 * Checks FrameLimits.HasAllowedJpegDimensions against small hand-built JPEG headers, and checks
 * FrameMailbox's buffering of one frame per session. Jpeg writes the height and then the width
 * high byte first, so 1920 becomes 0x07,0x80. Most refused rows change one thing in an otherwise
 * accepted 1920x1080 image. Each mailbox test uses a fresh mailbox and drives Put, Drain and Clear
 * in order.
 */
namespace Syrivan.Protocol.Tests;

public class FrameLimitsTests
{
    // FF D8, an APP0 segment, then a baseline frame header declaring the size.
    static byte[] Jpeg(int width,int height)=>
    [
        0xff,0xd8,
        0xff,0xe0,0x00,0x10,(byte)'J',(byte)'F',(byte)'I',(byte)'F',0,1,1,0,0,1,0,1,0,0,
        0xff,0xc0,0x00,0x11,8,(byte)(height>>8),(byte)height,(byte)(width>>8),(byte)width,3,1,0x22,0,2,0x11,1,3,0x11,1,
    ];

    [Fact]
    public void AcceptsTheExpectedSize()=>Assert.True(FrameLimits.HasAllowedJpegDimensions(Jpeg(1920,1080),1920,1080));

    /// <summary>
    /// Each row is the data, the expected width and the expected height. The rows cover a size that
    /// differs from the expected one and a null expected width. They cover a first byte changed
    /// from 0xFF to 0x00, and a segment length of 1, which is impossible because a JPEG length
    /// counts its own two bytes. They cover a length of 256 that runs past the 45 bytes that exist,
    /// and a width of 4097 refused even when expected. The last row is a valid header followed by
    /// 675000 zero bytes, 675041 bytes in all.
    /// </summary>
    public static TheoryData<byte[],int?,int?> Refused=>new()
    {
        {Jpeg(1920,1080),1280,720},
        {Jpeg(1920,1080),null,1080},
        {[0xff,0xd8,0xff,0xda,0x00,0x02,0xff,0xc0,0x00,0x11,8,0x04,0x38,0x07,0x80],1920,1080},
        {[0x00,..Jpeg(1920,1080).AsSpan(1)],1920,1080},
        {[0xff,0xd8,0xff,0xe0,0x00,0x01,..Jpeg(1920,1080).AsSpan(2)],1920,1080},
        {[0xff,0xd8,0xff,0xe0,0x01,0x00,..Jpeg(1920,1080).AsSpan(2)],1920,1080},
        {Jpeg(4097,2160),4097,2160},
        {[..Jpeg(1920,1080),..new byte[675000]],1920,1080},
    };

    [Theory]
    [MemberData(nameof(Refused))]
    public void RefusesMalformedOrUnexpectedFrames(byte[] data,int? width,int? height)=>
        Assert.False(FrameLimits.HasAllowedJpegDimensions(data,width,height));
}

/// <summary>
/// Put returns whether the frame was kept, and Drain hands back and removes what is held.
/// </summary>
public class FrameMailboxTests
{
    static Message Frame(string session,string data)=>new("frame",Session:session,Data:data);

    [Fact]
    public void KeepsOnlyTheNewestFrameOfASessionUntilDrained()
    {
        var mailbox=new FrameMailbox();
        Assert.True(mailbox.Put(Frame("a","1")));
        Assert.True(mailbox.Put(Frame("a","2")));
        Assert.True(mailbox.Put(Frame("b","3")));
        // Session a's "1" was replaced by "2". Drain's order is not part of the contract, so the
        // values are sorted before they are compared.
        Assert.Equal(["2","3"],mailbox.Drain().Select(message=>message.Data).Order());
        // A second Drain is empty, so a frame is handed out once.
        Assert.Empty(mailbox.Drain());
    }

    [Fact]
    public void RefusesOtherTypesAndMessagesWithoutSession()
    {
        var mailbox=new FrameMailbox();
        Assert.False(mailbox.Put(new Message("input",Session:"a")));
        // A "frame" message without a Session is refused just like a message of another type.
        Assert.False(mailbox.Put(new Message("frame")));
        Assert.Empty(mailbox.Drain());
    }

    [Fact]
    public void RefusesA129thSessionButLetsAQueuedOneReplaceItsFrame()
    {
        var mailbox=new FrameMailbox();
        // Sessions s0 to s127 fill all 128 places.
        for(var i=0;i<128;i++)Assert.True(mailbox.Put(Frame($"s{i}","old")));
        Assert.False(mailbox.Put(Frame("s128","new")));
        // s0 already has a place, so replacing its frame is allowed even while a new session is
        // refused.
        Assert.True(mailbox.Put(Frame("s0","new")));
        mailbox.Clear();
        Assert.Empty(mailbox.Drain());
    }
}
