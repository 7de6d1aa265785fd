/*
 * Drives the main window through its private members by way of Ui. It covers phrase buttons, the
 * phrase manager, legacy phrase replacement, the settings dialog, a hotkey held by another
 * process, copy, swap, the hotkey toggle, the emergency button, Vietnamese tone stripping and the
 * external browser tab. Ui.Run first writes or deletes the settings file for each test, and
 * several tests read that file back through Saved to check what the window stored.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

public class MainWindowTests {
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    /// <summary>
    /// Reads the file the window writes, so the checks see what was stored rather than what is on
    /// screen.
    /// </summary>
    static Config Saved() { return Json.Deserialize<Config>(File.ReadAllText(Ui.Settings)); }

    [Fact] public void PhraseButtonsShowTheStoredTranslationOrTranslate() {
        // The first default phrase is expected to show a stored translation at once, and the added
        // phrase sets no Translations, so its button has to translate and is awaited.
        var phrases = new List<Phrase> { ((List<Phrase>)Ui.Static("DefaultPhrases"))[0], new Phrase { Label = "인사", Text = "안녕하세요." } };
        Ui.Run(async w => {
            // Index 3 is the Vietnamese target, as the expected text shows, and the check follows
            // the click without waiting because a stored text is used.
            w.Get<ComboBox>("to").SelectedIndex = 3;
            w.ClickButton("즉시 중지");
            Assert.Equal("Hãy dừng lại và chờ.", w.Get<TextBox>("result").Text);
            Assert.StartsWith("저장된 긴급 문구", w.Get<Label>("state").Text);
            // Index 1 is English, and this click waits up to the default 15 seconds for the
            // translation.
            w.Get<ComboBox>("to").SelectedIndex = 1;
            w.ClickButton("인사");
            await Ui.Until(() => w.Get<TextBox>("result").Text == "Hello.", () => w.Get<Label>("state").Text);
        }, Json.Serialize(new Config { Phrases = phrases }));
    }

    [Fact] public void PhraseManagerEditsAddsDeletesAndSaves() {
        Ui.Run(w => {
            // Dialog returns true only if the manager closed itself, which the save button is
            // expected to do.
            Assert.True(Ui.Dialog(() => w.Call("ManagePhrases"), d => {
                var list = d.All<ListBox>().Single(); var boxes = d.All<TextBox>().ToList();
                // boxes[0] holds the label and boxes[1] the text of the selected phrase, as the
                // asserted values show.
                list.SelectedIndex = 3;
                Assert.Equal("영어로 대화", boxes[0].Text); Assert.Equal("영어로 말해 주세요.", boxes[1].Text);
                boxes[0].Text = "English"; d.ClickButton("추가 / 선택 문구 수정");
                list.SelectedIndex = 0; d.ClickButton("선택 삭제 / 새 문구 입력");
                // This add press follows a delete, and the five-item list checked next shows it
                // added nothing.
                d.ClickButton("추가 / 선택 문구 수정");
                Assert.Equal(new[] { "지시 실행", "번역 오류 주의", "English", "메신저로 이동", "이해 확인" }, list.Items.Cast<object>().Select(x => x.ToString()));
                // Worked count: 5 phrases plus 인사0 to 인사24 make 30, so 인사25 to 인사29 are not added,
                // which is why a 인사24 button exists and the count stays 30.
                for (int i = 0; i < 30; i++) { boxes[0].Text = "인사" + i; boxes[1].Text = "안녕하세요."; d.ClickButton("추가 / 선택 문구 수정"); }
                Assert.Equal(30, list.Items.Count);
                d.ClickButton("목록 저장");
            }));
            var saved = Saved().Phrases;
            Assert.Equal(30, saved.Count);
            // saved[2] is the renamed phrase, and its Translations index 1 holds English, the same
            // index as English in the target list.
            Assert.Equal("Please speak in English.", saved[2].Translations[1]);
            Assert.Contains(w.All<Button>(), b => b.Text == "인사24");
        });
    }

    [Fact] public void LegacyPhrasesAreReplacedByTheDefaultsOnStart() {
        // The legacy list plus one user phrase is written as settings. On start the legacy entries
        // must be replaced by the defaults, with the user phrase kept after them.
        var phrases = (List<Phrase>)Ui.Static("LegacyPhrases");
        phrases.Add(new Phrase { Label = "인사", Text = "안녕하세요." });
        Ui.Run(w => {
            var now = w.Get<Config>("cfg").Phrases;
            Assert.Equal(((List<Phrase>)Ui.Static("DefaultPhrases")).Select(p => p.Text).Concat(new[] { "안녕하세요." }), now.Select(p => p.Text));
            // The first replaced phrase carries four stored translations.
            Assert.Equal(4, now[0].Translations.Length);
        }, Json.Serialize(new Config { Phrases = phrases }));
    }

    [Fact] public void SettingsSaveWritesTheFileAndRegistersTheNewHotkey() {
        Ui.Run(async w => {
            Assert.True(Ui.Dialog(() => w.Call("Settings"), d => {
                // The read-only box captures the hotkey, and Ui.Press feeds it key-down events
                // directly.
                var key = d.All<TextBox>().First(b => b.ReadOnly);
                Ui.Press(key, Keys.Control | Keys.F12);
                // Ctrl+F12 is refused, leaving the prompt to choose another combination in the
                // box.
                Assert.Equal("다른 조합을 선택하세요.", key.Text);
                Ui.Press(key, Keys.Control | Keys.Shift | Keys.K);
                d.All<NumericUpDown>().Single().Value = 50;
                foreach (var combo in d.All<ComboBox>()) combo.SelectedIndex = 1;
                foreach (var box in d.All<CheckBox>()) box.Checked = true;
                d.ClickButton("입력 설정 저장");
            }));
            var saved = Saved();
            // Mods 6 is Ctrl 2 plus Shift 4 as in the Win32 hotkey flags, and Key 75 is the Keys
            // value of K. The rest come from the numeric box set to 50, index 1 in every combo and
            // every check box ticked.
            Assert.Equal(new object[] { 6, 75, 50, false, true, 1, true }, new object[] { saved.Mods, saved.Key, saved.Interval, saved.Physical, saved.AutoEnglish, saved.HangulMethod, saved.StripVietnamese });
            Assert.True(w.Get<CheckBox>("quickStrip").Checked);
            // Registration of the new combination is awaited, together with the window being in
            // front, before the new keys are sent.
            await Ui.Until(() => w.Get<bool>("registered") && Ui.ForegroundPid() == Process.GetCurrentProcess().Id, () => "registered again");
            Ui.Key("ctrl+shift+k");
            // The status text naming Ctrl + Shift + K shows the new combination is the one that
            // fired.
            await Ui.Until(() => w.Get<Label>("state").Text == "외부 프로그램의 글 입력칸을 클릭한 뒤 Ctrl + Shift + K를 누르세요.", () => w.Get<Label>("state").Text);
        });
    }

    [Fact] public void AHotkeyThatAnotherProgramHoldsIsRefused() {
        // With no settings file the second instance starts on the default Ctrl+B, so it takes that
        // combination before this window tries.
        File.Delete(Ui.Settings);
        using (var other = Ui.Start("mono", "\"" + Ui.Exe + "\"")) try {
            // Waits up to ten seconds for the other instance to come to the front, then one second
            // more.
            for (int i = 0; i < 100 && Ui.ForegroundPid() != other.Id; i++) Thread.Sleep(100);
            Thread.Sleep(1000);
            Ui.Run(async w => {
                await Ui.Until(() => w.Get<Label>("state").Text == "단축키가 다른 프로그램과 충돌합니다. 설정에서 변경하세요.", () => w.Get<Label>("state").Text);
                Assert.Equal("단축키 입력 꺼짐", w.Get<Button>("send").Text);
                string message = null;
                // False here means saving the restored default raised a message box instead of
                // closing the dialog. The inner Dialog reads that message and closes the box.
                Assert.False(Ui.Dialog(() => w.Call("Settings"), d => {
                    d.ClickButton("기본값 Ctrl + B로 복원");
                    Ui.Dialog(() => d.ClickButton("입력 설정 저장"), box => message = Ui.MessageText(box));
                }));
                Assert.Equal("다른 프로그램에서 사용 중인 조합입니다.", message);
                // Once the other process has exited the combination is free, so the enable button
                // in settings can register it.
                other.Kill(); other.WaitForExit();
                Assert.True(Ui.Dialog(() => w.Call("Settings"), d => d.ClickButton("현재 설정으로 단축키 입력 켜기")));
                await Ui.Until(() => w.Get<bool>("registered"), () => w.Get<Label>("state").Text);
                Assert.Equal("단축키 입력 켜짐", w.Get<Button>("send").Text);
            });
        } finally { if (!other.HasExited) other.Kill(); }
    }

    [Fact] public void CopyPutsTheResultOnTheClipboard() {
        Ui.Run(w => {
            w.ClickButton("복사하기");
            // The first click, made with an empty result, must only report that there is nothing
            // to copy.
            Assert.Equal("복사할 결과가 없습니다.", w.Get<Label>("state").Text);
            w.Get<TextBox>("result").Text = "Hello.";
            w.ClickButton("복사하기");
            Assert.Equal("Hello.", Clipboard.GetText());
        });
    }

    [Fact] public void SwapExchangesTheLanguages() {
        Ui.Run(w => {
            w.ClickButton("⇄");
            // From the starting pair 0 and 1, the swap leaves 1 and 0.
            Assert.Equal(1, w.Get<ComboBox>("from").SelectedIndex); Assert.Equal(0, w.Get<ComboBox>("to").SelectedIndex);
        });
    }

    [Fact] public void HotkeyButtonTurnsTypingOffAndOn() {
        Ui.Run(async w => {
            await Ui.Until(() => w.Get<bool>("registered"), () => "registered");
            w.ClickButton("단축키 입력 켜짐");
            await Ui.Until(() => !w.Get<bool>("registered"), () => "released");
            w.ClickButton("단축키 입력 꺼짐");
            await Ui.Until(() => w.Get<bool>("registered"), () => "registered again");
        });
    }

    [Fact] public void EmergencyButtonHidesAndShowsThePhrases() {
        Ui.Run(w => {
            w.ClickButton("긴급 숨기기");
            Assert.False(w.Get<GamePanel>("phrasePanel").Visible);
            w.ClickButton("긴급 보기");
            Assert.True(w.Get<GamePanel>("phrasePanel").Visible);
        });
    }

    [Fact] public void ToneStrippingIsOfferedForVietnameseSavedAndTyped() {
        Ui.Run(async w => {
            var strip = w.Get<CheckBox>("quickStrip");
            // The strip option stays hidden until Vietnamese (index 3) is the target. Checking it
            // is saved straight away, and typing then drops the tone marks and turns Đđ into Dd.
            Assert.False(strip.Visible);
            w.Get<ComboBox>("to").SelectedIndex = 3;
            Assert.True(strip.Visible);
            strip.Checked = true;
            Assert.True(Saved().StripVietnamese);
            Assert.Equal("Tieng Viet Dd", await HotkeyTests.TypeIntoXterm(w, "Tiếng Việt Đđ"));
        });
    }

    // The user's browser here is a script that notes each address that xdg-open hands it.
    [Fact] public void WebTabOpensTheBrowserAndReimportsTheGoogleResult() {
        // The script appends each address it receives to the urls file, so the test can count and
        // compare what was opened.
        string folder = Path.Combine(Path.GetTempPath(), "valnolio-browser"), urls = Path.Combine(folder, "urls"), browser = Path.Combine(folder, "browser");
        Directory.CreateDirectory(folder); File.Delete(urls);
        File.WriteAllText(browser, "#!/bin/sh\necho \"$1\" >> " + urls + "\n");
        Ui.Start("chmod", "+x " + browser).WaitForExit();
        string dataDirs = System.Environment.GetEnvironmentVariable("XDG_DATA_DIRS");
        // BROWSER points xdg-open at the script, and XDG_DATA_DIRS is narrowed to the temp folder
        // so handlers from the usual data folders are not found. Both variables are restored in
        // finally.
        System.Environment.SetEnvironmentVariable("BROWSER", browser); System.Environment.SetEnvironmentVariable("XDG_DATA_DIRS", folder);
        try {
            Ui.Run(async w => {
                w.Get<TextBox>("source").Text = "안녕하세요.";
                // Tab 1 holds the browser buttons. The re-import pressed here runs before any
                // translation, so it finds no result.
                Assert.True(Ui.Dialog(() => w.Call("Settings"), d => { d.All<TabControl>().Single().SelectedIndex = 1; d.ClickButton("현재 원문을 외부 브라우저에서 번역"); d.ClickButton("Microsoft WebView2 공식 설치 안내"); d.ClickButton("구글 창의 결과 다시 가져오기"); }));
                await Ui.Until(() => File.Exists(urls) && File.ReadAllLines(urls).Length == 2, () => "the browser was not opened twice");
                // The addresses are sorted before comparing because the two opens may reach the
                // file in either order.
                Assert.Equal(new[] { "https://developer.microsoft.com/en-us/microsoft-edge/webview2/", (string)w.Call("GoogleUrl") }, File.ReadAllLines(urls).OrderBy(u => u));
                Assert.StartsWith("번역 결과를 찾지 못했습니다.", w.Get<Label>("state").Text);
                await (Task)w.Call("Translate");
                // The result is cleared after translating, so the second re-import is what must
                // bring Hello. back.
                w.Get<TextBox>("result").Clear();
                Assert.True(Ui.Dialog(() => w.Call("Settings"), d => { d.All<TabControl>().Single().SelectedIndex = 1; d.ClickButton("구글 창의 결과 다시 가져오기"); }));
                await Ui.Until(() => w.Get<TextBox>("result").Text == "Hello.", () => w.Get<Label>("state").Text);
                Assert.Equal("구글 번역창에서 결과를 가져왔습니다. 전송 전 내용을 확인하세요.", w.Get<Label>("state").Text);
            });
        } finally { System.Environment.SetEnvironmentVariable("BROWSER", null); System.Environment.SetEnvironmentVariable("XDG_DATA_DIRS", dataDirs); }
    }
}
