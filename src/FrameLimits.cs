/*
 * Checks that a JPEG byte stream's first start-of-frame header declares the expected width and
 * height within fixed bounds. It also keeps only the newest "frame" message per session in a
 * locked dictionary until Drain returns and empties them.
 */
namespace Syrivan.Protocol;

public static class FrameLimits
{
    public static bool HasAllowedJpegDimensions(ReadOnlySpan<byte> data,int? width,int? height)
    {
        if(data.Length<4||data.Length>675000||data[0]!=0xff||data[1]!=0xd8)return false;
        for(var i=2;i<data.Length;)
        {
            if(data[i++]!=0xff)return false;
            while(i<data.Length&&data[i]==0xff)i++;
            if(i>=data.Length)return false;
            var marker=data[i++];
            // Reaching end-of-image or start-of-scan before any frame header leaves no size to
            // read, so the stream is rejected.
            if(marker==0||marker==0xd9||marker==0xda)return false;
            if(i+2>data.Length)return false;
            var length=(data[i]<<8)|data[i+1];
            if(length<2||i+length>data.Length)return false;
            if(marker is 0xc0 or 0xc1 or 0xc2)
            {
                if(length<8)return false;
                // After the two length bytes come one precision byte, then big-endian height and
                // width, so height starts at offset 3 and width at offset 5.
                var actualHeight=(data[i+3]<<8)|data[i+4];
                var actualWidth=(data[i+5]<<8)|data[i+6];
                return actualWidth is >=1 and<=4096 && actualHeight is >=1 and<=2160 && actualWidth==width && actualHeight==height;
            }
            i+=length;
        }
        return false;
    }
}

public sealed class FrameMailbox
{
    readonly object gate=new();
    readonly Dictionary<string,Message> pending=new();
    public bool Put(Message message)
    {
        if(message.Type!="frame"||message.Session is null)return false;
        lock(gate)
        {
            // The buffer holds at most 128 sessions, but a session already present can still be
            // replaced when it is full.
            if(!pending.ContainsKey(message.Session)&&pending.Count>=128)return false;
            pending[message.Session]=message;
            return true;
        }
    }
    public Message[] Drain()
    {
        lock(gate)
        {
            var result=pending.Values.ToArray();
            pending.Clear();
            return result;
        }
    }
    public void Clear()
    {
        lock(gate)
            pending.Clear();
    }
}
