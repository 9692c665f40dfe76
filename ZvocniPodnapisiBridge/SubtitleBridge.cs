/*
 * Runs as a Chrome native messaging host: it reads length-prefixed JSON requests from standard
 * input, speaks subtitle text through NVDA or JAWS at a requested rate, and writes one
 * length-prefixed JSON reply per request. Main frames the messages and turns any exception into an
 * error reply, while Handle dispatches on the "action" field to probe, stop or speak. Text passes
 * through CleanText and is then wrapped as SSML for NVDA or as a JAWS function-call string. The
 * static lastReader and the cached JAWS COM object persist across requests, so a later stop
 * reaches the reader that spoke last.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Web.Script.Serialization;

public static class SubtitleBridge
{
    /// <summary>
    /// Main exits with code 2 unless its first argument equals this string exactly.
    /// </summary>
    public const string Origin = "chrome-extension://EXTENSION_ID/";
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 65536 };
    /// <summary>
    /// Cleared whenever JAWS is not running or a call fails, so the next call builds a fresh
    /// object.
    /// </summary>
    private static object jaws;
    /// <summary>
    /// Holds "nvda", "jaws" or null; it is set only after a successful speak, and stop reads and
    /// clears it.
    /// </summary>
    private static string lastReader;

    [DllImport("nvdaControllerClient.dll", CharSet = CharSet.Unicode)]
    private static extern int nvdaController_speakSsml(string text, int symbols, int priority, [MarshalAs(UnmanagedType.Bool)] bool asynchronous);
    [DllImport("nvdaControllerClient.dll")]
    private static extern int nvdaController_testIfRunning();
    [DllImport("nvdaControllerClient.dll")]
    private static extern int nvdaController_cancelSpeech();
    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr OpenInputDesktop(uint flags, bool inherit, uint access);
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetUserObjectInformation(IntPtr handle, int index, StringBuilder value, uint length, out uint needed);
    [DllImport("user32.dll")]
    private static extern bool CloseDesktop(IntPtr handle);

    public static int ValidateRate(object value)
    {
        int rate;
        // Accepts any value whose invariant-culture text parses as an integer, such as 120 or
        // "120"; 125 fails the step check and 210 fails the range check.
        if (value == null || !int.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out rate) || rate < 50 || rate > 200 || rate % 10 != 0)
            throw new ArgumentException("Hitrost mora biti od 50 do 200 v korakih po 10.");
        return rate;
    }

    public static string CleanText(string value)
    {
        // The 4000 limit counts raw UTF-16 characters before any filtering.
        if (string.IsNullOrWhiteSpace(value) || value.Length > 4000)
            throw new ArgumentException("Neveljavno besedilo podnapisa.");
        var result = new StringBuilder();
        foreach (var c in value)
        {
            // Line breaks and tabs become spaces so words stay apart; other control characters,
            // all surrogate halves (and so every character outside the BMP) and the two
            // noncharacters are dropped.
            if (c == '\r' || c == '\n' || c == '\t') result.Append(' ');
            else if (!char.IsControl(c) && !char.IsSurrogate(c) && c != '\uFFFE' && c != '\uFFFF') result.Append(c);
        }
        if (result.Length == 0) throw new ArgumentException("Prazen podnapis.");
        return result.ToString();
    }

    public static string NvdaMarkup(string text, int rate)
    {
        // The rate becomes a percentage, so 150 gives rate="150%"; escaping keeps the text from
        // adding markup.
        return "<speak><prosody rate=\"" + rate + "%\">" + SecurityElement.Escape(CleanText(text)) + "</prosody></speak>";
    }

    public static string JawsFunction(string text, int rate)
    {
        // After XML escaping, backslashes become a character reference, and quotes are already
        // escaped, so the text cannot end or alter the double-quoted argument.
        var voice = "<voice name='ZvocniSubtitleRate" + rate + "'>" + SecurityElement.Escape(CleanText(text)).Replace("\\", "&#92;") + "</voice>";
        return "SayUsingVoice(\"Message\",\"" + voice + "\",26,1)";
    }

    private static bool OnNormalDesktop()
    {
        var desktop = OpenInputDesktop(0, false, 1);
        if (desktop == IntPtr.Zero) return false;
        try
        {
            var name = new StringBuilder(256);
            uint needed;
            // The buffer length is given in bytes for 256 UTF-16 characters; finally closes the
            // handle even when the name lookup fails.
            return GetUserObjectInformation(desktop, 2, name, 256 * 2, out needed) &&
                name.ToString().Equals("Default", StringComparison.OrdinalIgnoreCase);
        }
        finally { CloseDesktop(desktop); }
    }

    private static bool JawsRunning()
    {
        var session = Process.GetCurrentProcess().SessionId;
        // Only jfw processes in this host's session count; a process whose SessionId throws is
        // skipped, and each one is disposed.
        foreach (var process in Process.GetProcessesByName("jfw"))
            using (process) try { if (process.SessionId == session) return true; } catch { }
        return false;
    }

    private static bool NvdaRunning()
    {
        // Any exception, such as a missing DLL, counts as not running.
        try { return nvdaController_testIfRunning() == 0; } catch { return false; }
    }

    private static object JawsCall(string method, params object[] args)
    {
        if (!JawsRunning()) { jaws = null; throw new InvalidOperationException("JAWS ni zagnan."); }
        try
        {
            // Passing true makes an unregistered ProgID throw, and the catch turns that into the
            // generic failure with the cache cleared.
            if (jaws == null) jaws = Activator.CreateInstance(Type.GetTypeFromProgID("FreedomSci.JawsApi", true));
            return jaws.GetType().InvokeMember(method, BindingFlags.InvokeMethod, null, jaws, args);
        }
        catch { jaws = null; throw new InvalidOperationException("Povezava z JAWS ni uspela."); }
    }

    public static Dictionary<string, object> Handle(Dictionary<string, object> message)
    {
        object actionValue; string action = message.TryGetValue("action", out actionValue) ? actionValue as string : null;
        // Both readers are checked once per request, before dispatch, and that snapshot is used
        // for the whole request.
        bool nvdaRunning = NvdaRunning(), jawsRunning = JawsRunning();
        // Probe answers even on a locked or secure desktop; every other action is refused there.
        if (action == "probe") return new Dictionary<string, object> { { "ok", true }, { "version", "0.4.2" }, { "jaws", jawsRunning }, { "nvda", nvdaRunning } };
        if (!OnNormalDesktop()) throw new InvalidOperationException("Branje na zaklenjenem ali zaščitenem zaslonu je ustavljeno.");
        if (action == "stop")
        {
            // Only the reader that spoke last is silenced, and only if it still runs; lastReader
            // is cleared either way.
            if (lastReader == "nvda" && nvdaRunning) nvdaController_cancelSpeech();
            if (lastReader == "jaws" && jawsRunning) JawsCall("StopSpeech");
            lastReader = null;
            return new Dictionary<string, object> { { "ok", true } };
        }
        if (action != "speak") throw new ArgumentException("Neznan ukaz.");
        object rateValue, textValue, readerValue;
        message.TryGetValue("rate", out rateValue); message.TryGetValue("text", out textValue); message.TryGetValue("reader", out readerValue);
        // Rate and text are validated before the reader is chosen, so bad input is rejected
        // whatever reader is named.
        int rate = ValidateRate(rateValue); string text = CleanText(textValue as string); string reader = readerValue as string;
        // "auto" prefers NVDA and falls back to JAWS unchecked, so the JAWS branch throws if
        // neither is running.
        if (reader == "auto") reader = nvdaRunning ? "nvda" : "jaws";
        if (reader == "nvda")
        {
            if (!nvdaRunning) throw new InvalidOperationException("NVDA ni zagnan.");
            // Speech in progress is cancelled first so the new subtitle is not queued behind older
            // speech.
            nvdaController_cancelSpeech();
            int status = nvdaController_speakSsml(NvdaMarkup(text, rate), -1, 0, true);
            if (status != 0) throw new InvalidOperationException("NVDA ni sprejel govora s posebno hitrostjo. Koda " + status + ".");
        }
        else if (reader == "jaws")
        {
            if (!jawsRunning) throw new InvalidOperationException("JAWS ni zagnan.");
            JawsCall("StopSpeech");
            if (!Convert.ToBoolean(JawsCall("RunFunction", JawsFunction(text, rate)))) throw new InvalidOperationException("JAWS ni sprejel podnapisa.");
        }
        else throw new ArgumentException("Neznan bralnik.");
        // Recorded only after the reader accepted the text.
        lastReader = reader;
        return new Dictionary<string, object> { { "ok", true }, { "reader", reader }, { "rate", rate } };
    }

    private static bool ReadExactly(Stream stream, byte[] bytes)
    {
        int offset = 0;
        while (offset < bytes.Length)
        {
            // Read may return fewer bytes than asked, so it loops; returning false means the
            // stream ended before the buffer was full.
            int count = stream.Read(bytes, offset, bytes.Length - offset);
            if (count == 0) return false;
            offset += count;
        }
        return true;
    }

    [STAThread]
    public static int Main(string[] args)
    {
        if (args.Length == 0 || args[0] != Origin) return 2;
        Stream input = Console.OpenStandardInput(), output = Console.OpenStandardOutput();
        var header = new byte[4];
        try
        {
            // A clean end of input before a header ends the loop and returns 0; the length uses
            // the machine's native byte order.
            while (ReadExactly(input, header))
            {
                uint length = BitConverter.ToUInt32(header, 0);
                // An empty or oversized frame exits with 3, and a truncated body exits with 4.
                if (length == 0 || length > 65536) return 3;
                var body = new byte[length];
                if (!ReadExactly(input, body)) return 4;
                object id = null;
                Dictionary<string, object> response;
                try
                {
                    // The strict UTF-8 decoder throws on invalid bytes, which becomes an error
                    // reply with a null id.
                    var message = Json.Deserialize<Dictionary<string, object>>(new UTF8Encoding(false, true).GetString(body));
                    message.TryGetValue("id", out id);
                    response = Handle(message);
                }
                catch (Exception ex) { response = new Dictionary<string, object> { { "ok", false }, { "error", ex.Message } }; }
                // The id is echoed even on errors so the caller can match each reply to its
                // request.
                response["id"] = id;
                body = Encoding.UTF8.GetBytes(Json.Serialize(response));
                // Each reply is a 4-byte length followed by its body, flushed at once.
                output.Write(BitConverter.GetBytes(body.Length), 0, 4);
                output.Write(body, 0, body.Length);
                output.Flush();
            }
        }
        catch (IOException) { return 5; }
        return 0;
    }
}
