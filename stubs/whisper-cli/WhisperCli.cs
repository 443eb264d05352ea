/*
 * STAND-IN for whisper-cli.exe from whisper.cpp, which the AI pack installs in parole\. It takes
 * the same arguments, exits 1 when the model file given by -m is missing, reads a 16 kHz mono
 * 16-bit WAV from standard input (-f -) and prints a transcript. There is no speech model: each
 * loud 100 ms block is read as one character of a tone code, the tone 500 + 50 × index Hz standing
 * for Alphabet[index], so the text follows the audio. Audio with no tone prints [BLANK_AUDIO].
 */
using System;
using System.IO;
using System.Text;

static class WhisperCli {
    public const string Alphabet = " abcdefghijklmnopqrstuvwxyzéèà'?";
    static int Main(string[] args) {
        var input = new MemoryStream(); Console.OpenStandardInput().CopyTo(input);
        // Mono splits the arguments by shell rules, so ..\base.bin arrives as ..base.bin.
        int m = Array.IndexOf(args, "-m");
        string model = m >= 0 && m + 1 < args.Length ? args[m + 1].Replace('\\', '/') : "";
        if (model.StartsWith("..") && !model.StartsWith("../")) model = "../" + model.Substring(2);
        if (!File.Exists(model)) { Console.Error.WriteLine("error: failed to initialize whisper context"); return 1; }
        byte[] wav = input.ToArray();
        if (wav.Length < 44 || Encoding.ASCII.GetString(wav, 0, 4) != "RIFF") { Console.Error.WriteLine("error: failed to read WAV"); return 2; }
        var text = new StringBuilder();
        for (int start = 44; start + 3200 <= wav.Length; start += 3200) {
            double best = 0, energy = 0; int found = -1;
            for (int i = 0; i < 1600; i++) { double v = BitConverter.ToInt16(wav, start + 2 * i); energy += v * v; }
            if (Math.Sqrt(energy / 1600) < 1000) continue;
            for (int k = 0; k < Alphabet.Length; k++) {
                // Goertzel power of the block at the k-th tone.
                double w = 2 * Math.PI * (500 + 50 * k) / 16000, c = 2 * Math.Cos(w), s1 = 0, s2 = 0;
                for (int i = 0; i < 1600; i++) { double s = BitConverter.ToInt16(wav, start + 2 * i) + c * s1 - s2; s2 = s1; s1 = s; }
                double power = s1 * s1 + s2 * s2 - c * s1 * s2;
                if (power > best) { best = power; found = k; }
            }
            text.Append(Alphabet[found]);
        }
        var output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false));
        output.WriteLine(text.Length == 0 ? "[BLANK_AUDIO]" : " " + text.ToString().Trim()); output.Flush();
        return 0;
    }
}
