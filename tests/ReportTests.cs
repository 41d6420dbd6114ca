/*
 * Checks the htmlLog report builder in its HTML, plain-text and disabled modes, along with the
 * string and MailMessage extension helpers. Each mode is driven the same way: AddHeader, then
 * startSection, then lines appended to the message buffer, and ToString returns the finished
 * report.
 */
using System;
using System.Net.Mail;
using System.Text;
using IxveVel;
using Xunit;

public class ReportTests
{
    [Fact]
    public void HtmlReportWrapsHeaderSectionsAndMarkers()
    {
        var sb = new StringBuilder();
        var report = new htmlLog(true, sb);
        report.AddHeader("prog");
        report.startSection("Load");
        // SuccessOrError takes an error flag: false renders Success and true renders Error, as the
        // later assertions expect.
        sb.AppendLine($"{report.SuccessOrError(false)}: one");
        sb.AppendLine($"{report.strWarning}: two");
        sb.AppendLine($"{report.SuccessOrError(true)}: {htmlLog.mdString("three")}");

        // With HTML on, ToString wraps the buffer in html and body tags and turns each newline
        // into a br tag.
        string html = report.ToString();
        Assert.StartsWith("<html><body><br />\n", html.Replace("\r", ""));
        Assert.Contains("Start prog<br />Time=", html);
        Assert.Contains("<h2><span style='background-color:Silver;color:black;'>Load</span></h2>", html);
        Assert.Contains("<span style='color:green;'>Success</span>: one<br />", html);
        Assert.Contains("<span style='background-color:orange;color:black;'>Warning</span>: two", html);
        Assert.Contains("<span style='background-color:yellow;color:red;'>Error</span>: `three`", html);
        Assert.EndsWith("</body></html>", html);
        // A second ToString must return the same text, so the wrapping does not build up in the
        // buffer.
        Assert.Equal(html, report.ToString());
    }

    [Fact]
    public void PlainReportKeepsTextAndNoReportKeepsNothing()
    {
        var report = new htmlLog(false, null);
        report.AddHeader("prog");
        report.startSection("Load");
        report.lMessages.AppendLine($"{report.SuccessOrError(false)}|{report.strWarning}|{report.SuccessOrError(true)}");
        string text = report.ToString();
        // Plain mode opens with one comma-separated line of key=value fields for time, program,
        // computer and user.
        Assert.Matches($"^Start,tm=\\d{{4}}-\\d\\d-\\d\\dT\\d\\d:\\d\\d,Program=prog,Computer={Environment.MachineName},User=", text);
        Assert.Contains("Success|Warning|Error", text);
        Assert.Contains(Environment.NewLine + "Load" + Environment.NewLine, text);
        Assert.DoesNotContain("<", text);

        // With AppendToMessages false, ToString returns null even though the buffer passed in
        // already holds text.
        var none = new htmlLog(true, new StringBuilder("kept"), AppendToMessages: false);
        none.AddHeader("prog");
        none.startSection("s");
        Assert.Null(none.ToString());
    }

    [Fact]
    public void ExtensionsStripQuoteAndMarkMail()
    {
        // stripString trims the ends and backslash-escapes quotes. It also folds each run of
        // whitespace, such as CR LF or two tabs, into one space.
        Assert.Equal("a \\\"b\\\" c d", "  a \"b\"\r\nc\t\td ".stripString());
        Assert.Null(((string)null).stripString());
        Assert.Equal("`x`", "x".mdString());

        var mail = new MailMessage();
        mail.AddExpiryDate(new DateTime(2026, 3, 11, 14, 5, 9, DateTimeKind.Utc));
        mail.AddClassification("Intern");
        // Expires is written in the RFC 1123 form in GMT, taken from the UTC time given.
        Assert.Equal("Wed, 11 Mar 2026 14:05:09 GMT", mail.Headers["Expires"]);
        Assert.Equal("Intern", mail.Headers["x-classification-marking"]);
    }
}
