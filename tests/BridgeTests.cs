/*
 * Drives the native-messaging bridge end to end, and checks SubtitleBridge's own rule helpers
 * directly. Each test frames its JSON requests, starts the bridge executable as a child process,
 * writes the requests to its stdin and decodes the framed JSON replies from its stdout. Run covers
 * one whole process lifetime and returns the exit code, the replies and the stderr text. Talk
 * wraps Run for the usual case: the allowed origin, a clean exit and exactly one reply per
 * request. The stderr log is how a test sees the markup that reached NVDA.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

public class BridgeTests
{
    /// <summary>
    /// JavaScriptSerializer turns JSON integers into int, so replies are compared with int literals
    /// such as 7 and 150, and a JSON null comes back as null.
    /// </summary>
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

    private static byte[] Frame(string json)
    {
        // The length prefix counts UTF-8 bytes, not characters, so non-ASCII text gets a larger
        // prefix than its string length.
        var body = Encoding.UTF8.GetBytes(json);
        // BitConverter writes the 4-byte length in machine byte order, which is little-endian on
        // Windows; "{}" becomes 02 00 00 00 7B 7D.
        return BitConverter.GetBytes(body.Length).Concat(body).ToArray();
    }

    // Starts the bridge as Chrome does: its own process, the origin as first argument, the framed
    // messages on stdin. Returns the exit code and the decoded replies.
    private static int Run(string origin, byte[] input, out List<Dictionary<string, object>> replies, out string log, string desktop = null)
    {
        var start = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ZvocniPodnapisiBridge-0.4.2.exe"), "\"" + origin + "\"")
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
        };
        // Only the locked-screen test sets this variable; there it is "Winlogon".
        if (desktop != null) start.EnvironmentVariables["STUB_INPUT_DESKTOP"] = desktop;
        using (var process = Process.Start(start))
        {
            // Reading stderr starts before stdin is written, so stderr output cannot fill its pipe
            // and stall the bridge while the test is still writing or reading stdout.
            var error = process.StandardError.ReadToEndAsync();
            process.StandardInput.BaseStream.Write(input, 0, input.Length);
            // Closing stdin gives the bridge end of input; without it stdout would not close and
            // the copy below could not finish.
            process.StandardInput.Close();
            var output = new MemoryStream();
            process.StandardOutput.BaseStream.CopyTo(output);
            process.WaitForExit();
            log = error.Result;
            replies = new List<Dictionary<string, object>>();
            var bytes = output.ToArray();
            // Each step reads the 4-byte length at the current offset, decodes that many bytes
            // after it, then skips prefix plus body: replies of 20 and 31 bytes give offsets 0, 24
            // and 59, which ends the loop.
            for (int at = 0; at < bytes.Length; at += 4 + BitConverter.ToInt32(bytes, at))
                replies.Add(Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(bytes, at + 4, BitConverter.ToInt32(bytes, at))));
            return process.ExitCode;
        }
    }

    private static List<Dictionary<string, object>> Talk(params string[] messages)
    {
        List<Dictionary<string, object>> replies; string log;
        // Every request must get a reply and the process must exit with 0.
        Assert.Equal(0, Run(SubtitleBridge.Origin, messages.SelectMany(Frame).ToArray(), out replies, out log));
        Assert.Equal(messages.Length, replies.Count);
        return replies;
    }

    [Fact]
    public void Probe_IsAnsweredWithItsId()
    {
        var reply = Talk("{\"action\":\"probe\",\"id\":7}").Single();
        Assert.Equal(true, reply["ok"]);
        Assert.Equal("0.4.2", reply["version"]);
        Assert.Equal(7, reply["id"]);
    }

    [Fact]
    public void Framing_FaultsEndTheBridgeWithTheirCodes()
    {
        List<Dictionary<string, object>> replies; string log;
        var probe = Frame("{\"action\":\"probe\"}");
        // A foreign origin ends the run with code 2 and no reply, even for a well-formed probe.
        Assert.Equal(2, Run("chrome-extension://other/", probe, out replies, out log));
        Assert.Empty(replies);
        // A length of 65537 with no body and a zero length both end the run with code 3.
        Assert.Equal(3, Run(SubtitleBridge.Origin, BitConverter.GetBytes(65537), out replies, out log));
        Assert.Equal(3, Run(SubtitleBridge.Origin, BitConverter.GetBytes(0), out replies, out log));
        // A frame whose body is one byte short ends the run with code 4.
        Assert.Equal(4, Run(SubtitleBridge.Origin, probe.Take(probe.Length - 1).ToArray(), out replies, out log));
    }

    [Fact]
    public void InvalidJson_IsAnsweredWithAnError()
    {
        var reply = Talk("{\"action\":").Single();
        Assert.Equal(false, reply["ok"]);
        // Broken JSON still gets a reply, with ok false and a null id.
        Assert.Null(reply["id"]);
    }

    [Fact]
    public void Speak_GoesToNvdaAndStopCancelsIt()
    {
        List<Dictionary<string, object>> replies; string log;
        var input = new[]
        {
            "{\"action\":\"speak\",\"reader\":\"nvda\",\"rate\":150,\"text\":\"Zdravo\",\"id\":1}",
            "{\"action\":\"speak\",\"reader\":\"auto\",\"rate\":\"60\",\"text\":\"Adijo\",\"id\":2}",
            "{\"action\":\"stop\",\"id\":3}"
        };
        Assert.Equal(0, Run(SubtitleBridge.Origin, input.SelectMany(Frame).ToArray(), out replies, out log));
        // A numeric rate and a string rate are both accepted, and "auto" resolves to NVDA.
        Assert.Equal(new object[] { true, "nvda", 150, 1 }, new[] { replies[0]["ok"], replies[0]["reader"], replies[0]["rate"], replies[0]["id"] });
        Assert.Equal(new object[] { true, "nvda", 60 }, new[] { replies[1]["ok"], replies[1]["reader"], replies[1]["rate"] });
        Assert.Equal(true, replies[2]["ok"]);
        // NVDA receives SSML in which the rate is written as a percentage.
        Assert.Contains("<speak><prosody rate=\"150%\">Zdravo</prosody></speak>", log);
    }

    [Fact]
    public void Speak_IsRefusedWithoutItsReaderOrText()
    {
        var replies = Talk(
            "{\"action\":\"speak\",\"reader\":\"jaws\",\"rate\":100,\"text\":\"Zdravo\"}",
            "{\"action\":\"speak\",\"reader\":\"nvda\",\"rate\":100,\"text\":\" \\n \"}");
        // Asking for JAWS gives a specific error, and text that is only whitespace is also
        // refused.
        Assert.Equal("JAWS ni zagnan.", replies[0]["error"]);
        Assert.All(replies, r => Assert.Equal(false, r["ok"]));
        List<Dictionary<string, object>> locked; string log;
        // With the desktop reported as Winlogon, even stop is refused with an error.
        Run(SubtitleBridge.Origin, Frame("{\"action\":\"stop\"}"), out locked, out log, "Winlogon");
        Assert.Equal("Branje na zaklenjenem ali zaščitenem zaslonu je ustavljeno.", locked.Single()["error"]);
    }

    [Fact]
    public void Rules_RateTextAndEscaping()
    {
        Assert.Equal(50, SubtitleBridge.ValidateRate(50));
        Assert.Equal(200, SubtitleBridge.ValidateRate("200"));
        // 125 is rejected even though it lies between 50 and 200, so only steps of 10 pass,
        // matching the alias keys that setup adds.
        foreach (var bad in new object[] { null, 40, 125, 210, "hitro" })
            Assert.Throws<ArgumentException>(() => SubtitleBridge.ValidateRate(bad));

        // Newline and tab become spaces; the control character and the emoji surrogate pair are
        // dropped.
        Assert.Equal("a b c", SubtitleBridge.CleanText("a\nb\u0007\tc\uD83D\uDE00"));
        // Null, whitespace-only, 4001-character text and text that is empty after cleaning are all
        // rejected.
        foreach (var bad in new[] { null, " \t ", new string('a', 4001), "\u0007\uD83D\uDE00" })
            Assert.Throws<ArgumentException>(() => SubtitleBridge.CleanText(bad));

        // All five XML special characters are escaped inside the prosody element.
        Assert.Equal("<speak><prosody rate=\"80%\">&lt;b&gt; &amp; &quot;x&apos;</prosody></speak>", SubtitleBridge.NvdaMarkup("<b> & \"x'", 80));
        // For JAWS, the backslash becomes &#92; and the text is wrapped in a voice element named
        // after the rate alias.
        Assert.Equal("SayUsingVoice(\"Message\",\"<voice name='ZvocniSubtitleRate90'>&quot;C:&#92;x&quot; &lt;</voice>\",26,1)", SubtitleBridge.JawsFunction("\"C:\\x\" <", 90));
    }
}
