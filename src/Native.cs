/*
 * Builds the keyboard events this program feeds to SendInput, plus small Windows helpers for
 * hotkeys, key state and window titles. Typed text takes one of two paths: Inputs emits Unicode
 * events that carry the character itself, while PhysicalInputs first turns a Hangul syllable into
 * Latin key letters through Keystrokes and then maps each letter to a scan code, wrapping shifted
 * characters in scan code 0x2A. HangulInput and ToggleHangul send a single IME toggle press and
 * release. The rest of the file holds the saved settings and phrase types, font choice, and
 * double-buffered dark-themed controls.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Text;
using System.Drawing;
using System.Collections.Generic;

static class Native {
    /// <summary>
    /// These are bit flags meant to be OR-ed together; for example,
    /// KEYEVENTF_SCANCODE|KEYEVENTF_EXTENDEDKEY gives 9, and adding KEYEVENTF_KEYUP gives 11.
    /// </summary>
    public const int WM_HOTKEY=0x312,INPUT_KEYBOARD=1,KEYEVENTF_EXTENDEDKEY=1,KEYEVENTF_KEYUP=2,KEYEVENTF_UNICODE=4,KEYEVENTF_SCANCODE=8,MOD_ALT=1,MOD_CONTROL=2,MOD_SHIFT=4,MOD_NOREPEAT=0x4000,WS_EX_TOOLWINDOW=0x80;
    [DllImport("user32.dll")] public static extern bool RegisterHotKey(IntPtr h,int id,uint mods,uint vk); [DllImport("user32.dll")] public static extern bool UnregisterHotKey(IntPtr h,int id);[DllImport("user32.dll")] public static extern uint SendInput(uint n,INPUT[] inputs,int size);
    [DllImport("user32.dll")] public static extern IntPtr GetForegroundWindow();[DllImport("user32.dll")] public static extern bool IsWindow(IntPtr h); [DllImport("user32.dll")] public static extern short GetAsyncKeyState(int vk);[DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(IntPtr h,out uint p);[DllImport("user32.dll")] public static extern int GetWindowText(IntPtr h,StringBuilder s,int n);
    /// <summary>
    /// The layout must match the native INPUT structure, or SendInput rejects the array; the
    /// self-test in Main expects 40 bytes on 64-bit and 28 bytes on 32-bit.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] public struct INPUT{public uint type;public INPUTUNION u;}
    /// <summary>
    /// Both members start at offset 0, so the union takes the size of its larger member,
    /// MOUSEINPUT, even though only keyboard events are built here.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)] public struct INPUTUNION{[FieldOffset(0)] public MOUSEINPUT mi;[FieldOffset(0)] public KEYBDINPUT ki;}
    [StructLayout(LayoutKind.Sequential)] public struct KEYBDINPUT {public ushort vk;public ushort scan;public uint flags;public uint time;public IntPtr extra;}
    [StructLayout(LayoutKind.Sequential)] public struct MOUSEINPUT {public int dx,dy;public uint mouseData,flags,time;public IntPtr extra;}
    /// <summary>
    /// The 256-character buffer caps the title, so a longer title comes back truncated.
    /// </summary>
    public static string Title(IntPtr h){StringBuilder b=new StringBuilder(256);GetWindowText(h,b,256);return b.ToString();}
    /// <summary>
    /// The virtual-key field stays 0, and the SCANCODE flag makes Windows read the scan field
    /// instead.
    /// </summary>
    public static INPUT ScanKey(ushort scan,bool up){INPUT i=new INPUT();i.type=INPUT_KEYBOARD;i.u.ki.scan=scan;i.u.ki.flags=(uint)((up?KEYEVENTF_KEYUP:0)|KEYEVENTF_SCANCODE);i.u.ki.time=0;return i;}
    public static INPUT VirtualKey(ushort vk,bool up){INPUT i=new INPUT();i.type=INPUT_KEYBOARD;i.u.ki.vk=vk;i.u.ki.flags=(uint)(up?KEYEVENTF_KEYUP:0);i.u.ki.time=0;return i;}
    /// <summary>
    /// Method 0 sends scan code 0x38 with the extended flag, so down is 9 and up is 11 (both
    /// checked by the self-test). Any other method value sends the HangulMode virtual key.
    /// </summary>
    public static INPUT HangulInput(int method,bool up){if(method!=0)return VirtualKey((ushort)Keys.HangulMode,up);INPUT i=ScanKey(0x38,up);i.u.ki.flags|=KEYEVENTF_EXTENDEDKEY;return i;}
    /// <summary>
    /// Down and up go out in a single SendInput call so they are not split apart; the return count
    /// is not checked here.
    /// </summary>
    public static void ToggleHangul(int method){SendInput(2,new[]{HangulInput(method,false),HangulInput(method,true)},Marshal.SizeOf(typeof(INPUT)));}
    /// <summary>
    /// The high bit of GetAsyncKeyState is set while the key is physically held at the moment of
    /// the call.
    /// </summary>
    public static bool Down(int vk){return (GetAsyncKeyState(vk)&0x8000)!=0;}
    public static string Keystrokes(char c)
    {
        // Only precomposed syllables in U+AC00–U+D7A3 decompose; any other character returns an
        // empty string. The offset splits into initial (d/588), medial ((d%588)/28) and final
        // (d%28) indexes, since each initial covers 21×28=588 syllables. Worked example for '한'
        // (U+D55C): d=10588, which gives initial 18 "g", medial 0 "k" and final 4 "s", so the
        // result is "gks".
        if(c<0xac00||c>0xd7a3)return "";int d=c-0xac00,choseong=d/588,jungseong=(d%588)/28,jongseong=d%28;
        string[] cho={"r","R","s","e","E","f","a","q","Q","t","T","d","w","W","c","z","x","v","g"};
        string[] jung={"k","o","i","O","j","p","u","P","h","hk","ho","hl","y","n","nj","np","nl","b","m","ml","l"};
        string[] jong={"","r","R","rt","s","sw","sg","e","f","fr","fa","fq","ft","fx","fv","fg","a","q","qt","t","T","d","w","c","z","x","v","g"};
        return cho[choseong]+jung[jungseong]+jong[jongseong];
    }
    /// <summary>
    /// Unicode events carry the UTF-16 code unit in scan and leave vk at 0, so the character
    /// arrives whatever the target keyboard layout. Flags are 4 on down and 6 on up, which the
    /// self-test checks.
    /// </summary>
    public static INPUT[] Inputs(char c){
        INPUT down=new INPUT(),up=new INPUT();
        down.type=INPUT_KEYBOARD;up.type=INPUT_KEYBOARD;
        down.u.ki.scan=c;up.u.ki.scan=c;
        down.u.ki.flags=KEYEVENTF_UNICODE;up.u.ki.flags=KEYEVENTF_UNICODE|KEYEVENTF_KEYUP;
        return new[]{down,up};
    }
    /// <summary>
    /// Hangul syllables become their key letters, other ASCII characters are kept as they are, and
    /// anything else throws. All events for one character are returned together so the caller can
    /// send them in one call.
    /// </summary>
    public static INPUT[] PhysicalInputs(char c){string k=Keystrokes(c);if(k==""&&c<128)k=c.ToString();if(k=="")throw new Exception("게임용 키보드 입력에서 지원하지 않는 문자입니다.");var n=new List<INPUT>();
        // Keys are lowercase or unshifted characters only; uppercase letters and shifted symbols
        // are reduced to these before lookup.
        var map=new Dictionary<char,ushort>{{'a',0x1e},{'s',0x1f},{'d',0x20},{'f',0x21},{'g',0x22},{'h',0x23},{'j',0x24},{'k',0x25},{'l',0x26},{'q',0x10},{'w',0x11},{'e',0x12},{'r',0x13},{'t',0x14},{'y',0x15},{'u',0x16},{'i',0x17},{'o',0x18},{'p',0x19},{'z',0x2c},{'x',0x2d},{'c',0x2e},{'v',0x2f},{'b',0x30},{'n',0x31},{'m',0x32},
            {'1',0x02},{'2',0x03},{'3',0x04},{'4',0x05},{'5',0x06},{'6',0x07},{'7',0x08},{'8',0x09},{'9',0x0a},{'0',0x0b},{'-',0x0c},{'=',0x0d},{'[',0x1a},{']',0x1b},{';',0x27},{'\'',0x28},{'`',0x29},{'\\',0x2b},{',',0x33},{'.',0x34},{'/',0x35},{' ',0x39}};
        // Each shifted symbol maps to the unshifted character on the same key, which is then
        // looked up in map with shift added.
        var shifted=new Dictionary<char,char>{{'!','1'},{'@','2'},{'#','3'},{'$','4'},{'%','5'},{'^','6'},{'&','7'},{'*','8'},{'(','9'},{')','0'},{'_','-'},{'+','='},{'{','['},{'}',']'},{':',';'},{'"','\''},{'~','`'},{'|','\\'},{'<',','},{'>','.'},{'?','/'}};
        foreach(char ch in k){
            char key=ch;bool shift=false;
            // Example: 'A' becomes 'a' with shift, so it produces four events instead of two.
            if(ch>='A'&&ch<='Z'){key=char.ToLowerInvariant(ch);shift=true;}
            else if(shifted.ContainsKey(ch)){key=shifted[ch];shift=true;}
            // ASCII characters missing from map, such as control characters, throw here too.
            ushort scan;if(!map.TryGetValue(key,out scan))throw new Exception("게임용 키보드 입력에서 지원하지 않는 문자입니다.");
            // The order is shift down, key down, key up, shift up, so the key is only pressed
            // while shift is held.
            if(shift){n.Add(ScanKey(0x2A,false));n.Add(ScanKey(scan,false));n.Add(ScanKey(scan,true));n.Add(ScanKey(0x2A,true));}
            else {n.Add(ScanKey(scan,false));n.Add(ScanKey(scan,true));}}
        return n.ToArray();
    }
}
/// <summary>
/// Serialized as settings.json. Mods and Key are the hotkey (default Ctrl+B), and Interval is the
/// delay in milliseconds between typed characters. HangulMethod 0 chooses the scan-code toggle in
/// Native.HangulInput. A null Phrases tells the Translator constructor to load the default phrases.
/// </summary>
class Config { public int Mods=Native.MOD_CONTROL,Key=(int)Keys.B,Interval=30; public bool Physical=true; public bool AutoEnglish=false; public int HangulMethod=0; public bool StripVietnamese=false; public List<Phrase> Phrases=null; }
/// <summary>
/// Translations, when present, is indexed like the language lists (ko, en, fil, vi). ToString
/// supplies the text shown in the phrase ListBox.
/// </summary>
class Phrase { public string Label, Text; public string[] Translations; public override string ToString(){return Label;} }
/// <summary>
/// Tries Malgun Gothic, then Noto Sans KR. Segoe UI is returned at the third step without checking
/// whether it is installed.
/// </summary>
static class Skin {public static Font Font(float size){foreach(string name in new[]{"Malgun Gothic", "Noto Sans KR", "Segoe UI"}){if(FontFamily.Families.Any(f=>f.Name==name) || name=="Segoe UI")return new Font(name,size,FontStyle.Regular);}return new Font(SystemFonts.DefaultFont.FontFamily,size,FontStyle.Regular);}}
/// <summary>
/// Double buffering on these layout panels reduces flicker while the window is resized.
/// </summary>
class BufferedTable:TableLayoutPanel{public BufferedTable(){DoubleBuffered=true;}}
class BufferedFlow:FlowLayoutPanel{public BufferedFlow(){DoubleBuffered=true;}}
/// <summary>
/// The fill brightens by 18 per channel, capped at 255, while the mouse is captured or the button
/// holds focus; for example, the default face (50,82,101) becomes (68,100,119). Only the top and
/// bottom border lines are drawn, and text is centered with an ellipsis when it does not fit.
/// </summary>
class GameButton:Button{public Color Face=Color.FromArgb(50,82,101);public GameButton(){FlatStyle=FlatStyle.Flat;FlatAppearance.BorderSize=0;Enabled=true;SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);}protected override void OnPaint(PaintEventArgs e){e.Graphics.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.AntiAlias;Color fill=Enabled?(Capture||ContainsFocus?Color.FromArgb(Math.Min(255,Face.R+18),Math.Min(255,Face.G+18),Math.Min(255,Face.B+18)):Face):Color.FromArgb(44,49,53);Color border=Enabled?Color.FromArgb(104,207,195):Color.FromArgb(70,76,81);using(var brush=new SolidBrush(fill))e.Graphics.FillRectangle(brush,ClientRectangle); using(var pen=new Pen(border)){e.Graphics.DrawLine(pen,0,0,Width-1,0);e.Graphics.DrawLine(pen,0,Height-1,Width-1,Height-1);} using(var b=new SolidBrush(Enabled?Color.FromArgb(242,236,216):Color.FromArgb(128,135,138))) TextRenderer.DrawText(e.Graphics,Text,Font,ClientRectangle,b.Color,TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter|TextFormatFlags.EndEllipsis);}}
/// <summary>
/// The background is filled by hand with BackColor, and a 2-pixel frame is drawn inset by one pixel
/// so it stays inside the client area.
/// </summary>
class GamePanel:Panel{public GamePanel(){BackColor=Color.FromArgb(28,26,22);DoubleBuffered=true;}protected override void OnPaintBackground(PaintEventArgs e){using(var b=new SolidBrush(BackColor))e.Graphics.FillRectangle(b,ClientRectangle);} protected override void OnPaint(PaintEventArgs e){base.OnPaint(e);using(var p=new Pen(Color.FromArgb(68,61,51),2))e.Graphics.DrawRectangle(p,1,1,Width-3,Height-3);}}
