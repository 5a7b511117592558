using System.Speech.Synthesis;

namespace BraraFen.Connect.IntegrationHelpers
{
    /// <summary>
    /// Speaks announcements on the default audio device without blocking the caller; lines are
    /// spoken one after another.
    /// </summary>
    public class TextToSpeech
    {
        private readonly SpeechSynthesizer _synthesizer = new SpeechSynthesizer();

        public void SpeakLine(string line)
        {
            _synthesizer.SpeakAsync(line);
        }
    }
}
