// Stand-in for System.Speech, which Mono does not ship. There is no audio device here:
// SpeakAsync writes the text it would speak as one line "speak: <text>" to standard error.
using System;
using System.Globalization;
using System.Reflection;
[assembly: AssemblyVersion("4.0.0.0")]
namespace System.Speech.Synthesis {
  public enum VoiceGender { NotSet, Male, Female, Neutral }
  public enum VoiceAge { NotSet, Child = 10, Teen = 15, Adult = 30, Senior = 65 }
  public class Prompt { }
  public class SpeechSynthesizer : IDisposable {
    /// <summary>
    /// Ignores the hints; System.Speech would select a matching voice.
    /// </summary>
    public void SelectVoiceByHints(VoiceGender gender, VoiceAge age, int alternate, CultureInfo culture) { }
    public Prompt SpeakAsync(string text) { Console.Error.WriteLine("speak: " + text); return new Prompt(); }
    public void SpeakAsyncCancelAll() { }
    public void Dispose() { }
  }
}
