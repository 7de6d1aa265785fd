/*
 * Runs the main translator window. Source text is sent to the Google Translate web page in a
 * WebView2 hosted by a separate form that is usually kept off-screen. Translate navigates to a URL
 * built from the selected languages and text, then polls the page until its input matches and a
 * result appears. A 100 ms timer keeps a global hotkey registered; when the hotkey fires, WndProc
 * records the foreground window of another process and StartTyping sends the result to it one
 * character at a time, stopping if the window changes or Esc is pressed. Settings and phrases
 * persist as JSON, and command-line switches run self-checks.
 */
using System;
using System.Drawing;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Media;
using System.Text;
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

class Translator : Form {
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    /// <summary>
    /// The multiline test uses its own folder, so its settings and browser profile stay apart from
    /// normal use.
    /// </summary>
    static readonly string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        Environment.GetCommandLineArgs().Contains("--multiline-test") ? "VALNOLIO\\TranslatorGoogle_multiline_check_v11" : "VALNOLIO\\TranslatorGoogle");
    static readonly string FilePath = Path.Combine(Dir, "settings.json");
    readonly Color Bg = Color.FromArgb(16,16,15), PanelColor = Color.FromArgb(28,26,22), Ink = Color.FromArgb(242,236,216);
    readonly ToolTip hint = new ToolTip();
    Config cfg = new Config();
    WebView2 web;
    Form webForm;
    /// <summary>
    /// translating and sending block re-entry into Translate and StartTyping. registrationAttempted
    /// stops Tick from retrying a failed hotkey registration every tick. closing makes async
    /// continuations and Status stop touching the UI. navigationDone is reset on each navigation
    /// start and set true on success.
    /// </summary>
    bool browserReady, initializingBrowser, translating, inputEnabled = true, sending, registered, registrationAttempted, closing, navigationDone;
    /// <summary>
    /// Each Translate run takes a new value, and its wait loop returns as soon as the stored value
    /// differs from its own.
    /// </summary>
    long translationToken;
    CheckBox quickStrip;
    TextBox source, result;
    ComboBox from, to;
    Label state, hotkey, targetLabel;
    Button translate, send;
    /// <summary>
    /// The hotkey handler sets target and targetPid together. TargetAlive compares both, so a
    /// reused window handle that now belongs to another process counts as gone.
    /// </summary>
    IntPtr target;
    uint targetPid;
    readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
    /// <summary>
    /// names and codes are parallel arrays. Their index is also the combo index and the index into
    /// Phrase.Translations, so the four must stay in the same order.
    /// </summary>
    string[] names = new[] { "한국어", "영어", "필리핀어 (타갈로그어)", "베트남어" };
    string[] codes = new[] { "ko", "en", "fil", "vi" };
    GamePanel phrasePanel;

    /// <summary>
    /// The first argument selects a test mode; with none of the test switches the normal window
    /// runs.
    /// </summary>
    [STAThread] static void Main(string[] args) {
        if (args.Length>0 && args[0]=="--self-test") {
            // Each failed check exits with its own nonzero code, which tells the failing check
            // apart; a clean return means every check passed.
            if (Marshal.SizeOf(typeof(Native.INPUT)) != (IntPtr.Size == 8 ? 40 : 28)) Environment.Exit(2);
            // The last check requires a blank line to survive normalization, so "a\n\nb" must not
            // collapse to "a\nb".
            if (NormalizeLines("a\r\nb")!=NormalizeLines("a\nb") || NormalizeLines("a\rb")!="a\nb" || NormalizeLines("a\n\nb")==NormalizeLines("a\nb")) Environment.Exit(21);
            if (Prepare("hello\r\nworld") != "hello world") Environment.Exit(3);
            if (RemoveVietnameseMarks("Tiếng Việt Đđ") != "Tieng Viet Dd") Environment.Exit(15);
            // Checks the flag values worked out in Native.HangulInput: scan 56 with flags 9 when
            // pressed and 11 when released.
            if (Native.HangulInput(0,false).u.ki.scan != 56 || Native.HangulInput(0,false).u.ki.flags != 9 || Native.HangulInput(0,true).u.ki.flags != 11 || Native.HangulInput(1,false).u.ki.vk != (int)Keys.HangulMode) Environment.Exit(19);
            if (DefaultPhrases().Count != 6) Environment.Exit(16);
            // Text must equal the Korean translation at index 0, because a phrase click sets the
            // source to Korean and shows Translations[to.SelectedIndex].
            foreach (var item in DefaultPhrases()) if (item.Translations.Length != 4 || item.Translations.Any(string.IsNullOrWhiteSpace) || item.Text != item.Translations[0]) Environment.Exit(17);
            var restored = Json.Deserialize<List<Phrase>>(Json.Serialize(DefaultPhrases()));
            if (restored[0].Translations[3] != "Hãy dừng lại và chờ.") Environment.Exit(18);
            if (Native.Keystrokes('한') != "gks" || Native.Keystrokes('글') != "rmf") Environment.Exit(10);
            if (Native.PhysicalInputs('A').Any(x => (x.u.ki.flags & Native.KEYEVENTF_UNICODE) != 0)) Environment.Exit(11);
            // Unicode events must carry the character itself in scan and use flags 6
            // (UNICODE|KEYUP) on release.
            foreach (char c in "A한ệ") { var inputs = Native.Inputs(c); if (inputs[0].u.ki.scan != c || inputs[1].u.ki.flags != 6) Environment.Exit(4); }
            return;
        }
        Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
        // args[1] is the path of the PASS/FAIL report file.
        if (args.Length>1 && (args[0]=="--auto-test" || args[0]=="--vi-ko-test" || args[0]=="--multiline-test")) {
            var w = new Translator(); w.source.Text = "안녕하세요.";
            if (args[0]=="--vi-ko-test"){w.from.SelectedIndex=3;w.to.SelectedIndex=0;w.source.Text="Xin chào.";}
            if (args[0]=="--multiline-test"){w.from.SelectedIndex=0;w.to.SelectedIndex=1;w.source.Text="안녕하세요.\r\n감사합니다.";}
            w.Shown += async (o,e)=>{ try {
                await w.Translate();
                // Multiline mode needs both "hello" and "thank" in the result, vi-ko mode needs
                // "안녕", and the default mode needs exactly "hello." after trimming and
                // lowercasing.
                if (args[0]=="--multiline-test" ? !w.result.Text.ToLowerInvariant().Contains("hello") || !w.result.Text.ToLowerInvariant().Contains("thank") : args[0]=="--vi-ko-test" ? !w.result.Text.Contains("안녕") : w.result.Text.Trim().ToLowerInvariant()!="hello.") throw new Exception(w.state.Text);
                if (w.webForm.Visible) throw new Exception("번역 완료 후 구글 창이 접히지 않았습니다.");
                File.WriteAllText(args[1], "PASS automatic Google translation/import and window hide: "+w.result.Text);
            } catch (Exception x) { File.WriteAllText(args[1], "FAIL "+x.Message); Environment.ExitCode=12; } finally { w.BeginInvoke(new Action(w.Close)); } };
            Application.Run(w); return;
        }
        // The constructor's Shown handler starts navigation for this switch, and InitBrowser's
        // test handler writes the output. The 60-second timer writes the status text and exits
        // with code 9 if nothing finishes first.
        if (args.Length>1 && args[0]=="--web-test") {
            var w = new Translator(); w.source.Text = "안녕하세요.";
            var timeout = new System.Windows.Forms.Timer(){Interval=60000};
            timeout.Tick += (o,e)=>{ File.WriteAllText(args[1]+".error.txt", w.state.Text); Environment.Exit(9); };
            timeout.Start();
            Application.Run(w);
            return;
        }
        if (args.Length>1 && args[0]=="--ui-test") {
            var w = new Translator(); try {
                if (args.Length > 2) w.Size = new Size(680,460);
                w.Show(); if (args.Contains("vietnamese")) w.to.SelectedIndex = 3; Application.DoEvents();
                using (var img = new Bitmap(w.Width,w.Height)) { w.DrawToBitmap(img,new Rectangle(0,0,w.Width,w.Height)); img.Save(args[1]); }
                if(w.from.Items.Count!=4 || w.quickStrip.Visible != (w.to.SelectedIndex==3)) Environment.Exit(5);
                w.Close();
            } finally { w.Dispose(); }
            return;
        }
        // browserReady is forced true and navigate is false, so these calls only switch the Google
        // window between shown and off-screen without creating a browser.
        if (args.Length>0 && args[0]=="--window-test") {
            var w = new Translator(); try {
            w.Show(); w.browserReady=true;
            w.OpenGoogle(false).GetAwaiter().GetResult();
            w.OpenGoogle(false).GetAwaiter().GetResult();
            w.OpenGoogle(false, false).GetAwaiter().GetResult();
            w.OpenGoogle(false).GetAwaiter().GetResult();
            w.Close();
            } finally { w.Dispose(); }
            return;
        }
        if (args.Length>1 && args[0]=="--input-test") { InputTest(args[1]); return; }
        if (args.Length>1 && args[0]=="--settings-test") {
            var w = new Translator(); try {
                w.Show(); w.Settings(); w.Close();
            } finally { w.Dispose(); }
            return;
        }
        Application.Run(new Translator());
    }

    /// <summary>
    /// Three timers drive this: at 600 ms the test window becomes the target and typing starts,
    /// every 100 ms the text box is compared with the expected string after sending ends, and at 7
    /// s a FAIL report is written and the process exits with code 8.
    /// </summary>
    static void InputTest(string path) {
        var w = new Translator();
        var targetForm = new Form { Text="VALNOLIO input test only", Size=new Size(500,260) };
        var input = new TextBox { Multiline=true, Dock=DockStyle.Fill };
        targetForm.Controls.Add(input);
        w.Show(); targetForm.Show(); targetForm.Activate(); input.Focus();
        var timeout = new System.Windows.Forms.Timer { Interval=7000 };
        timeout.Tick += (o,e)=>{ File.WriteAllText(path,"FAIL timeout: "+input.Text+" status: "+w.state.Text+" foreground: "+Native.Title(Native.GetForegroundWindow())); Environment.Exit(8); };
        timeout.Start();
        var starter = new System.Windows.Forms.Timer { Interval=600 };
        // target and targetPid are set by hand because the hotkey path through WndProc is skipped.
        starter.Tick += (o,e)=>{ starter.Stop(); targetForm.Activate(); input.Focus(); w.target=targetForm.Handle; uint pid; Native.GetWindowThreadProcessId(w.target,out pid); w.targetPid=pid; w.result.Text="VALNOLIO test 123 한글 ệ"; w.StartTyping(w.result.Text); };
        starter.Start();
        var check = new System.Windows.Forms.Timer { Interval=100 };
        check.Tick += (o,e)=>{ if(input.Text=="VALNOLIO test 123 한글 ệ" && !w.sending){ File.WriteAllText(path,"PASS real SendInput Unicode text, no Enter; "+input.Text); w.Close(); targetForm.Close(); Application.ExitThread(); } };
        check.Start();
        Application.Run();
        timeout.Stop(); check.Stop();
    }

    public Translator(){DoubleBuffered=true;SetStyle(ControlStyles.ResizeRedraw,true);ResizeEnd+=(_,__)=>{Invalidate(true);Update();};Text="VALNOLIO 소통 번역기 · 블랙골드 1.1";Size=new Size(1000,650);MinimumSize=new Size(680,460);StartPosition=FormStartPosition.CenterScreen;BackColor=Bg;ForeColor=Ink;Font=Skin.Font(10);AutoScaleMode=AutoScaleMode.Dpi;DoubleBuffered=true;
        // A missing, unreadable or null settings file all fall back to a new Config with defaults.
        try{ if(File.Exists(FilePath)) cfg=Json.Deserialize<Config>(File.ReadAllText(FilePath)); if(cfg==null)cfg=new Config(); }catch{ cfg=new Config(); }
        if(cfg.Phrases==null) cfg.Phrases=DefaultPhrases();
        else {
            var old=LegacyPhrases(); var defaults=DefaultPhrases();
            // A saved phrase that matches a legacy entry by both label and text is replaced by the
            // default at the same index, so it gains stored translations. Edited phrases are left
            // as they are. This depends on LegacyPhrases and DefaultPhrases listing the same items
            // in the same order.
            for(int i=0;i<cfg.Phrases.Count;i++){ int old_index=old.FindIndex(x=>x.Label==cfg.Phrases[i].Label && x.Text==cfg.Phrases[i].Text); if(old_index>=0) cfg.Phrases[i]=defaults[old_index]; }
        }

        var root=new BufferedTable{Dock=DockStyle.Fill,Padding=new Padding(20),ColumnCount=1,RowCount=5,BackColor=Bg};Controls.Add(root);
        // Row heights set here are overwritten by resizeUi as soon as the constructor calls it.
        root.RowStyles.Add(new RowStyle(SizeType.Absolute,65));root.RowStyles.Add(new RowStyle(SizeType.Percent,100));root.RowStyles.Add(new RowStyle(SizeType.Absolute,32));root.RowStyles.Add(new RowStyle(SizeType.Absolute,42));root.RowStyles.Add(new RowStyle(SizeType.Absolute,25));
        var header=new BufferedTable{Dock=DockStyle.Fill,ColumnCount=4,BackColor=Bg};header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,180));header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,90));header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,120));
        header.Controls.Add(Label("VALNOLIO 소통 번역기",15),0,0);
        var reopen=Button("구글 번역창 열기",false); reopen.Font=Skin.Font(9); reopen.Click += async (o,e)=>{await OpenGoogle(false);}; header.Controls.Add(reopen,1,0);
        var settings=Button("설정",false);settings.Font=Skin.Font(9);settings.Click+=(o,e)=>Settings();header.Controls.Add(settings,2,0);root.Controls.Add(header,0,0);

        var body=new BufferedTable{Dock=DockStyle.Fill,ColumnCount=2,BackColor=Bg};body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));body.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,230));root.Controls.Add(body,0,1);
        var main=new BufferedTable{Dock=DockStyle.Fill,ColumnCount=1,RowCount=3,Margin=new Padding(0,0,16,0),BackColor=Bg};main.RowStyles.Add(new RowStyle(SizeType.Absolute,100));main.RowStyles.Add(new RowStyle(SizeType.Percent,100));main.RowStyles.Add(new RowStyle(SizeType.Absolute,77));body.Controls.Add(main,0,0);
        var languages=new BufferedTable{Dock=DockStyle.Fill,ColumnCount=3,RowCount=2,BackColor=Bg};languages.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));languages.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,70));languages.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));languages.RowStyles.Add(new RowStyle(SizeType.Absolute,23));languages.RowStyles.Add(new RowStyle(SizeType.Absolute,64));
        languages.Controls.Add(Label("입력 언어",9),0,0);
        var toLabelLine=new BufferedTable{Dock=DockStyle.Fill,ColumnCount=2,Margin=new Padding(0)}; toLabelLine.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,65)); toLabelLine.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100)); toLabelLine.Controls.Add(Label("번역 언어",9),0,0);
        quickStrip=new CheckBox{Text="게임 입력 시 성조 제거",Checked=cfg.StripVietnamese,Dock=DockStyle.Fill,ForeColor=Ink,Font=Skin.Font(9),Margin=new Padding(0),Visible=false};toLabelLine.Controls.Add(quickStrip,1,0);languages.Controls.Add(toLabelLine,2,0);
        hint.SetToolTip(quickStrip,"게임 입력에만 적용합니다. 번역문·복사 내용은 원본을 유지합니다. 성조를 제거하면 뜻이 모호해질 수 있습니다.");
        // If saving fails, the option and the checkbox return to their previous value so the
        // screen matches the file.
        quickStrip.CheckedChanged += (o,e)=>{ var old=cfg.StripVietnamese; cfg.StripVietnamese=quickStrip.Checked; try{Save();}catch{cfg.StripVietnamese=old;quickStrip.Checked=old;Status("성조 제거 설정을 저장하지 못했습니다.");} };
        // The target defaults to index 1 (English), so the two combos start on different
        // languages. Swap exchanges the two indexes, which fires both SelectedIndexChanged
        // handlers.
        from=Combo(names);to=Combo(names);from.Font=Skin.Font(16);to.Font=Skin.Font(16);from.ItemHeight=40;to.ItemHeight=40;to.SelectedIndex=1;var swap=Button("⇄",false);swap.Font=Skin.Font(23);swap.Click+=(o,e)=>{int x=from.SelectedIndex;from.SelectedIndex=to.SelectedIndex;to.SelectedIndex=x;};
        languages.Controls.Add(from,0,1);languages.Controls.Add(swap,1,1);languages.Controls.Add(to,2,1);main.Controls.Add(languages,0,0);
        var texts=new BufferedTable{Dock=DockStyle.Fill,ColumnCount=2,BackColor=Bg};texts.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));texts.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));
        // Plain Enter translates and is suppressed so no newline is inserted; Shift+Enter still
        // inserts a newline because AcceptsReturn is on. The source is limited to 500 characters
        // and the result to 3000.
        source=Box();source.MaxLength=500;source.KeyDown+=async (o,e)=>{if(e.KeyCode==Keys.Return && !e.Shift && !e.Control && !e.Alt){e.Handled=true;e.SuppressKeyPress=true;if(!translating)await Translate();}};hint.SetToolTip(source,"Enter: 번역하기 / Shift+Enter: 줄바꿈");result=Box();result.MaxLength=3000;source.Font=Skin.Font(13);result.Font=Skin.Font(13);
        texts.Controls.Add(Editor("번역할 내용 · Enter 번역",source),0,0);texts.Controls.Add(Editor("번역 결과",result),1,0);main.Controls.Add(texts,0,1);
        var actions=new BufferedTable{Dock=DockStyle.Fill,ColumnCount=3,RowCount=1,Padding=new Padding(0,10,0,0),BackColor=Bg};actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));actions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,91));actions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,168));
        translate=Button("번역하기",true);translate.Font=Skin.Font(18);translate.Click+=async (o,e)=>await Translate();var copy=Button("복사하기",false);copy.Height=36;copy.Dock=DockStyle.None;copy.Anchor=AnchorStyles.None;copy.Width=85;copy.Font=Skin.Font(9);copy.Click+=(o,e)=>{try{ if(result.Text.Length==0){Status("복사할 결과가 없습니다.");return;}Clipboard.SetText(result.Text);Status("원본 번역문을 복사했습니다. Ctrl+B 입력에는 복사가 필요 없습니다.");}catch{Status("복사가 실패했습니다. 결과를 선택해 Ctrl+C를 누르세요.");}};
        // Clearing registrationAttempted lets Tick try registering the hotkey again on its next
        // run.
        send=Button("단축키 입력 켜짐",false);send.Dock=DockStyle.None;send.Anchor=AnchorStyles.None;send.Size=new Size(160,36);send.Font=Skin.Font(9);send.Click+=(o,e)=>{inputEnabled=!inputEnabled;registrationAttempted=false;RefreshInputButton();Status(inputEnabled?"입력할 창을 클릭하고 "+KeyName()+"를 누르세요.":"단축키 입력을 껐습니다.");};actions.Controls.Add(translate,0,0);actions.Controls.Add(copy,1,0);actions.Controls.Add(send,2,0);main.Controls.Add(actions,0,2);
        var phraseToggle=Button("긴급 숨기기",false); phraseToggle.Font=Skin.Font(9); header.Controls.Add(phraseToggle,3,0);
        // Hiding the panel sets its column width to 0. Showing it picks 185 or 220 pixels, using
        // the same 850-pixel cutoff as resizeUi.
        bool phrasesVisible=true; phraseToggle.Click+=(o,e)=>{ phrasesVisible=!phrasesVisible; phrasePanel.Visible=phrasesVisible; body.ColumnStyles[1].Width=phrasesVisible?(ClientSize.Width<850?185:220):0; phraseToggle.Text=phrasesVisible?"긴급 숨기기":"긴급 보기"; body.PerformLayout(); Invalidate(true); };
        phrasePanel=new GamePanel { Dock=DockStyle.Fill, Margin=new Padding(0) };
        body.Controls.Add(phrasePanel,1,0);BuildPhraseButtons();
        hotkey=Label("",9);targetLabel=Label("",9);var statusTable=new BufferedTable{Dock=DockStyle.Fill,ColumnCount=2,BackColor=Bg};statusTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,60));statusTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,40));statusTable.Controls.Add(hotkey,0,0);statusTable.Controls.Add(targetLabel,1,0);root.Controls.Add(statusTable,0,2);
        state=Label("Enter 번역 · Shift+Enter 줄바꿈 → 결과 확인 → 입력할 창에서 Ctrl+B",10);root.Controls.Add(state,0,3);root.Controls.Add(Label("번역 제공: Google 번역 · 입력 문장은 Google로 전송됩니다. 기본 긴급 문구는 저장된 번역을 사용합니다.",8),0,4);
        web=new WebView2{Dock=DockStyle.Fill,DefaultBackgroundColor=Color.White};
        webForm=new GoogleHostForm{Text="Google 번역 · VALNOLIO",Size=new Size(1040,760),MinimumSize=new Size(650,500),StartPosition=FormStartPosition.CenterParent};
        // Closing the Google window only hides it, so the browser and its page survive; it is
        // disposed only when the main window closes.
        webForm.Controls.Add(web); webForm.FormClosing+=(o,e)=>{ if(!closing){e.Cancel=true;webForm.Hide();} };
        // Changing a language clears a stale result unless a translation is running, in which case
        // Translate notices the change itself and discards its result.
        from.SelectedIndexChanged+=(o,e)=>{ if(!translating) result.Clear(); };
        to.SelectedIndexChanged+=(o,e)=>{quickStrip.Visible=to.SelectedIndex==3; if(!translating) result.Clear();};
        // The layout counts as narrow below 900 pixels wide or 600 high, which switches to smaller
        // padding, rows and fonts. The phrase column width is recomputed here so a hidden panel
        // stays at 0.
        Action resizeUi=()=>{var narrow=ClientSize.Width<900 || ClientSize.Height<600; root.Padding=new Padding(narrow?10:18); root.RowStyles[0].Height=narrow?48:60; root.RowStyles[2].Height=26; root.RowStyles[3].Height=narrow?30:38; root.RowStyles[4].Height=22; main.RowStyles[0].Height=narrow?98:113; languages.RowStyles[0].Height=41; main.RowStyles[2].Height=narrow?60:73; languages.RowStyles[1].Height=narrow?50:60; body.ColumnStyles[1].Width=phrasesVisible?(ClientSize.Width<850?185:220):0; header.ColumnStyles[1].Width=narrow?130:160; header.ColumnStyles[2].Width=85; header.ColumnStyles[3].Width=110; from.ItemHeight=narrow?28:36; to.ItemHeight=from.ItemHeight; from.Font=Skin.Font(narrow?11:14); to.Font=from.Font; translate.Font=Skin.Font(narrow?13:17); source.Font=Skin.Font(narrow?11:13); result.Font=source.Font; root.PerformLayout(); Invalidate(true);};
        Resize+=(o,e)=>resizeUi(); resizeUi(); RefreshHotkey(); RefreshInputButton();
        timer.Interval=100;timer.Tick+=(o,e)=>Tick();timer.Start();
        // closing is set first so async continuations still pending return without touching
        // disposed controls.
        FormClosing+=(o,e)=>{closing=true;timer.Stop();Native.UnregisterHotKey(Handle,1);webForm.Dispose();hint.Dispose();};

        if(Environment.GetCommandLineArgs().Contains("--web-test")) Shown+=async (o,e)=>{
            await OpenGoogle(true);
        };
    }
    /// <summary>
    /// Wraps a text box in a framed panel with a heading row above it.
    /// </summary>
    Control Editor(string heading,TextBox box){
        var panel=new GamePanel{Dock=DockStyle.Fill,Margin=new Padding(3),Padding=new Padding(13)};
        var table=new BufferedTable{Dock=DockStyle.Fill,ColumnCount=1,RowCount=2,BackColor=Color.FromArgb(29,27,22)};
        table.RowStyles.Add(new RowStyle(SizeType.Absolute,34)); table.RowStyles.Add(new RowStyle(SizeType.Percent,100));
        table.Controls.Add(Label(heading,14),0,0);
        box.BackColor=Color.FromArgb(19,18,16); box.BorderStyle=BorderStyle.None; box.Margin=new Padding(6,10,6,6);
        table.Controls.Add(box,0,1);
        panel.Controls.Add(table);
        return panel;
    }
    /// <summary>
    /// The six phrases each carry four translations in names/codes order, with Text equal to the
    /// Korean entry; the self-test checks all of this.
    /// </summary>
    static List<Phrase> DefaultPhrases() { return new List<Phrase> {
        new Phrase{Label="즉시 중지",Text="멈추고 기다려 주세요.",Translations=new[]{"멈추고 기다려 주세요.","Stop and wait, please.","Huminto at maghintay muna.","Hãy dừng lại và chờ."}},
        new Phrase{Label="지시 실행",Text="지시대로 진행해 주세요.",Translations=new[]{"지시대로 진행해 주세요.","Please follow the instructions.","Sundin ang mga tagubilin.","Hãy làm theo hướng dẫn."}},
        new Phrase{Label="번역 오류 주의",Text="번역이 틀릴 수 있어요. 먼저 확인해 주세요.",Translations=new[]{"번역이 틀릴 수 있어요. 먼저 확인해 주세요.","The translation may be wrong. Please check first.","Maaaring mali ang salin. Pakisuri muna.","Bản dịch có thể sai. Hãy kiểm tra trước."}},
        new Phrase{Label="영어로 대화",Text="영어로 말해 주세요.",Translations=new[]{"영어로 말해 주세요.","Please speak in English.","Mag-English ka muna.","Hãy nói bằng tiếng Anh."}},
        new Phrase{Label="메신저로 이동",Text="메신저로 연락해 주세요.",Translations=new[]{"메신저로 연락해 주세요.","Please contact me on the messaging app.","Kontakin mo ako sa messaging app.","Hãy liên hệ với tôi qua ứng dụng nhắn tin."}},
        new Phrase{Label="이해 확인",Text="이해한 내용을 알려 주세요.",Translations=new[]{"이해한 내용을 알려 주세요.","Please tell me what you understood.","Sabihin mo kung ano ang naintindihan mo.","Hãy cho tôi biết bạn đã hiểu gì."}}
    }; }
    /// <summary>
    /// Used only by the constructor to recognise previously saved phrases and swap them for the
    /// current defaults.
    /// </summary>
    static List<Phrase> LegacyPhrases() { return new List<Phrase> {
        new Phrase{Label="즉시 중지",Text="지금 하던 게임 조작을 즉시 멈추고, 추가 지시가 있을 때까지 기다려 주세요."},
        new Phrase{Label="지시 실행",Text="방금 전달한 지시대로 진행해 주세요. 이해하지 못한 부분이 있으면 시작하기 전에 알려 주세요."},
        new Phrase{Label="번역 오류 주의",Text="번역이 잘못되었을 수 있습니다. 방금 메시지대로 행동하지 말고, 먼저 뜻을 확인해 주세요."},
        new Phrase{Label="영어로 대화",Text="번역 오류가 있을 수 있으니 영어로 다시 이야기해 주세요."},
        new Phrase{Label="메신저로 이동",Text="정확한 확인을 위해 게임 채팅을 멈추고, 평소 사용하는 메신저로 연락해 주세요."},
        new Phrase{Label="이해 확인",Text="제가 요청한 작업을 어떻게 이해했는지 설명해 주세요. 확인 후 진행해 주세요."}}; }
    /// <summary>
    /// Rebuilds the whole phrase column from cfg.Phrases, and is called again after the phrase list
    /// is saved.
    /// </summary>
    void BuildPhraseButtons(){
        phrasePanel.Controls.Clear();
        var table=new BufferedTable{Dock=DockStyle.Fill,ColumnCount=1,RowCount=3,BackColor=Color.FromArgb(23,21,18)};
        table.RowStyles.Add(new RowStyle(SizeType.Absolute,60)); table.RowStyles.Add(new RowStyle(SizeType.Percent,100)); table.RowStyles.Add(new RowStyle(SizeType.Absolute,47));
        table.Controls.Add(Label("긴급 소통\n자주 쓰는 말",13),0,0);
        var list=new BufferedFlow{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoScroll=true,BackColor=table.BackColor};
        foreach(Phrase item in cfg.Phrases){
            var b=Button(item.Label,false); b.Dock=DockStyle.None; b.Size=new Size(183,46); b.Margin=new Padding(0,3,0,3); b.Font=Skin.Font(11);
            // The colour is chosen by label text, so a renamed phrase loses its accent colour.
            if(item.Label=="즉시 중지") ((GameButton)b).Face=Color.FromArgb(106,40,51);
            else if(item.Label=="번역 오류 주의") ((GameButton)b).Face=Color.FromArgb(105,76,34);
            // Setting the source language to Korean clears the old result through the from combo
            // handler before the new one is shown.
            b.Click+=async (o,e)=>{ if(translating){Status("현재 번역이 끝난 뒤 문구를 선택하세요.");return;} from.SelectedIndex=0; source.Text=item.Text;
                // A phrase with four stored translations shows the one for the current target
                // language without a request. A phrase edited in ManagePhrases has none, so it
                // falls through to a live translation.
                if(item.Translations != null && item.Translations.Length==4){result.Text=item.Translations[to.SelectedIndex];Status("저장된 긴급 문구 · 번역 대기 없이 표시했습니다. 입력할 창에서 "+KeyName()+"를 누르세요.");return;}
                await Translate(); };
            list.Controls.Add(b);
        }
        // Buttons follow the list width minus 22 pixels to leave room for the scroll bar, with a
        // minimum width of 90.
        list.SizeChanged+=(o,e)=>{ foreach(Control c in list.Controls) c.Width=Math.Max(90,list.ClientSize.Width-22); };
        table.Controls.Add(list,0,1);
        var manage=Button("+ 문구 관리",false); manage.Font=Skin.Font(10); manage.Click+=(o,e)=>ManagePhrases(); table.Controls.Add(manage,0,2);
        phrasePanel.Controls.Add(table);
    }
    void RefreshInputButton(){ send.Text=inputEnabled?"단축키 입력 켜짐":"단축키 입력 꺼짐"; ((GameButton)send).Face=inputEnabled?Color.FromArgb(38,90,53):Color.FromArgb(117,40,49); send.Invalidate(); }
    /// <summary>
    /// With show false, the window is still shown but is moved to (-30000,-30000) and removed from
    /// the taskbar. ShowInTaskbar is only changed while the form is hidden. The first call creates
    /// the browser, which then loads GoogleUrl itself; later calls navigate only when asked.
    /// </summary>
    async Task OpenGoogle(bool navigate, bool show=true) {
        // A call made while the browser is being created returns at once, so Translate then finds
        // browserReady false and reports failure.
        if (initializingBrowser || webForm.IsDisposed) return;
        if (show) {
            webForm.StartPosition = FormStartPosition.Manual;
            webForm.Location = new Point(Math.Max(0,Left+20), Math.Max(0,Top+20));
            if (!webForm.ShowInTaskbar) { webForm.Hide(); webForm.ShowInTaskbar = true; }
            if (!webForm.Visible) webForm.Show(this);
            webForm.Activate(); webForm.BringToFront();
        } else {
            webForm.StartPosition = FormStartPosition.Manual;
            webForm.Location = new Point(-30000,-30000);
            if (webForm.ShowInTaskbar) { webForm.Hide(); webForm.ShowInTaskbar = false; }
            if (!webForm.Visible) webForm.Show(this);
        }
        if (!browserReady) {
            initializingBrowser = true;
            await InitBrowser();
            initializingBrowser = false;
        }
        else if (navigate) web.CoreWebView2.Navigate(GoogleUrl());
    }
    /// <summary>
    /// The profile lives under Dir\BrowserProfile. Each await is followed by a closing check so a
    /// window closed in the meantime is not touched. On any exception browserReady stays false, so
    /// the next OpenGoogle tries to create the browser again.
    /// </summary>
    async Task InitBrowser() {
        try {
            Directory.CreateDirectory(Dir);
            var env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Dir,"BrowserProfile"));
            if (closing) return; await web.EnsureCoreWebView2Async(env);
            if (closing) return;
            web.CoreWebView2.Settings.AreDevToolsEnabled = false;
            web.CoreWebView2.Settings.AreHostObjectsAllowed = false;
            web.CoreWebView2.Settings.IsWebMessageEnabled = false;
            // Pop-up windows are suppressed; an https target is opened with Process.Start instead,
            // and anything else is dropped.
            web.CoreWebView2.NewWindowRequested += (s,e)=>{e.Handled=true; Uri u; if(Uri.TryCreate(e.Uri,UriKind.Absolute,out u)&&u.Scheme=="https")Process.Start(u.AbsoluteUri);};
            web.CoreWebView2.PermissionRequested += (s,e)=>{
                Uri u; bool google=Uri.TryCreate(e.Uri,UriKind.Absolute,out u)&&u.Scheme=="https"&&u.Host=="translate.google.com";
                // Only a clipboard-read request from https translate.google.com is allowed; every
                // other permission request is denied.
                e.State=(google&&e.PermissionKind==CoreWebView2PermissionKind.ClipboardRead)?CoreWebView2PermissionState.Allow:CoreWebView2PermissionState.Deny;
            };
            web.CoreWebView2.NavigationStarting += (s,e)=>{ navigationDone=false; };
            web.CoreWebView2.NavigationCompleted += (s,e)=>{ navigationDone=e.IsSuccess; if(!closing && !translating) Status(e.IsSuccess?"번역문 가져오기 → 내용 확인 → 입력할 창에서 Ctrl+B 순서로 사용하세요.":"웹 번역 화면을 열지 못했습니다. 설정에서 외부 브라우저로 열 수 있습니다."); };
            if(Environment.GetCommandLineArgs().Contains("--web-test")) web.CoreWebView2.NavigationCompleted += async (s,e)=>{
                if(!e.IsSuccess) return; var output=Environment.GetCommandLineArgs()[2];
                try {
                    string text="";
                    // Polls the page text up to 60 times at 500 ms intervals, about 30 seconds,
                    // until "Hello" appears.
                    for(int i=0;i<60;i++){ text=await web.CoreWebView2.ExecuteScriptAsync("document.body.innerText"); if(text.IndexOf("Hello",StringComparison.OrdinalIgnoreCase)>=0)break; await Task.Delay(500); }
                    if(text.IndexOf("Hello",StringComparison.OrdinalIgnoreCase)<0) throw new Exception("실제 영어 결과를 확인하지 못했습니다.");
                    string imported=await ReadGoogleResult();
                    if(imported.Trim().ToLowerInvariant()!="hello.") throw new Exception("가져온 결과 불일치: "+imported);
                    result.Text=imported;
                    File.WriteAllText(output,Json.Serialize(new{text=imported,ok=true}),Encoding.UTF8);
                    Close();
                } catch(Exception error) { File.WriteAllText(output+".error.txt",error.Message); Close(); }
            };
            // browserReady is set before the first navigation so that OpenGoogle navigates
            // directly from now on.
            browserReady=true; web.CoreWebView2.Navigate(GoogleUrl());
        } catch(Exception) {
            Status("웹 화면을 준비하지 못했습니다. 설정에서 WebView2 설치 안내 또는 외부 브라우저를 이용하세요.");
        }
    }
    /// <summary>
    /// null becomes empty, CRLF and lone CR both become LF, and the ends are trimmed; for example,
    /// "a\rb" gives "a\nb".
    /// </summary>
    static string NormalizeLines(string text){return (text??"").Replace("\r\n","\n").Replace("\r","\n").Trim();}
    /// <summary>
    /// The combo's "fil" code is sent as "tl". Example: Korean to English with "a\r\nb" gives
    /// sl=ko&amp;tl=en&amp;text=a%0Ab. Translate compares this exact string with the browser's
    /// Source, so any change here also changes that match.
    /// </summary>
    string GoogleUrl(){
        var spoken=codes[from.SelectedIndex]=="fil"?"tl":codes[from.SelectedIndex];
        var wanted=codes[to.SelectedIndex]=="fil"?"tl":codes[to.SelectedIndex];
        return "https://translate.google.com/?sl="+spoken+"&tl="+wanted+"&text="+Uri.EscapeDataString(NormalizeLines(source.Text))+"&op=translate";
    }
    /// <summary>
    /// Returns empty unless the browser exists and the page is https translate.google.com. The
    /// script joins the non-blank text of the matching result spans with spaces. ExecuteScriptAsync
    /// returns a JSON-encoded value, which is decoded back to a plain string.
    /// </summary>
    async Task<string> ReadGoogleResult(){
        if(!browserReady || web.CoreWebView2==null) return "";
        Uri current; if(!Uri.TryCreate(web.CoreWebView2.Source,UriKind.Absolute,out current) || current.Scheme!="https" || current.Host!="translate.google.com")return "";
        string json=await web.CoreWebView2.ExecuteScriptAsync("(()=>Array.from(document.querySelectorAll('span[jsname=\"W297wb\"]')).map(e=>e.innerText).filter(t=>t&&t.trim()).join(' ').trim())()");
        return Json.Deserialize<string>(json)??"";
    }
    /// <summary>
    /// Errors are caught inside because an async void method gives its caller no task to observe.
    /// Empty results and results over 3000 characters, the result box limit, are rejected.
    /// </summary>
    async void ImportGoogleResult(){
        try{
            string text=await ReadGoogleResult();
            if(text.Length==0){Status("번역 결과를 찾지 못했습니다. 구글 창에서 번역 완료를 확인하거나 결과를 복사해 아래 칸에 Ctrl+V로 넣으세요.");return;}
            if(text.Length>3000){Status("번역 결과가 너무 깁니다. 문장을 나누어 주세요.");return;}
            result.Text=text;Status("구글 번역창에서 결과를 가져왔습니다. 전송 전 내용을 확인하세요.");
        }catch{Status("결과를 가져오지 못했습니다. 구글 결과를 복사해 아래 칸에 Ctrl+V로 넣으세요.");}
    }
    Label Label(string t,int size){return new Label{Text=t,Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft,ForeColor=Ink,Font=Skin.Font(size)};}
    Button Button(string t,bool primary){return new GameButton{Text=t,Dock=DockStyle.Fill,Margin=new Padding(4),Face=primary?Color.FromArgb(47,78,99):Color.FromArgb(43,60,75)};}
    TextBox Box(){return new TextBox{Dock=DockStyle.Fill,Multiline=true,AcceptsReturn=true,ScrollBars=ScrollBars.Vertical,BackColor=PanelColor,ForeColor=Ink,BorderStyle=BorderStyle.FixedSingle,Font=Skin.Font(12)};}
    /// <summary>
    /// Items are owner-drawn in the dark colours. Index -1, used for the closed box, draws the
    /// selected item instead.
    /// </summary>
    ComboBox Combo(string[] items){var c=new ComboBox{Dock=DockStyle.Fill,DropDownStyle=ComboBoxStyle.DropDownList,BackColor=PanelColor,ForeColor=Ink,Margin=new Padding(4,9,4,4),DrawMode=DrawMode.OwnerDrawFixed,ItemHeight=40};c.DrawItem+=(o,e)=>{using(var b=new SolidBrush(PanelColor))e.Graphics.FillRectangle(b,e.Bounds);int i=e.Index>=0?e.Index:c.SelectedIndex;if(i>=0)using(var b=new SolidBrush(Ink))e.Graphics.DrawString(c.Items[i].ToString(),c.Font,b,e.Bounds.X+8,e.Bounds.Y+8);};c.Items.AddRange(items);c.SelectedIndex=0;return c;}
    /// <summary>
    /// After closing starts, status updates are dropped because the label may already be disposed.
    /// </summary>
    void Status(string s){if(!closing)state.Text=s;}
    /// <summary>
    /// Only a Win32Exception from the first start leads to the second attempt, which hands the URL
    /// to xdg-open.
    /// </summary>
    static void OpenBrowser(string url){try{Process.Start(url);}catch(System.ComponentModel.Win32Exception){Process.Start("xdg-open",url);}} // Mono 6.8 hands no URL to xdg-open itself
    /// <summary>
    /// Example: Mods 2 with Key B gives "Ctrl + B". Modifiers always appear in the order Ctrl, Alt,
    /// Shift.
    /// </summary>
    string KeyName(){return ((cfg.Mods&Native.MOD_CONTROL)!=0?"Ctrl + ":"")+((cfg.Mods&Native.MOD_ALT)!=0?"Alt + ":"")+((cfg.Mods&Native.MOD_SHIFT)!=0?"Shift + ":"")+((Keys)cfg.Key).ToString();}
    void RefreshHotkey(){hotkey.Text="입력 방식: "+(cfg.Physical?"키보드 (게임 한/영 상태 확인)":"일반 문자")+" · "+KeyName()+" · Esc 중지 · Enter 직접 전송";}
    /// <summary>
    /// Can throw; callers catch it and restore their earlier values.
    /// </summary>
    void Save(){Directory.CreateDirectory(Dir);File.WriteAllText(FilePath,Json.Serialize(cfg),Encoding.UTF8);}
    /// <summary>
    /// The snapshot of text and languages is validated first. The hidden Google window is loaded
    /// with the URL, and the loop then polls up to 267 times at 150 ms each, about 40 seconds.
    /// Every pass aborts if closing, if a newer run started, or if the text or languages changed. A
    /// result is read only after a successful navigation whose Source equals the expected URL. If
    /// no result is accepted, a timeout exception is thrown, and its message becomes the status.
    /// </summary>
    async Task Translate(){if(translating)return;string s=NormalizeLines(source.Text);int from=this.from.SelectedIndex,to=this.to.SelectedIndex;if(s.Length==0){Status("위쪽 원문 칸에 번역할 문장을 입력하세요.");return;}if(from==to){Status("서로 다른 언어를 선택하세요.");return;}long token=++translationToken;translating=true;translate.Enabled=false;result.Clear();try{Status("구글 번역 결과를 기다리고 있습니다…");await OpenGoogle(true,false);if(!browserReady)throw new Exception("구글 번역창을 열지 못했습니다.");string expected=GoogleUrl();for(int i=0;i<267;i++){if(closing||token!=translationToken)return;if(NormalizeLines(source.Text)!=s||this.from.SelectedIndex!=from||this.to.SelectedIndex!=to){Status("원문 또는 언어가 변경되어 결과를 적용하지 않았습니다. 다시 번역하세요.");return;}if(navigationDone && web.CoreWebView2.Source==expected){string later=Json.Deserialize<string>(await web.CoreWebView2.ExecuteScriptAsync("document.querySelector('textarea')?.value || ''"))??"";string got=await ReadGoogleResult();
                // A result is accepted only when the page's own textarea holds the same normalized
                // text and a result is present, so output left from an earlier page is not taken.
                // The Google window is hidden again after success.
                if(NormalizeLines(later)==s && got.Length>0){result.Text=got;webForm.Hide();Status("번역 완료 · 결과를 확인한 뒤 입력할 창에서 "+KeyName()+"를 누르세요.");return;}}await Task.Delay(150);}throw new Exception("번역 대기 시간이 초과됐습니다. 구글 창을 확인한 뒤 다시 시도하세요.");
            }catch(Exception e){if(!closing)Status(e.Message);}finally{translating=false;if(!closing)translate.Enabled=true;}}
    /// <summary>
    /// đ and Đ are replaced first because they have no canonical decomposition. After FormD
    /// splitting, non-spacing marks are dropped and the rest is recomposed; for example, "Tiếng
    /// Việt Đđ" becomes "Tieng Viet Dd".
    /// </summary>
    public static string RemoveVietnameseMarks(string text)
    {
        var chars=new StringBuilder();
        string normalized=text.Replace('đ','d').Replace('Đ','D').Normalize(NormalizationForm.FormD);
        foreach(char c in normalized)
            if(CharUnicodeInfo.GetUnicodeCategory(c)!=UnicodeCategory.NonSpacingMark) chars.Append(c);
        return chars.ToString().Normalize(NormalizationForm.FormC);
    }
    /// <summary>
    /// Tone marks are removed only when the option is on and the target language is Vietnamese
    /// (index 3). The result box itself is left unchanged.
    /// </summary>
    string TypingText(){return Prepare(cfg.StripVietnamese && to.SelectedIndex==3 ? RemoveVietnameseMarks(result.Text) : result.Text);}
    /// <summary>
    /// Every run of whitespace or control characters becomes one space, so "hello\r\nworld" gives
    /// "hello world" and a multiline result is typed as a single line with no Enter.
    /// </summary>
    public static string Prepare(string t){return Regex.Replace(t,@"[\s\p{Cc}]+"," ").Trim();}
    /// <summary>
    /// The window must still exist and its thread's process id must equal the one recorded at
    /// hotkey time.
    /// </summary>
    bool TargetAlive(){uint pid;return target!=IntPtr.Zero&&Native.IsWindow(target)&&Native.GetWindowThreadProcessId(target,out pid)!=0&&pid==targetPid;}
    /// <summary>
    /// Registers hotkey id 1 at most once per attempt while input is wanted. A failure turns input
    /// off so the next tick does not retry. While input is off or typing is in progress the hotkey
    /// is released, and clearing registrationAttempted allows the next registration.
    /// </summary>
    void Tick(){if(closing)return;bool wanted=inputEnabled&&!sending;if(wanted&&!registered&&!registrationAttempted){registrationAttempted=true;registered=Native.RegisterHotKey(Handle,1,(uint)(cfg.Mods|Native.MOD_NOREPEAT),(uint)cfg.Key);if(!registered){inputEnabled=false;RefreshInputButton();Status("단축키가 다른 프로그램과 충돌합니다. 설정에서 변경하세요.");}}if(!wanted&&registered){Native.UnregisterHotKey(Handle,1);registered=false;registrationAttempted=false;}}
    /// <summary>
    /// Reads the foreground window the moment hotkey id 1 arrives. It refuses this process's own
    /// windows and text outside 1 to 500 characters; otherwise it records the window and its
    /// process id as the target and starts typing.
    /// </summary>
    protected override void WndProc(ref Message m){if(m.Msg==Native.WM_HOTKEY&&m.WParam.ToInt32()==1&&inputEnabled&&!sending){IntPtr h=Native.GetForegroundWindow();uint pid;Native.GetWindowThreadProcessId(h,out pid);string text=TypingText();if(h==IntPtr.Zero||pid==(uint)Process.GetCurrentProcess().Id){Status("외부 프로그램의 글 입력칸을 클릭한 뒤 "+KeyName()+"를 누르세요.");}else if(text.Length==0||text.Length>500){Status("입력할 문장을 1~500자로 준비해 주세요.");SystemSounds.Beep.Play();}else{Status("단축키 감지됨 · 입력을 준비합니다.");target=h;targetPid=pid;targetLabel.Text="입력 대상: "+Native.Title(target);StartTyping(text);}}base.WndProc(ref m);}
    /// <summary>
    /// The hotkey is unregistered during typing so a repeated press cannot restart it. It waits up
    /// to 60×50 ms for Shift, Ctrl and Alt to be released so they do not combine with the typed
    /// keys. In keyboard mode every character is converted once in advance, so an unsupported
    /// character fails before anything is sent, and mixed Hangul and Latin text is refused. The
    /// auto IME toggle fires only for ASCII text that contains a letter, and finally toggles back
    /// only if the target window is still in front.
    /// </summary>
    async void StartTyping(string text){if(sending||text.Length==0||text.Length>500)return;sending=true;send.Enabled=false;Native.UnregisterHotKey(Handle,1);registered=false;registrationAttempted=false;int sent=0;bool autoHangul=false;try{for(int i=0;i<60&&(Native.Down((int)Keys.ShiftKey)||Native.Down((int)Keys.ControlKey)||Native.Down((int)Keys.Menu));i++){CheckTarget();await Task.Delay(50);}if(Native.Down((int)Keys.ShiftKey)||Native.Down((int)Keys.ControlKey)||Native.Down((int)Keys.Menu))throw new Exception("단축키에서 손을 뗀 뒤 다시 시도하세요.");if(cfg.Physical){foreach(char c in text)Native.PhysicalInputs(c);if(text.Any(c=>c>=0xac00&&c<=0xd7a3)&&text.Any(c=>c>='A'&&c<='Z'||c>='a'&&c<='z'))throw new Exception("게임용 입력은 한글·영문 혼합을 지원하지 않습니다. 일반 문자 입력을 선택하세요.");}if(cfg.AutoEnglish && cfg.Physical && text.All(c=>c<128) && text.Any(char.IsLetter)){CheckTarget();Native.ToggleHangul(cfg.HangulMethod);autoHangul=true;}
            Status("입력 시작 · "+(cfg.Physical?"키보드 스캔코드":"일반 문자"));await Task.Delay(150);
            // Before each character, the target and the modifier keys are checked again, so
            // switching windows, pressing Esc or holding a modifier stops typing part-way.
            foreach(char c in text){CheckTarget();if(Native.Down((int)Keys.ShiftKey)||Native.Down((int)Keys.ControlKey)||Native.Down((int)Keys.Menu))throw new Exception("다른 조합키가 눌려 입력을 중지했습니다.");
                var inputs=cfg.Physical?Native.PhysicalInputs(c):Native.Inputs(c);
                // A return count smaller than the number of events means the target rejected
                // input, and typing stops.
                if(Native.SendInput((uint)inputs.Length,inputs,Marshal.SizeOf(typeof(Native.INPUT)))!=inputs.Length)throw new Exception("대상 창에서 입력이 허용되지 않았습니다. 입력 차단을 우회하지 않습니다.");
                // The per-character delay comes from settings and is clamped to 20–500 ms in the
                // dialog.
                sent++;await Task.Delay(cfg.Interval);}
            Status(sent+"자 입력 요청을 보냈습니다. 게임에서 결과 확인 후 Enter를 직접 누르세요.");
        }catch(Exception e){Status(e.Message+" (진행 "+sent+"자)");}
        finally{if(autoHangul){if(Native.GetForegroundWindow()==target){try{System.Threading.Thread.Sleep(100);if(Native.GetForegroundWindow()==target)Native.ToggleHangul(cfg.HangulMethod);}catch{Status("마지막 한/영키 입력 실패: 직접 확인하세요.");}}else Status("창이 바뀌어 마지막 한/영키 입력을 생략했습니다. 원래 창에서 직접 맞추세요.");}sending=false;if(!closing){send.Enabled=true;registrationAttempted=false;}}
    }
    /// <summary>
    /// The exception messages end up in the status line with the count of characters already sent.
    /// </summary>
    void CheckTarget(){if(closing||Native.Down((int)Keys.Escape))throw new Exception("입력을 중지했습니다.");
        if(!TargetAlive()||Native.GetForegroundWindow()!=target)throw new Exception("입력 창이 바뀌어 중지했습니다.");}
    /// <summary>
    /// The dialog edits a copy of the list, so cfg.Phrases changes only when the save button is
    /// pressed. Closing the dialog another way discards the edits.
    /// </summary>
    void ManagePhrases(){using(var dialog=new Form{Text="자주 쓰는 말 관리",Size=new Size(680,560),StartPosition=FormStartPosition.CenterParent,BackColor=Bg,ForeColor=Ink,Font=Font}){var list=new ListBox{Dock=DockStyle.Left,Width=190};var items=new List<Phrase>(cfg.Phrases.Select(x=>new Phrase{Label=x.Label,Text=x.Text,Translations=x.Translations}));foreach(var item in items)list.Items.Add(item);var table=new BufferedTable{Dock=DockStyle.Fill,Padding=new Padding(12),RowCount=6,ColumnCount=1};table.RowStyles.Add(new RowStyle(SizeType.Absolute,30));table.RowStyles.Add(new RowStyle(SizeType.Absolute,40));table.RowStyles.Add(new RowStyle(SizeType.Percent,100));for(int i=0;i<3;i++)table.RowStyles.Add(new RowStyle(SizeType.Absolute,48));var title=Box();title.Multiline=false;title.MaxLength=25;var content=Box();content.MaxLength=500;table.Controls.Add(Label("버튼 이름 / 번역할 한국어 문장",10));table.Controls.Add(title);table.Controls.Add(content);
        // With a selected item this replaces it, otherwise it appends up to 30 phrases. Stored
        // translations are kept only when the text is unchanged; an edited text loses them so the
        // phrase is translated live.
        var addSave=Button("추가 / 선택 문구 수정",false);addSave.Click+=(o,e)=>{if(title.Text.Trim()==""||content.Text.Trim()=="")return;int i=list.SelectedIndex;var np=new Phrase{Label=title.Text.Trim(),Text=content.Text.Trim()};if(i>=0){if(items[i].Text==np.Text)np.Translations=items[i].Translations;items[i]=np;list.Items[i]=np;}else if(items.Count<30){items.Add(np);list.Items.Add(np);}list.ClearSelected();title.Clear();content.Clear();};table.Controls.Add(addSave);
        // Removes the selected item if there is one, and always clears the fields to start a new
        // entry.
        var clear=Button("선택 삭제 / 새 문구 입력",false);clear.Click+=(o,e)=>{int i=list.SelectedIndex;if(i>=0){items.RemoveAt(i);list.Items.RemoveAt(i);}list.ClearSelected();title.Clear();content.Clear();};table.Controls.Add(clear);
        // If saving fails, the previous list is restored so memory matches the file.
        var save=Button("목록 저장",true);save.Click+=(o,e)=>{var old=cfg.Phrases;cfg.Phrases=items;try{Save();BuildPhraseButtons();dialog.Close();}catch{cfg.Phrases=old;MessageBox.Show(dialog,"저장하지 못했습니다. 다시 시도하세요.");}};table.Controls.Add(save);
        list.SelectedIndexChanged+=(o,e)=>{var p=list.SelectedItem as Phrase;if(p!=null){title.Text=p.Label;content.Text=p.Text;}};
        dialog.Controls.Add(table);dialog.Controls.Add(list);dialog.ShowDialog(this);}}
    /// <summary>
    /// Refused while typing is in progress because saving changes the hotkey registration and the
    /// input mode.
    /// </summary>
    void Settings(){if(sending){Status("입력이 끝난 뒤 설정을 변경하세요.");return;}using(var d=new Form{Text="설정 · VALNOLIO 번역기",Size=new Size(720,790),MinimumSize=new Size(620,520),StartPosition=FormStartPosition.CenterParent,BackColor=Bg,ForeColor=Ink,Font=Font,MaximizeBox=false}){var tabs=new TabControl{Dock=DockStyle.Fill};d.Controls.Add(tabs);var inputTab=new TabPage("입력 설정"){BackColor=Bg};var webTab=new TabPage("웹 번역 안내"){BackColor=Bg};tabs.TabPages.Add(inputTab);tabs.TabPages.Add(webTab);var t=new BufferedTable{Dock=DockStyle.Fill,Padding=new Padding(20),ColumnCount=1,RowCount=13,AutoScroll=true};inputTab.Controls.Add(t);foreach(int r in new[]{40,42,48,36,42,48,64,40,70,100,55,72,54})t.RowStyles.Add(new RowStyle(SizeType.Absolute,r));
        // A new combination needs at least one of Ctrl, Alt or Shift, and ignores a bare modifier
        // press. F12, Esc, Enter and Tab are refused. The chosen values stay in local variables
        // until the save button commits them.
        t.Controls.Add(Label("단축키 입력칸을 누르고 원하는 조합을 누르세요.",10));var key=new TextBox{ReadOnly=true,Dock=DockStyle.Top,Text=KeyName(),BackColor=PanelColor,ForeColor=Ink};int mods=cfg.Mods,k=cfg.Key;key.KeyDown+=(o,e)=>{e.SuppressKeyPress=true;int m=(e.Control?Native.MOD_CONTROL:0)|(e.Alt?Native.MOD_ALT:0)|(e.Shift?Native.MOD_SHIFT:0);if(m==0||e.KeyCode==Keys.ControlKey||e.KeyCode==Keys.Menu||e.KeyCode==Keys.ShiftKey)return;if(e.KeyCode==Keys.F12||e.KeyCode==Keys.Escape||e.KeyCode==Keys.Return||e.KeyCode==Keys.Tab){key.Text="다른 조합을 선택하세요.";return;}mods=m;k=(int)e.KeyCode;key.Text=e.KeyData.ToString();};t.Controls.Add(key);var keyReset=Button("기본값 Ctrl + B로 복원",false);keyReset.Click+=(o,e)=>{mods=Native.MOD_CONTROL;k=(int)Keys.B;key.Text="Ctrl + B";};t.Controls.Add(keyReset);t.Controls.Add(Label("글자당 입력 간격 (밀리초) · 기본 30",10));var speed=new NumericUpDown{Minimum=20,Maximum=500,Value=Math.Max(20,Math.Min(500,cfg.Interval)),Dock=DockStyle.Top};t.Controls.Add(speed);var inputOn=Button("현재 설정으로 단축키 입력 켜기",false);inputOn.Click+=(o,e)=>{inputEnabled=true;registrationAttempted=false;RefreshInputButton();d.Close();};t.Controls.Add(inputOn);
        t.Controls.Add(Label("단축키를 누른 순간 선택된 창에 입력합니다. 입력칸은 직접 여세요.\n창이 바뀌거나 Esc를 누르면 중지하며 Enter는 자동 입력하지 않습니다.",10));t.Controls.Add(Label("입력 방식 · 게임의 한/영 상태를 직접 맞추세요.",10));var mode=Combo(new[]{"게임용 키보드 입력 (스캔코드)","일반 문자 입력 (Unicode)"});mode.ItemHeight=28;mode.Margin=new Padding(4,4,4,4);mode.SelectedIndex=cfg.Physical?0:1;t.Controls.Add(mode);
        var autoIme=new CheckBox{Text="영문 입력 앞뒤로 한/영키 한 번씩 누르기 (시작 상태: 한글)",Checked=cfg.AutoEnglish,Dock=DockStyle.Fill,ForeColor=Ink,AutoSize=true};var row=new BufferedTable{Dock=DockStyle.Fill,ColumnCount=1,RowCount=2,Margin=new Padding(0)};row.RowStyles.Add(new RowStyle(SizeType.Absolute,40));row.RowStyles.Add(new RowStyle(SizeType.Absolute,48));row.Controls.Add(autoIme,0,0);var imeMethod=Combo(new[]{"한/영키 방식: 오른쪽 Alt (게임용)","한/영키 방식: 일반 한/영키 (기존 방식)"});imeMethod.ItemHeight=24;imeMethod.Margin=new Padding(4,0,4,4);imeMethod.SelectedIndex=cfg.HangulMethod==0?0:1;row.Controls.Add(imeMethod,0,1);t.Controls.Add(row);
        var strip=new CheckBox{Text="베트남어 게임 입력 시 성조 제거 (원본 번역은 유지)",Checked=cfg.StripVietnamese,Dock=DockStyle.Fill,ForeColor=Ink,AutoSize=true};t.Controls.Add(strip);t.Controls.Add(Label("성조 제거는 의미를 모호하게 할 수 있습니다. 사용자가 선택할 때만 적용합니다.\n한/영키 옵션은 채팅이 한글 상태일 때 사용하세요. 이미 영문이면 반대로 입력됩니다.",9));
        // The old hotkey is released, and the new combination is test-registered under id 2 and
        // released again. Only if that succeeds are all fields written to cfg. Clearing
        // registrationAttempted lets Tick register id 1 again, either with the new keys or, after
        // a failed test, the old ones.
        var save=Button("입력 설정 저장",true);save.Click+=(o,e)=>{Native.UnregisterHotKey(Handle,1);registered=false;registrationAttempted=false;if(!Native.RegisterHotKey(Handle,2,(uint)(mods|Native.MOD_NOREPEAT),(uint)k)){MessageBox.Show(d,"다른 프로그램에서 사용 중인 조합입니다.");return;}Native.UnregisterHotKey(Handle,2);cfg.Mods=mods;cfg.Key=k;cfg.Interval=(int)speed.Value;cfg.Physical=mode.SelectedIndex==0;cfg.AutoEnglish=autoIme.Checked;cfg.HangulMethod=imeMethod.SelectedIndex;cfg.StripVietnamese=strip.Checked;try{Save();quickStrip.Checked=cfg.StripVietnamese;RefreshHotkey();Status("입력 설정을 저장했습니다.");d.Close();}catch{MessageBox.Show(d,"설정 파일을 저장하지 못했습니다.");}};t.Controls.Add(save);

        var w=new BufferedTable{Dock=DockStyle.Fill,Padding=new Padding(20),ColumnCount=1,RowCount=5};webTab.Controls.Add(w);foreach(int r in new[]{140,48,48,48,80})w.RowStyles.Add(new RowStyle(SizeType.Absolute,r));w.Controls.Add(Label("무료 Google 번역 웹페이지를 프로그램 안에서 사용합니다.\nAPI 연결·카드·개인 계정 등록이 필요 없습니다.\n인터넷 연결은 필요합니다.\n\n번역하기를 누르면 현재 구글 결과를 자동으로 읽습니다.\n구글 페이지가 바뀌면 결과 가져오기 기능 수정이 필요할 수 있습니다.\n입력한 문장은 Google로 전송됩니다.",10));
        // Re-importing closes the dialog first and then reads the result from the current Google
        // page.
        var webOpen=Button("현재 원문을 외부 브라우저에서 번역",false);webOpen.Click+=(o,e)=>OpenBrowser(GoogleUrl());w.Controls.Add(webOpen);var webImport=Button("구글 창의 결과 다시 가져오기",false);webImport.Click+=(o,e)=>{d.Close();ImportGoogleResult();};w.Controls.Add(webImport);var edgeInfo=Button("Microsoft WebView2 공식 설치 안내",false);edgeInfo.Click+=(o,e)=>OpenBrowser("https://developer.microsoft.com/en-us/microsoft-edge/webview2/");w.Controls.Add(edgeInfo);w.Controls.Add(Label("화면이 비어 있으면 인터넷과 WebView2 설치 상태를 확인하세요.\n이 프로그램은 구글과 별개로 제작된 pellador 게임 입력 도구입니다.\n복사한 문장과 번역 결과는 자동으로 파일에 저장하지 않습니다.",10));
        // In settings-test mode the dialog is captured to the image path in the third argument
        // after 400 ms and then closed.
        if(Environment.GetCommandLineArgs().Contains("--settings-test")){var capture=new System.Windows.Forms.Timer{Interval=400};capture.Tick+=(o,e)=>{capture.Stop();using(var img=new Bitmap(d.Width,d.Height)){d.DrawToBitmap(img,new Rectangle(0,0,d.Width,d.Height));img.Save(Environment.GetCommandLineArgs()[2]);}d.Close();};capture.Start();}
        d.ShowDialog(this);}}
}

/// <summary>
/// Clears the tool-window extended style so the Google window can appear in the taskbar when
/// OpenGoogle turns ShowInTaskbar on.
/// </summary>
class GoogleHostForm:Form{
    protected override CreateParams CreateParams{get{var p=base.CreateParams;p.ExStyle&=~Native.WS_EX_TOOLWINDOW;return p;}}
}
