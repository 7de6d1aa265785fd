/*
 * Checks that Translate refuses an empty source, and a source whose language equals the target,
 * with a status message. In neither case may browserReady be set or the WebView2 core be created.
 */
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

public class TranslateTests {
    [Fact] public void NothingToTranslateStartsNoBrowser() {
        Ui.Run(async w => {
            await (Task)w.Call("Translate");
            Assert.Equal("위쪽 원문 칸에 번역할 문장을 입력하세요.", w.Get<Label>("state").Text);
            // Index 0 on the target list matches the default source language, which gives the
            // same-language case.
            w.Get<TextBox>("source").Text = "안녕하세요."; w.Get<ComboBox>("to").SelectedIndex = 0;
            await (Task)w.Call("Translate");
            Assert.Equal("서로 다른 언어를 선택하세요.", w.Get<Label>("state").Text);
            Assert.False(w.Get<bool>("browserReady"));
            Assert.Null(w.Get<WebView2>("web").CoreWebView2);
        });
    }
}
