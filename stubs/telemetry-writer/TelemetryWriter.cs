/*
 * STAND-IN for the game's telemetry plug-in, which only Euro Truck Simulator 2 loads. It fills the
 * 1068-byte shared memory block that TruckAssistant.Telemetry reads ("Local\SCSTelemetry" by
 * default) from the values set on its fields, and each Publish advances the frame stamp as the game
 * does once per frame. Under Mono a named map is seen only inside the process that made it, so the
 * writer and the reader share one process there.
 */
using System;
using System.IO.MemoryMappedFiles;

namespace TruckAssistant.Stubs {
    public sealed class TelemetryWriter : IDisposable {
        private readonly MemoryMappedFile map; private readonly MemoryMappedViewAccessor view; private long stamp;
        /// <summary>Speed and cruise are in km/h, distance in metres, range in kilometres.</summary>
        public double Speed, Cruise, Fuel, Capacity, Range, Distance, RouteSeconds, Scale = 19;
        /// <summary>-1 writes the "unknown" game clock.</summary>
        public long GameMinutes = -1;
        public bool Active = true, Paused; public int Revision = 12;
        public TelemetryWriter(string name = "Local\\SCSTelemetry") {
            map = MemoryMappedFile.CreateNew(name, 1068); view = map.CreateViewAccessor(0, 1068);
        }
        public void Publish() {
            view.Write(0, (byte)(Active ? 1 : 0)); view.Write(4, (byte)(Paused ? 1 : 0));
            view.Write(8, ++stamp); view.Write(40, Revision); view.Write(52, 1);
            view.Write(64, GameMinutes < 0 ? uint.MaxValue : (uint)GameMinutes);
            view.Write(700, (float)Scale); view.Write(704, (float)Capacity); view.Write(948, (float)(Speed / 3.6));
            view.Write(988, (float)(Cruise / 3.6)); view.Write(1000, (float)Fuel); view.Write(1008, (float)Range);
            view.Write(1060, (float)Distance); view.Write(1064, (float)RouteSeconds);
        }
        public void Dispose() { view.Dispose(); map.Dispose(); }
    }
}
