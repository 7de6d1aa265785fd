/*
 * Starts the program in its own mono process with each built-in check flag and judges it by exit
 * code 0. Where the check writes a file, that file is checked too: a non-empty PNG for screen
 * checks, text starting with PASS for translation checks, and one exact JSON string for the web
 * check.
 */
using System.IO;
using Xunit;

// The program's own built-in checks, run as a user would start them.
public class ProgramTests {
    [Fact] public void SelfTestPasses() { Assert.Equal(0, Ui.Program("--self-test")); }

    [Theory, InlineData("--ui-test"), InlineData("--settings-test")]
    public void ScreenCheckSavesItsPicture(string check) {
        string png = Path.Combine(Path.GetTempPath(), "valnolio" + check + ".png");
        File.Delete(png);
        Assert.Equal(0, Ui.Program(check, png));
        Assert.True(new FileInfo(png).Length > 0);
    }

    [Theory, InlineData("--auto-test"), InlineData("--vi-ko-test"), InlineData("--multiline-test")]
    public void TranslationCheckWritesPass(string check) {
        string output = Path.GetTempFileName();
        Assert.Equal(0, Ui.Program(check, output));
        Assert.StartsWith("PASS", File.ReadAllText(output));
    }

    [Fact] public void WebTestImportsTheGoogleResult() {
        string output = Path.GetTempFileName();
        Assert.Equal(0, Ui.Program("--web-test", output));
        Assert.Equal("{\"text\":\"Hello.\",\"ok\":true}", File.ReadAllText(output));
    }

    [Fact] public void WindowTestPasses() { Assert.Equal(0, Ui.Program("--window-test")); }
}
