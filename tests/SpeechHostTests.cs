/*
 * Runs the built SpeechHost under Mono with JSON requests, one per line, and requires exit code 0
 * for every run; a voices request answers one JSON array, and each speech request answers one line
 * of base64 WAV audio or the marker !SPEECH_UNAVAILABLE.
 */
using System.Text;
using System.Text.Json;
using Xunit;

public class SpeechHostTests
{
    static string[] Run(string input)
    {
        var (code, lines) = Mono.Run("SpeechHost", input);
        Assert.Equal(0, code);
        return lines;
    }

    static void AssertWave(string line)
    {
        var wav = Convert.FromBase64String(line);
        Assert.Equal("RIFF", Encoding.ASCII.GetString(wav, 0, 4));
        Assert.Equal("WAVE", Encoding.ASCII.GetString(wav, 8, 4));
        // The data chunk id at offset 36 expects a 12-byte RIFF header followed by a 24-byte fmt
        // chunk, and the int at 40 is the audio byte count.
        Assert.Equal("data", Encoding.ASCII.GetString(wav, 36, 4));
        Assert.True(BitConverter.ToInt32(wav, 40) > 0);
    }

    static JsonElement[] Voices() =>
        JsonDocument.Parse(Assert.Single(Run("{\"operation\":\"voices\"}\n"))).RootElement.EnumerateArray().ToArray();

    [Fact]
    public void VoicesListsTheInstalledVoices()
    {
        var voices = Voices();
        Assert.NotEmpty(voices);
        Assert.All(voices, voice =>
        {
            Assert.False(string.IsNullOrEmpty(voice.GetProperty("name").GetString()));
            Assert.NotNull(voice.GetProperty("language").GetString());
            Assert.False(string.IsNullOrEmpty(voice.GetProperty("gender").GetString()));
        });
    }

    [Fact]
    public void SpeakAnswersWaveAudio()
    {
        // Serializing the name gives a quoted, escaped JSON string to splice into the request.
        var voice = JsonSerializer.Serialize(Voices()[^1].GetProperty("name").GetString());
        var lines = Run($"{{\"text\":\"hello world\",\"rate\":0}}\n{{\"text\":\"hello\",\"rate\":15,\"voice\":{voice}}}\n");
        Assert.Equal(2, lines.Length);
        Assert.All(lines, AssertWave);
    }

    [Fact]
    public void FailuresAnswerTheMarkerAndServingGoesOn()
    {
        var lines = Run("{\"text\":\"hello\"}\n\n{\"text\":\"hello\",\"rate\":0,\"voice\":\"No such voice\"}\n"
            + $"{{\"text\":\"{new string('a', 2001)}\",\"rate\":0}}\nnot json\n{{\"text\":\"hello\",\"rate\":0}}\n");
        // Six input lines give five non-empty output lines: four markers, then audio for the last,
        // valid request.
        Assert.Equal(5, lines.Length);
        Assert.All(lines[..4], line => Assert.Equal("!SPEECH_UNAVAILABLE", line));
        AssertWave(lines[4]);
    }
}
