/*
 * Stand-in for System.Speech.Synthesis, which does not exist under Mono on Linux. It holds only the
 * members SpeechHost calls and does the real work through Debian's espeak-ng: the installed voices
 * are espeak-ng's own voice list, and Speak runs espeak-ng on the text and writes its WAV output
 * into the stream set by SetOutputToWaveStream.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

namespace System.Speech.Synthesis
{
    public enum VoiceGender { NotSet, Male, Female, Neutral }

    public class VoiceInfo
    {
        internal VoiceInfo(string name, CultureInfo culture, VoiceGender gender, string file)
        {
            Name = name;
            Culture = culture;
            Gender = gender;
            File = file;
        }

        public string Name { get; private set; }
        public CultureInfo Culture { get; private set; }
        public VoiceGender Gender { get; private set; }
        // The espeak-ng voice file, which its -v option takes.
        internal string File { get; private set; }
    }

    public class InstalledVoice
    {
        internal InstalledVoice(VoiceInfo voice) { VoiceInfo = voice; }

        public bool Enabled { get { return true; } }
        public VoiceInfo VoiceInfo { get; private set; }
    }

    public sealed class SpeechSynthesizer : IDisposable
    {
        private VoiceInfo voice;
        private Stream output;

        public int Rate { get; set; }
        public int Volume { get; set; } = 100;

        private static Process Run(string arguments)
        {
            var start = new ProcessStartInfo("espeak-ng", arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            return Process.Start(start);
        }

        // A voice's language such as "en-gb-x-rp" loses its last part until a culture is made.
        private static CultureInfo Culture(string language)
        {
            while (true)
            {
                try
                {
                    return new CultureInfo(language);
                }
                catch (ArgumentException)
                {
                    int cut = language.LastIndexOf('-');
                    if (cut < 0) return CultureInfo.InvariantCulture;
                    language = language.Substring(0, cut);
                }
            }
        }

        public ReadOnlyCollection<InstalledVoice> GetInstalledVoices()
        {
            var voices = new List<InstalledVoice>();
            using (Process list = Run("--voices"))
            {
                list.StandardInput.Close();
                // The first line is the header: Pty Language Age/Gender VoiceName File Other.
                list.StandardOutput.ReadLine();
                string line;
                while ((line = list.StandardOutput.ReadLine()) != null)
                {
                    var fields = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                    if (fields.Length < 5) continue;
                    var gender = fields[2].EndsWith("/M") ? VoiceGender.Male
                        : fields[2].EndsWith("/F") ? VoiceGender.Female : VoiceGender.NotSet;
                    voices.Add(new InstalledVoice(new VoiceInfo(fields[3], Culture(fields[1]), gender, fields[4])));
                }
                list.WaitForExit();
            }
            return voices.AsReadOnly();
        }

        public void SelectVoice(string name)
        {
            foreach (var installed in GetInstalledVoices())
            {
                if (installed.VoiceInfo.Name == name)
                {
                    voice = installed.VoiceInfo;
                    return;
                }
            }
            throw new ArgumentException("Voice not installed: " + name, "name");
        }

        public void SetOutputToWaveStream(Stream audioDestination) { output = audioDestination; }

        public void SetOutputToNull() { output = null; }

        // Rate -10..10 scales espeak-ng's 175 words a minute from a third to three times; Volume
        // 0..100 is its amplitude, where 100 is its default.
        public void Speak(string textToSpeak)
        {
            string wav = Path.GetTempFileName();
            try
            {
                var words = (int)Math.Round(175 * Math.Pow(3, Rate / 10.0));
                string arguments = string.Format(CultureInfo.InvariantCulture, "--stdin -s {0} -a {1} -w \"{2}\"", words, Volume, wav);
                if (voice != null) arguments = "-v " + voice.File + " " + arguments;
                using (Process speak = Run(arguments))
                {
                    byte[] text = new UTF8Encoding(false).GetBytes(textToSpeak);
                    speak.StandardInput.BaseStream.Write(text, 0, text.Length);
                    speak.StandardInput.Close();
                    speak.StandardOutput.ReadToEnd();
                    speak.WaitForExit();
                    if (speak.ExitCode != 0) throw new InvalidOperationException("espeak-ng failed");
                }
                if (output != null)
                {
                    byte[] audio = File.ReadAllBytes(wav);
                    output.Write(audio, 0, audio.Length);
                }
            }
            finally
            {
                File.Delete(wav);
            }
        }

        public void Dispose() { output = null; }
    }
}
