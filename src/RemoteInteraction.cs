/*
 * Converts pointer positions from a letterboxed viewer into normalized 0..1 coordinates, then into
 * virtual-desktop pixels that must land on a monitor. It also parses shortcut text into a distinct
 * list of Windows virtual-key codes and defines file transfer size limits.
 */
namespace Syrivan.Protocol;

public static class RemoteInteraction
{
    public const long MaxFileBytes=100L*1024*1024;
    public const int ChunkBytes=64*1024;

    public static bool DesktopPoint(double x,double y,int left,int top,int width,int height,IReadOnlyList<RemoteMonitor> monitors,out int px,out int py)
    {
        px=py=0;
        if(!double.IsFinite(x)||!double.IsFinite(y)||x is<0 or>1 || y is<0 or>1 || width<1 || height<1)
            return false;
        // For example, x = 0.5 with width 1920 and left 0 gives round(959.5) = 960, because
        // Math.Round rounds midpoints to even.
        px=left+(int)Math.Round(x*(width-1));
        py=top+(int)Math.Round(y*(height-1));
        var pointX=px;
        var pointY=py;
        // A point that falls in a gap between monitors is rejected even though it lies inside the
        // desktop bounds.
        return monitors.Any(m=>pointX>=m.X&&pointY>=m.Y&&pointX<m.X+m.Width&&pointY<m.Y+m.Height);
    }

    public static int[] ParseShortcut(string value)
    {
        var aliases=new Dictionary<string,int>(StringComparer.OrdinalIgnoreCase)
        {
            ["Ctrl"]=0x11,["Control"]=0x11,["Alt"]=0x12,["Shift"]=0x10,["Win"]=0x5B,
            ["Windows"]=0x5B,["Enter"]=0x0D,["Return"]=0x0D,["Tab"]=0x09,["Esc"]=0x1B,
            ["Escape"]=0x1B,["Delete"]=0x2E,["Del"]=0x2E,["Backspace"]=0x08,["Space"]=0x20,
            ["Home"]=0x24,["End"]=0x23,["PageUp"]=0x21,["PageDown"]=0x22,
            ["Left"]=0x25,["Up"]=0x26,["Right"]=0x27,["Down"]=0x28,
            ["Insert"]=0x2D,["PrintScreen"]=0x2C,
        };
        var keys=value.Split('+',StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries)
            .Select(token=>
            {
                if(aliases.TryGetValue(token,out var key))return key;
                if(token.Length==1&&char.IsAsciiLetterOrDigit(token[0]))return char.ToUpperInvariant(token[0]);
                // F1 to F24 map to consecutive codes from 0x70, so F5 becomes 0x74.
                if(token.Length>1&&char.ToUpperInvariant(token[0])=='F'&&int.TryParse(token.AsSpan(1),out var function)&&function is>=1 and<=24)
                    return 0x70+function-1;
                throw new ArgumentException("Atalho inválido. Exemplo: Ctrl+Shift+Esc ou Win+R.");
            }).ToArray();
        // A shortcut needs one to five keys, with no key repeated, including aliases such as Ctrl
        // and Control.
        if(keys.Length is<1 or>5||keys.Distinct().Count()!=keys.Length)
            throw new ArgumentException("Combinação inválida.");
        if(keys.Contains(0x11)&&keys.Contains(0x12)&&keys.Contains(0x2E))
            throw new ArgumentException("Ctrl+Alt+Del exige suporte ao desktop seguro do Windows e não está disponível.");
        return keys;
    }

    public static bool Normalize(double px,double py,int imageW,int imageH,int viewW,int viewH,bool stretch,
        out double x,out double y)
    {
        x=y=0;
        if(imageW<=0||imageH<=0||viewW<=0||viewH<=0)return false;
        // The image keeps its aspect ratio and is centered. For example, 1920x1080 in a 960x720
        // view scales by 0.5 to 960x540 with top = 90, so a click at (480, 360) gives x = 480/959
        // and y = 270/539.
        var scale=Math.Min((double)viewW/imageW,(double)viewH/imageH);
        var contentW=stretch?viewW:imageW*scale;
        var contentH=stretch?viewH:imageH*scale;
        var left=(viewW-contentW)/2;
        var top=(viewH-contentH)/2;
        if(px<left||py<top||px>left+contentW-1||py>top+contentH-1)return false;
        // Max(1, ...) avoids dividing by zero when the content is one pixel wide or tall.
        x=Math.Clamp((px-left)/Math.Max(1,contentW-1),0,1);
        y=Math.Clamp((py-top)/Math.Max(1,contentH-1),0,1);
        return true;
    }
}
