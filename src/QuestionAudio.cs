/*
 * Records one spoken question for the chat. Read opens the chosen microphone through the same
 * stream source as the commands, takes 50 ms blocks (20 a second) for at most 20 s, and stops after
 * a pause that follows speech, when Finish is set or when the token is cancelled. The audio comes
 * back as a 16 kHz mono 16-bit WAV with the 44-byte header that LocalEngine.CheckInstallation
 * writes, ready for the speech tool's standard input.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;

namespace TruckAssistant {
    internal sealed class QuestionAudio {
        /// <summary>
        /// Limit is 400 blocks, 20 s; Pause is 24 quiet blocks, 1.2 s; a block whose level reaches
        /// Loud counts as speech.
        /// </summary>
        private const int Limit = 400, Pause = 24, Loud = 30;
        private volatile int frames, level;
        /// <summary>
        /// Set by the user ("Terminer") to end the recording after the current block.
        /// </summary>
        public volatile bool Finish;
        public int Frames { get { return frames; } }
        public int Level { get { return level; } }

        public byte[] Read(Func<InputDevice, Stream> open, InputDevice device, CancellationToken token) {
            byte[] block = new byte[Capture.Block], pcm = new byte[Limit * Capture.Block];
            int used = 0, quiet = 0; bool spoke = false;
            try {
                token.ThrowIfCancellationRequested();
                // Cancelling closes the stream, so a read waiting on the driver returns at once.
                using (Stream stream = open(device))
                using (token.Register(stream.Dispose)) {
                    while (frames < Limit && !Finish && !(spoke && quiet >= Pause)) {
                        int count = stream.Read(block, 0, Capture.Block);
                        token.ThrowIfCancellationRequested();
                        if (count != Capture.Block) throw new IOException("Signal interrompu. Vérifie le câble du micro et réactive-le.");
                        level = PcmInput.Level(block, 0, count);
                        if (level >= Loud) { spoke = true; quiet = 0; } else quiet++;
                        Buffer.BlockCopy(block, 0, pcm, used, count); used += count; frames++;
                    }
                }
                byte[] wav = new byte[44 + used];
                using (BinaryWriter w = new BinaryWriter(new MemoryStream(wav), Encoding.ASCII)) {
                    w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + used); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                    w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(16000); w.Write(32000); w.Write((short)2);
                    w.Write((short)16); w.Write(Encoding.ASCII.GetBytes("data")); w.Write(used); w.Write(pcm, 0, used);
                }
                return wav;
            } finally { Array.Clear(block, 0, block.Length); Array.Clear(pcm, 0, used); }
        }
    }
}
