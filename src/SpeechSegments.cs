/*
 * Cuts a run of 50 ms, 16-bit PCM blocks into phrases with an adaptive energy threshold. During
 * silence, Feed tracks the background level and keeps only the last 300 ms as lead-in; once speech
 * starts, it stops adapting and accumulates audio until 500 ms of quiet or 6 s in total. It then
 * returns the phrase, or drops it when there was too little speech, and resets.
 */
using System;

namespace TruckAssistant
{
    internal sealed class SpeechSegments {
        /// <summary>
        /// Lead is 9600 bytes, 300 ms of pre-roll; pcm holds 96000 samples, 6 s.
        /// </summary>
        private const int Block = 1600, Lead = 9600;
        private readonly byte[] pcm = new byte[96000 * 2];
        private int used, quiet, voiced; private double background = 14;
        public byte[] Feed(byte[] data) {
            double energy = 0;
            for (int i = 0; i < Block; i += 2) {
                int value = (short)(data[i] | data[i + 1] << 8);
                energy += (double)value * value;
            }
            double rms = Math.Sqrt(energy / (Block / 2));
            // With background 14, speech must exceed max(25, 14 × 2.6) = 36.4 to start, and 1.75 ×
            // background after that.
            bool activeSpeech = rms > Math.Max(25, background * (voiced > 0 ? 1.75 : 2.6));
            if (voiced == 0) {
                background = Math.Max(10, background * .94 + Math.Min(rms, background * 2) * .06);
                if (!activeSpeech && used >= Lead) {
                    Buffer.BlockCopy(pcm, Block, pcm, 0, Lead - Block);
                    used = Lead - Block;
                }
            }
            Buffer.BlockCopy(data, 0, pcm, used, Block);
            used += Block;
            if (activeSpeech) { voiced++; quiet = 0; } else if (voiced > 0) quiet++;
            // 500 ms de silence laissent respirer le pilote sans couper la phrase. Une
            // borne expédie aussi une longue phrase partielle.
            if (quiet < 10 && used < pcm.Length) return null;
            byte[] result = null;
            // Fewer than 3 active blocks (150 ms) are dropped as noise.
            if (voiced >= 3) {
                result = new byte[used]; Buffer.BlockCopy(pcm, 0, result, 0, used);
            }
            Clear(); return result;
        }
        public void Clear() { Array.Clear(pcm, 0, used); used = quiet = voiced = 0; }
    }
    
}
