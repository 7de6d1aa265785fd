/*
 * Tests the real global hotkey end to end. Each typing test puts text into the result box and
 * waits for the hotkey to register. It then brings to the front an xterm that copies each
 * keystroke into a temp file, sends Ctrl+B through xdotool, and returns the file for comparison.
 * The last test presses the hotkey while the window itself is in front and expects nothing to be
 * sent and the target handle to stay zero.
 */
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Xunit;

public class HotkeyTests {
    // An xterm whose input goes to a file as it is typed; the window manager makes it the active window.
    internal static async Task<string> TypeIntoXterm(Translator w, string text) {
        string file = Path.GetTempFileName();
        w.Get<System.Windows.Forms.TextBox>("result").Text = text;
        await Ui.Until(() => w.Get<bool>("registered"), () => "hotkey registered");
        // stty -icanon makes the terminal pass each character to cat at once instead of at Enter,
        // so the file grows while the text is typed.
        using (var xterm = Ui.Start("xterm", "-fa Monospace -e sh -c 'stty -icanon; exec cat > " + file + "'")) {
            try {
                await Ui.Until(() => Ui.ForegroundPid() == xterm.Id, () => "xterm active");
                Ui.Key("ctrl+b");
                // Waits until sending is over and the file is at least as long as
                // Translator.Prepare makes the text, so a partly typed file is not compared.
                await Ui.Until(() => !w.Get<bool>("sending") && File.ReadAllText(file).Length >= Translator.Prepare(text).Length, () => "typed: " + w.Get<System.Windows.Forms.Label>("state").Text + " / " + File.ReadAllText(file));
                return File.ReadAllText(file);
            } finally { xterm.Kill(); }
        }
    }

    [Fact] public void CtrlBTypesTheResultWithScanCodes() {
        // The expected text shows the CR LF line break arriving as one space.
        Ui.Run(async w => Assert.Equal("Hello, World 123!", await TypeIntoXterm(w, "Hello, World\r\n123!")));
    }

    [Fact] public void CtrlBTypesHangulAsUnicode() {
        Ui.Run(async w => Assert.Equal("안녕하세요 ệ", await TypeIntoXterm(w, "안녕하세요 ệ")), "{\"Physical\":false}");
    }

    [Fact] public void CtrlBInTheTranslatorItselfTypesNothing() {
        Ui.Run(async w => {
            w.Get<System.Windows.Forms.TextBox>("result").Text = "Hello";
            await Ui.Until(() => w.Get<bool>("registered") && Ui.ForegroundPid() == Process.GetCurrentProcess().Id, () => "translator active");
            Ui.Key("ctrl+b");
            await Ui.Until(() => w.Get<System.Windows.Forms.Label>("state").Text.StartsWith("외부 프로그램의 글 입력칸을 클릭한 뒤 "), () => "status: " + w.Get<System.Windows.Forms.Label>("state").Text);
            Assert.False(w.Get<bool>("sending"));
            Assert.Equal(System.IntPtr.Zero, w.Get<System.IntPtr>("target"));
        });
    }
}
