/*
 * Quote wraps the text in quotes and backslash-escapes embedded quotes. It doubles backslashes
 * that precede a quote, including a trailing one, so a\"b becomes "a\\\"b".
 */
using Xunit;

public class QuoteTests {
    [Fact]
    public void QuoteFollowsWindowsCommandLineRules() {
        Assert.Equal(@"""C:\Program Files\a b""", BootstrapCore.Quote(@"C:\Program Files\a b"));
        Assert.Equal(@"""say \""hi\""""", BootstrapCore.Quote(@"say ""hi"""));
        Assert.Equal(@"""a\\\""b""", BootstrapCore.Quote(@"a\""b"));
        Assert.Equal(@"""C:\work\\""", BootstrapCore.Quote(@"C:\work\"));
    }
}
