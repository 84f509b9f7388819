/*
 * Answers newline-delimited JSON requests read from standard input, writing one output line per
 * non-blank input line. Main feeds each line to Answer. Answer parses the line as a dictionary and
 * creates a fresh synthesizer per request. It replies with a JSON array of enabled voices, base64
 * WAV audio, or a fixed failure marker.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Speech.Synthesis;
using System.Text;
using System.Web.Script.Serialization;

public static class SpeechHost
{
    private static string Answer(string line)
    {
        JavaScriptSerializer json = new JavaScriptSerializer();
        try
        {
            var request = json.Deserialize<Dictionary<string, object>>(line);
            using (SpeechSynthesizer synth = new SpeechSynthesizer())
            {
                if (request.ContainsKey("operation") && Convert.ToString(request["operation"]) == "voices")
                {
                    var voices = new List<object>();
                    foreach (var v in synth.GetInstalledVoices())
                    {
                        if (!v.Enabled) continue;
                        voices.Add(new { name = v.VoiceInfo.Name, language = v.VoiceInfo.Culture.Name, gender = v.VoiceInfo.Gender.ToString() });
                    }
                    return json.Serialize(voices.ToArray());
                }
                // A missing "text" key throws, so the request ends in the catch below and returns
                // the failure marker.
                string text = Convert.ToString(request["text"]);
                if (text.Length > 2000) throw new ArgumentException();
                if (request.ContainsKey("voice") && !string.IsNullOrEmpty(Convert.ToString(request["voice"])))
                    synth.SelectVoice(Convert.ToString(request["voice"]));
                // The rate must be present. It is clamped to -10..10, so 15 becomes 10 and -20
                // becomes -10.
                synth.Rate = Math.Max(-10, Math.Min(10, Convert.ToInt32(request["rate"])));
                synth.Volume = 100;
                using (MemoryStream wav = new MemoryStream())
                {
                    synth.SetOutputToWaveStream(wav);
                    synth.Speak(text);
                    // Detaches the synthesizer from the stream before the stream's bytes are
                    // copied out.
                    synth.SetOutputToNull();
                    return Convert.ToBase64String(wav.ToArray());
                }
            }
        }
        catch
        {
            return "!SPEECH_UNAVAILABLE";
        }
    }

    public static int Main()
    {
        // Without a BOM, so the first output line carries no extra leading bytes.
        var utf8 = new UTF8Encoding(false);
        var input = new StreamReader(Console.OpenStandardInput(), utf8);
        // AutoFlush sends each answer immediately, so a caller waiting on one reply is not
        // blocked.
        var output = new StreamWriter(Console.OpenStandardOutput(), utf8) { AutoFlush = true };
        string line;
        while ((line = input.ReadLine()) != null)
        {
            // Blank lines get no reply.
            if (line.Length == 0) continue;
            output.WriteLine(Answer(line));
        }
        return 0;
    }
}
